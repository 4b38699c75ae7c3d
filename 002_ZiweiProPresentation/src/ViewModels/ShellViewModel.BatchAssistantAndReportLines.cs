/*
 * Turns user input into Zi Wei Dou Shu chart output for the shell screen. A CSV batch run computes
 * one chart per row and fills BatchResults. A user-defined rule set is loaded into per-axis labels
 * and saved back from them. An assistant system prompt is built from FAQ, glossary and the current
 * chart. Static builders flatten a chart into ReadingLineDto rows for the report and the lifetime
 * overview. Every chart comes from the injected reading and engine services, using the currently
 * selected rule set.
 */
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.Models;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Rulesets;
using ZiweiPro.Text;

namespace ZiweiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    [RelayCommand]
    private void RunBatchReading()
    {
        // Cleared before the path check, so a bad path leaves an empty table rather than rows from
        // the previous run.
        BatchResults.Clear();
        // 「パスのコピー」は引用符付きで貼り付けられるため、ここで捨てておく。
        string path = BatchCsvPath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            BatchStatus = "CSVファイルのパスが正しくありません。氏名,生年月日,出生時刻,性別 のCSVを指定してください。";
            return;
        }
        try
        {
            // The whole file is read up front; an I/O failure here is caught by the outer handler
            // and reported in BatchStatus only.
            var lines = File.ReadAllLines(path);
            int success = 0, total = 0;
            foreach (var line in lines)
            {
                // Fields are split on every comma, so each row must be name, birth date, birth
                // time, sex in that order, and only the first two are required.
                var parts = line.Split(',');
                // ヘッダ行（氏名,生年月日...）を飛ばす。
                if (parts.Length < 2 || parts[0].Trim() is "氏名" or "name")
                {
                    continue;
                }
                // Only rows that get past the header and short-row filter are counted, so blank
                // lines never appear in the totals.
                total++;
                string name = parts[0].Trim();
                // A row with an unparseable date is still counted in total but not in success, so
                // it shows up as a failure in the summary.
                if (!DateOnly.TryParse(parts[1].Trim(), out var birth))
                {
                    BatchResults.Add(new BatchReadingRow(name, "", "", "", "生年月日の形式エラー"));
                    continue;
                }
                // A missing or unparseable time falls back to noon, so a row with only name and
                // date is computed at 12:00.
                var time = parts.Length > 2 && TimeOnly.TryParse(parts[2].Trim(), out var t) ? t : new TimeOnly(12, 0);
                string sexStr = parts.Length > 3 ? parts[3].Trim() : "不明";
                // Only the exact strings 男/男性 and 女/女性 are recognised; an empty, missing or other
                // value maps to Gender.Unknown.
                Gender gender = sexStr is "男" or "男性"
                    ? Gender.Male
                    : sexStr is "女" or "女性"
                        ? Gender.Female
                        : Gender.Unknown;
                // The per-row try keeps one bad row from stopping the batch; its exception message
                // goes into the last column.
                try
                {
                    // Every row uses the same selected rule set, the fixed reading type and the
                    // longitude parsed from the shared input field.
                    var request = new ReadingRequest(name, birth, time, gender, SelectedRuleSetId, "総合鑑定", ParseLongitude());
                    var chart = _executeReading.ComputeChart(request);
                    // Columns are name, Ming branch with its major stars joined by ・, Ziwei
                    // branch, five-element class, and an empty remark for success.
                    BatchResults.Add(new BatchReadingRow(
                        name,
                        chart.MingBranch.Kanji() + "（" + string.Join("・", chart.MingPalace.MajorStars.Select(s => s.Name)) + "）",
                        chart.ZiweiBranch.Kanji(),
                        chart.FiveElementClass,
                        ""));
                    success++;
                }
                catch (Exception ex)
                {
                    BatchResults.Add(new BatchReadingRow(name, "", "", "", ex.Message));
                }
            }
            // For example, 5 data rows with 1 bad date give "5 件中 4 件を計算しました（失敗 1 件）".
            BatchStatus = $"{total} 件中 {success} 件を計算しました（失敗 {total - success} 件）。";
            StatusMessage = "CSV一括鑑定を実行しました。";
        }
        catch (Exception ex)
        {
            // StatusMessage is not updated on this path, and rows added before the failure stay in
            // the table.
            BatchStatus = "一括鑑定でエラーが発生しました: " + ex.Message;
        }
    }

    // ── 自定義規則セット（ユーザー定義流派）: 各軸を保存し、鑑定へ反映する ──

    private void LoadUserRuleSet()
    {
        // The fallback order is the saved profile, then the first catalog profile, then the
        // built-in standard profile when the catalog is empty.
        var saved = _userRuleSetStore.Load();
        var baseProfile = saved
            ?? _ruleSetCatalog.GetAll().FirstOrDefault()?.Profile
            ?? new CalculationProfile(
                "ZIWEI_STANDARD", "標準", YearBoundaryMode.LunarNewYear, GengSihuaMode.Feixing,
                FuBiSihuaMode.Enabled, NightZiMode.SameDay, LeapMonthMode.Split15,
                TrueSolarTimeMode.Off, FireBellDirectionMode.ForwardUnified, BrightnessTableMode.IztroStandard,
                PalaceNamingMode.Modern, SchoolMode.Feixing);
        // Each axis value becomes a display label here, and SaveUserRuleSet parses the same labels
        // back, so LabelOf and Parse must round-trip for every axis. SchoolMode has no label and
        // is not loaded.
        UserYearBoundary = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.YearBoundary, baseProfile.YearBoundary);
        UserGengSihua = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.GengSihua, baseProfile.GengSihua);
        UserFuBiSihua = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.FuBiSihua, baseProfile.FuBiSihua);
        UserNightZi = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.NightZi, baseProfile.NightZi);
        UserLeapMonth = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.LeapMonth, baseProfile.LeapMonth);
        UserTrueSolarTime = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.TrueSolarTime, baseProfile.TrueSolarTime);
        UserFireBell = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.FireBellDirection, baseProfile.FireBellDirection);
        UserBrightness = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.BrightnessTable, baseProfile.BrightnessTable);
        UserPalaceNaming = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.PalaceNaming, baseProfile.PalaceNaming);
    }

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // This id must match the check below and the id the reading flow uses to pick the
        // user-defined profile.
        var profile = new CalculationProfile(
            "ZIWEI_USER_DEFINED",
            "ユーザー定義",
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.YearBoundary, UserYearBoundary),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.GengSihua, UserGengSihua),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.FuBiSihua, UserFuBiSihua),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.NightZi, UserNightZi),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.LeapMonth, UserLeapMonth),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.TrueSolarTime, UserTrueSolarTime),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.FireBellDirection, UserFireBell),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.BrightnessTable, UserBrightness),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.PalaceNaming, UserPalaceNaming),
            SchoolMode.Feixing);
        // The school axis is always saved as Feixing, whatever the loaded profile held.
        _userRuleSetStore.Save(profile);
        UserRuleSetStatus = $"ユーザー定義流派を保存しました（{DateTime.Now:HH:mm}）。鑑定で『ユーザー定義』を選ぶと反映されます。";
        StatusMessage = "ユーザー定義流派を保存しました。";
        // A recompute happens only when the user rule set is already active; otherwise the saved
        // profile takes effect once it is selected.
        if (SelectedRuleSetId == "ZIWEI_USER_DEFINED")
        {
            RecomputeChart();
        }
    }

    /// <inheritdoc />
    protected override string BuildAssistantSystemPrompt(string question)
    {
        // The prompt is built in a fixed order: rules, then the guide, glossary and current-chart
        // sections whose headings the rules refer to by name.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("あなたは紫微斗数鑑定ソフト『紫微斗数プロ鑑定ソフト』に組み込まれた、親切な日本語アシスタントです。");
        sb.AppendLine("下の【ガイド】【用語辞典】【今の鑑定】に書かれた範囲だけを根拠に、質問に直接関係することだけを簡潔に（目安2〜4文）答えてください。");
        sb.AppendLine("質問と関係のない機能の説明を混ぜないこと。根拠に無いことは推測せず、『鑑定結果の画面をご確認ください』『販売者へお問い合わせください』と案内すること。");
        sb.AppendLine("新しい運勢の予言や断定はしないこと。占いの最終的な判断はアプリの計算結果が正です。敬体で答えること。");
        sb.AppendLine();

        // ガイドはキーワードの一致数が多いものから2件まで添える。
        var relevantFaq = SelectRelevantFaq(question);
        // A section with no entries is left out together with its heading; the FAQ list is never
        // empty because of its fallback.
        if (relevantFaq.Count > 0)
        {
            sb.AppendLine("【ガイド（アプリの使い方）】");
            foreach (var qa in relevantFaq)
            {
                sb.AppendLine("・" + qa);
            }
            sb.AppendLine();
        }

        // The glossary section is omitted only when neither the question match nor the core-term
        // fallback finds anything.
        var relevantGlossary = SelectRelevantGlossary(question);
        if (relevantGlossary.Count > 0)
        {
            sb.AppendLine("【用語辞典】");
            foreach (var (label, value) in relevantGlossary)
            {
                sb.AppendLine($"・{label}：{value}");
            }
            sb.AppendLine();
        }

        // This section is always present; with no chart it carries a message telling the user to
        // run a reading first.
        sb.AppendLine("【今の鑑定(表示中の命盤)】");
        sb.AppendLine(CurrentChartSummaryForAi());
        return sb.ToString();
    }

    private static List<string> SelectRelevantFaq(string question)
    {
        // The score is how many of an entry's keywords occur in the question as exact ordinal
        // substrings; a question containing two keywords of one entry scores 2. Ties keep catalog
        // order because OrderByDescending is stable.
        var scored = MasterCatalog.Faq
            .Select(e => new { e.Answer, Score = e.Keywords.Count(k => question.Contains(k, StringComparison.Ordinal)) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(2)
            .Select(x => x.Answer)
            .ToList();
        if (scored.Count == 0)
        {
            // With no keyword hit, entries 0 and 4 are used, so Faq must hold at least five
            // entries or this line throws.
            scored = [MasterCatalog.Faq[0].Answer, MasterCatalog.Faq[4].Answer];
        }
        return scored;
    }

    /// <summary>
    /// 質問文に用語が含まれるものを抜く。1件も当たらないときは、よく使う用語を先頭から8件までだけ添える。
    /// </summary>
    private static List<(string Label, string Value)> SelectRelevantGlossary(string question)
    {
        // All matching labels are returned, with no limit, and matching is case- and
        // culture-sensitive.
        var fromQuestion = MasterCatalog.Glossary
            .Where(g => question.Contains(g.Label, StringComparison.Ordinal))
            .Select(g => (g.Label, g.Value))
            .ToList();
        if (fromQuestion.Count > 0)
        {
            return fromQuestion;
        }
        // An entry is kept when its label contains any core term, capped at eight in catalog
        // order.
        return MasterCatalog.Glossary
            .Where(g => CoreGlossaryTerms.Any(t => g.Label.Contains(t, StringComparison.Ordinal)))
            .Select(g => (g.Label, g.Value))
            .Take(8)
            .ToList();
    }

    /// <summary>AIの<c>system</c>指示に載せる、今表示中の命盤の抜粋。</summary>
    private string CurrentChartSummaryForAi()
    {
        // LastChart stays null until a reading has been computed.
        var chart = LastChart;
        if (chart is null)
        {
            return "まだ鑑定が実行されていません。『鑑定実行』画面で生年月日・出生時刻などを入力して鑑定すると、ここに命盤が入ります。";
        }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"対象: {chart.Input.DisplayName} 様／命宮: {chart.MingBranch.Kanji()}（{string.Join("・", chart.MingPalace.MajorStars.Select(s => s.Name))}）／身宮: {chart.BodyBranch.Kanji()}");
        sb.AppendLine($"五行局: {chart.FiveElementClass}／紫微在: {chart.ZiweiBranch.Kanji()}");
        sb.AppendLine($"生年四化: {string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}"))}");
        // The year comes from the local clock, and the flow line is added only when the chart's
        // annual list covers that year.
        int thisYear = DateTime.Now.Year;
        var flow = chart.Annuals.FirstOrDefault(a => a.Year == thisYear);
        if (flow is not null)
        {
            sb.AppendLine($"今年({thisYear})の流年: {flow.Branch.Kanji()}宮（{flow.PalaceName}）");
        }
        return sb.ToString();
    }

    /// <summary>
    /// 命盤を一覧・出力用の行（<see cref="ReadingLineDto"/>）へ整形する。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildReportLines(ZiweiChart chart)
    {
        // Four fixed summary rows come first, then the palaces, birth transformations, direction,
        // decades and annual flows, in that order.
        var lines = new List<ReadingLineDto>
        {
            new("命盤", "命宮", chart.MingBranch.Kanji() + "（" + chart.MingPalace.StemBranch + "）", string.Join("・", chart.MingPalace.MajorStars.Select(s => s.Name))),
            new("命盤", "身宮", chart.BodyBranch.Kanji(), ""),
            new("命盤", "紫微", chart.ZiweiBranch.Kanji(), ""),
            new("命盤", "五行局", chart.FiveElementClass, "命宮の納音による"),
        };
        foreach (var palace in chart.Palaces)
        {
            // Unlike the summary row, this uses every star in the palace and each star's Label
            // rather than Name.
            var stars = string.Join("・", palace.AllStars.Select(s => s.Label));
            lines.Add(new("十二宮", palace.Name + "（" + palace.Branch.Kanji() + "）", stars, palace.Note));
        }
        foreach (var t in chart.BirthTransformations)
        {
            lines.Add(new("生年四化", t.Kind.ToString(), t.StarName, t.PalaceName + "（" + t.Branch.Kanji() + "）"));
        }
        // Any direction other than Forward or Backward is shown as a dash.
        lines.Add(new ReadingLineDto("判定", "大限の方向", chart.DecadeDirection == LuckDirection.Forward ? "順行" : chart.DecadeDirection == LuckDirection.Backward ? "逆行" : "—", ""));
        foreach (var d in chart.Decades)
        {
            lines.Add(new("大限", $"{d.StartAge}-{d.EndAge}歳", d.Branch.Kanji() + "（" + d.PalaceName + "）", d.Note));
        }
        foreach (var a in chart.Annuals)
        {
            // The last column lists the flow transformations when there are any and falls back to
            // the year's note otherwise.
            lines.Add(new("流年", $"{a.Year}年", a.Branch.Kanji() + "（" + a.PalaceName + "）", a.FlowTransformations.Count == 0 ? a.Note : string.Join("・", a.FlowTransformations.Select(t => $"{t.StarName}{t.Kind}"))));
        }
        return lines;
    }

    /// <summary>
    /// 一生の見取り図：命盤を要旨・大限総覧・各大限期・流月の順に並べる。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildLifetimeReportLines(ZiweiChart chart, IZiweiCalculationEngine engine)
    {
        var lines = new List<ReadingLineDto>();
        // Sorting by start age keeps the overview and the per-decade details in life order,
        // whatever order chart.Decades holds.
        var decades = chart.Decades.OrderBy(d => d.StartAge).ToList();

        // ①一生の要旨。
        lines.Add(new ReadingLineDto("一生の見取り図", "命宮", chart.MingBranch.Kanji() + "（" + chart.MingPalace.StemBranch + "）",
            string.Join("・", chart.MingPalace.MajorStars.Select(s => s.Label))));
        // The text is supplied by ReadingMaster from the class value; the row shows the class
        // beside it.
        lines.Add(new ReadingLineDto("一生の見取り図", "五行局", chart.FiveElementClass, ReadingMaster.FiveElementClass(chart.FiveElementClass)));
        lines.Add(new ReadingLineDto("一生の見取り図", "起運方向",
            chart.DecadeDirection == LuckDirection.Forward ? "順行（地支を順に進む）" : chart.DecadeDirection == LuckDirection.Backward ? "逆行（地支を逆に進む）" : "—",
            $"五行局数（{chart.FiveElementClassNumber}）の歳から命宮の大限が始まります"));
        lines.Add(new ReadingLineDto("一生の見取り図", "紫微在", chart.ZiweiBranch.Kanji(), ""));
        lines.Add(new ReadingLineDto("一生の見取り図", "命主・身主", chart.LifeMaster + "／" + chart.BodyMaster, "命主は先天（中年期まで）、身主は後天（中年期以降）を補佐するとされます"));

        // ②大限総覧。
        foreach (var d in decades)
        {
            // The decade's palace is looked up by branch to get its stem-branch, which the decade
            // record does not hold.
            var dp = chart.PalaceAt(d.Branch);
            string trans = d.Transformations.Count == 0 ? "—" : string.Join("・", d.Transformations.Select(t => $"{t.StarName}{t.Kind}"));
            lines.Add(new ReadingLineDto("大限総覧", $"{d.StartAge}〜{d.EndAge}歳", $"{d.PalaceName}（{d.Branch.Kanji()}・宮干支{dp.StemBranch}）", "大限四化 " + trans));
        }

        // ③各大限期の詳細（基本・十二長生博士・四化・三方四正・流年）。
        foreach (var d in decades)
        {
            string period = $"{d.StartAge}〜{d.EndAge}歳";
            var dp = chart.PalaceAt(d.Branch);
            // A decade palace with no major stars is shown with a fixed empty-palace note instead
            // of a star list.
            string stars = dp.MajorStars.Count > 0
                ? string.Join("・", dp.MajorStars.Select(s => s.Label + "（" + ReadingMaster.ToThreeTier(s.Brightness) + "）"))
                : "（空宮・対宮借星）";
            lines.Add(new ReadingLineDto("大限各期基本", period, d.PalaceName + "（" + d.Branch.Kanji() + "）", stars));
            lines.Add(new ReadingLineDto("大限各期十二長生博士", period, "十二長生 " + dp.TwelveStage, "博士十二神 " + dp.BoshiStar));
            foreach (var t in d.Transformations)
            {
                lines.Add(new ReadingLineDto("大限各期四化", $"{period}｜{t.Kind}", t.StarName + "（" + t.PalaceName + "）", ReadingMaster.SihuaEffect(t.Kind)));
            }
            // 大限の三方四正。
            foreach (var (label, br) in DecadeTriangleOf(d.Branch))
            {
                var tp = chart.PalaceAt(br);
                string st = tp.MajorStars.Count > 0 ? string.Join("・", tp.MajorStars.Select(s => s.Label)) : "空宮（対宮借星）";
                lines.Add(new ReadingLineDto("大限各期三方四正", period + "｜" + label, tp.Name + "（" + br.Kanji() + "）", st));
            }
            // ④大限内の各年（流年）。
            int count = Math.Max(1, d.EndAge - d.StartAge + 1);
            // The annual rows are recomputed by the engine from the decade's start year rather
            // than taken from chart.Annuals.
            foreach (var a in engine.BuildAnnualRange(chart, d.StartYear, count))
            {
                lines.Add(new ReadingLineDto("大限各期流年", $"{period}｜{a.Year}年（{a.Age}歳）", a.Branch.Kanji() + "（" + a.PalaceName + "）",
                    a.FlowTransformations.Count == 0 ? a.Note : string.Join("・", a.FlowTransformations.Select(t => $"{t.StarName}{t.Kind}"))));
            }
        }

        // ⑤流月の使い方の説明と、当年の月ごとの宮。
        int todayYear = DateTime.Now.Year;
        lines.Add(new ReadingLineDto("流月流日の使い方", "考え方", "大限（10年）→流年（1年）のさらに内側を見る単位です。", "流年の宮を起点に、月ごと・日ごとに巡る宮と四化を重ねて読みます（本アプリの「大限・流年」画面で任意の年月を確認できます）。"));
        foreach (var m in engine.BuildMonthlyFortunes(chart, todayYear))
        {
            lines.Add(new ReadingLineDto("流月流日の使い方", $"{todayYear}年{m.Month}月", m.Branch.Kanji() + "（" + m.PalaceName + "）", m.FlowTransformations.Count == 0 ? "—" : string.Join("・", m.FlowTransformations.Select(t => $"{t.StarName}{t.Kind}"))));
        }

        return lines;
    }
}
