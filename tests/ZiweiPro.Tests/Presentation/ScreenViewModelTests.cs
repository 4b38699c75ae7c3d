/*
 * The premium screens' view models (mail pack, report studio, cockpit, presentation mode, library,
 * presenter) as the shell creates and feeds them, over real stores and exporters.
 */
using FortuneKit.Application.Operations;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Pdf;
using ZiweiPro.Presentation.ViewModels;
using ZiweiPro.Tests.Application;
using ZiweiPro.Tests.Pdf;
using ZiweiPro.Tests.Text;
using ZiweiPro.Text;
using ZiweiPro.Text.Library;

namespace ZiweiPro.Tests.Presentation;

/// <summary>
/// PremiumReadingLibrary.Enabled is static, so this class joins the PremiumSwitch collection and
/// xUnit does not run it in parallel with the other classes that flip the same switch.
/// </summary>
[Collection(nameof(PremiumSwitch))]
public class ScreenViewModelTests : IDisposable
{
    // The premium build turns the library on at start-up (App sets it from AppEdition.IsPremium).
    public ScreenViewModelTests() => PremiumReadingLibrary.Enabled = true;

    /// <summary>
    /// Turned off again after each test so the switch does not stay on for tests outside this
    /// class.
    /// </summary>
    public void Dispose() => PremiumReadingLibrary.Enabled = false;

    private static ReadingOutput Reading() => ReadingUseCaseTests.UseCase().Execute(ReadingUseCaseTests.Request);

    /// <summary>
    /// Each file gets its own new temp folder, so stores never share a file between tests.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(PdfExporterTests.TempDir(), name);

    [Fact]
    public void Mail_pack_drafts_each_category_with_filled_templates_and_writes_the_pdf()
    {
        var reading = Reading();
        var vm = new MailReadingPackViewModel(ReadingUseCaseTests.UseCase(), new JsonMailTemplateStore(TempFile("mail.json")), new MailReadingPdfExporter());
        vm.SetChart(reading.Chart, "C-1", ReadingUseCaseTests.Request);
        Assert.Equal("work", vm.SelectedCategory.Id);
        // The draft stays empty until BuildDraftCommand runs; only later changes regenerate it
        // automatically.
        Assert.Equal("", vm.MailText);

        vm.BuildDraftCommand.Execute(null);
        var work = vm.MailText;
        // After a draft is built, the status reports whether its length is in range.
        Assert.Contains("の範囲内", vm.Status);
        Assert.StartsWith("山田花子様", work);
        Assert.Contains("「仕事」", work);

        vm.TargetChars = 800;
        // Changing the category after the target length redrafts at once, without
        // BuildDraftCommand, and the status shows the new 800-character target.
        vm.SelectedCategory = vm.Categories.Single(c => c.Id == "love");
        Assert.Contains("「恋愛」", vm.MailText);
        Assert.Contains("目標 800字", vm.Status);
        Assert.NotEqual(work, vm.MailText);

        vm.ExportPdf(PdfExporterTests.TempDir(), null, false, null);
        // The last status line after export is the PDF path, which is read back to find the love
        // category's text.
        Assert.Contains("恋愛", string.Concat(PdfExporterTests.PageTexts(vm.Status.Split('\n')[^1])).Replace("\n", ""));
    }

