/*
 * Collects follow-up reminders for customers within a short window that starts today. Detect
 * computes one customer's chart with the engine and turns the change timeline into decade and
 * annual events. It then adds the next birthday if it falls inside the window and sorts the result
 * by date. DetectAll runs Detect for each customer and merges the results. A customer whose chart
 * cannot be computed adds no events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 紫微タブ: 命盤から顧客のフォロー対象イベント（大限・流年の切り替わりと誕生日）を拾うロジック。
/// </summary>
public static class ZiweiFollowUpDetector
{
    /// <summary>
    /// 既定の計算プロファイル（旧正月で年を区切る飛星派の標準）。
    /// <paramref name="calcProfile"/> を渡さない呼び出しはこれを使う。
    /// </summary>
    public static readonly CalculationProfile DefaultProfile = new CalculationProfile(
        "ZIWEI_STANDARD",
        "標準（旧正月・飛星派）",
        YearBoundaryMode.LunarNewYear,
        GengSihuaMode.Feixing,
        FuBiSihuaMode.Enabled,
        NightZiMode.SameDay,
        LeapMonthMode.Split15,
        TrueSolarTimeMode.Off,
        FireBellDirectionMode.ForwardUnified,
        BrightnessTableMode.IztroStandard,
        PalaceNamingMode.Modern,
        SchoolMode.Feixing);

    /// <summary>
    /// 顧客1人ぶんのフォロー対象イベントを、本日から <paramref name="months"/> か月（1〜3 に丸める）先までの
    /// 範囲で日付順に返す。命盤を計算できない顧客は空を返す。
    /// </summary>
    public static IReadOnlyList<ZiweiFollowUpEvent> Detect(
        IZiweiCalculationEngine engine,
        string customerId,
        string customerName,
        DateOnly birthDate,
        TimeOnly birthTime,
        Gender gender,
        DateOnly today,
        int months,
        CalculationProfile? calcProfile = null)
    {
        var list = new List<ZiweiFollowUpEvent>();
        // The window is clamped to 1–3 months, so months = 0 gives one month and months = 6 gives
        // three. For example, today 2025-01-31 with one month gives an end of 2025-02-28 through
        // AddMonths.
        var end = today.AddMonths(Math.Clamp(months, 1, 3));

        ZiweiChart chart;
        // Any exception from building the profile or calculating the chart is swallowed, so one
        // bad record cannot abort DetectAll.
        try
        {
            var prof = calcProfile ?? DefaultProfile;
            var profile = new BirthProfile(customerName, birthDate, birthTime, gender);
            chart = engine.Calculate(profile, prof);
        }
        catch
        {
            // 顧客の出生データで計算できない場合はそっとスキップ——例外で全体を止めない。
            return list;
        }

        // 大限・流年の切り替わり。
        foreach (var ch in ZiweiChangeTimelineBuilder.Build(engine, chart, today, end))
        {
            var kind = ResolveKind(ch.Category);
            // Monthly changes and unknown categories map to null and are dropped.
            if (kind is null) continue;
            list.Add(new ZiweiFollowUpEvent(customerId, customerName, ch.Date, kind, ch.Title, ch.Detail));
        }

        // 誕生日——本日より後の直近の 1 件。
        var birthday = NextBirthday(birthDate, today);
        // The birthday is always after today and counts only when it is on or before end.
        if (birthday <= end)
        {
            // Age is the year difference of the upcoming birthday: born 1990-03-10 with today
            // 2025-03-10 gives the 2026-03-10 birthday and age 36.
            var age = birthday.Year - birthDate.Year;
            list.Add(new ZiweiFollowUpEvent(customerId, customerName, birthday, ZiweiFollowUpKinds.Birthday,
                $"{age}歳の誕生日", $"{birthday:M月d日}"));
        }

        // OrderBy is stable, so a birthday on the same date as a change stays after it.
        return list.OrderBy(e => e.Date).ToList();
    }

    /// <summary>
    /// 複数顧客ぶんをまとめて検出し、日付 → 顧客名の順に並べて返す。
    /// </summary>
    public static IReadOnlyList<ZiweiFollowUpEvent> DetectAll(
        IZiweiCalculationEngine engine,
        IEnumerable<(string customerId, string customerName, DateOnly birthDate, TimeOnly birthTime, Gender gender)> customers,
        DateOnly today,
        int months,
        CalculationProfile? calcProfile = null)
    {
        var all = new List<ZiweiFollowUpEvent>();
        foreach (var (id, name, bd, bt, gender) in customers)
            all.AddRange(Detect(engine, id, name, bd, bt, gender, today, months, calcProfile));
        // Events on the same day are ordered by name with ordinal comparison, which does not
        // depend on the current culture.
        return all.OrderBy(e => e.Date).ThenBy(e => e.CustomerName, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// 切り替わりの区分 → フォロー種別（<see cref="ZiweiFollowUpKinds"/>）。流月と未知の区分は対象外（null）。
    /// </summary>
    private static string? ResolveKind(string category) => category switch
    {
        "大限" => ZiweiFollowUpKinds.Decade,
        "流年" => ZiweiFollowUpKinds.Annual,
        "流月" => null,   // 月は対象外
        _ => null,
    };

    /// <summary>
    /// 本日より後の直近の誕生日。その年に無い日（平年の 2/29 など）は月末日に丸める。
    /// </summary>
    private static DateOnly NextBirthday(DateOnly birthDate, DateOnly today)
    {
        var dayThisYear = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year, birthDate.Month));
        var candidate = new DateOnly(today.Year, birthDate.Month, dayThisYear);
        // A birthday that falls on today moves to next year, since only dates after today count. A
        // 29 February birth gives 28 February in a common year.
        if (candidate <= today)
        {
            var dayNextYear = Math.Min(birthDate.Day, DateTime.DaysInMonth(today.Year + 1, birthDate.Month));
            candidate = new DateOnly(today.Year + 1, birthDate.Month, dayNextYear);
        }
        return candidate;
    }
}
