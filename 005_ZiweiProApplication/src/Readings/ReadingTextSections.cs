/*
 * Split reads the text line by line and yields each heading with its trimmed body. Lines before
 * the first heading are discarded. Text with no heading yields nothing.
 */
namespace ZiweiPro.Application.Readings;

/// <summary>ExecuteReadingUseCase が生成する【見出し】グルーピングの平坦な鑑定テキストを
/// 見出しごとの (Heading, Body) に分割する共通変換（モーダル・プレゼン原稿で共用）。</summary>
public static class ReadingTextSections
{
    public static IEnumerable<(string Heading, string Body)> Split(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        string? heading = null;
        var body = new System.Text.StringBuilder();
        foreach (var line in lines)
        {
            // A line counts as a heading when it starts with '【' and contains '】'.
            if (line.StartsWith('【') && line.Contains('】'))
            {
                if (heading is not null) yield return (heading, body.ToString().Trim());
                heading = line.Trim();
                body.Clear();
            }
            else
            {
                body.AppendLine(line);
            }
        }
        // The last section has no following heading, so it is yielded here after the loop.
        if (heading is not null) yield return (heading, body.ToString().Trim());
    }
}
