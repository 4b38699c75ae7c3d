/*
 * Runs a live reading screen. SetChart takes a chart, a customer id and reading text, builds the
 * summary lines from the chart and from a snapshot of the current decade, year and month, then
 * rebuilds the theme-filtered sections and the note history. Sections come from splitting the
 * reading text and keeping those whose heading contains a keyword of the selected theme, and any
 * theme change runs that filter again. A stopwatch measures the session, its whole seconds are
 * stored with each new note, and saving resets it. Notes are loaded, appended, updated and deleted
 * through the note store, keyed by customer id, and every change reloads the history so the list
 * mirrors the store.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Domain;
using FortuneKit.Presentation.Services;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>
/// Controls the live reading cockpit. Keeps named reading sections aligned
/// with a theme selector and a stopwatch for recording reading pace.
/// </summary>
public sealed partial class LiveCockpitViewModel : ObservableObject
{
    private readonly IZiweiCalculationEngine _engine;
    private readonly ICockpitNoteStore _noteStore;
    private readonly IConfirmationDialog? _confirmationDialog;
    /// <summary>
    /// Nothing here calls Tick on a schedule, so ElapsedLabel changes only when Tick or one of the
    /// timer commands runs.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();

    /// <summary>
    /// These hold the last values passed to SetChart; an empty customer id blocks loading and
    /// saving notes.
    /// </summary>
    private ZiweiChart? _chart;
    private string _readingText = "";
    private string _customerId = "";

    /// <summary>
    /// Replaceable clock; only its date is used, to choose the current periods and the year shown
    /// in AnnualLine.
    /// </summary>
    public Func<DateOnly> NowProvider { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);

    [ObservableProperty]
    public partial bool HasChart { get; set; }

    [ObservableProperty]
    public partial string CustomerName { get; set; } = "";

    [ObservableProperty]
    public partial string SummaryLine { get; set; } = "顧客を選び、鑑定を実行すると要約が表示されます。";

    [ObservableProperty]
    public partial string BirthLine { get; set; } = "";

    [ObservableProperty]
    public partial string CoreSummaryLine { get; set; } = "";

    [ObservableProperty]
    public partial string DecadeLine { get; set; } = "";

    [ObservableProperty]
    public partial string AnnualLine { get; set; } = "";

    [ObservableProperty]
    public partial string MonthlyLine { get; set; } = "";

    [ObservableProperty]
    public partial string SelectedTheme { get; set; }

    [ObservableProperty]
    public partial string NoteText { get; set; } = "";

    [ObservableProperty]
    public partial string NoteStatus { get; set; } = "鑑定メモを入力し、「メモを履歴に保存」で保存できます。";

    [ObservableProperty]
    public partial CockpitNoteListItem? SelectedNote { get; set; }

    /// <summary>
    /// A non-empty value marks edit mode, and UpdateSelectedNote refuses to run without it.
    /// </summary>
    [ObservableProperty]
    public partial string EditingEntryId { get; set; } = "";

    [ObservableProperty]
    public partial string ElapsedLabel { get; set; } = "00:00";

    [ObservableProperty]
    public partial bool IsTimerRunning { get; set; }

    public LiveCockpitViewModel(
        IZiweiCalculationEngine engine,
        ICockpitNoteStore noteStore,
        IConfirmationDialog? confirmationDialog = null)
    {
        _engine = engine;
        _noteStore = noteStore;
        _confirmationDialog = confirmationDialog;
        // Labels keep the order of ThemeFilters, so index 0 is the general theme used as the
        // default.
        ThemeLabels = ThemeFilters.Select(t => t.label).ToList();
        Sections = new ObservableCollection<CockpitReadingSection>();
        NoteHistory = new ObservableCollection<CockpitNoteListItem>();

        // This assignment runs OnSelectedThemeChanged, which only clears Sections because no
        // reading text is set yet.
        SelectedTheme = ThemeLabels[0];
    }

    public IReadOnlyList<string> ThemeLabels { get; }

    public ObservableCollection<CockpitReadingSection> Sections { get; }
    public ObservableCollection<CockpitNoteListItem> NoteHistory { get; }

    public void SetChart(ZiweiChart? chart, string customerId, string readingText)
    {
        // An ordinal comparison is used, so passing the same id again keeps the running timer and
        // the draft note.
        var customerChanged = !string.Equals(_customerId, customerId, StringComparison.Ordinal);
        if (customerChanged)
        {
            ResetTimer();
            NoteText = "";
            EditingEntryId = "";
            SelectedNote = null;
        }
        _chart = chart;
        _customerId = customerId;
        // Null reading text becomes empty, which makes RefreshSections return without adding
        // sections.
        _readingText = readingText ?? "";
        HasChart = chart is not null;

        // A non-premium edition gets the same cleared summary as having no chart, while HasChart
        // still reports whether a chart was passed.
        if (chart is null || !ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            SummaryLine = "顧客を選び、鑑定を実行すると要約が表示されます。";
            CustomerName = "";
            BirthLine = "";
            CoreSummaryLine = "";
            DecadeLine = "";
            AnnualLine = "";
            MonthlyLine = "";
            Sections.Clear();
        }
        else
        {
            CustomerName = chart.Input.DisplayName;
            var genderText = chart.Input.Gender switch
            {
                Gender.Male => "男性",
                Gender.Female => "女性",
                _ => "不明",
            };
            BirthLine = $"{chart.Input.BirthDate:yyyy年M月d日} {chart.Input.BirthTime:HH:mm}生まれ・{genderText}";
            CoreSummaryLine =
                $"命宮 {ZiweiCodes.Kanji(chart.MingBranch)}（{string.Join("・", chart.MingPalace.MajorStars.Select(s => s.Name))}）・" +
                $"五行局 {chart.FiveElementClass}・生年四化 {string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}"))}";

            // The clock is read once so the snapshot and the year in AnnualLine agree.
            var today = NowProvider();
            var snapshot = ZiweiCockpitSnapshotBuilder.Build(_engine, chart, today);
            // The current decade can be missing, but the annual and monthly entries are used
            // without a null check.
            DecadeLine = snapshot.CurrentDecade is null
                ? "大限の情報がありません。"
                : $"{snapshot.CurrentDecade.PalaceName}（{ZiweiCodes.Kanji(snapshot.CurrentDecade.Branch)}）・{snapshot.CurrentDecade.StartAge}〜{snapshot.CurrentDecade.EndAge}歳";
            AnnualLine = $"{today.Year}年（{snapshot.Age}歳）　{snapshot.CurrentAnnual.PalaceName}（太歳{ZiweiCodes.Kanji(snapshot.CurrentAnnual.Branch)}）";
            MonthlyLine = $"第{snapshot.CurrentMonthly.Month}月　{snapshot.CurrentMonthly.PalaceName}（{snapshot.CurrentMonthly.MonthStemBranch}）";
            SummaryLine = $"{CustomerName} 様　{CoreSummaryLine}";

            RefreshSections();
        }
        // History is reloaded on every call, even for the same customer, and this also sets
        // NoteStatus for the non-premium and no-customer cases.
        RefreshNoteHistory();
    }

    [RelayCommand]
    private void SelectTheme(string theme) => SelectedTheme = theme;

    partial void OnSelectedThemeChanged(string value) => RefreshSections();

    private void RefreshSections()
    {
        Sections.Clear();
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            return;
        }

        // An unmatched label makes FirstOrDefault return the default tuple, whose keywords are
        // null, so the general theme's keywords are used; for example, a note saved under a label
        // not listed below falls back to 総合鑑定.
        var keywords = (ThemeFilters.FirstOrDefault(t => t.label == SelectedTheme).keywords
                        ?? ThemeFilters[0].keywords);
        // Sections with blank bodies are skipped, so a heading with no text never appears.
        foreach (var (heading, body) in ReadingTextSections.Split(_readingText))
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                continue;
            }

            // A section is shown only while one of the theme's keywords is named in its heading.
            if (keywords.Any(k => heading.Contains(k, StringComparison.Ordinal)))
            {
                Sections.Add(new CockpitReadingSection(heading, body));
            }
        }
    }

    // (label, matching keywords)
    private static readonly (string label, string[] keywords)[] ThemeFilters =
    [
        ("総合鑑定", ["総合鑑定", "命盤の総論", "命宮の主星", "三方四正", "格局", "生年四化の影響", "大限の流れ", "六親・環境の宮", "鑑定にあたって"]),
        ("恋愛", ["恋愛", "夫妻宮"]),
        ("結婚", ["結婚", "夫妻宮"]),
        ("仕事", ["仕事", "財帛宮・官禄宮"]),
        ("転職", ["転職", "財帛宮・官禄宮"]),
        ("健康", ["健康", "福徳宮・疾厄宮"]),
        ("金運", ["金運", "財帛宮・官禄宮"]),
    ];

    /// <summary>
    /// The list is cleared first, so the early returns and load failures leave it empty; entries
    /// are listed newest first by SavedAt.
    /// </summary>
    private void RefreshNoteHistory()
    {
        NoteHistory.Clear();
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "顧客を選ぶと、その方の鑑定メモ履歴を表示します。";
            return;
        }
        try
        {
            foreach (var e in _noteStore.Load(_customerId).OrderByDescending(e => e.SavedAt))
            {
                NoteHistory.Add(new CockpitNoteListItem(
                    e.EntryId,
                    e.SavedAt,
                    e.Theme,
                    e.ElapsedSeconds,
                    e.Text,
                    $"{e.SavedAt.ToLocalTime():yyyy/MM/dd HH:mm}（{e.Theme}・{FormatElapsed(e.ElapsedSeconds)}）\n{e.Text}"));
            }
            NoteStatus = NoteHistory.Count == 0
                ? "この方の鑑定メモ履歴はまだありません。"
                : $"この方の鑑定メモ履歴 {NoteHistory.Count} 件。";
        }
        catch
        {
            // Ordering buffers the whole sequence before yielding, so a failure while loading or
            // sorting happens before any item is added and the list stays empty.
            NoteStatus = "鑑定メモ履歴を読み込めませんでした。";
        }
    }

    [RelayCommand]
    private void StartTimer()
    {
        // A second start returns early and leaves the state and label untouched.
        if (_stopwatch.IsRunning) return;
        _stopwatch.Start();
        IsTimerRunning = true;
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        // Stop keeps the elapsed time, so a later start continues adding to it.
        _stopwatch.Stop();
        IsTimerRunning = false;
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        // The label is set directly because Tick skips a stopped stopwatch at zero.
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>Refreshes the elapsed time display. Non-destructive to call repeatedly.</summary>
    public void Tick()
    {
        // The label is left alone only when the stopwatch is stopped at zero, where a reset has
        // already set it to 00:00.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            // Fractional seconds are truncated; for example, 65.9 seconds becomes 65 and shows as
            // 01:05.
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    [RelayCommand]
    private void SaveNoteToHistory()
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "メモを保存する顧客が選択されていません。";
            return;
        }
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "保存するメモを入力してください。";
            return;
        }
        try
        {
            // The entry stores the current time, the stopwatch seconds at this moment even if it
            // is still running, the trimmed text and an id of "Z-" followed by 32 hex digits.
            var entry = new CockpitNoteEntry(
                DateTimeOffset.Now,
                SelectedTheme,
                (int)_stopwatch.Elapsed.TotalSeconds,
                NoteText.Trim(),
                $"Z-{Guid.NewGuid():N}");
            // The draft and the timer are cleared only after Append returns, so on failure both
            // are kept for another try.
            _noteStore.Append(_customerId, entry);
            NoteText = "";
            EditingEntryId = "";
            ResetTimer();
            RefreshNoteHistory();
            // The status is set after the refresh because RefreshNoteHistory overwrites
            // NoteStatus.
            NoteStatus = $"{CustomerName} 様の鑑定メモを履歴に保存しました（{DateTime.Now:HH:mm}）。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの保存に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BeginEditSelectedNote()
    {
        if (SelectedNote is null)
        {
            NoteStatus = "編集するメモを履歴から選択してください。";
            return;
        }
        EditingEntryId = SelectedNote.EntryId;
        // Changing the theme also refreshes the visible sections to match the note's theme.
        SelectedTheme = SelectedNote.Theme;
        NoteText = SelectedNote.Text;
        NoteStatus = "選択したメモを編集中です。修正後に「変更を保存」を押してください。";
    }

    [RelayCommand]
    private void UpdateSelectedNote()
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (string.IsNullOrWhiteSpace(_customerId) || string.IsNullOrWhiteSpace(EditingEntryId))
        {
            NoteStatus = "先に履歴から編集するメモを選択してください。";
            return;
        }
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "メモ本文を空にはできません。";
            return;
        }
        // The original entry is taken from the loaded history to keep its SavedAt and
        // ElapsedSeconds; only the theme and the text change.
        var source = NoteHistory.FirstOrDefault(x => x.EntryId == EditingEntryId);
        if (source is null)
        {
            NoteStatus = "更新対象のメモが見つかりません。履歴を再読み込みしてください。";
            return;
        }
        try
        {
            var updated = new CockpitNoteEntry(
                source.SavedAt,
                SelectedTheme,
                source.ElapsedSeconds,
                NoteText.Trim(),
                source.EntryId);
            _noteStore.Update(_customerId, updated);
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "鑑定メモの変更を保存しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの更新に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteSelectedNote()
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }
        if (SelectedNote is null)
        {
            NoteStatus = "削除するメモを履歴から選択してください。";
            return;
        }
        // With no dialog supplied, deletion goes ahead without asking.
        if (_confirmationDialog is not null && !_confirmationDialog.Confirm(
                "鑑定メモの削除",
                "選択した鑑定メモを削除します。元に戻せません。"))
        {
            return;
        }
        try
        {
            // The selected note's id is used, and any draft or edit in progress is cleared even if
            // it belongs to a different note.
            _noteStore.Delete(_customerId, SelectedNote.EntryId);
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "選択した鑑定メモを削除しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの削除に失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Negative input is clamped to zero, and hours appear only from one hour up; for example, 125
    /// gives 02:05 and 3725 gives 1:02:05.
    /// </summary>
    private static string FormatElapsed(int totalSeconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return ts.Hours > 0 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
    }
}
