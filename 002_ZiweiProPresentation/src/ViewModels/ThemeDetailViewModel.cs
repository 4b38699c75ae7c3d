/*
 * Backs one theme screen (金運, 健康・体調, 恋愛・結婚, 仕事・転職 or 住まい・移動): the theme's level
 * per year over the chosen span as bars, highlight cards for the years that move and the years to
 * adjust, the theme's palaces from the birth chart, and the theme's disclaimer. A selected year
 * shows that year's bar and reason. The same span is written as a PDF through
 * IThemeDetailPdfExporter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FortuneKit.Application.Operations;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>テーマ別ライフマップ（個別テーマ）画面。</summary>
public sealed partial class ThemeDetailViewModel : ObservableObject
{
    private readonly IZiweiCalculationEngine _engine;
    private readonly IThemeDetailPdfExporter _pdfExporter;
    private ZiweiChart? _chart;

    public ThemeDetailViewModel(ThemeKind theme, IZiweiCalculationEngine engine, IThemeDetailPdfExporter pdfExporter)
    {
        Theme = theme;
        _engine = engine;
        _pdfExporter = pdfExporter;
        Title = ThemeScoreCalculator.DisplayName(theme);
        DisclaimerText = theme switch
        {
            ThemeKind.Health => ThemeScoreCalculator.HealthDisclaimerText,
            ThemeKind.Relationship => ThemeScoreCalculator.RelationshipDisclaimerText,
            ThemeKind.Moving => ThemeScoreCalculator.MovingDisclaimerText,
            _ => ThemeScoreCalculator.DisclaimerText,
        };
        SelectedRangeOption = RangeOptions[0];
    }

    private ThemeKind Theme { get; }
    public string Title { get; }
    public string DisclaimerText { get; }

    public IReadOnlyList<ThemeLifeMapRangeOption> RangeOptions => ThemeLifeMapRangeOption.All;

    [ObservableProperty]
    public partial ThemeLifeMapRangeOption SelectedRangeOption { get; set; }

    [ObservableProperty]
    public partial string CustomerName { get; set; } = "";

    [ObservableProperty]
    public partial string PeriodText { get; set; } = "";

    /// <summary>The theme's palaces, their major stars and birth 四化 in this chart.</summary>
    [ObservableProperty]
    public partial string ProfileText { get; set; } = "";

    /// <summary>Set when every year of the span is ordinary, else empty.</summary>
    [ObservableProperty]
    public partial string NoMovementNotice { get; set; } = "";

    [ObservableProperty]
    public partial ThemeDetailBarPoint? SelectedBar { get; set; }

    [ObservableProperty]
    public partial string PdfStatus { get; set; } = "";

    public ObservableCollection<ThemeDetailBarPoint> Bars { get; } = new();
    public ObservableCollection<ThemeHighlightCard> Highlights { get; } = new();

    public void SetChart(ZiweiChart? chart)
    {
        _chart = chart;
        Refresh();
    }

    /// <summary>
    /// Selects that year's bar. A year outside the span first widens the span to the shortest
    /// option that holds it (a life map cell may come from the lifetime span); a year outside the
    /// life leaves no bar selected.
    /// </summary>
    public void ApplySelectedYear(int year)
    {
        if (_chart is not null && Bars.All(b => b.Year != year)
            && RangeOptions.FirstOrDefault(o => o.YearsFor(_chart, DateTime.Now.Year).Contains(year)) is { } wider)
        {
            SelectedRangeOption = wider;
        }
        SelectedBar = Bars.FirstOrDefault(b => b.Year == year);
    }

    partial void OnSelectedRangeOptionChanged(ThemeLifeMapRangeOption value) => Refresh();

    /// <summary>Writes this theme over the current span.</summary>
    public void ExportPdf(string outputDirectory, PractitionerProfile? profile, bool isTrial, string? designThemeId)
    {
        if (_chart is null || !AppEdition.IsPremium || Bars.Count == 0)
        {
            PdfStatus = "鑑定を実行するとテーマ別PDFを作成できます。";
            return;
        }
        var result = _pdfExporter.Export(new ThemeDetailPdfRequest(
            _chart.Input.DisplayName, _chart, Theme, Bars.Select(b => b.Year).ToList(), outputDirectory, profile, isTrial, designThemeId));
        PdfStatus = string.IsNullOrEmpty(result.OutputPath) ? result.Message : result.Message + "\n" + result.OutputPath;
    }

    private void Refresh()
    {
        var selectedYear = SelectedBar?.Year;
        Bars.Clear();
        Highlights.Clear();
        SelectedBar = null;
        if (_chart is null || !AppEdition.IsPremium)
        {
            CustomerName = "";
            PeriodText = "";
            ProfileText = "";
            NoMovementNotice = "";
            return;
        }
        CustomerName = _chart.Input.DisplayName;
        var years = SelectedRangeOption.YearsFor(_chart, DateTime.Now.Year);
        var annuals = _engine.BuildAnnualRange(_chart, years[0], years.Count);
        var ages = annuals.ToDictionary(a => a.Year, a => a.Age);
        var scores = ThemeScoreCalculator.Compute(_chart, annuals, [Theme]);
        PeriodText = $"{years[0]}〜{years[^1]}年（{years.Count}年間）";
        foreach (var s in scores)
        {
            Bars.Add(new ThemeDetailBarPoint(s.Year, ages[s.Year], s.Level, SymbolOf(s.Level), BarHeightOf(s.Level), s.ReasonText));
        }

        var profile = ThemeScoreCalculator.BuildProfile(_chart, Theme);
        ProfileText = profile.SummaryText;
        Highlights.Add(Card("動きやすい年", scores.Where(s => s.Level is ThemeScoreCalculator.LevelRising or ThemeScoreCalculator.LevelStrong)
            .OrderByDescending(s => s.Level).ThenBy(s => s.Year).ToList()));
        Highlights.Add(Card("整えたい年", scores.Where(s => s.Level == ThemeScoreCalculator.LevelAdjust).ToList()));
        Highlights.Add(new ThemeHighlightCard("関わる宮", profile.PalaceLabel, $"主星：{profile.MajorStarsText}／{profile.BirthSihuaText}"));
        NoMovementNotice = ThemeScoreCalculator.IsAllNormal(scores) ? ThemeScoreCalculator.NoMovementNoticeText(Title) : "";
        ApplySelectedYear(selectedYear is { } y && Bars.Any(b => b.Year == y) ? y : years[0]);
    }

    /// <summary>The years in order of weight, with the first one's reason as detail.</summary>
    private static ThemeHighlightCard Card(string title, IReadOnlyList<ThemeYearScore> hits) => hits.Count == 0
        ? new ThemeHighlightCard(title, "該当なし", "この期間には見られません。")
        : new ThemeHighlightCard(title, string.Join("・", hits.Select(h => $"{h.Year}年")), hits[0].ReasonText);

    /// <summary>◎ strong, ○ rising, △ adjust, － ordinary.</summary>
    private static string SymbolOf(int level) => level switch
    {
        ThemeScoreCalculator.LevelStrong => "◎",
        ThemeScoreCalculator.LevelRising => "○",
        ThemeScoreCalculator.LevelAdjust => "△",
        _ => "－",
    };

    /// <summary>Bar height in pixels: strong tallest, then rising, adjust, ordinary.</summary>
    private static double BarHeightOf(int level) => level switch
    {
        ThemeScoreCalculator.LevelStrong => 90,
        ThemeScoreCalculator.LevelRising => 60,
        ThemeScoreCalculator.LevelAdjust => 40,
        _ => 20,
    };
}
