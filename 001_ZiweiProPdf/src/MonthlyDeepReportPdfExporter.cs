/*
 * Builds a multi-page PDF for one chart and one year, writes it to disk, and returns its path,
 * size, page count, time and a summary message. Export checks the request, registers the bundled
 * fonts, and works out the count-style age, the decade containing that age, the year's annual row
 * and the monthly rows. It then precomputes one MonthDetail per monthly row. That single list,
 * aligned by index with the monthly rows, feeds the cover summary, the overview table and each
 * month page, so every page shows the same scores. Pages are added in a fixed order: cover, year
 * overview, one page per month, then the closing page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Pdf;

// 月運深掘りPDF。流月12ヶ月それぞれについて、大限・流年との四化の重ね読み・三方四正の重ね読みを月単位に整理する。

public sealed class MonthlyDeepReportPdfExporter : IMonthlyDeepReportPdfExporter
{
    /// <summary>
    /// Used only inside Export, to build the annual and monthly rows; every other method is static
    /// and works on the rows passed in.
    /// </summary>
    private readonly IZiweiCalculationEngine engine;

    public MonthlyDeepReportPdfExporter(IZiweiCalculationEngine engine) => this.engine = engine;

    /// <summary>
    /// Everything a month page shows beyond the raw MonthlyRow: the tagged transformation list, the
    /// overlap score, and the three-way/four-square palaces around the month's branch.
    /// </summary>
    private sealed record MonthDetail(
        IReadOnlyList<(string Level, SihuaEntry Entry)> OverlaidTransformations,
        MonthOverlapCalculator.MonthOverlapScore Overlap,
        IReadOnlyList<(string Position, EarthBranch Branch, Palace Palace)> Triangle);

    /// <summary>
    /// The family name the bundled font files are registered under; it is also passed into the
    /// report context, so the text styles resolve to these files.
    /// </summary>
    const string FontName = "ZiweiMincho";

    static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf",
    ];

    const bool IsPremiumBuild = true;

    public MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request)
    {
        // Both checks run before any directory or file is touched, so an invalid request leaves
        // nothing on disk.
        if (string.IsNullOrWhiteSpace(request.CustomerName)) return new MonthlyDeepReportPdfResult("", 0, 0, DateTimeOffset.Now, "お名前が未入力のため月運深掘りレポートを作成できません。");
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) return new MonthlyDeepReportPdfResult("", 0, 0, DateTimeOffset.Now, "保存先フォルダが未指定のため月運深掘りレポートを作成できません。");
        // CreateDirectory also succeeds when the folder already exists, so repeated exports into
        // the same folder work.
        Directory.CreateDirectory(request.OutputDirectory);
        // Must run before GeneratePdf, because every text style in the context names FontName.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);

        var profile = request.Profile ?? ZiweiBranding.DefaultProfile;
        var designTheme = ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId);
        var ctx = new PdfReportContext(profile, request.IsTrial, FontName, designTheme, TrialWatermarkMain: "体験版　SAMPLE", TrialWatermarkFooter: "【体験版・SAMPLE】 ");

        var chart = request.PersonChart;
        // Counts the birth year as age 1, e.g. born 1990 with Year 2025 gives 2025 − 1990 + 1 =
        // 36; a year before birth, e.g. 1985, gives −4 and is clamped to 1.
        int age = Math.Max(1, request.Year - chart.EffectiveDateTime.Year + 1);
        // Both bounds are inclusive; when no decade covers the age this stays null, and every
        // later use has a null branch (a dash on the cover, an alternative sentence on month
        // pages, an empty list for scoring).
        var decade = chart.Decades.FirstOrDefault(d => age >= d.StartAge && age <= d.EndAge);
        // Requests a range of length 1 starting at Year and keeps its first row as the year's
        // annual row.
        var annual = engine.BuildAnnualRange(chart, request.Year, 1).First();
        var monthly = engine.BuildMonthlyFortunes(chart, request.Year);

        // 流月ごとに、各層の四化一覧・重ね読み結果を事前計算する(詳細ページ・年間概観の両方で同じ計算を使う)
        var details = monthly.Select(mr => BuildMonthDetail(chart, mr, decade, annual)).ToList();

        // QuestPDF lays the pages out in the order they are added here, which gives the report its
        // cover → overview → months → closing sequence.
        var document = Document.Create(container =>
        {
            AddCoverPage(container, ctx, request, age, decade, annual, details);
            AddYearOverviewPage(container, ctx, request, monthly, details);
            for (int i = 0; i < monthly.Count; i++)
                AddMonthPage(container, ctx, chart, monthly[i], details[i], decade, annual);
            AddClosingPage(container, ctx, request);
        });

        // The second-resolution timestamp keeps later exports for the same customer and year from
        // reusing an earlier file name.
        string fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_月運深掘りレポート_{request.Year}年.pdf");
        string path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The page count is read back from the written file, not predicted from the layout.
        int pageCount = PdfPageCounter.Count(path);
        long fileSize = new FileInfo(path).Length;
        // Recomputed with the same function the cover uses, so the returned message matches the
        // cover's summary row.
        string overlapSummary = BuildOverlapSummaryText(details);
        return new MonthlyDeepReportPdfResult(path, fileSize, pageCount, DateTimeOffset.Now, $"{request.Year}年の月運深掘りレポートを作成しました。{overlapSummary}");
    }

    /// <summary>
    /// Collects decade, annual and month transformations in that order, each tagged with its level
    /// label; the month page table shows rows in exactly this order. A null decade contributes no
    /// rows and is scored against an empty array.
    /// </summary>
    static MonthDetail BuildMonthDetail(ZiweiChart chart, MonthlyRow month, DecadeRow? decade, AnnualRow annual)
    {
        var overlaid = new List<(string Level, SihuaEntry Entry)>();
        if (decade is not null) overlaid.AddRange(decade.Transformations.Select(e => ("大限", e)));
        overlaid.AddRange(annual.FlowTransformations.Select(e => ("流年", e)));
        overlaid.AddRange(month.FlowTransformations.Select(e => ("流月", e)));

        var decadeTransformations = decade?.Transformations ?? Array.Empty<SihuaEntry>();
        var score = MonthOverlapCalculator.Score(month.FlowTransformations, decadeTransformations, annual.FlowTransformations);

        // Pairs each position of the three-way/four-square pattern around the month's branch with
        // the chart palace sitting on that branch.
        var tri = ZiweiCodes.ThreeFangSiZheng(month.Branch)
            .Select(t => (Position: t.Label, t.Branch, Palace: chart.PalaceAt(t.Branch)))
            .ToList();
        return new MonthDetail(overlaid, score, tri);
    }

    /// <summary>
    /// An empty list returns an empty string. Month numbers are list position + 1, and the top
    /// three are picked by score.
    /// </summary>
    static string BuildOverlapSummaryText(IReadOnlyList<MonthDetail> details)
    {
        if (details.Count == 0) return "";
        var scores = details.Select((d, i) => (Month: i + 1, d.Overlap.Score)).ToList();
        var result = MonthOverlapCalculator.SelectTopMonths(scores, 3);
        int maxScore = details[0].Overlap.MaxScore;
        // When every month scores the same, the sentence quotes the first month's score against
        // the first detail's MaxScore, e.g. "2 of 4" for every month.
        return result.AllSameScore
            ? $"今年は各月の重なりが同程度です（各月とも{maxScore}本中{scores[0].Score}本）。"
            : $"大限・流年との重なりが特に強い月：{string.Join("・", result.TopMonths.Select(m => $"第{m}月"))}。";
    }

    /// <summary>
    /// The cover's summary row uses the same overlap text as the returned message. The boxed note
    /// explains how the report relates to the yearly handbook.
    /// </summary>
    static void AddCoverPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, int age, DecadeRow? decade, AnnualRow annual, IReadOnlyList<MonthDetail> details)
    {
        var p = ctx.Palette;
        string overlapSummary = BuildOverlapSummaryText(details);
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "月運深掘りレポート", $"{request.Year}年　{ctx.Profile.Brand}");
                column.Item().PaddingTop(20).AlignCenter().Text($"{request.Year}").FontSize(44).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(4).AlignCenter().Text("年の流月12ヶ月を1か月ずつ深掘り").FontSize(12).FontColor(p.SubInk);
                column.Item().PaddingTop(30).AlignCenter().Text(request.CustomerName + "　様").FontSize(20).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(20).AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                column.Item().PaddingTop(18).Table(table =>
                {
                    table.ColumnsDefinition(c => { c.ConstantColumn(160); c.RelativeColumn(); });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "対象", $"{request.Year}年　流月12ヶ月（{age}歳の1年間）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "収録内容", "大限・流年との四化の重ね読み／三方四正の重ね読み（月ごと）");
                    // Shows the decade's palace, branch and inclusive age range, or a dash when no
                    // decade contains the age.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "当年を含む大限", decade is null ? "－" : $"{decade.PalaceName}（{ZiweiCodes.Kanji(decade.Branch)}・{decade.StartAge}〜{decade.EndAge}歳）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "当年の流年", annual.PalaceName + "（太歳" + ZiweiCodes.Kanji(annual.Branch) + "）");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "大限・流年との重なり", overlapSummary);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", $"{DateTime.Now:yyyy年M月d日}");
                });
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text("本レポートは、年間開運手帳とは別に、これまで大限・流年にしか適用していなかった四化の重ね読み・三方四正の重ね読みを、流月12ヶ月それぞれに広げて整理したものです。吉凶を断定するものではなく、月ごとの過ごし方の目安としてご活用ください。").FontSize(9.6f).LineHeight(1.65f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One table row per monthly row. It repeats the cover's top-month selection so the same months
    /// are named and highlighted.
    /// </summary>
    static void AddYearOverviewPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request, IReadOnlyList<MonthlyRow> monthly, IReadOnlyList<MonthDetail> details)
    {
        var p = ctx.Palette;
        var monthScores = details.Select((d, i) => (Month: i + 1, d.Overlap.Score)).ToList();
        var topMonths = MonthOverlapCalculator.SelectTopMonths(monthScores, 3);
        // With no details there is no MaxScore to read, so 4 is used, matching the note under the
        // table that caps the count at four.
        int maxScore = details.Count > 0 ? details[0].Overlap.MaxScore : 4;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "年間概観", $"{request.Year}年の流月12ヶ月一覧");
                column.Item().PaddingTop(6).Text(topMonths.AllSameScore
                    ? $"今年は各月の重なりが同程度です（各月とも{maxScore}本中{monthScores[0].Score}本）。"
                    : $"大限・流年との重なりが特に強い月：{string.Join("・", topMonths.TopMonths.Select(m => $"第{m}月"))}。").FontSize(9.6f).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.25f)).Table(table =>
                {
                    // Five column widths, one for each of the five header labels below; each data
                    // row must add exactly five cells to stay aligned.
                    table.ColumnsDefinition(c => { c.ConstantColumn(46); c.ConstantColumn(56); c.RelativeColumn(1); c.RelativeColumn(1.4f); c.ConstantColumn(56); });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "月", "流月干支", "宮", "流月四化", "重なり本数" })
                            header.Cell().Background(p.Navy).Padding(4).Text(h).FontSize(8.4f).FontColor(QuestPDF.Helpers.Colors.White).SemiBold();
                    });
                    for (int i = 0; i < monthly.Count; i++)
                    {
                        var month = monthly[i];
                        var detail = details[i];
                        // Top months get a tan background unless all scores are equal; other rows
                        // alternate white and washi. Top month numbers come from list position + 1
                        // and are compared here with month.Month.
                        var bg = !topMonths.AllSameScore && topMonths.TopMonths.Contains(month.Month) ? "#F2EEDE" : (i % 2 == 1 ? p.Washi : "#FFFFFF");
                        // A month with no flow transformations shows a dash instead of an empty
                        // cell.
                        string transformText = month.FlowTransformations.Count == 0 ? "—" : string.Join("・", month.FlowTransformations.Select(t => $"{t.Kind}→{t.PalaceName}"));
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text($"第{month.Month}月").FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(month.MonthStemBranch).FontSize(8.6f).FontColor(p.Navy).SemiBold();
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(month.PalaceName).FontSize(8.2f);
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text(transformText).FontSize(7.8f);
                        // A nonzero count is drawn in enji so overlapping months stand out; zero
                        // stays in the muted colour.
                        table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(4).Text($"{detail.Overlap.Score}/{detail.Overlap.MaxScore}").FontSize(8.4f).FontColor(detail.Overlap.Score > 0 ? p.Enji : p.SubInk).SemiBold();
                    }
                });
                column.Item().PaddingTop(10).Text("重なり本数は、この月の流月四化（最大4件）のうち、当年の流年四化または当年を含む大限の四化と同じ宮に飛んでいるものの本数です（0〜4本）。詳細は各月のページに記載しています。").FontSize(8.4f).FontColor(p.SubInk);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Each month gets its own page: its flow transformations, its overlap score, a table of all
    /// three levels' transformations, the breakdown of overlaps, and the three-way/four-square
    /// palaces.
    /// </summary>
    static void AddMonthPage(IDocumentContainer container, PdfReportContext ctx, ZiweiChart chart, MonthlyRow month, MonthDetail detail, DecadeRow? decade, AnnualRow annual)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, $"流月　第{month.Month}月の深掘り", month.MonthStemBranch + "　" + month.PalaceName);
                column.Item().PaddingTop(10).Text("この月の流月四化").FontSize(9.5f).FontColor(p.SubInk);
                column.Item().PaddingTop(2).Text(month.FlowTransformations.Count == 0 ? "なし" : string.Join("・", month.FlowTransformations.Select(t => $"{t.Kind}→{t.PalaceName}"))).FontSize(11.5f).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(8).Row(row =>
                {
                    row.AutoItem().Text("大限・流年との重なり本数").FontSize(9.5f).FontColor(p.SubInk);
                    row.ConstantItem(10);
                    row.AutoItem().Text($"{detail.Overlap.Score}/{detail.Overlap.MaxScore}").FontSize(12.5f).Bold().FontColor(detail.Overlap.Score > 0 ? p.Enji : p.Navy);
                });

                column.Item().PaddingTop(14).Text("大限・流年との重ね読み").FontSize(11f).SemiBold().FontColor(p.Navy);
                // Without a matching decade the sentence says it could not be determined and names
                // only the annual palace.
                column.Item().PaddingTop(4).Text(decade is null
                    ? $"当年（数え年基準）に対応する大限期は特定できませんでした。当年の流年は{annual.PalaceName}（太歳{ZiweiCodes.Kanji(annual.Branch)}）です。"
                    : $"当年を含む大限は{decade.PalaceName}（{ZiweiCodes.Kanji(decade.Branch)}・{decade.StartAge}〜{decade.EndAge}歳）、当年の流年は{annual.PalaceName}（太歳{ZiweiCodes.Kanji(annual.Branch)}）です。").FontSize(9.4f).LineHeight(1.6f);

                // With no transformations at any level, a single sentence replaces the table,
                // which would otherwise show only its header.
                if (detail.OverlaidTransformations.Count == 0)
                {
                    column.Item().PaddingTop(6).Text("この月・当年・当該大限のいずれにも、四化の記録はありません。").FontSize(9.6f);
                }
                else
                {
                    column.Item().PaddingTop(6).DefaultTextStyle(x => x.LineHeight(1.3f)).Table(table =>
                    {
                        table.ColumnsDefinition(c => { c.ConstantColumn(46); c.RelativeColumn(); c.RelativeColumn(1.4f); });
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "区分", "四化", "飛入先の宮" })
                                header.Cell().Background(p.Navy).Padding(3.5f).Text(h).FontSize(8.4f).FontColor(QuestPDF.Helpers.Colors.White).SemiBold();
                        });
                        for (int i = 0; i < detail.OverlaidTransformations.Count; i++)
                        {
                            var (level, entry) = detail.OverlaidTransformations[i];
                            // Row striping depends only on position, so the level groups run on
                            // without a visual break between them.
                            var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(level).FontSize(8.4f).FontColor(p.Navy).SemiBold();
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text($"{entry.StarName}　{entry.Kind}").FontSize(8.4f);
                            table.Cell().Background(bg).BorderBottom(0.6f).BorderColor(p.Line).Padding(3.5f).Text(entry.PalaceName + "（" + ZiweiCodes.Kanji(entry.Branch) + "）").FontSize(8.2f);
                        }
                    });
                }

                column.Item().PaddingTop(14).Text("重なりの内訳").FontSize(11f).SemiBold().FontColor(p.Navy);
                if (detail.Overlap.Score == 0)
                {
                    column.Item().PaddingTop(4).Text("この月の流月四化は、当年の流年四化・当年を含む大限の四化のいずれとも同じ宮に飛んでいません。").FontSize(9.4f).LineHeight(1.6f);
                }
                else
                {
                    column.Item().PaddingTop(4).Column(box =>
                    {
                        // Only transformations flagged as overlapping are listed; each line names
                        // every decade or annual entry it shares a palace with, joined by commas.
                        foreach (var t in detail.Overlap.Transformations.Where(t => t.IsOverlapping))
                        {
                            string matchText = string.Join("、", t.MatchedWith.Select(m => $"{m.Level}の{m.Entry.Kind}（{m.Entry.StarName}）"));
                            box.Item().PaddingTop(2).Text($"・流月の{t.MonthEntry.Kind}（{t.MonthEntry.StarName}）→{t.MonthEntry.PalaceName}（{ZiweiCodes.Kanji(t.MonthEntry.Branch)}）は、{matchText}と同じ宮です。").FontSize(9.2f).LineHeight(1.5f);
                        }
                    });
                }

                column.Item().PaddingTop(14).Text("三方四正（流月宮を中心に）").FontSize(11f).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(10).Column(box =>
                {
                    // Palaces are listed in the order ThreeFangSiZheng returns their positions.
                    foreach (var (pos, br, pal) in detail.Triangle)
                    {
                        // A palace without major stars is labelled as empty and borrowing from the
                        // opposite palace.
                        string stars = pal.MajorStars.Count > 0 ? string.Join("・", pal.MajorStars.Select(s => s.Label)) : "空宮（対宮借星）";
                        box.Item().PaddingTop(2).Text($"・{pos}　{pal.Name}（{ZiweiCodes.Kanji(br)}）：{stars}").FontSize(9.2f);
                    }
                });
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Restates the report's scope with the customer's name and year, then shows the profile's
    /// disclaimer.
    /// </summary>
    static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, MonthlyDeepReportPdfRequest request)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "ご利用にあたって", null);
                column.Item().PaddingTop(12).Text($"本レポートは、{request.CustomerName} 様の{request.Year}年の流月12ヶ月について、大限・流年との四化の重ね読みと" +
                    "三方四正の重ね読みを、既存の紫微斗数の枠内の計算だけで月単位に整理したものです。吉凶を断定するものではなく、月ごとの過ごし方の目安としてご活用ください。").FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11f).SemiBold().FontColor(p.Enji);
                // The profile's disclaimer is printed first, and a fixed line about reproduction
                // is always added after it.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
