/*
 * Backs the report studio: the chapter order and on/off switches of the standard and the lifetime
 * reading report, and one custom chapter (title and body), kept through IReportLayoutStore. The
 * PDF report exporter reads the saved layout on every export, so a saved layout applies to the
 * next report. Loading follows the exporter's rule: saved chapters in their saved order, unknown
 * keys dropped, chapters the file does not mention appended switched on in the default order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>鑑定書の 1 章（キーは PDF 出力側の章キー）。</summary>
public sealed partial class ReportChapterItem(string key, string label, bool isEnabled) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;

    [ObservableProperty]
    public partial bool IsEnabled { get; set; } = isEnabled;
}

/// <summary>鑑定書スタジオ画面（章の並び・表示切替・独自章）。</summary>
public sealed partial class ReportStudioViewModel : ObservableObject
{
    /// <summary>The standard report's chapters in the exporter's default order; the last four appear only when their data exists.</summary>
    private static readonly IReadOnlyList<(string Key, string Label)> StandardChapterCatalog =
    [
        ("basic-info", "基本情報と計算条件"),
        ("chart", "命盤（十二宮）"),
        ("chart-skeleton", "命盤の骨格"),
        ("palace-stars", "十二宮の星々"),
        ("birth-sihua", "生年四化と星の働き"),
        ("narrative", "鑑定本文"),
        ("decades", "大限（10年運）"),
        ("annual", "流年（年運）"),
        ("day-calendar", "日運カレンダー"),
        ("palace-depth-deepdive", "宮位深読み"),
        ("flying-star-map", "四化飛星マップ"),
        ("sihua-complete-guide", "四化完全ガイド"),
        ("domain-reading", "領域リーディング"),
    ];

    /// <summary>The lifetime report's chapters in the exporter's default order.</summary>
    private static readonly IReadOnlyList<(string Key, string Label)> LifetimeChapterCatalog =
    [
        .. StandardChapterCatalog.Take(9),
        ("life-overview", "一生の見取り図"),
        ("decade-overview", "大限総覧"),
        ("decade-periods", "大限期ごとの解説"),
        ("monthly-daily-guide", "流月・流日の使い方"),
        ("decade-deepdive", "大限期深読み"),
        ("geju-deepdive", "格局深読み"),
        ("annual-branch-deepdive", "流年支深読み"),
        ("palace-depth-deepdive", "宮位深読み"),
        ("monthly-flow-deepdive", "流月深読み"),
        ("flying-star-map", "四化飛星マップ"),
        ("sihua-complete-guide", "四化完全ガイド"),
        ("domain-reading", "領域リーディング"),
    ];

    private readonly IReportLayoutStore _store;

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        Load();
    }

    public ObservableCollection<ReportChapterItem> StandardChapters { get; } = new();
    public ObservableCollection<ReportChapterItem> LifetimeChapters { get; } = new();

    [ObservableProperty]
    public partial string CustomChapterTitle { get; set; } = "";

    [ObservableProperty]
    public partial string CustomChapterBody { get; set; } = "";

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    /// <summary>Reads the saved layout; with none saved, the default order with every chapter on.</summary>
    [RelayCommand]
    private void Load()
    {
        var saved = _store.Load();
        Fill(StandardChapters, StandardChapterCatalog, saved?.StandardChapters);
        Fill(LifetimeChapters, LifetimeChapterCatalog, saved?.LifetimeChapters);
        CustomChapterTitle = saved?.CustomChapterTitle ?? "";
        CustomChapterBody = saved?.CustomChapterBody ?? "";
        Status = saved is null ? "既定の章構成です。" : "保存済みの章構成を読み込みました。";
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            _store.Save(new ReportLayoutSettings(
                StandardChapters.Select(c => new ReportChapterSetting(c.Key, c.IsEnabled)).ToList(),
                LifetimeChapters.Select(c => new ReportChapterSetting(c.Key, c.IsEnabled)).ToList(),
                CustomChapterTitle.Trim(),
                CustomChapterBody.Trim()));
            Status = $"章構成を保存しました（{DateTime.Now:HH:mm}）。次に作成する鑑定書から反映されます。";
        }
        catch (Exception ex)
        {
            Status = "章構成の保存に失敗しました: " + ex.Message;
        }
    }

    /// <summary>Puts back the default order with every chapter on and no custom chapter (saved only by Save).</summary>
    [RelayCommand]
    private void ResetToDefault()
    {
        Fill(StandardChapters, StandardChapterCatalog, null);
        Fill(LifetimeChapters, LifetimeChapterCatalog, null);
        CustomChapterTitle = "";
        CustomChapterBody = "";
        Status = "既定の章構成に戻しました（保存すると反映されます）。";
    }

    [RelayCommand]
    private void MoveUp(ReportChapterItem item) => Move(item, -1);

    [RelayCommand]
    private void MoveDown(ReportChapterItem item) => Move(item, +1);

    private void Move(ReportChapterItem item, int step)
    {
        var list = StandardChapters.Contains(item) ? StandardChapters : LifetimeChapters;
        var from = list.IndexOf(item);
        var to = from + step;
        if (from >= 0 && to >= 0 && to < list.Count)
        {
            list.Move(from, to);
        }
    }

    private static void Fill(
        ObservableCollection<ReportChapterItem> target,
        IReadOnlyList<(string Key, string Label)> catalog,
        IReadOnlyList<ReportChapterSetting>? saved)
    {
        target.Clear();
        var labels = catalog.ToDictionary(c => c.Key, c => c.Label);
        var seen = new HashSet<string>();
        foreach (var s in saved ?? [])
        {
            if (labels.TryGetValue(s.Key, out var label) && seen.Add(s.Key))
            {
                target.Add(new ReportChapterItem(s.Key, label, s.Enabled));
            }
        }
        foreach (var (key, label) in catalog.Where(c => seen.Add(c.Key)))
        {
            target.Add(new ReportChapterItem(key, label, true));
        }
    }
}
