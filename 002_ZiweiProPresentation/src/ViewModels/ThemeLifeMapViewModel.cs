/*
 * Backs the theme life map: every theme's level per year over the chosen span (10 or 20 years from
 * this year, or the whole life), scored by ThemeScoreCalculator from the engine's annual rows. A
 * theme with no movement in the span gets the ※ mark and the footnote. After a one-to-one
 * compatibility run the two partners' relationship levels are overlaid as one extra row. A cell
 * opens that theme's screen at that year through the callback the shell passes in, and the map
 * itself is written as a PDF through ILifeMapPdfExporter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>テーマ別ライフマップ（全テーマ統合）画面。</summary>
public sealed partial class ThemeLifeMapViewModel : ObservableObject
{
    private readonly IZiweiCalculationEngine _engine;
    private readonly ILifeMapPdfExporter _pdfExporter;
    private readonly Action<ThemeKind, int> _openThemeYear;
    private ZiweiChart? _chart;
    private (ZiweiCompatibilityResult Result, ZiweiChart ChartA, ZiweiChart ChartB)? _compatibility;

    public ThemeLifeMapViewModel(
        IZiweiCalculationEngine engine,
        ILifeMapPdfExporter pdfExporter,
        Action<ThemeKind, int> openThemeYear)
    {
        _engine = engine;
        _pdfExporter = pdfExporter;
        _openThemeYear = openThemeYear;
        SelectedRangeOption = RangeOptions[0];
    }

    public IReadOnlyList<ThemeLifeMapRangeOption> RangeOptions => ThemeLifeMapRangeOption.All;

    [ObservableProperty]
    public partial ThemeLifeMapRangeOption SelectedRangeOption { get; set; }

    [ObservableProperty]
    public partial string CustomerName { get; set; } = "";

    [ObservableProperty]
    public partial string PeriodText { get; set; } = "";

    /// <summary>The years of the span, in order (the map's columns).</summary>
    [ObservableProperty]
    public partial IReadOnlyList<int> Years { get; set; } = [];

    /// <summary>Empty unless some theme has no movement in the span.</summary>
    [ObservableProperty]
    public partial string FootnoteText { get; set; } = "";

    /// <summary>The partners' relationship overlay, or null without a compatibility result.</summary>
    [ObservableProperty]
    public partial ThemeLifeMapRow? CompatibilityRow { get; set; }

    [ObservableProperty]
    public partial int? SelectedYear { get; set; }

    [ObservableProperty]
    public partial string PdfStatus { get; set; } = "";

    public string DisclaimerText => ThemeScoreCalculator.DisclaimerText;

    public ObservableCollection<ThemeLifeMapRow> Rows { get; } = new();

    /// <summary>Every theme's cell in the selected year (the detail panel).</summary>
    public ObservableCollection<ThemeLifeMapCell> SelectedYearCells { get; } = new();

    public void SetChart(ZiweiChart? chart)
    {
        _chart = chart;
        Refresh();
    }

    /// <summary>Null for any argument removes the partner overlay.</summary>
    public void SetCompatibility(ZiweiCompatibilityResult? result, ZiweiChart? chartA, ZiweiChart? chartB)
    {
        _compatibility = result is not null && chartA is not null && chartB is not null ? (result, chartA, chartB) : null;
        RefreshCompatibility();
    }

    private void ApplySelectedYear(int year)
    {
        SelectedYear = year;
        SelectedYearCells.Clear();
        foreach (var row in Rows)
        {
            foreach (var cell in row.Cells.Where(c => c.Year == year))
            {
                SelectedYearCells.Add(cell);
            }
        }
    }

    partial void OnSelectedRangeOptionChanged(ThemeLifeMapRangeOption value) => Refresh();

    /// <summary>A cell selects its year here and asks the shell to open that theme at that year.</summary>
    [RelayCommand]
    private void OpenCell(ThemeLifeMapCell cell)
    {
        ApplySelectedYear(cell.Year);
        _openThemeYear(cell.Theme, cell.Year);
    }

    /// <summary>Writes the map of the current span.</summary>
    public void ExportPdf(string outputDirectory, PractitionerProfile? profile, bool isTrial, string? designThemeId)
    {
        if (_chart is null || !AppEdition.IsPremium || Years.Count == 0)
        {
            PdfStatus = "鑑定を実行するとライフマップPDFを作成できます。";
            return;
        }
        var result = _pdfExporter.Export(new LifeMapPdfRequest(
            _chart.Input.DisplayName, _chart, Years, outputDirectory, profile, isTrial, designThemeId));
        PdfStatus = string.IsNullOrEmpty(result.OutputPath) ? result.Message : result.Message + "\n" + result.OutputPath;
    }

    private void Refresh()
    {
        Rows.Clear();
        if (_chart is null || !AppEdition.IsPremium)
        {
            CustomerName = "";
            PeriodText = "";
            Years = [];
            FootnoteText = "";
            RefreshCompatibility();
            SelectedYearCells.Clear();
            return;
        }
        CustomerName = _chart.Input.DisplayName;
        var annuals = BuildAnnuals(_chart);
        Years = annuals.Select(a => a.Year).ToList();
        PeriodText = $"{Years[0]}〜{Years[^1]}年（{Years.Count}年間）";
        var scores = ThemeScoreCalculator.Compute(_chart, annuals);
        var anyQuiet = false;
        foreach (var theme in ThemeScoreCalculator.AllThemes)
        {
            var themeScores = scores.Where(s => s.Theme == theme).ToList();
            var quiet = ThemeScoreCalculator.IsAllNormal(themeScores);
            anyQuiet |= quiet;
            Rows.Add(new ThemeLifeMapRow(
                (quiet ? ThemeScoreCalculator.NoMovementRowMark : "") + ThemeScoreCalculator.DisplayName(theme),
                themeScores.Select(ThemeLifeMapCell.From).ToList()));
        }
        FootnoteText = anyQuiet ? ThemeScoreCalculator.NoMovementRowFootnote : "";
        RefreshCompatibility();
        ApplySelectedYear(SelectedYear is { } y && Years.Contains(y) ? y : Years[0]);
    }

    private void RefreshCompatibility()
    {
        if (_compatibility is not { } c || _chart is null || Years.Count == 0)
        {
            CompatibilityRow = null;
            return;
        }
        // The names in the chart input come first, then the result's, as the compatibility report does.
        var nameA = string.IsNullOrWhiteSpace(c.ChartA.Input.DisplayName) ? c.Result.NameA : c.ChartA.Input.DisplayName;
        var nameB = string.IsNullOrWhiteSpace(c.ChartB.Input.DisplayName) ? c.Result.NameB : c.ChartB.Input.DisplayName;
        var annualsA = BuildAnnuals(c.ChartA);
        var overlap = ThemeScoreCalculator.ComputeCompatibilityOverlap(
            c.ChartA, annualsA, nameA, c.ChartB, BuildAnnuals(c.ChartB), nameB);
        CompatibilityRow = new ThemeLifeMapRow(
            $"{nameA}様×{nameB}様（{ThemeScoreCalculator.DisplayName(ThemeKind.Relationship)}）",
            overlap.Select(ThemeLifeMapCell.From).ToList());
    }

    private IReadOnlyList<AnnualRow> BuildAnnuals(ZiweiChart chart)
    {
        var years = SelectedRangeOption.YearsFor(_chart ?? chart, DateTime.Now.Year);
        return _engine.BuildAnnualRange(chart, years[0], years.Count);
    }
}
