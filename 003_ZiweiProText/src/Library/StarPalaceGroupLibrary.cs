/*
 * Supplies one reading per major star and palace group, category 主星×宮グループ, key "star×group".
 * PalaceToGroup maps the twelve palaces, in palace order, to three groups: 自我系 (the self),
 * 社会系 (money, work, outside world, home) and 六親系 (kin and friends). FindByPalace looks the
 * palace's group up first; an unmapped palace or an unknown star gives null.
 */
namespace ZiweiPro.Text.Library;

public static class StarPalaceGroupLibrary
{
    /// <summary>Insertion-ordered: its key order is the palace order callers list.</summary>
    public static IReadOnlyDictionary<string, string> PalaceToGroup { get; } = new OrderedDictionary<string, string>
    {
        ["命宮"] = "自我系", ["兄弟宮"] = "六親系", ["夫妻宮"] = "六親系", ["子女宮"] = "六親系",
        ["財帛宮"] = "社会系", ["疾厄宮"] = "自我系", ["遷移宮"] = "社会系", ["交友宮"] = "六親系",
        ["官禄宮"] = "社会系", ["田宅宮"] = "社会系", ["福徳宮"] = "自我系", ["父母宮"] = "六親系",
    };

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string star, string group)
        => All.FirstOrDefault(e => e.Key == star + "×" + group);

    public static PremiumReadingEntry? FindByPalace(string star, string palace)
        => PalaceToGroup.TryGetValue(palace, out var group) ? Find(star, group) : null;

    private static string Body(string star, string group)
    {
        var palaces = string.Join("・", PalaceToGroup.Where(p => p.Value == group).Select(p => p.Key));
        return group switch
        {
            "自我系" => $"{star}が自分自身を映す宮（{palaces}）に入ると、{ReadingMaster.StarEssence(star)}が性格と心身の土台になります。{ReadingMaster.StarAdvice(star)}。",
            "社会系" => $"{star}が社会との接点を映す宮（{palaces}）に入ると、{ReadingMaster.StarForTheme(star, "仕事")}。{ReadingMaster.StarForTheme(star, "金運")}。",
            _ => $"{star}が人との縁を映す宮（{palaces}）に入ると、家族や仲間との関わりに{ReadingMaster.StarEssence(star)}の色が出ます。{ReadingMaster.StarForTheme(star, "恋愛")}。",
        };
    }

    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        StarDomainLibrary.MajorStars.SelectMany(s => PalaceToGroup.Values.Distinct().Select(g =>
            new PremiumReadingEntry("主星×宮グループ", s + "×" + g, $"主星×宮グループ「{s}×{g}」の深読み", Body(s, g)))).ToList();
}
