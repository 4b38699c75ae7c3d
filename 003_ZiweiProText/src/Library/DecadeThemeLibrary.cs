/*
 * Supplies two readings (意味, 過ごし方) for a ten-year period spent in each palace, category
 * 大限テーマ, key "palace×aspect". Find returns null for an unknown palace or aspect.
 */
namespace ZiweiPro.Text.Library;

public static class DecadeThemeLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string palace, string aspect)
        => All.FirstOrDefault(e => e.Key == palace + "×" + aspect);

    private static readonly IReadOnlyList<PremiumReadingEntry> All = PalaceDepthLibrary.PalaceHints.SelectMany(p => new[]
    {
        new PremiumReadingEntry("大限テーマ", p.Name + "×意味", $"大限×{p.Name}「意味」の深読み",
            $"大限が{p.Name}を巡る10年は、{ReadingMaster.PalaceMeaning(p.Name)}が人生の主舞台になります。この領域での選択が、次の10年の土台をつくります。"),
        new PremiumReadingEntry("大限テーマ", p.Name + "×過ごし方", $"大限×{p.Name}「過ごし方」の深読み",
            $"この10年は、{p.Hint}ことを意識して過ごすと、巡りを活かしやすくなります。"),
    }).ToList();
}
