/*
 * Parts shared by the diff, rule-set comparison, theme life map, theme detail, lecturer kit,
 * follow-up centre, preparation sheet and mail reading report exporters: the report context (the
 * report font registered first), a page with heading and footer around the caller's content, the
 * closing page (a note on how to read the report, then the practitioner's disclaimer) and writing
 * the document under a safe file name, with the page count read back from the written file.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Pdf;

internal static class ReportPdfParts
{
    private const string FontName = "ZiweiMincho";
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    internal static PdfReportContext CreateContext(PractitionerProfile? profile, bool isTrial, string? designThemeId)
    {
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        return new PdfReportContext(profile ?? ZiweiBranding.DefaultProfile, isTrial, FontName,
            ZiweiPremiumDesignThemes.Resolve(designThemeId), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
    }

    /// <summary>A report page: the heading, then the content the caller adds, then the footer.</summary>
    internal static void AddPage(IDocumentContainer container, PdfReportContext ctx, string title, string? subtitle,
        Action<ColumnDescriptor, PdfPalette> content)
    {
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, subtitle);
                content(column, ctx.Palette);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    internal static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string note)
        => AddPage(container, ctx, "ご利用にあたって", null, (column, p) =>
        {
            column.Item().PaddingTop(12).Text(note).FontSize(10.5f).LineHeight(1.65f);
            column.Item().PaddingTop(18).Text("免責事項").FontSize(11).FontColor(p.Enji).SemiBold();
            column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
        });

    internal static (string Path, long Size, int Pages) Write(Document document, string outputDirectory, string fileName)
    {
        Directory.CreateDirectory(outputDirectory);
        var path = Path.Combine(outputDirectory, PdfReportComponents.MakeSafeFileName(fileName));
        document.GeneratePdf(path);
        return (path, new FileInfo(path).Length, PdfPageCounter.Count(path));
    }
}
