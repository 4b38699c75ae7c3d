/*
 * Builds one long Japanese reading from a chart that has already been computed, by appending a
 * fixed sequence of sections to a single StringBuilder. The sections are the overview, the
 * life-palace stars, the 三方四正 group, patterns, wealth and career, spouse, fortune and health, the
 * kin palaces, birth transformations, decades, the theme deep dive and the disclaimer. Each
 * section reads the chart through a small set of shared helpers: FindPalace locates a palace by
 * its normalized name, OppositeOf locates the palace six branches away for empty-palace borrowing,
 * and CountedAge gives the current age used to pick a decade. Text fragments come from
 * ReadingMaster and the various library lookups. Passages from those libraries are added only
 * while PremiumReadingLibrary.Enabled is true and a matching entry exists. Each section ends with
 * a blank line, so the sections stay separated in the output.
 */
using System.Text;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Text.Library;

namespace ZiweiPro.Text;

/// <summary>
/// 個別鑑定版の鑑定文生成器（個別鑑定EXPERT）。
///
/// 方針:
///  - 紫微斗数の伝統解釈に沿った「意味・傾向」を日本語中心で書く。
///  - 断定は避け、助言は「未来を縛らない・選択肢を残す」表現に統一する。
///  - 医療・法律・投資の判断に踏み込まない（健康は体質傾向の指摘に留め、専門家への相談を促す）。
///  - 星情報は存在するものだけを使い、存在しない情報はその旨を伝える（捏造しない）。
///  - 算出済みの ZiweiChart を読むだけで、命盤の計算には触れない。
/// </summary>
public sealed class ProfessionalReadingTextGenerator : IProfessionalReadingTextGenerator
{
    /// <summary>
    /// ResolveTheme checks these entries in this order and returns the first one contained in the
    /// user's theme text. Order therefore decides ties: "結婚と仕事" resolves to 結婚, and any text
    /// containing 総合 resolves to 総合.
    /// </summary>
    private static readonly string[] KnownThemes =
    {
        "総合", "恋愛", "結婚", "仕事", "転職", "健康", "金運"
    };

    /// <summary>
    /// Fills one buffer section by section, in a fixed order. The order matters: the overview
    /// introduces names and terms that the later sections use without explaining again, and the
    /// disclaimer always comes last.
    /// </summary>
    public string Generate(ZiweiChart chart, string theme)
    {
        // A null chart throws at once. A null or blank theme is allowed and falls back to the
        // general reading.
        ArgumentNullException.ThrowIfNull(chart);

        var sb = new StringBuilder();
        // A blank or missing display name is replaced by a generic honorific, so the "様" form in
        // the overview always has a name in front of it.
        var name = string.IsNullOrWhiteSpace(chart.Input.DisplayName) ? "ご相談者" : chart.Input.DisplayName;
        // themeKey selects the deep-dive branch and may be narrowed, as when "仕事の相談" becomes "仕事".
        // themeLabel keeps the caller's raw wording for headings and only falls back to "総合鑑定"
        // when blank.
        var themeKey = ResolveTheme(theme);
        var themeLabel = string.IsNullOrWhiteSpace(theme) ? "総合鑑定" : theme;

        var ming = chart.MingPalace;
        var body = chart.BodyPalace;

        // 1) 総論
        AppendOverview(sb, chart, name, themeLabel, ming, body);

        // 2) 命宮の主星（廟旺表 +（強）（平）（弱）国際分類）
        AppendMingStars(sb, chart, ming);

        // 3) 三方四正（命宮 + 財帛宮 + 官禄宮 + 対宮）＝命宮単独で判断しない
        AppendTriangle(sb, chart, ming);

        // 3.5) 格局（流派により成立条件が異なるため「要監修」前提）
        AppendGeju(sb, chart);

        // 4) 財帛宮・官禄宮
        AppendWealthCareer(sb, chart);

        // 5) 夫妻宮
        AppendSpouse(sb, chart);

        // 6) 福徳宮・疾厄宮
        AppendFortuneHealth(sb, chart);

        // 6.2) 六親・環境の宮（対人・社会・多様な鑑定群）
        AppendKinPalaces(sb, chart);

        // 6.5) 生年四化の影響
        AppendBirthSihua(sb, chart);

        // 7) 大限の流れ
        AppendDecades(sb, chart);

        // 8) 今回（テーマ）に絡む箇所のターゲット読み
        AppendThemeDeepDive(sb, chart, themeKey, themeLabel, name);

        // 9) 免責と表現に関する注意書き
        AppendDisclaimer(sb);

        // Trailing whitespace is trimmed, so the output ends with the disclaimer text rather than
        // line breaks.
        return sb.ToString().TrimEnd();
    }

