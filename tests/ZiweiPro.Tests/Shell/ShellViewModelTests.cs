/*
 * The GUI's jobs through ShellViewModel as App builds it: the --self-test path (trial start-up,
 * StartWork, intake and the trial date window) and every command of the window. Each test starts
 * behind the licence (IsActivated = true) as App's routines do, unless it checks the trial.
 */
using System.Text.Json;
using FortuneKit.Licensing;
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Presentation.Navigation;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Tests.Shell;

public sealed class ShellViewModelTests
{
    [Fact]
    public void SelfTestPath_TrialStartup_StartWork_IntakeAndDateWindow()
    {
        using var host = new ShellHost();
        var shell = host.Shell;
        // A fresh host has no licence, so the shell starts locked: diagnostics screen, four nav
        // items, only the standard rule set, and a chart already computed for the trial default
        // date.
        Assert.True(shell.IsTrial);
        Assert.False(shell.IsNavigationEnabled);
        Assert.Equal(AppScreen.FirstRunDiagnostics, shell.SelectedScreen);
        Assert.Equal(4, shell.NavItems.Count);
        Assert.Equal("ZIWEI_STANDARD", Assert.Single(shell.RuleSets).RuleSetId);
        Assert.EndsWith("体験版", shell.ProductName);
        Assert.Equal(TrialInputPolicy.DefaultDate, shell.LastChart?.Input.BirthDate);

        // StartWork both switches to intake and unlocks navigation.
        shell.StartWorkCommand.Execute(null);
        Assert.Equal(AppScreen.IntakeExecution, shell.SelectedScreen);
        Assert.True(shell.IsNavigationEnabled);

        // Kept as trial on purpose: this date lies inside the trial window, so the chart is
        // recomputed.
        host.WithSample(activated: false, date: "1986/06/15");
        var chart = shell.LastChart;
        Assert.Equal(new DateOnly(1986, 6, 15), chart?.Input.BirthDate);
        Assert.Contains("【", shell.PreviewText);

        // One day past WindowEnd. The chart stays the very same object and only the status
        // changes. WindowStart itself is then accepted, so the window includes its first day.
        shell.IntakeBirthDateText = TrialInputPolicy.WindowEnd.AddDays(1).ToString("yyyy/MM/dd");
        Assert.Same(chart, shell.LastChart);
        Assert.Equal(TrialInputPolicy.OutOfRangeMessage, shell.StatusMessage);
        shell.IntakeBirthDateText = TrialInputPolicy.WindowStart.ToString("yyyy/MM/dd");
        Assert.Equal(TrialInputPolicy.WindowStart, shell.LastChart?.Input.BirthDate);

        // Activating widens the navigation and the rule-set list on the same instance, with no
        // restart.
        shell.IsActivated = true;
        Assert.True(shell.NavItems.Count > 4);
        Assert.True(shell.RuleSets.Count > 1);
    }

    [Fact]
    public async Task ExecuteReading_MovesToWorkbench_AndRecordsTheSessionOfTheSelectedCustomer()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        // CreateCustomer selects the new customer, which SelectedCustomer! relies on.
        shell.CreateCustomerCommand.Execute(null);
        var customer = shell.SelectedCustomer!;

