using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Tests.Exports;

public class TextExportTests
{
    // --export-text: the reading and the report lines come back intact from .txt and from .rtf.
    [Theory]
    [InlineData(TextReportFormat.Text, ".txt")]
    [InlineData(TextReportFormat.Rtf, ".rtf")]
    public void ExportText_WritesReadingAndLinesReadableBack(TextReportFormat format, string extension)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var lines = new List<ReadingLineDto> { new("命盤", "命宮", "紫微・天府", "寅宮"), new("命盤", "五行局", "水二局", "") };
        var result = new TextReportExporter().Export(new TextReportExportRequest(
            "サンプル 太郎", "総合鑑定", "標準（旧正月・飛星派）", "【総合所見】\n紫微星が命宮に坐します {注}。", lines, dir, format, null));

        Assert.EndsWith(extension, result.OutputPath);
        var bytes = File.ReadAllBytes(result.OutputPath);
        Assert.Equal(bytes.Length, result.BytesWritten);
        string text = Encoding.UTF8.GetString(bytes);
        if (format == TextReportFormat.Rtf)
        {
            Assert.StartsWith(@"{\rtf1", text);
            Assert.All(bytes, b => Assert.True(b < 0x80));
            // Undo the RTF escapes the way a reader does: \uN? is UTF-16 unit N (signed), \{ \} \\ are literal.
            text = Regex.Replace(text, @"\\u(-?\d+)\?", m => ((char)(ushort)short.Parse(m.Groups[1].Value)).ToString())
                .Replace(@"\line ", "\n").Replace(@"\{", "{").Replace(@"\}", "}");
        }
        Assert.Contains("サンプル 太郎 様", text);
        Assert.Contains("紫微星が命宮に坐します {注}。", text);
        Assert.Contains("・命宮：紫微・天府（寅宮）", text);
        Assert.Contains("・五行局：水二局", text);
        Assert.Contains(ZiweiBranding.DefaultProfile.Disclaimer, text);
    }

    [Fact]
    public void ExportText_UnwritableDirectory_ReturnsEmptyPathWithMessage()
    {
        var file = Path.GetTempFileName();
        var result = new TextReportExporter().Export(new TextReportExportRequest(
            "太郎", "総合鑑定", "標準", "本文", [], Path.Combine(file, "sub"), TextReportFormat.Text, null));
        Assert.Equal("", result.OutputPath);
        Assert.NotEmpty(result.Message);
    }
}

public class PremiumBatchPlanningTests
{
    [Theory]
    [InlineData(null, "Techo,Diff,Monthly")]
    [InlineData(" ", "Techo,Diff,Monthly")]
    [InlineData("monthly, TECHO,monthly", "Monthly,Techo")]
    [InlineData("diff,unknown,手帳", "Diff,Techo")]
    [InlineData("unknown", "")]
    public void Parse_ReadsKindsInOrder(string? text, string expected)
        => Assert.Equal(expected, string.Join(",", PremiumBatchKinds.Parse(text)));

    [Fact]
    public void SelectTargets_SkipsNoBirthDateByNameAndFiltersIds()
    {
        var customers = new (string, string, DateOnly, TimeOnly?, Gender)[]
        {
            ("c1", "一郎", new DateOnly(1980, 1, 2), null, Gender.Male),
            ("c2", "二郎", default, null, Gender.Male),
            ("c3", "花子", new DateOnly(1990, 3, 4), new TimeOnly(8, 0), Gender.Female),
        };
        var all = PremiumBatchPlanner.SelectTargets(customers, null);
        Assert.Equal(["c1", "c3"], all.Targets.Select(t => t.CustomerId));
        Assert.Equal(new TimeOnly(12, 0), all.Targets[0].BirthTime);
        Assert.Equal(["二郎"], all.SkippedNames);

        var picked = PremiumBatchPlanner.SelectTargets(customers, ["c3", "c2"]);
        Assert.Equal(["c3"], picked.Targets.Select(t => t.CustomerId));
        Assert.Equal(["二郎"], picked.SkippedNames);
        Assert.Empty(PremiumBatchPlanner.SelectTargets(customers, ["c3"]).SkippedNames);
    }
}
