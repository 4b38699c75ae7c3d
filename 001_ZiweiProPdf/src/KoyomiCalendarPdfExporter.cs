/*
 * Builds one customer's yearly lunar-calendar PDF and writes it to disk. Export validates the
 * request, registers the bundled fonts and resolves the colour theme. It then computes the monthly
 * rows once and composes, in order, a cover page, one page per monthly row and a closing page.
 * Each month page asks the engine for that month's daily rows. It marks any day whose branch
 * receives the month's flow prosper or flow resistance transformation. After writing, the file is
 * read back for its page count and size, which go into the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FortuneKit.Pdf;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

/// <summary>
/// 指定した年の旧暦・流月流日暦（流月12ヶ月＋各月の流日一覧）を作成するPremium PDFエクスポーター。
///
/// 要点：
///   - 色は ZiweiPremiumDesignThemes.Resolve で解決したテーマ。表紙1ページ＋月ごと1ページ＋まとめ1ページ。
/// </summary>
public sealed class KoyomiCalendarPdfExporter : IKoyomiCalendarPdfExporter
{
    /// <summary>
    /// Held for both Export and AddMonthPage, which is why AddMonthPage is an instance method while
    /// the other page builders are static.
    /// </summary>
    private readonly IZiweiCalculationEngine _engine;

    private const bool IsPremiumBuild = true;

    public KoyomiCalendarPdfExporter(IZiweiCalculationEngine engine) => _engine = engine;

    public KoyomiCalendarPdfResult Export(KoyomiCalendarPdfRequest request)
    {
        // The customer name is required because it forms both the file name and the cover
        // greeting; blank or whitespace-only values throw before any file work.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("Output directory is required.", nameof(request));
        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // exists, so GeneratePdf always has a target directory.
        Directory.CreateDirectory(request.OutputDirectory);

        // Fonts are looked up under the application's base directory, not the current working
        // directory, so the result does not depend on where the process was started.
        var resources = Path.Combine(AppContext.BaseDirectory, "resources", "fonts");
        PdfFonts.EnsureRegistered(FontName, resources, BundledFontFiles);

        // DesignThemeId may be null or unknown; premium themes take precedence over core ones with
        // the same id.
        var designTheme = ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId);
        // A null Profile falls back to ZiweiBranding.DefaultProfile, and the same profile later
        // supplies the closing page's disclaimer text.
        var ctx = new PdfReportContext(
            request.Profile ?? ZiweiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            designTheme,
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        // 月別データを1回だけ計算（表紙・各月ページで共有）
        var monthly = _engine.BuildMonthlyFortunes(request.PersonChart, request.Year);

        // Pages are emitted in call order, so the cover is always first and the disclaimer always
        // last. If the engine returns 12 monthly rows, the document has 14 pages.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request);
            // One page per monthly row, in the order the engine returns them; an empty result
            // yields just the cover and closing pages.
            foreach (var mr in monthly)
                AddMonthPage(container, ctx, request, mr);
            AddClosingPage(container, ctx, request);
        });

        // エクスポート時刻を含むファイル名でパス衝突を回避。
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_旧暦流月流日暦_{request.Year}年.pdf");
        // The timestamp has one-second resolution, so two exports for the same customer and year
        // within the same second resolve to the same path.
        var filePath = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(filePath);
        // The page count is read back from the written file, not derived from monthly.Count, so it
        // reflects any month table that overflows onto extra pages.
        var pageCount = PdfPageCounter.Count(filePath);
        var fileSize = new FileInfo(filePath).Length;
        // This timestamp is taken separately from the one in the file name, so the two can differ
        // slightly.
        return new KoyomiCalendarPdfResult(filePath, fileSize, pageCount, DateTimeOffset.Now,
            $"{request.Year}年の旧暦・流月流日暦を作成しました。");
    }

    // ---------------------------------------------------------------
    // 表紙
    // ---------------------------------------------------------------
    private static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, KoyomiCalendarPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, "旧暦・流月流日暦", $"{request.Year}年　流年から見た流月12ヶ月と各月の流日一覧");

                column.Item().PaddingTop(20).AlignCenter().Text(request.Year.ToString())
                    .FontSize(48).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(6).AlignCenter().Text("年の暦").FontSize(13).FontColor(p.SubInk);

                column.Item().PaddingTop(30).AlignCenter().Text(request.CustomerName + "　様")
                    .FontSize(20).Bold().FontColor(p.Navy);

                column.Item().PaddingTop(24).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("この暦は、当年の流月（旧暦の月）12ヶ月それぞれの宮・流月四化と、各月の流日（旧暦の日1〜30）が巡る宮を一覧にしたものです。実際の新暦日付との対応は、本アプリの「大限・流年」画面でご確認ください。")
                    .FontSize(9.8f).LineHeight(1.65f);

                // This date is taken from the local clock while the page is composed,
                // independently of the file-name timestamp.
                column.Item().PaddingTop(16).AlignCenter().Text($"作成日　{DateTime.Now:yyyy年M月d日}")
                    .FontSize(10).FontColor(p.SubInk);
            });
            page.AddFooter(ctx);
        });
    }

    // ---------------------------------------------------------------
    // 月別ページ（月の流日を一覧表で見せる）
    // ---------------------------------------------------------------
    private void AddMonthPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        KoyomiCalendarPdfRequest request,
        MonthlyRow mr)
    {
        var p = ctx.Palette;
        // Daily rows are fetched once per month page, before the page lambda, so every row loop
        // below reads the same list.
        var daily = _engine.BuildDailyFortunes(request.PersonChart, request.Year, mr.Month);

        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                // ヘッダ：月・月宮・流月四化を1行で要約
                column.AddHeading(
                    ctx,
                    $"流月　第{mr.Month}月",
                    $"{mr.MonthStemBranch}　{mr.PalaceName}　{SummarizeSihua(mr.FlowTransformations)}");

                // 日別一覧表（日 / 宮 / 備考）
                column.Item().PaddingTop(8).DefaultTextStyle(x => x.LineHeight(1.15f)).Table(table =>
                {
                    // The day and palace columns are fixed at 34 and 50 points, and the remarks
                    // column takes the remaining width.
                    table.ColumnsDefinition(cols =>
                    {
                        cols.ConstantColumn(34);
                        cols.ConstantColumn(50);
                        cols.RelativeColumn();
                    });

                    // A QuestPDF table header repeats at the top of each page when a long month's
                    // table spills over.
                    table.Header(header =>
                    {
                        foreach (var title in new[] { "日", "宮", "備考" })
                        {
                            header.Cell()
                                .Background(p.Navy)
                                .Padding(3.5f)
                                .Text(title)
                                .FontSize(8.6f)
                                .SemiBold()
                                .FontColor(Colors.White);
                        }
                    });

                    // Cells are added in row order, three per row, so each row fills exactly the
                    // three defined columns; adding or removing a cell shifts every later row.
                    for (int i = 0; i < daily.Count; i++)
                    {
                        var dr = daily[i];
                        // Transformations are matched to the day by earthly branch, not by palace
                        // name.
                        var hasFlowProsper = mr.FlowTransformations.Any(t =>
                            t.Kind == SihuaKind.化禄 && t.Branch == dr.Branch);
                        var hasFlowResistance = mr.FlowTransformations.Any(t =>
                            t.Kind == SihuaKind.化忌 && t.Branch == dr.Branch);
                        // Prosper is checked first, so a day whose branch receives both
                        // transformations shows only the 化禄 remark; a day with neither gets an
                        // empty cell.
                        var remark = hasFlowProsper
                            ? "当月の化禄が飛入"
                            : hasFlowResistance
                                ? "当月の化忌が飛入"
                                : "";
                        // Rows with odd indices get the Washi background; for example, i=0 is
                        // white, i=1 is Washi and i=2 is white again.
                        var zebra = (i % 2 == 1) ? p.Washi : "#FFFFFF";
                        var borderColor = p.Line;

                        table.Cell()
                            .Background(zebra)
                            .BorderBottom(0.7f).BorderColor(borderColor)
                            .Padding(2.8f)
                            .Text(dr.Day.ToString())
                            .FontSize(8.8f);
                        table.Cell()
                            .Background(zebra)
                            .BorderBottom(0.7f).BorderColor(borderColor)
                            .Padding(2.8f)
                            .Text(dr.PalaceName)
                            .FontSize(8.8f).SemiBold().FontColor(p.Navy);
                        table.Cell()
                            .Background(zebra)
                            .BorderBottom(0.7f).BorderColor(borderColor)
                            .Padding(2.8f)
                            .Text(remark)
                            .FontSize(8f)
                            .FontColor(p.SubInk);
                    }
                });

                column.Item().PaddingTop(8)
                    .Text("※ 日は旧暦の日番号（1〜30）です。新暦日付は本アプリの「大限・流年」画面でご確認ください。")
                    .FontSize(8.2f).FontColor(p.SubInk);
            });
            page.AddFooter(ctx);
        });
    }

    // ---------------------------------------------------------------
    // 巻末（注意事項）
    // ---------------------------------------------------------------
    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, KoyomiCalendarPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            page.ConfigurePage(ctx);
            page.Content().Column(column =>
            {
                column.AddHeading(ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12)
                    .Text("本暦は、紫微斗数の枠内（流月・流日の宮の巡り）での目安です。暦注・六曜・方位は含みません。結果を保証するものではなく、日々の目安としてご覧ください。")
                    .FontSize(10.5f).LineHeight(1.65f);

                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile disclaimer and a fixed reproduction notice are joined with a
                // newline, so they render as separate lines in one text block.
                column.Item().PaddingTop(4)
                    .Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                    .FontSize(9.5f).LineHeight(1.6f);
            });
            page.AddFooter(ctx);
        });
    }

    // ---------------------------------------------------------------
    // ユーティリティ
    // ---------------------------------------------------------------

    private static string SummarizeSihua(IReadOnlyList<SihuaEntry> entries)
    {
        // No transformations yields an empty string, so the month heading's subtitle then ends
        // with the full-width separator.
        if (entries.Count == 0) return "";
        // Each entry becomes "Kind→PalaceName" using Kind's default string form, and the entries
        // are joined with ・; two entries give "Kind→Palace・Kind→Palace".
        return string.Join("・", entries.Select(e => $"{e.Kind}→{e.PalaceName}"));
    }

    // このエクスポーター固有のフォント定義
    private const string FontName = "ZiweiMincho";
    /// <summary>
    /// The three weights back the Medium default, SemiBold() and Bold() text styles used in the
    /// page builders; they are loaded from the resources/fonts folder.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    {
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    };
}
