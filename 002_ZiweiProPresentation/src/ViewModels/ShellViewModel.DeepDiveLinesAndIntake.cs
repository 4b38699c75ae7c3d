/*
 * Turns a chart into ordered premium reading lines and turns intake form text into a reading
 * request. Each Build…Lines method returns an empty list unless the premium library is enabled.
 * Otherwise it looks up text-library entries keyed by normalized palace, theme, branch kanji or
 * month, and adds a ReadingLineDto only when a lookup returns an entry. The lifetime builder calls
 * the palace-depth builder partway through, so its output runs in this order: decades, patterns,
 * annual branches, palace depth, then months. Customer loading fills Customers first and then
 * rebuilds GroupMembers from it, so both lists hold the same customers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Core.Domain;
namespace ZiweiPro.Presentation.ViewModels;

/// <summary>
/// Main application shell for Ziwei Pro Desktop.
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// 人生深読み行を構築する (大限期 + 格局 + 流年支 + 宮位 + 流月)。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildLifetimeDeepDiveLines(ZiweiChart chart)
    {
        var lines = new List<ReadingLineDto>();
        // The premium gate is checked before the chart is touched, so a disabled library yields an
        // empty list even for a fully populated chart.
        if (!ZiweiPro.Text.Library.PremiumReadingLibrary.Enabled) return lines;
        // Sorting by start age makes the lines chronological whatever the chart's stored order.
        // Each decade adds zero, one or two lines, depending on which of its two themes the
        // library holds.
        foreach (var decade in chart.Decades.OrderBy(d => d.StartAge))
        {
            string header = $"{decade.StartAge}〜{decade.EndAge}歳";
            // The decade library is keyed by normalized palace names, so the raw PalaceName would
            // miss entries stored under the normalized form.
            string palace = ZiweiPro.Text.ReadingMaster.NormalizePalace(decade.PalaceName);
            if (ZiweiPro.Text.Library.DecadeThemeLibrary.Find(palace, "意味") is { } meaning)
                lines.Add(new ReadingLineDto("大限期深読み", $"{header}｜この10年の意味", meaning.Title, meaning.Body));
            if (ZiweiPro.Text.Library.DecadeThemeLibrary.Find(palace, "過ごし方") is { } how)
                lines.Add(new ReadingLineDto("大限期深読み", $"{header}｜過ごし方", how.Title, how.Body));
        }
        // Patterns keep the chart's own order. A pattern with neither section in the library adds
        // nothing.
        foreach (var geju in chart.Patterns)
        {
            if (ZiweiPro.Text.Library.GejuLibrary.Find(geju.Name, "基本編") is { } basic)
                lines.Add(new ReadingLineDto("格局深読み", geju.Name + "｜基本編", basic.Title, basic.Body));
            if (ZiweiPro.Text.Library.GejuLibrary.Find(geju.Name, "活用編") is { } apply)
                lines.Add(new ReadingLineDto("格局深読み", geju.Name + "｜活用編", apply.Title, apply.Body));
        }
        var themes = new[] { "総合", "仕事", "金運", "恋愛", "健康" };
        var ordered = chart.Annuals.OrderBy(a => a.Year).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var annual = ordered[i];
            // Themes rotate by position in year order, not by the year value. With three annuals
            // sorted as 2024, 2025 and 2026, they get 総合, 仕事 and 金運; a sixth year wraps back to
            // 総合.
            string theme = themes[i % themes.Length];
            // The annual library is keyed by the branch's kanji, so the enum is converted before
            // lookup and the kanji is reused in the label.
            string branchKanji = ZiweiCodes.Kanji(annual.Branch);
            if (ZiweiPro.Text.Library.AnnualBranchLibrary.Find(branchKanji, theme) is { } entry)
                lines.Add(new ReadingLineDto("流年支深読み", $"{annual.Year}年（{branchKanji}）｜{theme}", entry.Title, entry.Body));
        }
        // Palace-depth lines go between the annual and monthly sections, and they are gated by the
        // same premium check.
        lines.AddRange(BuildPalaceDepthDeepDiveLines(chart));
        // 流月（月別2テーマ × 12）
        for (int month = 1; month <= 12; month++)
        {
            // Months 1 to 12 and both themes are fixed, so this section is the same for every
            // chart and adds at most 24 lines.
            foreach (string theme in new[] { "テーマ", "実務のヒント" })
            {
                if (ZiweiPro.Text.Library.MonthlyFlowLibrary.Find(month, theme) is { } monthly)
                    lines.Add(new ReadingLineDto("流月深読み", $"{month}月｜{theme}", monthly.Title, monthly.Body));
            }
        }
        return lines;
    }

    /// <summary>
    /// 宮位深読み行を構築する（星グループ庫に登録された宮ごとに4テーマ）。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildPalaceDepthDeepDiveLines(ZiweiChart chart)
    {
        var lines = new List<ReadingLineDto>();
        if (!ZiweiPro.Text.Library.PremiumReadingLibrary.Enabled) return lines;
        // Which palaces appear, and in what order, comes from the star-group library's keys, not
        // from chart.Palaces.
        foreach (var palace in ZiweiPro.Text.Library.StarPalaceGroupLibrary.PalaceToGroup.Keys)
        {
            // Each palace gives up to four lines, one per theme found in the depth library.
            foreach (string theme in new[] { "本質", "仕事場面", "対人場面", "整え方" })
            {
                if (ZiweiPro.Text.Library.PalaceDepthLibrary.Find(palace, theme) is { } entry)
                    lines.Add(new ReadingLineDto("宮位深読み", palace + "｜" + theme, entry.Title, entry.Body));
            }
        }
        return lines;
    }

    /// <summary>
    /// 四化完全ガイド行（生年・大限・自化の四化を宮位文脈で並べる）。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildSihuaCompleteGuideLines(ZiweiChart chart)
    {
        var lines = new List<ReadingLineDto>();
        if (!ZiweiPro.Text.Library.PremiumReadingLibrary.Enabled) return lines;

        // ① 生年四化
        foreach (var sihua in chart.BirthTransformations)
        {
            string normalized = ZiweiPro.Text.ReadingMaster.NormalizePalace(sihua.PalaceName);
            // The lookup uses the kind's enum name and the normalized palace. When no entry is
            // found, the generic effect text for that kind is used, so every birth transformation
            // always produces exactly one line.
            var entry = ZiweiPro.Text.Library.TransformationLibrary.Find(sihua.Kind.ToString(), normalized);
            lines.Add(new ReadingLineDto("四化完全ガイド｜生年四化", $"生年｜{sihua.Kind}",
                $"{sihua.StarName}（{sihua.PalaceName}・{ZiweiCodes.Kanji(sihua.Branch)}）",
                entry?.Body ?? ZiweiPro.Text.ReadingMaster.SihuaEffect(sihua.Kind)));
        }

        // ② 大限四化
        foreach (var decade in chart.Decades.OrderBy(d => d.StartAge))
        {
            string header = $"{decade.StartAge}〜{decade.EndAge}歳";
            foreach (var sihua in decade.Transformations)
            {
                // Decade transformations never consult the transformation library and always use
                // the generic effect text for their kind.
                lines.Add(new ReadingLineDto("四化完全ガイド｜大限四化", $"大限{header}｜{sihua.Kind}",
                    $"{sihua.StarName}（{sihua.PalaceName}・{ZiweiCodes.Kanji(sihua.Branch)}）",
                    ZiweiPro.Text.ReadingMaster.SihuaEffect(sihua.Kind)));
            }
        }

        // ③ 自化（宮ごとに自化が付く星のみ）
        foreach (var palace in chart.Palaces)
        {
            // Palaces without self-transforms contribute no lines; a palace with two gets two.
            foreach (var self in palace.SelfTransforms)
            {
                string normalized = ZiweiPro.Text.ReadingMaster.NormalizePalace(palace.Name);
                var entry = ZiweiPro.Text.Library.TransformationLibrary.Find(self.Kind.ToString(), normalized);
                // The explanatory suffix is appended to both the library body and the fallback
                // text, so every self-transform line carries it.
                lines.Add(new ReadingLineDto("四化完全ガイド｜自化", "自化｜" + palace.Name, self.StarName + "（自" + FlyingStarMapBuilder.ShortKind(self.Kind) + "）",
                    (entry?.Body ?? ZiweiPro.Text.ReadingMaster.SihuaEffect(self.Kind))
                    + "／自化はこの宮の宮干が生む四化が、同じ宮に返る技法です（飛星派・欽天四化派）。"));
            }
        }
        return lines;
    }

    /// <summary>
    /// 生活領域リーディング行（自己/家族/仕事/財/健康/対人の6領域）。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildDomainReadingLines(ZiweiChart chart)
    {
        var lines = new List<ReadingLineDto>();
        if (!ZiweiPro.Text.Library.PremiumReadingLibrary.Enabled) return lines;
        // Domains are emitted in LifeDomainOrder, and a domain that matches no palace is skipped.
        foreach (string domain in LifeDomainOrder)
        {
            // Matching uses the normalized name, so 財 collects both 財帛宮 and 田宅宮, in chart order.
            var palaces = chart.Palaces.Where(p => LifeDomainOf(ZiweiPro.Text.ReadingMaster.NormalizePalace(p.Name)) == domain).ToList();
            if (palaces.Count == 0) continue;
            string names = string.Join("・", palaces.Select(p => p.Name));
            // A palace with no major stars shows the 空宮 label instead of an empty star list.
            string detail = string.Join(" ", palaces.Select(p => $"{p.Name}（{ZiweiCodes.Kanji(p.Branch)}・{(p.MajorStars.Count > 0 ? string.Join("・", p.MajorStars.Select(s => s.Label)) : "空宮（対宮借星）")}）：{ZiweiPro.Text.ReadingMaster.PalaceMeaning(p.Name)}。"));
            lines.Add(new ReadingLineDto("領域リーディング", domain, names, LifeDomainBlurb(domain) + " " + detail));
        }
        return lines;
    }

    /// <summary>
    /// Any normalized name not listed falls to その他.
    /// </summary>
    private static string LifeDomainOf(string normalizedPalace) => normalizedPalace switch
    {
        "命宮" or "福徳宮" => "自己",
        "父母宮" or "兄弟宮" or "夫妻宮" or "子女宮" => "家族",
        "官禄宮" => "仕事",
        "財帛宮" or "田宅宮" => "財",
        "疾厄宮" => "健康",
        "遷移宮" or "交友宮" => "対人",
        _ => "その他",
    };

    private static string LifeDomainBlurb(string domain) => domain switch
    {
        "自己" => "性格や価値観など、あなた自身の土台となる領域です。",
        "家族" => "親・兄弟姉妹・配偶者・子供など、家族との関わりを映す領域です。",
        "仕事" => "キャリアや社会的な役割を映す領域です。",
        "財" => "お金の巡りや資産を映す領域です。",
        "健康" => "心身の状態や体質の傾向を映す領域です。",
        "対人" => "外の世界や交友関係など、人とのつながりを映す領域です。",
        _ => "人生の一領域です。",
    };

    /// <summary>
    /// 大限宮の三方四正を返す。
    /// </summary>
    private static IEnumerable<(string Role, EarthBranch Branch)> DecadeTriangleOf(EarthBranch branch)
    {
        return ZiweiCodes.ThreeFangSiZheng(branch);
    }

    /// <summary>
    /// Returns null with error set only for an unparseable date or, in trial mode, a date the trial
    /// policy rejects. Every other field falls back to a default instead of failing.
    /// </summary>
    public ZiweiPro.Application.Readings.ReadingRequest? BuildReadingRequestFromIntake(out string? error)
    {
        error = null;
        if (!TryParseDate(IntakeBirthDateText, out DateOnly date))
        {
            error = "生年月日は yyyy/MM/dd 形式で入力してください。";
            return null;
        }
        if (IsTrial)
        {
            if (!FortuneKit.Licensing.TrialInputPolicy.IsAllowed(date))
            {
                error = FortuneKit.Licensing.TrialInputPolicy.OutOfRangeMessage;
                return null;
            }
        }
        // An empty or unparseable time becomes noon, so "25:00" yields 12:00.
        TimeOnly time = TimeOnly.TryParse(IntakeBirthTimeText.Trim(), out var t) ? t : new TimeOnly(12, 0);
        // Only these four spellings set a gender; any other text, including English, gives
        // Unknown.
        FortuneKit.Domain.Gender gender = IntakeGenderText.Trim() switch
        {
            "男" or "男性" => FortuneKit.Domain.Gender.Male,
            "女" or "女性" => FortuneKit.Domain.Gender.Female,
            _ => FortuneKit.Domain.Gender.Unknown
        };
        string name = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        string theme = string.IsNullOrWhiteSpace(IntakeThemeText) ? "総合鑑定" : IntakeThemeText.Trim();
        return new ZiweiPro.Application.Readings.ReadingRequest(name, date, time, gender, SelectedRuleSetId, theme, ParseLongitude());
    }

    private double? ParseLongitude()
    {
        // Invariant culture means "139.69" parses the same under any system locale, while "139,69"
        // fails and yields null.
        if (double.TryParse(BirthLongitudeText.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lon))
        {
            return lon;
        }
        return null;
    }

    private void LoadCustomers()
    {
        Customers.Clear();
        try
        {
            // The store is initialized before the search so that the query runs against a prepared
            // store.
            _initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();
            var items = _searchCustomers.ExecuteAsync(new CustomerSearchQuery("", 100, 0)).GetAwaiter().GetResult();
            foreach (var c in items)
            {
                Customers.Add(new ZiweiPro.Presentation.Models.CustomerListItem(
                    c.CustomerId,
                    c.DisplayName,
                    c.Kana,
                    c.BirthDate,
                    c.BirthTime,
                    GenderLabel(c.Gender),
                    string.IsNullOrWhiteSpace(c.LastReadingTheme) ? "未実行" : c.LastReadingTheme));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"顧客一覧の読み込みに失敗しました: {ex.Message}";
        }
        // 診断起動（引数あり）でのみ見本を表示する。
        if (Customers.Count == 0 && IsDiagnosticLaunch())
        {
            // Samples are added only when nothing was loaded and the process has at least one
            // argument.
            foreach (var sample in SampleCustomers())
                Customers.Add(sample);
        }
        // GroupMembers is rebuilt after the samples are added, so samples are selectable as group
        // members too.
        GroupMembers.Clear();
        foreach (var customer in Customers)
        {
            GroupMembers.Add(new ZiweiPro.Presentation.Models.SelectableMember(customer));
        }
    }

    /// <summary>
    /// 引数付き起動（--html など）を診断起動と見なす。
    /// 通常起動では稼働データが空なら空のまま見せる。
    /// </summary>
    private static bool IsDiagnosticLaunch()
    {
        // The first element is the executable path, so a length above one means at least one
        // user-supplied argument.
        return Environment.GetCommandLineArgs().Length > 1;
    }

    /// <summary>
    /// 診断起動用の見本顧客。
    /// </summary>
    private static IEnumerable<ZiweiPro.Presentation.Models.CustomerListItem> SampleCustomers()
    {
        return new[]
        {
            new ZiweiPro.Presentation.Models.CustomerListItem("C-001", "佐藤 太郎", "サトウ タロウ", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), "男", "総合鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-002", "鈴木 花子", "スズキ ハナコ", new DateOnly(1987, 9, 22), new TimeOnly(14, 0), "女", "結婚鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-003", "田中 美咲", "タナカ ミサキ", new DateOnly(1990, 2, 3), new TimeOnly(6, 45), "女", "仕事鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-004", "山本 健", "ヤマモト ケン", new DateOnly(1978, 11, 22), new TimeOnly(23, 10), "男", "総合鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-005", "高橋 優子", "タカハシ ユウコ", new DateOnly(1992, 4, 10), new TimeOnly(8, 20), "女", "年運鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-006", "伊藤 隆", "イトウ タカシ", new DateOnly(1972, 8, 30), new TimeOnly(18, 0), "男", "仕事鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-007", "小林 美智子", "コバヤシ ミチコ", new DateOnly(1965, 3, 25), new TimeOnly(2, 15), "女", "家族鑑定"),
            new ZiweiPro.Presentation.Models.CustomerListItem("C-008", "中村 駿", "ナカムラ シュン", new DateOnly(2000, 7, 7), new TimeOnly(12, 0), "男", "未実行"),
        };
    }

    private void ApplyCustomerToIntake(ZiweiPro.Presentation.Models.CustomerListItem? customer)
    {
        if (customer is null)
        {
            return;
        }

        IntakeDisplayName = customer.DisplayName;
        // This format is one that TryParseDate accepts, so a customer's date parses back to the
        // same value.
        IntakeBirthDateText = customer.BirthDate.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
        // A missing birth time shows as 12:00, matching the noon default used when building a
        // request.
        IntakeBirthTimeText = customer.BirthTime?.ToString("HH:mm") ?? "12:00";
        IntakeGenderText = customer.GenderLabel;
    }

    /// <summary>
    /// Normalizes CRLF to LF, drops blank or whitespace-only lines, and keeps the first n that
    /// remain. For example, "a\r\n\r\nb\nc" with 2 gives "a\nb".
    /// </summary>
    private static string FirstLines(string? text, int lines)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "（鑑定文は未生成です）";
        }

        return string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).Take(lines));
    }

    private static string GenderLabel(FortuneKit.Domain.Gender gender)
    {
        return gender switch
        {
            FortuneKit.Domain.Gender.Male => "男",
            FortuneKit.Domain.Gender.Female => "女",
            _ => "不明"
        };
    }

    private static bool TryParseDate(string text, out DateOnly date)
    {
        // Both slash and hyphen separators are accepted, with or without zero padding, so
        // "1985/6/15" and "1985-06-15" parse to the same date.
        return DateOnly.TryParseExact(
            text.Trim(),
            ["yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd", "yyyy-M-d"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out date);
    }
}
