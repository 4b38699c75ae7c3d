/*
 * Builds reading reports, records client and practice data, and produces small exports, all from
 * the currently loaded chart and reading text. Previews are rendered off the UI thread into page
 * images, and PDF export adds extra report sections depending on the report kind. Customers,
 * appointments, revenue and reading history go through use-case objects that are called
 * synchronously, and most failures become status text instead of errors. LastChart, PreviewText
 * and ReadingEditorText, the selected design theme and _previewKind are shared state. A reading
 * must be run first, and compatibility reports also need a compatibility result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Models;

namespace ZiweiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Maps a score to one of five grade labels by checking thresholds from the highest down. For
    /// example, 72 fails 80 but passes 65 and becomes "良い", while 34 or any negative score falls
    /// through to "要配慮".
    /// </summary>
    private static string GradeOf(int score) =>
        score >= 80 ? "非常に良い" :
        score >= 65 ? "良い" :
        score >= 50 ? "普通" :
        score >= 35 ? "やや注意" : "要配慮";

    /// <summary>
    /// Holds one encoded image per rendered page. OnDesignThemeChanged uses its count to tell
    /// whether a preview is currently shown.
    /// </summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = new();

    /// <summary>
    /// Builds a request for the chosen report kind, renders it into PreviewPages and reports the
    /// page count and theme in PreviewStatus.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // A call made while a render is running is dropped rather than queued.
        if (IsPreviewBusy) return;
        // A blank kind keeps the last kind, so theme re-renders and plain refreshes repeat the
        // previous report type.
        _previewKind = string.IsNullOrWhiteSpace(kind) ? _previewKind : kind;
        var request = BuildPreviewRequest(_previewKind);
        if (request is null)
        {
            // A null request means there is no chart or preview text yet, or no compatibility
            // result for the compatibility kind.
            PreviewStatus = "プレビューは鑑定実行後に表示できます。";
            return;
        }

        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        try
        {
            // Rendering runs on a pool thread. The old pages are replaced only after it succeeds,
            // so on an error the previous pages stay visible.
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            PreviewPages.Clear();
            foreach (var page in pages) PreviewPages.Add(page);
            // Falls back to "既定" when the selected theme id is not among the options, which
            // include the edition's premium themes.
            var themeName = PdfDesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ ／ デザイン: {themeName}（出力と同じ実ページ）";
        }
        catch (Exception ex)
        {
            PreviewStatus = "プレビュー生成でエラー: " + ex.Message;
        }
        finally
        {
            // Clearing the flag in finally keeps a failed render from blocking every later
            // refresh.
            IsPreviewBusy = false;
        }
        // A theme change made during the render was dropped above, so the new theme is drawn now.
        if (request.DesignThemeId != SelectedDesignThemeId) await RefreshPreviewAsync(_previewKind);
    }

    /// <summary>
    /// デザインが変わったら、表示中の鑑定書を最新テーマで描き直す。
    /// 鑑定の作り直しは不要（見た目だけ差し替える）。
    /// </summary>
    protected override void OnDesignThemeChanged()
    {
        // Re-renders only when pages are shown or a render is running. With nothing shown, a theme
        // change waits for the next explicit refresh.
        if (PreviewPages.Count > 0 || IsPreviewBusy)
            _ = RefreshPreviewAsync(_previewKind);
    }

    /// <summary>
    /// プレビュー／PDF 出力で使う帳票の種類を解決する。
    /// </summary>
    private static FortuneKit.Application.Operations.ReportExportKind MapPreviewKind(string? kind) =>
        (kind ?? "").ToLowerInvariant() switch
        {
            "summary" => FortuneKit.Application.Operations.ReportExportKind.Summary,
            "annual" or "naming" or "detail" => FortuneKit.Application.Operations.ReportExportKind.AnnualFortune,
            "compatibility" => FortuneKit.Application.Operations.ReportExportKind.Compatibility,
            // 一生／事業 はいずれも「一生鑑定書」として出力する。
            "lifetime" or "lifelong" or "一生" or "一生鑑定書" or "company" or "business" =>
                FortuneKit.Application.Operations.ReportExportKind.Lifetime,
            _ => FortuneKit.Application.Operations.ReportExportKind.Standard
        };

    /// <summary>
    /// Builds the preview request with the temp folder as its output folder. The compatibility kind
    /// takes its name, text, lines and SVGs from BuildCompatibilityExportContent, and every
    /// other kind uses the chart.
    /// </summary>
    private FortuneKit.Application.Operations.ReportExportRequest? BuildPreviewRequest(string? kind)
    {
        // The kind match ignores case. For example, "Annual" gives AnnualFortune, "business" gives
        // Lifetime, and null or any unknown text gives Standard.
        var exportKind = MapPreviewKind(kind);
        if (exportKind == FortuneKit.Application.Operations.ReportExportKind.Compatibility)
        {
            var content = BuildCompatibilityExportContent();
            if (content is null) return null;
            return new FortuneKit.Application.Operations.ReportExportRequest(
                    content.Value.FileName, "相性鑑定", SelectedRuleSetName, content.Value.ReadingText, content.Value.ReportLines,
                    Path.GetTempPath(), exportKind, CurrentProfile(), content.Value.Svgs, IsTrial,
                    designTheme: SelectedDesignThemeId);
        }
        // Both a chart and non-blank preview text are required, matching the guard in
        // ExportPdfReportAsync.
        if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText)) return null;
        // The editor's text is preferred over the generated preview text. The chart SVG is left
        // out when no Presenter exists.
        return new FortuneKit.Application.Operations.ReportExportRequest(
                LastChart.Input.DisplayName,
                IntakeThemeText,
                SelectedRuleSetName,
                ReadingEditorText ?? PreviewText ?? "",
                BuildReportLines(LastChart),
                Path.GetTempPath(),
                exportKind,
                CurrentProfile(),
                Presenter is null ? null : ChartSvgBuilder.Build(Presenter),
                IsTrial,
                designTheme: SelectedDesignThemeId);
    }

    /// <summary>
    /// Checks that content exists, settles the output folder, remembers it, assembles kind-specific
    /// report lines and runs the PDF export.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        var exportKind = MapPreviewKind(kind);

        (string FileName, string ReadingText, IReadOnlyList<FortuneKit.Application.Operations.ReadingLineDto> ReportLines, IReadOnlyList<string>? Svgs)? compatContent = null;
        if (exportKind == FortuneKit.Application.Operations.ReportExportKind.Compatibility)
        {
            compatContent = BuildCompatibilityExportContent();
            // Null means no compatibility result has been calculated.
            if (compatContent is null)
            {
                PdfStatusMessage = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。";
                return;
            }
        }
        else
        {
            if (LastChart is null || string.IsNullOrWhiteSpace(PreviewText))
            {
                PdfStatusMessage = "PDFは鑑定実行後に作成できます。";
                return;
            }
        }

        if (SettlePdfFolder() is not { } chosenFolder)
        {
            return;
        }
        try
        {
            // Lifetime appends lifetime, lifetime deep-dive, four-transformation guide and domain
            // sections. Standard appends palace-depth, guide and domain sections. Summary and
            // AnnualFortune use the base lines only. Only chart exports carry the lunar printing-time
            // text.
            var request = compatContent is { } c
                ? new FortuneKit.Application.Operations.ReportExportRequest(
                    c.FileName, "相性鑑定", SelectedRuleSetName, c.ReadingText, c.ReportLines, chosenFolder,
                    exportKind, CurrentProfile(), c.Svgs, IsTrial,
                    designTheme: SelectedDesignThemeId)
                : new FortuneKit.Application.Operations.ReportExportRequest(
                    LastChart!.Input.DisplayName,
                    IntakeThemeText,
                    SelectedRuleSetName,
                    ReadingEditorText ?? PreviewText ?? "",
                    exportKind == FortuneKit.Application.Operations.ReportExportKind.Lifetime
                        ? BuildReportLines(LastChart).Concat(BuildLifetimeReportLines(LastChart, _engine)).Concat(BuildLifetimeDeepDiveLines(LastChart)).Concat(BuildSihuaCompleteGuideLines(LastChart)).Concat(BuildDomainReadingLines(LastChart)).ToList()
                        : exportKind == FortuneKit.Application.Operations.ReportExportKind.Standard
                            ? BuildReportLines(LastChart).Concat(BuildPalaceDepthDeepDiveLines(LastChart)).Concat(BuildSihuaCompleteGuideLines(LastChart)).Concat(BuildDomainReadingLines(LastChart)).ToList()
                            : BuildReportLines(LastChart),
                    chosenFolder,
                    exportKind,
                    CurrentProfile(),
                    Presenter is null ? null : ChartSvgBuilder.Build(Presenter),
                    IsTrial,
                    printingTimeText: LastChart.Lunar.Format(),
                    designTheme: SelectedDesignThemeId);
            // The result's message and output path are shown on two lines.
            var r = await _exportPdf.ExecuteAsync(request);
            PdfStatusMessage = r.Message + "\n" + r.OutputPath;
            StatusMessage = r.Message;
        }
        catch (Exception ex)
        {
            // Only request building and export errors are caught here; folder picking happens
            // outside the try.
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Settles the PDF output folder and remembers it; null when the user cancels the picker.
    /// </summary>
    private string? SettlePdfFolder()
    {
        // The stored folder is the default and is also the picker's starting folder when
        // AskPdfLocationEachTime is set.
        string chosenFolder = PdfSaveFolderDisplay;
        if (AskPdfLocationEachTime)
        {
            var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", chosenFolder);
            // Cancelling returns before any folder is stored or any file is produced.
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                StatusMessage = PdfStatusMessage;
                return null;
            }
            chosenFolder = picked;
        }
        // The folder is remembered in both places before exporting, so it is kept even if the
        // export then fails.
        PdfSaveFolder = chosenFolder;
        AppState.SetLastPdfFolder(chosenFolder);
        return chosenFolder;
    }

    /// <summary>
    /// The PDF button of the life map, the five theme screens and the mail reading pack: the screen's
    /// view model is the parameter and writes into the settled PDF folder with the current profile,
    /// trial state and design theme; each screen shows its own PDF status.
    /// </summary>
    [RelayCommand]
    private void ExportScreenPdf(object? screen)
    {
        if (SettlePdfFolder() is not { } folder)
        {
            return;
        }
        switch (screen)
        {
            case ThemeLifeMapViewModel lifeMap:
                lifeMap.ExportPdf(folder, CurrentProfile(), IsTrial, SelectedDesignThemeId);
                break;
            case ThemeDetailViewModel detail:
                detail.ExportPdf(folder, CurrentProfile(), IsTrial, SelectedDesignThemeId);
                break;
            case MailReadingPackViewModel mail:
                mail.ExportPdf(folder, CurrentProfile(), IsTrial, SelectedDesignThemeId);
                break;
        }
    }

    /// <summary>
    /// Sends the reading text through _polishText, puts the result in the editor and shows the
    /// result's mode as the status.
    /// </summary>
    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // The ?? operator falls back only on null, so an empty editor string does not fall back to
        // PreviewText and stops at the blank check.
        var source = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(source))
        {
            StatusMessage = "仕上げ対象の鑑定文がありません。";
            return;
        }

        var result = await _polishText.ExecuteAsync(source);
        ReadingEditorText = result.Text;
        StatusMessage = result.Mode;
    }

    /// <summary>
    /// Condenses the chart into one line of "／"-separated facts: the theme, Ming palace branch and
    /// major stars, Ziwei branch and five-element class. Returns null when no chart is loaded.
    /// </summary>
    protected override string? BuildSocialPostTopicSummary()
    {
        var chart = LastChart;
        if (chart is null) return null;
        var majorNames = chart.MingPalace.MajorStars.Select(s => s.Name).ToList();
        // A Ming palace without major stars is written as "無主星" instead of leaving an empty
        // bracket.
        string ming = majorNames.Count > 0 ? string.Join("・", majorNames) : "無主星";
        var sb = new System.Text.StringBuilder();
        sb.Append($"占術: 紫微斗数／鑑定テーマ: {IntakeThemeText}");
        sb.Append($"／命宮: {chart.MingBranch.Kanji()}（{ming}）");
        sb.Append($"／紫微所在: {chart.ZiweiBranch.Kanji()}");
        sb.Append($"／五行局: {chart.FiveElementClass}");
        // The birth four-transformation part is added only when at least one transformation
        // exists.
        if (chart.BirthTransformations.Count > 0)
        {
            var sihua = string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}"));
            sb.Append($"／生年四化: {sihua}");
        }
        return sb.ToString();
    }

    protected override IReadOnlyList<string> SocialPostHashtagSeeds { get; }

    /// <summary>
    /// Collects the client names that must not appear in a post, skipping blanks and exact
    /// duplicates. When the chart's name and the selected customer's name match, the list holds one
    /// entry; with no names it returns null.
    /// </summary>
    protected override IReadOnlyList<string>? SocialPostForbiddenTerms
    {
        get
        {
            var terms = new List<string>();
            string? add(string? v) { if (!string.IsNullOrWhiteSpace(v) && !terms.Contains(v!)) terms.Add(v!); return v; }
            add(LastChart?.Input.DisplayName);
            add(SelectedCustomer?.DisplayName);
            return terms.Count > 0 ? terms : null;
        }
    }

    /// <summary>
    /// Validates the intake, applies the trial cap, saves the customer through _createCustomer and
    /// then shows it. When saving fails, the customer is still added to the in-memory lists.
    /// </summary>
    [RelayCommand]
    private void CreateCustomer()
    {
        var request = BuildReadingRequestFromIntake(out var validationError);
        if (request is null) { StatusMessage = validationError; return; }
        // The cap counts the Customers list, including rows added after failed saves.
        if (IsTrial && Customers.Count >= 5)
        { StatusMessage = $"体験版では顧客登録は{5}件までです。ライセンス認証で無制限になります（設定→ライセンス）。"; return; }
        var gender = request.Gender;
        // The provisional id comes from the time of day down to milliseconds, so 14:05:09.123
        // gives "C-140509123". The id stays in place only when the save fails.
        var item = new CustomerListItem($"C-{DateTime.Now:HHmmssfff}", request.DisplayName, "", request.BirthDate, request.BirthTime, GenderLabel(gender), "未実行");
        bool saveFailed = false;
        try
        {
            // GetAwaiter().GetResult() blocks until the save finishes and rethrows its original
            // exception rather than an AggregateException.
            var detail = _createCustomer.ExecuteAsync(new FortuneKit.Application.Customers.CreateCustomerRequest(request.DisplayName, "", request.BirthDate, request.BirthTime, gender, "", ""))
                .GetAwaiter().GetResult();
            // The record copy swaps in the id assigned by the store.
            item = item with { CustomerId = detail.CustomerId };
        }
        catch (Exception ex)
        {
            saveFailed = true;
            StatusMessage = "DB保存に失敗したため一覧のみへ追加しました: " + ex.Message;
        }

        // New customers appear first in both the customer list and the group-member list before
        // being selected.
        Customers.Insert(0, item);
        GroupMembers.Insert(0, new SelectableMember(item));
        SelectedCustomer = item;
        // The success text is skipped after a failure so the failure message stays visible.
        if (!saveFailed) StatusMessage = $"顧客「{request.DisplayName}」を登録しました。";
    }

    /// <summary>選択中の顧客の履歴を画面に出す。</summary>
    private void RefreshReadingHistory()
    {
        // The rows are cleared first so no previous customer's history remains on any exit path.
        ReadingHistory.Clear();
        if (SelectedCustomer is null)
        {
            ReadingHistoryStatus = "顧客を選ぶと、その方の鑑定履歴を表示します。";
            return;
        }
        try
        {
            var sessions = _listReadingSessions.ExecuteAsync(SelectedCustomer.CustomerId, 50)
                .GetAwaiter().GetResult();
            foreach (var s in sessions)
            {
                // Times are shown in local time, and a rule-set id without a matching display name
                // is shown as the raw id.
                ReadingHistory.Add(new ReadingHistoryRow(
                    s.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"),
                    s.Theme,
                    RuleSets.FirstOrDefault(r => r.RuleSetId == s.RuleSetId)?.DisplayName ?? s.RuleSetId));
            }
            ReadingHistoryStatus = sessions.Count == 0
                ? $"{SelectedCustomer.DisplayName} 様の鑑定履歴はまだありません。"
                : $"{SelectedCustomer.DisplayName} 様の鑑定履歴 {sessions.Count} 件";
        }
        catch
        {
            // Any failure gets the same message, and rows already added before the failure stay in
            // the list.
            ReadingHistoryStatus = "鑑定履歴を読み込めませんでした（DB未接続）。";
        }
    }

    [RelayCommand]
    private void RefreshCustomerAlerts()
    {
        BirthdayAlerts.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var c in Customers)
        {
            // Takes this year's birthday, clamping the day to the month's length so a leap-day
            // birthday falls on the 28th in common years.
            var next = new DateOnly(today.Year, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year, c.BirthDate.Month)));
            // A birthday already passed this year rolls over to next year with the same clamping.
            if (next < today)
                next = new DateOnly(today.Year + 1, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year + 1, c.BirthDate.Month)));
            var days = next.DayNumber - today.DayNumber;
            // A window of 0 to 30 days inclusive means today's birthday shows "あと0日". The age
            // given is the one being reached, found from the year difference.
            if (days >= 0 && days <= 30)
                BirthdayAlerts.Add(new CustomerAlert(c.DisplayName, $"{next:M/d}（あと{days}日）", $"{next.Year - c.BirthDate.Year}歳の誕生日"));
        }
        AlertSummary = $"今後30日の誕生日 {BirthdayAlerts.Count} 件";
    }

    [RelayCommand]
    private void AddAppointment()
    {
        // TryParse follows the current culture, so the stated format is a hint and other formats
        // the culture accepts also pass.
        if (!DateTime.TryParse(NewAppointmentDate, out var when))
        {
            StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。";
            return;
        }
        // The parse result is ignored, so an empty or non-numeric fee is stored as 0.
        int.TryParse(NewAppointmentFee, out var fee);
        // Name order: the typed name trimmed, then the selected customer, then "新規予約".
        var name = string.IsNullOrWhiteSpace(NewAppointmentName) ? SelectedCustomer?.DisplayName ?? "新規予約" : NewAppointmentName.Trim();
        try
        {
            var item = _createAppointment.ExecuteAsync(new FortuneKit.Application.Practice.CreateAppointmentRequest(name, new DateTimeOffset(when), fee, NewAppointmentTheme.Trim(), "予約", ""))
                .GetAwaiter().GetResult();
            // Revenue is recomputed right after the insert so the totals include the new booking.
            // Only the name field is reset afterwards.
            Appointments.Insert(0, item);
            RefreshRevenue();
            NewAppointmentName = "";
            StatusMessage = $"予約「{name}（{when:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = "予約の登録に失敗しました: " + ex.Message;
        }
    }

    private void LoadPractice()
    {
        try
        {
            // Initialization runs before listing. Any failure is ignored, so the reading features
            // still load.
            _initializePractice.ExecuteAsync().GetAwaiter().GetResult();
            Appointments.Clear();
            foreach (var a in _listAppointments.ExecuteAsync(50).GetAwaiter().GetResult())
                Appointments.Add(a);
            RefreshRevenue();
        }
        catch { /* 実務機能は任意。失敗しても鑑定自体は動かす。 */ }
    }

    private void RefreshRevenue()
    {
        try
        {
            // The summary comes first and then the twelve monthly rows. On failure only the
            // summary text is replaced.
            var r = _getRevenue.ExecuteAsync().GetAwaiter().GetResult();
            RevenueSummaryText = $"今月 {r.MonthCount} 件 / 今月売上 {r.MonthRevenue:N0} 円　｜　通算 {r.TotalCount} 件 / {r.TotalRevenue:N0} 円　｜　今後の予約 {r.UpcomingCount} 件";
            MonthlyRevenue.Clear();
            foreach (var m in _getMonthlyRevenue.ExecuteAsync(12).GetAwaiter().GetResult())
                MonthlyRevenue.Add(m);
        }
        catch { RevenueSummaryText = "売上集計は利用できません（DB未接続）。"; }
    }

    /// <summary>命宮の地支を基準に、指定月の吉日候補（参考情報）を一覧にする。</summary>
    [RelayCommand]
    private void RefreshAuspiciousDays()
    {
        AuspiciousDays.Clear();
        if (LastChart is null) { AuspiciousStatus = "鑑定実行後に表示できます。"; return; }

        // Accepts "yyyy/MM" or "yyyy-MM". A missing part, a non-number or a month outside 1–12
        // falls back to the current year and month.
        var parts = AuspiciousMonthText.Split('/', '-');
        if (parts.Length < 2 || !int.TryParse(parts[0], out var y) || !int.TryParse(parts[1], out var mo) || mo < 1 || mo > 12)
        { y = DateTime.Now.Year; mo = DateTime.Now.Month; }

        int mingIdx = (int)LastChart.MingBranch;             // 命宮の地支
        // The clash is the branch six steps away, so a Ming index of 2 clashes with 8.
        int clashIdx = (mingIdx + 6) % 12;                   // 命宮の沖
        int days = DateTime.DaysInMonth(y, mo);
        for (int d = 1; d <= days; d++)
        {
            DateOnly date = new DateOnly(y, mo, d);
            // The day's branch follows the sexagenary day count: DayNumber 0 (0001/01/01) is a 卯
            // day, so adding 3 makes 子 zero; it advances by one each day and repeats every twelve.
            int idx = (date.DayNumber + 3) % 12;
            string mark; string reason;
            // Checks are ordered as same branch, then clash, then triad. Days matching none are
            // left out of the list.
            if (idx == mingIdx) { mark = "◎"; reason = "命宮と同じ地支の日（縁・始動に良い）"; }
            else if (idx == clashIdx) { mark = "△"; reason = "命宮の沖の地支（変動・無理を避ける）"; }
            else if (IsTriadic(idx, mingIdx)) { mark = "○"; reason = "命宮と三合の地支（協力・前進に良い）"; }
            else { continue; }
            AuspiciousDays.Add(new AuspiciousDayRow(date, ZiweiCodes.BranchNames[idx], mark, reason));
        }
        AuspiciousStatus = $"{y}年{mo}月の吉日候補 {AuspiciousDays.Count} 日（命盤に基づく参考値・暦注/方位は扱いません）。";
    }

    /// <summary>
    /// Two branches are triadic when they differ by a multiple of four. For Ming index 2, indexes 6
    /// and 10 qualify while 8 does not; adding 12 keeps the difference non-negative.
    /// </summary>
    private static bool IsTriadic(int a, int b) => (a - b + 12) % 4 == 0 && a != b;

    /// <summary>鑑定書を送るときの本文（下書き・定型文）を作る。送信は行わない。</summary>
    [RelayCommand]
    private void GenerateMailDraft()
    {
        if (LastChart is null) { MailDraftText = "鑑定実行後に下書きを生成できます。"; return; }
        var name = LastChart.Input.DisplayName;
        // A blank brand name falls back to a generic label.
        var brand = string.IsNullOrWhiteSpace(BrandName) ? "紫微斗数 鑑定" : BrandName;
        var p = LastChart.MingPalace;
        var sb = new System.Text.StringBuilder();
        sb.Append($"{name} 様\n");
        sb.Append('\n');
        sb.Append($"この度は{brand}をご利用いただきありがとうございます。\n");
        sb.Append($"ご依頼の鑑定（テーマ: {IntakeThemeText}）の結果をお送りします。\n");
        sb.Append('\n');
        sb.Append("■ 命盤の骨格\n");
        // The major stars are joined as they are, so a palace without major stars leaves empty
        // brackets here.
        sb.Append($"命宮 {LastChart.MingBranch.Kanji()}（{string.Join("・", p.MajorStars.Select(s => s.Name))}）・五行局 {LastChart.FiveElementClass}\n");
        sb.Append($"生年四化 {string.Join("・", LastChart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}"))}\n");
        sb.Append('\n');
        sb.Append("■ 所見の要約\n");
        sb.Append($"{FirstLines(PreviewText, 4)}\n");
        sb.Append('\n');
        sb.Append("詳しい鑑定書（PDF）を添付しております。ご不明点はお気軽にご返信ください。\n");
        sb.Append('\n');
        // Signature lines are added only for values that are set.
        if (!string.IsNullOrWhiteSpace(PractitionerName)) sb.Append(PractitionerName + "\n");
        if (!string.IsNullOrWhiteSpace(PractitionerContact)) sb.Append(PractitionerContact + "\n");
        MailDraftText = sb.ToString();
        StatusMessage = "鑑定書メールの下書きを生成しました（本文をコピーしてご利用ください）。";
    }

    /// <summary>命盤を JSON でエクスポートする。</summary>
    [RelayCommand]
    private void ExportChartJson()
    {
        if (LastChart is null) { JsonExportStatus = "鑑定実行後にエクスポートできます。"; return; }
        try
        {
            // Writes under Documents/ZiweiPro/Exports. CreateDirectory does nothing when the
            // folder already exists.
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZiweiPro", "Exports");
            System.IO.Directory.CreateDirectory(dir);
            // Each run of invalid file-name characters splits the name, and the pieces are joined
            // with "_", so "A/B" becomes "A_B".
            var safe = string.Join("_", LastChart.Input.DisplayName.Split(System.IO.Path.GetInvalidFileNameChars()));
            // The timestamp has one-second resolution, and WriteAllText overwrites an existing
            // file with the same name.
            var path = System.IO.Path.Combine(dir, $"{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            var payload = new
            {
                DisplayName = LastChart.Input.DisplayName,
                BirthDate = LastChart.Input.BirthDate.ToString("yyyy-MM-dd"),
                BirthTime = LastChart.Input.BirthTime.ToString("HH:mm"),
                Gender = LastChart.Input.Gender.ToString(),
                RuleSet = SelectedRuleSetName,
                Lunar = LastChart.Lunar.Format(),
                FiveElementClass = LastChart.FiveElementClass,
                MingBranch = LastChart.MingBranch.Kanji(),
                BodyBranch = LastChart.BodyBranch.Kanji(),
                ZiweiBranch = LastChart.ZiweiBranch.Kanji(),
                Palaces = LastChart.Palaces.Select(p => new
                {
                    Name = p.Name,
                    Branch = p.Branch.Kanji(),
                    StemBranch = p.StemBranch,
                    Major = p.MajorStars.Select(s => s.Label),
                    Minor = p.MinorStars.Select(s => s.Name)
                }),
                BirthSihua = LastChart.BirthTransformations.Select(t => new { Kind = t.Kind.ToString(), StarName = t.StarName, PalaceName = t.PalaceName })
            };
            // Serializes the anonymous object with indentation, so the JSON keys follow the
            // property names as written.
            System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            JsonExportStatus = "JSONを書き出しました:\n" + path;
            StatusMessage = "命盤JSONをエクスポートしました。";
        }
        catch (Exception ex)
        {
            JsonExportStatus = "エクスポートに失敗しました: " + ex.Message;
        }
    }
}
