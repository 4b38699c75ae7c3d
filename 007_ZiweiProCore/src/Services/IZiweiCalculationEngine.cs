/*
 * Charts are built by Calculate from a birth profile and calculation options. The annual, monthly
 * and daily methods and Analyze all take finished charts, so Calculate must run first.
 */
using System.Collections.Generic;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>紫微斗数排盘与运势计算引擎。</summary>
public interface IZiweiCalculationEngine
{
    ZiweiChart Calculate(BirthProfile profile, CalculationProfile calc, int? baseYear = null);
    IReadOnlyList<AnnualRow> BuildAnnualRange(ZiweiChart chart, int startYear, int years);
    IReadOnlyList<MonthlyRow> BuildMonthlyFortunes(ZiweiChart chart, int year);
    IReadOnlyList<DayRow> BuildDailyFortunes(ZiweiChart chart, int year, int month);

    ZiweiCompatibilityResult Analyze(ZiweiChart a, ZiweiChart b);
}
