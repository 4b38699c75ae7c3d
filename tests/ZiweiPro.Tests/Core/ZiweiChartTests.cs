/*
 * The calculation engine against a chart derived by hand, and the annual, monthly and daily flows.
 */
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Rulesets;

namespace ZiweiPro.Tests.Core;

public class ZiweiChartTests
{
    internal static readonly ZiweiCalculationEngine Engine = new();
    internal static readonly CalculationProfile Standard = new DefaultRuleSetCatalog().GetRequired("ZIWEI_STANDARD").Profile;

    internal static ZiweiChart Chart(string name = "A", int hour = 8, Gender g = Gender.Male) =>
        Engine.Calculate(new BirthProfile(name, new DateOnly(1995, 5, 20), new TimeOnly(hour, 0), g), Standard, 2025);

    // 1995-05-20 08:00 male = 乙亥年 四月二十一日 辰時 (hour index 4).
    // 命宮 = 寅 + (4−1) − 4 = 丑; 身宮 = 寅 + 3 + 4 = 酉.
    // 五虎遁 乙→戊寅: 寅戊 卯己 … 子戊 丑己, so 命宮 己丑 = 霹靂火 → 火六局.
    // 紫微: day 21 / 局 6 → 6×4 = 24, remainder 3 (odd): 寅 + 3 = 巳, back 3 → 寅.
    // 紫微系 (backward): 天機丑 太陽亥 武曲戌 天同酉 廉貞午; 天府 = 4 − 2 = 寅, then 太陰卯 貪狼辰 巨門巳 天相午 天梁未 七殺申 破軍子.
    // 乙 四化: 天機化禄(丑 命宮) 天梁化権(未 遷移宮) 紫微化科(寅 父母宮) 太陰化忌(卯 福徳宮).
    // 乙 is yin, male → backward; first decade 6–15 at 命宮, then 16–25 at 子, starting 1995 + 6 − 1 = 2000.
    // 流年 2025 = 乙巳 → palace at 巳 (官禄宮), age 31.
    [Fact]
    public void Calculate_StandardBirth_MatchesHandDerivation()
    {
        var c = Chart();
        Assert.Equal(12, c.Palaces.Count);
        Assert.Equal((EarthBranch.丑, EarthBranch.酉, EarthBranch.寅), (c.MingBranch, c.BodyBranch, c.ZiweiBranch));
        Assert.Equal(("火六局", 6), (c.FiveElementClass, c.FiveElementClassNumber));
        Assert.Equal("己丑", c.MingPalace.StemBranch);
        var major = string.Join(" ", c.Palaces.Select(p => p.Branch + ":" + string.Join("", p.MajorStars.Select(s => s.Name))));
        Assert.Equal("子:破軍 丑:天機 寅:紫微天府 卯:太陰 辰:貪狼 巳:巨門 午:廉貞天相 未:天梁 申:七殺 酉:天同 戌:武曲 亥:太陽", major);
        Assert.Equal(["化禄天機命宮", "化権天梁遷移宮", "化科紫微父母宮", "化忌太陰福徳宮"],
            c.BirthTransformations.Select(t => $"{t.Kind}{t.StarName}{t.PalaceName}"));
        Assert.Equal(LuckDirection.Backward, c.DecadeDirection);
        Assert.Equal((6, 15, 2000, EarthBranch.丑), (c.Decades[0].StartAge, c.Decades[0].EndAge, c.Decades[0].StartYear, c.Decades[0].Branch));
        Assert.Equal(EarthBranch.子, c.Decades[1].Branch);
        Assert.Equal(StarBrightness.陥, c.MingPalace.MajorStars[0].Brightness);
        var a2025 = c.Annuals.Single(a => a.Year == 2025);
        Assert.Equal((31, EarthBranch.巳, "官禄宮"), (a2025.Age, a2025.Branch, a2025.PalaceName));
    }

    // 流年 2025 乙巳: 流月命宮 = 巳 − (4−1) + 辰(4) = 午; month 1 stem by 五虎遁 乙 → 戊寅.
    // 流日 of month 1 start at 午 and move one branch a day.
    [Fact]
    public void AnnualMonthlyDaily_FollowFlowRules()
    {
        var c = Chart();
        var annual = Engine.BuildAnnualRange(c, 2026, 2);
        Assert.Equal([(2026, EarthBranch.午, 32), (2027, EarthBranch.未, 33)], annual.Select(a => (a.Year, a.Branch, a.Age)));
        Assert.Equal("天同", annual[0].FlowTransformations.Single(t => t.Kind == SihuaKind.化禄).StarName);
        var months = Engine.BuildMonthlyFortunes(c, 2025);
        Assert.Equal(12, months.Count);
        Assert.Equal(("戊寅", EarthBranch.午), (months[0].MonthStemBranch, months[0].Branch));
        Assert.Equal(("己丑", EarthBranch.巳), (months[11].MonthStemBranch, months[11].Branch));
        var days = Engine.BuildDailyFortunes(c, 2025, 1);
        Assert.Equal(30, days.Count);
        Assert.Equal([EarthBranch.午, EarthBranch.未], days.Take(2).Select(d => d.Branch));
        Assert.Equal(EarthBranch.午, days[12].Branch);
    }

