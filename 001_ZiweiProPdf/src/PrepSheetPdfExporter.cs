/*
 * Writes the day's preparation sheets as a PDF: a list of the day's appointments in time order,
 * then one sheet per appointment with the appointment, whether it is linked to a customer, the
 * chart skeleton and current period, the coming follow-up events, the last session and the last
 * cockpit note, and a blank memo box.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Pdf;

/// <summary>「鑑定準備シート」のPDF生成実装。</summary>
public sealed class PrepSheetPdfExporter : IPrepSheetPdfExporter
{
    public PrepSheetPdfResult Export(PrepSheetPdfRequest request)
    {
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // Sorting once here gives the day list and the per-appointment pages the same order.
        // OrderBy is stable, so two appointments at the same time keep the order they had in the
        // request.
        var sheets = request.Sheets.OrderBy(s => s.ScheduledAt).ToList();

        var document = Document.Create(container =>
        {
            // The list page is added even when there are no appointments, so an empty day still
            // produces a one-page PDF that says so.
            AddDayListPage(container, ctx, request.TargetDate, sheets);
            foreach (var sheet in sheets)
            {
                AddSheetPage(container, ctx, sheet);
            }
        });

        // The name carries both the local creation time and the target date, so sheets made twice
        // for one day get different files. The file size is discarded because the result reports
        // only the path and the page count.
        var (filePath, _, pageCount) = ReportPdfParts.Write(document, request.OutputDirectory, $"鑑定準備シート_{DateTime.Now:yyyyMMdd_HHmmss}_{request.TargetDate:yyyyMMdd}.pdf");
        return new PrepSheetPdfResult(filePath, pageCount,
            $"{request.TargetDate:yyyy年M月d日}の鑑定準備シートを作成しました（予約 {sheets.Count} 件）。");
    }

    private static void AddDayListPage(IDocumentContainer container, PdfReportContext ctx, DateOnly date, IReadOnlyList<PrepSheetInput> sheets)
    {
        ReportPdfParts.AddPage(container, ctx, "鑑定準備シート", $"{date:yyyy年M月d日}のご予約 {sheets.Count}件", (column, p) =>
        {
            // With no appointments, a single message line replaces the table and the callback
            // returns early.
            if (sheets.Count == 0)
            {
                column.Item().PaddingTop(16).Text("この日のご予約はありません。").FontSize(10.5f);
                return;
            }
            column.Item().PaddingTop(14).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // There are two fixed columns, 56 pt for the time and 110 pt for the name.
                    // Theme and link status split the remaining width equally.
                    columns.ConstantColumn(56);
                    columns.ConstantColumn(110);
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                });
                table.Header(header =>
                {
                    foreach (var h in new[] { "時刻", "お名前", "テーマ", "顧客台帳" })
                    {
                        header.Cell().Background(p.Navy).Padding(3).Text(h).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                    }
                });
                foreach (var s in sheets)
                {
                    // The scheduled time is converted to the machine's local time before
                    // formatting, and the sheet header does the same.
                    table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(3).Text($"{s.ScheduledAt.ToLocalTime():HH:mm}").FontSize(9f);
                    table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(3).Text(s.CustomerName + " 様").FontSize(9f);
                    table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(3).Text(s.Theme).FontSize(9f);
                    // The link status is drawn in the Enji colour when there is no linked customer
                    // and in Ink otherwise, so unlinked bookings stand out in the list.
                    table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(3).Text(s.LinkStatus).FontSize(8.6f).FontColor(s.Customer is null ? p.Enji : p.Ink);
                }
            });
        });
    }

    private static void AddSheetPage(IDocumentContainer container, PdfReportContext ctx, PrepSheetInput sheet)
    {
        ReportPdfParts.AddPage(container, ctx, $"{sheet.CustomerName} 様", $"{sheet.ScheduledAt.ToLocalTime():yyyy年M月d日 HH:mm}　{sheet.Theme}", (column, p) =>
        {
            column.Item().PaddingTop(12).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(110);
                    columns.RelativeColumn();
                });
                PdfReportComponents.AddKeyValueRow(table, ctx, "顧客台帳", sheet.LinkStatus);
                // Birth data, chart skeleton and current period appear only when there is a linked
                // customer and a non-empty chart summary. Otherwise the sheet shows just the link
                // status, last session, last note and an optional memo.
                if (sheet.Customer is not null && sheet.ChartSummary.Length > 0)
                {
                    PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日",
                        $"{sheet.Customer.BirthDate:yyyy年M月d日} {sheet.Customer.BirthTime:HH:mm}（数え{sheet.Age}歳）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "命盤の骨格", sheet.ChartSummary);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "当日の巡り", sheet.PeriodLabel);
                }
                PdfReportComponents.AddKeyValueRow(table, ctx, "前回の鑑定", sheet.LastSessionText);
                PdfReportComponents.AddKeyValueRow(table, ctx, "前回のメモ", sheet.LastNoteText);
                // The booking memo row is skipped when the memo is null, empty or only whitespace.
                if (!string.IsNullOrWhiteSpace(sheet.Memo))
                {
                    PdfReportComponents.AddKeyValueRow(table, ctx, "予約メモ", sheet.Memo);
                }
            });
            // When there are no upcoming events, both the heading and the list are left out.
            if (sheet.UpcomingEvents.Count > 0)
            {
                column.Item().PaddingTop(12).Text("この先1か月の節目").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                foreach (var e in sheet.UpcomingEvents)
                {
                    column.Item().PaddingTop(3).Text($"・{e.Date:M月d日}［{e.Kind}］{e.Title}").FontSize(9.6f);
                }
            }
            column.Item().PaddingTop(14).Text("準備メモ").FontSize(10.5f).SemiBold().FontColor(p.Navy);
            // This is a bordered empty box of fixed 160 pt height, left blank for notes written on
            // paper.
            column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Height(160).Padding(6).Text("").FontSize(9);
        });
    }
}
