/*
 * Shared building blocks of the PDF reports: page set-up (A4, theme colours, default font and, in
 * the trial, a "SAMPLE" watermark on every page), the footer, chapter headings, key/value rows,
 * a grouped-lines table page, the reading narrative split into its 【…】 sections, the closing page
 * with the disclaimer and the classic cover. Page sections flow onto further pages when long.
 */
using FortuneKit.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

public static class PdfReportComponents
{
    /// <summary>Texts of the classic cover.</summary>
    public sealed record ClassicCoverContent(string Title, string Tagline, string Emblem, string Subtitle, string Notice);

    private const string NoData = "該当データなし（鑑定実行後に出力されます）";
    private static readonly char[] UnsafeFileNameChars = [.. Path.GetInvalidFileNameChars(), '\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>Replaces characters that are not allowed in file names (on any system) with '_'.</summary>
    public static string MakeSafeFileName(string fileName) =>
        string.Concat(fileName.Select(c => UnsafeFileNameChars.Contains(c) ? '_' : c));

    public static void ConfigurePage(PageDescriptor page, PdfReportContext ctx)
    {
        page.Size(PageSizes.A4);
        page.Margin(42);
        page.PageColor(Colors.White);
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontSize(10).FontColor(ctx.Palette.Ink));
        if (ctx.IsTrial)
            page.Background().AlignMiddle().Background(ctx.DesignTheme.WatermarkColor).Padding(18).AlignCenter()
                .Text(ctx.TrialWatermarkMain).FontSize(64).Bold().FontColor(ctx.Palette.GoldLight);
    }

