/*
 * Drives the presentation screen. SetChart records the chart, customer id and reading text, then,
 * in the premium edition, rebuilds ScriptChapters from PresentationScriptBuilder for the current
 * CourseMinutes. Changing CourseMinutes rebuilds the script again through the generated change
 * hook. One Stopwatch holds the session time: the start, stop and reset commands change it, and
 * Tick turns it into ElapsedLabel. The label only advances while running if Tick is called
 * repeatedly from outside.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>プレゼンテーションモードの表示テーマ。</summary>
public enum PresentationTheme
{
    CoreChartBoard,
    ThisYearFortune,
    DecadeFlow,
    SihuaNow,
}

/// <summary>プレゼン画面のコンボボックス項目。</summary>
public sealed record PresentationThemeOption(PresentationTheme Theme, string Label);

/// <summary>プレゼンテーションモード画面（台本タイマー＋データ投影）。</summary>
public sealed partial class PresentationModeViewModel : ObservableObject
{
    /// <summary>
    /// Kept so RefreshScript can rebuild the chapters when the course length changes without a new
    /// SetChart call.
    /// </summary>
    private string _readingText = "";
    /// <summary>
    /// On each SetChart it is compared ordinally with the incoming id to decide whether the timer
    /// restarts from zero.
    /// </summary>
    private string _customerId = "";
    /// <summary>
    /// Elapsed time accumulates across stop and start; only Reset brings it back to zero.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();

    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _customerName = "";

    /// <summary>テーマのコンボボックス項目。</summary>
    public IReadOnlyList<PresentationThemeOption> ThemeOptions { get; } =
    [
        new(PresentationTheme.CoreChartBoard, "命盤の基本"),
        new(PresentationTheme.ThisYearFortune, "今年の運気"),
        new(PresentationTheme.DecadeFlow, "大限の流れ"),
        new(PresentationTheme.SihuaNow, "四化のいま"),
    ];

    /// <summary>
    /// Defaults to CoreChartBoard, the first enum value.
    /// </summary>
    [ObservableProperty] private PresentationTheme _selectedTheme;
    [ObservableProperty] private bool _isScriptTab;

    /// <summary>台本の所要時間（分）。</summary>
    [ObservableProperty] private int _courseMinutes = 60;

    public IReadOnlyList<int> CourseOptions => PresentationScriptBuilder.AvailableCourseMinutes;

    /// <summary>台本タブがここを購読するコレクション。SetChart/RefreshScript 以外では触らない。</summary>
    public ObservableCollection<ScriptChapter> ScriptChapters { get; } = new();

    /// <summary>
    /// Reset to 0 whenever ScriptChapters is rebuilt or cleared, even when the collection ends up
    /// empty.
    /// </summary>
    [ObservableProperty] private int _selectedChapterIndex;
    [ObservableProperty] private bool _isTimerRunning;
    [ObservableProperty] private string _elapsedLabel = "00:00";

    /// <summary>表示する命盤と鑑定文を設定する。顧客が変わったらタイマーを戻す。</summary>
    public void SetChart(ZiweiChart? chart, string customerId, string readingText)
    {
        // Runs before _customerId is overwritten, so the old id is compared with the new one.
        // Reloading the same customer keeps the elapsed time.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
        }

        HasChart = chart is not null;
        CustomerName = chart?.Input.DisplayName ?? "";
        _customerId = customerId;
        _readingText = readingText ?? "";
        // The chart, name and text are still stored for non-premium users; only the script is
        // withheld.
        if (!AppEdition.IsPremium)
        {
            ScriptChapters.Clear();
            SelectedChapterIndex = 0;
            return;
        }
        RefreshScript();
    }

    /// <summary>表示テーマを切り替える。</summary>
    [RelayCommand]
    private void SelectTheme(PresentationTheme theme) => SelectedTheme = theme;

    /// <summary>台本の所要時間を切り替える。</summary>
    [RelayCommand]
    private void SetCourseMinutes(int minutes) => CourseMinutes = minutes;

    /// <summary>
    /// The generated hook fires only when the value actually changes, so picking the current length
    /// again does not rebuild or reset the chapter selection.
    /// </summary>
    partial void OnCourseMinutesChanged(int value) => RefreshScript();

    /// <summary>プレゼンタブを表示する。</summary>
    [RelayCommand]
    private void ShowPresentTab() => IsScriptTab = false;

    /// <summary>台本タブを表示する。</summary>
    [RelayCommand]
    private void ShowScriptTab() => IsScriptTab = true;

    /// <summary>指定した章を選択する。</summary>
    [RelayCommand]
    private void SelectChapter(int index)
    {
        // Out-of-range indexes are ignored; with an empty collection, every index is ignored.
        if (index < 0 || index >= ScriptChapters.Count)
        {
            return;
        }
        SelectedChapterIndex = index;
    }

    /// <summary>台本タイマーを開始する。</summary>
    [RelayCommand]
    private void StartTimer()
    {
        // A second start while running does nothing, so the stopwatch is never restarted mid-run.
        if (_stopwatch.IsRunning)
        {
            return;
        }
        _stopwatch.Start();
        IsTimerRunning = true;
        // Refreshes the label at once instead of waiting for the next external Tick.
        Tick();
    }

    /// <summary>台本タイマーを停止する。</summary>
    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        // After stopping, the label shows the frozen total.
        Tick();
    }

    /// <summary>台本タイマーを0へ戻す。</summary>
    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        // Set directly because Tick skips a stopped stopwatch at zero.
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>経過時間表示を更新する。</summary>
    public void Tick()
    {
        // The only skipped case is stopped at zero, which ResetTimer has already labelled.
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            // Truncates to whole seconds, so 65.9 s becomes 65 and displays "01:05".
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    /// <summary>台本を再生成する。</summary>
    private void RefreshScript()
    {
        ScriptChapters.Clear();
        // Checks the edition again because the course-length hook calls this directly; blank
        // reading text also yields no chapters.
        if (!AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            SelectedChapterIndex = 0;
            return;
        }
        // Chapters are added one by one into the existing collection, so views bound to
        // ScriptChapters keep the same instance.
        foreach (var chapter in PresentationScriptBuilder.Build(_readingText, CourseMinutes))
        {
            ScriptChapters.Add(chapter);
        }
        SelectedChapterIndex = 0;
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input is clamped to zero. 3725 s shows as "1:02:05", while 125 s shows as
        // "02:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
    }
}
