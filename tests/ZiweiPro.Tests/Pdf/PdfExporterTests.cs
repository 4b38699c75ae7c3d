using System.Diagnostics;
using System.Text;
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Pdf;
using ZiweiPro.Tests.Application;

namespace ZiweiPro.Tests.Pdf;

/// <summary>The exporters as App's --export-*-pdf jobs call them; every PDF is read back with pdftotext.</summary>
public class PdfExporterTests
{
    internal const string Svg = "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 400 300' font-family='serif'>"
        + "<rect x='0' y='0' width='400' height='300' fill='#FF0000'/><text x='200' y='150' text-anchor='middle' font-size='40'>命宮図</text></svg>";

    private static readonly ZiweiCalculationEngine Engine = new();

    internal static string TempDir() => Directory.CreateTempSubdirectory("ziwei-pdf-").FullName;

    /// <summary>The text of each page (pdftotext separates pages by form feeds), NFKC-normalised.</summary>
    internal static string[] PageTexts(string pdf)
    {
        var psi = new ProcessStartInfo("pdftotext", ["-enc", "UTF-8", pdf, "-"]) { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using var process = Process.Start(psi)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var pages = text.Normalize(NormalizationForm.FormKC).Split('\f');
        Assert.Equal(PdfPageCounter.Count(pdf), pages.Length - 1);
        return pages[..^1];
    }

    private static string Flat(string text) => text.Replace("\n", "").Replace(" ", "").Replace("\u3000", "");

    private static ReadingOutput Reading(string name = "山田花子") =>
        ReadingUseCaseTests.UseCase().Execute(ReadingUseCaseTests.Request with { DisplayName = name });

    private static ReportExportRequest Request(ReportExportKind kind, string dir, bool trial = false)
    {
        var reading = Reading();
        var lines = new List<ReadingLineDto>
        {
            new("命盤", "命宮", reading.Chart.PalaceAt(reading.Chart.MingBranch).Name, "命宮の所見"),
            new("大限", "第1大限", "大限の宮", "10年の流れ"),
            new("流年", "今年", "流年の宮", "1年の流れ"),
        };
        return new ReportExportRequest("山田花子", "総合鑑定", reading.RuleSetDisplayName, reading.ReadingText, lines, dir, kind,
            null, [Svg, Svg, Svg, Svg], trial, null, null, reading.Chart.Lunar.Format(), null, null, null);
    }

    [Theory]
    [InlineData(ReportExportKind.Standard, "標準版鑑定書", "標準版総合鑑定")]
    [InlineData(ReportExportKind.Summary, "要約版鑑定書", "要約版鑑定書")]
    [InlineData(ReportExportKind.AnnualFortune, "流年運勢レポート", "運勢の読み解き")]
    [InlineData(ReportExportKind.Lifetime, "一生鑑定書", "大限十期全展開")]
    public void Sample_report_of_each_kind_is_written_with_cover_reading_and_closing(ReportExportKind kind, string label, string marker)
    {
        var result = new ZiweiPdfReportExporter().ExportAsync(Request(kind, TempDir())).GetAwaiter().GetResult();

        Assert.Contains(label, Path.GetFileName(result.OutputPath));
        var pages = PageTexts(result.OutputPath).Select(Flat).ToArray();
        Assert.Contains("紫微斗数鑑定書", pages[0]);
        Assert.Contains("山田花子様", pages[0]);
        Assert.Contains(pages, p => p.Contains(marker));
        Assert.Contains("命盤の総論", pages[^1]);
        Assert.Contains(Flat(ZiweiBranding.DefaultProfile.Disclaimer)[..20], string.Concat(pages[^2..]));
        Assert.DoesNotContain(pages, p => p.Contains("体験版"));
    }

    [Fact]
    public void Compatibility_report_of_two_charts_shows_both_names_and_the_score_chart()
    {
        var a = Reading("山田花子").Chart;
        var b = Reading("佐藤一郎").Chart;
        var compatibility = Engine.Analyze(a, b);
        var lines = compatibility.Themes.Select(t => new ReadingLineDto("相性", t.Theme, $"{t.Score}点（{t.Grade}）", t.Point)).ToList();
        var text = $"【総合所見】\n{compatibility.Summary}\n【相性の傾向】\n{compatibility.ComplementNote}";
        var request = new ReportExportRequest("山田花子様＆佐藤一郎様", "相性鑑定", "標準", text, lines, TempDir(),
            ReportExportKind.Compatibility, null, [Svg], false, null, null, null, null, null, null);

        var result = new ZiweiPdfReportExporter().ExportAsync(request).GetAwaiter().GetResult();

        Assert.Contains("相性鑑定書", Path.GetFileName(result.OutputPath));
        var all = Flat(string.Concat(PageTexts(result.OutputPath)));
        Assert.Contains("山田花子様&佐藤一郎様", all);
        Assert.Contains("命宮図", all);
        Assert.Contains(Flat(compatibility.Themes[0].Theme), all);
        Assert.Contains(Flat(compatibility.Summary)[..10], all);
    }

    [Fact]
    public void Trial_report_is_watermarked_on_every_page_and_the_preview_has_one_png_per_pdf_page()
    {
        var exporter = new ZiweiPdfReportExporter();
        var request = Request(ReportExportKind.Standard, TempDir(), trial: true);

        var pdf = PageTexts(exporter.ExportAsync(request).GetAwaiter().GetResult().OutputPath);
        var previews = exporter.RenderPagesAsync(request).GetAwaiter().GetResult();

        Assert.All(pdf, p => Assert.Contains("体験版SAMPLE", Flat(p)));
        Assert.All(pdf, p => Assert.Contains("【体験版・SAMPLE】", p));
        Assert.Equal(pdf.Length, previews.Count);
        Assert.All(previews, png => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]));
    }

    [Fact]
    public void Calendar_pdf_has_cover_twelve_or_more_month_pages_and_closing()
    {
        var chart = Reading().Chart;
        var result = new KoyomiCalendarPdfExporter(Engine).Export(new KoyomiCalendarPdfRequest("山田花子", 2026, chart, TempDir(), null, false, null));

        var pages = PageTexts(result.OutputPath).Select(Flat).ToArray();
        Assert.Equal(result.PageCount, pages.Length);
        Assert.True(pages.Length >= 2 + Engine.BuildMonthlyFortunes(chart, 2026).Count);
        Assert.Contains("旧暦・流月流日暦", pages[0]);
        Assert.Contains("2026", pages[0]);
    }

    [Fact]
    public void Takujitsu_pdf_scans_the_days_from_the_start_date_for_the_purpose()
    {
        var chart = Reading().Chart;
        var from = new DateOnly(2026, 4, 1);
        var result = new TakujitsuReportPdfExporter(Engine).Export(new TakujitsuReportPdfRequest("山田花子", "引越し", from, 30, chart, TempDir(), null, false, null));

        var all = Flat(string.Concat(PageTexts(result.OutputPath)));
        Assert.Equal(ZiweiTakujitsuScanner.Scan(Engine, chart, from, 30).Count(c => c.Mark == "◎"), result.RecommendedCount);
        Assert.Contains("引越しにむけた日取りの参考資料", all);
        Assert.Contains("候補日一覧", all);
    }

    [Fact]
    public void Techo_pdf_has_the_year_overview_and_month_pages()
    {
        var chart = Reading().Chart;
        var result = new KaiunTechoPdfExporter(Engine).Export(new KaiunTechoPdfRequest("山田花子", 2026, chart, TempDir(), null, false, null));

        var pages = PageTexts(result.OutputPath).Select(Flat).ToArray();
        Assert.Equal(result.PageCount, pages.Length);
        Assert.Contains("年間開運手帳", pages[0]);
        Assert.Contains(pages, p => p.Contains("この手帳の使い方"));
        Assert.True(pages.Length > Engine.BuildMonthlyFortunes(chart, 2026).Count);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(6)]
    public void Family_pdf_pairs_every_member_with_every_other(int count)
    {
        string[] names = ["山田花子", "山田太郎", "山田次郎", "山田三郎", "山田桜", "山田梅"];
        var members = names.Take(count).Select(n => new FamilyMatrixMember(n, Reading(n).Chart)).ToList();

        var result = new FamilyMatrixPdfExporter(Engine).Export(new FamilyMatrixPdfRequest("ご家族", members, TempDir(), null, false, null));

        Assert.Equal(count * (count - 1) / 2, result.PairCount);
        var all = Flat(string.Concat(PageTexts(result.OutputPath)));
        Assert.All(members, m => Assert.Contains(m.DisplayName, all));
        Assert.Contains("相性マトリクス", all);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("kinari-sumi")]
    public void Monthly_pdf_has_a_page_per_month_in_any_design_theme(string? theme)
    {
        var chart = Reading().Chart;
        var result = new MonthlyDeepReportPdfExporter(Engine).Export(new MonthlyDeepReportPdfRequest("山田花子", 2026, chart, TempDir(), null, false, theme));

        var pages = PageTexts(result.OutputPath).Select(Flat).ToArray();
        Assert.Equal(result.PageCount, pages.Length);
        Assert.Contains("月運深掘りレポート", pages[0]);
        Assert.Equal(Engine.BuildMonthlyFortunes(chart, 2026).Count, pages.Count(p => p.Contains("の深掘り") && p.Contains("流月第")));
    }

    [Fact]
    public void Monthly_pdf_without_customer_name_returns_empty_path_and_reason_as_App_expects()
    {
        var dir = TempDir();
        var result = new MonthlyDeepReportPdfExporter(Engine).Export(new MonthlyDeepReportPdfRequest(" ", 2026, Reading().Chart, dir, null, false, null));

        Assert.Equal("", result.OutputPath);
        Assert.NotEmpty(result.Message);
        Assert.Empty(Directory.GetFiles(dir));
    }
}
