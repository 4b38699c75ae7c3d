/*
 * The diff, rule-set comparison and life-map PDF jobs as App runs them.
 */
using FortuneKit.Domain;
using FortuneKit.Pdf;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Pdf;
using ZiweiPro.Rulesets;
using ZiweiPro.Text;

namespace ZiweiPro.Tests.Exports;

// Each test feeds the exporter what the App routine builds (App.cs ExportDiffReportPdf,
// ExportRuleSetComparisonPdf, ExportLifeMapPdf).
public class PdfExportTests
{
    private static readonly ZiweiCalculationEngine Engine = new();
    private static readonly DefaultRuleSetCatalog Catalog = new();
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Now);

    private static ZiweiChart SampleChart() => Engine.Calculate(
        new BirthProfile("サンプル 太郎", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), Gender.Male),
        Catalog.GetRequired("ZIWEI_STANDARD").Profile);

    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    private static DiffReportPdfRequest DiffRequest(ZiweiChart chart, DateOnly? from, string dir)
    {
        var previous = from is { } f ? ZiweiChangeTimelineBuilder.Build(Engine, chart, f, Today) : [];
        var current = ZiweiChangeTimelineBuilder.Build(Engine, chart, Today, Today.AddMonths(6));
        var cockpit = ZiweiCockpitSnapshotBuilder.Build(Engine, chart, Today);
        string label = $"大限 {cockpit.CurrentDecade?.PalaceName ?? "－"}・流年 {cockpit.CurrentAnnual.PalaceName}・流月 第{cockpit.CurrentMonthly.Month}月";
        return new DiffReportPdfRequest(chart.Input.DisplayName, from ?? Today, Today, from is not null, previous, current,
            label, dir, null, false, null);
    }

    // --export-diff-pdf with --from adds the page of earlier changes; without it the cover says so.
    [Theory]
    [InlineData(true, 4)]
    [InlineData(false, 3)]
    public void ExportDiff_WithAndWithoutFrom(bool withFrom, int pages)
    {
        var request = DiffRequest(SampleChart(), withFrom ? Today.AddMonths(-3) : null, TempDir());
        var result = new DiffReportPdfExporter().Export(request);
        Assert.Equal(pages, result.PageCount);
        Assert.Equal(pages, PdfPageCounter.Count(result.OutputPath));
        Assert.NotEmpty(request.CurrentChanges);
        Assert.Equal(withFrom, request.PreviousChanges.Count > 0);
        Assert.Contains(withFrom ? $"前回から {request.PreviousChanges.Count} 件" : "前回の記録なし", result.Message);
    }

    // --export-ruleset-pdf: one entry per rule set, as the App routine joins rows and catalog.
    [Fact]
    public void ExportRuleSetComparison_OneEntryPerRuleSet()
    {
        var useCase = new ExecuteReadingUseCase(Engine, Catalog, new ProfessionalReadingTextGenerator());
        var rows = useCase.CompareAllRuleSets(new ReadingRequest("サンプル 太郎", new DateOnly(1985, 6, 15), new TimeOnly(10, 30),
            Gender.Male, "ZIWEI_STANDARD", "総合", null));
        var descriptors = Catalog.GetAll().ToDictionary(d => d.RuleSetId);
        var entries = rows.Select(r => new RuleSetComparisonPdfEntry(r.RuleSetId, r.DisplayName, descriptors[r.RuleSetId].Category,
            descriptors[r.RuleSetId].Description, r.MingPalaceLabel, r.FiveElementClass, r.MajorStarPlacement, r.BirthSihuaSummary,
            r.DifferenceMemo)).ToList();

        var result = new RuleSetComparisonPdfExporter().Export(new RuleSetComparisonPdfRequest("サンプル 太郎", entries, TempDir(), null, false, null));

        Assert.True(entries.Count > 1);
        Assert.True(result.PageCount >= 3);
        Assert.Contains($"{entries.Count}流派", result.Message);
    }

    // --export-lifemap-pdf over 10 and 20 years from this year; an empty year list is refused with a message.
    [Theory]
    [InlineData(10)]
    [InlineData(20)]
    [InlineData(0)]
    public void ExportLifeMap_ForRequestedYears(int years)
    {
        var yearRange = Enumerable.Range(DateTime.Now.Year, years).ToList();
        var result = new LifeMapPdfExporter(Engine).Export(new LifeMapPdfRequest("サンプル 太郎", SampleChart(), yearRange, TempDir(), null, true, null));
        if (years == 0)
        {
            Assert.Equal("", result.OutputPath);
            Assert.NotEmpty(result.Message);
            return;
        }
        // cover, map, six theme pages, closing; twenty rows may push tables onto extra pages
        Assert.InRange(PdfPageCounter.Count(result.OutputPath), 9, 9 + (years > 10 ? 7 : 0));
        Assert.Contains($"{DateTime.Now.Year}〜{DateTime.Now.Year + years - 1}年（{years}年間）", result.Message);
    }
}
