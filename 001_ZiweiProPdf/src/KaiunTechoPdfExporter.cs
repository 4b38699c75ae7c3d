/*
 * Builds a yearly planner PDF from a person's chart and writes it to the requested directory.
 * Export checks the request, prepares fonts and a shared PdfReportContext, then asks the
 * calculation engine for the year's annual row and monthly rows; the matching decade is picked
 * from the chart. Those values feed page builders that each add one page in a fixed order, and
 * each month page asks the engine for that month's daily rows. Once the file is written, it is
 * measured on disk for size and page count.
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
/// 「年間開運手帳」のPDF生成実装（QuestPDF）。
/// 表紙・使い方・年間概観・流月の日別運勢表（メモ欄付き）・巻末メモ。
/// </summary>
public sealed class KaiunTechoPdfExporter : IKaiunTechoPdfExporter
{
    /// <summary>
    /// Calculation engine used by Export and, per month, by AddMonthPage, which is why that method
    /// is an instance method.
    /// </summary>
    private readonly IZiweiCalculationEngine _engine;

    private const string FontName = "ZiweiMincho";
    private const bool IsPremiumBuild = true;
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };

    public KaiunTechoPdfExporter(IZiweiCalculationEngine engine) => _engine = engine;

    /// <summary>
    /// Returns the written path, its byte length, a page count read back from the file, a creation
    /// time and a summary message.
    /// </summary>
    public KaiunTechoPdfResult Export(KaiunTechoPdfRequest request)
    {
        // Both checks run before any directory or file is touched, so a blank name or directory
        // leaves the disk unchanged.
        if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        Directory.CreateDirectory(request.OutputDirectory);

        // Fonts are prepared before the document is built, because the context passes FontName to
        // every page.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        // A null Profile falls back to the default branding profile; the two trial strings travel
        // in the context together with IsTrial.
        var ctx = new PdfReportContext(
            request.Profile ?? ZiweiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE", "【体験版・SAMPLE】 ");

        var chart = request.PersonChart;
        // Only the first annual row for the year is used; if the engine returns none, First throws
        // InvalidOperationException.
        var annual = _engine.BuildAnnualRange(chart, request.Year, 1).First();
        // Picks the decade whose inclusive age range contains the annual age, e.g. age 34 matches
        // 33–42. If no range matches, decade is null, and the overview then shows a dash and drops
        // the decade section.
        var decade = chart.Decades.FirstOrDefault(d => annual.Age >= d.StartAge && annual.Age <= d.EndAge);
        var monthly = _engine.BuildMonthlyFortunes(chart, request.Year);

        // Page order is cover, usage, overview, one page per monthly row in the order returned,
        // then closing. The total is four plus the number of monthly rows, e.g. 16 for twelve
        // rows.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            AddUsagePage(container, ctx);
            AddYearOverviewPage(container, ctx, request, annual, decade);
            foreach (var month in monthly)
            {
                AddMonthPage(container, ctx, chart, month);
            }
            AddClosingPage(container, ctx, request);
        });

        // The file name joins the customer name, a timestamp to the second and the year, then
        // passes through MakeSafeFileName before it is combined with the directory.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_年間開運手帳_{request.Year}年.pdf");
        var filePath = Path.Combine(request.OutputDirectory, fileName);

        document.GeneratePdf(filePath);
        // Pages are counted from the written file rather than by tallying the pages added above.
        var pageCount = PdfPageCounter.Count(filePath);
        var fileInfo = new FileInfo(filePath);
        return new KaiunTechoPdfResult(filePath, fileInfo.Length, pageCount, DateTimeOffset.Now,
            $"{request.Year}年の年間開運手帳を作成しました。");
    }


    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間開運手帳", $"{request.Year}年　{ctx.Profile.Brand}");
                column.Item().PaddingTop(30).AlignCenter().Text($"{request.Year}").FontSize(48).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(6).AlignCenter().Text("年の手帳").FontSize(13).FontColor(p.SubInk);
                column.Item().PaddingTop(40).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
                // Gold rule of fixed 220 width, centred under the customer name as a divider.
                column.Item().PaddingTop(30).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                column.Item().PaddingTop(16).AlignCenter().Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddUsagePage(IDocumentContainer container, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "この手帳の使い方", null);
                column.Item().PaddingTop(14).Text("この手帳は、1年間の運気の流れをおおまかにつかみ、日々のメモに活かしていただくためのものです。年間概観のページには当年の大限・流年の要点を、各月のページには、その流月（旧暦の月）の宮・流月四化と、各流日（旧暦の日）が巡る宮を記しています。断定的な吉凶ではなく、無理をしすぎないための目安としてご覧ください。").FontSize(10.5f).LineHeight(1.7f);
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Column(box =>
                {
                    box.Item().Text("表記の見方").FontSize(11f).SemiBold().FontColor(p.Navy);
                    box.Item().PaddingTop(6).Text("各月のページの「日」は旧暦の日番号（1〜30）です。実際の新暦日付は、本アプリの「大限・流年」画面でご確認ください。").FontSize(9.6f);
                    box.Item().PaddingTop(4).Text("紫微斗数の枠内で算出します（暦注・六曜・方位は扱いません）。").FontSize(9.6f);
                });
                column.Item().PaddingTop(16).Text("各ページ下段には、メモ欄を設けています。予定や気づきを書き込んでご活用ください。").FontSize(10).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddYearOverviewPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request, AnnualRow annual, DecadeRow? decade)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"{request.Year}年の年間概観", $"{annual.Age}歳の1年間");

                column.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text("大限").FontSize(10).FontColor(p.SubInk);
                        // A missing decade shows "－" here and an empty age line below, so the
                        // two-column layout keeps its shape.
                        left.Item().PaddingTop(2).Text(decade == null ? "－" : $"{decade.PalaceName}（{ZiweiCodes.Kanji(decade.Branch)}）").FontSize(18).Bold().FontColor(p.Navy);
                        left.Item().PaddingTop(2).Text(decade == null ? "" : $"{decade.StartAge}〜{decade.EndAge}歳").FontSize(9.6f);
                    });
                    row.RelativeItem().Column(right =>
                    {
                        right.Item().Text("流年").FontSize(10).FontColor(p.SubInk);
                        right.Item().PaddingTop(2).Text($"{annual.PalaceName}（太歳{ZiweiCodes.Kanji(annual.Branch)}）").FontSize(18).Bold().FontColor(p.Navy);
                        right.Item().PaddingTop(2).Text(annual.Note).FontSize(9.6f);
                    });
                });

                column.Item().PaddingTop(18).Text("当年の流年四化").FontSize(11f).SemiBold().FontColor(p.Navy);
                // An empty list prints "なし"; otherwise entries read "Kind→Palace" joined by "・",
                // e.g. two entries give "A→X・B→Y".
                column.Item().PaddingTop(6).Text(annual.FlowTransformations.Count == 0
                    ? "なし"
                    : string.Join("・", annual.FlowTransformations.Select(t => $"{t.Kind}→{t.PalaceName}"))).FontSize(10).LineHeight(1.6f);

                // The decade transformations heading appears only when a decade was found.
                if (decade != null)
                {
                    column.Item().PaddingTop(18).Text("当年を含む大限の四化").FontSize(11f).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Text(decade.Transformations.Count == 0
                        ? "なし"
                        : string.Join("・", decade.Transformations.Select(t => $"{t.Kind}→{t.PalaceName}"))).FontSize(10).LineHeight(1.6f);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, ZiweiChart chart, MonthlyRow mr)
    {
        var p = ctx.Palette;
        // Daily rows are built outside the page lambda, once per month, using the month row's own
        // Year and Month.
        var daily = _engine.BuildDailyFortunes(chart, mr.Year, mr.Month);

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"流月　第{mr.Month}月", $"{mr.MonthStemBranch}　{mr.PalaceName}");

                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    // Day and palace columns have fixed widths; the remark column takes whatever
                    // width is left.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(28);
                        columns.ConstantColumn(46);
                        columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        foreach (var h in new[] { "日", "宮", "備考" })
                        {
                            header.Cell().Background(p.Navy).Padding(3).Text(h).FontColor(Colors.White).FontSize(8.4f).SemiBold();
                        }
                    });

                    for (var i = 0; i < daily.Count; i++)
                    {
                        var d = daily[i];
                        // A day is marked when a Lu or Ji entry in the month's flow
                        // transformations shares the day's branch; other kinds are not shown.
                        var hasFlowProsper = mr.FlowTransformations.Any(t => t.Kind == SihuaKind.化禄 && t.Branch == d.Branch);
                        var hasFlowResistance = mr.FlowTransformations.Any(t => t.Kind == SihuaKind.化忌 && t.Branch == d.Branch);
                        // Lu takes precedence: a day whose branch carries both Lu and Ji shows
                        // only 化禄.
                        var note = hasFlowProsper ? "化禄" : (hasFlowResistance ? "化忌" : "");
                        // Alternating fill: rows at index 1, 3, 5 get Washi, the rest white.
                        var fill = i % 2 == 1 ? p.Washi : "#FFFFFF";

                        table.Cell().Background(fill).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(d.Day.ToString()).FontSize(8.4f);
                        table.Cell().Background(fill).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(d.PalaceName).FontSize(8.6f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(fill).BorderBottom(0.7f).BorderColor(p.Line).Padding(2.6f).Text(note).FontSize(7.8f).FontColor(p.Enji);
                    }
                });

                column.Item().PaddingTop(10).Text("メモ").FontSize(10).SemiBold().FontColor(p.Navy);
                // Empty bordered box of fixed height 70 serves as writing space under the table.
                column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Height(70).Padding(6).Text("").FontSize(9);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, KaiunTechoPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "巻末メモ", null);
                // Fixed-height empty box (360) left blank for handwritten notes.
                column.Item().PaddingTop(10).Border(1).BorderColor(p.Line).Height(360).Padding(10).Text("").FontSize(10);
                column.Item().PaddingTop(16).Text("免責事項").FontSize(11f).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer comes first, with a fixed no-reproduction line added
                // after a newline.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
