/*
 * ThemeScoreCalculator: one level per theme and year, how the decade and annual layers raise it, 化忌,
 * and the partners' overlap.
 */
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Tests.Application;

/// <summary>
/// Checks ThemeScoreCalculator first on the shared chart and then on copies whose decade and annual
/// rows are replaced by single hand-built entries. That way each case controls exactly which
/// transformation lands in which palace. Levels run from 0 to 3, where 0 pairs with reason NONE and
/// 3 with a reason naming 化忌.
/// </summary>
public class ThemeScoreCalculatorTests
{
    private static readonly ZiweiCalculationEngine Engine = new();
    private static readonly ZiweiChart Chart = ReadingUseCaseTests.UseCase().ComputeChart(ReadingUseCaseTests.Request);

    [Fact]
    public void Compute_gives_one_level_per_year_of_the_theme()
    {
        // The engine builds ten annual rows from 2025 on, and one score is expected per year.
        var scores = ThemeScoreCalculator.Compute(Chart, Engine.BuildAnnualRange(Chart, 2025, 10), [ThemeKind.Career]);

        Assert.Equal(Enumerable.Range(2025, 10), scores.Select(s => s.Year));
        Assert.All(scores, s =>
        {
            Assert.Equal(ThemeKind.Career, s.Theme);
            Assert.InRange(s.Level, 0, 3);
            Assert.Equal(s.Level == 0, s.ReasonCode == "NONE");
            Assert.Equal(s.Level == 3, s.ReasonCode.Contains("化忌"));
        });
    }

    /// <summary>
    /// The spec "kind@palace", for example "化禄@官禄宮", gives one entry with a fixed star and branch;
    /// an empty spec gives no entries.
    /// </summary>
    private static SihuaEntry[] Entries(string spec) => spec == ""
        ? []
        : [new SihuaEntry(Enum.Parse<SihuaKind>(spec.Split('@')[0]), "太陽", spec.Split('@')[1], EarthBranch.子)];

    /// <summary>
    /// Swaps in one decade row (ages 1–10 from 2000, 官禄宮 at 子) and one annual row for 2025, then
    /// scores only Career.
    /// </summary>
    private static ThemeYearScore Score(string decade, string annual) =>
        ThemeScoreCalculator.Compute(
            Chart with { Decades = [new DecadeRow(1, 10, 2000, "官禄宮", EarthBranch.子, null, Entries(decade))] },
            [new AnnualRow(2025, 41, EarthBranch.子, "命宮", Entries(annual), null)],
            [ThemeKind.Career]).Single();

    /// <summary>
    /// Tracing the rows: an annual 化禄 in 財帛宮 alone stays at 0, and a decade 化禄 in 官禄宮 gives 1.
    /// Adding an annual 化権 in 遷移宮 gives 2, with both codes joined by ";". An annual 化忌 in 事業宮 jumps
    /// to 3, and the reason keeps only that 化忌.
    /// </summary>
    [Theory]
    [InlineData("", "", 0, "NONE")]
    [InlineData("", "化禄@財帛宮", 0, "NONE")]
    [InlineData("化禄@官禄宮", "", 1, "DECADE:化禄")]
    [InlineData("化禄@官禄宮", "化権@遷移宮", 2, "DECADE:化禄;ANNUAL:化権")]
    [InlineData("化禄@官禄宮", "化忌@事業宮", 3, "ANNUAL:化忌")]
    public void A_layer_with_matches_raises_the_level_and_a_化忌_hit_overrides(string decade, string annual, int level, string code)
    {
        var score = Score(decade, annual);
        Assert.Equal(level, score.Level);
        Assert.Equal(code, score.ReasonCode);
    }

    [Theory]
    [InlineData("化忌@夫妻宮", "化忌@子女宮", 3, "BOTH_JI;")]
    [InlineData("化忌@夫妻宮", "", 3, "ONE_JI;")]
    [InlineData("化禄@夫妻宮", "化禄@夫妻宮", 2, "A:ANNUAL")]
    public void Compatibility_overlap_merges_both_partners_levels(string a, string b, int level, string codePrefix)
    {
        AnnualRow[] Year(string spec) => [new AnnualRow(2025, 41, EarthBranch.子, "命宮", Entries(spec), null)];
        // With no decade rows, only each partner's annual entries count.
        var noDecades = Chart with { Decades = [] };

        var row = ThemeScoreCalculator.ComputeCompatibilityOverlap(noDecades, Year(a), "甲", noDecades, Year(b), "乙").Single();

        Assert.Equal(level, row.Level);
        // Only the prefix is fixed: "BOTH_JI;" when both partners have 化忌, "ONE_JI;" when one
        // does, and "A:ANNUAL" when both have 化禄.
        Assert.StartsWith(codePrefix, row.ReasonCode);
    }
}
