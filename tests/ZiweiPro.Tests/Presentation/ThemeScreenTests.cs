/*
 * The theme life map and the five theme screens as the shell creates and feeds them.
 */
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Pdf;
using ZiweiPro.Presentation.ViewModels;
using ZiweiPro.Tests.Application;
using ZiweiPro.Tests.Pdf;

namespace ZiweiPro.Tests.Presentation;

public class ThemeScreenTests
{
    /// <summary>
    /// Shared with ScreenViewModelTests, which builds its cockpit on the same engine.
    /// </summary>
    internal static readonly ZiweiCalculationEngine Engine = new();
    /// <summary>
    /// Computes only the chart for the shared request, without building the reading text.
    /// </summary>
    internal static ZiweiChart Chart(string name = "山田花子") =>
        ReadingUseCaseTests.UseCase().ComputeChart(ReadingUseCaseTests.Request with { DisplayName = name });

    private static readonly int ThisYear = DateTime.Now.Year;

    /// <summary>
    /// Ten or twenty years from this year; otherwise from 1985 to the last year of the latest
    /// decade, its start year plus its span of ages, e.g. a latest end of 2084 gives 2084 - 1984 =
    /// 100 years, 1985 to 2084.
    /// </summary>
    private static int[] ExpectedYears(ThemeLifeMapRangeMode mode, ZiweiChart chart) => mode switch
    {
        ThemeLifeMapRangeMode.TenYears => [.. Enumerable.Range(ThisYear, 10)],
        ThemeLifeMapRangeMode.TwentyYears => [.. Enumerable.Range(ThisYear, 20)],
        _ => [.. Enumerable.Range(1985, chart.Decades.Max(d => d.StartYear + d.EndAge - d.StartAge) - 1984)],
    };

    /// <summary>
    /// Scores come from an annual range starting at the first year and as long as the list; a null
    /// theme asks for all themes.
    /// </summary>
    private static IReadOnlyList<ThemeYearScore> Scores(ZiweiChart chart, int[] years, ThemeKind? theme = null) =>
        ThemeScoreCalculator.Compute(chart, Engine.BuildAnnualRange(chart, years[0], years.Length), theme is { } t ? [t] : null);

    [Fact]
    public void Life_map_fills_every_theme_per_year_for_each_range_overlays_the_partner_and_writes_its_pdf()
    {
        var chart = Chart();
        var opened = new List<(ThemeKind, int)>();
        // The callback records every (theme, year) the screen asks to open.
        var vm = new ThemeLifeMapViewModel(Engine, new LifeMapPdfExporter(Engine), (t, y) => opened.Add((t, y)));
        vm.SetChart(chart);

        foreach (var option in vm.RangeOptions)
        {
            vm.SelectedRangeOption = option;
            var years = ExpectedYears(option.Mode, chart);
            Assert.Equal(years, vm.Years);
            Assert.Equal(ThemeScoreCalculator.AllThemes, vm.Rows.Select(r => r.Cells[0].Theme));
            // Cells read row by row must match the calculator's order of theme, then year, in both
            // year and level.
            Assert.Equal(Scores(chart, years).Select(s => (s.Theme, s.Year, s.Level)),
                vm.Rows.SelectMany(r => r.Cells).Select(c => (c.Theme, c.Year, c.Level)));
            // A row's label starts with ※ exactly when every level in it is zero.
            Assert.All(vm.Rows, r => Assert.Equal(r.Cells.All(c => c.Level == 0), r.Label.StartsWith('※')));
        }

        vm.SelectedRangeOption = vm.RangeOptions[0];
        // Row 1, cell 5 is the second theme in ThisYear + 5; the callback shows that theme is
        // Wealth, and the year's cells list every theme.
        vm.OpenCellCommand.Execute(vm.Rows[1].Cells[5]);
        Assert.Equal(ThemeScoreCalculator.AllThemes.Select(t => (t, ThisYear + 5)), vm.SelectedYearCells.Select(c => (c.Theme, c.Year)));
        Assert.Equal([(ThemeKind.Wealth, ThisYear + 5)], opened);

        var partner = Chart("佐藤一郎");
        var result = Engine.Analyze(chart, partner);
        vm.SetCompatibility(result, chart, partner);
        // The partner row covers the same years as the map.
        Assert.Equal(vm.Years, vm.CompatibilityRow!.Cells.Select(c => c.Year));
        Assert.Contains("山田花子様×佐藤一郎様", vm.CompatibilityRow.Label);
        vm.SetCompatibility(null, null, null);
        Assert.Null(vm.CompatibilityRow);

        vm.ExportPdf(PdfExporterTests.TempDir(), null, false, null);
        var pdf = vm.PdfStatus.Split('\n')[^1];
        Assert.True(File.Exists(pdf));
        // The PDF file name carries the ten-year span of the first range option, which was
        // re-selected above.
        Assert.Contains($"{ThisYear}-{ThisYear + 9}年", pdf);
    }

