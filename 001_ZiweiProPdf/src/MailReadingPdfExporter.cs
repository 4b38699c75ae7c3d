/*
 * Writes the mail-reading pack as a PDF in one flow of pages: the heading (category and brand), a
 * table of the customer, category, target length and date, then the letter itself (greeting, the
 * drafted body section by section, closing) and the disclaimer (the request's, or else the
 * practitioner's). Headings of the draft (lines in 【…】) are set apart from their paragraphs.
 */
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Pdf;

/// <summary>「メール鑑定パック」のPDF生成実装。</summary>
public sealed class MailReadingPdfExporter : IMailReadingPdfExporter
{
    public MailReadingPdfResult Export(MailReadingPdfRequest request)
    {
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);

        var document = Document.Create(container =>
        {
            ReportPdfParts.AddPage(container, ctx, "メール鑑定", $"{request.CategoryLabel}　{ctx.Profile.Brand}", (column, p) =>
            {
                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "ご相談テーマ", request.CategoryLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "本文の目安", $"約{request.TargetChars}字");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                if (!string.IsNullOrWhiteSpace(request.Greeting))
                {
                    column.Item().PaddingTop(18).Text(request.Greeting).FontSize(10.5f).LineHeight(1.7f);
                }
                // Each 【…】 line becomes a small heading; the lines between stay one paragraph.
                foreach (var line in request.BodyText.Replace("\r\n", "\n").Split('\n'))
                {
                    if (line.StartsWith('【'))
                    {
                        column.Item().PaddingTop(14).Text(line.Trim()).FontSize(11.5f).SemiBold().FontColor(p.Navy);
                    }
                    else if (line.Trim().Length > 0)
                    {
                        column.Item().PaddingTop(4).Text(line.Trim()).FontSize(10.5f).LineHeight(1.7f);
                    }
                }
                if (!string.IsNullOrWhiteSpace(request.Closing))
                {
                    column.Item().PaddingTop(18).Text(request.Closing).FontSize(10.5f).LineHeight(1.7f);
                }
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).FontColor(p.Enji).SemiBold();
                column.Item().PaddingTop(4).Text(string.IsNullOrWhiteSpace(request.Disclaimer) ? ctx.Profile.Disclaimer : request.Disclaimer)
                    .FontSize(9.5f).LineHeight(1.6f);
            });
        });

        var (filePath, _, pageCount) = ReportPdfParts.Write(document, request.OutputDirectory, $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_メール鑑定_{request.CategoryLabel}.pdf");
        return new MailReadingPdfResult(filePath, pageCount,
            $"メール鑑定パック（{request.CategoryLabel}）を作成しました。");
    }
}
