/*
 * Concatenates the entry lists of twelve sub-libraries into one flat list. The list is built on
 * the first call to AllEntries and reused on every later call. Enabled is a separate switch that
 * this class stores but never reads itself.
 */
namespace ZiweiPro.Text.Library;

// 各ライブラリの全件をフラットに集約するだけ。
public static class PremiumReadingLibrary
{
    /// <summary>
    /// A Lazy&lt;T&gt; created from a delegate runs BuildAllEntries at most once, even when threads
    /// race on the first call. Every caller then receives the same list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PremiumReadingEntry>> AllEntriesLazy =
        new(BuildAllEntries);

    // 秘伝（プレミアム）読みオプションの ON/OFF。既定値は無効。
    public static bool Enabled { get; set; }

    public static IEnumerable<PremiumReadingEntry> AllEntries() => AllEntriesLazy.Value;

    private static IReadOnlyList<PremiumReadingEntry> BuildAllEntries()
    {
        // The order follows the AddRange calls, so entries from earlier libraries come first;
        // entries repeated across libraries are kept, not merged.
        var list = new List<PremiumReadingEntry>();
        list.AddRange(StarDomainLibrary.Entries);
        list.AddRange(StarPalaceGroupLibrary.Entries);
        list.AddRange(TransformationLibrary.Entries);
        list.AddRange(GejuLibrary.Entries);
        list.AddRange(DecadeThemeLibrary.Entries);
        list.AddRange(StarPairLibrary.Entries);
        list.AddRange(AssistStarLibrary.Entries);
        list.AddRange(StageBoshiLibrary.Entries);
        list.AddRange(AnnualBranchLibrary.Entries);
        list.AddRange(MasterMiscLibrary.Entries);
        list.AddRange(PalaceDepthLibrary.Entries);
        list.AddRange(MonthlyFlowLibrary.Entries);
        return list;
    }
}
