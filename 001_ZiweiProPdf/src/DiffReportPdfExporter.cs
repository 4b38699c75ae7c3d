/*
 * Builds the repeat-customer diff report (リピーター差分レポート): what changed in the customer's
 * fortune periods since the previous visit, and what changes in the coming six months. Export
 * checks the request, prepares fonts and the shared PdfReportContext, and lays out a cover with the
 * dates and the current decade/year/month palaces, the earlier changes (only when a previous visit
 * is known), the coming changes and a closing disclaimer. Both lists arrive ready-made from
 * ZiweiChangeTimelineBuilder; the page count is read back from the written file.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

/// <summary>
/// Holds no fields, so every value a report needs comes from the request passed to Export.
/// </summary>
public sealed class DiffReportPdfExporter : IDiffReportPdfExporter
{
    /// <summary>
    /// Explains in Japanese that a decade period lasts ten years, a year period one year and a
    /// month period one month, and that a switch marks a likely turn rather than a certain event;
    /// it is passed to the closing page as its only text.
    /// </summary>
    private const string ClosingNote =
        "大限は10年、流年は1年、流月はひと月ごとの運気の区切りです。切り替わりの時期は流れが変わりやすい目安であり、出来事を断定するものではありません。";

    /// <summary>
    /// Throws ArgumentException only for a blank customer name or output directory; the dates,
    /// lists and period label are used as given. Pages come out in this order: cover, the
    /// earlier-changes page when there was a previous visit, the coming-changes page, and the
    /// closing page.
    /// </summary>
    public DiffReportPdfResult Export(DiffReportPdfRequest request)
    {
        // The name is checked because it also starts the file name passed to Write.
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // One context is built here and shared by every page, so all pages use the same profile,
        // trial flag and design theme.
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);

        // The coming window is the six months the caller scanned from the current date.
        var upcomingEnd = request.CurrentDate.AddMonths(6);
        // Pages are added in the order of these calls, so reordering them reorders the PDF.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            // Without a previous visit the whole page is left out rather than shown empty, so the
            // document has one page fewer; the cover and the result message make the same
            // HasPrevious choice.
            if (request.HasPrevious)
            {
                AddChangesPage(container, ctx, "前回から今日までの変化",
                    $"{request.PreviousDate:yyyy年M月d日} 〜 {request.CurrentDate:yyyy年M月d日}", request.PreviousChanges,
                    "この期間に大限・流年・流月の切り替わりはありませんでした。");
            }
            // This page is always present; with no coming changes it carries only the empty-period
            // sentence.
            AddChangesPage(container, ctx, "これから半年の変化",
                $"{request.CurrentDate:yyyy年M月d日} 〜 {upcomingEnd:yyyy年M月d日}", request.CurrentChanges,
                "この半年に大限・流年・流月の切り替わりはありません。");
            ReportPdfParts.AddClosingPage(container, ctx, ClosingNote);
        });

        // The file name is the customer name, the local time to the second, and the report name,
        // for example Name_yyyyMMdd_HHmmss_リピーター差分レポート.pdf.
        var (filePath, size, pageCount) = ReportPdfParts.Write(document, request.OutputDirectory,
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_リピーター差分レポート.pdf");
        // With no previous visit the message says there is no record instead of giving a count, so
        // PreviousChanges is not counted.
        var previousText = request.HasPrevious ? $"前回から {request.PreviousChanges.Count} 件" : "前回の記録なし";
        return new DiffReportPdfResult(filePath, size, pageCount, DateTimeOffset.Now,
            $"リピーター差分レポートを作成しました（{previousText}・これから半年 {request.CurrentChanges.Count} 件の変化）。");
    }

    /// <summary>
    /// The cover has the name, a two-column key/value table and a short note on how to read the
    /// report; the values in the table repeat the counts shown in the result message.
    /// </summary>
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        ReportPdfParts.AddPage(container, ctx, "リピーター差分レポート", "前回からの変化と、これから半年の流れ", (column, p) =>
        {
            // A full-width space and the honorific 様 follow the customer name.
            column.Item().PaddingTop(24).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
            column.Item().PaddingTop(20).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // A fixed 120-point label column; the value column takes the rest of the
                    // width.
                    columns.ConstantColumn(120);
                    columns.RelativeColumn();
                });
                // PreviousDate is only read when HasPrevious is true, so its value does not matter
                // when there was no previous visit.
                PdfReportComponents.AddKeyValueRow(table, ctx, "前回の鑑定日",
                    request.HasPrevious ? request.PreviousDate.ToString("yyyy年M月d日") : "記録なし");
                PdfReportComponents.AddKeyValueRow(table, ctx, "今回の鑑定日", request.CurrentDate.ToString("yyyy年M月d日"));
                // PeriodLabel is printed as the caller built it; it is not derived from the dates
                // here.
                PdfReportComponents.AddKeyValueRow(table, ctx, "現在の運気", request.PeriodLabel);
                PdfReportComponents.AddKeyValueRow(table, ctx, "前回からの変化",
                    request.HasPrevious ? $"{request.PreviousChanges.Count}件" : "－");
                PdfReportComponents.AddKeyValueRow(table, ctx, "これから半年の変化", $"{request.CurrentChanges.Count}件");
                // The creation date comes from the local clock and is separate from the timestamp
                // in the file name.
                PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
            });
            // The note follows the same HasPrevious test as the page list, so it never speaks of
            // an earlier-changes page that is missing.
            column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                .Text(request.HasPrevious
                    ? "前回の鑑定日から今日までに切り替わった大限・流年・流月と、今日から半年のあいだに切り替わるものを、日付順に掲載しています。前回のお話と見比べながらご覧ください。"
                    : "前回の鑑定日の記録がないため、前回からの変化は掲載していません。今日から半年のあいだに切り替わる大限・流年・流月を日付順に掲載しています。本書の作成日を、次回の比較の起点としてご利用ください。")
                .FontSize(9.8f).LineHeight(1.6f);
        });
    }

    /// <summary>
    /// Used for both change lists. Title and period form the page heading. Rows are written in list
    /// order and nothing here sorts them, so the date order the cover promises depends on how the
    /// list was built.
    /// </summary>
    private static void AddChangesPage(IDocumentContainer container, PdfReportContext ctx, string title, string period,
        IReadOnlyList<ZiweiChangeEvent> changes, string emptyText)
    {
        ReportPdfParts.AddPage(container, ctx, title, period, (column, p) =>
        {
            // An empty list gives one sentence and returns early, so the page has no table and no
            // header.
            if (changes.Count == 0)
            {
                column.Item().PaddingTop(14).Text(emptyText).FontSize(10.5f).LineHeight(1.6f);
                return;
            }
            // The default text style sets a line height of 1.3 for every cell in the table.
            column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // The date and category columns are fixed at 82 and 38 points; the rest is
                    // split 1.3 : 1 between content and detail, so 230 points left over give 130
                    // and 100.
                    columns.ConstantColumn(82);
                    columns.ConstantColumn(38);
                    columns.RelativeColumn(1.3f);
                    columns.RelativeColumn();
                });
                // In QuestPDF the table header repeats on each page when a long list runs onto a
                // new page.
                table.Header(header =>
                {
                    foreach (var label in new[] { "日付", "区分", "内容", "詳細" })
                    {
                        header.Cell().Background(p.Navy).Padding(4).Text(label).FontColor(Colors.White).SemiBold().FontSize(8.8f);
                    }
                });
                for (var i = 0; i < changes.Count; i++)
                {
                    var e = changes[i];
                    // Rows are striped: the first row (i = 0) is white, the second takes the Washi
                    // tint, and so on.
                    var fill = i % 2 == 1 ? p.Washi : "#FFFFFF";
                    // Decade changes weigh most, so they stand out in Enji; monthly ones are muted.
                    var categoryColor = e.Category switch { "大限" => p.Enji, "流年" => p.Navy, _ => p.SubInk };
                    // Every row adds exactly four cells in column order. A row with a missing or
                    // extra cell would push the following cells into the wrong columns.
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Date.ToString("yyyy/M/d")).FontSize(8.8f);
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Category).SemiBold().FontSize(8.8f).FontColor(categoryColor);
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Title).FontSize(8.8f);
                    // The detail is set smaller and in the muted SubInk colour, under the title.
                    table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Detail).FontSize(8f).FontColor(p.SubInk);
                }
            });
        });
    }
}
