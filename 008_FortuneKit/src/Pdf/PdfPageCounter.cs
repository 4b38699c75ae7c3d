/*
 * Counts the pages of a written PDF by its page objects ("/Type /Page", not "/Pages"). The reports
 * are written without object streams, so every page dictionary is readable as plain text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FortuneKit.Pdf;

public static partial class PdfPageCounter
{
    [GeneratedRegex(@"/Type\s*/Page(?![A-Za-z])")]
    private static partial Regex PageObject();

    public static int Count(string pdfPath) =>
        PageObject().Count(Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath)));
}
