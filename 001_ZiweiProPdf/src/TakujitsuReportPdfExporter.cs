using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

public sealed class TakujitsuReportPdfExporter : ITakujitsuReportPdfExporter
{
    private readonly IZiweiCalculationEngine _engine;
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    private const string FontName = "ZiweiMincho";

#if PREMIUM_BUILD
    private const bool IsPremiumBuild = true;
#else
    private const bool IsPremiumBuild = false;
#endif

    public TakujitsuReportPdfExporter(IZiweiCalculationEngine engine)
    {
        _engine = engine;
    }

    public TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new System.ArgumentException("Customer name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new System.ArgumentException("Output directory is required.", nameof(request));

        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        var effectiveProfile = request.Profile ?? ZiweiBranding.DefaultProfile;
        var ctx = new PdfReportContext(
            effectiveProfile,
            request.IsTrial,
            FontName,
            ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId),
            "体験版　SAMPLE",
            "【体験版・SAMPLE】 ");

        var days = Math.Clamp(request.Days, 1, 366);
        var candidates = ZiweiTakujitsuScanner.Scan(_engine, request.PersonChart, request.FromDate, days);
        var toDate = request.FromDate.AddDays(days - 1);
        var recommendedCount = candidates.Count(c => c.Mark == "◎");

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, days, toDate, candidates.Count, recommendedCount);
            AddCandidateListPage(container, ctx, candidates);
            AddClosingPage(container, ctx, request);
        });

        var safeName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_択日レポート_{request.Purpose}.pdf");
        var filePath = Path.Combine(request.OutputDirectory, safeName);
        document.GeneratePdf(filePath);

        var pageCount = PdfPageCounter.Count(filePath);
        var fileSize = new FileInfo(filePath).Length;
        return new TakujitsuReportPdfResult(
            filePath,
            fileSize,
            pageCount,
            recommendedCount,
            DateTimeOffset.Now,
            $"目的別択日レポート（{request.Purpose}）を作成しました。候補日 {candidates.Count} 件（うち良日 {recommendedCount} 件）。");
    }

    private static void AddCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        TakujitsuReportPdfRequest request,
        int days,
        DateOnly toDate,
        int candidateCount,
        int recommendedCount)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "目的別　吉日レポート", $"{request.Purpose}にむけた日取りの参考資料");

                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", $"{request.CustomerName} 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "用途", request.Purpose);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象期間",
                        $"{request.FromDate:yyyy年M月d日} 〜 {toDate:yyyy年M月d日}（{days}日間）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "候補日", $"{candidateCount}件（うち良日 {recommendedCount}件）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });

                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("対象期間の各日について、その日の流日が巡る宮に、当月の化禄が飛入していれば「良日（◎）」、化忌が飛入している、または命盤上で擎羊・陀羅・火星・鈴星・地空・地劫（六煞）が坐していれば「注意日（△）」として掲載しています。いずれにも該当しない日は「参考（－）」です（本アプリの紫微斗数の枠内の目安です）。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddCandidateListPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        IReadOnlyList<TakujitsuDayInfo> candidates)
    {
        var p = ctx.Palette;
        var jaJp = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "候補日一覧", "日付・巡る宮・評価と、そのおすすめ理由");
                column.Item().PaddingTop(8).Text($"内訳　◎ 良日 {candidates.Count(c => c.Mark == "◎")}日／△ 注意日 {candidates.Count(c => c.Mark == "△")}日／－ 参考 {candidates.Count(c => c.Mark == "－")}日")
                    .FontSize(9.5f).FontColor(p.SubInk);

                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(92);
                        columns.ConstantColumn(40);
                        columns.ConstantColumn(56);
                        columns.ConstantColumn(30);
                        columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        foreach (var label in new[] { "日付", "曜日", "宮", "評価", "根拠" })
                        {
                            header.Cell().Background(p.Navy)
                                .Padding(4)
                                .Text(label).FontColor(Colors.White).SemiBold().FontSize(8.8f);
                        }
                    });

                    for (var i = 0; i < candidates.Count; i++)
                    {
                        var c = candidates[i];
                        var rowBg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        var markColor = c.Mark switch
                        {
                            "◎" => "#1F9D57",
                            "△" => "#D8943B",
                            _ => "#6B7280",
                        };

                        table.Cell().Background(rowBg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(c.Date.ToString("yyyy/M/d(ddd)", jaJp)).FontSize(8.6f);
                        table.Cell().Background(rowBg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(c.Date.ToString("ddd", jaJp)).FontSize(8.8f);
                        table.Cell().Background(rowBg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(c.PalaceName).SemiBold().FontSize(8.8f).FontColor(p.Navy);
                        table.Cell().Background(rowBg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(c.Mark).Bold().FontSize(10).FontColor(markColor);
                        table.Cell().Background(rowBg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f)
                            .Text(string.Join(" ", c.Reasons)).FontSize(7.9f);
                    }
                });

                column.Item().PaddingTop(8).Text("※ ◎△－は、流日が巡る宮への当月の化禄・化忌の飛入、および命盤上の六煞（擎羊・陀羅・火星・鈴星・地空・地劫）の在否のみによる評価です。")
                    .FontSize(8.6f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, TakujitsuReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text($"本レポートは、{request.Purpose}にあたっての日取りをお考えいただく際の参考情報です。紫微斗数の枠内（暦注・六曜・方位は含みません）での目安であり、結果を保証するものではありません。実際の日取りは、ご自身のご都合や関係者との調整を優先してお決めください。")
                    .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).FontColor(p.Enji).SemiBold();
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