    // -------------------- 総論 --------------------
    private static void AppendOverview(
        StringBuilder sb,
        ZiweiChart chart,
        string name,
        string themeLabel,
        Palace ming,
        Palace body)
    {
        sb.AppendLine($"【命盤の総論（{themeLabel}）】");
        sb.AppendLine(
            $"{name}様の命盤は、五行局が{chart.FiveElementClass}（{ReadingMaster.FiveElementClass(chart.FiveElementClass)}）。"
            + $"命宮は{ZiweiCodes.Kanji(ming.Branch)}の宮に立ち、{ReadingMaster.MingBranchFlavor(ming.Branch)}が地の利として備わります。");

        // Only the first major star feeds the essence sentence. Any further stars appear only in
        // the joined label list.
        var majors = ming.MajorStars;
        if (majors.Count > 0)
        {
            var labels = string.Join("・", majors.Select(s => s.Label));
            sb.AppendLine(
                $"命宮の主星は{labels}。これが人生全体を貫く中心テーマとなり、"
                + $"{ReadingMaster.StarEssence(majors[0].Name)}が持ち味の核になります。");
        }
        else
        {
            // An empty life palace gets the standard empty-palace explanation here. The borrowed
            // stars themselves are listed later by AppendMingStars.
            sb.AppendLine("命宮に主星はなく「空宮」です。主星が入らない宮は「空宮」と呼び、向かい合う対宮（遷移宮側）の主星を借りて読みます。空宮はそのぶん環境や相手の影響を受けやすく、補助星（六吉・六煞）や四化の働きが前面に出ます。");
        }

        // The body palace and the life palace are compared by earthly branch, not by name. A
        // shared branch gives the "same palace" sentence; otherwise the body palace's name and
        // meaning are quoted.
        var bodyNote = body.Branch == ming.Branch
            ? "身宮は命宮と同じ宮にあり、生まれ持った性質（先天）と後天的に育つ部分（後天）が一致しやすい、ぶれの少ない構造です"
            : $"身宮は{body.Name}（{ZiweiCodes.Kanji(body.Branch)}の宮）に置かれ、人生の後半で{ReadingMaster.PalaceMeaning(body.Name)}の領域が比重を増していきます";
        sb.AppendLine($"{bodyNote}。");
        sb.AppendLine(
            $"紫微星は{ZiweiCodes.Kanji(chart.ZiweiBranch)}の宮に座し、ここを起点に十四主星が配置されています。");
        sb.AppendLine(
            $"命を司る星は命主＝{chart.LifeMaster}、身主＝{chart.BodyMaster}。命主は先天（中年期まで）、身主は後天（中年期以降）を補佐するとされます。");

        // The star-in-palace passage needs a leading major star. An empty life palace therefore
        // gets no premium passage here, even when the library is enabled.
        if (PremiumReadingLibrary.Enabled && ming.MajorStars.Count > 0)
        {
            var starMing = StarPalaceGroupLibrary.FindByPalace(ming.MajorStars[0].Name, "命宮");
            if (starMing is not null)
            {
                sb.AppendLine();
                sb.AppendLine(starMing.Body);
            }
        }

        // The life-master and body-master passages are looked up independently. Either one may be
        // missing, and each found passage is preceded by a blank line.
        if (PremiumReadingLibrary.Enabled)
        {
            var lifeMaster = MasterMiscLibrary.FindLifeMaster(chart.LifeMaster);
            if (lifeMaster is not null)
            {
                sb.AppendLine();
                sb.AppendLine(lifeMaster.Body);
            }
            var bodyMaster = MasterMiscLibrary.FindBodyMaster(chart.BodyMaster);
            if (bodyMaster is not null)
            {
                sb.AppendLine();
                sb.AppendLine(bodyMaster.Body);
            }
        }

        // Every section ends with one blank line, which gives the gap between headings in the
        // final text.
        sb.AppendLine();
    }

    // -------------------- 命宮の主星 --------------------
    private static void AppendMingStars(StringBuilder sb, ZiweiChart chart, Palace ming)
    {
        sb.AppendLine("【命宮の主星】");

        // For an empty life palace, the stars of the opposite palace are listed with a
        // borrowed-star suffix in place of the palace's own stars.
        if (ming.MajorStars.Count == 0)
        {
            // 空宮: 対宮の主星を借りて読む（虚星の扱い）。
            var opposite = OppositeOf(chart, ming);
            sb.AppendLine("命宮が空宮のため、向かい合う遷移宮の主星を借りて性質を読みます。主星が入らない宮は「空宮」と呼び、向かい合う対宮（遷移宮側）の主星を借りて読みます。空宮はそのぶん環境や相手の影響を受けやすく、補助星（六吉・六煞）や四化の働きが前面に出ます。");
            // When the opposite palace is missing or also has no major stars, nothing is borrowed
            // and the reading points to the auxiliary stars and transformations instead.
            if (opposite is not null && opposite.MajorStars.Count > 0)
            {
                foreach (var s in opposite.MajorStars)
                {
                    AppendStarLine(sb, s, "（遷移宮から借星）");
                }
            }
            else
            {
                sb.AppendLine("遷移宮にも主星がない場合は、補助星（六吉・六煞）と四化の働きを主に読みます。");
            }
        }
        else
        {
            foreach (var s in ming.MajorStars)
            {
                AppendStarLine(sb, s, null);
            }
        }

        // 命宮同座の吉星・煞星。
        var minors = ming.MinorStars;
        if (minors.Count > 0)
        {
            // Minor stars are split by the exact category strings 吉星 and 煞星. Stars of any other
            // category are left out of both lines.
            var lucky = minors.Where(s => s.Category == "吉星").Select(s => s.Label).ToList();
            var harsh = minors.Where(s => s.Category == "煞星").Select(s => s.Label).ToList();
            if (lucky.Count > 0)
            {
                // The first lucky star's label is passed through StripLabel before the essence
                // lookup, so any bracketed suffix on the label does not break the match by name.
                sb.AppendLine(
                    $"命宮に同座する吉星は{string.Join("・", lucky)}。"
                    + $"{ReadingMaster.StarEssence(StripLabel(lucky[0]))}が、主星を後押しします。");
            }
            if (harsh.Count > 0)
            {
                sb.AppendLine(
                    $"命宮に同座する煞星は{string.Join("・", harsh)}。"
                    + "勢いを与える反面、急ぎすぎや摩擦に注意すると、その力を建設的に使えます。");
            }
        }

        // 禄存の位置は命盤全体から探す。
        if (PremiumReadingLibrary.Enabled)
        {
            // The search covers every palace, not just the life palace, and stops at the first
            // palace holding 禄存. If no palace holds it, the whole block is skipped.
            var luPalace = chart.Palaces.FirstOrDefault(p => p.AllStars.Any(s => s.Name == "禄存"));
            if (luPalace is not null)
            {
                // The two 禄存 passages are fetched separately. The location sentence is written
                // even when neither passage exists.
                var luEssence = AssistStarLibrary.Find("禄存", "本質");
                var luUse = AssistStarLibrary.Find("禄存", "活かし方");
                sb.AppendLine();
                sb.AppendLine($"命盤全体を見渡すと、財禄の星である禄存は{luPalace.Name}（{ZiweiCodes.Kanji(luPalace.Branch)}の宮）に位置しています。");
                if (luEssence is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(luEssence.Body);
                }
                if (luUse is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(luUse.Body);
                }
            }
        }

        if (PremiumReadingLibrary.Enabled && ming.MajorStars.Count > 0)
        {
            var lead = ming.MajorStars[0];
            // Only the "弱" tier selects the weak-time passage. Every other tier, including the "—"
            // used when no brightness is on record, selects the strong-time passage.
            var tier = ReadingMaster.ToThreeTier(lead.Brightness) == "弱" ? "弱い時" : "強い時";
            var bt = MasterMiscLibrary.FindBrightness(lead.Name, tier);
            if (bt is not null)
            {
                sb.AppendLine();
                sb.AppendLine(bt.Body);
            }
        }

        sb.AppendLine();
    }

