/*
 * Turns a birth moment into the lunar inputs of a chart, honouring the profile's time axes. The
 * clock time is taken as Japan standard time (UTC+9, meridian 135°E). True solar time adds the
 * longitude offset and the equation of time; the hour branch follows from the corrected time, and
 * a 23:xx birth takes the next day's lunar date only under NightZi NextDay. The lunar date comes
 * from ChineseLunisolarCalendar (1901–2100); a leap month is mapped to a month number by the
 * LeapMonth rule. The year pillar switches at lunar new year or, under Lichun, at the moment the
 * sun's apparent longitude reaches 315°, computed from a truncated VSOP87 series. Never throws for
 * ordinary input: dates outside the calendar fall back to the Gregorian month and day and the
 * 立春 year, with a warning.
 */
using System.Globalization;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 旧暦換算の結果。MonthNumber は閏月規則を適用後の月（1〜12）、Lunar.Month は暦上の月（閏は IsLeapMonth）。
/// </summary>
public sealed record LunarConversionResult(
    int MonthNumber,
    int DayNumber,
    int HourBranchIndex,
    HeavenStem YearStem,
    EarthBranch YearBranch,
    DateTime EffectiveDateTime,
    string EffectiveTimeNote,
    LunarDate Lunar,
    IReadOnlyList<string> Warnings);

/// <summary>出生日時 → 旧暦の月・日・時支・年干支（真太陽時・夜子時・閏月・年境界の各規則つき）。</summary>
public static class LunarConverter
{
    /// <summary>標準時の子午線（日本標準時＝東経135度）。</summary>
    private const double StandardMeridianDegrees = 135.0;
    private static readonly TimeSpan UtcOffset = TimeSpan.FromHours(9);
    private static readonly ChineseLunisolarCalendar Calendar = new();

    public static LunarConversionResult Convert(BirthProfile profile, CalculationProfile calc)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(calc);
        var warnings = new List<string>();
        var clock = profile.BirthDate.ToDateTime(profile.BirthTime);

        // --- 真太陽時 ---
        var effective = clock;
        string timeNote;
        if (calc.TrueSolarTime == TrueSolarTimeMode.On && profile.BirthLongitudeDegrees is { } lon)
        {
            var lonMinutes = (lon - StandardMeridianDegrees) * 4.0;
            var eot = EquationOfTimeMinutes(ToUtc(clock));
            effective = clock.AddMinutes(lonMinutes + eot);
            timeNote = $"真太陽時 {effective:yyyy-MM-dd HH:mm}（経度{lon:0.##}°: {lonMinutes:+0.0;-0.0}分、均時差 {eot:+0.0;-0.0}分）";
        }
        else
        {
            if (calc.TrueSolarTime == TrueSolarTimeMode.On)
                warnings.Add("真太陽時補正が指定されていますが出生地の経度が未入力のため、標準時で時辰を判定しました。");
            timeNote = $"標準時 {clock:yyyy-MM-dd HH:mm}（真太陽時補正なし）";
        }

        // --- 時支・夜子時 ---
        var hourIdx = (effective.Hour + 1) / 2 % 12;
        var lunarDay = DateOnly.FromDateTime(effective);
        if (effective.Hour == 23 && calc.NightZi == NightZiMode.NextDay)
        {
            lunarDay = lunarDay.AddDays(1);
            timeNote += "／夜子時は翌日扱い";
        }

        // --- 旧暦 ---
        int lunarYear, month, day;
        var isLeap = false;
        var dt = lunarDay.ToDateTime(TimeOnly.MinValue);
        if (dt < Calendar.MinSupportedDateTime || dt > Calendar.MaxSupportedDateTime)
        {
            lunarYear = YearByLichun(ToUtc(clock));
            month = Math.Clamp(lunarDay.Month, 1, 12);
            day = Math.Clamp(lunarDay.Day, 1, 30);
            warnings.Add("旧暦換算の対応範囲（1901〜2100年）外のため、新暦の月日をそのまま用いた参考値です。");
        }
        else
        {
            lunarYear = Calendar.GetYear(dt);
            var extended = Calendar.GetMonth(dt);
            var leap = Calendar.GetLeapMonth(lunarYear);
            day = Calendar.GetDayOfMonth(dt);
            isLeap = leap != 0 && extended == leap;
            // GetMonth counts the leap month as its own month: with leap 4 (GetLeapMonth = 5) extended
            // 5 is 閏4月 and 6 is 5月.
            month = leap != 0 && extended >= leap ? extended - 1 : extended;
        }

