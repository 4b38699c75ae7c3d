/*
 * Supplies two readings (本質, 活かし方) for each of the eight lucky assistant stars, category
 * 補助星, key "star×aspect". The essence comes from ReadingMaster. Find returns null for any other
 * pair.
 */
namespace ZiweiPro.Text.Library;

public static class AssistStarLibrary
{
    private static readonly (string Star, string Use)[] Stars =
    [
        ("左輔", "頼れる右腕を持ち、自分も人の支えになる"), ("右弼", "人と人をつなぐ役を引き受ける"),
        ("文昌", "学びと資格を積み、文章で伝える"), ("文曲", "表現や芸の場を持ち、言葉に華を添える"),
        ("天魁", "目上の引き立てを素直に受ける"), ("天鉞", "陰で助けてくれる縁に感謝を返す"),
        ("禄存", "収入を守る仕組みを作り、堅実に積み上げる"), ("天馬", "移動と変化を好機として動く"),
    ];

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string star, string aspect)
        => All.FirstOrDefault(e => e.Key == star + "×" + aspect);

    private static readonly IReadOnlyList<PremiumReadingEntry> All = Stars.SelectMany(s => new[]
    {
        new PremiumReadingEntry("補助星", s.Star + "×本質", $"補助星「{s.Star}」の本質",
            $"{s.Star}は{ReadingMaster.StarEssence(s.Star)}を表す星です。入った宮の分野に、その後押しが加わります。"),
        new PremiumReadingEntry("補助星", s.Star + "×活かし方", $"補助星「{s.Star}」の活かし方",
            $"{s.Star}の力は、{s.Use}ことで活きてきます。"),
    }).ToList();
}
