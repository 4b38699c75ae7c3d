/*
 * Builds the single-theme life map PDF (テーマ別ライフマップ個別) for one ThemeKind over the requested
 * years: a cover, the theme's page (its palaces, major stars, birth 四化, and one level with its
 * reason per year) and a closing disclaimer, laid out by the parts ThemeLifeMapPdfPages shares
 * with LifeMapPdfExporter. Input that cannot make a report returns an empty OutputPath with the
 * reason in Message.
 */
using QuestPDF.Fluent;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

public sealed class ThemeDetailPdfExporter : IThemeDetailPdfExporter
{
    private readonly IZiweiCalculationEngine _engine;

    public ThemeDetailPdfExporter(IZiweiCalculationEngine engine) => _engine = engine;

    public ThemeDetailPdfResult Export(ThemeDetailPdfRequest request)
    {
        var error = ThemeLifeMapPdfPages.Check(request.CustomerName, request.Years, request.OutputDirectory);
        if (error is not null) return new ThemeDetailPdfResult("", 0, 0, DateTimeOffset.Now, error);
        var ctx = ThemeLifeMapPdfPages.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var chart = request.PersonChart;
        var annuals = ThemeLifeMapPdfPages.BuildAnnuals(_engine, chart, request.Years);
        var scores = ThemeScoreCalculator.Compute(chart, annuals, [request.Theme]);
        var label = ThemeScoreCalculator.DisplayName(request.Theme);
        var period = ThemeLifeMapPdfPages.PeriodText(annuals);

        var document = Document.Create(container =>
        {
            ThemeLifeMapPdfPages.AddCoverPage(container, ctx, request.CustomerName, "テーマ別ライフマップ　" + label, "テーマ個別版", period, label);
            ThemeLifeMapPdfPages.AddThemePage(container, ctx, chart, request.Theme, annuals, scores, period);
            ThemeLifeMapPdfPages.AddClosingPage(container, ctx);
        });
        var (path, size, pages) = ThemeLifeMapPdfPages.Write(document, request.OutputDirectory,
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_テーマ別ライフマップ_{label}_{annuals[0].Year}-{annuals[^1].Year}年.pdf");
        return new ThemeDetailPdfResult(path, size, pages, DateTimeOffset.Now, $"テーマ別ライフマップ（{label}・{period}）を作成しました。");
    }
}
