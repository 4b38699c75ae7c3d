/*
 * Builds a dated list of fortune-period changes between two dates, taking decade rows from the
 * chart and annual and monthly rows from the engine. Decade and annual changes fall on Gregorian
 * January 1, and monthly changes on each lunar first day found by ZiweiCalendarBridge; the three
 * lists are merged and sorted at the end.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>変化タイムラインの1記録。</summary>
public sealed record ZiweiChangeEvent(DateOnly Date, string Category, string Title, string Detail);

/// <summary>
/// 大限／流年／流月の切り替わりを時系列に構築する純粋関数。
/// 大限・流年は新暦1月1日、流月は陰暦の月初（朔日）を境界とする。
/// fromDate 当日の切り替わりは含めず、fromDate より後かつ toDate 以前に発生したものだけを返す。
/// 同日の記録は 大限 → 流年 → 流月 の順に並べる。副作用なし。
/// </summary>
public static class ZiweiChangeTimelineBuilder
{
    public static IReadOnlyList<ZiweiChangeEvent> Build(
        IZiweiCalculationEngine engine, ZiweiChart chart, DateOnly fromDate, DateOnly toDate)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(chart);
        var events = new List<ZiweiChangeEvent>();
        // An empty or reversed range returns an empty list before the engine is called.
        if (toDate <= fromDate) { return events; }

        var baseAge = chart.Decades.Count == 0 ? 0 : chart.Decades.Min(d => d.StartAge);

        foreach (var d in chart.Decades)
        {
            // The decade with the lowest StartAge is skipped, so only entries into later decades
            // become events.
            if (d.StartAge == baseAge) { continue; }
            var date = new DateOnly(d.StartYear, 1, 1);
            if (date <= fromDate || date > toDate) { continue; }
            var sihua = SummarizeSihua(d.Transformations);
            events.Add(new ZiweiChangeEvent(
                date, "大限",
                $"大限が{d.PalaceName}（{ZiweiCodes.Kanji(d.Branch)}）へ切り替わり",
                $"{d.StartAge}〜{d.EndAge}歳" + (sihua.Length == 0 ? "" : "・大限四化 " + sihua)));
        }

        // Candidate years run one past toDate's year, and the range check keeps only January 1
        // dates after fromDate, so 2024-03-01 to 2026-12-31 yields 2025 and 2026.
        for (var y = fromDate.Year; y <= toDate.Year + 1; y++)
        {
            var date = new DateOnly(y, 1, 1);
            if (date <= fromDate || date > toDate) { continue; }
            var annual = engine.BuildAnnualRange(chart, y, 1).FirstOrDefault();
            if (annual is null) { continue; }
            var flowSihua = SummarizeSihua(annual.FlowTransformations);
            events.Add(new ZiweiChangeEvent(
                date, "流年",
                $"流年が{annual.PalaceName}（太歳{ZiweiCodes.Kanji(annual.Branch)}）へ切り替わり",
                $"{annual.Age}歳" + (flowSihua.Length == 0 ? "" : "・流年四化 " + flowSihua)));
        }

        var cache = new Dictionary<int, IReadOnlyList<MonthlyRow>>();
        // Days are scanned one by one and only lunar day 1 is kept; monthly rows are cached per
        // lunar year, so the engine runs once per year.
        for (var date = fromDate.AddDays(1); date <= toDate; date = date.AddDays(1))
        {
            var lunar = ZiweiCalendarBridge.ToLunar(date);
            if (lunar.Day != 1) { continue; }
            if (!cache.TryGetValue(lunar.Year, out var months))
            {
                months = engine.BuildMonthlyFortunes(chart, lunar.Year);
                cache[lunar.Year] = months;
            }
            var monthRow = months.FirstOrDefault(m => m.Month == lunar.Month) ?? months[0];
            var monthlySihua = SummarizeSihua(monthRow.FlowTransformations);
            events.Add(new ZiweiChangeEvent(
                date, "流月",
                $"流月が{monthRow.PalaceName}（{monthRow.MonthStemBranch}）へ切り替わり",
                monthlySihua.Length == 0 ? "" : "流月四化 " + monthlySihua));
        }

        // Events on the same date are ordered decade, annual, monthly, and unknown categories sort
        // last.
        return events.OrderBy(e => e.Date).ThenBy(e => CategoryOrder(e.Category)).ToList();
    }

    private static string SummarizeSihua(IReadOnlyList<SihuaEntry> entries) =>
        string.Join("・", entries.Select(e => $"{e.Kind}→{e.PalaceName}"));

    private static int CategoryOrder(string category) => category switch
    {
        "大限" => 0,
        "流年" => 1,
        "流月" => 2,
        _ => 9
    };
}
