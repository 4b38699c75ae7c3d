/*
 * Scores how well two charts match, starting from 50, and builds the report from the same facts.
 * Analyze first checks the two life-palace branches against the harmony, trine and clash tables.
 * It then compares the major stars of the life and spouse palaces, and checks each birth
 * transformation of one chart against the other chart's palaces. Every hit adds a relation and a
 * score delta, and AddBodyReference repeats the branch check for the body palaces. The final
 * clamped score feeds the area rows, which are offsets from it, and BuildSummary turns the same
 * flags into text.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

internal static class ZiweiCompatibilityAnalyzer
{
    /// <summary>
    /// Unordered pairs of branch indices as ZiweiCodes.Index returns them, and Match accepts either
    /// order. No pair here also appears in Liuchong, so two branches are never both harmony and
    /// clash.
    /// </summary>
    private static readonly (int A, int B)[] Liuhe =
    [
        (0, 1), (2, 11), (3, 10), (4, 9), (5, 8), (6, 7)
    ];

    /// <summary>
    /// Three-member groups, each with the label used in the relation text. The first group that
    /// holds both indices wins.
    /// </summary>
    private static readonly (int[] Members, string Label)[] Sanhe =
    [
        ([8, 0, 4], "水局"),
        ([2, 6, 10], "火局"),
        ([5, 9, 1], "金局"),
        ([11, 3, 7], "木局")
    ];

    /// <summary>
    /// Every pair here is six indices apart, for example 3 and 9.
    /// </summary>
    private static readonly (int A, int B)[] Liuchong =
    [
        (0, 6), (1, 7), (2, 8), (3, 9), (4, 10), (5, 11)
    ];

    /// <summary>
    /// Fixes the order of the cross relations. It also ensures both cross dictionaries below get
    /// every key.
    /// </summary>
    private static readonly SihuaKind[] SihuaCrossKinds =
        [SihuaKind.化禄, SihuaKind.化権, SihuaKind.化科, SihuaKind.化忌];

    /// <summary>
    /// Throws on a null chart and does not change either chart. The score moves with each relation
    /// and is clamped only near the end.
    /// </summary>
    public static ZiweiCompatibilityResult Analyze(ZiweiChart a, ZiweiChart b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        var relations = new List<CompatibilityRelation>();
        var score = 50;
        var nameA = a.Input.DisplayName;
        var nameB = b.Input.DisplayName;
        var mingA = ZiweiCodes.Index(a.MingBranch);
        var mingB = ZiweiCodes.Index(b.MingBranch);

        // For mingA 11 and mingB 2, the pair (2, 11) matches through the reversed comparison in
        // Match.
        var liuhe = Liuhe.Any(p => Match(p.A, p.B, mingA, mingB));

        // Equal branches are excluded here, so identical life palaces count as same rather than
        // trine.
        var trine = Sanhe.FirstOrDefault(t => t.Members.Contains(mingA) && t.Members.Contains(mingB) && mingA != mingB);
        // When nothing matches, FirstOrDefault on a tuple array returns a default tuple whose
        // Members is null, which is what this tests.
        var trineFound = trine.Members != null;
        var chong = Liuchong.Any(p => Match(p.A, p.B, mingA, mingB));
        var same = mingA == mingB;

        if (liuhe)
        {
            score += 16;
            relations.Add(new CompatibilityRelation(
                "命宮六合",
                "噛み合う",
                $"{ZiweiCodes.Kanji(a.MingBranch)}・{ZiweiCodes.Kanji(b.MingBranch)}",
                "命宮が六合。生活感覚や歩調が自然に噛み合いやすい縁"));
        }

        if (trineFound)
        {
            score += 12;
            relations.Add(new CompatibilityRelation(
                "命宮三合",
                "目的を共有",
                $"{ZiweiCodes.Kanji(a.MingBranch)}・{ZiweiCodes.Kanji(b.MingBranch)}",
                $"命宮が{trine.Label}の三合。方向性・目的を共有すると強く協力できる"));
        }

        if (chong)
        {
            score -= 12;
            relations.Add(new CompatibilityRelation(
                "命宮対冲",
                "変動・刺激",
                $"{ZiweiCodes.Kanji(a.MingBranch)}・{ZiweiCodes.Kanji(b.MingBranch)}",
                "命宮が対冲。刺激と変化が多く、距離感の工夫が活かし方の鍵"));
        }

        if (same)
        {
            score += 6;
            relations.Add(new CompatibilityRelation(
                "命宮同宮",
                "似た気質",
                ZiweiCodes.Kanji(a.MingBranch),
                "命宮が同じ地支。価値観や気質が近く、安心しやすい一方で刺激は控えめ"));
        }

        // 命宮主星の一致
        var starA = a.MingPalace.MajorStars.Select(s => s.Name).ToHashSet();
        // Names are distinct on each side. Any overlap adds 6 once, however many stars are shared.
        var starB = b.MingPalace.MajorStars.Select(s => s.Name).ToHashSet();
        var shared = starA.Intersect(starB).ToList();
        if (shared.Count > 0)
        {
            score += 6;
            relations.Add(new CompatibilityRelation(
                "主星共通",
                "響き合う",
                string.Join("・", shared),
                "命宮に同じ主星を持ち、根の価値観が響き合う"));
        }

        // 夫妻宮と相手の命宮主星の符合（求める相手像の一致）
        var spouseA = SpousePalace(a);
        var spouseB = SpousePalace(b);
        // A chart without a spouse palace gives an empty list. It can then be matched only from
        // the other side, and it gets no spouse-palace transformation hits.
        var spouseStarsA = spouseA?.MajorStars.Select(s => s.Name).ToList() ?? [];
        var spouseStarsB = spouseB?.MajorStars.Select(s => s.Name).ToList() ?? [];
        // Either direction is enough, for example A's spouse palace holding a star that also sits
        // in B's life palace.
        var spouseFit = spouseStarsA.Intersect(starB).Any() || spouseStarsB.Intersect(starA).Any();
        if (spouseFit)
        {
            score += 10;
            // A match in both directions gives 双方. Otherwise the relation names the person whose
            // spouse palace matched.
            var who = spouseStarsA.Intersect(starB).Any() && spouseStarsB.Intersect(starA).Any()
                ? "双方"
                : spouseStarsA.Intersect(starB).Any() ? nameA : nameB;
            relations.Add(new CompatibilityRelation(
                "夫妻宮符合",
                "配偶者像が合致",
                who,
                "相手の命宮主星が夫妻宮の主星と符合。求める相手像に近い縁"));
        }

        // 生年四化（化禄／化権／化科／化忌）の交差 — 命宮と夫妻宮の双方
        var mingCross = new Dictionary<SihuaKind, bool>();
        var spouseCross = new Dictionary<SihuaKind, bool>();
        foreach (var kind in SihuaCrossKinds)
        {
            // A hit in either direction counts once. If both charts' transformations of this kind
            // land in each other's life palace, the delta is still added only once.
            var mingHit = CrossSihua(a, kind, b.MingPalace) || CrossSihua(b, kind, a.MingPalace);
            // Each chart's spouse palace is tested against the other chart's transformation, and a
            // null palace gives false.
            var spouseHit = CrossSihua(a, kind, spouseB) || CrossSihua(b, kind, spouseA);
            mingCross[kind] = mingHit;
            spouseCross[kind] = spouseHit;

            if (mingHit)
            {
                var (delta, className, meaning) = MingCrossMeta(kind);
                score += delta;
                relations.Add(new CompatibilityRelation(
                    $"{kind}交差（命宮）", className, "生年四化", meaning));
            }

            if (spouseHit)
            {
                var (delta, className, meaning) = SpouseCrossMeta(kind);
                score += delta;
                relations.Add(new CompatibilityRelation(
                    $"{kind}交差（夫妻宮）", className, "生年四化", meaning));
            }
        }

        // All four keys exist because the loop covers every entry of SihuaCrossKinds, so these
        // lookups and those in BuildSummary cannot miss.
        var mingHuaLu = mingCross[SihuaKind.化禄];
        var mingHuaJi = mingCross[SihuaKind.化忌];
        var spouseHuaLu = spouseCross[SihuaKind.化禄];
        var spouseHuaQuan = spouseCross[SihuaKind.化権];
        var spouseHuaKe = spouseCross[SihuaKind.化科];
        var spouseHuaJi = spouseCross[SihuaKind.化忌];

        // This runs before the empty check, so a body-palace relation on its own keeps the default
        // calm relation out.
        AddBodyReference(relations, ref score, a, b);

        // This applies only when nothing matched at all. BuildSummary has its own fallback that
        // ignores the body palaces, so the two fallbacks can differ.
        if (relations.Count == 0)
        {
            relations.Add(new CompatibilityRelation("総評", "穏やか", "—", "際立った合・冲はなく、穏やかに関係を育てられる組み合わせ"));
        }

        // For example, 50 + 16 for harmony + 10 for spouse fit + 8 and 9 for 化禄 crosses + 4 for
        // body harmony gives 97, which is kept. Any higher raw total stops at 98.
        score = Math.Clamp(score, 5, 98);

        // Each area score is the final overall score plus an area offset, clamped to the same
        // range. For example, overall 66 with no trine, clash, shared star or 化権 spouse cross
        // gives a work score of 66 − 2 = 64, graded 普通.
        int Clamp(int delta) => Math.Clamp(score + delta, 5, 98);

        // Each row writes its offset expression twice, once for the score and once for the grade,
        // so both copies must change together. In the love row's text, conditions are tested in
        // order and the first true one wins.
        var rows = new List<CompatibilityScoreRow>
        {
            new("総合", score, Grade(score), score >= 70 ? "自然に寄り添える好相性" : score >= 50 ? "工夫次第で安定する相性" : "違いを尊重する努力が要る相性"),
            new("恋愛・結婚", Clamp((spouseFit ? 6 : 0) + (liuhe ? 3 : 0)
                + (mingHuaLu ? 3 : 0) + (spouseHuaLu ? 5 : 0) + (spouseHuaKe ? 3 : 0) + (spouseHuaQuan ? 1 : 0)
                - (spouseHuaJi ? 5 : 0) - (chong ? 3 : 0)), Grade(Clamp((spouseFit ? 6 : 0) + (liuhe ? 3 : 0)
                + (mingHuaLu ? 3 : 0) + (spouseHuaLu ? 5 : 0) + (spouseHuaKe ? 3 : 0) + (spouseHuaQuan ? 1 : 0)
                - (spouseHuaJi ? 5 : 0) - (chong ? 3 : 0))),
                spouseHuaLu || spouseHuaKe ? "夫妻宮に相手の吉い四化が入り、恋愛・結婚運に追い風がある配置（参考）"
                : spouseHuaJi ? "夫妻宮に化忌が入り、感情面の行き違いに配慮が要る配置（参考）"
                : spouseFit ? "夫妻宮が符合し求める相手像に近い"
                : chong ? "対冲があり生活リズムの調整が鍵" : "縁を丁寧に育てると安定"),
            new("仕事・協力", Clamp((trineFound ? 6 : -2) + (chong ? 2 : 0) + (shared.Count > 0 ? 2 : 0) + (spouseHuaQuan ? 1 : 0)), Grade(Clamp((trineFound ? 6 : -2) + (chong ? 2 : 0) + (shared.Count > 0 ? 2 : 0) + (spouseHuaQuan ? 1 : 0))), trineFound ? "三合で目的を共有すると強い" : chong ? "対冲は推進力・刺激にもなる" : "役割分担で力を発揮"),
            new("家庭・生活", Clamp((liuhe ? 6 : -2) - (mingHuaJi ? 4 : 0) - (spouseHuaJi ? 3 : 0) + (same ? 2 : 0)), Grade(Clamp((liuhe ? 6 : -2) - (mingHuaJi ? 4 : 0) - (spouseHuaJi ? 3 : 0) + (same ? 2 : 0))), liuhe ? "六合で日々の歩調が合う" : mingHuaJi || spouseHuaJi ? "化忌交差があり距離感の調整を" : "互いの領分を尊重しやすい"),
            new("価値観", Clamp((same || shared.Count > 0 ? 4 : -2) + (mingHuaLu ? 2 : 0) + (mingCross[SihuaKind.化科] ? 2 : 0)), Grade(Clamp((same || shared.Count > 0 ? 4 : -2) + (mingHuaLu ? 2 : 0) + (mingCross[SihuaKind.化科] ? 2 : 0))), same || shared.Count > 0 ? "命宮の気質が近く価値観が揃いやすい" : "価値観の差を尊重すると噛み合う")
        };

        // Any one of these positive flags selects the first text. The same-branch and shared-star
        // flags are not part of this test.
        var strengths = (liuhe || mingHuaLu || spouseHuaLu || mingCross[SihuaKind.化権] || spouseHuaQuan || mingCross[SihuaKind.化科] || spouseHuaKe || trineFound || spouseFit)
            ? "命宮の位相や夫妻宮の符合、四化（化禄・化権・化科）の交差など、互いを補い支え合う配置が見られます。"
            : "際立った補完は控えめですが、互いの領分を尊重することで安定しやすい組み合わせです。";

        // A life-palace clash or either 化忌 cross selects the caution text. A body-palace clash
        // does not.
        var cautions = (chong || mingHuaJi || spouseHuaJi)
            ? "命宮の対冲や化忌の交差（命宮・夫妻宮）があり、刺激や課題が出やすい配置です。距離感やタイミングの配慮が安定につながります。"
            : "目立った沖・化忌交差はなく、大きな衝突は起きにくい配置です。";

        var summary = BuildSummary(
            a, b, liuhe, trineFound, chong, same, spouseFit, mingCross, spouseCross, score);

        return new ZiweiCompatibilityResult(nameA, nameB, relations, rows, strengths, cautions, summary);
    }

    /// <summary>
    /// Finds the palace by name and returns null when no palace has that name.
    /// </summary>
    private static Palace? SpousePalace(ZiweiChart chart)
        => chart.Palaces.FirstOrDefault(p => p.Name == "夫妻宮");

    /// <summary>
    /// Returns true when the source chart's birth transformation of this kind falls on one of the
    /// target palace's major stars. Only the first transformation of the kind is used, and a
    /// missing or empty star name gives false.
    /// </summary>
    private static bool CrossSihua(ZiweiChart source, SihuaKind kind, Palace? targetPalace)
    {
        if (targetPalace is null)
        {
            return false;
        }

        var sihuaStar = source.BirthTransformations.FirstOrDefault(t => t.Kind == kind)?.StarName;
        if (string.IsNullOrEmpty(sihuaStar))
        {
            return false;
        }

        return targetPalace.MajorStars.Any(s => s.Name == sihuaStar);
    }

    /// <summary>
    /// Gives the score delta, relation class and meaning for a cross into the life palace. The
    /// default arm adds nothing.
    /// </summary>
    private static (int Delta, string Class, string Meaning) MingCrossMeta(SihuaKind kind) => kind switch
    {
        SihuaKind.化禄 => (8, "与え合う", "片方の化禄が相手の命宮主星に当たり、恵み・援助を与え合いやすい"),
        SihuaKind.化権 => (5, "主導権が生まれる（参考）", "片方の化権が相手の命宮主星に当たり、主導権や推進力が生まれやすい配置（参考値・流派差あり）"),
        SihuaKind.化科 => (5, "穏やかに支え合う（参考）", "片方の化科が相手の命宮主星に当たり、穏やかな理解・支え合いが生まれやすい配置（参考値）"),
        SihuaKind.化忌 => (-8, "課題の相手", "片方の化忌が相手の命宮主星に当たり、執着や課題が出やすい。配慮で関係が深まる"),
        _ => (0, "", "")
    };

    /// <summary>
    /// Gives the same data for the spouse palace. Here 化禄 and 化忌 weigh one point more than in the
    /// life palace, and 化権 one point less.
    /// </summary>
    private static (int Delta, string Class, string Meaning) SpouseCrossMeta(SihuaKind kind) => kind switch
    {
        SihuaKind.化禄 => (9, "恋愛・結婚運に追い風（参考）", "片方の化禄が相手の夫妻宮主星に当たり、恋愛・結婚面に恵みが入りやすい配置（参考値）"),
        SihuaKind.化権 => (4, "関係を主導する力学（参考）", "片方の化権が相手の夫妻宮主星に当たり、関係を主導する・される力学が生まれやすい配置（参考値・流派差あり）"),
        SihuaKind.化科 => (5, "穏やかな結びつき（参考）", "片方の化科が相手の夫妻宮主星に当たり、穏やかで調和的な結びつきが生まれやすい配置（参考値）"),
        SihuaKind.化忌 => (-9, "感情面の課題（参考）", "片方の化忌が相手の夫妻宮主星に当たり、恋愛・結婚面で執着やすれ違いが出やすい配置（参考値）"),
        _ => (0, "", "")
    };

    /// <summary>
    /// Takes score by ref, so its ±4 joins the total before the clamp. Harmony is checked first and
    /// returns, so at most one body relation is added.
    /// </summary>
    private static void AddBodyReference(
        List<CompatibilityRelation> relations,
        ref int score,
        ZiweiChart a,
        ZiweiChart b)
    {
        var ba = ZiweiCodes.Index(a.BodyBranch);
        var bb = ZiweiCodes.Index(b.BodyBranch);
        if (Liuhe.Any(p => Match(p.A, p.B, ba, bb)))
        {
            score += 4;
            relations.Add(new CompatibilityRelation(
                "身宮六合",
                "波長が合う（参考）",
                $"{ZiweiCodes.Kanji(a.BodyBranch)}・{ZiweiCodes.Kanji(b.BodyBranch)}",
                "身宮が六合。内面の波長・後天的な志向が合いやすい"));
            return;
        }

        if (Liuchong.Any(p => Match(p.A, p.B, ba, bb)))
        {
            score -= 4;
            relations.Add(new CompatibilityRelation(
                "身宮対冲",
                "刺激（参考）",
                $"{ZiweiCodes.Kanji(a.BodyBranch)}・{ZiweiCodes.Kanji(b.BodyBranch)}",
                "身宮が対冲。後天的な志向に違いが出やすい"));
        }
    }

    /// <summary>
    /// Returns true when (x, y) equals (a, b) in either order.
    /// </summary>
    private static bool Match(int a, int b, int x, int y)
        => (a == x && b == y) || (a == y && b == x);

    /// <summary>
    /// The lower bounds are inclusive: 80 and up is 良好, 65–79 おおむね良好, 50–64 普通, and below 50 要調整.
    /// </summary>
    private static string Grade(int score) => score switch
    {
        >= 80 => "良好",
        >= 65 => "おおむね良好",
        >= 50 => "普通",
        _ => "要調整"
    };

    /// <summary>
    /// Favourable lines come first, then the clash and 化忌 lines. A closing line with both names,
    /// life-palace stars and the score is always appended, and all lines are joined with newlines.
    /// </summary>
    private static string BuildSummary(
        ZiweiChart a,
        ZiweiChart b,
        bool liuhe,
        bool trine,
        bool chong,
        bool same,
        bool spouseFit,
        IReadOnlyDictionary<SihuaKind, bool> mingCross,
        IReadOnlyDictionary<SihuaKind, bool> spouseCross,
        int score)
    {
        var lines = new List<string>();
        if (liuhe) lines.Add("命宮が六合し、生活の歩調を合わせやすい関係です。");
        if (trine) lines.Add("命宮が三合の一部で、同じ目的を持つと強く協力できます。");
        if (same) lines.Add("命宮の地支が同じで、価値観や気質が近い組み合わせです。");
        if (spouseFit) lines.Add("夫妻宮の主星が相手の命宮主星と符合し、求める相手像に近い縁です。");
        if (mingCross[SihuaKind.化禄]) lines.Add("生年四化の化禄が相手の命宮主星に当たり、恵みを与え合いやすい配置です。");
        if (mingCross[SihuaKind.化権]) lines.Add("生年四化の化権が相手の命宮主星に当たり、主導権や推進力が生まれやすい配置です（参考）。");
        if (mingCross[SihuaKind.化科]) lines.Add("生年四化の化科が相手の命宮主星に当たり、穏やかな支え合いが生まれやすい配置です（参考）。");
        if (spouseCross[SihuaKind.化禄] || spouseCross[SihuaKind.化科]) lines.Add("生年四化の化禄・化科が相手の夫妻宮主星に当たり、恋愛・結婚運に追い風となりやすい配置です（参考）。");
        if (spouseCross[SihuaKind.化権]) lines.Add("生年四化の化権が相手の夫妻宮主星に当たり、関係を主導する・される力学が生まれやすい配置です（参考）。");
        if (chong) lines.Add("命宮に対冲があり、変化や刺激の多い関係です。距離感の工夫が活かし方の鍵になります。");
        if (mingCross[SihuaKind.化忌]) lines.Add("化忌が相手の命宮主星に当たり、執着や課題が出やすい配置です。配慮を重ねると関係が深まります。");
        if (spouseCross[SihuaKind.化忌]) lines.Add("化忌が相手の夫妻宮主星に当たり、恋愛・結婚面で執着やすれ違いが出やすい配置です（参考）。配慮を重ねると関係が深まります。");
        // This is used only when no flag produced a line. It is checked before the closing line is
        // added, so the summary always has at least two lines.
        if (lines.Count == 0) lines.Add("際立った合・冲はなく、穏やかに関係を育てられる組み合わせです。");

        lines.Add($"{a.Input.DisplayName}様は命宮{ZiweiCodes.Kanji(a.MingBranch)}（{MainStarLabel(a)}）、{b.Input.DisplayName}様は命宮{ZiweiCodes.Kanji(b.MingBranch)}（{MainStarLabel(b)}）です。" +
                     $"総合相性は{score}点（{Grade(score)}）です。");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Joins the life-palace major-star names with ・, or returns 無主星 when there are none.
    /// </summary>
    private static string MainStarLabel(ZiweiChart chart)
    {
        var stars = chart.MingPalace.MajorStars.Select(s => s.Name).ToList();
        return stars.Count == 0 ? "無主星" : string.Join("・", stars);
    }
}