    // -------------------- 三方四正 --------------------
    private static void AppendTriangle(StringBuilder sb, ZiweiChart chart, Palace ming)
    {
        sb.AppendLine("【三方四正】");
        sb.AppendLine("命宮の運勢は、命宮単独でなく、三方四正（命宮から三角に結ぶ財帛宮・官禄宮と、向かい合う遷移宮）の星をあわせて読みます。この4宮に集まる主星・吉星・煞星・四化が、その人の総合力を形づくります。");

        var wealth = FindPalace(chart, "財帛宮");
        var career = FindPalace(chart, "官禄宮");
        var migration = OppositeOf(chart, ming);

        AppendTriangleMember(sb, "遷移宮（向かいの宮・社会と外の縁）", migration);
        AppendTriangleMember(sb, "財帛宮（財運の三角）", wealth);
        AppendTriangleMember(sb, "官禄宮（仕事運の三角）", career);

        // The four palaces are gathered into one list, with missing ones dropped, and their
        // major-star names are de-duplicated. For example, the same star appearing in two of the
        // palaces is listed once.
        var sharedMajorStars = new[] { ming, migration, wealth, career }
            .Where(p => p is not null)
            .SelectMany(p => p!.MajorStars)
            .Select(s => s.Name)
            .Distinct()
            .ToList();

        // If all four palaces are empty or missing, the summary sentence about the combined stars
        // is left out.
        if (sharedMajorStars.Count > 0)
        {
            sb.AppendLine(
                $"三方四正に並ぶ主星（{string.Join("・", sharedMajorStars)}）の組み合わせが、"
                + "あなたの行動の総合的な傾向を示します。");
        }

        sb.AppendLine();
    }

    // -------------------- 格局（流派・要監修） --------------------
    // 格局は流派や文献で評価・成立条件が異なるため、
    // 解釈ではなく「検出した事実の開示」に留め、成立条件・評価には断定せず「流派により差がある・要監修」と明示する。
    private static void AppendGeju(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【格局】");
        // With no detected patterns, a fixed sentence is written and no premium passages are
        // looked up.
        if (chart.Patterns.Count == 0)
        {
            sb.AppendLine("命宮の三方四正からは、特筆すべき名格は検出されませんでした。主星そのものの性質と四化の働きを軸に読み進めます。");
        }
        else
        {
            sb.AppendLine($"この命盤には次の格局がみられます：{string.Join("・", chart.Patterns.Select(g => g.Name))}。");
            foreach (var g in chart.Patterns)
            {
                sb.AppendLine($"・{g.Name}：{g.Detail}");
            }
            sb.AppendLine("格局は全体傾向の目安であり、成立条件や評価は流派・文献により差があります（要監修）。");

            // For each pattern, the basic and the practical passage are looked up separately, in
            // the pattern's listed order, and only the ones found are appended.
            if (PremiumReadingLibrary.Enabled)
            {
                foreach (var g in chart.Patterns)
                {
                    var head = GejuLibrary.Find(g.Name, "基本編");
                    if (head is not null) { sb.AppendLine(); sb.AppendLine(head.Body); }
                    var use = GejuLibrary.Find(g.Name, "活用編");
                    if (use is not null) { sb.AppendLine(); sb.AppendLine(use.Body); }
                }
            }
        }
        sb.AppendLine();
    }

    // -------------------- 財帛宮・官禄宮 --------------------
    private static void AppendWealthCareer(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【財帛宮・官禄宮】");

        var wealth = FindPalace(chart, "財帛宮");
        var career = FindPalace(chart, "官禄宮");

        // DescribePalace returns one finished sentence block. The last argument is the theme word
        // passed on to StarForTheme, so wealth is read under 金運 and career under 仕事.
        sb.AppendLine(DescribePalace(chart, wealth, "財帛宮", "お金の入り方・使い方・財運の質", "金運"));
        sb.AppendLine(DescribePalace(chart, career, "官禄宮", "仕事・社会的役割・キャリアの伸び方", "仕事"));
        sb.AppendLine(
            "仕事（官禄宮）と金運（財帛宮）は表裏一体です。"
            + "官禄宮の主星が示す働き方に沿って役割を選ぶと、財帛宮の示す入り口からお金が回りやすくなります。");

        if (PremiumReadingLibrary.Enabled)
        {
            // When the career palace is missing or empty, careerLead is null and the 社会系 group
            // lookup is skipped.
            var careerLead = career?.MajorStars.FirstOrDefault()?.Name;
            var group = string.IsNullOrEmpty(careerLead) ? null : StarPalaceGroupLibrary.Find(careerLead!, "社会系");
            if (group is not null)
            {
                sb.AppendLine();
                sb.AppendLine(group.Body);
            }
        }

        sb.AppendLine();
    }

    // -------------------- 夫妻宮 --------------------
    private static void AppendSpouse(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【夫妻宮】");
        var spouse = FindPalace(chart, "夫妻宮");

        // Without a spouse palace, the section closes early with its own blank line, so the
        // minor-star checks below always have a palace to read.
        if (spouse is null)
        {
            sb.AppendLine("夫妻宮の情報が得られませんでした。");
            sb.AppendLine();
            return;
        }

        // An empty spouse palace borrows from its opposite palace by branch. The wording names 官禄宮
        // because that is the palace opposite the spouse palace.
        if (spouse.MajorStars.Count == 0)
        {
            var opposite = OppositeOf(chart, spouse);
            sb.AppendLine("夫妻宮は空宮です。主星が入らない宮は「空宮」と呼び、向かい合う対宮（遷移宮側）の主星を借りて読みます。空宮はそのぶん環境や相手の影響を受けやすく、補助星（六吉・六煞）や四化の働きが前面に出ます。配偶者像は向かいの官禄宮の星を借りて読み、相手の社会的な顔や働き方に縁が出やすくなります。");
            if (opposite is not null && opposite.MajorStars.Count > 0)
            {
                sb.AppendLine($"借星となる星は{string.Join("・", opposite.MajorStars.Select(s => s.Label))}です。");
            }
        }
        else
        {
            var labels = string.Join("・", spouse.MajorStars.Select(s => s.Label));
            sb.AppendLine(
                $"夫妻宮の主星は{labels}。"
                + $"配偶者・パートナーには{ReadingMaster.StarEssence(spouse.MajorStars[0].Name)}を備えた人との縁が"
                + $"示されます。{ReadingMaster.StarForTheme(spouse.MajorStars[0].Name, "恋愛")}。");
            AppendBrightnessNote(sb, spouse.MajorStars[0], "夫妻宮");
        }

        // 夫妻宮への煞星・化忌の絡み
        var minors = spouse.MinorStars;
        // These three checks are independent, so one palace can produce the clash, 化禄 and 化忌
        // sentences all at once.
        if (minors.Any(s => s.Category == "煞星"))
        {
            sb.AppendLine("夫妻宮に煞星が同座するため、関係の温度差や行き違いが出やすい面があります。言葉にして埋める習慣が安定の鍵です。");
        }
        // 化禄 and 化忌 are each checked on both minor and major stars.
        if (minors.Any(s => s.Transformation == SihuaKind.化禄) || spouse.MajorStars.Any(s => s.Transformation == SihuaKind.化禄))
        {
            sb.AppendLine("夫妻宮に化禄が入り、配偶者運に追い風があります。");
        }
        if (minors.Any(s => s.Transformation == SihuaKind.化忌) || spouse.MajorStars.Any(s => s.Transformation == SihuaKind.化忌))
        {
            sb.AppendLine("夫妻宮に化忌が絡むため、結婚・恋愛がこの人生の重点テーマになりやすく、丁寧な向き合いが幸福度を左右します。");
        }

        sb.AppendLine();
    }

