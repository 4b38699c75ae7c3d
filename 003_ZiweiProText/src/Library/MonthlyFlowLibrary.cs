/*
 * Supplies two readings (テーマ, 実務のヒント) for each lunar month 1 to 12, category 流月, key
 * "N月×theme". Month 1 is the 寅 month, so each month takes the keynote and hint of its branch from
 * AnnualBranchLibrary. Find returns null for a month outside 1 to 12 or an unknown theme.
 */
namespace ZiweiPro.Text.Library;

public static class MonthlyFlowLibrary
{
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(int month, string theme)
        => All.FirstOrDefault(e => e.Key == $"{month}月×{theme}");

    private static readonly IReadOnlyList<PremiumReadingEntry> All = Enumerable.Range(1, 12).SelectMany(m =>
    {
        var b = AnnualBranchLibrary.Branches[(m + 1) % 12];
        return new[]
        {
            new PremiumReadingEntry("流月", $"{m}月×テーマ", $"流月「{m}月（{b.Branch}月）」のテーマ", $"{m}月（{b.Branch}月）は{b.Keynote}月です。"),
            new PremiumReadingEntry("流月", $"{m}月×実務のヒント", $"流月「{m}月（{b.Branch}月）」の実務のヒント", $"この月は{b.Hint}ことを予定に入れると、流れに乗りやすくなります。"),
        };
    }).ToList();
}
