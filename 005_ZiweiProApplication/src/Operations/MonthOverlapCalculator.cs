/*
 * Scores how often each month-flow transformation shares its Branch with decade or annual
 * transformations, and ranks months by score. Score looks at each month entry in turn and collects
 * every decade and annual entry on the same branch, tagged with its level. A month counts once if
 * it has any match. SelectTopMonths works on (Branch, Score) pairs that the caller supplies, so
 * the two methods share no state and need no call order. Both are pure functions over their
 * inputs.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Operations;

/// <summary>
/// 大小限疊宮四化評分：流月四化中，以流月地支為鍵，掃描大限(Level="大限")與流年(Level="流年")四化，哪個月疊宮最多。
/// 純計算服務，無 UI／persistence coupling。
/// </summary>
public static class MonthOverlapCalculator
{
    /// <summary>
    /// 單一月份四化疊宮情況。Level 為疊入月份地支的來源層級："大限" 或 "流年"。
    /// </summary>
    public sealed record MatchedEntry(string Level, SihuaEntry Entry);

    /// <summary>
    /// 單一流月四化的疊宮地支命中。
    /// </summary>
    public sealed record MonthTransformationOverlap(SihuaEntry MonthEntry, IReadOnlyList<MatchedEntry> MatchedWith)
    {
        /// <summary>
        /// A month entry adds one to Score whenever this is true, however many decade or annual
        /// entries land on its branch.
        /// </summary>
        public bool IsOverlapping => MatchedWith.Count > 0;
    }

    /// <summary>
    /// 大小流年四化與流月四化的疊宮總分。
    /// </summary>
    public sealed record MonthOverlapScore(int Score, int MaxScore, IReadOnlyList<MonthTransformationOverlap> Transformations);

    /// <summary>
    /// 分數最高的月份地支（取前 topN，同分依地支順序排序），以及是否全部同分。
    /// </summary>
    public sealed record TopMonthsResult(IReadOnlyList<int> TopMonths, bool AllSameScore);

    /// <summary>
    /// 將流月四化與大限、流年四化比對，以地支（月份）為鍵計分疊宮。
    /// </summary>
    /// <param name="monthFlowTransformations">流月四化清單，以 Branch（流月地支）為比對鍵，必填。</param>
    /// <param name="decadeTransformations">大限四化清單，命中者標記 Level="大限"，必填。</param>
    /// <param name="annualFlowTransformations">流年四化清單，命中者標記 Level="流年"，必填。</param>
    /// <returns>MonthOverlapScore 記錄，包含命中數、流月總數、以及每個流月四化的疊宮地支清單。</returns>
    public static MonthOverlapScore Score(
        IReadOnlyList<SihuaEntry> monthFlowTransformations,
        IReadOnlyList<SihuaEntry> decadeTransformations,
        IReadOnlyList<SihuaEntry> annualFlowTransformations)
    {
        ArgumentNullException.ThrowIfNull(monthFlowTransformations);
        ArgumentNullException.ThrowIfNull(decadeTransformations);
        ArgumentNullException.ThrowIfNull(annualFlowTransformations);

        // One result is kept per month entry, in input order, including entries whose MatchedWith
        // is empty.
        var results = new List<MonthTransformationOverlap>(monthFlowTransformations.Count);
        foreach (var monthEntry in monthFlowTransformations)
        {
            var matched = new List<MatchedEntry>();
            // Decade matches are added before annual ones, so MatchedWith lists the "大限" entries
            // first. Example: for month branch 3, two decade entries and one annual entry on 3
            // give three matches but still add only 1 to Score.
            matched.AddRange(
                decadeTransformations
                    .Where(e => e.Branch == monthEntry.Branch)
                    .Select(e => new MatchedEntry("大限", e)));
            matched.AddRange(
                annualFlowTransformations
                    .Where(e => e.Branch == monthEntry.Branch)
                    .Select(e => new MatchedEntry("流年", e)));
            results.Add(new MonthTransformationOverlap(monthEntry, matched));
        }

        // Example: with 4 month entries, 2 of which have matches, this returns Score 2 and
        // MaxScore 4. An empty month list gives 0 of 0.
        return new MonthOverlapScore(
            Score: results.Count(r => r.IsOverlapping),
            MaxScore: monthFlowTransformations.Count,
            Transformations: results);
    }

    /// <summary>
    /// 以傳入的月份分數集合選出分數最高的前 topN 個地支（同分依地支順序），AllSameScore 標示是否全部同分。
    /// </summary>
    public static TopMonthsResult SelectTopMonths(IReadOnlyList<(int Branch, int Score)> monthScores, int topN)
    {
        ArgumentNullException.ThrowIfNull(monthScores);
        if (monthScores.Count == 0)
        {
            // Empty input returns no months and counts as all the same score.
            return new TopMonthsResult(Array.Empty<int>(), AllSameScore: true);
        }

        // Every score is compared with the first one, so a single entry always gives true.
        var allSame = monthScores.All(m => m.Score == monthScores[0].Score);
        // Example: (5,2), (1,2), (3,1) with topN 2 gives [1, 5]. A negative topN is clamped to 0
        // and gives an empty list. A topN larger than the count returns every branch.
        var top = monthScores
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Branch)
            .Take(Math.Max(topN, 0))
            .Select(m => m.Branch)
            .ToList();
        return new TopMonthsResult(top, allSame);
    }
}
