using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace ZiweiPro.Tests.Pdf;

/// <summary>The page-flow rules the reports rest on, through the QuestPDF replacement in stubs/.</summary>
public class LayoutRulesTests
{
    static LayoutRulesTests() => PdfFonts.EnsureRegistered("ZiweiMincho", Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), ["ShipporiMincho-Medium.ttf"]);

    private static Document OnePage(Action<IContainer> content) => Document.Create(c => c.Page(page =>
    {
        page.Margin(20);
        page.DefaultTextStyle(x => x.FontFamily("ZiweiMincho").FontSize(10));
        content(page.Content());
    }));

    private static string[] Pages(Document document)
    {
        var path = Path.Combine(PdfExporterTests.TempDir(), "layout.pdf");
        document.GeneratePdf(path);
        return PdfExporterTests.PageTexts(path);
    }

    [Fact]
    public void Long_table_splits_between_rows_and_repeats_its_header_on_each_page()
    {
        var pages = Pages(OnePage(c => c.Table(t =>
        {
            t.ColumnsDefinition(d => { d.ConstantColumn(60); d.RelativeColumn(); });
            t.Header(h => { h.Cell().Text("番号列"); h.Cell().Text("内容列"); });
            for (var i = 1; i <= 120; i++) { t.Cell().Padding(3).Text($"行{i}"); t.Cell().Padding(3).Text("流月の内容"); }
        })));

        Assert.True(pages.Length >= 2);
        Assert.All(pages, p => Assert.Contains("番号列", p));
        var rows = pages.SelectMany(p => p.Split('\n')).Where(l => l.StartsWith("行")).ToList();
        Assert.Equal(Enumerable.Range(1, 120).Select(i => $"行{i}"), rows);
    }

    [Fact]
    public void ShowEntire_moves_a_block_that_does_not_fit_to_the_next_page_whole()
    {
        Document Build(bool entire) => OnePage(c => c.Column(col =>
        {
            col.Item().Height(720).Text("前置き");
            var block = entire ? col.Item().ShowEntire() : col.Item();
            block.Column(b => { for (var i = 1; i <= 6; i++) b.Item().Text($"塊{i}").FontSize(14); });
        }));

        Assert.Contains("塊1", Pages(Build(false))[0]);
        var pages = Pages(Build(true));
        Assert.DoesNotContain("塊", pages[0]);
        Assert.Contains("塊6", pages[1]);
    }

    [Fact]
    public void Japanese_text_wraps_per_character_inside_its_width()
    {
        var text = string.Concat(Enumerable.Repeat("命宮に紫微星が入り指導力を発揮する", 8));
        var png = OnePage(c => c.Width(150).Text(text).FontSize(10)).GenerateImages(new ImageGenerationSettings { RasterDpi = 72 }).Single();

        using var bitmap = SKBitmap.Decode(png);
        bool Inked(int x, int y) => bitmap.GetPixel(x, y).Red < 128;
        var inkedRows = Enumerable.Range(0, bitmap.Height).Where(y => Enumerable.Range(20, 150).Any(x => Inked(x, y))).ToList();
        Assert.True(inkedRows.Max() - inkedRows.Min() > 12 * 7, "136 characters at 15 a line take 9 lines of 12 pt");
        Assert.DoesNotContain(Enumerable.Range(172, bitmap.Width - 172), x => Enumerable.Range(0, bitmap.Height).Any(y => Inked(x, y)));
    }

    [Fact]
    public void Svg_is_drawn_at_the_available_width_with_its_text_in_the_registered_font()
    {
        var document = OnePage(c => c.Width(200).Svg(PdfExporterTests.Svg));

        Assert.Contains("命宮図", Pages(document)[0]);
        using var bitmap = SKBitmap.Decode(document.GenerateImages(new ImageGenerationSettings { RasterDpi = 72 }).Single());
        Assert.Equal(SKColors.Red, bitmap.GetPixel(30, 30));
        Assert.Equal(SKColors.Red, bitmap.GetPixel(215, 165));
        Assert.Equal(SKColors.White, bitmap.GetPixel(225, 30));
        Assert.Equal(SKColors.White, bitmap.GetPixel(30, 175));
    }
}