    // -------------------- 福徳宮・疾厄宮 --------------------
    private static void AppendFortuneHealth(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【福徳宮・疾厄宮】");
        var fortune = FindPalace(chart, "福徳宮");
        var health = FindPalace(chart, "疾厄宮");

        // Without a fortune palace, nothing is written for it and the section goes straight on to
        // health.
        if (fortune is not null)
        {
            if (fortune.MajorStars.Count > 0)
            {
                sb.AppendLine(
                    $"福徳宮の主星は{string.Join("・", fortune.MajorStars.Select(s => s.Label))}。"
                    + $"精神性・価値観・楽しみの源泉を示し、{ReadingMaster.StarEssence(fortune.MajorStars[0].Name)}に心の充実を感じやすい人です。");
            }
            else
            {
                sb.AppendLine("福徳宮は空宮で、向かいの財帛宮の星を借りて精神面を読みます。物事の価値や楽しみは、現実的な手応えと結びつきやすい傾向です。");
            }
        }

        if (health is not null)
        {
            // The health hint uses the palace's own lead star, else the opposite palace's lead
            // star, else an empty string. ReadingMaster.HealthHint always receives a non-null
            // name.
            var healthLead = health.MajorStars.FirstOrDefault()?.Name
                             ?? OppositeOf(chart, health)?.MajorStars.FirstOrDefault()?.Name
                             ?? "";
            sb.AppendLine(
                (health.MajorStars.Count > 0
                    ? $"疾厄宮の主星は{string.Join("・", health.MajorStars.Select(s => s.Label))}。"
                    : "疾厄宮は空宮のため、向かいの父母宮の星を借りて体質を読みます。")
                + $"{ReadingMaster.HealthHint(healthLead)}が体質の目安です（医療診断ではありません）。");

            // The caution is written when a clash star sits among the minor stars or a major star
            // carries 化忌. 化忌 on a minor star does not trigger it here.
            if (health.MinorStars.Any(s => s.Category == "煞星")
                || health.MajorStars.Any(s => s.Transformation == SihuaKind.化忌))
            {
                sb.AppendLine("疾厄宮に煞星・化忌が絡むため、無理のしすぎに注意し、定期的な検診と休養を先に予定へ入れると安心です。");
            }
        }

        sb.AppendLine();
    }