    [Fact]
    public void Layout_saved_in_the_studio_is_used_by_the_next_reading_report_and_reloaded()
    {
        var path = TempFile("layout.json");
        var studio = new ReportStudioViewModel(new JsonReportLayoutStore(path));
        var annual = studio.StandardChapters.Single(c => c.Key == "annual");
        Assert.Equal(7, studio.StandardChapters.IndexOf(annual));
        // annual starts at index 7, so seven moves up take it to index 0.
        for (var i = 0; i < 7; i++) studio.MoveUpCommand.Execute(annual);
        studio.StandardChapters.Single(c => c.Key == "decades").IsEnabled = false;
        studio.CustomChapterTitle = "ご相談への補足";
        studio.CustomChapterBody = "転職の時期について補足します。";
        studio.SaveCommand.Execute(null);

        var reading = Reading();
        var lines = new List<ReadingLineDto> { new("大限", "第1大限", "大限の宮", "大限の所見"), new("流年", "今年", "流年の宮", "流年の所見") };
        // A new store over the same file gives the exporter the layout the studio just saved.
        var result = new ZiweiPdfReportExporter(new JsonReportLayoutStore(path)).ExportAsync(new ReportExportRequest(
            "山田花子", "総合鑑定", reading.RuleSetDisplayName, reading.ReadingText, lines, PdfExporterTests.TempDir(),
            ReportExportKind.Standard, null, null, false)).Result;
        var pages = PdfExporterTests.PageTexts(result.OutputPath).Select(p => p.Replace("\n", "").Replace(" ", "")).ToList();
        // Annual findings now come before the basic information chapter, and disabling decades
        // removes its findings entirely.
        Assert.True(pages.FindIndex(p => p.Contains("流年の所見")) < pages.FindIndex(p => p.Contains("基本情報と計算条件")));
        Assert.DoesNotContain(pages, p => p.Contains("大限の所見"));
        Assert.Contains(pages, p => p.Contains("ご相談への補足"));

        // A second studio over the same file must reload the order, the disabled chapter and the
        // custom chapter.
        var reopened = new ReportStudioViewModel(new JsonReportLayoutStore(path));
        Assert.Equal("annual", reopened.StandardChapters[0].Key);
        Assert.False(reopened.StandardChapters.Single(c => c.Key == "decades").IsEnabled);
        Assert.Equal("ご相談への補足", reopened.CustomChapterTitle);
    }

    [Fact]
    public void Cockpit_keeps_a_customers_notes_times_the_session_and_summarises_the_chart()
    {
        var reading = Reading();
        // Notes go to a JSON file and are kept per customer id, as the switch between C-1 and C-2
        // below shows.
        var vm = new LiveCockpitViewModel(ThemeScreenTests.Engine, new JsonCockpitNoteStore(TempFile("notes.json")));
        vm.SetChart(reading.Chart, "C-1", reading.ReadingText);
        Assert.Contains($"命宮 {ZiweiCodes.Kanji(reading.Chart.MingBranch)}", vm.CoreSummaryLine);
        Assert.StartsWith($"{DateTime.Now.Year}年", vm.AnnualLine);
        Assert.NotEmpty(vm.Sections);

        vm.StartTimerCommand.Execute(null);
        // Sleeping 1.1 s and then calling Tick should show an elapsed time between 00:01 and
        // 00:09.
        Thread.Sleep(1100);
        vm.Tick();
        Assert.Matches("^00:0[1-9]$", vm.ElapsedLabel);
        vm.SelectThemeCommand.Execute("仕事");
        // Selecting 仕事 narrows the sections to those whose heading mentions 仕事 or 財帛宮・官禄宮.
        Assert.All(vm.Sections, s => Assert.Matches("仕事|財帛宮・官禄宮", s.Heading));
        Assert.NotEmpty(vm.Sections);
        vm.NoteText = "転職の相談";
        vm.SaveNoteToHistoryCommand.Execute(null);
        var saved = Assert.Single(vm.NoteHistory);
        // The note records the theme, the whole seconds elapsed (1 after the 1.1 s sleep) and the
        // text; saving also resets the timer to 00:00.
        Assert.Equal(("仕事", 1, "転職の相談"), (saved.Theme, saved.ElapsedSeconds, saved.Text));
        Assert.Equal("00:00", vm.ElapsedLabel);

        vm.SelectedNote = saved;
        vm.BeginEditSelectedNoteCommand.Execute(null);
        vm.NoteText = "転職は来年";
        vm.UpdateSelectedNoteCommand.Execute(null);
        // Updating keeps the entry's id and save time and changes only its text.
        Assert.Equal((saved.EntryId, saved.SavedAt, "転職は来年"), (vm.NoteHistory[0].EntryId, vm.NoteHistory[0].SavedAt, vm.NoteHistory[0].Text));

        vm.SetChart(reading.Chart, "C-2", reading.ReadingText);
        // Customer C-2 has no notes of its own; returning to C-1 loads the saved note back from
        // the store.
        Assert.Empty(vm.NoteHistory);
        vm.SetChart(reading.Chart, "C-1", reading.ReadingText);
        vm.SelectedNote = vm.NoteHistory[0];
        vm.DeleteSelectedNoteCommand.Execute(null);
        Assert.Empty(vm.NoteHistory);
    }

