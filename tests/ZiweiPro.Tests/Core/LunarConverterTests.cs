/*
 * The lunar conversion rules of a chart: leap month, night 子 hour, year boundary and true solar time.
 */
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Tests.Core;

/// <summary>
/// Converts fixed birth moments through LunarConverter using the standard profile from
/// ZiweiChartTests. Each test changes one rule with a with-expression, so a case isolates the
/// leap-month, night 子, year-boundary or true-solar-time setting. Convert builds a male profile
/// named "x" with an optional longitude.
/// </summary>
public class LunarConverterTests
{
    private static LunarConversionResult Convert(string date, string time, CalculationProfile calc, double? lon = null) =>
        LunarConverter.Convert(new BirthProfile("x", DateOnly.Parse(date), TimeOnly.Parse(time), Gender.Male, lon), calc);

    // 1987 has 閏六月 from 07-26: 08-05 = 閏6月11日, 08-20 = 閏6月26日.
    [Theory]
    [InlineData("1987-08-05", LeapMonthMode.Split15, 6)]
    [InlineData("1987-08-20", LeapMonthMode.Split15, 7)]
    [InlineData("1987-08-20", LeapMonthMode.AsCurrent, 6)]
    [InlineData("1987-08-05", LeapMonthMode.AsNext, 7)]
    public void LeapMonth_RuleDecidesMonthNumber(string date, LeapMonthMode mode, int month)
    {
        // The lunar date itself stays leap month 6 in every mode; only MonthNumber changes.
        // Split15 keeps day 11 in 6 and moves day 26 to 7, AsCurrent keeps 6, and AsNext gives 7.
        var r = Convert(date, "10:30", ZiweiChartTests.Standard with { LeapMonth = mode });
        Assert.Equal(month, r.MonthNumber);
        Assert.True(r.Lunar.IsLeapMonth);
        Assert.Equal(6, r.Lunar.Month);
    }

    [Theory]
    [InlineData(NightZiMode.SameDay, 21)]
    [InlineData(NightZiMode.NextDay, 22)]
    public void NightZi_23hTakesZiHourAndDayByMode(NightZiMode mode, int day)
    {
        var r = Convert("1995-05-20", "23:30", ZiweiChartTests.Standard with { NightZi = mode });
        // 23:30 takes the 子 hour (index 0) in both modes, and the month stays 4. Only the day
        // differs: 21 with SameDay, 22 with NextDay.
        Assert.Equal((0, day, 4), (r.HourBranchIndex, r.DayNumber, r.MonthNumber));
    }

    // 立春 2021 fell on 02-03 23:59 JST; lunar new year only on 02-12.
    [Theory]
    [InlineData("2021-02-03", "23:55", YearBoundaryMode.Lichun, "庚子")]
    [InlineData("2021-02-04", "00:05", YearBoundaryMode.Lichun, "辛丑")]
    [InlineData("2021-02-04", "00:05", YearBoundaryMode.LunarNewYear, "庚子")]
    public void YearBoundary_SwitchesAtLichunMinute(string date, string time, YearBoundaryMode mode, string pillar)
    {
        // The converter's year pillar and the lunar date's sexagenary year must agree. Under
        // LunarNewYear, 00:05 on 02-04 is still 庚子.
        var r = Convert(date, time, ZiweiChartTests.Standard with { YearBoundary = mode });
        Assert.Equal(pillar, r.YearStem.Kanji() + r.YearBranch.Kanji());
        Assert.Equal(pillar, r.Lunar.SexagenaryYear);
    }

    // Tokyo 139.7°E: +18.8 min; equation of time on 3 November ≈ +16.4 min → 12:50 becomes ≈13:25 (未).
    [Theory]
    [InlineData(TrueSolarTimeMode.On, 139.7, 7, "13:25")]
    [InlineData(TrueSolarTimeMode.On, null, 6, "12:50")]
    [InlineData(TrueSolarTimeMode.Off, 139.7, 6, "12:50")]
    public void TrueSolarTime_CorrectsByLongitudeAndEquationOfTime(TrueSolarTimeMode mode, double? lon, int hour, string time)
    {
        var r = Convert("2024-11-03", "12:50", ZiweiChartTests.Standard with { TrueSolarTime = mode }, lon);
        Assert.Equal(hour, r.HourBranchIndex);
        // The effective time may lie up to one minute past the expected time, because the
        // correction is only about 35 minutes.
        Assert.InRange((r.EffectiveDateTime - DateTime.Parse("2024-11-03 " + time)).TotalMinutes, -0.0, 1.0);
        // The 経度 warning appears only when correction is on but no longitude is given, and the
        // time is then left unchanged.
        Assert.Equal(mode == TrueSolarTimeMode.On && lon is null, r.Warnings.Any(w => w.Contains("経度")));
    }
}
