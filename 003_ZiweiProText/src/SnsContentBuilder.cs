/*
 * Turns a chart and a date into three post cards. The date is converted to a lunar year, month and
 * day, which pick entries from the engine's monthly and daily fortune lists. When no entry matches,
 * the list's first entry is used instead. The daily card's tagline depends on the month's
 * transformations, while the star card uses only the date.
 */
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Text;

// 占い師の手元の文字盤から、X/Threads向けの材料("今日の流れ"・"今月のテーマ"・"星の紹介")を
// 派出する。日運・月運は計算エンジンの BuildMonthlyFortunes / BuildDailyFortunes の結果をそのまま読む。
public static class SnsContentBuilder
{
    public static SnsTodayFlowCard BuildTodayFlow(IZiweiCalculationEngine engine, ZiweiChart chart, DateOnly date)
    {
        var lunar = ZiweiCalendarBridge.ToLunar(date);
        var months = engine.BuildMonthlyFortunes(chart, lunar.Year);
        var month = months.FirstOrDefault(m => m.Month == lunar.Month) ?? months[0];
        // Daily fortunes are requested for the matched month's number, so a fallback month also
        // changes which days are read.
        var days = engine.BuildDailyFortunes(chart, lunar.Year, month.Month);
        var day = days.FirstOrDefault(d => d.Day == lunar.Day) ?? days[0];

        var isLuFlow = month.FlowTransformations.Any(t => t.Kind == SihuaKind.化禄 && t.Branch == day.Branch);
        var isJiFlow = month.FlowTransformations.Any(t => t.Kind == SihuaKind.化忌 && t.Branch == day.Branch);
        // Lu is tested first, so a day branch hit by both Lu and Ji gets the Lu tagline.
        var tagline = isLuFlow ? "当月の化禄が巡っています" : isJiFlow ? "当月の化忌が巡っています" : "特に強い作用はありません";

        return new SnsTodayFlowCard(date, day.PalaceName, ZiweiCodes.Kanji(day.Branch), tagline);
    }

    public static SnsMonthlyThemeCard BuildMonthlyTheme(IZiweiCalculationEngine engine, ZiweiChart chart, DateOnly date)
    {
        var lunar = ZiweiCalendarBridge.ToLunar(date);
        var months = engine.BuildMonthlyFortunes(chart, lunar.Year);
        var month = months.FirstOrDefault(m => m.Month == lunar.Month) ?? months[0];
        var transformLabel = month.FlowTransformations.Count == 0
            ? "なし"
            : string.Join("・", month.FlowTransformations.Select(t => $"{t.Kind}→{t.PalaceName}"));

        return new SnsMonthlyThemeCard(lunar.Year, month.Month, month.PalaceName, month.MonthStemBranch, transformLabel);
    }

    private static readonly (string Name, string Hint)[] MajorStars =
    [
        ("紫微", "帝王・統率"), ("天機", "知恵・企画"), ("太陽", "光・公明"), ("武曲", "実行・財"),
        ("天同", "和合・享楽"), ("廉貞", "情熱・変革"), ("天府", "財庫・安定"), ("太陰", "繊細・蓄財"),
        ("貪狼", "欲望・社交"), ("巨門", "弁舌・是非"), ("天相", "補佐・調和"), ("天梁", "庇護・年長"),
        ("七殺", "孤高・開拓"), ("破軍", "改革・破壊"),
    ];

    // 系統が変わっても同じ日付なら同じ星を返すように日付のみから選ぶ（決定的）。
    public static SnsStarIntroCard BuildStarIntro(DateOnly date)
    {
        // DayNumber 738000 gives 738000 % 14 = 4, the fifth star; consecutive dates step through
        // all fourteen stars in turn.
        var idx = ((date.DayNumber % MajorStars.Length) + MajorStars.Length) % MajorStars.Length;
        var (name, hint) = MajorStars[idx];
        return new SnsStarIntroCard(name, hint);
    }
}

public sealed record SnsStarIntroCard(string StarName, string Hint);
