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

public sealed class DiffReportPdfExporter : IDiffReportPdfExporter
{
    private const string FontName = "ZiweiMincho";
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    public DiffReportPdfResult Export(DiffReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        var ctx = new PdfReportContext(
            request.Profile ?? ZiweiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE", "【体験版・SAMPLE】 ");

        // The coming window is the six months the caller scanned from the current date.
        var upcomingEnd = request.CurrentDate.AddMonths(6);
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            if (request.HasPrevious)
            {
                AddChangesPage(container, ctx, "前回から今日までの変化",
                    $"{request.PreviousDate:yyyy年M月d日} 〜 {request.CurrentDate:yyyy年M月d日}", request.PreviousChanges,
                    "この期間に大限・流年・流月の切り替わりはありませんでした。");
            }
            AddChangesPage(container, ctx, "これから半年の変化",
                $"{request.CurrentDate:yyyy年M月d日} 〜 {upcomingEnd:yyyy年M月d日}", request.CurrentChanges,
                "この半年に大限・流年・流月の切り替わりはありません。");
            AddClosingPage(container, ctx);
        });

        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_リピーター差分レポート.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);
        var pageCount = PdfPageCounter.Count(filePath);
        var previousText = request.HasPrevious ? $"前回から {request.PreviousChanges.Count} 件" : "前回の記録なし";
        return new DiffReportPdfResult(filePath, new FileInfo(filePath).Length, pageCount, DateTimeOffset.Now,
            $"リピーター差分レポートを作成しました（{previousText}・これから半年 {request.CurrentChanges.Count} 件の変化）。");
    }

    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, DiffReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "リピーター差分レポート", "前回からの変化と、これから半年の流れ");
                column.Item().PaddingTop(24).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回の鑑定日",
                        request.HasPrevious ? request.PreviousDate.ToString("yyyy年M月d日") : "記録なし");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "今回の鑑定日", request.CurrentDate.ToString("yyyy年M月d日"));
                    PdfReportComponents.AddKeyValueRow(table, ctx, "現在の運気", request.PeriodLabel);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "前回からの変化",
                        request.HasPrevious ? $"{request.PreviousChanges.Count}件" : "－");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "これから半年の変化", $"{request.CurrentChanges.Count}件");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text(request.HasPrevious
                        ? "前回の鑑定日から今日までに切り替わった大限・流年・流月と、今日から半年のあいだに切り替わるものを、日付順に掲載しています。前回のお話と見比べながらご覧ください。"
                        : "前回の鑑定日の記録がないため、前回からの変化は掲載していません。今日から半年のあいだに切り替わる大限・流年・流月を日付順に掲載しています。本書の作成日を、次回の比較の起点としてご利用ください。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddChangesPage(IDocumentContainer container, PdfReportContext ctx, string title, string period,
        IReadOnlyList<ZiweiChangeEvent> changes, string emptyText)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, period);
                if (changes.Count == 0)
                {
                    column.Item().PaddingTop(14).Text(emptyText).FontSize(10.5f).LineHeight(1.6f);
                    return;
                }
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(82);
                        columns.ConstantColumn(38);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn();
                    });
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
                        var fill = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        // Decade changes weigh most, so they stand out in Enji; monthly ones are muted.
                        var categoryColor = e.Category switch { "大限" => p.Enji, "流年" => p.Navy, _ => p.SubInk };
                        table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Date.ToString("yyyy/M/d")).FontSize(8.8f);
                        table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Category).SemiBold().FontSize(8.8f).FontColor(categoryColor);
                        table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Title).FontSize(8.8f);
                        table.Cell().Background(fill).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(e.Detail).FontSize(8f).FontColor(p.SubInk);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text("大限は10年、流年は1年、流月はひと月ごとの運気の区切りです。切り替わりの時期は流れが変わりやすい目安であり、出来事を断定するものではありません。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).FontColor(p.Enji).SemiBold();
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
