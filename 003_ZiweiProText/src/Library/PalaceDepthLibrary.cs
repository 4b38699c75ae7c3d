/*
 * Supplies four readings per palace (本質, 仕事場面, 対人場面, 整え方), category 宮位深読み, key
 * "palace×theme". Palaces and their keeping hints are shared with the other libraries keyed by
 * palace. Find returns null for an unknown palace or theme.
 */
namespace ZiweiPro.Text.Library;

public static class PalaceDepthLibrary
{
    /// <summary>The twelve canonical palace names in palace order, each with how to keep it well.</summary>
    internal static readonly (string Name, string Hint)[] PalaceHints =
    [
        ("命宮", "自分の軸と方向性を言葉にし、主体的に選ぶ"), ("兄弟宮", "身近な仲間と助け合い、協力の輪を育てる"),
        ("夫妻宮", "パートナーと気持ちを言葉で分かち合う"), ("子女宮", "後進や子供を育て、創る楽しみを持つ"),
        ("財帛宮", "収入と支出の流れを見える化し、稼ぐ柱を太くする"), ("疾厄宮", "休息と検診を先に予定へ入れ、心身を整える"),
        ("遷移宮", "外へ出て新しい縁と機会に触れる"), ("交友宮", "付き合う人を選び、信頼できる人脈を育てる"),
        ("官禄宮", "役割と実績を積み、専門性を磨く"), ("田宅宮", "住まいと家庭の土台を整え、蓄えを守る"),
        ("福徳宮", "心が満たされる時間と価値観を大切にする"), ("父母宮", "目上や上司との縁を大切にし、受け継ぐものを活かす"),
    ];

    internal static readonly string[] Palaces = PalaceHints.Select(p => p.Name).ToArray();

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string palace, string theme)
        => All.FirstOrDefault(e => e.Key == palace + "×" + theme);

    private static readonly IReadOnlyList<PremiumReadingEntry> All = PalaceHints.SelectMany(p =>
    {
        var meaning = ReadingMaster.PalaceMeaning(p.Name);
        return new[]
        {
            ("本質", $"{p.Name}は{meaning}を映す宮です。ここに入る星と四化が、この領域の質を決めます。"),
            ("仕事場面", $"{p.Name}（{meaning}）の星は、仕事の場面では働き方や評価に表れます。"),
            ("対人場面", $"{p.Name}（{meaning}）の星は、対人の場面では相手との距離感や接し方に表れます。"),
            ("整え方", $"{p.Name}を整えるには、{p.Hint}ことが助けになります。"),
        }.Select(t => new PremiumReadingEntry("宮位深読み", p.Name + "×" + t.Item1, $"宮位深読み「{p.Name}×{t.Item1}」", t.Item2));
    }).ToList();
}
