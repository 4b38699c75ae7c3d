/*
 * Writes the follow-up centre as a PDF: a dashboard page (period, customers scanned, letters,
 * events by kind, the full event list or a line saying there is nothing to follow up, and the
 * customers skipped for lack of a birth date), then one letter page per customer with the filled
 * greeting, the period label, that customer's events and the closing, and the shared disclaimer at
 * the foot of each letter.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

/// <summary>「フォローセンター」（ダッシュボード＋お便り）のPDF生成実装。</summary>
public sealed class FollowUpCenterPdfExporter : IFollowUpCenterPdfExporter
{
    /// <summary>
    /// Nothing is checked here. The event list for the dashboard is the union of every letter's
    /// events, and each letter later gets its own page.
    /// </summary>
    public FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request)
    {
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // Events are sorted by date, with ties broken by ordinal comparison of customer names.
        // LINQ ordering is stable, so two events with the same date and the same name keep their
        // letter order.
        var allEvents = request.Letters.SelectMany(l => l.Events).OrderBy(e => e.Date).ThenBy(e => e.CustomerName, StringComparer.Ordinal).ToList();

        // The dashboard comes first, then one letter page for each letter in request order.
        var document = Document.Create(container =>
        {
            AddDashboardPage(container, ctx, request, allEvents);
            // A letter with no events still gets a page; its 節目 heading then has no items under
            // it.
            foreach (var letter in request.Letters)
            {
                AddLetterPage(container, ctx, request, letter);
            }
        });

        // Besides the creation time, the file name carries the covered period as
        // yyyyMMdd-yyyyMMdd.
        var (filePath, size, pageCount) = ReportPdfParts.Write(document, request.OutputDirectory, $"フォローセンター_{DateTime.Now:yyyyMMdd_HHmmss}_{request.FromDate:yyyyMMdd}-{request.ToDate:yyyyMMdd}.pdf");
        // The letter count is returned on its own, apart from the page count that Write reads from
        // the file.
        return new FollowUpCenterPdfResult(filePath, size, pageCount, request.Letters.Count, DateTimeOffset.Now,
            $"フォローセンターを作成しました。お便り {request.Letters.Count} 通・イベント {allEvents.Count} 件。");
    }

    private static void AddDashboardPage(IDocumentContainer container, PdfReportContext ctx, FollowUpCenterPdfRequest request, IReadOnlyList<ZiweiFollowUpEvent> events)
    {
        // Months is printed as the caller gave it and is not worked out from FromDate and ToDate.
        ReportPdfParts.AddPage(container, ctx, "フォローセンター", $"{request.FromDate:yyyy年M月d日} 〜 {request.ToDate:yyyy年M月d日}（{request.Months}か月）", (column, p) =>
        {
            column.Item().PaddingTop(14).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(120);
                    columns.RelativeColumn();
                });
                // CustomerCount is shown as given. The number skipped for lack of a birth date is
                // the length of the name list.
                PdfReportComponents.AddKeyValueRow(table, ctx, "対象顧客", $"{request.CustomerCount}名（生年月日なし {request.SkippedCustomerNames.Count}名）");
                PdfReportComponents.AddKeyValueRow(table, ctx, "お便り", $"{request.Letters.Count}通");
                // There is one entry per kind in ZiweiFollowUpKinds.All, zero counts included,
                // joined with ／. An event whose Kind is not in that list is not counted here but
                // still appears in the table below.
                PdfReportComponents.AddKeyValueRow(table, ctx, "イベント",
                    string.Join("／", ZiweiFollowUpKinds.All.Select(k => $"{k} {events.Count(e => e.Kind == k)}件")));
            });
            // With no events the table, and its header, is replaced by a single sentence.
            if (events.Count == 0)
            {
                column.Item().PaddingTop(16).Text("この期間にフォローするお客様はいません。").FontSize(10.5f);
            }
            else
            {
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(80);
                        columns.ConstantColumn(90);
                        columns.ConstantColumn(44);
                        columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "日付", "お名前", "種別", "内容" })
                        {
                            header.Cell().Background(p.Navy).Padding(3).Text(h).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                        }
                    });
                    // The rows follow the date-then-name order set in Export.
                    foreach (var e in events)
                    {
                        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text($"{e.Date:yyyy/M/d}").FontSize(8.6f);
                        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(e.CustomerName).FontSize(8.6f);
                        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(e.Kind).FontSize(8.6f).FontColor(p.Enji);
                        // Title and detail share one column, separated by a full-width space.
                        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text($"{e.Title}　{e.Detail}").FontSize(8.6f);
                    }
                });
            }
            // The skipped-customers section appears only when at least one name was skipped.
            if (request.SkippedCustomerNames.Count > 0)
            {
                column.Item().PaddingTop(14).Text("生年月日が未登録のため対象外").FontSize(10).SemiBold().FontColor(p.Navy);
                // Each name gets 様 and the names are joined with 、 into one paragraph.
                column.Item().PaddingTop(4).Text(string.Join("、", request.SkippedCustomerNames.Select(n => n + " 様"))).FontSize(9.6f).LineHeight(1.5f);
            }
        });
    }

    private static void AddLetterPage(IDocumentContainer container, PdfReportContext ctx, FollowUpCenterPdfRequest request, FollowUpLetterInput letter)
    {
        ReportPdfParts.AddPage(container, ctx, "フォローセンターからのお便り", $"{letter.CustomerName} 様", (column, p) =>
        {
            column.Item().PaddingTop(14).Text(letter.Greeting).FontSize(10.5f).LineHeight(1.7f);
            column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                .Text("現在の巡り　" + letter.PeriodLabel).FontSize(9.8f).FontColor(p.Navy);
            column.Item().PaddingTop(12).Text("これからの節目").FontSize(11).SemiBold().FontColor(p.Navy);
            // These are the letter's own events in their own order; unlike the dashboard, they are
            // not sorted here.
            foreach (var e in letter.Events)
            {
                column.Item().PaddingTop(5).Text($"・{e.Date:yyyy年M月d日}［{e.Kind}］{e.Title}　{e.Detail}").FontSize(10f).LineHeight(1.55f);
            }
            column.Item().PaddingTop(14).Text(letter.Closing).FontSize(10.5f).LineHeight(1.7f);
            column.Item().PaddingTop(18).Text("免責事項").FontSize(10).FontColor(p.Enji).SemiBold();
            // A blank request disclaimer falls back to the practitioner profile's disclaimer.
            column.Item().PaddingTop(4).Text(string.IsNullOrWhiteSpace(request.Disclaimer) ? ctx.Profile.Disclaimer : request.Disclaimer)
                .FontSize(9f).LineHeight(1.5f);
        });
    }
}
