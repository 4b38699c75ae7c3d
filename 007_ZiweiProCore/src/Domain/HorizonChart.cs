/*
 * Four positional records with no logic of their own, so each gets generated equality,
 * deconstruction and with-copies. DecadeRow takes PalaceName before Branch, while the others take
 * Branch first, so positional calls must follow each record's own order.
 */
using System.Collections.Generic;

namespace ZiweiPro.Core.Domain;

/// <summary>
/// 大限项。<paramref name="Note"/> 为运限提示文本。
/// </summary>
/// <param name="StartAge">起始虚岁。</param>
/// <param name="EndAge">结束虚岁。</param>
/// <param name="StartYear">起始公历年（阳历）。</param>
public sealed record DecadeRow(
    int StartAge,
    int EndAge,
    int StartYear,
    string PalaceName,
    EarthBranch Branch,
    string? Note,
    IReadOnlyList<SihuaEntry> Transformations);

/// <summary>
/// 流年项。<see cref="AnnualRow.Year"/> 为公历年；<see cref="AnnualRow.Age"/> 为当年虚岁。
/// </summary>
/// <param name="Year">公历（阳历）年份。</param>
public sealed record AnnualRow(
    int Year,
    int Age,
    EarthBranch Branch,
    string PalaceName,
    IReadOnlyList<SihuaEntry> FlowTransformations,
    string? Note);

/// <summary>
/// Keeps the month's stem-branch as text beside Year and Month, and has no age.
/// </summary>
public sealed record MonthlyRow(
    int Year,
    int Month,
    string MonthStemBranch,
    EarthBranch Branch,
    string PalaceName,
    IReadOnlyList<SihuaEntry> FlowTransformations,
    string? Note);

/// <summary>
/// Has no transformation list, only the date, palace and note.
/// </summary>
public sealed record DayRow(
    int Year,
    int Month,
    int Day,
    EarthBranch Branch,
    string PalaceName,
    string? Note);