        var monthNumber = month;
        if (isLeap)
        {
            var next = month % 12 + 1;
            monthNumber = calc.LeapMonth switch
            {
                LeapMonthMode.AsCurrent => month,
                LeapMonthMode.AsNext => next,
                _ => day <= 15 ? month : next,
            };
            warnings.Add($"閏{month}月{day}日生まれ：閏月規則（{calc.LeapMonth}）により{monthNumber}月として配置しました。");
        }

        // --- 年干支（旧正月 or 立春）---
        var lichunYear = YearByLichun(ToUtc(clock));
        var pillarYear = calc.YearBoundary == YearBoundaryMode.Lichun ? lichunYear : lunarYear;
        if (lichunYear != lunarYear)
            warnings.Add($"旧正月と立春の間の出生のため、年干支が年境界の流派で変わります（採用: {pillarYear}年・{calc.YearBoundary}）。");
        var yearStem = ZiweiCodes.StemAt(pillarYear - 4);
        var yearBranch = ZiweiCodes.BranchAt(pillarYear - 4);
        var hourBranch = ZiweiCodes.BranchAt(hourIdx);

        var lunar = new LunarDate(lunarYear, month, day, isLeap, hourBranch,
            ZiweiCodes.Kanji(yearStem) + ZiweiCodes.Kanji(yearBranch), timeNote);
        return new LunarConversionResult(monthNumber, day, hourIdx, yearStem, yearBranch, effective, timeNote, lunar, warnings);
    }

    /// <summary>立春（太陽視黄経315°）の時刻（UTC）。</summary>
    private static DateTime LichunUtc(int year)
    {
        // Newton steps on the apparent longitude, starting from 4 February; the sun moves about
        // 360° per 365.2422 days, so each step is a few seconds off after the second iteration.
        var jd = JulianDay(new DateTime(year, 2, 4, 0, 0, 0, DateTimeKind.Utc));
        for (var i = 0; i < 6; i++)
        {
            var diff = 315.0 - ApparentSolarLongitude(jd + DeltaTSeconds(year) / 86400.0);
            diff = (diff + 540.0) % 360.0 - 180.0;
            jd += diff * 365.2422 / 360.0;
        }
        return new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(jd - 2451545.0);
    }

    private static int YearByLichun(DateTime utc) => utc >= LichunUtc(utc.Year) ? utc.Year : utc.Year - 1;

    private static DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(local - UtcOffset, DateTimeKind.Utc);

    private static double JulianDay(DateTime utc) => (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays + 2451545.0;

    /// <summary>ΔT = TT − UT（秒）。Espenak–Meeus の多項式（1900 年より前は長期の放物線近似）。</summary>
    private static double DeltaTSeconds(int year)
    {
        double t = year - 2000;
        if (year < 1900) { var u0 = (year - 1820) / 100.0; return -20 + 32 * u0 * u0; }
        if (year < 1920) { t = year - 1900; return -2.79 + 1.494119 * t - 0.0598939 * t * t + 0.0061966 * t * t * t - 0.000197 * t * t * t * t; }
        if (year < 1941) { t = year - 1920; return 21.20 + 0.84493 * t - 0.0761 * t * t + 0.0020936 * t * t * t; }
        if (year < 1961) { t = year - 1950; return 29.07 + 0.407 * t - t * t / 233 + t * t * t / 2547; }
        if (year < 1986) { t = year - 1975; return 45.45 + 1.067 * t - t * t / 260 - t * t * t / 718; }
        if (year < 2005) return 63.86 + 0.3345 * t - 0.060374 * t * t + 0.0017275 * t * t * t + 0.000651814 * t * t * t * t + 0.00002373599 * t * t * t * t * t;
        if (year < 2050) return 62.92 + 0.32217 * t + 0.005589 * t * t;
        var u = (year - 1820) / 100.0;
        return -20 + 32 * u * u - 0.5628 * (2150 - year);
    }

    // VSOP87 Earth heliocentric longitude, largest terms (A, B, C) of L0..L4 (Meeus, Appendix III).
    private static readonly double[][] L0 =
    [
        [175347046, 0, 0], [3341656, 4.6692568, 6283.0758500], [34894, 4.62610, 12566.15170],
        [3497, 2.7441, 5753.3849], [3418, 2.8289, 3.5231], [3136, 3.6277, 77713.7715],
        [2676, 4.4181, 7860.4194], [2343, 6.1352, 3930.2097], [1324, 0.7425, 11506.7698],
        [1273, 2.0371, 529.6910], [1199, 1.1096, 1577.3435], [990, 5.233, 5884.927],
        [902, 2.045, 26.298], [857, 3.508, 398.149], [780, 1.179, 5223.694], [753, 2.533, 5507.553],
        [505, 4.583, 18849.228], [492, 4.205, 775.523], [357, 2.920, 0.067], [317, 5.849, 11790.629],
        [284, 1.899, 796.298], [271, 0.315, 10977.079], [243, 0.345, 5486.778], [206, 4.806, 2544.314],
        [205, 1.869, 5573.143], [202, 2.458, 6069.777], [156, 0.833, 213.299], [132, 3.411, 2942.463],
        [126, 1.083, 20.775], [115, 0.645, 0.980], [103, 0.636, 4694.003], [102, 0.976, 15720.839],
        [102, 4.267, 7.114], [99, 6.21, 2146.17], [98, 0.68, 155.42], [86, 5.98, 161000.69],
        [85, 1.30, 6275.96], [85, 3.67, 71430.70], [80, 1.81, 17260.15], [79, 3.04, 12036.46],
    ];
    private static readonly double[][] L1 =
    [
        [628331966747, 0, 0], [206059, 2.678235, 6283.075850], [4303, 2.6351, 12566.1517],
        [425, 1.590, 3.523], [119, 5.796, 26.298], [109, 2.966, 1577.344], [93, 2.59, 18849.23],
        [72, 1.14, 529.69], [68, 1.87, 398.15], [67, 4.41, 5507.55], [59, 2.89, 5223.69],
        [56, 2.17, 155.42], [45, 0.40, 796.30], [36, 0.47, 775.52],
    ];
    private static readonly double[][] L2 =
    [
        [52919, 0, 0], [8720, 1.0721, 6283.0758], [309, 0.867, 12566.152], [27, 0.05, 3.52],
        [16, 5.19, 26.30], [16, 3.68, 155.42], [10, 0.76, 18849.23], [9, 2.06, 77713.77],
    ];
    private static readonly double[][] L3 = [[289, 5.844, 6283.076], [35, 0, 0], [17, 5.49, 12566.15]];
    private static readonly double[][] L4 = [[114, 3.142, 0], [8, 4.13, 6283.08]];

    private static double Series(double[][] terms, double tau)
    {
        var sum = 0.0;
        foreach (var t in terms) sum += t[0] * Math.Cos(t[1] + t[2] * tau);
        return sum;
    }

    /// <summary>太陽の視黄経（度、0〜360）。jde は力学時のユリウス日。</summary>
    private static double ApparentSolarLongitude(double jde)
    {
        var tau = (jde - 2451545.0) / 365250.0;
        var l = (Series(L0, tau) + tau * (Series(L1, tau) + tau * (Series(L2, tau)
                + tau * (Series(L3, tau) + tau * Series(L4, tau))))) / 1e8;
        var t = tau * 10;
        // Geocentric = heliocentric + 180°, then FK5 (−0.09033″), nutation in longitude and
        // aberration (−20.4898″ at 1 au).
        var lon = l * 180 / Math.PI + 180.0;
        var omega = Rad(125.04452 - 1934.136261 * t);
        var sunMean = Rad(280.4665 + 36000.7698 * t);
        var moonMean = Rad(218.3165 + 481267.8813 * t);
        var nutation = -17.20 * Math.Sin(omega) - 1.32 * Math.Sin(2 * sunMean) - 0.23 * Math.Sin(2 * moonMean) + 0.21 * Math.Sin(2 * omega);
        lon += (-0.09033 + nutation - 20.4898) / 3600.0;
        return (lon % 360 + 360) % 360;
    }

    /// <summary>均時差（分）: 真太陽時 − 平均太陽時。</summary>
    private static double EquationOfTimeMinutes(DateTime utc)
    {
        var t = (JulianDay(utc) - 2451545.0) / 36525.0;
        var l0 = Rad(280.46646 + 36000.76983 * t);
        var m = Rad(357.52911 + 35999.05029 * t);
        var e = 0.016708634 - 0.000042037 * t;
        var eps = Rad(23.439291 - 0.0130042 * t);
        var y = Math.Pow(Math.Tan(eps / 2), 2);
        var eq = y * Math.Sin(2 * l0) - 2 * e * Math.Sin(m) + 4 * e * y * Math.Sin(m) * Math.Cos(2 * l0)
                 - 0.5 * y * y * Math.Sin(4 * l0) - 1.25 * e * e * Math.Sin(2 * m);
        return eq * 180 / Math.PI * 4;
    }

    private static double Rad(double deg) => deg * Math.PI / 180.0;
}
