/*
 * Builds the rule-set comparison PDF (流派比較レポート): one subject's chart read under every rule set
 * of the catalog. The cover lists all rule sets side by side (命宮, 五行局 and the difference from the
 * baseline, which is the first entry); the detail pages give each rule set's category, description
 * and full placement; a closing page carries the disclaimer. The page count is read back from the
 * written file.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Pdf;

public sealed class RuleSetComparisonPdfExporter : IRuleSetComparisonPdfExporter
{
    /// <summary>
    /// This text becomes the body of the closing page, above the practitioner's disclaimer that
    /// ReportPdfParts adds.
    /// </summary>
    private const string ClosingNote =
        "流派の違いは優劣ではなく、命盤の読み方の違いです。鑑定では、ふだん用いている流派を軸に、他の流派で配置が変わる点を補足としてご覧ください。";

    public RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request)
    {
        // Only the name and the output directory are checked, and this happens before any font
        // registration or file work. Entries are used as given.
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);

        // The page order is fixed: the overview, then the flowing detail pages, then the closing
        // page.
        var document = Document.Create(container =>
        {
            AddOverviewPage(container, ctx, request);
            AddDetailPages(container, ctx, request.Entries);
            ReportPdfParts.AddClosingPage(container, ctx, ClosingNote);
        });

        // Unlike the preparation sheet, this result keeps the file size and also stamps its own
        // creation time.
        var (filePath, size, pageCount) = ReportPdfParts.Write(document, request.OutputDirectory,
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_流派比較レポート.pdf");
        return new RuleSetComparisonPdfResult(filePath, size, pageCount, DateTimeOffset.Now,
            $"流派比較レポート（{request.Entries.Count}流派）を作成しました。");
    }

    private static void AddOverviewPage(IDocumentContainer container, PdfReportContext ctx, RuleSetComparisonPdfRequest request)
    {
        ReportPdfParts.AddPage(container, ctx, "流派比較レポート", $"{request.CustomerName} 様の命盤を流派ごとに比べる", (column, p) =>
        {
            column.Item().PaddingTop(10).Text($"作成日　{DateTime.Now:yyyy年M月d日}　／　比較した流派　{request.Entries.Count}").FontSize(9.6f).FontColor(p.SubInk);
            column.Item().PaddingTop(12).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Only 命宮 and 五行局 get fixed 64 pt columns. The name and difference columns
                    // share the rest in a 1.4 : 2 ratio.
                    columns.RelativeColumn(1.4f);
                    columns.ConstantColumn(64);
                    columns.ConstantColumn(64);
                    columns.RelativeColumn(2);
                });
                table.Header(header =>
                {
                    foreach (var label in new[] { "流派", "命宮", "五行局", "比較基準との差分" })
                    {
                        header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).SemiBold().FontSize(8.8f);
                    }
                });
                for (var i = 0; i < request.Entries.Count; i++)
                {
                    var e = request.Entries[i];
                    // Rows alternate from white, so index 0 (the baseline) is white, index 1 is
                    // washi, index 2 is white, and so on.
                    var fill = i % 2 == 1 ? p.Washi : "#FFFFFF";
                    // The first entry is the baseline the other memos are measured against.
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(i == 0 ? e.DisplayName + "（比較基準）" : e.DisplayName).SemiBold().FontSize(8.8f).FontColor(p.Navy);
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.MingPalaceLabel).FontSize(8.8f);
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.FiveElementClass).FontSize(8.8f);
                    // The difference memo uses a slightly smaller font than the other cells
                    // because it is usually the longest text in the row.
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.DifferenceMemo).FontSize(8.2f);
                }
            });
            // The explanatory box follows the table on the same page, before the detail pages
            // begin.
            column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                .Text("紫微斗数には、星の配置や四化の扱いが異なる複数の流派があります。同じ生年月日・時刻でも、流派によって命宮・五行局・主星の配置が変わることがあります。次のページから、流派ごとの考え方と配置の詳細を掲載しています。")
                .FontSize(9.8f).LineHeight(1.6f);
        });
    }

    private static void AddDetailPages(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<RuleSetComparisonPdfEntry> entries)
    {
        // All entries go into one page call. QuestPDF flows the blocks onto as many pages as
        // needed, so the heading appears only once, at the top.
        ReportPdfParts.AddPage(container, ctx, "流派ごとの詳細", "分類・考え方と、命盤の配置", (column, p) =>
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // Each rule set is kept on one page where it fits, so its table is not split.
                column.Item().PaddingTop(14).ShowEntire().Column(block =>
                {
                    // Index 0 is marked as the baseline again, matching the overview table.
                    block.Item().Text(i == 0 ? $"{e.DisplayName}（比較基準）" : e.DisplayName).FontSize(12).Bold().FontColor(p.Navy);
                    // Category and description lines are optional and are skipped when blank. The
                    // placement table that follows is always drawn.
                    if (!string.IsNullOrWhiteSpace(e.Category))
                    {
                        block.Item().PaddingTop(2).Text("分類：" + e.Category).FontSize(9).FontColor(p.SubInk);
                    }
                    if (!string.IsNullOrWhiteSpace(e.Description))
                    {
                        block.Item().PaddingTop(4).Text(e.Description).FontSize(9.6f).LineHeight(1.6f);
                    }
                    block.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(90);
                            columns.RelativeColumn();
                        });
                        // All five rows are written for every entry, whether or not a value is
                        // empty, so each rule set's table has the same shape for side-by-side
                        // reading.
                        PdfReportComponents.AddKeyValueRow(table, ctx, "命宮", e.MingPalaceLabel);
                        PdfReportComponents.AddKeyValueRow(table, ctx, "五行局", e.FiveElementClass);
                        PdfReportComponents.AddKeyValueRow(table, ctx, "主星配置", e.MajorStarPlacement);
                        PdfReportComponents.AddKeyValueRow(table, ctx, "生年四化", e.BirthSihuaSummary);
                        PdfReportComponents.AddKeyValueRow(table, ctx, "差分", e.DifferenceMemo);
                    });
                });
            }
        });
    }
}
