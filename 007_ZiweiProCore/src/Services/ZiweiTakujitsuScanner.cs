/*
 * Scans consecutive days from a start date and grades each day as ◎, △ or －. Each day is converted
 * to the lunar calendar, and that lunar month's row is taken from the engine's monthly fortunes.
 * The lunar day's row then comes from the daily fortunes. The grade depends on the month's flying
 * 化禄 and 化忌 and on the malefic minor stars in the palace on that day's branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 選日表示用の1日分の要約。
/// </summary>
/// <param name="Date">該当する日付。</param>
/// <param name="Branch">その日の流日の宮に当たる地支。</param>
/// <param name="PalaceName">その宮の名前。</param>
/// <param name="Mark">印（◎＝飛入化禄あり、△＝飛入化忌あるいは宮に煞星が坐す、－＝それ以外）。</param>
/// <param name="Reasons">その日が「いい」「要注意」な理由。何もなければ空リストではなく1文にして必ず出す。</param>
/// <param name="IsLeapMonth">旧暦で閏月に当たるか。</param>
/// <param name="IsApproximate">旧暦換算が近似の参考値か。</param>
public sealed record TakujitsuDayInfo(
    DateOnly Date,
    EarthBranch Branch,
    string PalaceName,
    string Mark,
    IReadOnlyList<string> Reasons,
    bool IsLeapMonth,
    bool IsApproximate);

/// <summary>
/// 日付指定（単日・範囲）の選日チェック本体。流日を日付ごとに解いて印と理由を付ける。
/// </summary>
public static class ZiweiTakujitsuScanner
{
    /// <summary>一度に走査できる日数の上限。</summary>
    public const int MaxDays = 366;

    /// <summary>煞星として扱う星のカテゴリ名。</summary>
    private const string MaleficCategory = "煞星";

    /// <summary>
    /// 選日結果の1行分を、指定日数ぶん連続的に返す。
    /// </summary>
    public static IReadOnlyList<TakujitsuDayInfo> Scan(IZiweiCalculationEngine engine, ZiweiChart chart, DateOnly fromDate, int days)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(chart);
        // At least one and at most MaxDays days are scanned, so days = 0 still yields one row.
        var count = Math.Clamp(days, 1, MaxDays);
        var result = new List<TakujitsuDayInfo>(count);

        // 流月の一覧は年ごとに一度だけ計算して使い回す。
        var monthCache = new Dictionary<int, IReadOnlyList<MonthlyRow>>();
        for (var i = 0; i < count; i++)
        {
            var date = fromDate.AddDays(i);
            var lunar = ZiweiCalendarBridge.ToLunar(date);
            // The cache key is the lunar year, which is also the year passed to the engine.
            if (!monthCache.TryGetValue(lunar.Year, out var months))
            {
                months = engine.BuildMonthlyFortunes(chart, lunar.Year);
                monthCache[lunar.Year] = months;
            }
            // When no monthly row has the lunar month, the first row is used.
            var month = months.FirstOrDefault(x => x.Month == lunar.Month) ?? months[0];
            var dayRows = engine.BuildDailyFortunes(chart, lunar.Year, month.Month);
            // The lunar day picks its row, clamped to the rows present: lunar day 30 in a 29-row
            // month takes index 28. With no rows, the branch and palace name below fall back to
            // the month's.
            var dayRow = dayRows.Count > 0 ? dayRows[Math.Clamp(lunar.Day, 1, dayRows.Count) - 1] : null;

            var branch = dayRow?.Branch ?? month.Branch;
            var palaceName = dayRow?.PalaceName ?? month.PalaceName;
            var palace = chart.PalaceAt(branch);

            var reasons = new List<string>();
            var hasLu = month.FlowTransformations.Any(t => t.Kind == SihuaKind.化禄 && t.Branch == branch);
            var hasJi = month.FlowTransformations.Any(t => t.Kind == SihuaKind.化忌 && t.Branch == branch);
            var evils = palace.MinorStars
                .Where(s => s.Category == MaleficCategory)
                .Select(s => s.Name)
                .ToList();

            if (hasLu)
                reasons.Add($"流日は{palaceName}＝当月（{month.Month}月）の化禄が飛入する宮です。");
            if (hasJi)
                reasons.Add($"流日は{palaceName}＝当月（{month.Month}月）の化忌が飛入する宮です。");
            if (evils.Count > 0)
                reasons.Add($"流日は{palaceName}＝命盤上で{string.Join("・", evils)}（煞星）が坐する宮です。");
            if (reasons.Count == 0)
                reasons.Add($"流日は{palaceName}。当月の化禄・化忌の飛入、煞星の坐守のいずれも確認されませんでした。");
            if (lunar.NearYearBoundary)
                reasons.Add("旧正月前後にあたるため、旧暦月日はやや近似的な参考値です。");

            // △ wins over ◎, so a day with both 化禄 and 化忌 entering, or with 化禄 plus a malefic
            // star, gets △.
            var mark = hasJi || evils.Count > 0 ? "△" : hasLu ? "◎" : "－";
            // IsApproximate also covers dates outside the supported range, and no reason line is
            // added for them.
            result.Add(new TakujitsuDayInfo(date, branch, palaceName, mark, reasons, lunar.IsLeapMonth, lunar.NearYearBoundary || lunar.OutOfSupportedRange));
        }
        return result;
    }
}