    [Fact]
    public void Presentation_mode_builds_the_script_for_the_course_length()
    {
        var reading = Reading();
        var vm = new PresentationModeViewModel();
        vm.SetChart(reading.Chart, "C-1", reading.ReadingText);
        static IEnumerable<(ScriptChapterKind, int)> Plan(IEnumerable<ScriptChapter> chapters) => chapters.Select(c => (c.Kind, c.MinutesBudget));
        // The default course is 60 minutes; scripts are compared only by chapter kind and minute
        // budget.
        Assert.Equal(Plan(PresentationScriptBuilder.Build(reading.ReadingText, 60)), Plan(vm.ScriptChapters));

        vm.SetCourseMinutesCommand.Execute(vm.CourseOptions[0]);
        Assert.Equal(Plan(PresentationScriptBuilder.Build(reading.ReadingText, vm.CourseOptions[0])), Plan(vm.ScriptChapters));
        // The first course option differs from 60, so the comparison above really exercises a
        // change of length.
        Assert.NotEqual(60, vm.CourseOptions[0]);
        // A null chart clears the script.
        vm.SetChart(null, "", "");
        Assert.Empty(vm.ScriptChapters);
    }

    [Fact]
    public void Library_lists_categories_and_narrows_to_the_entries_of_the_chart()
    {
        var chart = Reading().Chart;
        var vm = new LibraryViewerViewModel();
        Assert.Equal(["すべて", "主星×分野", "主星×宮グループ", "四化×宮", "格局", "大限テーマ"], vm.Categories.Take(6).Select(c => c.DisplayName));
        // The first category, すべて, covers all entries, so only the other categories' counts are
        // summed to reach the total.
        Assert.Equal(vm.TotalCount, vm.Categories.Skip(1).Sum(c => c.Count));

        vm.SetChart(chart);
        // RelatedOnly keeps only the entries tied to the current chart, such as the ming palace's
        // first major star and the first decade's palace.
        vm.RelatedOnly = true;
        Assert.Equal(vm.RelatedCount, vm.Entries.Count);
        Assert.Contains(StarDomainLibrary.Find(chart.MingPalace.MajorStars[0].Name, "総合")!, vm.Entries);
        Assert.Contains(DecadeThemeLibrary.Find(ReadingMaster.NormalizePalace(chart.Decades[0].PalaceName), "意味")!, vm.Entries);
        vm.SelectedCategory = vm.Categories.Single(c => c.Name == "格局");
        // Choosing a category narrows the related entries further to that category.
        Assert.All(vm.Entries, e => Assert.Equal("格局", e.Category));
    }

    [Fact]
    public void Presenter_places_the_twelve_palaces_on_the_board_and_the_svg_draws_them()
    {
        var chart = Reading().Chart;
        var presenter = new ChartPresenter(chart);
        // Twelve distinct cells, all on the outer ring of a 4 × 4 grid (row 0 or 3, or column 0 or
        // 3), leaving the 2 × 2 centre free.
        Assert.Equal(12, presenter.PalaceCells.Select(c => (c.GridRow, c.GridCol)).Distinct().Count());
        Assert.All(presenter.PalaceCells, c => Assert.True(c.GridRow is 0 or 3 || c.GridCol is 0 or 3));
        var ming = presenter.PalaceCells.Single(c => c.IsMing);
        Assert.Equal((ZiweiCodes.Kanji(chart.MingBranch), "命宮"), (ming.Branch, ming.PalaceName));
        // 巳 always sits in the top-left corner, whatever the chart.
        Assert.Equal((0, 0), presenter.PalaceCells.Where(c => c.Branch == "巳").Select(c => (c.GridRow, c.GridCol)).Single());

        var svgs = ChartSvgBuilder.Build(presenter);
        // The builder gives four SVGs; the first labels each palace as "branch name".
        Assert.Equal(4, svgs.Count);
        Assert.All(chart.Palaces, p => Assert.Contains($"{ZiweiCodes.Kanji(p.Branch)} {p.Name}", svgs[0]));
    }
}
