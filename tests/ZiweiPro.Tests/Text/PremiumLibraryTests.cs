/*
 * The premium reading library: its passages in the reading text, deep dives that restate nothing
 * the reading says, and an entry for every key callers pass.
 */
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Tests.Application;
using ZiweiPro.Text;
using ZiweiPro.Text.Library;

namespace ZiweiPro.Tests.Text;

/// <summary>
/// PremiumReadingLibrary.Enabled is static state, so any test that flips it must join this
/// collection, which does not run in parallel.
/// </summary>
[CollectionDefinition(nameof(PremiumSwitch), DisableParallelization = true)]
public class PremiumSwitch;

[Collection(nameof(PremiumSwitch))]
public class PremiumLibraryTests
{
    [Fact]
    public void Reading_text_includes_library_passages_only_when_enabled()
    {
        // One chart serves both generations, so only the flag differs between premium and plain.
        var chart = ReadingUseCaseTests.UseCase().ComputeChart(ReadingUseCaseTests.Request);
        var lifeMaster = MasterMiscLibrary.FindLifeMaster(chart.LifeMaster)!.Body;
        // Each birth 四化 passage is looked up by its kind name and normalized palace name. The !
        // assumes an entry exists.
        var birthSihua = chart.BirthTransformations.Select(t => TransformationLibrary.Find(t.Kind.ToString(), ReadingMaster.NormalizePalace(t.PalaceName))!.Body);
        try
        {
            PremiumReadingLibrary.Enabled = true;
            // The flag is read at generation time, so toggling it between the two calls is enough.
            var premium = new ProfessionalReadingTextGenerator().Generate(chart, "総合");
            PremiumReadingLibrary.Enabled = false;
            var plain = new ProfessionalReadingTextGenerator().Generate(chart, "総合");

            Assert.Contains(lifeMaster, premium);
            Assert.All(birthSihua, body => Assert.Contains(body, premium));
            Assert.DoesNotContain(lifeMaster, plain);
            Assert.All(birthSihua, body => Assert.DoesNotContain(body, plain));
        }
        finally
        {
            // Reset in finally so a failed assert does not leave premium on for the next test.
            PremiumReadingLibrary.Enabled = false;
        }
    }

    // The deep dive closes the theme section: none of its clauses (between 。、 and brackets) may
    // stand anywhere else in the reading.
    [Fact]
    public void A_theme_readings_deep_dive_restates_nothing_the_reading_says()
    {
        // Splits on 。、 and round brackets, and drops pieces shorter than ten characters, so short
        // stock phrases do not count as restatement.
        static string[] Clauses(string text) =>
            text.Split(['。', '、', '（', '）', '\n'], StringSplitOptions.TrimEntries).Where(c => c.Length >= 10).ToArray();
        try
        {
            PremiumReadingLibrary.Enabled = true;
            foreach (var theme in new[] { "総合", "恋愛", "仕事", "金運", "健康" })
            {
                var reading = ReadingUseCaseTests.UseCase().Execute(ReadingUseCaseTests.Request with { Theme = theme }).ReadingText;
                // The deep dive is the last line of the section headed 【テーマ別の深掘り, and it must be a
                // StarDomainLibrary body word for word.
                var deepDive = ReadingTextSections.Split(reading).Single(s => s.Heading.StartsWith("【テーマ別の深掘り")).Body.Split('\n')[^1];
                Assert.Contains(deepDive, StarDomainLibrary.Entries.Select(e => e.Body));
                // The deep dive is cut out of the reading first, so its own clauses do not match
                // themselves.
                Assert.Empty(Clauses(deepDive).Intersect(Clauses(reading.Replace(deepDive, ""))));
            }
        }
        finally
        {
            PremiumReadingLibrary.Enabled = false;
        }
    }

    private static readonly string[] Stars = ["紫微", "天機", "太陽", "武曲", "天同", "廉貞", "天府", "太陰", "貪狼", "巨門", "天相", "天梁", "七殺", "破軍"];
    private static readonly string[] Palaces = ["命宮", "兄弟宮", "夫妻宮", "子女宮", "財帛宮", "疾厄宮", "遷移宮", "交友宮", "官禄宮", "田宅宮", "福徳宮", "父母宮"];

    [Fact]
    public void Every_key_the_callers_pass_has_an_entry()
    {
        var found = new List<PremiumReadingEntry?>();
        foreach (var s in Stars)
        {
            found.AddRange(new[] { "総合", "恋愛", "仕事", "金運", "健康", "対人" }.Select(d => StarDomainLibrary.Find(s, d)));
            found.AddRange([StarPalaceGroupLibrary.FindByPalace(s, "命宮"), StarPalaceGroupLibrary.Find(s, "社会系"), StarPalaceGroupLibrary.Find(s, "六親系"),
                MasterMiscLibrary.FindBrightness(s, "強い時"), MasterMiscLibrary.FindBrightness(s, "弱い時")]);
            // Every ordered pair of the fourteen stars' groups, 14 × 14 lookups per test run.
            found.AddRange(Stars.Select(o => StarPairLibrary.Find(StarPairLibrary.GroupOf(s)!, StarPairLibrary.GroupOf(o)!)));
        }
        foreach (var p in Palaces)
        {
            found.AddRange(new[] { "化禄", "化権", "化科", "化忌" }.Select(k => TransformationLibrary.Find(k, p)));
            found.AddRange([DecadeThemeLibrary.Find(p, "意味"), DecadeThemeLibrary.Find(p, "過ごし方")]);
        }
        foreach (var g in new[] { "命無正曜", "殺破狼格", "機月同梁格", "紫府同宮格", "巨日同宮格", "火貪格", "鈴貪格", "君臣慶會格", "禄馬交馳格", "三奇加会格" })
            found.AddRange([GejuLibrary.Find(g, "基本編"), GejuLibrary.Find(g, "活用編")]);
        foreach (var b in ZiweiCodes.BranchNames)
            found.AddRange(new[] { "総合", "仕事", "金運", "恋愛", "健康" }.Select(t => AnnualBranchLibrary.Find(b, t)));
        foreach (var p in StarPalaceGroupLibrary.PalaceToGroup.Keys)
            found.AddRange(new[] { "本質", "仕事場面", "対人場面", "整え方" }.Select(t => PalaceDepthLibrary.Find(p, t)));
        for (var m = 1; m <= 12; m++) found.AddRange([MonthlyFlowLibrary.Find(m, "テーマ"), MonthlyFlowLibrary.Find(m, "実務のヒント")]);
        found.AddRange(new[] { "貪狼", "巨門", "禄存", "文曲", "廉貞", "武曲", "破軍" }.Select(MasterMiscLibrary.FindLifeMaster));
        found.AddRange(new[] { "火星", "天相", "天梁", "天同", "天機", "文昌" }.Select(MasterMiscLibrary.FindBodyMaster));
        found.AddRange([AssistStarLibrary.Find("禄存", "本質"), AssistStarLibrary.Find("禄存", "活かし方")]);

        // Fails on any null lookup and on any entry whose body is blank.
        Assert.All(found, e => Assert.False(string.IsNullOrWhiteSpace(e?.Body)));
        Assert.Equal(Palaces, StarPalaceGroupLibrary.PalaceToGroup.Keys);
        // Assert.Subset checks that the entries found are a subset of AllEntries, so every entry
        // these keys reach is listed in the library's full set.
        Assert.Subset(PremiumReadingLibrary.AllEntries().ToHashSet(), found.ToHashSet()!);
    }
}
