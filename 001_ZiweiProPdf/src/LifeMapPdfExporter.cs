/*
 * Builds the theme life map PDF (テーマ別ライフマップ, all themes, one person) over the requested
 * years. The engine gives the annual rows, ThemeScoreCalculator turns them into one level per theme
 * and year (普通/上昇/強い/調整), and the pages are: a cover, the year-by-theme map, one page per theme
 * with its palaces, levels and reasons, and a closing disclaimer. ThemeLifeMapPdfPages holds the
 * parts shared with ThemeDetailPdfExporter. Input that cannot make a report returns an empty
 * OutputPath with the reason in Message, which the caller prints.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

/// <summary>
/// Depends only on the injected calculation engine; the scoring and the shared page parts are
/// static.
/// </summary>
public sealed class LifeMapPdfExporter : ILifeMapPdfExporter
{
    private readonly IZiweiCalculationEngine _engine;

    public LifeMapPdfExporter(IZiweiCalculationEngine engine) => _engine = engine;

    /// <summary>
    /// Bad input returns a result with an empty path, zero size and zero pages plus a message
    /// instead of throwing; the combined map differs here from the repeat-customer report, which
    /// throws.
    /// </summary>
    public LifeMapPdfResult Export(LifeMapPdfRequest request)
    {
        var error = ThemeLifeMapPdfPages.Check(request.CustomerName, request.Years, request.OutputDirectory);
        // The error text from Check becomes the message so the caller can show it.
        if (error is not null) return new LifeMapPdfResult("", 0, 0, DateTimeOffset.Now, error);
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        var chart = request.PersonChart;
        // Only the requested years come back, in year order, so gaps in the request remain gaps in
        // the report.
        var annuals = ThemeLifeMapPdfPages.BuildAnnuals(_engine, chart, request.Years);
        // The map page and the theme pages both read levels from this one score list.
        var scores = ThemeScoreCalculator.Compute(chart, annuals);
        var period = ThemeLifeMapPdfPages.PeriodText(annuals);

        var document = Document.Create(container =>
        {
            // The theme line on the cover lists the display names of all themes, joined with ・.
            ThemeLifeMapPdfPages.AddCoverPage(container, ctx, request.CustomerName, "テーマ別ライフマップ", "全テーマ統合版", period,
                string.Join("・", ThemeScoreCalculator.AllThemes.Select(ThemeScoreCalculator.DisplayName)));
            AddMapPage(container, ctx, annuals, scores, period);
            // One page per theme, in AllThemes order. Each page gets only that theme's scores, in
            // the order Compute returned them.
            foreach (var theme in ThemeScoreCalculator.AllThemes)
            {
                ThemeLifeMapPdfPages.AddThemePage(container, ctx, chart, theme, annuals, scores.Where(s => s.Theme == theme).ToList(), period);
            }
            ReportPdfParts.AddClosingPage(container, ctx, ThemeLifeMapPdfPages.ClosingNote);
        });
        // The file name ends with the first and last year of the built rows, not with every
        // requested year.
        var (path, size, pages) = ReportPdfParts.Write(document, request.OutputDirectory,
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_テーマ別ライフマップ_{annuals[0].Year}-{annuals[^1].Year}年.pdf");
        return new LifeMapPdfResult(path, size, pages, DateTimeOffset.Now, $"テーマ別ライフマップ（{period}）を作成しました。");
    }

    /// <summary>
    /// Draws a grid with one row per year and one column per theme, each cell tinted and labelled
    /// by that theme's level for that year.
    /// </summary>
    private static void AddMapPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<AnnualRow> annuals,
        IReadOnlyList<ThemeYearScore> scores, string period)
    {
        var themes = ThemeScoreCalculator.AllThemes;
        // A theme whose every year is ordinary is marked in its header and explained by the footnote.
        var quiet = themes.Where(t => ThemeScoreCalculator.IsAllNormal(scores.Where(s => s.Theme == t).ToList())).ToHashSet();
        ReportPdfParts.AddPage(container, ctx, "年ごとの流れ（全テーマ）", period, (column, p) =>
        {
            column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // A fixed 58-point year column, then one equal relative column per theme, so
                    // adding a theme narrows every column.
                    columns.ConstantColumn(58);
                    foreach (var _ in themes) columns.RelativeColumn();
                });
                table.Header(header =>
                {
                    header.Cell().Background(p.Navy).Padding(4).Text("年").FontColor(Colors.White).SemiBold().FontSize(8.6f);
                    foreach (var t in themes)
                    {
                        // A theme in the quiet set gets the no-movement mark after its name; the
                        // footnote below explains the mark.
                        var label = ThemeScoreCalculator.DisplayName(t) + (quiet.Contains(t) ? " " + ThemeScoreCalculator.NoMovementRowMark : "");
                        header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).SemiBold().FontSize(8.2f);
                    }
                });
                foreach (var annual in annuals)
                {
                    // Year and age share one cell on two lines.
                    table.Cell().BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"{annual.Year}年\n{annual.Age}歳").FontSize(8.4f);
                    foreach (var t in themes)
                    {
                        // First throws if a theme has no score for a year shown, so Compute must
                        // score every theme for every row in annuals.
                        var level = scores.First(s => s.Theme == t && s.Year == annual.Year).Level;
                        // The cell tint and label come from the shared helpers, so the map and the
                        // theme pages colour levels the same way; 調整 is set in Enji, other levels
                        // in Navy.
                        table.Cell().Background(ThemeLifeMapPdfPages.LevelColor(level)).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .AlignCenter().Text(ThemeLifeMapPdfPages.LevelLabel(level)).FontSize(8.8f).SemiBold().FontColor(level == ThemeScoreCalculator.LevelAdjust ? p.Enji : p.Navy);
                    }
                }
            });
            // The footnote appears only when some header actually carries the mark.
            if (quiet.Count > 0)
            {
                column.Item().PaddingTop(6).Text(ThemeScoreCalculator.NoMovementRowFootnote).FontSize(8.6f).FontColor(p.SubInk);
            }
            // The legend is always printed under the grid; the cover box shows the same text.
            column.Item().PaddingTop(10).Text(ThemeLifeMapPdfPages.LegendText).FontSize(8.6f).LineHeight(1.5f).FontColor(p.SubInk);
        });
    }
}

/// <summary>
/// Parts shared by the combined life map and the single-theme detail PDF.
/// </summary>
internal static class ThemeLifeMapPdfPages
{
    /// <summary>
    /// The general disclaimer with a line about 調整 years added; both exporters use it as their
    /// closing page.
    /// </summary>
    internal const string ClosingNote = ThemeScoreCalculator.DisclaimerText + "「調整」の年も、無理をせず整える時期としてお役立てください。";

    /// <summary>
    /// Defines the four levels: none, an overlap in either the decade or the year, overlaps in
    /// both, and 化忌 present.
    /// </summary>
    internal const string LegendText = "普通：目立った四化の重なりなし／上昇：大限か流年のどちらかで四化が重なる／強い：大限と流年の両方で四化が重なる／調整：化忌が入り、整えたい時期";

    /// <summary>
    /// Returns the first problem found (name, then years, then folder) as a user-facing message, or
    /// null when the request can be rendered.
    /// </summary>
    internal static string? Check(string customerName, IReadOnlyList<int> years, string outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(customerName)) return "対象者の名前がありません。";
        if (years.Count == 0) return "対象年が指定されていません。";
        if (string.IsNullOrWhiteSpace(outputDirectory)) return "出力先フォルダが指定されていません。";
        return null;
    }

    /// <summary>One range from the earliest to the latest requested year, keeping only requested years, in year order.</summary>
    internal static IReadOnlyList<AnnualRow> BuildAnnuals(IZiweiCalculationEngine engine, ZiweiChart chart, IReadOnlyList<int> years)
    {
        // One engine call covers the whole span. With requested years 10, 12 and 14, first is 10
        // and the count is 14 − 10 + 1 = 5, so five rows are built and two are dropped by the
        // filter.
        int first = years.Min();
        // The filter runs over engine rows, so a year requested twice still yields one row.
        return engine.BuildAnnualRange(chart, first, years.Max() - first + 1)
            .Where(a => years.Contains(a.Year)).OrderBy(a => a.Year).ToList();
    }

    /// <summary>
    /// The year count is the number of rows, not the span. Requested years 10 and 14 give
    /// "10〜14年（2年間）".
    /// </summary>
    internal static string PeriodText(IReadOnlyList<AnnualRow> annuals)
        => $"{annuals[0].Year}〜{annuals[^1].Year}年（{annuals.Count}年間）";

    /// <summary>Names and tints follow the screen's level colours (0 普通, 1 上昇, 2 強い, 3 調整).</summary>
    internal static string LevelLabel(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "上昇",
        ThemeScoreCalculator.LevelStrong => "強い",
        ThemeScoreCalculator.LevelAdjust => "調整",
        _ => "普通",
    };

    /// <summary>
    /// Unknown levels fall back to white, matching the 普通 fallback in LevelLabel.
    /// </summary>
    internal static string LevelColor(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "#EEF2FF",
        ThemeScoreCalculator.LevelStrong => "#C7D2FE",
        ThemeScoreCalculator.LevelAdjust => "#FFF3E0",
        _ => "#FFFFFF",
    };

    /// <summary>
    /// Health, relationship and moving each have their own disclaimer; every other theme uses the
    /// general text.
    /// </summary>
    private static string ThemeDisclaimer(ThemeKind theme) => theme switch
    {
        ThemeKind.Health => ThemeScoreCalculator.HealthDisclaimerText,
        ThemeKind.Relationship => ThemeScoreCalculator.RelationshipDisclaimerText,
        ThemeKind.Moving => ThemeScoreCalculator.MovingDisclaimerText,
        _ => ThemeScoreCalculator.DisclaimerText,
    };

    /// <summary>
    /// Shared cover: the caller supplies the title, subtitle and theme line, so the combined map
    /// and the single-theme report differ only in those strings.
    /// </summary>
    internal static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, string customerName, string title,
        string subtitle, string period, string themesText)
    {
        ReportPdfParts.AddPage(container, ctx, title, subtitle, (column, p) =>
        {
            column.Item().PaddingTop(24).AlignCenter().Text(customerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
            column.Item().PaddingTop(20).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(120);
                    columns.RelativeColumn();
                });
                PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間", period);
                PdfReportComponents.AddKeyValueRow(table, ctx, "テーマ", themesText);
                PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
            });
            column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
            {
                box.Item().Text("この資料の見方").FontSize(11f).SemiBold().FontColor(p.Navy);
                box.Item().PaddingTop(6).Text("各テーマに関わる宮へ、大限・流年の四化がどう重なるかを年ごとに整理しています。").FontSize(9.6f).LineHeight(1.5f);
                box.Item().PaddingTop(4).Text(LegendText).FontSize(9.2f).LineHeight(1.5f);
                box.Item().PaddingTop(4).Text(ThemeScoreCalculator.DisclaimerText).FontSize(9.2f).FontColor(p.SubInk);
            });
        });
    }

    /// <summary>
    /// Shows one theme: its palaces, major stars and birth 四化, a notice when nothing moves, then a
    /// table with one row per score.
    /// </summary>
    internal static void AddThemePage(IDocumentContainer container, PdfReportContext ctx, ZiweiChart chart, ThemeKind theme,
        IReadOnlyList<AnnualRow> annuals, IReadOnlyList<ThemeYearScore> scores, string period)
    {
        var label = ThemeScoreCalculator.DisplayName(theme);
        // The profile comes from the natal chart alone and is the same for every year in the
        // table.
        var profile = ThemeScoreCalculator.BuildProfile(chart, theme);
        ReportPdfParts.AddPage(container, ctx, label, period, (column, p) =>
        {
            column.Item().PaddingTop(10).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(90);
                    columns.RelativeColumn();
                });
                PdfReportComponents.AddKeyValueRow(table, ctx, "関わる宮", profile.PalaceLabel);
                PdfReportComponents.AddKeyValueRow(table, ctx, "主星", profile.MajorStarsText);
                PdfReportComponents.AddKeyValueRow(table, ctx, "生年四化", profile.BirthSihuaText);
            });
            // The notice appears when every score for this theme is 普通, the same test the map page
            // uses for its header mark.
            if (ThemeScoreCalculator.IsAllNormal(scores))
            {
                column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .Text(ThemeScoreCalculator.NoMovementNoticeText(label)).FontSize(9.8f);
            }
            column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(80);
                    columns.ConstantColumn(44);
                    columns.RelativeColumn();
                });
                table.Header(header =>
                {
                    foreach (var h in new[] { "年", "流れ", "理由" })
                    {
                        header.Cell().Background(p.Navy).Padding(4).Text(h).FontColor(Colors.White).SemiBold().FontSize(8.8f);
                    }
                });
                // Rows follow the order of the scores passed in; nothing here sorts them.
                foreach (var s in scores)
                {
                    // A score for a year that has no annual row is shown without an age instead of
                    // failing.
                    var age = annuals.FirstOrDefault(a => a.Year == s.Year)?.Age;
                    table.Cell().BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(age is null ? $"{s.Year}年" : $"{s.Year}年（{age}歳）").FontSize(8.6f);
                    table.Cell().Background(LevelColor(s.Level)).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                        .AlignCenter().Text(LevelLabel(s.Level)).SemiBold().FontSize(8.8f).FontColor(s.Level == ThemeScoreCalculator.LevelAdjust ? p.Enji : p.Navy);
                    table.Cell().BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(s.ReasonText).FontSize(8.4f);
                }
            });
            // The footnote uses the theme-specific disclaimer where one exists.
            column.Item().PaddingTop(8).Text("※ " + ThemeDisclaimer(theme)).FontSize(8.6f).FontColor(p.SubInk);
        });
    }
}
