/*
 * Supplies one reading per transformation kind (化禄, 化権, 化科, 化忌: the SihuaKind names) and
 * canonical palace name, category 四化×宮, key "kind×palace". Bodies join ReadingMaster's palace
 * meaning and transformation effect. Find returns null for any other pair.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Text.Library;

public static class TransformationLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string kind, string palace)
        => All.FirstOrDefault(e => e.Key == kind + "×" + palace);

    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        Enum.GetValues<SihuaKind>().Where(k => k != SihuaKind.None).SelectMany(k => PalaceDepthLibrary.Palaces.Select(p =>
            new PremiumReadingEntry("四化×宮", $"{k}×{p}", $"四化×宮「{k}×{p}」の深読み",
                $"{k}が{p}（{ReadingMaster.PalaceMeaning(p)}）に入る配置です。{ReadingMaster.SihuaEffect(k)}。"))).ToList();
}
