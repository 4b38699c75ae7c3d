using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Tests.Application;

public class OperationsTests
{
    private static SihuaEntry At(EarthBranch b) => new(SihuaKind.化禄, "太陽", "命宮", b);

    [Fact]
    public void MonthOverlap_counts_each_month_entry_once_and_ranks_months()
    {
        var score = MonthOverlapCalculator.Score([At(EarthBranch.子), At(EarthBranch.丑)], [At(EarthBranch.子)], [At(EarthBranch.子)]);

        Assert.Equal((1, 2), (score.Score, score.MaxScore));
        Assert.Equal(["大限", "流年"], score.Transformations[0].MatchedWith.Select(m => m.Level));
        var top = MonthOverlapCalculator.SelectTopMonths([(5, 2), (1, 2), (3, 1)], 2);
        Assert.Equal([1, 5], top.TopMonths);
        Assert.False(top.AllSameScore);
        Assert.True(MonthOverlapCalculator.SelectTopMonths([], 3).AllSameScore);
    }

    [Theory]
    [InlineData(30, 8, 12, 7, 3)]
    [InlineData(45, 15, 22, 15, 8)]
    public void PresentationScript_places_reading_sections_into_four_timed_chapters(int minutes, int core, int palace, int theme, int summary)
    {
        var text = ReadingUseCaseTests.UseCase().Execute(ReadingUseCaseTests.Request).ReadingText;

        var chapters = PresentationScriptBuilder.Build(text, minutes);

        Assert.Equal([core, palace, theme, summary], chapters.Select(c => c.MinutesBudget));
        Assert.All(chapters, c => Assert.NotEmpty(c.Sections));
        Assert.Contains(chapters[0].Sections, s => s.Heading == "【三方四正】");
        Assert.Equal("【テーマ別の深掘り（仕事）】", chapters[2].Sections.Single().Heading);
        Assert.All(chapters.SelectMany(c => c.Sections), s => Assert.StartsWith(s.KeyPoint, s.Body));
    }

    [Fact]
    public void Sections_split_at_headings_and_drop_text_before_the_first()
    {
        Assert.Equal([("【A】", "本文1\n続き"), ("【B】", "")], ReadingTextSections.Split("前置き\r\n【A】\n本文1\n続き\n\n【B】\n"));
        Assert.Empty(ReadingTextSections.Split("見出しのない文"));
    }

    [Fact]
    public void ReportLayoutStore_round_trips_and_reads_a_broken_file_as_null()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "layout.json");
        var store = new JsonReportLayoutStore(path);
        Assert.Null(store.Load());

        store.Save(new ReportLayoutSettings([new("palace-depth-deepdive", false)], [], "独自章", "本文"));
        var loaded = new JsonReportLayoutStore(path).Load()!;

        Assert.Equal(new ReportChapterSetting("palace-depth-deepdive", false), loaded.StandardChapters.Single());
        Assert.Equal(("独自章", "本文"), (loaded.CustomChapterTitle, loaded.CustomChapterBody));
        File.WriteAllText(path, "{broken");
        Assert.Null(store.Load());
    }

    [Fact]
    public void CockpitNoteStore_keeps_notes_per_customer_through_append_update_delete()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "cockpit-notes.json");
        var store = new JsonCockpitNoteStore(path);
        Assert.Empty(store.Load("C1"));
        var first = new CockpitNoteEntry(DateTimeOffset.Now, "仕事", 90, "転職の相談", "Z-1");

        store.Append("C1", first);
        store.Append("C1", first with { EntryId = "Z-2", Text = "二件目" });
        store.Append("C2", first with { EntryId = "Z-3" });
        store.Update("C1", first with { Theme = "恋愛", Text = "直した" });
        store.Delete("C1", "Z-2");

        var reloaded = new JsonCockpitNoteStore(path);
        Assert.Equal(first with { Theme = "恋愛", Text = "直した" }, reloaded.Load("C1").Single());
        Assert.Equal("Z-3", reloaded.Load("C2").Single().EntryId);
        Assert.Throws<KeyNotFoundException>(() => reloaded.Update("C1", first with { EntryId = "Z-9" }));
    }
}
