/*
 * Turns the intake form into a reading request and computes a chart and reading text from it. The
 * result feeds the monthly and daily fortune tables, the live board, the mail pack and
 * presentation mode. ExecuteReadingAsync and RecomputeChart both set LastChart and the editor
 * text, then RefreshCockpit passes the chart and text on, while RefreshPresenter rebuilds the
 * presenter and both fortune tables from _lastChart. The same chart computation is reused to
 * compare every rule set in the catalog, to score one partner pair that is kept for export, and to
 * score every pair in a selected group. Customer deletion after a confirmation dialog, and the
 * notice appended to generated text in the trial edition, complete the window's behaviour.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Presentation.Navigation;
using System.Linq;
using System.Collections.Generic;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>
/// 紫微斗数用の Shell ViewModel。鑑定、流月・流日、流派比較、相性鑑定、グループ相性を提供する。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// 現在の画面に対応するメニュー項目を選択状態にする。メニューに無い画面は上位画面へ振り替え、
    /// 見つからなければ開始画面、それも無ければ先頭の項目を選ぶ。
    /// </summary>
    private void SyncNavSelection()
    {
        // The start screen differs by edition. It serves both as the target for the home screens
        // and as the second choice when the target has no menu entry.
        var startFallback = IsTrial ? AppScreen.IntakeExecution : AppScreen.RuleSetSettings;
        // Screens without their own menu entry map to a parent entry. For example, ChartDetails
        // highlights ChartWorkbench.
        var target = SelectedScreen switch
        {
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            _ => SelectedScreen
        };
        // The flag is raised only around the assignment, and the finally block lowers it even if
        // setting SelectedNavItem throws, so it never stays set.
        _isSyncingNav = true;
        try
        {
            // There are three fallbacks in order: the exact target, then the start screen, then
            // the first item. The result is null only when NavItems is empty.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target)
                ?? NavItems.FirstOrDefault(n => n.Screen == startFallback)
                ?? NavItems.FirstOrDefault();
        }
        finally
        {
            _isSyncingNav = false;
        }
    }

    /// <summary>最新の命盤から Presenter を作り直し、流月・流日を更新する。</summary>
    private void RefreshPresenter()
    {
        // With no chart, the presenter becomes null, and the fortune refresh that follows empties
        // both tables, so the views stay consistent.
        Presenter = _lastChart == null ? null : new ChartPresenter(_lastChart);
        RefreshFortuneFlows();
    }

    // ---------- 流月・流日 ----------

    /// <summary>指定年の流月 12 ヶ月（どの宮にどの月干枝が来ているか／月の飛星四化）。鑑定選択年（FortuneYear）に連動。</summary>
    public ObservableCollection<MonthlyFortuneRow> MonthlyFortunes { get; } = new();

    /// <summary>指定年月の流日（どの宮に日干枝が来ているか）。</summary>
    public ObservableCollection<DailyFortuneRow> DailyFortunes { get; } = new();

    /// <summary>
    /// Ten years starting two years back, fixed when the object is built. Built in year Y, the
    /// options run from Y-2 to Y+7.
    /// </summary>
    public IReadOnlyList<int> FortuneYearOptions { get; } = Enumerable.Range(DateTime.Now.Year - 2, 10).ToList();
    public IReadOnlyList<int> FortuneMonthOptions { get; } = Enumerable.Range(1, 12).ToList();

    public string FortuneFlowTitle => $"{FortuneYear}年 の流月・流日";

    private void RefreshFortuneFlows()
    {
        // The monthly table is cleared before the null check, so a missing chart leaves both
        // tables empty rather than showing a stale year.
        MonthlyFortunes.Clear();
        if (_lastChart == null) { DailyFortunes.Clear(); return; }

        // A month is highlighted only when the selected year is the current one. Selecting next
        // year marks no row, even for the current month number.
        bool isCurrentYear = FortuneYear == DateTime.Now.Year;
        int nowMonth = DateTime.Now.Month;
        foreach (var m in _engine.BuildMonthlyFortunes(_lastChart, FortuneYear))
        {
            // Each transformation is the star name followed by its kind, joined with "・". An empty
            // list shows a dash instead of a blank cell.
            var flow = m.FlowTransformations.Count == 0 ? "—" : string.Join("・", m.FlowTransformations.Select(t => $"{t.StarName}{t.Kind}"));
            MonthlyFortunes.Add(new MonthlyFortuneRow($"{m.Month}月", m.MonthStemBranch, ZiweiCodes.Kanji(m.Branch), m.PalaceName, flow, isCurrentYear && m.Month == nowMonth));
        }
        // The daily table is rebuilt for the same FortuneYear together with FortuneMonth, so
        // changing the year refreshes both tables.
        RefreshDailyFortunes();
    }

    private void RefreshDailyFortunes()
    {
        DailyFortunes.Clear();
        if (_lastChart == null) return;
        foreach (var d in _engine.BuildDailyFortunes(_lastChart, FortuneYear, FortuneMonth))
            DailyFortunes.Add(new DailyFortuneRow($"{d.Day}日", ZiweiCodes.Kanji(d.Branch), d.PalaceName));
    }

    // ---------- お客様管理 ----------

    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    /// <summary>
    /// 選択中のお客様を確認のうえ削除する。成功時は一覧から外して先頭のお客様を選び直す。
    /// 失敗時は StatusMessage にエラーを出し、一覧はそのまま保つ。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        // The customer is captured in a local, because SelectedCustomer is reassigned after
        // removal and the final message still needs this customer's name.
        var selected = SelectedCustomer;
        if (selected is null) return;

        // 元に戻せない操作なので確認を取る。
        if (!_confirmationDialog.Confirm(
                "顧客の削除",
                $"顧客「{selected.DisplayName}」を削除します。\n" +
                "この顧客の鑑定履歴もすべて削除され、元に戻せません。\n\n" +
                "削除してよろしいですか？"))
        {
            return;
        }

        try
        {
            // The delete is awaited synchronously. On any exception the method returns before
            // touching Customers, so the list keeps matching the stored data.
            _deleteCustomer.ExecuteAsync(selected.CustomerId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            StatusMessage = $"顧客の削除に失敗しました: {ex.Message}";
            return;
        }

        Customers.Remove(selected);
        // The group list holds the same customers, so the deleted one leaves it too.
        var member = GroupMembers.FirstOrDefault(m => m.Customer.CustomerId == selected.CustomerId);
        if (member is not null) GroupMembers.Remove(member);
        // After the removal the first remaining customer is selected. An empty list leaves null,
        // and CanDeleteSelectedCustomer then reads false.
        SelectedCustomer = Customers.FirstOrDefault();
        StatusMessage = $"顧客「{selected.DisplayName}」を削除しました。";
    }

    /// <summary>指定の画面へ遷移する。</summary>
    [RelayCommand]
    private void Navigate(AppScreen screen) => SelectedScreen = screen;

    // ---------- 命理テーマ詳細（5テーマ） ----------

    private ThemeDetailViewModel? ThemeDetailViewModelFor(Application.Operations.ThemeKind theme) => theme switch
    {
        Application.Operations.ThemeKind.Wealth => ThemeWealth,
        Application.Operations.ThemeKind.Health => ThemeHealth,
        Application.Operations.ThemeKind.Relationship => ThemeRelationship,
        Application.Operations.ThemeKind.Career => ThemeCareer,
        Application.Operations.ThemeKind.Moving => ThemeMoving,
        _ => null
    };

    /// <summary>
    /// Theme kinds not listed here fall back to the ThemeLifeMap screen, whereas
    /// ThemeDetailViewModelFor returns null for them.
    /// </summary>
    private static AppScreen ScreenFor(Application.Operations.ThemeKind theme) => theme switch
    {
        Application.Operations.ThemeKind.Wealth => AppScreen.ThemeWealth,
        Application.Operations.ThemeKind.Health => AppScreen.ThemeHealth,
        Application.Operations.ThemeKind.Relationship => AppScreen.ThemeRelationship,
        Application.Operations.ThemeKind.Career => AppScreen.ThemeCareer,
        Application.Operations.ThemeKind.Moving => AppScreen.ThemeMoving,
        _ => AppScreen.ThemeLifeMap,
    };

    // ---------- 鑑定 ----------

    [RelayCommand]
    private async Task ExecuteReadingAsync()
    {
        string? failure;
        // When the request is null, failure carries the reason, and it is shown unchanged.
        var request = BuildReadingRequestFromIntake(out failure);
        if (request is null)
        {
            StatusMessage = failure!;
            return;
        }

        try
        {
            // 命盤計算は背景スレッドで行い、UI をブロックしない。
            var output = await Task.Run(() => _executeReading.Execute(request));

            // An explicit run always overwrites the editor text, unlike RecomputeChart. Storing
            // the subject key afterwards lets later recomputes keep user edits while the subject
            // stays the same.
            LastChart = output.Chart;
            PreviewText = ApplyTrialTextCap(output.ReadingText);
            ReadingEditorText = ApplyTrialTextCap(output.ReadingText);
            _readingSubjectKey = MakeReadingSubjectKey(request);
            // The comparison across rule sets is rebuilt on every explicit run, using the same
            // request with only the rule set swapped.
            RebuildRuleSetComparison(request);

            // お客様が選ばれていれば鑑定セッションを記録する。
            if (SelectedCustomer is not null)
            {
                // Recording the session has its own try, so a failure there is swallowed and the
                // chart and text already set remain on screen.
                try
                {
                    await _createReadingSession.ExecuteAsync(new FortuneKit.Application.Customers.CreateReadingSessionRequest(
                        SelectedCustomer.CustomerId, SelectedRuleSetId, request.Theme, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
                }
                catch { /* 記録に失敗しても鑑定結果は表示する */ }
            }

            // This runs after the editor text is set, so the live board receives the new text. The
            // screen switches only when every earlier step succeeded.
            RefreshCockpit(request);
            StatusMessage = "鑑定を実行しました。";
            SelectedScreen = AppScreen.ChartWorkbench;
        }
        catch (Exception ex)
        {
            // Errors from computing or applying the reading end here, and the current screen is
            // kept.
            StatusMessage = $"鑑定実行でエラーが発生しました: {ex.Message}";
        }
    }

    /// <summary>鑑定対象（氏名＋生年月日＋時刻＋性別＋流派＋テーマ）のキー。編集欄の上書き判定に使う。</summary>
    private static string MakeReadingSubjectKey(ZiweiPro.Application.Readings.ReadingRequest request)
        => $"{request.DisplayName}|{request.BirthDate:yyyyMMdd}|{request.BirthTime}|{request.Gender}|{request.RuleSetId}|{request.Theme}";

    /// <summary>入力変更時に命盤と本文を再計算する（鑑定対象が変わらない限り、編集済みの本文は上書きしない）。</summary>
    public void RecomputeChart()
    {
        string? failure;
        var request = BuildReadingRequestFromIntake(out failure);
        if (request is null)
        {
            // 試用版の範囲外入力のときだけ理由を表示する。
            if (IsTrial && failure == FortuneKit.Licensing.TrialInputPolicy.OutOfRangeMessage)
                StatusMessage = failure!;
            return;
        }

        try
        {
            // This runs synchronously on the calling thread, unlike the Task.Run in
            // ExecuteReadingAsync.
            var output = _executeReading.Execute(request);
            LastChart = output.Chart;
            PreviewText = ApplyTrialTextCap(output.ReadingText);
            // 編集欄が空か、鑑定対象が変わったときだけ生成文で置き換える。
            var subjectKey = MakeReadingSubjectKey(request);
            // If the user edits the text and then changes the birth time, the key differs and the
            // edit is replaced. Fields outside the key, such as longitude, do not count as a
            // change of subject.
            if (string.IsNullOrEmpty(ReadingEditorText) || subjectKey != _readingSubjectKey)
                ReadingEditorText = ApplyTrialTextCap(output.ReadingText);
            _readingSubjectKey = subjectKey;
            // Here the comparison is built only when it is empty. Once filled, it is refreshed
            // only by an explicit run.
            if (RuleSetComparisonRows.Count == 0)
                RebuildRuleSetComparison(request);
            RefreshCockpit(request);
        }
        catch
        {
            // 入力途中の値では例外になることがあるため、再計算は失敗を無視する（次の操作で更新される）。
        }
    }

    /// <summary>鑑定の導出物（命盤・本文）が更新されたらライブ盤面・郵送セット・発表モードへ供給し直す。</summary>
    private void RefreshCockpit(ZiweiPro.Application.Readings.ReadingRequest request)
    {
        // The editor text is preferred because it may hold user edits. The preview is used only
        // when the editor text is null; an empty string is passed through as it is.
        var readingText = ReadingEditorText ?? PreviewText;
        // With no customer selected, all three consumers receive an empty id.
        var customerId = SelectedCustomer?.CustomerId ?? string.Empty;
        Cockpit.SetChart(LastChart, customerId, readingText);
        MailReadingPack.SetChart(LastChart, customerId, request);
        Presentation.SetChart(LastChart, customerId, readingText);
    }

    /// <summary>発表モードを閉じ、ライブ鑑定へ戻る。</summary>
    [RelayCommand]
    private void ExitPresentationMode() => SelectedScreen = AppScreen.LiveCockpit;

    /// <summary>試用版では生成本文の末尾へ試用版限定の案内を付ける。</summary>
    private string? ApplyTrialTextCap(string? text)
        => IsTrial && !string.IsNullOrEmpty(text) ? text + TrialTextFooterNotice : text;

    // ---------- 流派比較（再計算のみ・保存・印刷はしない） ----------

    private void RebuildRuleSetComparison(ZiweiPro.Application.Readings.ReadingRequest baseRequest)
    {
        // For each catalog entry a copy of the request is made with the with expression, so
        // baseRequest itself never changes between rows.
        RuleSetComparisonRows.Clear();
        foreach (var descriptor in _ruleSetCatalog.GetAll())
        {
            try
            {
                var chart = _executeReading.ComputeChart(baseRequest with { RuleSetId = descriptor.RuleSetId });
                // A forward decade direction is shown as 順行 and backward as 逆行. Any other value
                // shows a dash.
                RuleSetComparisonRows.Add(new RuleSetComparisonRow(
                    descriptor.DisplayName,
                    ZiweiCodes.Kanji(chart.MingBranch),
                    ZiweiCodes.Kanji(chart.ZiweiBranch),
                    chart.FiveElementClass,
                    string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}")),
                    chart.DecadeDirection == Core.Domain.LuckDirection.Forward ? "順行" : chart.DecadeDirection == Core.Domain.LuckDirection.Backward ? "逆行" : "—",
                    DiffMemo(descriptor.Profile)));
            }
            catch { /* 比較の1行が失敗しても他の行は描く */ }
        }
    }

    /// <summary>
    /// Notes are added in a fixed order, one for each non-standard setting. A Sanhe school with a
    /// Risshun boundary gives "三合派・雑曜併記・立春境界", and with no notes the standard label is returned.
    /// </summary>
    private static string DiffMemo(Core.Domain.CalculationProfile p)
    {
        var notes = new List<string>();
        if (p.School == Core.Domain.SchoolMode.SanheStar) notes.Add("三合派・雑曜併記");
        if (p.School == Core.Domain.SchoolMode.Qintian) notes.Add("欽天四化派");
        if (p.YearBoundary == Core.Domain.YearBoundaryMode.Lichun) notes.Add("立春境界");
        if (p.GengSihua != Core.Domain.GengSihuaMode.Feixing) notes.Add("庚干四化が非飛星派");
        if (p.TrueSolarTime == Core.Domain.TrueSolarTimeMode.On) notes.Add("真太陽時補正");
        if (p.PalaceNaming == Core.Domain.PalaceNamingMode.Classic) notes.Add("古典宮名");
        return notes.Count == 0 ? "標準条件（飛星派）" : string.Join("・", notes);
    }

    // ---------- 相性鑑定 ----------

    [RelayCommand]
    private void ExecuteCompatibility()
    {
        // The screen changes only when the calculation returns true. On failure, StatusMessage
        // already holds the reason.
        if (ComputeOneToOneCompatibility()) SelectedScreen = AppScreen.Compatibility;
    }

    /// <summary>入力中の人を A、相性相手のお客様を B として相性を計算し、結果を保持する（画面遷移しない）。</summary>
    public bool ComputeOneToOneCompatibility()
    {
        string? failure;
        var request = BuildReadingRequestFromIntake(out failure);
        if (request is null)
        {
            StatusMessage = failure!;
            return false;
        }

        var partner = ResolveCompatibilityPartner();
        if (partner is null)
        {
            StatusMessage = "相性鑑定の相手が選択されていません。";
            return false;
        }

        try
        {
            // A comes from the intake form and B from the partner's stored data. Both charts are
            // kept with the result because the export content needs all three.
            var (chartA, chartB, result) = ComputePair(request, PartnerToRequest(partner));
            _lastCompatibilityChartA = chartA;
            _lastCompatibilityChartB = chartB;
            LastCompatibility = result;
            StatusMessage = $"{request.DisplayName} × {partner.DisplayName} の相性を計算しました。";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"相性鑑定でエラーが発生しました: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// An explicit choice wins. Otherwise the first customer other than the selected one is used,
    /// and failing that the first customer, which may be the selected customer paired with itself.
    /// </summary>
    private CustomerListItem? ResolveCompatibilityPartner() =>
        SelectedCompatibilityCustomerB
        ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId)
        ?? Customers.FirstOrDefault();

    private (ZiweiPro.Core.Domain.ZiweiChart ChartA, ZiweiPro.Core.Domain.ZiweiChart ChartB, Core.Domain.ZiweiCompatibilityResult Result)
        ComputePair(ZiweiPro.Application.Readings.ReadingRequest a, ZiweiPro.Application.Readings.ReadingRequest b)
    {
        // Both charts go through the same computation, and the partner's request uses the
        // currently selected rule set.
        var chartA = _executeReading.ComputeChart(a);
        var chartB = _executeReading.ComputeChart(b);
        var result = _engine.Analyze(chartA, chartB);
        return (chartA, chartB, result);
    }

    private (string FileName, string ReadingText, IReadOnlyList<FortuneKit.Application.Operations.ReadingLineDto> ReportLines, IReadOnlyList<string>? Svgs)?
        BuildCompatibilityExportContent()
    {
        // Export content exists only after a successful one-to-one run has stored the result and
        // both charts; otherwise null is returned.
        if (LastCompatibility is not { } result || _lastCompatibilityChartA is not { } chartA || _lastCompatibilityChartB is not { } chartB)
            return null;

        // The name in the chart input is preferred. When it is blank or whitespace, the name from
        // the result is used, matching BuildCompatibilityReportLines.
        var nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName) ? result.NameA : chartA.Input.DisplayName!;
        var nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName) ? result.NameB : chartB.Input.DisplayName!;
        var readingText = BuildCompatibilityReadingText(nameA, nameB, result, chartA, chartB);
        var reportLines = BuildCompatibilityReportLines(chartA, chartB, result);
        var svgs = BuildCompatibilitySvgs(nameA, nameB, result);
        // The file name joins both names with honorifics, for example "A様＆B様".
        return ($"{nameA}様＆{nameB}様", readingText, reportLines, svgs);
    }

    /// <summary>
    /// 相性結果の本文を、画面表示にも保存にも使える共通テキストへ組み立てる。chartA／chartB を渡したときだけ、
    /// 主星系統の相性傾向をプロプレミアム版の解説文庫から添える（相性ロジック・スコアは変えない参考文）。
    /// </summary>
    public static string BuildCompatibilityReadingText(
        string nameA,
        string nameB,
        Core.Domain.ZiweiCompatibilityResult result,
        Core.Domain.ZiweiChart? chartA = null,
        Core.Domain.ZiweiChart? chartB = null)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine("【総合所見】");
        text.AppendLine($"{nameA} 様と {nameB} 様の相性です。");
        text.AppendLine(result.Summary);
        text.AppendLine();
        text.AppendLine("【相性で成立した関係】");
        // Empty relation or theme lists print a placeholder line instead of dropping the heading,
        // so the section order is always the same.
        if (result.Relations.Count == 0)
        {
            text.AppendLine("特筆すべき成立関係は検出されませんでした。");
        }
        else
        {
            foreach (var relation in result.Relations)
                text.AppendLine($"・{relation.Category}｜{relation.Relation}｜{relation.Target}：{relation.Note}");
        }

        text.AppendLine();
        text.AppendLine("【テーマ別の相性スコア】");
        if (result.Themes.Count == 0)
        {
            text.AppendLine("テーマ別スコアはありません。");
        }
        else
        {
            foreach (var row in result.Themes)
                text.AppendLine($"・{row.Theme}：{row.Score}点（{row.Grade}）－{row.Point}");
        }

        text.AppendLine();
        text.AppendLine("【相性の補完と沖】");
        text.AppendLine(result.ComplementNote);
        text.AppendLine(result.ClashNote);

        // 解説文庫が有効で命盤が両方あるときだけ、命宮の主星系統の相性傾向を添える。
        if (ZiweiPro.Text.Library.PremiumReadingLibrary.Enabled && chartA is not null && chartB is not null)
        {
            // Only the first major star of each person's life palace is looked up. A palace with
            // no major stars passes a null name to GroupOf.
            var groupA = ZiweiPro.Text.Library.StarPairLibrary.GroupOf(chartA.MingPalace.MajorStars.FirstOrDefault()?.Name);
            var groupB = ZiweiPro.Text.Library.StarPairLibrary.GroupOf(chartB.MingPalace.MajorStars.FirstOrDefault()?.Name);
            // The extra section is added only when both groups resolve and the pair has an entry;
            // otherwise the text ends with the clash note.
            if (groupA is not null && groupB is not null)
            {
                var entry = ZiweiPro.Text.Library.StarPairLibrary.Find(groupA, groupB);
                if (entry is not null)
                {
                    text.AppendLine();
                    text.AppendLine("【主星系統の相性傾向（参考・プロプレミアム解説文庫）】");
                    text.AppendLine(entry.Body);
                }
            }
        }

        return text.ToString();
    }

    public static IReadOnlyList<FortuneKit.Application.Operations.ReadingLineDto> BuildCompatibilityReportLines(
        Core.Domain.ZiweiChart chartA,
        Core.Domain.ZiweiChart chartB,
        Core.Domain.ZiweiCompatibilityResult result)
    {
        var nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName) ? result.NameA : chartA.Input.DisplayName!;
        var nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName) ? result.NameB : chartB.Input.DisplayName!;
        var lines = new List<FortuneKit.Application.Operations.ReadingLineDto>();

        // Adds four lines per person: life palace with its stars, body palace, element class, and
        // birth transformations.
        void AddPerson(string label, Core.Domain.ZiweiChart chart)
        {
            var mingStars = chart.MingPalace.MajorStars.Select(s => s.Name).ToList();
            // A life palace without major stars is labelled "無主星" instead of left blank.
            var mingStarText = mingStars.Count > 0 ? string.Join("・", mingStars) : "無主星";
            lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("命盤", $"{label}の命宮", $"{ZiweiCodes.Kanji(chart.MingBranch)}（{mingStarText}）", string.Empty));
            lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("命盤", $"{label}の身宮", ZiweiCodes.Kanji(chart.BodyBranch), string.Empty));
            lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("命盤", $"{label}の五行局", chart.FiveElementClass, string.Empty));
            lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("四化", $"{label}の生年四化", string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}")), string.Empty));
        }

        // The line order is fixed: A's four lines, B's four lines, relations, theme scores,
        // complement and clash, then the summary last.
        AddPerson(nameA, chartA);
        AddPerson(nameB, chartB);

        foreach (var relation in result.Relations)
            lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("相性", relation.Category, relation.Relation, $"{relation.Target}／{relation.Note}"));

        foreach (var row in result.Themes)
            lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("相性", row.Theme, $"{row.Score}点（{row.Grade}）", row.Point));

        lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("相性", "補完・沖", result.ComplementNote, result.ClashNote));
        lines.Add(new FortuneKit.Application.Operations.ReadingLineDto("相性", "総合所見", result.Summary, string.Empty));
        return lines;
    }

    public static IReadOnlyList<string>? BuildCompatibilitySvgs(
        string nameA,
        string nameB,
        Core.Domain.ZiweiCompatibilityResult result)
    {
        var scoreRows = result.Themes.Select(t => new CompatibilityScoreRow(t.Theme, t.Score, t.Grade, t.Point)).ToList();
        // With no theme scores, no chart is drawn and null is returned instead of an empty list.
        if (scoreRows.Count == 0) return null;
        return new[] { ChartSvgBuilder.CompatibilitySvg(nameA, nameB, scoreRows) };
    }

    /// <summary>
    /// A missing birth time defaults to noon, and a gender label other than the two known ones maps
    /// to Unknown. The rule set is the currently selected one, the theme is fixed, and the
    /// longitude is parsed from the intake form for every partner.
    /// </summary>
    private ZiweiPro.Application.Readings.ReadingRequest PartnerToRequest(CustomerListItem partner)
        => new(
            partner.DisplayName,
            partner.BirthDate,
            partner.BirthTime ?? new TimeOnly(12, 0),
            partner.GenderLabel == "男" ? FortuneKit.Domain.Gender.Male : partner.GenderLabel == "女" ? FortuneKit.Domain.Gender.Female : FortuneKit.Domain.Gender.Unknown,
            SelectedRuleSetId,
            "相性鑑定",
            ParseLongitude());

    // ---------- グループ相性 ----------

    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        var members = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        // With fewer than two members selected, only the summary changes and the previous pair
        // table stays.
        if (members.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }

        try
        {
            // All charts are computed before GroupPairs is cleared, so a failure in any chart
            // leaves the previous table untouched.
            var charts = members.Select(c => (Name: c.DisplayName, Chart: _executeReading.ComputeChart(PartnerToRequest(c)))).ToList();
            GroupPairs.Clear();
            var scores = new List<int>();
            // Each unordered pair is scored once, giving n(n-1)/2 rows. Four members give six
            // pairs.
            for (var i = 0; i < charts.Count; i++)
            {
                for (var j = i + 1; j < charts.Count; j++)
                {
                    var result = _engine.Analyze(charts[i].Chart, charts[j].Chart);
                    // A pair's score is the rounded mean of its theme scores, and 50 when there
                    // are none. Scores of 70 and 81 average 75.5, which Math.Round turns into 76.
                    var score = result.Themes.Count == 0 ? 50 : (int)Math.Round(result.Themes.Average(t => t.Score));
                    scores.Add(score);
                    GroupPairs.Add(new GroupPairRow(charts[i].Name, charts[j].Name, score, GradeOf(score)));
                }
            }

            // The group average is the mean of the pair scores, rounded the same way as each pair.
            var average = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
            GroupSummary = $"{members.Count} 名・{GroupPairs.Count} 組の相性を計算しました（平均スコア {average}）。";
            StatusMessage = $"{members.Count} 名のグループ相性を計算しました。";
        }
        catch (Exception ex)
        {
            GroupSummary = $"計算でエラーが発生しました: {ex.Message}";
        }
    }

}