    [Theory]
    [InlineData(ThemeKind.Wealth)]
    [InlineData(ThemeKind.Health)]
    [InlineData(ThemeKind.Relationship)]
    [InlineData(ThemeKind.Career)]
    [InlineData(ThemeKind.Moving)]
    public void Theme_screen_fills_its_levels_for_each_range_focuses_a_year_and_writes_its_pdf(ThemeKind theme)
    {
        var chart = Chart();
        var vm = new ThemeDetailViewModel(theme, Engine, new ThemeDetailPdfExporter(Engine));
        vm.SetChart(chart);

        foreach (var option in vm.RangeOptions)
        {
            vm.SelectedRangeOption = option;
            var years = ExpectedYears(option.Mode, chart);
            Assert.Equal(Scores(chart, years, theme).Select(s => (s.Year, s.Level, s.ReasonText)),
                vm.Bars.Select(b => (b.Year, b.Level, b.ReasonText)));
            // The no-movement notice is shown exactly when every bar's level is zero.
            Assert.Equal(vm.Bars.All(b => b.Level == 0), vm.NoMovementNotice != "");
        }

        vm.SelectedRangeOption = vm.RangeOptions[0];
        vm.ApplySelectedYear(ThisYear + 4);
        Assert.Equal(ThisYear + 4, vm.SelectedBar!.Year);
        // A year beyond the ten shown widens the span to the shortest one holding it.
        vm.ApplySelectedYear(ThisYear + 15);
        Assert.Equal(ThemeLifeMapRangeMode.TwentyYears, vm.SelectedRangeOption.Mode);
        Assert.Equal(ThisYear + 15, vm.SelectedBar!.Year);

        vm.ExportPdf(PdfExporterTests.TempDir(), null, false, null);
        var pdf = vm.PdfStatus.Split('\n')[^1];
        Assert.True(File.Exists(pdf));
        // The file name carries the theme's display name and the twenty-year span the selection
        // widened to; the PDF has three pages.
        Assert.Contains($"_{ThemeScoreCalculator.DisplayName(theme)}_{ThisYear}-{ThisYear + 19}年", pdf);
        Assert.Equal(3, PdfExporterTests.PageTexts(pdf).Length);
    }

    [Fact]
    public void Without_a_chart_the_screens_are_empty_and_write_no_pdf()
    {
        var map = new ThemeLifeMapViewModel(Engine, new LifeMapPdfExporter(Engine), (_, _) => { });
        map.SetChart(Chart());
        // Setting null after a chart must clear the rows that chart filled.
        map.SetChart(null);
        var detail = new ThemeDetailViewModel(ThemeKind.Career, Engine, new ThemeDetailPdfExporter(Engine));
        detail.SetChart(null);

        Assert.Empty(map.Rows);
        Assert.Empty(detail.Bars);
        map.ExportPdf(PdfExporterTests.TempDir(), null, false, null);
        detail.ExportPdf(PdfExporterTests.TempDir(), null, false, null);
        // Without a chart each screen writes no PDF and its status tells the user to run a reading
        // first.
        Assert.Equal("鑑定を実行するとライフマップPDFを作成できます。", map.PdfStatus);
        Assert.Equal("鑑定を実行するとテーマ別PDFを作成できます。", detail.PdfStatus);
    }
}
