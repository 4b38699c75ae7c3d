/*
 * Registers the report font family once per process. The bundled files (Medium, SemiBold, Bold in
 * that order) are used when they exist under the given folder; otherwise an installed Japanese
 * Mincho font takes their place (IPAex Mincho on Linux, Yu Mincho or MS Mincho on Windows), so
 * Japanese text never falls back to a font without kana and kanji.
 */
using QuestPDF.Drawing;

namespace FortuneKit.Pdf;

public static class PdfFonts
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> Registered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Installed Mincho fonts tried, in order, when none of the bundled files exists.</summary>
    private static readonly string[] InstalledFallbacks =
    [
        "/usr/share/fonts/opentype/ipaexfont-mincho/ipaexm.ttf",
        "/usr/share/fonts/truetype/fonts-japanese-mincho.ttf",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "yumin.ttf"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "yumindb.ttf"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "msmincho.ttc"),
    ];

    /// <summary>
    /// Registers <paramref name="familyName"/> from <paramref name="fileNames"/> in
    /// <paramref name="fontsDirectory"/> (or an installed Mincho). Safe to call from any thread;
    /// only the first call for a family does any work.
    /// </summary>
    public static void EnsureRegistered(string familyName, string fontsDirectory, IReadOnlyList<string> fileNames)
    {
        lock (Gate)
        {
            if (Registered.Contains(familyName)) return;
            var files = fileNames.Select(f => Path.Combine(fontsDirectory, f)).Where(File.Exists).ToList();
            if (files.Count == 0)
                files = InstalledFallbacks.Where(File.Exists).Take(2).ToList();
            if (files.Count == 0)
                throw new FileNotFoundException(
                    $"No Japanese font for {familyName}: put {string.Join(", ", fileNames)} into {fontsDirectory} or install a Mincho font (e.g. fonts-ipaexfont-mincho).");
            foreach (var file in files)
            {
                using var stream = File.OpenRead(file);
                FontManager.RegisterFontWithCustomName(familyName, stream);
            }
            Registered.Add(familyName);
        }
    }
}