    // -------------------- 六親・環境の宮 --------------------
    // 父母・兄弟・子女・交友・田宅の5宮を主星から手短かに描く、対人・社会・多様な鑑定群。
    // 命盤は十二宮で人生全体を映すため、恋愛・健康に偏らない構成を視野広く補う。
    // 空宮は借星を明示する。判定は断定を避け「傾向」として書く。
    private static void AppendKinPalaces(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【六親・環境の宮】");
        sb.AppendLine("命盤は十二宮で人生の全領域を映します。ここでは家族・人間関係・住環境を司る宮を、それぞれの主星から手短かに読みます。");

        AppendKinLine(sb, chart, "父母宮", "親・目上・上司との縁", "親や上司との関わりに表れ");
        AppendKinLine(sb, chart, "兄弟宮", "兄弟姉妹・親友・協力者", "きょうだいや親しい仲間との関わりに表れ");
        AppendKinLine(sb, chart, "子女宮", "子供・部下・後進と創造力", "子供や後進、創造的な活動に表れ");
        AppendKinLine(sb, chart, "交友宮", "友人・同僚・部下の縁", "横と下のつながり、人脈の質に表れ");
        AppendKinLine(sb, chart, "田宅宮", "住まい・不動産・家庭環境", "住環境や家庭の安定、蓄えに表れ");

        // The interpersonal-domain and 六親系 passages are both keyed on the life palace's first
        // major star, not on any of the kin palaces.
        if (PremiumReadingLibrary.Enabled && chart.MingPalace.MajorStars.Count > 0)
        {
            var lead = chart.MingPalace.MajorStars[0].Name;
            var dom = StarDomainLibrary.Find(lead, "対人");
            if (dom is not null)
            {
                sb.AppendLine();
                sb.AppendLine(dom.Body);
            }
            var grp = StarPalaceGroupLibrary.Find(lead, "六親系");
            if (grp is not null)
            {
                sb.AppendLine();
                sb.AppendLine(grp.Body);
            }
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Writes a single bullet for the given palace. A palace that cannot be found is skipped
    /// silently, so a chart missing one of the five palaces just gets a shorter list.
    /// </summary>
    private static void AppendKinLine(StringBuilder sb, ZiweiChart chart, string palaceName, string role, string clause)
    {
        var palace = FindPalace(chart, palaceName);
        if (palace is null) return;

        if (palace.MajorStars.Count > 0)
        {
            var lead = palace.MajorStars[0];
            // The marker is appended when any star in the palace, major or minor, carries a
            // transformation other than None.
            var marker = palace.AllStars.Any(
                s => s.Transformation != SihuaKind.None) ? "（四化が絡み、この領域が人生の重点になります）" : "";
            sb.AppendLine(
                $"・{palace.Name}（{role}）＝{string.Join("・", palace.MajorStars.Select(s => s.Label))}："
                + $"{ReadingMaster.StarEssence(lead.Name)}が、{clause}ます{marker}。");
        }
        else
        {
            // An empty palace borrows only the first major star of the palace opposite by branch.
            // Without one, the generic empty-palace sentence is used.
            var opp = OppositeOf(chart, palace);
            var lend = opp?.MajorStars.FirstOrDefault();
            var detail = lend is null
                ? "対宮の星を借りて読む空宮で、相手や環境の影響を受けやすい領域です"
                : $"空宮のため対宮の{lend.Name}を借りて読み、{ReadingMaster.StarEssence(lend.Name)}の色が{clause}ます";
            sb.AppendLine($"・{palace.Name}（{role}）＝{detail}。");
        }
    }

    // -------------------- 生年四化 --------------------
    private static void AppendBirthSihua(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【生年四化の影響】");
        sb.AppendLine("生年四化は、生まれ年の干によって四つの星（化禄・化権・化科・化忌）に与えられる特別な力です。どの星がどの宮で四化を帯びるかで、人生の追い風と課題の在りかが分かります。");

        // Every birth transformation gets one bullet, in the order the chart lists them. An empty
        // list produces only the introduction.
        foreach (var t in chart.BirthTransformations)
        {
            var palaceMeaning = ReadingMaster.PalaceMeaning(t.PalaceName);
            sb.AppendLine(
                $"・{t.Kind}：{t.StarName}が{t.PalaceName}（{palaceMeaning}）に入ります。{ReadingMaster.SihuaEffect(t.Kind)}。");
        }

        // Only the first 化忌 entry gets the emphasis sentence. If there is none, the sentence is
        // skipped.
        var ji = chart.BirthTransformations.FirstOrDefault(t => t.Kind == SihuaKind.化忌);
        if (ji is not null)
        {
            sb.AppendLine(
                $"とりわけ化忌（{ji.StarName}・{ji.PalaceName}）は、人生で繰り返し向き合うテーマを示します。"
                + "避けるより、丁寧に手をかける対象として扱うと、課題が強みへ転じていきます。");
        }

        if (PremiumReadingLibrary.Enabled)
        {
            foreach (var t in chart.BirthTransformations)
            {
                // The palace name is normalized before the library lookup, and the transformation
                // kind is passed as its enum name text.
                var modern = ReadingMaster.NormalizePalace(t.PalaceName);
                var entry = TransformationLibrary.Find(t.Kind.ToString(), modern);
                if (entry is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(entry.Body);
                }
            }
        }

        // 庚干のように化科・化忌の対象星に流派差がある場合の明示。
        if (chart.Warnings.Any(w => w.Contains("庚干", StringComparison.Ordinal)))
        {
            // This note depends on a chart warning containing "庚干" and quotes the chart profile's
            // GengSihua setting. It is not derived from the birth year directly.
            sb.AppendLine(
                "なお生まれ年の干が庚の場合、化科・化忌の対象星には流派差があります。"
                + $"本ソフトの採用流派（{chart.Profile.GengSihua}）に基づいて算出しており、他流派では化科・化忌が入れ替わることがあります（要監修）。");
        }

        sb.AppendLine();
    }

    // -------------------- 大限 --------------------
    private static void AppendDecades(StringBuilder sb, ZiweiChart chart)
    {
        sb.AppendLine("【大限の流れ】");
        // Any direction value other than the two known ones prints as undetermined rather than
        // failing.
        var dir = chart.DecadeDirection switch
        {
            LuckDirection.Forward => "順行（地支を順に進む）",
            LuckDirection.Backward => "逆行（地支を逆に進む）",
            _ => "（方向未確定）"
        };
        sb.AppendLine(
            $"大限は10年ごとに人生の主舞台となる宮が移っていく、後天運の大きな波です。本命盤の大限は{dir}で、"
            + $"五行局数（{chart.FiveElementClassNumber}）の歳から命宮の大限が始まります。");

        // 数え年ベースで現在の大限を特定する。
        var currentAge = CountedAge(chart);
        // Decades are sorted by start age so that the listing and the current-decade search do not
        // depend on the chart's stored order.
        var ordered = chart.Decades.OrderBy(d => d.StartAge).ToList();
        // A decade is current when the counted age lies within both of its ends, inclusive. Ages
        // before the first decade or after the last give null, which leads to the fallback note
        // below.
        var current = ordered.FirstOrDefault(d => currentAge >= d.StartAge && currentAge <= d.EndAge);

        // Decades that have already ended are skipped and at most five are listed. For example, at
        // counted age 38 with decades 36–45, 46–55 and so on, the list runs from 36–45 through the
        // next four.
        foreach (var d in ordered.Where(d => d.EndAge >= currentAge).Take(5))
        {
            var p = chart.PalaceAt(d.Branch);
            // The current decade is recognized by matching start age, and the trailing TrimEnd
            // removes the spaces left when the mark is empty.
            var mark = current is not null && d.StartAge == current.StartAge ? "← 現在" : "";
            var leads = p.MajorStars.Count > 0
                ? string.Join("・", p.MajorStars.Select(s => s.Label))
                : "（空宮・対宮借星）";
            sb.AppendLine($"・{d.StartAge}〜{d.EndAge}歳　{d.PalaceName}（{ZiweiCodes.Kanji(d.Branch)}）／主星 {leads} {mark}".TrimEnd());
        }

        if (current is not null)
        {
            var p = chart.PalaceAt(current.Branch);
            // The guide uses the decade palace's own lead star, else the opposite palace's. Only
            // when both are empty does the borrowed-star wording appear.
            var leadName = p.MajorStars.FirstOrDefault()?.Name
                           ?? OppositeOf(chart, p)?.MajorStars.FirstOrDefault()?.Name;
            var guide = leadName is null
                ? "対宮の星を借りて読む空宮の大限で、環境や周囲の影響を受けやすい10年です"
                : $"{ReadingMaster.PalaceMeaning(current.PalaceName)}がテーマとなり、"
                  + $"{ReadingMaster.StarEssence(leadName)}が前面に出る10年です";
            sb.AppendLine(
                $"現在は{current.StartAge}〜{current.EndAge}歳の{current.PalaceName}の大限。{guide}。");
            if (PremiumReadingLibrary.Enabled)
            {
                var modern = ReadingMaster.NormalizePalace(current.PalaceName);
                var decadeMeaning = DecadeThemeLibrary.Find(modern, "意味");
                if (decadeMeaning is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(decadeMeaning.Body);
                }
                var decadeUse = DecadeThemeLibrary.Find(modern, "過ごし方");
                if (decadeUse is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(decadeUse.Body);
                }
                // The twelve-stage and 博士 passages are looked up from the current decade's palace,
                // not from the life palace.
                var stage = StageBoshiLibrary.FindStage(p.TwelveStage);
                if (stage is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(stage.Body);
                }
                var boshi = StageBoshiLibrary.FindBoshi(p.BoshiStar);
                if (boshi is not null)
                {
                    sb.AppendLine();
                    sb.AppendLine(boshi.Body);
                }
            }
        }
        else
        {
            // Written when the counted age falls outside every listed decade, so the reader is
            // pointed back to the list above.
            sb.AppendLine("（現在年齢に該当する大限の特定には、正確な起運年齢の確認が必要です。上の一覧を目安にお読みください。）");
        }

        sb.AppendLine();
    }

    // -------------------- テーマ別の深掘り --------------------
    // ユーザーが選んだテーマ（恋愛・結婚・仕事・転職・健康・金運・総合）に応じて、
    // 該当する宮と四化を明示的に拾い、ターゲット読みを追加する。
    private static void AppendThemeDeepDive(
        StringBuilder sb,
        ZiweiChart chart,
        string themeKey,
        string themeLabel,
        string name)
    {
        sb.AppendLine($"【テーマ別の深掘り（{themeLabel}）】");

        // themeKey only ever holds a KnownThemes entry, because ResolveTheme guarantees that. 総合,
        // together with anything unmatched, lands in the default branch.
        switch (themeKey)
        {
            case "恋愛":
            case "結婚":
            {
                var spouse = FindPalace(chart, "夫妻宮");
                // The lead star is the spouse palace's first major star, else its opposite
                // palace's. It stays null only when both are empty or the spouse palace is
                // missing.
                var lead = spouse?.MajorStars.FirstOrDefault()?.Name
                           ?? (spouse is null ? null : OppositeOf(chart, spouse)?.MajorStars.FirstOrDefault()?.Name);
                if (lead is not null)
                {
                    sb.AppendLine(
                        $"{themeLabel}の核は夫妻宮です。主星{lead}が示す愛し方は、"
                        + $"{ReadingMaster.StarForTheme(lead, "恋愛")}。");
                }
                else
                {
                    sb.AppendLine("夫妻宮は空宮で、向かいの官禄宮の星を借りて配偶者像を読みます。相手の社会的な顔や仕事ぶりに惹かれやすい傾向です。");
                }
                AppendSihuaInPalace(sb, chart, "夫妻宮", "夫妻宮に入る四化は、恋愛・結婚の追い風と課題を直接示します");
                // The decade helper always writes the guide sentence, adding the current decade in
                // front when one is found.
                AppendCurrentDecadeForTheme(sb, chart, "ご縁の動きは、夫妻宮や向かいの宮へ大限・流年が巡る時期に活発になりやすくなります");
                // 恋愛/結婚テーマ: 夫妻の核星を「恋愛」領域で深掘り
                AppendStarDomainDeepDive(sb, lead, DomainForTheme(themeKey));
                break;
            }
            case "仕事":
            case "転職":
            {
                var career = FindPalace(chart, "官禄宮");
                var lead = career?.MajorStars.FirstOrDefault()?.Name
                           ?? (career is null ? null : OppositeOf(chart, career)?.MajorStars.FirstOrDefault()?.Name);
                if (lead is not null)
                {
                    sb.AppendLine(
                        $"適職の核は官禄宮です。主星{lead}から、{ReadingMaster.StarForTheme(lead, "仕事")}。");
                }
                else
                {
                    sb.AppendLine("官禄宮は空宮で、向かいの夫妻宮の星を借りて働き方を読みます。人との関わりの中で役割を得る形が向きます。");
                }
                AppendSihuaInPalace(sb, chart, "官禄宮", "官禄宮の四化は、出世運・転機の追い風と注意点を示します");
                // The job-change variant shares the work branch and only adds this one extra
                // sentence.
                if (themeKey == "転職")
                {
                    sb.AppendLine("転職・独立は、官禄宮や財帛宮へ好い四化が巡る大限・流年に動くと、流れに乗りやすくなります。");
                }
                AppendCurrentDecadeForTheme(sb, chart, "仕事の転機は、官禄宮の星と同系の運が巡る時期に表れやすくなります");
                // 仕事/転職テーマ: 官禄の核星を「仕事」領域で深掘り
                AppendStarDomainDeepDive(sb, lead, DomainForTheme(themeKey));
                break;
            }
            case "健康":
            {
                var health = FindPalace(chart, "疾厄宮");
                // For health, lead falls back to an empty string instead of null. The hint
                // sentence is therefore always written, and the later domain deep dive skips an
                // empty name.
                var lead = health?.MajorStars.FirstOrDefault()?.Name
                           ?? (health is null ? null : OppositeOf(chart, health)?.MajorStars.FirstOrDefault()?.Name)
                           ?? "";
                sb.AppendLine(
                    $"健康の核は疾厄宮です。{ReadingMaster.HealthHint(lead)}が体質の目安です。");
                sb.AppendLine("これはあくまで紫微斗数上の傾向であり、医療診断ではありません。気になる症状は必ず医療機関にご相談ください。");
                AppendSihuaInPalace(sb, chart, "疾厄宮", "疾厄宮の四化は、体調の波が出やすいテーマを示します");
                AppendCurrentDecadeForTheme(sb, chart, "疾厄宮や命宮へ煞星・化忌が巡る時期は、検診と休養を先に予定へ入れてください");
                // 健康テーマ: 疾厄の核星を「健康」領域で深掘り
                AppendStarDomainDeepDive(sb, lead, DomainForTheme(themeKey));
                break;
            }
            case "金運":
            {
                var wealth = FindPalace(chart, "財帛宮");
                var lead = wealth?.MajorStars.FirstOrDefault()?.Name
                           ?? (wealth is null ? null : OppositeOf(chart, wealth)?.MajorStars.FirstOrDefault()?.Name);
                if (lead is not null)
                {
                    sb.AppendLine(
                        $"金運の核は財帛宮です。主星{lead}から、{ReadingMaster.StarForTheme(lead, "金運")}。");
                }
                else
                {
                    sb.AppendLine("財帛宮は空宮で、向かいの福徳宮の星を借りて財運を読みます。価値観や楽しみの方向にお金が動きやすい傾向です。");
                }
                // Only the first 化禄 birth transformation is quoted as the entry point for money.
                var lu = chart.BirthTransformations.FirstOrDefault(t => t.Kind == SihuaKind.化禄);
                if (lu is not null)
                {
                    sb.AppendLine(
                        $"生年化禄は{lu.StarName}（{lu.PalaceName}）に入り、ここが財・縁の入り口になります。"
                        + $"{lu.PalaceName}の分野を伸ばすと実入りが増えやすくなります。");
                }
                AppendSihuaInPalace(sb, chart, "財帛宮", "財帛宮の四化は、お金の増減が表れやすいテーマを示します");
                AppendCurrentDecadeForTheme(sb, chart, "財帛宮や官禄宮へ化禄が巡る時期は実入りが、化忌が巡る時期は支出の整理が中心になります");
                // 金運テーマ: 財帛の核星を「金運」領域で深掘り
                AppendStarDomainDeepDive(sb, lead, DomainForTheme(themeKey));
                break;
            }
            // Reached for 総合 and for every theme ResolveTheme could not match. It reads the life
            // palace and then summarizes career, love and money.
            default:
            {
                // 総合
                var lead = chart.MingPalace.MajorStars.FirstOrDefault()?.Name
                           ?? OppositeOf(chart, chart.MingPalace)?.MajorStars.FirstOrDefault()?.Name;
                if (lead is not null)
                {
                    sb.AppendLine(
                        $"人生の主軸は命宮の{lead}です。迷ったときは、"
                        + $"{ReadingMaster.StarEssence(lead)}という持ち味に立ち返ると、選択がぶれません。");
                }
                else
                {
                    sb.AppendLine("命宮が空宮のため、人生の主軸は遷移宮の借星と三方四正の総合で読みます。環境を選ぶことが、そのまま生き方の選択になります。");
                }

                // These three lookups take only each palace's own first major star, without the
                // opposite-palace fallback. A null shows the borrowed-star wording in the sentence
                // below.
                var career = FindPalace(chart, "官禄宮")?.MajorStars.FirstOrDefault()?.Name;
                var spouse = FindPalace(chart, "夫妻宮")?.MajorStars.FirstOrDefault()?.Name;
                var wealth = FindPalace(chart, "財帛宮")?.MajorStars.FirstOrDefault()?.Name;
                sb.AppendLine(
                    $"仕事は{(career is null ? "官禄宮の借星" : ReadingMaster.StarForTheme(career, "仕事"))}。"
                    + $"恋愛・家庭は{(spouse is null ? "夫妻宮の借星を軸に" : ReadingMaster.StarForTheme(spouse, "恋愛"))}。"
                    + $"金運は{(wealth is null ? "財帛宮の借星を軸に" : ReadingMaster.StarForTheme(wealth, "金運"))}。"
                    + "この四領域のバランスを意識すると、総合的に運が整います。");
                AppendCurrentDecadeForTheme(sb, chart, "大限の節目と現在の宮を手帳に書き込み、攻める時期と整える時期を分けてください");
                // 総合: 命宮の主軸星を「総合」領域で深掘り
                AppendStarDomainDeepDive(sb, lead, DomainForTheme(themeKey));
                break;
            }
        }

        sb.AppendLine();
    }

    // 星×領域の深掘り（ライブラリが有効で、星名がある時のみ）。
    private static void AppendStarDomainDeepDive(StringBuilder sb, string? starName, string domainKey)
    {
        // Both guards end the method without writing anything, so a missing star name or a
        // disabled library leaves no blank line behind.
        if (!PremiumReadingLibrary.Enabled) return;
        if (string.IsNullOrEmpty(starName)) return;
        var d = StarDomainLibrary.Find(starName!, domainKey);
        if (d is not null)
        {
            sb.AppendLine();
            sb.AppendLine(d.Body);
        }
    }

    // テーマ名 → 領域キー（テーマと領域で語が異なる: 結婚→「恋愛」、転職→「仕事」、総合→「総合」）
    private static string DomainForTheme(string themeKey) => themeKey switch
    {
        "恋愛" or "結婚" => "恋愛",
        "仕事" or "転職" => "仕事",
        "健康" => "健康",
        "金運" => "金運",
        _ => "総合"
    };

    // -------------------- 免責 --------------------
    private static void AppendDisclaimer(StringBuilder sb)
    {
        sb.AppendLine("【鑑定にあたって】");
        sb.AppendLine(
            "本鑑定は紫微斗数に基づく傾向の整理であり、将来の結果や成果を保証するものではありません。"
            + "星の安置・廟旺・四化・大限の算法は流派によって異なり、本書は通俗代表値（参考値）で計算しています。"
            + "とくに庚干四化・年境界・廟旺表などは流派差があるため、最終的な解釈は採用流派の前提を踏まえてお読みください。");
        sb.AppendLine(
            "また本書は、医療・法律・税務・投資・雇用などの専門的判断の代替にはなりません。"
            + "健康・お金・契約など重要な決定については、必ず各分野の専門家にご相談ください。"
            + "鑑定はあなたの選択を縛るものではなく、持ち味を活かし、より良い選択をするための地図としてお使いください。");
    }

    // -------------------- 共通テキスト化ヘルパ --------------------
    private static void AppendStarLine(StringBuilder sb, Star star, string? suffix)
    {
        // ToThreeTier's "—" result means no brightness tier is on record, and in that case the
        // tier bracket is left out entirely.
        var tier = ReadingMaster.ToThreeTier(star.Brightness);
        var brightnessNote = tier == "—" ? "" : $"（廟旺={tier}）";
        sb.AppendLine($"・{star.Label}{brightnessNote}{suffix}：{ReadingMaster.StarEssence(star.Name)}。{ReadingMaster.StarAdvice(star.Name)}。");

        // The tone sentence is dropped when its text starts with the no-record phrase, so the
        // reading does not repeat a missing-data notice under every star.
        var brightnessTone = ReadingMaster.BrightnessTone(star.Brightness);
        // 強弱の収録がない時は、その旨の文を重ねない。
        if (!brightnessTone.StartsWith("強弱の収録", StringComparison.Ordinal))
        {
            sb.AppendLine($"　{brightnessTone}。");
        }

        // A star carrying no transformation gets no third line, so each star takes one to three
        // lines.
        if (star.Transformation != SihuaKind.None)
        {
            sb.AppendLine(
                $"　この星は生年四化の{star.Transformation}を帯びています。{ReadingMaster.SihuaEffect(star.Transformation)}。");
        }
    }

    private static void AppendBrightnessNote(StringBuilder sb, Star star, string palaceName)
    {
        var tier = ReadingMaster.ToThreeTier(star.Brightness);
        // With no tier on record, the spouse brightness note is skipped completely rather than
        // written half-empty.
        if (tier == "—") return;
        var tone = ReadingMaster.BrightnessTone(star.Brightness);
        sb.AppendLine($"{palaceName}での{star.Name}は廟旺={tier}。{tone}。");
    }

    private static void AppendTriangleMember(StringBuilder sb, string label, Palace? palace)
    {
        // A missing palace is skipped, so the 三方四正 list may show fewer than three members.
        if (palace is null) return;
        if (palace.MajorStars.Count > 0)
        {
            var star = string.Join("・", palace.MajorStars.Select(s => s.Label));
            sb.AppendLine($"・{label}：{palace.Name}に{star}。{ReadingMaster.StarEssence(palace.MajorStars[0].Name)}が、この方向の力になります。");
        }
        else
        {
            sb.AppendLine($"・{label}：{palace.Name}は空宮で、対宮の星を借りて読みます。");
        }
    }

    private static string DescribePalace(
        ZiweiChart chart,
        Palace? palace,
        string label,
        string role,
        string theme)
    {
        // Returns text instead of writing it, and the caller adds the line break. A missing palace
        // still yields one explanatory line.
        if (palace is null) return label + "の情報が得られませんでした。";

        if (palace.MajorStars.Count > 0)
        {
            var star = palace.MajorStars[0];
            var tier = ReadingMaster.ToThreeTier(star.Brightness);
            var brightnessNote = tier == "—" ? "" : $"（廟旺={tier}）";
            // The 四化 note looks at all stars in the palace, but the brightness tier shown is the
            // first major star's only.
            var hasSihua = palace.AllStars.Any(s => s.Transformation != SihuaKind.None);
            var sihuaNote = hasSihua ? "四化を帯びる星があり、この分野が人生の重点になります。" : "";
            return $"{label}（{role}）の主星は{string.Join("・", palace.MajorStars.Select(s => s.Label))}{brightnessNote}。{ReadingMaster.StarForTheme(star.Name, theme)}。{sihuaNote}";
        }
        else
        {
            var opp = OppositeOf(chart, palace);
            var oppLead = opp?.MajorStars.FirstOrDefault();
            // An empty palace borrows the opposite palace's first major star and names that
            // palace. Without a major star there, a generic sentence is returned.
            return oppLead is null
                ? $"{label}（{role}）は空宮で、対宮の星を借りて読みます。環境や相手の影響を受けやすい領域です。"
                : $"{label}（{role}）は空宮のため、向かいの{opp!.Name}の{oppLead.Name}を借りて読みます。{ReadingMaster.StarForTheme(oppLead.Name, theme)}。";
        }
    }

    private static void AppendSihuaInPalace(StringBuilder sb, ZiweiChart chart, string palaceName, string intro)
    {
        var palace = FindPalace(chart, palaceName);
        if (palace is null) return;
        // Both major and minor stars are scanned, and each transformed star gets its own bullet
        // after the introduction.
        var sihuaStars = palace.AllStars.Where(s => s.Transformation != SihuaKind.None).ToList();
        if (sihuaStars.Count == 0)
        {
            sb.AppendLine($"{palaceName}には生年四化の直接の絡みはなく、星本来の性質がそのまま出ます。");
            return;
        }

        sb.AppendLine($"{intro}。");
        foreach (var star in sihuaStars)
        {
            sb.AppendLine($"・{star.Name}の{star.Transformation}：{ReadingMaster.SihuaEffect(star.Transformation)}。");
        }
    }

    private static void AppendCurrentDecadeForTheme(StringBuilder sb, ZiweiChart chart, string guide)
    {
        var age = CountedAge(chart);
        // The same inclusive age match as in AppendDecades, so both sections agree on which decade
        // is current.
        var decade = chart.Decades
            .OrderBy(d => d.StartAge)
            .FirstOrDefault(d => age >= d.StartAge && age <= d.EndAge);
        if (decade is not null)
        {
            sb.AppendLine($"いまは{decade.StartAge}〜{decade.EndAge}歳の{decade.PalaceName}の大限です。{guide}。");
        }
        else
        {
            // With no matching decade, the guide sentence is still written, only without the age
            // range.
            sb.AppendLine($"{guide}。");
        }
    }

    // -------------------- 宮の検索 --------------------
    private static Palace? FindPalace(ZiweiChart chart, string modernName)
        => chart.Palaces.FirstOrDefault(p => ReadingMaster.NormalizePalace(p.Name) == modernName);

    /// <summary>
    /// The opposite palace is the one whose branch sits six positions ahead on the twelve-branch
    /// ring. For example, index 8 gives (8 + 6) % 12 = 2, and index 2 gives 8 back. Null is
    /// returned when no palace holds that branch.
    /// </summary>
    private static Palace? OppositeOf(ZiweiChart chart, Palace palace)
    {
        // 対宮 = 地支が六冲の位置にある宮（branchIndex + 6）。
        var oppIndex = (ZiweiCodes.Index(palace.Branch) + 6) % 12;
        var oppBranch = ZiweiCodes.BranchAt(oppIndex);
        return chart.Palaces.FirstOrDefault(p => p.Branch == oppBranch);
    }

    /// <summary>
    /// Counted age is current year minus the chart's effective year plus 1. A chart whose effective
    /// year is the current year gives 1, and a year N earlier gives N + 1.
    /// </summary>
    private static int CountedAge(ZiweiChart chart)
    {
        // 数え年: 今年 - 生年 + 1（最低1）。
        var baseYear = chart.EffectiveDateTime.Year;
        // Reads the machine's local clock, so the same chart can give a different current decade
        // depending on when the reading is generated.
        var now = DateTime.Now.Year;
        // Math.Max keeps the result at least 1, even for an effective year later than the current
        // one.
        return Math.Max(1, now - baseYear + 1);
    }

    // -------------------- その他小物 --------------------
    private static string ResolveTheme(string? theme)
    {
        // Blank or null input maps to 総合, matching the 総合鑑定 label chosen in Generate.
        if (string.IsNullOrWhiteSpace(theme)) return "総合";
        foreach (var known in KnownThemes)
        {
            // The match is an ordinal substring test, so the theme text may carry extra words
            // around a known theme name.
            if (theme!.Contains(known, StringComparison.Ordinal)) return known;
        }
        return "総合";
    }

    private static string StripLabel(string label)
    {
        // Cuts the label at its first '[' and keeps what comes before it. A label with no '[' is
        // returned unchanged.
        var idx = label.IndexOf('[');
        return idx < 0 ? label : label[..idx];
    }

    private static void AppendBlank(StringBuilder sb)
    {
        sb.AppendLine();
    }
}
