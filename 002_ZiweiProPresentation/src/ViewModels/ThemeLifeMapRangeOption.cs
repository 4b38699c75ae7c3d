/*
 * One choice of the year span shown by the theme life map and the theme screens, and the years it
 * covers for a chart: ten or twenty years from the current year, or the whole life, from the birth
 * year to the end of the chart's last decade.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>テーマ別ライフマップの表示期間の選択肢。</summary>
public sealed record ThemeLifeMapRangeOption(ThemeLifeMapRangeMode Mode, string Label)
{
    /// <summary>One option per mode; the first (10 years) is the default.</summary>
    public static IReadOnlyList<ThemeLifeMapRangeOption> All { get; } =
    [
        new(ThemeLifeMapRangeMode.TenYears, "10年"),
        new(ThemeLifeMapRangeMode.TwentyYears, "20年"),
        new(ThemeLifeMapRangeMode.Lifetime, "一生"),
    ];

    public IReadOnlyList<int> YearsFor(ZiweiChart chart, int thisYear)
    {
        if (Mode != ThemeLifeMapRangeMode.Lifetime)
        {
            return Enumerable.Range(thisYear, Mode == ThemeLifeMapRangeMode.TwentyYears ? 20 : 10).ToList();
        }
        var first = chart.Input.BirthDate.Year;
        // The last decade ends EndAge - StartAge years after the year it starts.
        var last = chart.Decades.Count == 0
            ? thisYear
            : chart.Decades.Max(d => d.StartYear + d.EndAge - d.StartAge);
        return Enumerable.Range(first, Math.Max(1, last - first + 1)).ToList();
    }
}
