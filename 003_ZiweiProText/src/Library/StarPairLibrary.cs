/*
 * Sorts the fourteen major stars into four star families and supplies one compatibility reading per
 * pair of families, category 主星系統の相性, key "familyA×familyB" in family order. GroupOf gives a
 * star's family, or null for null or a star outside the fourteen. Find accepts the two families in
 * either order and returns null for an unknown family.
 */
namespace ZiweiPro.Text.Library;

public static class StarPairLibrary
{
    private static readonly (string Group, string Nature, string[] Stars)[] Groups =
    [
        ("紫府廉武相系", "統率・管理・実務で場を固める", ["紫微", "天府", "廉貞", "武曲", "天相"]),
        ("殺破狼系", "変化と開拓で道を切り開く", ["七殺", "破軍", "貪狼"]),
        ("機月同梁系", "計画と支えで安定を育てる", ["天機", "太陰", "天同", "天梁"]),
        ("巨日系", "言葉と発信で人を照らす", ["巨門", "太陽"]),
    ];

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static string? GroupOf(string? starName)
        => Groups.FirstOrDefault(g => g.Stars.Contains(starName)).Group;

    public static PremiumReadingEntry? Find(string groupA, string groupB)
        => All.FirstOrDefault(e => e.Key == groupA + "×" + groupB || e.Key == groupB + "×" + groupA);

    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        Groups.SelectMany((a, i) => Groups.Skip(i).Select(b => new PremiumReadingEntry(
            "主星系統の相性", a.Group + "×" + b.Group, $"主星系統の相性「{a.Group}×{b.Group}」",
            a.Group == b.Group
                ? $"同じ{a.Group}同士で、{a.Nature}という価値観が近く息が合いやすい組み合わせです。似た弱点が重なりやすいので、互いに休む時と引く時を決めておくと長続きします。"
                : $"{a.Group}（{a.Nature}）と{b.Group}（{b.Nature}）が補い合う組み合わせです。ペースの違いを役割分担として活かすと関係が安定します。"))).ToList();
}