        await shell.ExecuteReadingCommand.ExecuteAsync(null);
        Assert.Equal(AppScreen.ChartWorkbench, shell.SelectedScreen);
        // Deselecting and reselecting makes the shell reload ReadingHistory for that customer. The
        // test relies on this to show the session was recorded, not just kept on screen.
        shell.SelectedCustomer = null;
        shell.SelectedCustomer = customer;
        // The intake theme is blank; the session carries the reading's theme.
        Assert.Equal("総合鑑定", Assert.Single(shell.ReadingHistory).Theme);
    }

    [Fact]
    public void Compatibility_OneToOne_AndGroup()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        var partner = AddCustomer(shell, "相手 花子", "1988/03/03", "女");
        AddCustomer(shell, "友人 次郎", "1990/11/20", "男");
        AddCustomer(shell, "同僚 三郎", "1979/05/05", "男");
        // AddCustomer left the intake holding the last customer's data. Clearing the selection and
        // rerunning WithSample makes person A the sample again.
        shell.SelectedCustomer = null;
        host.WithSample();
        shell.SelectedCompatibilityCustomerB = partner;

        shell.ExecuteCompatibilityCommand.Execute(null);
        Assert.Equal(AppScreen.Compatibility, shell.SelectedScreen);
        Assert.Equal("相手 花子", shell.LastCompatibility?.NameB);

        // Three ticked members give 3·2/2 = 3 pairs.
        foreach (var member in shell.GroupMembers.Take(3)) member.IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.Equal(3, shell.GroupPairs.Count);
    }

    [Theory]
    [InlineData("standard")]
    [InlineData("summary")]
    [InlineData("annual")]
    [InlineData("lifetime")]
    [InlineData("compatibility")]
    public async Task PreviewAndPdfExport_OfEachKind(string kind)
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        // The compatibility report needs a computed pair first. ComputeOneToOneCompatibility
        // returns true once one exists.
        if (kind == "compatibility")
        {
            shell.SelectedCompatibilityCustomerB = AddCustomer(shell, "相手 花子", "1988/03/03", "女");
            Assert.True(shell.ComputeOneToOneCompatibility());
        }
        // The preview status must name this theme by its display name.
        shell.SelectedDesignThemeId = "kinari-sumi";

        await shell.RefreshPreviewCommand.ExecuteAsync(kind);
        Assert.NotEmpty(shell.PreviewPages);
        Assert.Contains("デザイン: 生成り墨", shell.PreviewStatus);

        // With asking switched on, the picker answers host.Folder, so the PDF must land directly
        // in it.
        shell.AskPdfLocationEachTime = true;
        await shell.ExportPdfReportCommand.ExecuteAsync(kind);
        // The status message ends with the saved path on its last line.
        var path = shell.PdfStatusMessage!.Split('\n')[^1];
        Assert.Equal(host.Folder, Path.GetDirectoryName(path));
        Assert.StartsWith("%PDF", File.ReadAllText(path)[..4]);
    }

    [Fact]
    public void ScreenPdf_AsksForTheFolderEachTime_RemembersIt_AndStopsOnCancel()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        shell.AskPdfLocationEachTime = true;
        // A subfolder that does not exist yet. The PDF must end up inside it, and PdfSaveFolder
        // must keep it for next time.
        host.PickedFolder = host.At("picked");

        shell.ExportScreenPdfCommand.Execute(shell.ThemeLifeMap);
        Assert.Equal(host.PickedFolder, Path.GetDirectoryName(shell.ThemeLifeMap.PdfStatus.Split('\n')[^1]));
        Assert.Equal(host.PickedFolder, shell.PdfSaveFolder);

        // A null answer cancels. Exactly one PDF in the whole tree proves the second export wrote
        // nothing.
        host.PickedFolder = null;
        shell.ExportScreenPdfCommand.Execute(shell.MailReadingPack);
        Assert.Contains("キャンセル", shell.StatusMessage);
        Assert.Single(Directory.GetFiles(host.Folder, "*.pdf", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ReadingOutputs_Polish_MailDraft_AndChartJson()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();

        // No model is found, so polishing falls back to the offline polisher and its fixed closing
        // sentence.
        await shell.PolishReadingTextCommand.ExecuteAsync(null);
        Assert.EndsWith("本鑑定は紫微斗数上の傾向整理としてお読みください。", shell.ReadingEditorText);
        Assert.Equal("オフライン整形（定型の整え）", shell.StatusMessage);

        shell.GenerateMailDraftCommand.Execute(null);
        Assert.StartsWith("サンプル 太郎 様", shell.MailDraftText);
        // The draft names the chart's 命宮 by its branch kanji.
        Assert.Contains("命宮 " + shell.LastChart!.MingBranch.Kanji(), shell.MailDraftText);

        shell.ExportChartJsonCommand.Execute(null);
        var path = shell.JsonExportStatus!.Split('\n')[^1];
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            // The exported chart lists all twelve palaces. The file is deleted in finally even
            // when the assert fails.
            Assert.Equal(12, json.RootElement.GetProperty("Palaces").GetArrayLength());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Customers_TrialCapOfFive_AndDeleteLeavesNoGroupMember()
    {
        using var host = new ShellHost();
        var shell = host.WithSample(activated: false);
        while (shell.Customers.Count < 5) shell.CreateCustomerCommand.Execute(null);
        var count = shell.Customers.Count;
        shell.CreateCustomerCommand.Execute(null);
        Assert.Equal(count, shell.Customers.Count);
        Assert.Contains("5件まで", shell.StatusMessage);

        // Once activated the cap no longer applies.
        shell.IsActivated = true;
        var created = AddCustomer(shell, "削除 予定", "1970/01/02", "女");
        Assert.Equal(count + 1, shell.Customers.Count);
        shell.DeleteSelectedCustomerCommand.Execute(null);
        Assert.DoesNotContain(shell.Customers, c => c.CustomerId == created.CustomerId);
        // Deleting also removes the customer from GroupMembers, not only from the customer list.
        Assert.DoesNotContain(shell.GroupMembers, m => m.Customer.CustomerId == created.CustomerId);
    }

    [Fact]
    public void Practice_BirthdayAlert_AppointmentRevenue_AndAuspiciousDays()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        // A birthday ten days ahead and forty years back, so the alert should read 40歳.
        var birthday = DateOnly.FromDateTime(DateTime.Today).AddDays(10).AddYears(-40);
        AddCustomer(shell, "誕生 月子", birthday.ToString("yyyy/MM/dd"), "女");
        shell.RefreshCustomerAlertsCommand.Execute(null);
        Assert.Contains(shell.BirthdayAlerts, a => a.DisplayName == "誕生 月子" && a.Detail == "40歳の誕生日");

        // The appointment goes to the selected customer, which is the one just added, and falls
        // tomorrow, so it counts as upcoming.
        shell.NewAppointmentDate = DateTime.Now.AddDays(1).ToString("yyyy/MM/dd HH:mm");
        shell.NewAppointmentFee = "8000";
        shell.AddAppointmentCommand.Execute(null);
        Assert.Equal("誕生 月子", Assert.Single(shell.Appointments).CustomerName);
        Assert.Contains("今後の予約 1 件", shell.RevenueSummaryText);
        // The monthly revenue series always has twelve entries.
        Assert.Equal(12, shell.MonthlyRevenue.Count);

        // 1949/10/01 was a 甲子 day, so that month's day branches run 子, 丑, … from the 1st.
        shell.AuspiciousMonthText = "1949/10";
        shell.RefreshAuspiciousDaysCommand.Execute(null);
        // Day 1 maps to index 0 (子), and day 13 maps to (13−1) % 12 = 0 again.
        Assert.All(shell.AuspiciousDays, d => Assert.Equal(ZiweiCodes.BranchNames[(d.Date.Day - 1) % 12], d.Branch));
        // At least one day whose branch equals the chart's 命宮 branch must carry ◎.
        Assert.Contains(shell.AuspiciousDays, d => d.Mark == "◎" && d.Branch == shell.LastChart!.MingBranch.Kanji());
    }

    [Fact]
    public void BatchReading_FromCsv()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        File.WriteAllLines(host.At("batch.csv"),
            ["氏名,生年月日,出生時刻,性別", "甲,1985-06-15,10:30,男", "乙,1990-02-03,,女", "丙,not-a-date,,"]);
        // The path is wrapped in quotes, so the batch command must strip surrounding quotes before
        // opening the file.
        shell.BatchCsvPath = "\"" + host.At("batch.csv") + "\"";

        shell.RunBatchReadingCommand.Execute(null);
        Assert.Equal(["甲", "乙", "丙"], shell.BatchResults.Select(r => r.DisplayName));
        Assert.Equal("3 件中 2 件を計算しました（失敗 1 件）。", shell.BatchStatus);
    }

    [Fact]
    public void SaveUserRuleSet_TheActiveChartFollowsIt()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        // Switching to the user rule set recomputes the chart right away. The user profile starts
        // on the lunar new year boundary.
        shell.SelectedRuleSetId = "ZIWEI_USER_DEFINED";
        Assert.Equal(YearBoundaryMode.LunarNewYear, shell.LastChart!.Profile.YearBoundary);

        // The field holds a display label. LabelOf produces the label that the view model maps
        // back to YearBoundaryMode.
        shell.UserYearBoundary = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.YearBoundary, YearBoundaryMode.Lichun);
        // Saving both stores the rule set and recomputes the active chart with it.
        shell.SaveUserRuleSetCommand.Execute(null);
        Assert.Equal(YearBoundaryMode.Lichun, shell.LastChart!.Profile.YearBoundary);
    }

    [Fact]
    public async Task Assistant_ChatAndSnsPost_OfflineAndBehindTheLicence()
    {
        using var host = new ShellHost();
        var shell = host.WithSample();
        shell.ChatInput = "四化って何？";
        await shell.SendChatCommand.ExecuteAsync(null);
        // The latest reply that is neither the user's nor the welcome message must be the
        // unavailable text.
        Assert.Equal(ShellHost.ChatUnavailable, shell.ChatMessages.Last(m => !m.IsUser && !m.IsWelcome).Text);

        await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        Assert.Contains("#紫微斗数", shell.SocialPostDraftText);
        // The generated post must leave out every part of the customer's name.
        Assert.DoesNotContain("太郎", shell.SocialPostDraftText);
        Assert.DoesNotContain("サンプル", shell.SocialPostDraftText);

        // Without a licence, chat answers with a product-feature notice as the last message
        // instead of trying the model.
        shell.IsActivated = false;
        shell.ChatInput = "四化って何？";
        await shell.SendChatCommand.ExecuteAsync(null);
        Assert.Contains("製品版の機能", shell.ChatMessages[^1].Text);
    }

    [Fact]
    public void ManualActivation_ShowsTheRequestCode_AndARefusedKeyKeepsTheTrial()
    {
        using var host = new ShellHost();
        // No WithSample here, so the shell is still in its trial start-up state.
        var shell = host.Shell;
        shell.CreateManualActivationRequestCommand.Execute(null);
        Assert.NotEmpty(shell.ManualActivationRequestCode);

        // A malformed token is refused: the shell stays trial and the status shows the licence
        // state text.
        shell.ActivationKeyInput = "not-a-token";
        shell.ActivateLicenseCommand.Execute(null);
        Assert.True(shell.IsTrial);
        Assert.Equal(shell.LicenseState, shell.StatusMessage);
    }

    /// <summary>
    /// Birth time is left as it was, the 10:30 WithSample set. The customer returned is whichever
    /// one CreateCustomer selected.
    /// </summary>
    private static CustomerListItem AddCustomer(ShellViewModel shell, string name, string date, string gender)
    {
        shell.IntakeDisplayName = name;
        shell.IntakeBirthDateText = date;
        shell.IntakeGenderText = gender;
        shell.CreateCustomerCommand.Execute(null);
        return shell.SelectedCustomer!;
    }
}
