/*
 * Summarises one reference date for a chart: age, the decade covering it, that year's annual row
 * and the lunar month's monthly row.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>今日の運勢コックピット: 基準日時点の大限・流年・流月と年齢の3面要約。</summary>
public sealed record ZiweiCockpitSnapshot(
    DecadeRow? CurrentDecade,
    AnnualRow CurrentAnnual,
    MonthlyRow CurrentMonthly,
    int Age);

public static class ZiweiCockpitSnapshotBuilder
{
    public static ZiweiCockpitSnapshot Build(
        IZiweiCalculationEngine engine, ZiweiChart chart, DateOnly asOf)
    {
        // Birth year counts as age 1: born 1990, reference 2024 gives 35.
        var age = Math.Max(1, asOf.Year - chart.EffectiveDateTime.Year + 1);
        var decade = chart.Decades.FirstOrDefault(d => age >= d.StartAge && age <= d.EndAge);
        var annual = engine.BuildAnnualRange(chart, asOf.Year, 1).First();
        var lunar = ZiweiCalendarBridge.ToLunar(asOf);
        var months = engine.BuildMonthlyFortunes(chart, lunar.Year);
        // A lunar month missing from the rows falls back to the first row.
        var monthly = months.FirstOrDefault(m => m.Month == lunar.Month) ?? months[0];
        return new ZiweiCockpitSnapshot(decade, annual, monthly, age);
    }
}
