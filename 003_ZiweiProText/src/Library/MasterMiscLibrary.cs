/*
 * Supplies the readings for the chart's life master (命主, the seven possible stars), its body
 * master (身主, the six possible stars) and each major star when strong (廟旺) or weak (陥), in
 * categories 命主, 身主 and 廟旺. Each finder searches its own category and returns null for a star
 * or tier it does not hold.
 */
namespace ZiweiPro.Text.Library;

public static class MasterMiscLibrary
{
    private static readonly string[] LifeMasters = ["貪狼", "巨門", "禄存", "文曲", "廉貞", "武曲", "破軍"];
    private static readonly string[] BodyMasters = ["火星", "天相", "天梁", "天同", "天機", "文昌"];

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? FindLifeMaster(string star) => Find("命主", star);

    public static PremiumReadingEntry? FindBodyMaster(string star) => Find("身主", star);

    public static PremiumReadingEntry? FindBrightness(string star, string tier) => Find("廟旺", star + "×" + tier);

    private static PremiumReadingEntry? Find(string category, string key)
        => All.FirstOrDefault(e => e.Category == category && e.Key == key);

    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        LifeMasters.Select(s => new PremiumReadingEntry("命主", s, $"命主「{s}」の深読み",
                $"命主の{s}は、{ReadingMaster.StarEssence(s)}を先天の支えとして授けます。中年期までは、この持ち味を軸に道を選ぶと迷いが減ります。"))
            .Concat(BodyMasters.Select(s => new PremiumReadingEntry("身主", s, $"身主「{s}」の深読み",
                $"身主の{s}は、{ReadingMaster.StarEssence(s)}を後天の支えとして授けます。中年期以降は、この持ち味を育てるほど人生が安定します。")))
            .Concat(StarDomainLibrary.MajorStars.SelectMany(s => new[]
            {
                new PremiumReadingEntry("廟旺", s + "×強い時", $"廟旺「{s}が強い時」の深読み",
                    $"{s}が廟旺で力を得ている時は、{ReadingMaster.StarEssence(s)}が素直に長所として表れます。遠慮せず表に出すほど運が伸びます。"),
                new PremiumReadingEntry("廟旺", s + "×弱い時", $"廟旺「{s}が弱い時」の深読み",
                    $"{s}が陥で力を落としている時は、持ち味が課題として出やすくなります。{ReadingMaster.StarAdvice(s)}。"),
            }))
            .ToList();
}
