/*
 * Converts a Gregorian date to a lunar year, month and day with ChineseLunisolarCalendar, folding
 * leap months into ordinary month numbers and flagging dates outside the calendar's range instead
 * of throwing.
 */
using System.Globalization;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 紫微斗数が基づく旧暦（陰暦）への換算。
/// 計算は標準の System.Globalization.ChineseLunisolarCalendar を用い、閏月は直前の月番号で返す。
/// 例外を投げない（対応範囲外は新暦の月日を丸めて返し、OutOfSupportedRange を立てる）。
/// </summary>
public static class ZiweiCalendarBridge
{
    private static readonly ChineseLunisolarCalendar Calendar = new();

    public sealed record LunarDateComponents(
        int Year,
        int Month,
        int Day,
        bool IsLeapMonth,
        bool NearYearBoundary,
        bool OutOfSupportedRange);

    public static LunarDateComponents ToLunar(DateOnly date)
    {
        var dt = date.ToDateTime(TimeOnly.MinValue);
        // Out-of-range dates reuse the Gregorian month and day, clamped to 1–12 and 1–30.
        if (dt < Calendar.MinSupportedDateTime || dt > Calendar.MaxSupportedDateTime)
        {
            return new LunarDateComponents(
                Year: date.Year,
                Month: Math.Clamp(date.Month, 1, 12),
                Day: Math.Clamp(date.Day, 1, 30),
                IsLeapMonth: false,
                NearYearBoundary: false,
                OutOfSupportedRange: true);
        }

        var lunarYear = Calendar.GetYear(dt);
        var lunarMonthExtended = Calendar.GetMonth(dt);
        var lunarDay = Calendar.GetDayOfMonth(dt);
        var leapMonthOfYear = Calendar.GetLeapMonth(lunarYear);
        var isLeap = leapMonthOfYear != 0 && lunarMonthExtended == leapMonthOfYear;
        var lunarMonth = lunarMonthExtended;
        // GetMonth counts a leap month as its own month, so months from it onward shift down one:
        // with a leap after month 4, extended 5 becomes leap 4 and 6 becomes 5.
        if (leapMonthOfYear != 0 && lunarMonthExtended >= leapMonthOfYear)
        {
            lunarMonth = lunarMonthExtended - 1;
        }
        if (lunarMonth > 12)
        {
            lunarMonth = 12;
        }

        // NearYearBoundary marks dates whose lunar year differs from the Gregorian year.
        return new LunarDateComponents(
            Year: lunarYear,
            Month: lunarMonth,
            Day: lunarDay,
            IsLeapMonth: isLeap,
            NearYearBoundary: lunarYear != date.Year,
            OutOfSupportedRange: false);
    }
}
