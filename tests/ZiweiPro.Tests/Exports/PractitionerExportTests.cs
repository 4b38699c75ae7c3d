/*
 * The lecturer kit, follow-up centre, prep sheet and mail draft jobs run the way App's routines
 * call them (temp folders and a temp encrypted database), then the written PDF is read back.
 */
using System.Diagnostics;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using FortuneKit.Pdf;
using ZiweiPro.Application.Learning;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Pdf;
using ZiweiPro.Rulesets;
using ZiweiPro.Text;

namespace ZiweiPro.Tests.Exports;

/// <summary>
/// Each instance has its own folder for PDFs, JSON stores and the database, and Dispose deletes the
/// whole folder.
/// </summary>
public sealed class PractitionerExportTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ziwei-practice-" + Guid.NewGuid().ToString("N"));
    private static readonly ZiweiCalculationEngine Engine = new();
    /// <summary>
    /// The reading use case is static and shared by every test, so it has to stay free of per-test
    /// state.
    /// </summary>
    private static readonly ExecuteReadingUseCase Reading = new(Engine, new DefaultRuleSetCatalog(), new ProfessionalReadingTextGenerator());
    private static readonly ReadingRequest Sample = new("サンプル 太郎", new(1985, 6, 15), new(10, 30), Gender.Male, "ZIWEI_STANDARD", "総合鑑定", null);

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>pdftotext maps some glyphs to Kangxi radicals (⽣ for 生); NFKC folds them back.</summary>
    private static string PdfText(string path)
    {
        // This requires the pdftotext tool on the PATH. The "-" argument sends the extracted text
        // to standard output.
        using var p = Process.Start(new ProcessStartInfo("pdftotext", ["-enc", "UTF-8", path, "-"]) { RedirectStandardOutput = true })!;
        // Standard output is read to the end before waiting, so a full pipe buffer cannot stall
        // the child process.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text.Normalize(System.Text.NormalizationForm.FormKC);
    }

    [Theory]
    [InlineData(LecturerKitLevel.Beginner)]
    [InlineData(LecturerKitLevel.Intermediate)]
    public void ExportLecturerKit_MasksPersonalDataAndGrowsWithLevel(LecturerKitLevel level)
    {
        var chart = Reading.ComputeChart(Sample);
        var steps = LecturerKitContentBuilder.BuildSteps(chart, level);
        var quiz = LecturerKitContentBuilder.BuildQuiz(chart, level);
        var faqs = new[] { new LecturerKitFaqDto("「命宮」とは？", "その人の基本的な性質を表す宮。") };
        var result = new LecturerKitPdfExporter().Export(new LecturerKitPdfRequest(
            "紫微斗数 講師キット", Sample.BirthDate, Sample.Gender, level, steps, faqs, quiz, _dir, null, false, null));

        bool mid = level == LecturerKitLevel.Intermediate;
        // Beginner yields 6 steps with one masked, and intermediate yields 10 with two masked.
        Assert.Equal(mid ? 10 : 6, steps.Count);
        Assert.Equal(mid ? 2 : 1, steps.Count(s => s.IsMasked));
        Assert.True(quiz.Count >= (mid ? 7 : 3));
        Assert.All(quiz, q => Assert.Contains(q.Answer, q.Choices));
        // No step body may reveal the sample's birth year or birth day.
        Assert.DoesNotContain(steps, s => s.Body.Contains("1985") || s.Body.Contains("6月15日"));
        Assert.Equal(5, result.PageCount);
        Assert.Equal(PdfPageCounter.Count(result.OutputPath), result.PageCount);
        var text = PdfText(result.OutputPath);
        // The PDF shows only the birth decade, never the customer's name.
        Assert.Contains("1980年代生まれ", text);
        Assert.DoesNotContain("サンプル", text);
        // The question is NFKC-normalized like the extracted text, so both sides compare in the
        // same form.
        Assert.Contains(quiz[0].Question.Normalize(System.Text.NormalizationForm.FormKC), text);
    }

    private (SqliteCustomerRepository Customers, SqlitePracticeRepository Practice) Stores()
    {
        // One factory serves both repositories, so customers and appointments share a single
        // encrypted file keyed "k".
        var factory = new SqliteConnectionFactory(new SqliteDataOptions(Path.Combine(_dir, "db", "ziwei-pro.db"), "k"));
        return (new SqliteCustomerRepository(factory), new SqlitePracticeRepository(factory));
    }

    private static async Task<string> AddCustomer(ICustomerRepository repo, string name, DateOnly birth) =>
        (await new CreateCustomerUseCase(repo).ExecuteAsync(new CreateCustomerRequest(name, "", birth, null, Gender.Female, "", ""))).CustomerId;

    [Fact]
    public async Task ExportFollowUp_LettersForCustomersWithEventsAndSkipsMissingBirthDate()
    {
        var (repo, _) = Stores();
        await new InitializeCustomerStoreUseCase(repo).ExecuteAsync();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A birthday 10 days ahead that turns 40 falls inside the three-month window used below.
        await AddCustomer(repo, "誕生 花子", today.AddDays(10).AddYears(-40));
        // The default DateOnly marks a missing birth date, and the loop below skips that customer.
        await AddCustomer(repo, "不明 次郎", default);
        var customers = await new SearchCustomersUseCase(repo).ExecuteAsync(new CustomerSearchQuery("", 500, 0));
        // none.json is never written in this test, so the templates come from whatever Load
        // returns for a missing file.
        var templates = new JsonMailTemplateStore(Path.Combine(_dir, "none.json")).Load();
        string Fill(string t, string name) => t.Replace("{customerName}", name).Replace("{category}", "フォローセンターからのお便り");

        var skipped = customers.Where(c => c.BirthDate == default).Select(c => c.DisplayName).ToList();
        var letters = new List<FollowUpLetterInput>();
        foreach (var c in customers.Where(c => c.BirthDate != default))
        {
            // Customers have no stored birth time here, so noon stands in. The 3 matches the
            // three-month span passed to the exporter.
            var events = ZiweiFollowUpDetector.Detect(Engine, c.CustomerId, c.DisplayName, c.BirthDate, new TimeOnly(12, 0), c.Gender, today, 3, null);
            var chart = Engine.Calculate(new BirthProfile(c.DisplayName, c.BirthDate, new TimeOnly(12, 0), c.Gender), ZiweiFollowUpDetector.DefaultProfile);
            var cockpit = ZiweiCockpitSnapshotBuilder.Build(Engine, chart, today);
            letters.Add(new FollowUpLetterInput(c.CustomerId, c.DisplayName, $"流年 {cockpit.CurrentAnnual.PalaceName}", events,
                Fill(templates.Greeting, c.DisplayName), Fill(templates.Closing, c.DisplayName)));
        }
        var result = new FollowUpCenterPdfExporter().Export(new FollowUpCenterPdfRequest(today, today.AddMonths(3), 3, customers.Count,
            letters, skipped, Fill(templates.Disclaimer, ""), _dir, null, false, null));

        // The letter name 誕生 花子 is followed by 様 with no space, while a skipped name is printed
        // with a space before 様.
        Assert.Equal(["不明 次郎"], skipped);
        Assert.Contains(Assert.Single(letters).Events, e => e.Kind == ZiweiFollowUpKinds.Birthday);
        Assert.Equal(2, result.PageCount);
        var text = PdfText(result.OutputPath);
        Assert.Contains("誕生 花子様", text);
        Assert.Contains("不明 次郎 様", text);
        Assert.Contains("40歳の誕生日", text);
    }

    [Fact]
    public void ExportFollowUp_NoCustomerDue_SaysThereIsNothingToFollowUp()
    {
        var today = new DateOnly(2026, 4, 1);
        // With no letters and no skipped names, the PDF still carries a sentence saying there is
        // nothing to follow up.
        var result = new FollowUpCenterPdfExporter().Export(new FollowUpCenterPdfRequest(today, today.AddMonths(1), 1, 0,
            [], [], "", _dir, null, false, null));
        Assert.Contains("この期間にフォローするお客様はいません。", PdfText(result.OutputPath));
    }

    [Fact]
    public async Task ExportPrepSheet_OneSheetPerAppointmentLinkedByExactName()
    {
        var (repo, practice) = Stores();
        await new InitializeCustomerStoreUseCase(repo).ExecuteAsync();
        await new InitializePracticeStoreUseCase(practice).ExecuteAsync();
        var id = await AddCustomer(repo, "準備 花子", new DateOnly(1988, 3, 3));
        await new CreateReadingSessionUseCase(repo).ExecuteAsync(new CreateReadingSessionRequest(id, "ZIWEI_STANDARD", "転職相談", "", "", "", "", ""));
        var notes = new JsonCockpitNoteStore(Path.Combine(_dir, "notes.json"));
        notes.Append(id, new CockpitNoteEntry(DateTimeOffset.Now, "仕事", 60, "春の異動を気にされていた", "n1"));
        var date = new DateOnly(2026, 4, 10);
        var create = new CreateAppointmentUseCase(practice);
        // Local times, as App compares each appointment's local date with the target date.
        DateTimeOffset At(int day, int hour) => new(new DateTime(2026, 4, day, hour, 0, 0));
        // The trailing space in the name tests the Trim at the matching step.
        await create.ExecuteAsync(new CreateAppointmentRequest("準備 花子 ", At(10, 10), 8000, "総合鑑定", "予約", ""));
        await create.ExecuteAsync(new CreateAppointmentRequest("飛込 一郎", At(10, 15), 5000, "相性", "予約", "初回"));
        // This appointment falls on the 11th and is dropped by the local-date filter.
        await create.ExecuteAsync(new CreateAppointmentRequest("準備 花子", At(11, 10), 8000, "別日", "予約", ""));

        var appointments = (await new ListAppointmentsUseCase(practice).ExecuteAsync(2000))
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == date).ToList();
        var customers = await new SearchCustomersUseCase(repo).ExecuteAsync(new CustomerSearchQuery("", 500, 0));
        var inputs = appointments.Select(a =>
        {
            var matches = customers.Where(c => c.DisplayName == a.CustomerName.Trim()).ToList();
            // Only a single exact name match links a customer. More than one match leaves it
            // unlinked and sets the final Build flag.
            var c = matches.Count == 1 ? matches[0] : null;
            var lookup = c is null ? null : new PrepSheetContentBuilder.CustomerLookup(c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime ?? new TimeOnly(12, 0), c.Gender);
            // The Select lambda is synchronous, so the session lookup blocks on the async call.
            var session = c is null ? null : new ListReadingSessionsUseCase(repo).ExecuteAsync(c.CustomerId, 1).GetAwaiter().GetResult().FirstOrDefault();
            // The latest note is chosen by SavedAt.
            var note = c is null ? null : notes.Load(c.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();
            return PrepSheetContentBuilder.Build(Engine, a, lookup, date, session, note, null, matches.Count > 1);
        }).ToList();
        var result = new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(date, inputs, _dir, null, false, null));

        Assert.Equal(2, inputs.Count);
        var linked = Assert.Single(inputs, i => i.Customer is not null);
        Assert.Contains("命宮", linked.ChartSummary);
        Assert.Contains("転職相談", linked.LastSessionText);
        Assert.Contains("春の異動", linked.LastNoteText);
        var other = Assert.Single(inputs, i => i.Customer is null);
        // The unlinked walk-in gets an empty chart summary and "記録なし" as its last session text.
        Assert.Equal(("", "記録なし"), (other.ChartSummary, other.LastSessionText));
        // The exporter produces three pages for these two sheets.
        Assert.Equal(3, result.PageCount);
        var text = PdfText(result.OutputPath);
        Assert.Contains("飛込 一郎 様", text);
        Assert.Contains("顧客台帳に未登録", text);
    }

    [Theory]
    [InlineData(800)]
    [InlineData(1600)]
    public void ExportMailDraft_WholeHeadingsWithinBounds(int chars)
    {
        var chart = Reading.ComputeChart(Sample);
        // The loose phrase resolves to the "work" category, whose ReadingTheme drives the reading
        // below.
        var category = MailDraftBuilder.ResolveCategoryFromLoose("仕事の相談");
        var reading = Reading.Execute(Sample with { Theme = category.ReadingTheme }).ReadingText;
        // chars is the target length. The draft reports bounds around it and the headings it used.
        var draft = MailDraftBuilder.Build(reading, category.Id, chars);
        var templates = new JsonMailTemplateStore(Path.Combine(_dir, "none.json")).Load();
        string Fill(string t) => t.Replace("{customerName}", chart.Input.DisplayName).Replace("{category}", category.Label);
        var result = new MailReadingPdfExporter().Export(new MailReadingPdfRequest(chart.Input.DisplayName, category.Label, chars, draft.Text,
            Fill(templates.Greeting), Fill(templates.Closing), Fill(templates.Disclaimer), _dir, null, false));

        Assert.Equal("work", category.Id);
        Assert.InRange(draft.CharCount, draft.LowerBound, draft.UpperBound);
        Assert.True(draft.LowerBound < chars && chars < draft.UpperBound);
        var headings = ReadingTextSections.Split(reading).Select(s => s.Heading).ToList();
        // Every line beginning with 【 in the draft is a used heading, in order. This shows
        // sections are taken whole.
        Assert.Equal(draft.UsedHeadings, draft.Text.Split('\n').Where(l => l.StartsWith('【')));
        Assert.All(draft.UsedHeadings, h => Assert.Contains(h, headings));
        Assert.Contains(draft.UsedHeadings, h => h.StartsWith("【テーマ別の深掘り"));
        Assert.True(result.PageCount >= 1);
        Assert.Contains("サンプル 太郎様", PdfText(result.OutputPath));
    }

    /// <summary>
    /// Unrelated text and null both fall back to "general". "Money" maps to money, and words
    /// containing 転職 or 恋愛 map to their categories.
    /// </summary>
    [Theory]
    [InlineData(null, "general")]
    [InlineData("まったく関係ない言葉", "general")]
    [InlineData("Money", "money")]
    [InlineData("転職したい", "career-change")]
    [InlineData("恋愛運", "love")]
    public void ResolveCategoryFromLoose_UnknownWordsFallBackToGeneral(string? text, string id)
        => Assert.Equal(id, MailDraftBuilder.ResolveCategoryFromLoose(text).Id);

    [Fact]
    public void MailDraft_ShortReadingIsReportedOutOfBounds()
    {
        // A reading far shorter than the 1600 target is kept as it is, and the draft reports its
        // count below LowerBound.
        var draft = MailDraftBuilder.Build("【見出し】\n短い本文です。", "general", 1600);
        Assert.Equal(["【見出し】"], draft.UsedHeadings);
        Assert.True(draft.CharCount < draft.LowerBound);
    }

    [Theory]
    [InlineData("{\"greeting\":\"{customerName}様へ\",\"closing\":null}", "{customerName}様へ")]
    [InlineData("not json", null)]
    public void MailTemplateStore_MissingFieldsTakeDefaults(string json, string? greeting)
    {
        // The folder must exist before the JSON file is written into it.
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "mail-templates.json");
        File.WriteAllText(path, json);
        var t = new JsonMailTemplateStore(path).Load();
        // A present greeting is kept. A null closing and a missing disclaimer fall back to
        // MailTemplates.Default, and invalid JSON yields all defaults.
        Assert.Equal(greeting ?? MailTemplates.Default.Greeting, t.Greeting);
        Assert.Equal((MailTemplates.Default.Closing, MailTemplates.Default.Disclaimer), (t.Closing, t.Disclaimer));
    }

    [Fact]
    public void SnsCardFileNaming_EveryKindGivesItsOwnPng()
    {
        var names = (from t in Enum.GetValues<SnsCardTemplateKind>()
                     from s in Enum.GetValues<SnsCardSizeKind>()
                     from c in Enum.GetValues<SnsCardColorThemeKind>()
                     select SnsCardFileNaming.BuildFileName(t, new DateOnly(2026, 3, 1), s, c)).ToList();
        // All 18 template, size and colour combinations give distinct names.
        Assert.Equal(18, names.Distinct().Count());
        // Names follow sns_yyyyMMdd_template_size_colour.png.
        Assert.All(names, n => Assert.Matches(@"^sns_20260301_\w+_\w+_\w+\.png$", n));
        Assert.Contains("sns_20260301_MonthlyTheme_Story_PurpleGold.png", names);
    }
}
