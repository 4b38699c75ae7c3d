/*
 * The SNS card contents built from the engine's lunar month and day rows.
 */
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Tests.Application;
using ZiweiPro.Text;

namespace ZiweiPro.Tests.Text;

public class SnsContentBuilderTests
{
    /// <summary>
    /// Each case pairs a 2025 Gregorian date with the lunar year the test expects it to fall in, so
    /// January 15 is placed in lunar 2024.
    /// </summary>
    [Theory]
    [InlineData(8, 20, 2025)]
    [InlineData(1, 15, 2024)]
    public void Cards_read_the_engine_rows_of_the_lunar_month_and_day(int gregorianMonth, int gregorianDay, int lunarYear)
    {
        var engine = new ZiweiCalculationEngine();
        var chart = ReadingUseCaseTests.UseCase().ComputeChart(ReadingUseCaseTests.Request);
        var date = new DateOnly(2025, gregorianMonth, gregorianDay);
        var lunar = ZiweiCalendarBridge.ToLunar(date);
        // The expected rows come straight from the engine, and Single fails the test unless
        // exactly one month and one day match the converted lunar date.
        var month = engine.BuildMonthlyFortunes(chart, lunarYear).Single(m => m.Month == lunar.Month);
        var day = engine.BuildDailyFortunes(chart, lunarYear, month.Month).Single(d => d.Day == lunar.Day);

        var today = SnsContentBuilder.BuildTodayFlow(engine, chart, date);
        var monthly = SnsContentBuilder.BuildMonthlyTheme(engine, chart, date);

        // The note is copied from the card, so this checks only the date, palace and branch, and
        // the next assertion limits the note to three phrases.
        Assert.Equal(new SnsTodayFlowCard(date, day.PalaceName, day.Branch.Kanji(), today.Note), today);
        Assert.Contains(today.Note, new[] { "当月の化禄が巡っています", "当月の化忌が巡っています", "特に強い作用はありません" });
        Assert.Equal(new SnsMonthlyThemeCard(lunarYear, month.Month, month.PalaceName, month.MonthStemBranch, monthly.SihuaSummary), monthly);
        // Only the first '・'-separated part is checked: "なし" when the month has no flow
        // transformations, otherwise the first one's kind and palace.
        Assert.Equal(month.FlowTransformations.Count == 0 ? "なし" : $"{month.FlowTransformations[0].Kind}→{month.FlowTransformations[0].PalaceName}",
            monthly.SihuaSummary.Split('・')[0]);
    }

    [Fact]
    public void Star_intro_steps_through_all_fourteen_major_stars_by_date()
    {
        var stars = Enumerable.Range(0, 14).Select(i => SnsContentBuilder.BuildStarIntro(new DateOnly(2025, 1, 1).AddDays(i))).ToList();

        Assert.Equal(14, stars.Select(s => s.StarName).Distinct().Count());
        // January 15 repeating January 1 shows the intro cycles every 14 days.
        Assert.Equal(stars[0], SnsContentBuilder.BuildStarIntro(new DateOnly(2025, 1, 15)));
    }
}
