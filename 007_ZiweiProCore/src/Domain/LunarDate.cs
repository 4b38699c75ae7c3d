/*
 * Immutable lunar calendar date with its hour branch and sexagenary year label.
 */
namespace ZiweiPro.Core.Domain;

public sealed record LunarDate(
    int Year,
    int Month,
    int Day,
    bool IsLeapMonth,
    EarthBranch HourBranch,
    string SexagenaryYear,
    string Note)
{
    /// <summary>
    /// Leap months gain a 閏 prefix; Note is not shown.
    /// </summary>
    public string Format() => $"{SexagenaryYear}年 {(IsLeapMonth ? "閏" : "")}{Month}月{Day}日 {ZiweiCodes.Kanji(HourBranch)}時";
}
