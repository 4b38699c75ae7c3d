/*
 * Writes the reading itself as an editable document: the reading text followed by the chart's report
 * lines grouped under their Group, as UTF-8 plain text (.txt) or as RTF (.rtf) that a word processor
 * opens with the Japanese intact, every non-ASCII character being written as an RTF \uN? escape.
 * The file goes into OutputDirectory under the customer's name and a timestamp. A failure to write
 * returns an empty OutputPath with the reason in Message instead of throwing.
 */
using System.Text;
using FortuneKit.Application.Operations;

namespace ZiweiPro.Application.Operations;

public enum TextReportFormat
{
    Text,
    Rtf
}

public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}

public sealed record TextReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    TextReportFormat Format,
    PractitionerProfile? Profile);

public sealed record TextReportExportResult(string OutputPath, long BytesWritten, string Message);

public sealed class TextReportExporter : ITextReportExporter
{
    public TextReportExportResult Export(TextReportExportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            return new TextReportExportResult("", 0, "出力先フォルダが指定されていません。");
        }
        var profile = request.Profile ?? ZiweiBranding.DefaultProfile;
        // Each block is (text, isHeading); the two formats only differ in how they write them.
        var blocks = new List<(string Text, bool Heading)>
        {
            ($"{request.CustomerName} 様　{request.Theme}", true),
            ($"流派：{request.RuleSetName}\n作成日：{DateTime.Now:yyyy年M月d日}\n鑑定：{profile.Brand}　{profile.PractitionerName}".TrimEnd(), false),
            ("鑑定文", true),
            (request.ReadingText.Trim(), false),
        };
        foreach (var group in request.SummaryLines.GroupBy(l => l.Group))
        {
            blocks.Add((group.Key, true));
            blocks.Add((string.Join("\n", group.Select(l =>
                $"・{l.Label}：{l.Value}" + (string.IsNullOrWhiteSpace(l.Note) ? "" : $"（{l.Note}）"))), false));
        }
        blocks.Add(("免責事項", true));
        blocks.Add((profile.Disclaimer, false));

        bool rtf = request.Format == TextReportFormat.Rtf;
        string fileName = SafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_鑑定文.{(rtf ? "rtf" : "txt")}");
        string path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            Directory.CreateDirectory(request.OutputDirectory);
            if (rtf)
            {
                // RTF is 7-bit: all Japanese travels in the escapes, so plain ASCII bytes are written.
                File.WriteAllText(path, BuildRtf(blocks), Encoding.ASCII);
            }
            else
            {
                var text = string.Join(Environment.NewLine + Environment.NewLine,
                    blocks.Select(b => b.Heading ? "■ " + b.Text : b.Text.Replace("\n", Environment.NewLine)));
                File.WriteAllText(path, text + Environment.NewLine, new UTF8Encoding(true));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TextReportExportResult("", 0, $"鑑定文を書き出せませんでした：{ex.Message}");
        }
        long bytes = new FileInfo(path).Length;
        return new TextReportExportResult(path, bytes,
            $"鑑定文を{(rtf ? "RTF" : "テキスト")}形式で書き出しました（{bytes:N0}バイト）。");
    }

    private static string BuildRtf(IEnumerable<(string Text, bool Heading)> blocks)
    {
        var sb = new StringBuilder();
        // Charset 128 (Shift_JIS) with a Mincho font tells Word which font to pick for the text;
        // the \uN? escapes carry the characters themselves, and \uc1 says one fallback char follows.
        sb.Append(@"{\rtf1\ansi\ansicpg932\deff0\uc1{\fonttbl{\f0\froman\fcharset128 MS Mincho;}}").Append("\r\n");
        sb.Append(@"\f0\fs21").Append("\r\n");
        foreach (var (text, heading) in blocks)
        {
            sb.Append(heading ? @"{\pard\sb240\sa120\b\fs26 " : @"{\pard\sa120\sl360\slmult1 ");
            sb.Append(RtfEscape(text)).Append(@"\par}").Append("\r\n");
        }
        return sb.Append('}').ToString();
    }

    /// <summary>
    /// Escapes \ { } and writes each UTF-16 unit above 0x7F as \uN? with N as a signed 16-bit
    /// number (RTF's rule), so あ becomes \u12354? and a character past U+7FFF a negative N.
    /// </summary>
    private static string RtfEscape(string text)
    {
        var sb = new StringBuilder(text.Length * 4);
        foreach (char c in text.Replace("\r\n", "\n"))
        {
            switch (c)
            {
                case '\\': sb.Append(@"\\"); break;
                case '{': sb.Append(@"\{"); break;
                case '}': sb.Append(@"\}"); break;
                case '\n': sb.Append(@"\line "); break;
                case '\t': sb.Append(@"\tab "); break;
                default:
                    if (c < 0x80) sb.Append(c);
                    else sb.Append(@"\u").Append((short)c).Append('?');
                    break;
            }
        }
        return sb.ToString();
    }

    private static string SafeFileName(string name)
        => string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
}
