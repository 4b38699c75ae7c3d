/*
 * Colour themes of the PDF reports. A palette has seven colours; Line, the rule colour of table
 * rows and boxes, is the light GoldLight tone. ReportDesignThemes holds the standard themes that
 * every edition offers and resolves an id to one of them, the first (classic) for null or unknown.
 */
namespace FortuneKit.Pdf;

/// <summary>Navy = headings and table headers, Enji = accent rules, Gold = thin rules, GoldLight =
/// bands and row rules, Washi = card background, Ink = body text, SubInk = secondary text.</summary>
public sealed record PdfPalette(string Navy, string Enji, string Gold, string GoldLight, string Washi, string Ink, string SubInk)
{
    public string Line => GoldLight;
}

public sealed record ReportDesignTheme(string Id, string Label, PdfPalette Palette, string CoverImage, string WatermarkColor, bool PremiumDesignOnly);

public static class ReportDesignThemes
{
    public static ReportDesignTheme Classic { get; } = new(
        "classic", "紺×金（標準）",
        new PdfPalette("#1F2F55", "#8E2F2F", "#B08D3C", "#E4D8B8", "#F8F4EA", "#1E1E24", "#4B5060"),
        "", "#F4EFE2", false);

    public static ReportDesignTheme Enji { get; } = new(
        "enji", "臙脂×生成り",
        new PdfPalette("#6E2233", "#9C3A2E", "#A8864A", "#E8D5CC", "#FBF5F0", "#2A1A1C", "#5E4A4C"),
        "", "#F7ECE7", false);

    public static ReportDesignTheme Sumi { get; } = new(
        "sumi", "墨×銀鼠",
        new PdfPalette("#2B2B2E", "#5C5C66", "#8A8A93", "#DADADF", "#F6F6F4", "#1A1A1C", "#55555C"),
        "", "#F1F1EF", false);

    /// <summary>The standard themes, default first.</summary>
    public static IReadOnlyList<ReportDesignTheme> All { get; } = [Classic, Enji, Sumi];

    /// <summary>The theme with this id (case-insensitive); the default theme for null or unknown ids.</summary>
    public static ReportDesignTheme Resolve(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Classic;
}
