/*
 * Backs a browser over premium reading entries that are loaded once and then only filtered.
 * Changing the category, the search text or the related-only flag rebuilds Entries through
 * RefreshEntries. SetChart collects the entries linked to a chart, and that set drives the
 * related-only filter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZiweiPro.Core.Domain;
using ZiweiPro.Text;
using ZiweiPro.Text.Library;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    /// <summary>
    /// Key of the synthetic first category, which turns the category filter off.
    /// </summary>
    public const string AllCategoryKey = "__ALL__";

    /// <summary>
    /// Display order of known categories; CategoryIndex puts any other category after these.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "主星×分野", "主星×宮グループ", "四化×宮", "格局", "大限テーマ"
    ];

    private static readonly string[] StarDomains = ["総合", "恋愛", "仕事", "金運", "健康", "対人"];
    private static readonly string[] SihuaKinds = ["化禄", "化権", "化科", "化忌"];

    private readonly IReadOnlyList<PremiumReadingEntry> _allEntries;
    /// <summary>
    /// Null when there is no chart or the edition is not premium.
    /// </summary>
    private HashSet<PremiumReadingEntry>? _relatedEntries;

    [ObservableProperty] private LibraryCategoryItem _selectedCategory;
    [ObservableProperty] private PremiumReadingEntry? _selectedEntry;
    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private bool _relatedOnly;
    [ObservableProperty] private int _relatedCount;
    [ObservableProperty] private int _hitCount;
    [ObservableProperty] private string _searchText = "";

    public LibraryViewerViewModel()
    {
        // Outside the premium edition the list is empty, so every count is zero and the category
        // list holds only the all item.
        _allEntries = AppEdition.IsPremium ? PremiumReadingLibrary.AllEntries().ToList() : [];
        TotalCount = _allEntries.Count;
        TotalCharCount = _allEntries.Sum(e => e.Body.Length);
        HeaderStats = $"収録：全{TotalCount}本・{TotalCharCount:N0}字";

        var cats = new List<LibraryCategoryItem> { new(AllCategoryKey, "すべて", TotalCount) };
        cats.AddRange(_allEntries
            .GroupBy(e => e.Category, StringComparer.Ordinal)
            .Select(g => new LibraryCategoryItem(g.Key, g.Key, g.Count()))
            .OrderBy(c => CategoryIndex(c.Name)));
        Categories = cats;
        Entries = new ObservableCollection<PremiumReadingEntry>();
        // Setting the field skips the change handler, so the list is filled once by the refresh
        // call below.
        _selectedCategory = Categories[0];
        RefreshEntries();
    }

    public int TotalCount { get; }
    public int TotalCharCount { get; }
    public string HeaderStats { get; }
    public IReadOnlyList<LibraryCategoryItem> Categories { get; }
    public ObservableCollection<PremiumReadingEntry> Entries { get; }

    public void SetChart(ZiweiChart? chart)
    {
        HasChart = chart != null;
        // BuildRelatedEntries needs a chart and the premium edition; otherwise the related filter
        // has nothing to use.
        _relatedEntries = chart == null || !AppEdition.IsPremium ? null : BuildRelatedEntries(chart);
        RelatedCount = _relatedEntries?.Count ?? 0;
        if (!HasChart) RelatedOnly = false;
        RefreshEntries();
    }

    partial void OnSelectedCategoryChanged(LibraryCategoryItem value) => RefreshEntries();

    partial void OnSearchTextChanged(string value) => RefreshEntries();

    partial void OnRelatedOnlyChanged(bool value) => RefreshEntries();

    private void RefreshEntries()
    {
        IEnumerable<PremiumReadingEntry> q = _allEntries;
        if (SelectedCategory != null && SelectedCategory.Name != AllCategoryKey)
            q = q.Where(e => e.Category == SelectedCategory.Name);
        // If RelatedOnly is on but no related set exists, this filter is skipped and every entry
        // passes.
        if (RelatedOnly && _relatedEntries != null)
            q = q.Where(e => _relatedEntries.Contains(e));
        // Surrounding spaces are trimmed, so a blank search filters nothing.
        var keyword = SearchText?.Trim() ?? "";
        if (keyword.Length > 0)
            q = q.Where(e => e.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                          || e.Body.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        var list = q.ToList();
        Entries.Clear();
        foreach (var item in list) Entries.Add(item);
        HitCount = list.Count;
        // The current selection stays if it is still listed; otherwise the first hit is selected,
        // or null when nothing matches.
        if (SelectedEntry == null || !list.Contains(SelectedEntry))
            SelectedEntry = list.FirstOrDefault();
    }

    /// <summary>
    /// For example, "格局" returns 3, while an unknown name returns int.MaxValue. The stable OrderBy
    /// keeps unknown categories in the order their groups appear.
    /// </summary>
    private static int CategoryIndex(string category)
    {
        var i = Array.IndexOf(CategoryOrder, category);
        return i >= 0 ? i : int.MaxValue;
    }

    /// <summary>
    /// Looks up entries in each library for the chart's main-palace stars, birth transformations,
    /// patterns and decades, and joins them into one set.
    /// </summary>
    private static HashSet<PremiumReadingEntry> BuildRelatedEntries(ZiweiChart chart)
    {
        var set = new HashSet<PremiumReadingEntry>();
        // Lookups may return null, so those are dropped. The HashSet drops an entry reached twice,
        // for example by two decades in the same palace.
        void add(PremiumReadingEntry? entry) { if (entry != null) set.Add(entry); }

        var mainStars = chart.MingPalace.MajorStars.Select(s => s.Name).Distinct().ToList();
        foreach (var star in mainStars)
        {
            foreach (var domain in StarDomains)
                add(StarDomainLibrary.Find(star, domain));
            add(StarPalaceGroupLibrary.FindByPalace(star, "命宮"));
        }

        foreach (var t in chart.BirthTransformations)
        {
            // Palace names are normalized before lookup, just as the decade loop does below.
            var palace = ReadingMaster.NormalizePalace(t.PalaceName);
            add(TransformationLibrary.Find(t.Kind.ToString(), palace));
        }

        foreach (var g in chart.Patterns)
        {
            add(GejuLibrary.Find(g.Name, "基本編"));
            add(GejuLibrary.Find(g.Name, "活用編"));
        }

        foreach (var d in chart.Decades)
        {
            var palace = ReadingMaster.NormalizePalace(d.PalaceName);
            add(DecadeThemeLibrary.Find(palace, "意味"));
            add(DecadeThemeLibrary.Find(palace, "過ごし方"));
        }

        return set;
    }
}