    public static void AddFooter(PageDescriptor page, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        page.Footer().PaddingTop(8).Column(column =>
        {
            column.Item().LineHorizontal(0.6f).LineColor(p.Line);
            column.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Text((ctx.IsTrial ? ctx.TrialWatermarkFooter : "") + ctx.Profile.Brand).FontSize(8).FontColor(p.SubInk);
                row.AutoItem().Text(string.Join("　", new[] { ctx.Profile.PractitionerName, ctx.Profile.Contact }.Where(s => !string.IsNullOrWhiteSpace(s))))
                    .FontSize(8).FontColor(p.SubInk);
            });
        });
    }

    public static void AddHeading(ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        var p = ctx.Palette;
        column.Item().Text(title).FontSize(18).Bold().FontColor(p.Navy);
        if (!string.IsNullOrWhiteSpace(subtitle))
            column.Item().PaddingTop(3).Text(subtitle).FontSize(10).FontColor(p.SubInk);
        column.Item().PaddingTop(6).LineHorizontal(1.4f).LineColor(p.Enji);
        column.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(p.Gold);
    }

    /// <summary>Adds the two cells of one row to a two-column table.</summary>
    public static void AddKeyValueRow(TableDescriptor table, PdfReportContext ctx, string key, string value)
    {
        var p = ctx.Palette;
        table.Cell().Background(p.Washi).BorderBottom(0.7f).BorderColor(p.Line).Padding(6).Text(key).FontSize(9.6f).SemiBold().FontColor(p.Navy);
        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(6).Text(value).FontSize(9.6f).FontColor(p.Ink);
    }

    /// <summary>A page section with a table of the lines whose Group is one of <paramref name="groups"/>, in input order.</summary>
    public static void AddGroupTablePage(IDocumentContainer container, PdfReportContext ctx, string title, string subtitle,
        IReadOnlyList<ReadingLineDto> lines, params string[] groups)
    {
        var p = ctx.Palette;
        var rows = lines.Where(l => groups.Contains(l.Group)).ToList();
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(14).Text(NoData).FontSize(9.6f).FontColor(p.SubInk);
                    return;
                }
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(110);
                        columns.RelativeColumn(1.4f);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "項目", "内容", "解説" })
                            header.Cell().Background(p.Navy).Padding(5).Text(h).FontColor(Colors.White).FontSize(9).SemiBold();
                    });
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : Colors.White;
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(rows[i].Label).FontSize(9).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(rows[i].Value).FontSize(9);
                        table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(rows[i].Note).FontSize(8.6f).FontColor(p.SubInk);
                    }
                });
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The reading text as 【…】 sections. With keywords, the sections whose heading contains a
    /// keyword, keyword order first; without, all sections. No section found: the whole text.
    /// </summary>
    public static void AddReadingNarrativePages(IDocumentContainer container, PdfReportContext ctx, string readingText,
        string title, string subtitle, IReadOnlyList<string>? keywords = null)
    {
        var p = ctx.Palette;
        var sections = SplitSections(readingText);
        var chosen = keywords is null
            ? sections
            : keywords.SelectMany(k => sections.Where(s => s.Heading.Contains(k))).Distinct().ToList();
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                if (chosen.Count == 0)
                {
                    column.Item().PaddingTop(14).Text(readingText.Trim()).FontSize(10.2f).LineHeight(1.7f);
                    return;
                }
                foreach (var (heading, body) in chosen)
                {
                    column.Item().PaddingTop(16).Text(heading).FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Text(body).FontSize(10.2f).LineHeight(1.7f);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>The closing page: the section whose heading contains <paramref name="summaryHeading"/>, then the disclaimer.</summary>
    public static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string readingText, string summaryHeading)
    {
        var p = ctx.Palette;
        var summary = SplitSections(readingText).FirstOrDefault(s => s.Heading.Contains(summaryHeading));
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "結びに", summary.Heading);
                if (summary.Body is { Length: > 0 })
                    column.Item().PaddingTop(14).Text(summary.Body).FontSize(10.4f).LineHeight(1.7f);
                column.Item().PaddingTop(24).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text(ctx.Profile.Disclaimer).FontSize(9).LineHeight(1.6f).FontColor(p.SubInk);
                column.Item().PaddingTop(18).Text(ctx.Profile.Brand).FontSize(11).SemiBold().FontColor(p.Navy);
                if (!string.IsNullOrWhiteSpace(ctx.Profile.PractitionerName))
                    column.Item().PaddingTop(2).Text("鑑定士　" + ctx.Profile.PractitionerName).FontSize(10);
            });
            AddFooter(page, ctx);
        });
    }

    public static void AddClassicCoverPage(IDocumentContainer container, PdfReportContext ctx, string customerName, string theme,
        string ruleSetName, ClassicCoverContent content, string? note = null)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                column.Item().PaddingTop(70).AlignCenter().Text(content.Title).FontSize(26).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(10).AlignCenter().Text(content.Tagline).FontSize(11).FontColor(p.SubInk);
                column.Item().PaddingTop(40).AlignCenter().Border(2).BorderColor(p.Enji).Background(p.Washi).Padding(14)
                    .Text(content.Emblem).FontSize(46).Bold().FontColor(p.Enji);
                column.Item().PaddingTop(44).AlignCenter().Text(customerName + "　様").FontSize(22).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(10).AlignCenter().Text(content.Subtitle).FontSize(13).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(30).AlignCenter().Text($"鑑定テーマ　{theme}").FontSize(10.5f);
                column.Item().PaddingTop(4).AlignCenter().Text($"使用流派　{ruleSetName}").FontSize(10.5f);
                if (!string.IsNullOrWhiteSpace(note))
                    column.Item().PaddingTop(4).AlignCenter().Text(note).FontSize(10);
                column.Item().PaddingTop(60).AlignCenter().Text(content.Notice).FontSize(9).FontColor(p.SubInk);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>Sections of a reading text: a line starting with 【 and containing 】 opens one; earlier lines are dropped.</summary>
    private static List<(string Heading, string Body)> SplitSections(string text)
    {
        var sections = new List<(string Heading, string Body)>();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.StartsWith('【') && line.Contains('】'))
                sections.Add((line.Trim(), ""));
            else if (sections.Count > 0)
                sections[^1] = (sections[^1].Heading, sections[^1].Body + line + "\n");
        }
        return sections.Select(s => (s.Heading, s.Body.Trim())).ToList();
    }
}

/// <summary>The page and column helpers in extension form (page.ConfigurePage(ctx), column.AddHeading(...)).</summary>
public static class PdfReportComponentExtensions
{
    public static void ConfigurePage(this PageDescriptor page, PdfReportContext ctx) => PdfReportComponents.ConfigurePage(page, ctx);
    public static void AddFooter(this PageDescriptor page, PdfReportContext ctx) => PdfReportComponents.AddFooter(page, ctx);
    public static void AddHeading(this ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null) =>
        PdfReportComponents.AddHeading(column, ctx, title, subtitle);
}