    [Fact]
    public void Analyze_LiuheLifePalaces_AddsRelationAndScore()
    {
        // 10:00 is 巳時 → 命宮 = 寅 + 3 − 5 = 子, which forms 六合 with A's 丑.
        var b = Chart("B", 10, Gender.Female);
        Assert.Equal(EarthBranch.子, b.MingBranch);
        var r = Engine.Analyze(Chart(), b);
        Assert.Equal(("A", "B"), (r.NameA, r.NameB));
        Assert.Contains(r.Relations, x => x.Category == "命宮六合" && x.Target == "丑・子");
        Assert.True(r.Themes[0].Score >= 66);
        Assert.Equal(5, r.Themes.Count);
    }

    [Fact]
    public void TakujitsuScanner_MarksMaleficPalace()
    {
        // 2025-06-01 = 五月初六; 流月5 = 午 + 4 = 戌; day 6 = 戌 + 5 = 卯 (福徳宮, 地劫 sits there).
        var d = ZiweiTakujitsuScanner.Scan(Engine, Chart(), new DateOnly(2025, 6, 1), 0).Single();
        Assert.Equal((EarthBranch.卯, "福徳宮", "△"), (d.Branch, d.PalaceName, d.Mark));
        Assert.Contains(d.Reasons, x => x.Contains("地劫"));
        // 2025-01-15 = 十二月十六 of lunar 2024: 流月12 = 巳 + 11 = 辰; day 16 = 辰 + 15 = 未 (遷移宮).
        var jan = ZiweiTakujitsuScanner.Scan(Engine, Chart(), new DateOnly(2025, 1, 15), 0).Single();
        Assert.Equal((EarthBranch.未, "遷移宮"), (jan.Branch, jan.PalaceName));
    }

    [Fact]
    public void ChangeTimeline_ListsAnnualAndLunarMonthStarts()
    {
        var ev = ZiweiChangeTimelineBuilder.Build(Engine, Chart(), new DateOnly(2025, 12, 15), new DateOnly(2026, 1, 31));
        // New moons: 2025-12-20 (十一月) and 2026-01-19 (十二月); 流年 2026 = 午 (交友宮).
        Assert.Equal([("流月", new DateOnly(2025, 12, 20)), ("流年", new DateOnly(2026, 1, 1)), ("流月", new DateOnly(2026, 1, 19))],
            ev.Select(e => (e.Category, e.Date)));
        Assert.Contains("交友宮", ev[1].Title);
        // 十二月 of lunar 2025 (乙巳): 五虎遁 戊寅 → 己丑, 流月命宮 = 午 + 11 = 巳 (官禄宮).
        Assert.Contains("官禄宮（己丑）", ev[2].Title);
    }

    [Fact]
    public void FollowUpDetector_KeepsAnnualAndBirthdayWithinClampedWindow()
    {
        var ev = ZiweiFollowUpDetector.Detect(Engine, "c1", "A", new DateOnly(1995, 2, 10), new TimeOnly(8, 0), Gender.Male,
            new DateOnly(2025, 12, 1), 6);
        Assert.Equal([(ZiweiFollowUpKinds.Annual, new DateOnly(2026, 1, 1)), (ZiweiFollowUpKinds.Birthday, new DateOnly(2026, 2, 10))],
            ev.Select(e => (e.Kind, e.Date)));
        Assert.Equal("31歳の誕生日", ev[1].Title);
    }

    [Theory]
    [InlineData(2025, 6, 1, 31, "亥", 5, 2025)]
    [InlineData(1997, 6, 1, 3, null, 4, 1997)]
    [InlineData(2025, 1, 15, 31, "亥", 12, 2024)]
    public void CockpitSnapshot_PicksDecadeAnnualAndLunarMonth(int y, int m, int d, int age, string? decade, int lunarMonth, int lunarYear)
    {
        var s = ZiweiCockpitSnapshotBuilder.Build(Engine, Chart(), new DateOnly(y, m, d));
        Assert.Equal(age, s.Age);
        Assert.Equal(decade, s.CurrentDecade?.Branch.ToString());
        Assert.Equal(y, s.CurrentAnnual.Year);
        Assert.Equal((lunarYear, lunarMonth), (s.CurrentMonthly.Year, s.CurrentMonthly.Month));
    }
}
