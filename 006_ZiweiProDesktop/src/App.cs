/*
 * Starts the desktop application and, before any window opens, acts as a command-line dispatcher
 * for licensing, exports, seeding, self-tests and screenshots. OnStartup builds one
 * dependency-injection container, then tests the arguments in a fixed order, runs the first
 * matching routine and shuts down with an exit code. Most routines resolve the singleton
 * ShellViewModel, set its intake fields or reuse its current chart, call one exporter, and write a
 * JSON result next to the output. Because ShellViewModel and MainWindow are both singletons,
 * whatever a routine sets on the view model is exactly what the window renders or exports. With no
 * matching argument, the normal interactive window opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using FortuneKit.Wpf.Services;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Appearance;
using ZiweiPro.Application.Learning;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Application.RuleSets;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Pdf;
using ZiweiPro.Presentation.Navigation;
using ZiweiPro.Presentation.ViewModels;
using ZiweiPro.Rulesets;
using ZiweiPro.Text;

namespace ZiweiPro.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Built once in OnStartup before any argument is examined, shared by every CLI routine and by
    /// the window, and disposed in OnExit; it stays null only if startup fails before the container
    /// is built.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Upper limit for --years in both life-map exports. Values outside 1 to this limit are
    /// rejected with a message and exit code 1 rather than clamped, so 21 fails while 20 produces a
    /// twenty-year range.
    /// </summary>
    private const int MaxThemeLifeMapCliYears = 20;

    /// <summary>
    /// Holds what ProbeTrialInputWindow measures while the shell is forced into trial mode, copied
    /// field by field into the self-test report. The last three flags record whether a birth date
    /// one day past the trial window leaves the chart untouched, whether the out-of-range status
    /// message appears, and whether the window's first day produces a chart for that date.
    /// </summary>
    private sealed record TrialProbeResult(
        string ProductName, bool IsLocked,
        int NavCount, string NavScreens, int RuleSetCount,
        bool RejectsOutOfRange, bool RejectMessageShown, bool AcceptsInRange);

    /// <summary>
    /// Order matters here: calendar culture first, then skin and accent, then the container, then
    /// the CLI checks. Each CLI branch calls Shutdown and returns, so only the first matching
    /// action flag in this sequence runs; passing both --self-test and --export-ics, for example,
    /// runs only the self-test. Nothing below the last CLI branch runs in command-line mode.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Done before base startup and before any service exists, so every later date parse and
        // format, including all CLI routines, uses the Gregorian calendar.
        FortuneKit.Application.Startup.AppCulture.EnsureGregorianCalendar();
        base.OnStartup(e);
        FortuneKit.Wpf.FortuneSkin.Apply(this);
        // The accent is applied only when the skin reports itself active; otherwise the Wpf.Ui
        // default accent stays in place.
        if (FortuneKit.Wpf.FortuneSkin.IsActive)
        {
            ApplicationAccentColorManager.Apply(Color.FromRgb(14, 110, 92), ApplicationTheme.Light, false, false);
        }
        // All registrations finish before BuildServiceProvider, and nothing is resolved until a
        // branch below needs it, so singletons are created lazily on first use.
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
        // Set before any branch, so readings produced by CLI exports and by the window both follow
        // the same edition flag.
        ZiweiPro.Text.Library.PremiumReadingLibrary.Enabled = ZiweiPro.Presentation.Navigation.AppEdition.IsPremium;

        // The key-generation branch needs no service from the container; it writes keys for the
        // given path and exits with code 0.
        string? productPath = TryGetArgValue(e.Args, "--license-keygen");
        if (productPath is not null)
        {
            LicenseCli.GenerateKeys(productPath);
            Shutdown(0);
            return;
        }
        // Action switches such as this one are tested with Contains, which compares whole
        // arguments exactly and case-sensitively. Value flags go through TryGetArgValue instead,
        // which ignores case and also accepts the key=value form. As a result, "--LICENSE-ISSUE"
        // is not recognised here, while "--KEY=x" is still read.
        if (e.Args.Contains("--license-issue"))
        {
            LicenseCli.IssueToken(
                TryGetArgValue(e.Args, "--key"),
                TryGetArgValue(e.Args, "--request"),
                TryGetArgValue(e.Args, "--reason") ?? "purchase",
                TryGetArgValue(e.Args, "--out"));
            Shutdown(0);
            return;
        }
        if (e.Args.Contains("--license-batch"))
        {
            // A missing or non-numeric --count falls back to 100; "--count abc" gives 100, and
            // "--count 5" gives 5. A parsed value is passed on as it is, including zero or
            // negative numbers.
            int count = int.TryParse(TryGetArgValue(e.Args, "--count"), out var c) ? c : 100;
            LicenseCli.GenerateBatch(
                TryGetArgValue(e.Args, "--key"),
                count,
                TryGetArgValue(e.Args, "--out"),
                TryGetArgValue(e.Args, "--prefix") ?? "ZWP");
            Shutdown(0);
            return;
        }
        string? manualRequest = TryGetArgValue(e.Args, "--license-request");
        if (manualRequest is not null)
        {
            // The request seed joins machine name and user name with a pipe, so machine PC1 and
            // user ann give "PC1|ann"; a request made under another Windows account yields a
            // different seed.
            string machineKeySeed = Environment.MachineName + "|" + Environment.UserName;
            var requestResult = _serviceProvider.GetRequiredService<CreateManualActivationRequestUseCase>()
                .Execute("PRO-LICENSE", machineKeySeed);
            // Only the request code is written, and an existing output at that path is
            // overwritten.
            File.WriteAllText(manualRequest, requestResult.RequestCode);
            Shutdown(0);
            return;
        }
        string? activateKey = TryGetArgValue(e.Args, "--license-activate");
        if (activateKey is not null)
        {
            // Surrounding whitespace and line breaks are trimmed so a key pasted with a trailing
            // newline still matches.
            var result = _serviceProvider.GetRequiredService<ActivateLicenseUseCase>()
                .Execute(activateKey.Trim());
            // The same line goes to standard output and, when --out is given, to that path with a
            // trailing newline; exit code 1 marks a failed activation so scripts can branch on it.
            string line = result.IsActivated ? "ACTIVATED: " + result.Detail : "FAILED: " + result.Detail;
            Console.WriteLine(line);
            string? outPath = TryGetArgValue(e.Args, "--out");
            if (outPath is not null) { File.WriteAllText(outPath, line + Environment.NewLine); }
            Shutdown(result.IsActivated ? 0 : 1);
            return;
        }
        // From here on, each branch hands the shared provider to a private routine and then exits
        // with code 0, regardless of what the routine reports.
        string? selfTestOutput = TryGetArgValue(e.Args, "--self-test");
        if (selfTestOutput is not null)
        {
            RunSelfTest(_serviceProvider, selfTestOutput);
            Shutdown(0);
            return;
        }
        string? qaSeedOutput = TryGetArgValue(e.Args, "--qa-seed-customers");
        if (qaSeedOutput is not null)
        {
            RunQaSeedCustomers(_serviceProvider, qaSeedOutput);
            Shutdown(0);
            return;
        }
        string? aiTestOutput = TryGetArgValue(e.Args, "--ai-test");
        if (aiTestOutput is not null)
        {
            RunAiTest(_serviceProvider, aiTestOutput);
            Shutdown(0);
            return;
        }
        string? chatTestOutput = TryGetArgValue(e.Args, "--chat-test");
        if (chatTestOutput is not null)
        {
            RunChatTest(_serviceProvider, chatTestOutput,
                TryGetArgValue(e.Args, "--q") ?? "紫微星ってどんな星ですか？");
            Shutdown(0);
            return;
        }
        string? socialTestOutput = TryGetArgValue(e.Args, "--social-test");
        if (socialTestOutput is not null)
        {
            RunSocialPostTest(_serviceProvider, socialTestOutput);
            Shutdown(0);
            return;
        }
        string? renderUiOutput = TryGetArgValue(e.Args, "--render-ui");
        if (renderUiOutput is not null)
        {
            // --screen defaults to the chart screen; the remaining values are passed as null when
            // absent, and RenderUi then keeps the shell's current intake for them.
            RenderUi(_serviceProvider, renderUiOutput,
                TryGetArgValue(e.Args, "--screen") ?? "chart",
                TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--ruleset"),
                TryGetArgValue(e.Args, "--lifemap-range"),
                TryGetArgValue(e.Args, "--selected-year"));
            Shutdown(0);
            return;
        }
        string? pdfOutput = TryGetArgValue(e.Args, "--export-sample-pdf");
        if (pdfOutput is not null)
        {
            ExportSamplePdf(_serviceProvider, pdfOutput, TryGetArgValue(e.Args, "--pdf-kind"),
                e.Args.Contains("--trial"));
            Shutdown(0);
            return;
        }
        string? calendarPdfOutput = TryGetArgValue(e.Args, "--export-calendar-pdf");
        if (calendarPdfOutput is not null)
        {
            ExportKoyomiCalendarPdf(_serviceProvider, calendarPdfOutput, TryGetArgValue(e.Args, "--year"));
            Shutdown(0);
            return;
        }
        string? takujitsuPdfOutput = TryGetArgValue(e.Args, "--export-takujitsu-pdf");
        if (takujitsuPdfOutput is not null)
        {
            ExportTakujitsuReportPdf(_serviceProvider, takujitsuPdfOutput,
                TryGetArgValue(e.Args, "--purpose") ?? "開業・契約",
                TryGetArgValue(e.Args, "--from"),
                TryGetArgValue(e.Args, "--days"));
            Shutdown(0);
            return;
        }
        string? techoPdfOutput = TryGetArgValue(e.Args, "--export-techo-pdf");
        if (techoPdfOutput is not null)
        {
            ExportKaiunTechoPdf(_serviceProvider, techoPdfOutput, TryGetArgValue(e.Args, "--year"));
            Shutdown(0);
            return;
        }
        string? diffPdfOutput = TryGetArgValue(e.Args, "--export-diff-pdf");
        if (diffPdfOutput is not null)
        {
            ExportDiffReportPdf(_serviceProvider, diffPdfOutput,
                TryGetArgValue(e.Args, "--from"));
            Shutdown(0);
            return;
        }
        string? rulesetPdfOutput = TryGetArgValue(e.Args, "--export-ruleset-pdf");
        if (rulesetPdfOutput is not null)
        {
            ExportRuleSetComparisonPdf(_serviceProvider, rulesetPdfOutput,
                TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--name"));
            Shutdown(0);
            return;
        }
        string? familyPdfOutput = TryGetArgValue(e.Args, "--export-family-pdf");
        if (familyPdfOutput is not null)
        {
            ExportFamilyMatrixPdf(_serviceProvider, familyPdfOutput,
                TryGetArgValue(e.Args, "--family-count"));
            Shutdown(0);
            return;
        }
        string? mailDraftOutput = TryGetArgValue(e.Args, "--export-mail-draft");
        if (mailDraftOutput is not null)
        {
            ExportMailDraft(_serviceProvider, mailDraftOutput,
                TryGetArgValue(e.Args, "--chars"),
                TryGetArgValue(e.Args, "--theme"));
            Shutdown(0);
            return;
        }
        string? lecturerKitOutput = TryGetArgValue(e.Args, "--export-lecturer-kit");
        if (lecturerKitOutput is not null)
        {
            ExportLecturerKitPdf(_serviceProvider, lecturerKitOutput,
                TryGetArgValue(e.Args, "--level"),
                TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--name"));
            Shutdown(0);
            return;
        }
        string? followUpOutput = TryGetArgValue(e.Args, "--export-followup");
        if (followUpOutput is not null)
        {
            ExportFollowUpPdf(_serviceProvider, followUpOutput,
                TryGetArgValue(e.Args, "--months"));
            Shutdown(0);
            return;
        }
        string? prepSheetOutput = TryGetArgValue(e.Args, "--export-prepsheet");
        if (prepSheetOutput is not null)
        {
            ExportPrepSheetPdf(_serviceProvider, prepSheetOutput,
                TryGetArgValue(e.Args, "--date"));
            Shutdown(0);
            return;
        }
        string? snsOutput = TryGetArgValue(e.Args, "--export-sns");
        if (snsOutput is not null)
        {
            ExportSnsImages(_serviceProvider, snsOutput,
                TryGetArgValue(e.Args, "--date"),
                TryGetArgValue(e.Args, "--template"),
                TryGetArgValue(e.Args, "--size"),
                TryGetArgValue(e.Args, "--color"),
                e.Args.Contains("--week"));
            Shutdown(0);
            return;
        }
        // 以下のCLIは戻り値を受け取り、失敗時は終了コード1で終了する。
        string? monthlyPdfOutput = TryGetArgValue(e.Args, "--export-monthly-pdf");
        if (monthlyPdfOutput is not null)
        {
            bool monthlyOk = ExportMonthlyDeepReportPdf(_serviceProvider, monthlyPdfOutput,
                TryGetArgValue(e.Args, "--year"), TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"), TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(monthlyOk ? 0 : 1);
            return;
        }

        string? textExportOutput = TryGetArgValue(e.Args, "--export-text");
        if (textExportOutput is not null)
        {
            bool textOk = ExportTextReport(_serviceProvider, textExportOutput,
                TryGetArgValue(e.Args, "--format"));
            Shutdown(textOk ? 0 : 1);
            return;
        }
        string? icsOutput = TryGetArgValue(e.Args, "--export-ics");
        if (icsOutput is not null)
        {
            bool icsOk = ExportIcsCalendar(_serviceProvider, icsOutput,
                TryGetArgValue(e.Args, "--from"), TryGetArgValue(e.Args, "--days"));
            Shutdown(icsOk ? 0 : 1);
            return;
        }
        string? batchOutput = TryGetArgValue(e.Args, "--export-batch");
        if (batchOutput is not null)
        {
            bool batchOk = ExportPremiumBatch(_serviceProvider, batchOutput,
                TryGetArgValue(e.Args, "--kinds"), TryGetArgValue(e.Args, "--year"),
                TryGetArgValue(e.Args, "--ids"));
            Shutdown(batchOk ? 0 : 1);
            return;
        }
        string? lifeMapPdfOutput = TryGetArgValue(e.Args, "--export-lifemap-pdf");
        if (lifeMapPdfOutput is not null)
        {
            bool lifeMapOk = ExportLifeMapPdf(_serviceProvider, lifeMapPdfOutput,
                TryGetArgValue(e.Args, "--years"), TryGetArgValue(e.Args, "--birth"),
                TryGetArgValue(e.Args, "--time"), TryGetArgValue(e.Args, "--name"),
                TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(lifeMapOk ? 0 : 1);
            return;
        }
        string? themeDetailPdfOutput = TryGetArgValue(e.Args, "--export-theme-pdf");
        if (themeDetailPdfOutput is not null)
        {
            bool themeDetailOk = ExportThemeDetailPdf(_serviceProvider, themeDetailPdfOutput,
                TryGetArgValue(e.Args, "--theme"), TryGetArgValue(e.Args, "--years"),
                TryGetArgValue(e.Args, "--birth"), TryGetArgValue(e.Args, "--time"),
                TryGetArgValue(e.Args, "--name"), TryGetArgValue(e.Args, "--design-theme"));
            Shutdown(themeDetailOk ? 0 : 1);
            return;
        }

        // Only the interactive path reaches this call, so command-line modes never trigger the
        // model check; it runs before the shell view model is created.
        FortuneKit.Wpf.ModelDownloadDialog.EnsureModel(ZiweiAppPlatform.LocalAi);
        string? openScreen = TryGetArgValue(e.Args, "--open-screen");
        var shell = _serviceProvider.GetRequiredService<ShellViewModel>();
        // --open-screen starts work first, as the first-run screen's button does, so the menu is
        // usable; a locked start or failed diagnostics stay where StartWork lands. The screen uses
        // the same name mapping as RenderUi, so an unknown name lands on the workbench.
        if (openScreen is not null)
        {
            shell.StartWorkCommand.Execute(null);
            if (shell.IsNavigationEnabled) { ApplyScreen(shell, openScreen); }
        }
        // MainWindow is a singleton built from the same container, so it binds to the shell
        // adjusted just above.
        var window = _serviceProvider.GetRequiredService<MainWindow>();
        window.Show();
        // The background check receives the window that is already shown, together with the
        // application identifier and a flag.
        FortuneKit.Wpf.UpdatePrompt.StartBackgroundCheck(window, "ziwei-pro", true);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Disposing the provider also disposes the singletons it created that implement
        // IDisposable. The null-conditional covers an exit before the provider was built.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Nearly all stores, exporters and AI services are singletons shared by the window and the CLI
    /// routines, while use cases are transient. Factory lambdas are used wherever a constructor
    /// needs a path, a fixed text or another registration passed in explicitly.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("ZiweiPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // The license manager is built from the license service, a public key embedded in PEM
        // form, the platform's token path, and null for the last argument.
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(),
            ZiweiAppPlatform.LicensePublicKeyPem,
            ZiweiAppPlatform.LicenseTokenPath,
            null));
        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore(null));
        // The catalog is handed the same user rule-set store singleton registered on the line
        // above, so both share one instance.
        services.AddSingleton<IRuleSetCatalog>(sp => new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<IZiweiCalculationEngine, ZiweiCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, ProfessionalReadingTextGenerator>();
        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(ZiweiAppPlatform.ReportLayoutPath));
        services.AddSingleton<IReadingReportExporter, ZiweiPdfReportExporter>();
        // The previewer is not a separate object: it is the exporter singleton cast to the
        // previewer interface, so both interfaces resolve to one instance. If the registered
        // exporter type did not implement that interface, resolving the previewer would throw
        // InvalidCastException.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(ZiweiAppPlatform.CockpitNoteStorePath));
        services.AddSingleton<IKoyomiCalendarPdfExporter, KoyomiCalendarPdfExporter>();
        services.AddSingleton<ITakujitsuReportPdfExporter, TakujitsuReportPdfExporter>();
        services.AddSingleton<IKaiunTechoPdfExporter, KaiunTechoPdfExporter>();
        services.AddSingleton<IDiffReportPdfExporter, DiffReportPdfExporter>();
        services.AddSingleton<IRuleSetComparisonPdfExporter, RuleSetComparisonPdfExporter>();
        services.AddSingleton<IFamilyMatrixPdfExporter, FamilyMatrixPdfExporter>();
        services.AddSingleton<ILecturerKitPdfExporter, LecturerKitPdfExporter>();
        services.AddSingleton<IFollowUpCenterPdfExporter, FollowUpCenterPdfExporter>();
        services.AddSingleton<IPrepSheetPdfExporter, PrepSheetPdfExporter>();
        services.AddSingleton<IMonthlyDeepReportPdfExporter, MonthlyDeepReportPdfExporter>();
        services.AddSingleton<ITextReportExporter, TextReportExporter>();
        services.AddSingleton<IIcsExporter, IcsExporter>();
        services.AddSingleton<ILifeMapPdfExporter, LifeMapPdfExporter>();
        services.AddSingleton<IThemeDetailPdfExporter, ThemeDetailPdfExporter>();
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(ZiweiAppPlatform.MailTemplateStorePath));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        // Built by a factory because the image exporter receives the calculation engine singleton
        // explicitly.
        services.AddSingleton<ISnsCardImageExporter>(sp => new Rendering.SnsCardImageExporter(sp.GetRequiredService<IZiweiCalculationEngine>()));
        services.AddSingleton<IConfirmationDialog, WpfConfirmationDialog>();
        services.AddTransient<DeleteCustomerUseCase>();
        // One host instance is shared by the text polisher, the chat service and the social post
        // generator registered below.
        services.AddSingleton<LlamaServerHost>(_ => new LlamaServerHost(ZiweiAppPlatform.LocalAi));
        // The polisher gets three things: the shared host; a fixed Japanese system prompt that
        // tells the model to tidy reading text without changing its meaning, its technical terms,
        // its section headings or its structure; and an offline polisher carrying a fixed closing
        // sentence, used as the fallback.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<LlamaServerHost>(),
            ZiweiAppPlatform.PolisherSystemPrompt,
            new OfflineTextPolisher(ZiweiAppPlatform.OfflinePolisherTrailer)));
        // The chat service gets the shared host and a fixed reply to show when no local AI can run
        // on the machine.
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(
            sp.GetRequiredService<LlamaServerHost>(),
            ZiweiAppPlatform.ChatUnavailableGuidance));
        services.AddTransient<AskAiAssistantUseCase>();
        services.AddSingleton<OfflineSocialPostComposer>();
        // The generator receives both the shared host and the offline composer singleton, so an
        // offline composition path is always available to it.
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<LlamaServerHost>(), sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(
            ZiweiAppPlatform.PractitionerProfilePath, ZiweiBranding.DefaultProfile));
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(ZiweiAppPlatform.AppStatePath));
        services.AddSingleton<ISaveLocationPicker, WpfSaveLocationPicker>();
        // A single options instance is created here at registration time. The backup service reads
        // DatabasePath from this same instance, so backups point at the database path held in
        // these options.
        services.AddSingleton<SqliteDataOptions>(ZiweiAppPlatform.CreateDataOptions());
        services.AddSingleton<IApplicationBackupService>(provider => new EncryptedBackupService(
            provider.GetRequiredService<SqliteDataOptions>().DatabasePath, ZiweiAppPlatform.BackupFormat, null));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
        // Use cases are transient: each resolve builds a new instance over the singleton stores
        // and repositories, so they carry no state between CLI runs or screens.
        services.AddTransient<RunFirstDiagnosticsUseCase>();
        services.AddTransient<CreateManualActivationRequestUseCase>();
        services.AddTransient<GetLicenseStatusUseCase>();
        services.AddTransient<ActivateLicenseUseCase>();
        services.AddTransient<GetRuleSetsUseCase>();
        services.AddTransient<GetStartupRouteUseCase>();
        services.AddTransient<InitializeCustomerStoreUseCase>();
        services.AddTransient<SearchCustomersUseCase>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<UpdateCustomerUseCase>();
        services.AddTransient<CreateReadingSessionUseCase>();
        services.AddTransient<ListReadingSessionsUseCase>();
        services.AddTransient<ExecuteReadingUseCase>();
        services.AddTransient<ExportPdfReportUseCase>();
        services.AddTransient<CreateBackupUseCase>();
        services.AddTransient<RestoreBackupUseCase>();
        services.AddTransient<PolishReadingTextUseCase>();
        services.AddTransient<InitializePracticeStoreUseCase>();
        services.AddTransient<CreateAppointmentUseCase>();
        services.AddTransient<ListAppointmentsUseCase>();
        services.AddTransient<GetRevenueSummaryUseCase>();
        services.AddTransient<GetMonthlyRevenueUseCase>();
        // Both are singletons. Every routine that sets intake fields and the window it renders
        // therefore share one view model, which is what RenderUi and the exports depend on.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Returns the first occurrence of key in either of two forms, compared without case. In the
    /// "--year 2030"-style form, the next argument is the value. In the "--name=\"A B\"" form, the
    /// value is the text after the equals sign, with surrounding double quotes trimmed, giving A B.
    /// Returns null when the key is absent.
    /// </summary>
    private static string? TryGetArgValue(string[] args, string key)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // The value is whatever token follows the key, even another flag: ["--out","--trial"]
            // returns "--trial". When the key is the last argument, this check fails and the loop
            // goes on.
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
            if (args[i].StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                // Only the quotes at the ends are trimmed, not spaces, so "--name= A" returns " A"
                // with its leading space.
                return args[i].Substring(key.Length + 1).Trim('"');
            }
        }
        return null;
    }

    /// <summary>
    /// Drives the shared shell into the requested state and renders the main window to a PNG
    /// without showing it interactively. Intake, theme ranges, group or compatibility computations
    /// and the selected year are applied first; the screen and tabs are chosen next; rendering
    /// comes last, so the captured image reflects all of these settings.
    /// </summary>
    private static void RenderUi(
        IServiceProvider provider, string path, string screen, string? birth, string? time, string? name,
        string? ruleSetId, string? lifeMapRangeText = null, string? selectedYearText = null)
    {
        var shell = provider.GetRequiredService<ShellViewModel>();
        // Only non-blank arguments override intake; anything omitted keeps what the shell already
        // holds, and values are trimmed before assignment.
        if (!string.IsNullOrWhiteSpace(birth)) { shell.IntakeBirthDateText = birth.Trim(); }
        if (!string.IsNullOrWhiteSpace(time)) { shell.IntakeBirthTimeText = time.Trim(); }
        if (!string.IsNullOrWhiteSpace(name)) { shell.IntakeDisplayName = name.Trim(); }
        if (!string.IsNullOrWhiteSpace(ruleSetId)) { shell.SelectedRuleSetId = ruleSetId.Trim(); }
        // Recomputed once after all intake fields are set, so the chart reflects them together.
        shell.RecomputeChart();

        if (!string.IsNullOrWhiteSpace(lifeMapRangeText))
        {
            // The range text is trimmed and lower-cased: "20Y" becomes "20y" and maps to
            // TwentyYears, "life" maps to Lifetime, and anything else, such as "5", maps to
            // TenYears.
            ThemeLifeMapRangeMode mode = lifeMapRangeText.Trim().ToLowerInvariant() switch
            {
                "20" or "twenty" or "20y" => ThemeLifeMapRangeMode.TwentyYears,
                "lifetime" or "life" or "一生" => ThemeLifeMapRangeMode.Lifetime,
                _ => ThemeLifeMapRangeMode.TenYears
            };
            // The same mode is applied to all six theme view models so every theme screen shows
            // the same span; First throws if a view model has no option for that mode.
            shell.ThemeLifeMap.SelectedRangeOption = shell.ThemeLifeMap.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeWealth.SelectedRangeOption = shell.ThemeWealth.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeHealth.SelectedRangeOption = shell.ThemeHealth.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeRelationship.SelectedRangeOption = shell.ThemeRelationship.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeCareer.SelectedRangeOption = shell.ThemeCareer.RangeOptions.First(o => o.Mode == mode);
            shell.ThemeMoving.SelectedRangeOption = shell.ThemeMoving.RangeOptions.First(o => o.Mode == mode);
        }

        bool isTakujitsu = screen.Equals("takujitsu", StringComparison.OrdinalIgnoreCase);
        bool isGroup = screen.Equals("group", StringComparison.OrdinalIgnoreCase);
        bool isTools = screen.Equals("tools", StringComparison.OrdinalIgnoreCase);
        bool isCompatibility = screen.Equals("compatibility", StringComparison.OrdinalIgnoreCase);
        bool isDetails = screen.Equals("details", StringComparison.OrdinalIgnoreCase);
        // The bare theme names on the last line are matched with an "is" pattern, which is
        // case-sensitive, while the other screen checks ignore case.
        bool isThemeScreen = screen.Equals("lifemap", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("theme-lifemap", StringComparison.OrdinalIgnoreCase)
            || screen.Equals("themes", StringComparison.OrdinalIgnoreCase)
            || screen.StartsWith("theme-", StringComparison.OrdinalIgnoreCase)
            || screen is "wealth" or "health" or "relationship" or "career" or "moving";

        if (isGroup)
        {
            // Marks at most the first three group members as selected, then runs group
            // compatibility so the compatibility screen's second tab has results to draw.
            foreach (var member in shell.GroupMembers.Take(3)) { member.IsSelected = true; }
            shell.ComputeGroupCompatibilityCommand.Execute(null);
        }
        if (isCompatibility || isThemeScreen)
        {
            // Theme screens also compute one-to-one compatibility before rendering, not only the
            // compatibility screen.
            shell.ComputeOneToOneCompatibility();
        }
        if (isTools)
        {
            // The tools view gets a mail draft and a batch reading run first so its panel shows
            // output in the image.
            shell.GenerateMailDraftCommand.Execute(null);
            shell.RunBatchReadingCommand.Execute(null);
        }
        // A selected year applies only to the five individual theme screens. "lifemap", any other
        // screen, or a year that does not parse leaves every theme view untouched.
        if (!string.IsNullOrWhiteSpace(selectedYearText) && int.TryParse(selectedYearText, out var selectedYear))
        {
            ThemeDetailViewModel? themeDetail = screen.Trim().ToLowerInvariant() switch
            {
                "wealth" or "theme-wealth" => shell.ThemeWealth,
                "health" or "theme-health" => shell.ThemeHealth,
                "relationship" or "theme-relationship" => shell.ThemeRelationship,
                "career" or "theme-career" => shell.ThemeCareer,
                "moving" or "theme-moving" => shell.ThemeMoving,
                _ => null
            };
            themeDetail?.ApplySelectedYear(selectedYear);
        }

        // Names that ApplyScreen does not know are redirected: takujitsu and tools render the
        // practice screen, and group renders compatibility. Every other name is passed on as
        // typed.
        string targetScreen = isTakujitsu ? "practice" : isGroup ? "compatibility" : isTools ? "practice" : screen;
        // Every screen except the two activation screens is rendered as activated, so the capture
        // shows the unlocked interface.
        if (targetScreen.ToLowerInvariant() is not ("activation" or "manual-activation"))
        {
            shell.IsActivated = true;
        }
        ApplyScreen(shell, targetScreen);
        var window = provider.GetRequiredService<MainWindow>();
        // Tab indices: details opens chart tab 1, otherwise 0; takujitsu opens practice tab 1 and
        // tools tab 2; group opens compatibility tab 1.
        window.RequestChartTab(isDetails ? 1 : 0);
        window.RequestPracticeTab(isTakujitsu ? 1 : isTools ? 2 : 0);
        window.RequestCompatibilityTab(isGroup ? 1 : 0);
        // Read from the full process command line rather than the startup arguments; the leading
        // executable path never matches the key, so the lookup is unaffected. Missing or
        // unparsable values give 920.
        double height = double.TryParse(TryGetArgValue(Environment.GetCommandLineArgs(), "--render-height"), out var parsedHeight)
            ? parsedHeight : 920d;
        window.RenderToPng(path, height);
    }

    /// <summary>
    /// Produces a sample reading PDF of the chosen kind plus a JSON copy of the export result.
    /// Compatibility takes a separate path built from two fixed sample requests. Every other kind
    /// sets the sample subject through intake, collects report lines and chart graphics from the
    /// shell, and then exports.
    /// </summary>
    private static void ExportSamplePdf(IServiceProvider provider, string outputDirectory, string? kindText, bool isTrial = false)
    {
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        // Kind text is trimmed and lower-cased, so "Digest" maps to Summary; missing or unknown
        // text maps to Standard.
        ReportExportKind kind = (kindText ?? "").Trim().ToLowerInvariant() switch
        {
            "summary" or "digest" or "要約" or "要約版" => ReportExportKind.Summary,
            "annual" or "年運" => ReportExportKind.AnnualFortune,
            "相性" or "compatibility" => ReportExportKind.Compatibility,
            "一生" or "lifetime" or "lifelong" or "一生鑑定書" => ReportExportKind.Lifetime,
            _ => ReportExportKind.Standard
        };
        var shell = provider.GetRequiredService<ShellViewModel>();
        var exporter = provider.GetRequiredService<IReadingReportExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();

        // Both charts are computed through the reading use case on the shell's current rule set
        // without touching intake, so the shell's own chart is left unchanged.
        if (kind == ReportExportKind.Compatibility)
        {
            var readingUseCase = provider.GetRequiredService<ExecuteReadingUseCase>();
            var engine = provider.GetRequiredService<IZiweiCalculationEngine>();
            var firstRequest = new ReadingRequest("サンプル 太郎", new DateOnly(1985, 6, 15), new TimeOnly(10, 30),
                Gender.Male, shell.SelectedRuleSetId, "相性鑑定", null);
            var secondRequest = new ReadingRequest("サンプル 花子", new DateOnly(1988, 3, 3), new TimeOnly(14, 0),
                Gender.Female, shell.SelectedRuleSetId, "相性鑑定", null);
            var firstChart = readingUseCase.ComputeChart(firstRequest);
            var secondChart = readingUseCase.ComputeChart(secondRequest);
            var compatibility = engine.Analyze(firstChart, secondChart);
            string firstName = firstChart.Input.DisplayName;
            string secondName = secondChart.Input.DisplayName;
            string compatibilityText = ShellViewModel.BuildCompatibilityReadingText(firstName, secondName, compatibility, firstChart, secondChart);
            var compatibilityLines = ShellViewModel.BuildCompatibilityReportLines(firstChart, secondChart, compatibility);
            var compatibilitySvgs = ShellViewModel.BuildCompatibilitySvgs(firstName, secondName, compatibility);
            // The async export is waited on synchronously because startup must finish the file
            // before Shutdown is called.
            var compatibilityResult = exporter.ExportAsync(new ReportExportRequest(
                firstName + "様＆" + secondName + "様", "相性鑑定", shell.SelectedRuleSetName, compatibilityText,
                compatibilityLines, fullOutput, kind, profile, compatibilitySvgs, isTrial,
                null, null, null, null, null, null), CancellationToken.None).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(fullOutput, "sample-compatibility-pdf-result.json"),
                System.Text.Json.JsonSerializer.Serialize(
                    compatibilityResult, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            // Returns early, so the kind switch further down is never reached for compatibility
            // exports.
            return;
        }

        // The sample subject goes through intake here so that both LastChart and Presenter are
        // filled for the lines and graphics below.
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        // If the calculation produced no chart, the exception propagates out of OnStartup rather
        // than writing a result.
        var chart = shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for sample PDF.");
        // Chart graphics are included only when the shell has a presenter; otherwise the request
        // carries null.
        IReadOnlyList<string>? chartSvgs = shell.Presenter is null ? null : ChartSvgBuilder.Build(shell.Presenter);
        string readingText = provider.GetRequiredService<IProfessionalReadingTextGenerator>().Generate(chart, "総合");
        IReadOnlyList<ReadingLineDto> lines = ShellViewModel.BuildReportLines(chart);
        // Lifetime adds four line groups and Standard adds three, while Summary and Annual carry
        // only the base report lines.
        if (kind == ReportExportKind.Lifetime)
        {
            var engine = provider.GetRequiredService<IZiweiCalculationEngine>();
            lines = lines
                .Concat(ShellViewModel.BuildLifetimeReportLines(chart, engine))
                .Concat(ShellViewModel.BuildLifetimeDeepDiveLines(chart))
                .Concat(ShellViewModel.BuildSihuaCompleteGuideLines(chart))
                .Concat(ShellViewModel.BuildDomainReadingLines(chart))
                .ToList();
        }
        else if (kind == ReportExportKind.Standard)
        {
            lines = lines
                .Concat(ShellViewModel.BuildPalaceDepthDeepDiveLines(chart))
                .Concat(ShellViewModel.BuildSihuaCompleteGuideLines(chart))
                .Concat(ShellViewModel.BuildDomainReadingLines(chart))
                .ToList();
        }
        // Unlike the compatibility path, this request carries the chart's lunar date text.
        var result = exporter.ExportAsync(new ReportExportRequest(
            "サンプル 太郎", "総合鑑定", shell.SelectedRuleSetName, readingText, lines, fullOutput, kind, profile,
            chartSvgs, isTrial, null, null, chart.Lunar.Format(), null, null, null), CancellationToken.None).GetAwaiter().GetResult();
        // Each kind writes its own result name so sample runs of different kinds into one
        // directory do not overwrite each other.
        string resultFileName = kind switch
        {
            ReportExportKind.Summary => "sample-summary-pdf-result.json",
            ReportExportKind.AnnualFortune => "sample-annual-pdf-result.json",
            ReportExportKind.Compatibility => "sample-compatibility-pdf-result.json",
            ReportExportKind.Lifetime => "sample-lifetime-pdf-result.json",
            _ => "sample-standard-pdf-result.json"
        };
        File.WriteAllText(Path.Combine(fullOutput, resultFileName),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Returns whatever chart the shell already holds, whoever it belongs to. Only when none exists
    /// does it run the reading command and poll LastChart up to 100 times at 100 ms, about ten
    /// seconds, before giving up with an exception.
    /// </summary>
    private static ZiweiChart EnsureChartComputed(ShellViewModel shell)
    {
        if (shell.LastChart is null)
        {
            shell.ExecuteReadingCommand.Execute(null);
            for (int i = 0; i < 100 && shell.LastChart is null; i++)
            {
                Thread.Sleep(100);
            }
        }
        return shell.LastChart ?? throw new InvalidOperationException("Chart calculation failed for CLI PDF export.");
    }

    /// <summary>
    /// Exports the lunar calendar PDF for the shell's current chart. The year comes from --year or
    /// defaults to the current year, and the JSON result is written next to the PDF.
    /// </summary>
    private static void ExportKoyomiCalendarPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("旧暦・流月流日暦PDFはプロプレミアム版限定の機能です。");
            return;
        }
        // Non-numeric or missing year text falls back to the current year; any parsed integer is
        // used unchanged.
        int year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        // No intake is set here, so the subject is whatever chart the shell holds or computes from
        // its current intake.
        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var exporter = provider.GetRequiredService<IKoyomiCalendarPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new KoyomiCalendarPdfRequest(
            chart.Input.DisplayName, year, chart, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "calendar-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Exports the date-selection report over a window of days from a start date, for the shell's
    /// current chart and the given purpose.
    /// </summary>
    private static void ExportTakujitsuReportPdf(
        IServiceProvider provider, string outputDirectory, string purpose, string? fromText, string? daysText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("目的別択日レポートPDFはプロプレミアム版限定の機能です。");
            return;
        }
        // --from is parsed with the invariant culture; missing or unparsable text starts the
        // window today.
        DateOnly fromDate = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedFrom)
            ? parsedFrom : DateOnly.FromDateTime(DateTime.Now);
        // Days default to 30 and are passed through without clamping.
        int days = int.TryParse(daysText, out var parsedDays) ? parsedDays : 30;
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var exporter = provider.GetRequiredService<ITakujitsuReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new TakujitsuReportPdfRequest(
            chart.Input.DisplayName, purpose, fromDate, days, chart, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "takujitsu-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Same flow as the calendar export, but for the annual handbook PDF.
    /// </summary>
    private static void ExportKaiunTechoPdf(IServiceProvider provider, string outputDirectory, string? yearText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("年間開運手帳PDFはプロプレミアム版限定の機能です。");
            return;
        }
        int year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var exporter = provider.GetRequiredService<IKaiunTechoPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new KaiunTechoPdfRequest(
            chart.Input.DisplayName, year, chart, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "techo-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Compares changes since a previous visit with the coming six months for the shell's current
    /// chart, and labels the current decade, year and month palaces.
    /// </summary>
    private static void ExportDiffReportPdf(IServiceProvider provider, string outputDirectory, string? fromText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("リピーター差分レポートPDFはプロプレミアム版限定の機能です。");
            return;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var engine = provider.GetRequiredService<IZiweiCalculationEngine>();
        var exporter = provider.GetRequiredService<IDiffReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // With a parsable --from, the earlier list covers --from to today. Without it,
        // previousDate is today, the earlier list is empty, and hasPrevious is false, which tells
        // the exporter there is no earlier visit.
        bool hasPrevious = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedFrom);
        var previousDate = hasPrevious ? parsedFrom : today;
        IReadOnlyList<ZiweiChangeEvent> previousChanges = hasPrevious
            ? ZiweiChangeTimelineBuilder.Build(engine, chart, previousDate, today)
            : Array.Empty<ZiweiChangeEvent>();
        // The forward view always spans today to six months ahead, e.g. mid-month to the same day
        // six months later.
        var currentChanges = ZiweiChangeTimelineBuilder.Build(engine, chart, today, today.AddMonths(6));
        var cockpit = ZiweiCockpitSnapshotBuilder.Build(engine, chart, today);
        // The period label reads decade palace and branch, year palace and branch, then month
        // number and palace. A null current decade is shown as "－".
        string periodLabel = $"大限 {(cockpit.CurrentDecade is null ? "－" : cockpit.CurrentDecade.PalaceName + "（" + ZiweiCodes.Kanji(cockpit.CurrentDecade.Branch) + "）")}・" +
            $"流年 {cockpit.CurrentAnnual.PalaceName}（太歳{ZiweiCodes.Kanji(cockpit.CurrentAnnual.Branch)}）・" +
            $"流月 第{cockpit.CurrentMonthly.Month}月\u3000{cockpit.CurrentMonthly.PalaceName}";
        var result = exporter.Export(new DiffReportPdfRequest(
            chart.Input.DisplayName, previousDate, today, hasPrevious, previousChanges, currentChanges,
            periodLabel, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "diff-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Compares the subject's chart across every rule set and exports one entry per rule set. The
    /// subject is the sample person unless --birth or --name override it.
    /// </summary>
    private static void ExportRuleSetComparisonPdf(
        IServiceProvider provider, string outputDirectory, string? birthText, string? nameText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("流派比較レポートPDFはプロプレミアム版限定の機能です。");
            return;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // Sample values are set first and only birth date and name may be overridden, so birth
        // time and gender always stay at the sample values.
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) { shell.IntakeBirthDateText = birthText.Trim(); }
        if (!string.IsNullOrWhiteSpace(nameText)) { shell.IntakeDisplayName = nameText.Trim(); }
        // Intake is validated into a request; on failure the view model's error, or a generic
        // message, is printed and no PDF is made.
        var request = shell.BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            Console.Error.WriteLine(error ?? "対象者の入力（--birth/--name）が不正です。");
            return;
        }
        var rows = provider.GetRequiredService<ExecuteReadingUseCase>().CompareAllRuleSets(request);
        var catalog = provider.GetRequiredService<IRuleSetCatalog>();
        // Keyed by rule-set id; ToDictionary throws if the catalog ever returns the same id twice.
        var descriptors = catalog.GetAll().ToDictionary(d => d.RuleSetId);
        // Category and description stay empty for a row whose id is not in the catalog;
        // descriptions pass through StripInternalCaveats first.
        var entries = rows.Select(r => new RuleSetComparisonPdfEntry(
            r.RuleSetId,
            r.DisplayName,
            descriptors.TryGetValue(r.RuleSetId, out var categoryDescriptor) ? categoryDescriptor.Category : "",
            descriptors.TryGetValue(r.RuleSetId, out var descriptionDescriptor) ? StripInternalCaveats(descriptionDescriptor.Description) : "",
            r.MingPalaceLabel,
            r.FiveElementClass,
            r.MajorStarPlacement,
            r.BirthSihuaSummary,
            r.DifferenceMemo)).ToList();
        var exporter = provider.GetRequiredService<IRuleSetComparisonPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new RuleSetComparisonPdfRequest(
            request.DisplayName, entries, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "ruleset-comparison-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// 流派説明から社内向けの注記（要監修・参考値など）を取り除く。
    private static string StripInternalCaveats(string text)
    {
        if (string.IsNullOrEmpty(text)) { return text; }
        // Steps run in order: drop caveat words, drop the brackets left empty, then tidy the
        // punctuation. For example, "A流派、参考値だが。" loses 参考値 to become "A流派、だが。", then "だが。" becomes
        // "。" to give "A流派、。", and the last step gives "A流派。".
        string stripped = Regex.Replace(text, "[はが]?要監修", "")
            .Replace("参考値", "").Replace("（）", "").Replace("()", "");
        // Removes a dangling conjunction left before a full stop, with or without spaces between
        // them.
        stripped = Regex.Replace(stripped, "(だが|ただし)\\s*。", "。");
        // Collapses a comma left directly before a full stop.
        return Regex.Replace(stripped, "、\\s*。", "。");
    }

    /// <summary>
    /// Builds a compatibility matrix for three to six stored customers, each charted with the
    /// standard rule set.
    /// </summary>
    private static void ExportFamilyMatrixPdf(IServiceProvider provider, string outputDirectory, string? countText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("家族相性マトリクスPDFはプロプレミアム版限定の機能です。");
            return;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        // Count is clamped to 3–6: "10" gives 6, "1" gives 3, and missing or unparsable text gives
        // 6.
        int count = int.TryParse(countText, out var parsedCount) ? Math.Clamp(parsedCount, 3, 6) : 6;
        // The customer store is initialised before searching so a fresh database has its schema.
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        // Only the first 100 search results are considered; customers without a birth date are
        // dropped before Take, so a gap does not use up a slot.
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 100, 0), CancellationToken.None).GetAwaiter().GetResult()
            .Where(c => c.BirthDate != default)
            .Take(count)
            .ToList();
        if (customers.Count < 3)
        {
            // Fewer than three usable customers prints the count found and produces no PDF.
            Console.Error.WriteLine($"家族相性マトリクスPDFには顧客が最低3名必要です（有効な生年月日を持つ顧客は現在{customers.Count}名しか登録されていません）。");
            return;
        }
        var engine = provider.GetRequiredService<IZiweiCalculationEngine>();
        // The rule set is fixed to the standard one, independent of the shell's selection.
        var ruleSet = provider.GetRequiredService<IRuleSetCatalog>().GetRequired("ZIWEI_STANDARD");
        var members = customers.Select(c =>
        {
            // A customer without a birth time is charted at 12:00.
            var birthProfile = new BirthProfile(c.DisplayName, c.BirthDate, c.BirthTime ?? new TimeOnly(12, 0), c.Gender);
            var chart = engine.Calculate(birthProfile, ruleSet.Profile);
            return new FamilyMatrixMember(c.DisplayName, chart);
        }).ToList();
        var exporter = provider.GetRequiredService<IFamilyMatrixPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new FamilyMatrixPdfRequest("ご家族", members, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "family-matrix-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Builds a mail reading of a target length for the shell's current chart, exports it as a PDF
    /// with templated greeting, closing and disclaimer, and records the draft's length checks.
    /// </summary>
    private static void ExportMailDraft(IServiceProvider provider, string outputDirectory, string? charsText, string? themeText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("メール鑑定パックはプロプレミアム版限定の機能です。");
            return;
        }
        // Target characters are clamped to 200–6000: "100" gives 200, "9000" gives 6000, and
        // missing text gives 1600.
        int targetChars = int.TryParse(charsText, out var parsedChars) ? Math.Clamp(parsedChars, 200, 6000) : 1600;
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var shell = provider.GetRequiredService<ShellViewModel>();
        var chart = EnsureChartComputed(shell);
        // The loose theme text is resolved to a category that supplies the reading theme, its id
        // and its display label.
        var category = MailDraftBuilder.ResolveCategoryFromLoose(themeText);
        var readingUseCase = provider.GetRequiredService<ExecuteReadingUseCase>();
        // A new request reuses the chart's birth data and longitude but swaps in the category's
        // theme, so the reading is executed again rather than taken from the shell's preview.
        var request = new ReadingRequest(chart.Input.DisplayName, chart.Input.BirthDate, chart.Input.BirthTime,
            chart.Input.Gender, shell.SelectedRuleSetId, category.ReadingTheme, chart.Input.BirthLongitudeDegrees);
        var draft = MailDraftBuilder.Build(readingUseCase.Execute(request).ReadingText, category.Id, targetChars);
        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();
        string name = chart.Input.DisplayName;
        // Null templates become empty; "{customerName}" and "{category}" are replaced, e.g.
        // "{customerName}様" becomes the customer's name followed by 様.
        string Fill(string? template) =>
            (template ?? "").Replace("{customerName}", name).Replace("{category}", category.Label);
        var exporter = provider.GetRequiredService<IMailReadingPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new MailReadingPdfRequest(
            name, category.Label, targetChars, draft.Text,
            Fill(templates.Greeting), Fill(templates.Closing), Fill(templates.Disclaimer),
            fullOutput, profile, false));
        // Both bounds are inclusive: a count equal to the lower or upper bound counts as within
        // bounds.
        bool withinBounds = draft.CharCount >= draft.LowerBound && draft.CharCount <= draft.UpperBound;
        File.WriteAllText(Path.Combine(fullOutput, "mail-draft-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                CategoryId = category.Id,
                CategoryLabel = category.Label,
                draft.TargetChars,
                draft.CharCount,
                draft.LowerBound,
                draft.UpperBound,
                WithinBounds = withinBounds,
                UsedHeadingCount = draft.UsedHeadings.Count,
                draft.UsedHeadings,
                DraftText = draft.Text,
                PdfOutputPath = result.OutputPath,
                PdfPageCount = result.PageCount,
                PdfMessage = result.Message
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Produces a teaching kit for one chart at beginner or intermediate level, with steps, quiz
    /// and glossary-based FAQs.
    /// </summary>
    private static void ExportLecturerKitPdf(
        IServiceProvider provider, string outputDirectory, string? levelText, string? birthText, string? nameText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("講師キットPDFはプロプレミアム版限定の機能です。");
            return;
        }
        // Only "intermediate" or 中級, after trimming and lower-casing, select Intermediate;
        // anything else, including missing text, gives Beginner.
        LecturerKitLevel level = (levelText ?? "").Trim().ToLowerInvariant() is "intermediate" or "中級"
            ? LecturerKitLevel.Intermediate
            : LecturerKitLevel.Beginner;
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // Birth time and gender stay at the sample values; only birth date and name can be
        // overridden.
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) { shell.IntakeBirthDateText = birthText.Trim(); }
        if (!string.IsNullOrWhiteSpace(nameText)) { shell.IntakeDisplayName = nameText.Trim(); }
        var request = shell.BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            Console.Error.WriteLine(error ?? "対象者の入力（--birth/--name）が不正です。");
            return;
        }
        var chart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var steps = LecturerKitContentBuilder.BuildSteps(chart, level);
        var quiz = LecturerKitContentBuilder.BuildQuiz(chart, level);
        // Beginner kits use only the first eight glossary entries, while intermediate kits use the
        // full glossary.
        IReadOnlyList<GlossaryEntry> glossary = level == LecturerKitLevel.Intermediate
            ? MasterCatalog.Glossary
            : MasterCatalog.Glossary.Take(8).ToList();
        // Each glossary entry becomes one question built from its label, answered by its value.
        var faqs = glossary.Select(g => new LecturerKitFaqDto("「" + g.Label + "」とは？", g.Value)).ToList();
        var exporter = provider.GetRequiredService<ILecturerKitPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new LecturerKitPdfRequest(
            "紫微斗数 講師キット", request.BirthDate, request.Gender, level, steps, faqs, quiz,
            fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "lecturer-kit-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Level = level.ToString(),
                StepCount = steps.Count,
                MaskedStepCount = steps.Count(s => s.IsMasked),
                QuizCount = quiz.Count,
                FaqCount = faqs.Count,
                PdfOutputPath = result.OutputPath,
                PdfPageCount = result.PageCount,
                PdfMessage = result.Message
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Scans stored customers for coming events over one to three months, builds a letter for each
    /// customer with events, writes a dashboard JSON, and then exports the letters as a PDF.
    /// </summary>
    private static void ExportFollowUpPdf(IServiceProvider provider, string outputDirectory, string? monthsText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("フォローセンターPDFはプロプレミアム版限定の機能です。");
            return;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        // Months are clamped to 1–3: "6" gives 3, "0" gives 1, and missing text gives 3.
        int months = int.TryParse(monthsText, out var parsedMonths) ? Math.Clamp(parsedMonths, 1, 3) : 3;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var toDate = today.AddMonths(months);
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0), CancellationToken.None).GetAwaiter().GetResult();
        // Customers are split by whether they have a birth date; those without one are listed by
        // name as skipped rather than dropped silently.
        var targets = customers.Where(c => c.BirthDate != default).ToList();
        var skippedNames = customers.Where(c => c.BirthDate == default).Select(c => c.DisplayName).ToList();
        // Unlike the mail draft, the category placeholder here is always the fixed follow-up
        // label.
        string Fill(string template, string name) =>
            template.Replace("{customerName}", name).Replace("{category}", "フォローセンターからのお便り");
        var engine = provider.GetRequiredService<IZiweiCalculationEngine>();
        var templates = provider.GetRequiredService<IMailTemplateStore>().Load();
        var letters = new List<FollowUpLetterInput>();
        foreach (var customer in targets)
        {
            try
            {
                // A missing birth time is treated as 12:00 for both detection and the chart.
                var birthTime = customer.BirthTime ?? new TimeOnly(12, 0);
                var events = ZiweiFollowUpDetector.Detect(engine, customer.CustomerId, customer.DisplayName,
                    customer.BirthDate, birthTime, customer.Gender, today, months, null);
                // Customers with no detected events get no letter and are not counted as skipped.
                if (events.Count == 0) { continue; }
                var birthProfile = new BirthProfile(customer.DisplayName, customer.BirthDate, birthTime, customer.Gender);
                // The chart behind the period label uses the detector's DefaultProfile, not a rule
                // set from the catalog.
                var chart = engine.Calculate(birthProfile, ZiweiFollowUpDetector.DefaultProfile);
                var cockpit = ZiweiCockpitSnapshotBuilder.Build(engine, chart, today);
                string periodLabel = $"大限 {(cockpit.CurrentDecade is null ? "－" : cockpit.CurrentDecade.PalaceName + "（" + ZiweiCodes.Kanji(cockpit.CurrentDecade.Branch) + "）")}・" +
                    $"流年 {cockpit.CurrentAnnual.PalaceName}（太歳{ZiweiCodes.Kanji(cockpit.CurrentAnnual.Branch)}）・" +
                    $"流月 第{cockpit.CurrentMonthly.Month}月\u3000{cockpit.CurrentMonthly.PalaceName}";
                letters.Add(new FollowUpLetterInput(customer.CustomerId, customer.DisplayName, periodLabel, events,
                    Fill(templates.Greeting, customer.DisplayName), Fill(templates.Closing, customer.DisplayName)));
            }
            catch
            {
                // 計算できない顧客はお便りの対象から外して続行する。
            }
        }
        // Total events across all letters, e.g. two letters with 3 and 1 events give 4.
        int eventCount = letters.Sum(l => l.Events.Count);
        // The dashboard JSON is written before the PDF export, so it exists even if the export
        // throws.
        File.WriteAllText(Path.Combine(fullOutput, "followup-dashboard-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Today = today.ToString("yyyy-MM-dd"),
                ToDate = toDate.ToString("yyyy-MM-dd"),
                Months = months,
                CustomerCount = customers.Count,
                SkippedCustomerCount = skippedNames.Count,
                SkippedCustomerNames = skippedNames,
                FollowUpTargetCount = letters.Count,
                EventCount = eventCount,
                ByKind = letters.SelectMany(l => l.Events).GroupBy(ev => ev.Kind).ToDictionary(g => g.Key, g => g.Count()),
                Letters = letters
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        var exporter = provider.GetRequiredService<IFollowUpCenterPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        // The disclaimer is filled with an empty customer name because it is shared by all
        // letters.
        var result = exporter.Export(new FollowUpCenterPdfRequest(
            today, toDate, months, customers.Count, letters, skippedNames, Fill(templates.Disclaimer, ""),
            fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "followup-letter-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Builds a preparation sheet for every appointment on one date, linking each appointment to a
    /// stored customer by display name when exactly one name matches.
    /// </summary>
    private static void ExportPrepSheetPdf(IServiceProvider provider, string outputDirectory, string? dateText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("鑑定準備シートPDFはプロプレミアム版限定の機能です。");
            return;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        DateOnly targetDate = DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedDate)
            ? parsedDate : DateOnly.FromDateTime(DateTime.Now);
        // Both stores are initialised because the routine reads appointments, customers and
        // sessions.
        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        // Up to 2000 appointments are loaded and kept only when their local date equals the target
        // date, so time zone offsets follow the machine's local zone.
        var appointments = provider.GetRequiredService<ListAppointmentsUseCase>()
            .ExecuteAsync(2000, CancellationToken.None).GetAwaiter().GetResult()
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) == targetDate)
            .ToList();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0), CancellationToken.None).GetAwaiter().GetResult();
        var listReadingSessions = provider.GetRequiredService<ListReadingSessionsUseCase>();
        var noteStore = provider.GetRequiredService<ICockpitNoteStore>();
        var engine = provider.GetRequiredService<IZiweiCalculationEngine>();
        var inputs = appointments.Select(appointment =>
        {
            // Matching is exact on the trimmed appointment name. One match links the customer; two
            // or more mark the sheet ambiguous with no link; none leaves it unlinked.
            var matches = customers.Where(c => c.DisplayName == appointment.CustomerName.Trim()).ToList();
            var customer = matches.Count == 1 ? matches[0] : null;
            bool isAmbiguous = matches.Count > 1;
            var lookup = customer is null
                ? null
                : new PrepSheetContentBuilder.CustomerLookup(customer.CustomerId, customer.DisplayName,
                    customer.BirthDate, customer.BirthTime ?? new TimeOnly(12, 0), customer.Gender);
            // Only the most recent session is requested, and only for a linked customer.
            var lastSession = customer is null
                ? null
                : listReadingSessions.ExecuteAsync(customer.CustomerId, 1, CancellationToken.None).GetAwaiter().GetResult().FirstOrDefault();
            // The latest cockpit note is chosen by SavedAt, newest first.
            var lastNote = customer is null
                ? null
                : noteStore.Load(customer.CustomerId).OrderByDescending(n => n.SavedAt).FirstOrDefault();
            return PrepSheetContentBuilder.Build(engine, appointment, lookup, targetDate, lastSession, lastNote, null, isAmbiguous);
        }).ToList();
        var exporter = provider.GetRequiredService<IPrepSheetPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new PrepSheetPdfRequest(targetDate, inputs, fullOutput, profile, false, null));
        File.WriteAllText(Path.Combine(fullOutput, "prepsheet-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                TargetDate = targetDate.ToString("yyyy-MM-dd"),
                AppointmentCount = appointments.Count,
                result.OutputPath,
                result.PageCount,
                result.Message
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Renders social-media card images for one date or a week from the shell's current chart, in
    /// the chosen template, size and color, and records the results.
    /// </summary>
    private static void ExportSnsImages(
        IServiceProvider provider, string outputDirectory, string? dateText, string? templateText,
        string? sizeText, string? colorText, bool exportWeek)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("SNS投稿素材スタジオはプロプレミアム版限定の機能です。");
            return;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        DateOnly date = DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedDate)
            ? parsedDate : DateOnly.FromDateTime(DateTime.Now);
        // Only "2" and "3" pick other templates; missing or any other text gives template 1 (TodayFlow).
        SnsCardTemplateKind template = (templateText ?? "1").Trim() switch
        {
            "2" => SnsCardTemplateKind.MonthlyTheme,
            "3" => SnsCardTemplateKind.StarIntro,
            _ => SnsCardTemplateKind.TodayFlow
        };
        // Portrait, tate or 縦長 give Story (portrait); everything else, including missing text, gives
        // Square.
        SnsCardSizeKind size = (sizeText ?? "square").Trim().ToLowerInvariant() is "portrait" or "tate" or "縦長"
            ? SnsCardSizeKind.Story
            : SnsCardSizeKind.Square;
        // Navy and kinari aliases are recognised; anything else gives White.
        SnsCardColorThemeKind color = (colorText ?? "white").Trim().ToLowerInvariant() switch
        {
            "navy" or "紺" or "紺地" => SnsCardColorThemeKind.PurpleGold,
            "kinari" or "生成り" => SnsCardColorThemeKind.WarmBeige,
            _ => SnsCardColorThemeKind.White
        };
        var chart = EnsureChartComputed(provider.GetRequiredService<ShellViewModel>());
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var exporter = provider.GetRequiredService<ISnsCardImageExporter>();
        var request = new SnsCardExportRequest(template, chart, date, size, color, profile, fullOutput);
        if (exportWeek)
        {
            var results = exporter.ExportWeek(request);
            File.WriteAllText(Path.Combine(fullOutput, "sns-export-result.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    Mode = "week",
                    Count = results.Count,
                    Files = results
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            // An empty output path on the first result is treated as failure and its message is
            // printed, though the exit code stays 0.
            if (results.Count > 0 && string.IsNullOrEmpty(results[0].OutputPath))
            {
                Console.Error.WriteLine(results[0].Message);
            }
        }
        else
        {
            var result = exporter.Export(request);
            File.WriteAllText(Path.Combine(fullOutput, "sns-export-result.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    Mode = "single",
                    File = result
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            // The same empty-path convention signals failure for a single card.
            if (string.IsNullOrEmpty(result.OutputPath))
            {
                Console.Error.WriteLine(result.Message);
            }
        }
    }

    #region --export-monthly-pdf / --export-text / --export-ics / --export-batch CLI
    /// 月運深掘りレポートPDF。
    private static bool ExportMonthlyDeepReportPdf(
        IServiceProvider provider, string outputDirectory, string? yearText,
        string? birthText, string? timeText, string? nameText, string? designThemeId)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("月運深掘りレポートPDFはプロプレミアム版限定の機能です。");
            return false;
        }
        // Missing or unparsable --year uses the current year.
        int year = int.TryParse(yearText, out var parsed) ? parsed : DateTime.Now.Year;
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // Intake is reset to the sample subject on every run, so the shell's previous subject
        // never leaks into this report; birth, time and name may override it, while gender stays
        // male.
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) { shell.IntakeBirthDateText = birthText.Trim(); }
        if (!string.IsNullOrWhiteSpace(timeText)) { shell.IntakeBirthTimeText = timeText.Trim(); }
        if (!string.IsNullOrWhiteSpace(nameText)) { shell.IntakeDisplayName = nameText.Trim(); }
        var request = shell.BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            Console.Error.WriteLine(error ?? "対象者の入力（--birth/--time/--name）が不正です。");
            return false;
        }
        // The chart comes from the reading use case with the validated request, not from the
        // shell's LastChart.
        var engineChart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var exporter = provider.GetRequiredService<IMonthlyDeepReportPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = exporter.Export(new MonthlyDeepReportPdfRequest(
            engineChart.Input.DisplayName, year, engineChart, fullOutput, profile, false, designThemeId));
        File.WriteAllText(Path.Combine(fullOutput, "monthly-deep-report-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        // Success is judged only by a non-empty output path; otherwise the exporter's message is
        // printed and the caller exits with code 1.
        if (!string.IsNullOrEmpty(result.OutputPath)) { return true; }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// 鑑定文データそのもののテキスト/RTF書き出し。`--format text|rtf`。
    private static bool ExportTextReport(
        IServiceProvider provider, string outputDirectory, string? formatText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("鑑定文のテキスト/RTF書き出しはプロプレミアム版限定の機能です。");
            return false;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        // rtf or word select RTF; any other value, including none, gives plain text.
        TextReportFormat format = (formatText ?? "").Trim().ToLowerInvariant() switch
        {
            "rtf" or "word" => TextReportFormat.Rtf,
            _ => TextReportFormat.Text
        };

        var shell = provider.GetRequiredService<ShellViewModel>();
        var engineChart = EnsureChartComputed(shell);
        // Editor text wins over preview text; if both are null, the export carries an empty
        // reading.
        string? readingText = shell.ReadingEditorText ?? shell.PreviewText;
        var lines = ShellViewModel.BuildReportLines(engineChart);
        // A blank intake theme is exported as the default overall theme.
        string theme = string.IsNullOrWhiteSpace(shell.IntakeThemeText) ? "総合鑑定" : shell.IntakeThemeText;
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var result = provider.GetRequiredService<ITextReportExporter>().Export(new TextReportExportRequest(
            engineChart.Input.DisplayName, theme, shell.SelectedRuleSetName,
            readingText ?? "", lines, fullOutput, format, profile));
        File.WriteAllText(Path.Combine(fullOutput, "text-export-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Format = format.ToString(),
                result.OutputPath,
                result.BytesWritten,
                result.Message
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath)) { return true; }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// 予約カレンダー（.ics）の書き出し。`--from yyyy-MM-dd`（省略時は今日）・`--days`（省略時は30日）。
    private static bool ExportIcsCalendar(
        IServiceProvider provider, string outputDirectory, string? fromText, string? daysText)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("予約のカレンダー書き出し（.ics）はプロプレミアム版限定の機能です。");
            return false;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        DateOnly fromDate = DateOnly.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedFrom)
            ? parsedFrom : DateOnly.FromDateTime(DateTime.Now);
        // Days default to 30 and are raised to at least 1, so "0" or "-5" give 1.
        int days = int.TryParse(daysText, out var parsedDays) ? Math.Max(parsedDays, 1) : 30;

        provider.GetRequiredService<FortuneKit.Application.Practice.InitializePracticeStoreUseCase>()
            .ExecuteAsync().GetAwaiter().GetResult();
        // Up to 5000 appointments are passed; the exporter receives the window as a start date and
        // day count to select from them.
        var appointments = provider.GetRequiredService<FortuneKit.Application.Practice.ListAppointmentsUseCase>()
            .ExecuteAsync(5000).GetAwaiter().GetResult();
        var result = provider.GetRequiredService<IIcsExporter>().Export(
            new IcsExportRequest(appointments, fromDate, days, fullOutput));
        File.WriteAllText(Path.Combine(fullOutput, "ics-export-result.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                FromDate = fromDate.ToString("yyyy-MM-dd"),
                Days = days,
                result.EventCount,
                result.OutputPath,
                result.Message
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath)) { return true; }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// 一括量産。`--kinds techo,diff,monthly` / `--year N` / `--ids a,b,c`。
    /// プロプレミアム版限定。顧客ごとにフォルダ分けして `outputDirectory` 配下へ出力し、
    /// `batch-summary.json` に生成件数・失敗件数を記録する（1つの資料が失敗しても継続する）。
    private static bool ExportPremiumBatch(
        IServiceProvider provider, string outputDirectory, string? kindsText, string? yearText, string? idsText)
    {
        // Even when the edition gate fails, a batch summary is written with an empty OutputPath,
        // so callers looking for it find a result, while exit code 1 marks the refusal.
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("一括量産はプロプレミアム版限定の機能です。");
            string gatedDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(gatedDirectory);
            File.WriteAllText(Path.Combine(gatedDirectory, "batch-summary.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    OutputPath = "",
                    Message = "一括量産はプロプレミアム版限定の機能です。プロプレミアム版でご利用いただけます。"
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            return false;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        // The kinds text is parsed by PremiumBatchKinds and is iterated for each customer in the
        // order returned.
        var selectedKinds = PremiumBatchKinds.Parse(kindsText);
        var now = DateTime.Now;
        int year = int.TryParse(yearText, out var parsedYear) ? parsedYear : now.Year;
        // Ids are split on commas with blanks removed and entries trimmed, e.g. "a, ,b" gives a
        // and b; a blank --ids passes null to the planner.
        var explicitIds = string.IsNullOrWhiteSpace(idsText)
            ? null
            : idsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var customers = provider.GetRequiredService<SearchCustomersUseCase>()
            .ExecuteAsync(new CustomerSearchQuery("", 500, 0)).GetAwaiter().GetResult();
        // The planner receives every searched customer, up to 500, and decides targets and skipped
        // names.
        var plan = PremiumBatchPlanner.SelectTargets(
            customers.Select(c => (c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime, c.Gender)),
            explicitIds);

        var engine = provider.GetRequiredService<ZiweiPro.Core.Services.IZiweiCalculationEngine>();
        var defaultRuleSet = provider.GetRequiredService<ZiweiPro.Rulesets.IRuleSetCatalog>()
            .GetRequired("ZIWEI_STANDARD");
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var techoExporter = provider.GetRequiredService<ZiweiPro.Application.Operations.IKaiunTechoPdfExporter>();
        var diffExporter = provider.GetRequiredService<ZiweiPro.Application.Operations.IDiffReportPdfExporter>();
        var monthlyExporter = provider.GetRequiredService<ZiweiPro.Application.Operations.IMonthlyDeepReportPdfExporter>();

        var producedList = new List<object>();
        var failedList = new List<object>();

        foreach (var target in plan.Targets)
        {
            // Each customer gets a folder named from display name and id, so two customers with
            // the same name still get separate folders.
            string safeName = SanitizeFileNameSegment(target.DisplayName + "_" + target.CustomerId);
            string customerDir = Path.Combine(fullOutput, safeName);
            Directory.CreateDirectory(customerDir);

            ZiweiPro.Core.Domain.ZiweiChart chart;
            // A chart failure records one error marked as the chart step and skips every kind for
            // that customer.
            try
            {
                var profileInput = new ZiweiPro.Core.Domain.BirthProfile(
                    target.DisplayName, target.BirthDate, target.BirthTime, target.Gender);
                chart = engine.Calculate(profileInput, defaultRuleSet.Profile);
            }
            catch (Exception ex)
            {
                failedList.Add(new { target.CustomerId, target.DisplayName, Kind = "(命盤計算)", Error = ex.Message });
                continue;
            }

            // Each kind is tried on its own, so one failed document is recorded and the next kind
            // still runs.
            foreach (var kind in selectedKinds)
            {
                try
                {
                    switch (kind)
                    {
                        case PremiumBatchKind.Techo:
                        {
                            var techoResult = techoExporter.Export(new KaiunTechoPdfRequest(
                                target.DisplayName, year, chart, customerDir, profile, false, null));
                            producedList.Add(new { target.CustomerId, target.DisplayName, Kind = "techo", techoResult.OutputPath, techoResult.PageCount });
                            break;
                        }
                        case PremiumBatchKind.Diff:
                        {
                            // Today comes from the single now captured before the loop, so every
                            // customer's diff uses the same date.
                            var today = DateOnly.FromDateTime(now);
                            var changes = ZiweiPro.Core.Services.ZiweiChangeTimelineBuilder.Build(
                                engine, chart, today, today.AddMonths(6));
                            var cockpit = ZiweiPro.Core.Services.ZiweiCockpitSnapshotBuilder.Build(
                                engine, chart, today);
                            string periodLabel = $"大限 {(cockpit.CurrentDecade is null ? "－" : cockpit.CurrentDecade.PalaceName + "（" + ZiweiPro.Core.Domain.ZiweiCodes.Kanji(cockpit.CurrentDecade.Branch) + "）")}・" +
                                $"流年 {cockpit.CurrentAnnual.PalaceName}（太歳{ZiweiPro.Core.Domain.ZiweiCodes.Kanji(cockpit.CurrentAnnual.Branch)}）・" +
                                $"流月 第{cockpit.CurrentMonthly.Month}月\u3000{cockpit.CurrentMonthly.PalaceName}";
                            // Batch diffs never have an earlier visit: both dates are today,
                            // hasPrevious is false and the earlier list is empty.
                            var diffResult = diffExporter.Export(new DiffReportPdfRequest(
                                target.DisplayName, today, today, false, Array.Empty<ZiweiPro.Core.Services.ZiweiChangeEvent>(),
                                changes, periodLabel, customerDir, profile, false, null));
                            producedList.Add(new { target.CustomerId, target.DisplayName, Kind = "diff", diffResult.OutputPath, diffResult.PageCount });
                            break;
                        }
                        case PremiumBatchKind.Monthly:
                        {
                            var monthlyResult = monthlyExporter.Export(new MonthlyDeepReportPdfRequest(
                                target.DisplayName, year, chart, customerDir, profile, false, null));
                            producedList.Add(new { target.CustomerId, target.DisplayName, Kind = "monthly", monthlyResult.OutputPath, monthlyResult.PageCount });
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    failedList.Add(new { target.CustomerId, target.DisplayName, Kind = kind.ToString(), Error = ex.Message });
                }
            }
        }

        // The summary always records the year, kinds, counts, skipped names, produced documents
        // and errors, even when nothing was produced.
        File.WriteAllText(Path.Combine(fullOutput, "batch-summary.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                Year = year,
                Kinds = selectedKinds.Select(k => k.ToString()).ToList(),
                CustomerCount = customers.Count,
                TargetCount = plan.Targets.Count,
                SkippedCount = plan.SkippedNames.Count,
                SkippedNames = plan.SkippedNames,
                GeneratedCount = producedList.Count,
                ErrorCount = failedList.Count,
                Generated = producedList,
                Errors = failedList
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);

        // Zero targets only prints a message; the method still returns true, as it also does when
        // some documents failed.
        if (plan.Targets.Count == 0)
        {
            Console.Error.WriteLine("一括量産の対象0件です（有効な生年月日を持つ顧客が見つかりませんでした）。");
        }
        return true;
    }

    /// <summary>
    /// Splits on every character invalid in a file name and joins the parts with underscores, so
    /// "a:b" becomes "a_b" and "a&lt;&gt;b" becomes "a__b", one underscore per removed character.
    /// </summary>
    private static string SanitizeFileNameSegment(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", name.Split(invalid));
    }
    #endregion

    #region テーマ別ライフマップPDF CLI（--export-lifemap-pdf・--export-theme-pdf）
    /// `--export-lifemap-pdf <出力ディレクトリ> [--years N(既定10)] [--birth yyyy/MM/dd] [--time HH:mm]
    /// [--name 名前] [--design-theme id]`。テーマ別ライフマップPDF（全テーマ統合・1人分）を出す。
    /// 他のCLI（`--export-monthly-pdf` 等）と同じ値返却契約で、生成できない条件は失敗終了コードを返す。
    private static bool ExportLifeMapPdf(
        IServiceProvider provider, string outputDirectory, string? yearsText,
        string? birthText, string? timeText, string? nameText, string? designThemeId)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("テーマ別ライフマップPDFはプロプレミアム版限定の機能です。");
            return false;
        }
        // Missing or unparsable --years means 10.
        int years = int.TryParse(yearsText, out var parsedYears) ? parsedYears : 10;
        if (years is < 1 or > MaxThemeLifeMapCliYears)
        {
            Console.Error.WriteLine($"--years は1〜{MaxThemeLifeMapCliYears}の範囲で指定してください（画面から選べる最大範囲と同じ上限です）。指定値: {years}");
            return false;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) { shell.IntakeBirthDateText = birthText.Trim(); }
        if (!string.IsNullOrWhiteSpace(timeText)) { shell.IntakeBirthTimeText = timeText.Trim(); }
        if (!string.IsNullOrWhiteSpace(nameText)) { shell.IntakeDisplayName = nameText.Trim(); }
        var request = shell.BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            Console.Error.WriteLine(error ?? "対象者の入力（--birth/--time/--name）が不正です。");
            return false;
        }
        var engineChart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var exporter = provider.GetRequiredService<ILifeMapPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        // Years start at the current year: with the current year Y and --years 3, the range is Y,
        // Y+1 and Y+2.
        var yearRange = Enumerable.Range(DateTime.Now.Year, years).ToList();
        var result = exporter.Export(new LifeMapPdfRequest(
            engineChart.Input.DisplayName, engineChart, yearRange, fullOutput, profile, false, designThemeId));
        File.WriteAllText(Path.Combine(fullOutput, "lifemap-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath)) { return true; }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// `--export-theme-pdf <出力ディレクトリ> --theme <wealth|health|relationship|career|moving>
    /// [--years N(既定10)] [--birth ...] [--time ...] [--name ...] [--design-theme id]`。テーマ別ライフマップ（個別）PDF。
    private static bool ExportThemeDetailPdf(
        IServiceProvider provider, string outputDirectory, string? themeText, string? yearsText,
        string? birthText, string? timeText, string? nameText, string? designThemeId)
    {
        if (!ZiweiPro.Presentation.Navigation.AppEdition.IsPremium)
        {
            Console.Error.WriteLine("テーマ別ライフマップ（個別）PDFはプロプレミアム版限定の機能です。");
            return false;
        }
        // The theme is parsed before years and intake, so an unknown theme fails without touching
        // the shell.
        var theme = ParseThemeKind(themeText);
        if (theme is null)
        {
            Console.Error.WriteLine("--theme には wealth|health|relationship|career|moving のいずれかを指定してください。");
            return false;
        }
        int years = int.TryParse(yearsText, out var parsedYears) ? parsedYears : 10;
        if (years is < 1 or > MaxThemeLifeMapCliYears)
        {
            Console.Error.WriteLine($"--years は1〜{MaxThemeLifeMapCliYears}の範囲で指定してください（画面から選べる最大範囲と同じ上限です）。指定値: {years}");
            return false;
        }
        string fullOutput = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullOutput);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        if (!string.IsNullOrWhiteSpace(birthText)) { shell.IntakeBirthDateText = birthText.Trim(); }
        if (!string.IsNullOrWhiteSpace(timeText)) { shell.IntakeBirthTimeText = timeText.Trim(); }
        if (!string.IsNullOrWhiteSpace(nameText)) { shell.IntakeDisplayName = nameText.Trim(); }
        var request = shell.BuildReadingRequestFromIntake(out var error);
        if (request is null)
        {
            Console.Error.WriteLine(error ?? "対象者の入力（--birth/--time/--name）が不正です。");
            return false;
        }
        var engineChart = provider.GetRequiredService<ExecuteReadingUseCase>().ComputeChart(request);
        var exporter = provider.GetRequiredService<IThemeDetailPdfExporter>();
        var profile = provider.GetRequiredService<IPractitionerProfileStore>().Load();
        var yearRange = Enumerable.Range(DateTime.Now.Year, years).ToList();
        var result = exporter.Export(new ThemeDetailPdfRequest(
            engineChart.Input.DisplayName, engineChart, theme.Value, yearRange, fullOutput, profile, false, designThemeId));
        File.WriteAllText(Path.Combine(fullOutput, "theme-detail-pdf-result.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        if (!string.IsNullOrEmpty(result.OutputPath)) { return true; }
        Console.Error.WriteLine(result.Message);
        return false;
    }

    /// `--theme` の CLI 引数値（日本語・英語どちらも可）を <see cref="ThemeKind"/> に変換する。解釈できない場合は null。
    private static ThemeKind? ParseThemeKind(string? text)
    {
        // Input is trimmed and lower-cased first, so " Wealth " and 金運 both give Wealth, while
        // empty or unknown text gives null.
        return (text ?? "").Trim().ToLowerInvariant() switch
        {
            "wealth" or "money" or "金運" => ThemeKind.Wealth,
            "health" or "健康" => ThemeKind.Health,
            "relationship" or "love" or "恋愛" or "結婚" => ThemeKind.Relationship,
            "career" or "work" or "仕事" or "転職" => ThemeKind.Career,
            "moving" or "move" or "移動" or "住まい" => ThemeKind.Moving,
            _ => null
        };
    }
    #endregion

    /// <summary>
    /// Screen names are lower-cased and mapped to a screen; any name not listed, such as takujitsu
    /// or group, falls back to the workbench.
    /// </summary>
    private static void ApplyScreen(ShellViewModel shell, string screen)
    {
        string key = screen.ToLowerInvariant();
        shell.SelectedScreen = key switch
        {
            "diagnostics" or "first-run" => AppScreen.FirstRunDiagnostics,
            "activation" or "manual-activation" => AppScreen.ManualActivation,
            "dashboard" => AppScreen.Dashboard,
            "customers" or "customer" => AppScreen.CustomerManagement,
            "intake" => AppScreen.IntakeExecution,
            "workbench" or "meiban" or "chart" => AppScreen.ChartWorkbench,
            "details" or "palaces" => AppScreen.ChartDetails,
            "cycles" or "fortune" => AppScreen.FortuneCycles,
            "comparison" or "ruleset" => AppScreen.RuleSetComparison,
            "compatibility" => AppScreen.Compatibility,
            "editor" or "reading-editor" => AppScreen.ReadingTextEditor,
            "pdf" => AppScreen.PdfReport,
            "ruleset-settings" => AppScreen.RuleSetSettings,
            "master-data" or "master" => AppScreen.MasterDataManagement,
            "practice" or "appointments" => AppScreen.Practice,
            "assistant" or "ai-assistant" or "ai" or "chat" => AppScreen.AiAssistant,
            "studio" or "report-studio" => AppScreen.ReportStudio,
            "bunko" or "library" => AppScreen.LibraryViewer,
            "cockpit" or "live-cockpit" or "live" => AppScreen.LiveCockpit,
            "mail-reading-pack" or "mail-reading" or "mail" => AppScreen.MailReadingPack,
            "presentation-mode" or "present" or "presentation" => AppScreen.PresentationMode,
            "themes" or "lifemap" or "theme-lifemap" => AppScreen.ThemeLifeMap,
            "wealth" or "theme-wealth" => AppScreen.ThemeWealth,
            "health" or "theme-health" => AppScreen.ThemeHealth,
            "relationship" or "theme-relationship" => AppScreen.ThemeRelationship,
            "career" or "theme-career" => AppScreen.ThemeCareer,
            "moving" or "theme-moving" => AppScreen.ThemeMoving,
            "settings" => AppScreen.Settings,
            _ => AppScreen.ChartWorkbench
        };
    }

    /// <summary>
    /// Times one polish call and records the model path, mode, lengths and text. --ai-test-short
    /// selects a fixed three-line sample; otherwise the sample chart's preview text is used.
    /// </summary>
    private static void RunAiTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var polisher = provider.GetRequiredService<ILocalTextPolisher>();
        string sample;
        // This switch is read from the process command line rather than the startup arguments.
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--ai-test-short", StringComparison.OrdinalIgnoreCase)))
        {
            sample = "【命宮の主星】\n命宮に紫微星を持ち、周囲をまとめる落ち着きと品位が持ち味です。\n三方四正に輔星が会えば、人の引き立てを受けやすい配置になります。";
        }
        else
        {
            var shell = provider.GetRequiredService<ShellViewModel>();
            shell.IntakeDisplayName = "サンプル 太郎";
            shell.IntakeBirthDateText = "1985/06/15";
            shell.IntakeBirthTimeText = "10:30";
            shell.IntakeGenderText = "男";
            shell.RecomputeChart();
            sample = shell.PreviewText ?? "";
        }
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The polish call runs on a pool thread and is waited on, so its continuations do not need
        // the blocked startup thread.
        var polished = Task.Run(() => polisher.PolishAsync(sample, CancellationToken.None)).GetAwaiter().GetResult();
        stopwatch.Stop();
        var report = new
        {
            ModelDetected = provider.GetRequiredService<LlamaServerHost>().ModelPath,
            polished.UsedLocalModel,
            polished.Mode,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            InputLength = sample.Length,
            OutputLength = polished.Text.Length,
            Input = sample,
            Output = polished.Text,
            polished.Notes
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
            report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Sends one question through the shell's chat command for the sample chart and records the
    /// answer, the timing and whether AI was available.
    /// </summary>
    private static void RunChatTest(IServiceProvider provider, string path, string question)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Task.Run(async () =>
        {
            shell.ChatInput = question;
            await shell.SendChatCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        stopwatch.Stop();
        // The answer is the last message that is neither the user's nor the welcome text; with
        // none, a fixed no-answer marker is stored.
        string answer = shell.ChatMessages.LastOrDefault(m => !m.IsUser && !m.IsWelcome)?.Text ?? "(回答なし)";
        var report = new
        {
            Question = question,
            Answer = answer,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            ChartLoaded = shell.LastChart is not null,
            AiAvailable = provider.GetRequiredService<LlamaServerHost>().IsAvailable()
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
            report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Generates a social post draft for the sample chart with the shell activated, then records
    /// whether the draft contains either part of the sample name.
    /// </summary>
    private static void RunSocialPostTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.IsActivated = true;
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Task.Run(async () =>
        {
            await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        }).GetAwaiter().GetResult();
        stopwatch.Stop();
        // A null draft is measured and searched as an empty string.
        string draftText = shell.SocialPostDraftText ?? "";
        var report = new
        {
            ChartLoaded = shell.LastChart is not null,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            AiAvailable = provider.GetRequiredService<LlamaServerHost>().IsAvailable(),
            shell.SocialPostStatus,
            SocialPostDraftText = draftText,
            DraftLength = draftText.Length,
            DraftContainsSampleGivenName = draftText.Contains("太郎", StringComparison.Ordinal),
            DraftContainsSampleSurname = draftText.Contains("サンプル", StringComparison.Ordinal)
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
            report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Seeds six test customers and one appointment, but only when ZIWEI_PRO_DATA_DIR is set, so a
    /// run without it never writes to the default database.
    /// </summary>
    private static void RunQaSeedCustomers(IServiceProvider provider, string resultPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(resultPath))!);
        // Blank or unset counts as unset; the routine then writes a SKIPPED result and creates
        // nothing.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZIWEI_PRO_DATA_DIR")))
        {
            File.WriteAllText(resultPath, System.Text.Json.JsonSerializer.Serialize(new
            {
                Result = "SKIPPED",
                Message = "ZIWEI_PRO_DATA_DIR が未設定のため、本番顧客DBへの投入を避けてスキップしました。QA検証時は ZIWEI_PRO_DATA_DIR を設定してください。"
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            return;
        }
        provider.GetRequiredService<InitializeCustomerStoreUseCase>().ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        provider.GetRequiredService<InitializePracticeStoreUseCase>().ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
        var createCustomer = provider.GetRequiredService<CreateCustomerUseCase>();
        var createAppointment = provider.GetRequiredService<CreateAppointmentUseCase>();
        var seeds = new (string DisplayName, string Kana, DateOnly BirthDate, TimeOnly BirthTime, Gender Gender)[]
        {
            ("検証 太郎", "けんしょう たろう", new DateOnly(1985, 6, 15), new TimeOnly(10, 30), Gender.Male),
            ("検証 花子", "けんしょう はなこ", new DateOnly(1988, 3, 3), new TimeOnly(14, 0), Gender.Female),
            ("検証 次郎", "けんしょう じろう", new DateOnly(2010, 11, 20), new TimeOnly(6, 15), Gender.Male),
            ("検証 三郎", "けんしょう さぶろう", new DateOnly(1959, 1, 8), new TimeOnly(22, 45), Gender.Male),
            ("検証 梅子", "けんしょう うめこ", new DateOnly(1962, 9, 30), new TimeOnly(3, 0), Gender.Female),
            ("検証 六郎", "けんしょう ろくろう", new DateOnly(1996, 7, 7), new TimeOnly(18, 20), Gender.Male)
        };
        var createdIds = new List<string>();
        // Each seed is created in order and its new id kept, so CreatedIds lines up with the seed
        // list.
        foreach (var seed in seeds)
        {
            var created = createCustomer.ExecuteAsync(new CreateCustomerRequest(
                seed.DisplayName, seed.Kana, seed.BirthDate, seed.BirthTime, seed.Gender, "", "QA検証用サンプル"),
                CancellationToken.None).GetAwaiter().GetResult();
            createdIds.Add(created.CustomerId);
        }
        // The single appointment uses the first seed's name and the current time.
        var appointment = createAppointment.ExecuteAsync(new CreateAppointmentRequest(
            seeds[0].DisplayName, DateTimeOffset.Now, 8000, "総合鑑定", "confirmed", "QA検証用サンプル予約"),
            CancellationToken.None).GetAwaiter().GetResult();
        File.WriteAllText(resultPath, System.Text.Json.JsonSerializer.Serialize(new
        {
            Result = "PASS",
            DataDir = Environment.GetEnvironmentVariable("ZIWEI_PRO_DATA_DIR"),
            CreatedCount = createdIds.Count,
            CreatedIds = createdIds,
            appointment.AppointmentId
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    /// <summary>
    /// Records the shell's state at startup, runs the sample reading, probes the trial input
    /// window, and writes one JSON report of the measured values. Result is always written as PASS;
    /// the figures themselves carry the outcome.
    /// </summary>
    private static void RunSelfTest(IServiceProvider provider, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var shell = provider.GetRequiredService<ShellViewModel>();
        // These four values are read before StartWorkCommand, so they describe the shell exactly
        // as startup left it.
        var startupChart = shell.LastChart;
        string startupScreen = shell.CurrentScreenTitle;
        bool startupIsLocked = shell.IsLocked;
        bool startupNavEnabled = shell.IsNavigationEnabled;
        shell.StartWorkCommand.Execute(null);
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = "1985/06/15";
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        shell.RecomputeChart();
        var chart = shell.LastChart;
        // The probe runs after the sample reading, and afterwards restores activation, birth date
        // and screen.
        var trialProbe = ProbeTrialInputWindow(shell);
        string preview = shell.PreviewText ?? string.Empty;
        // ReadingSectionCount counts the 【 characters: "【A】x【B】y" splits into three parts and
        // gives 2. ReadingPreviewHead keeps the first 40 characters, or the whole preview when
        // shorter.
        var report = new
        {
            Result = "PASS",
            IsTrialAtStartup = shell.IsTrial,
            TrialWindow = $"{TrialInputPolicy.WindowStart:yyyy/MM/dd}〜{TrialInputPolicy.WindowEnd:yyyy/MM/dd}",
            TrialProductName = trialProbe.ProductName,
            TrialIsLocked = trialProbe.IsLocked,
            TrialNavCount = trialProbe.NavCount,
            TrialNavScreens = trialProbe.NavScreens,
            TrialRuleSetCount = trialProbe.RuleSetCount,
            TrialRejectsOutOfRange = trialProbe.RejectsOutOfRange,
            TrialRejectMessageShown = trialProbe.RejectMessageShown,
            TrialAcceptsInRange = trialProbe.AcceptsInRange,
            shell.ProductName,
            shell.CurrentScreenTitle,
            shell.RecommendedAiMode,
            shell.LicenseState,
            NavCount = shell.NavItems.Count,
            RuleSetCount = shell.RuleSets.Count,
            CustomerCount = shell.Customers.Count,
            DiagnosticsCount = shell.DiagnosticsLines.Count,
            ProductNameHasOnlyPublicTitle = shell.ProductName == "紫微斗数プロ鑑定ソフト",
            StartupChartComputed = startupChart is not null,
            StartupScreen = startupScreen,
            StartupIsLocked = startupIsLocked,
            StartupNavEnabled = startupNavEnabled,
            ScreenAfterReading = shell.CurrentScreenTitle,
            ReadingExecuted = chart is not null && !string.IsNullOrEmpty(shell.PreviewText),
            MingPalace = chart is null ? "" : ZiweiCodes.Kanji(chart.MingBranch),
            BodyPalace = chart is null ? "" : ZiweiCodes.Kanji(chart.BodyBranch),
            Ziwei = chart is null ? "" : ZiweiCodes.Kanji(chart.ZiweiBranch),
            FiveElementClass = chart?.FiveElementClass,
            Sihua = chart is null ? "" : string.Join("/", chart.BirthTransformations.Select(t => $"{t.Kind}{t.StarName}")),
            PalaceCount = chart?.Palaces.Count ?? 0,
            DecadeCount = chart?.Decades.Count ?? 0,
            AnnualCount = chart?.Annuals.Count ?? 0,
            ReadingLength = preview.Length,
            ReadingSectionCount = preview.Split('【').Length - 1,
            ReadingPreviewHead = preview.Length > 40 ? preview.Substring(0, 40) : shell.PreviewText
        };
        // Unlike the other reports, this write uses the overload without an encoding, which writes
        // UTF-8 without a byte-order mark.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
            report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Temporarily forces trial mode and tests the birth-date window. No recompute is called after
    /// setting the birth date, so the probe depends on the date setter recomputing, or refusing to,
    /// on its own. Activation, birth date and selected screen are restored in finally, even on an
    /// exception.
    /// </summary>
    private static TrialProbeResult ProbeTrialInputWindow(ShellViewModel shell)
    {
        bool wasActivated = shell.IsActivated;
        string birthDateText = shell.IntakeBirthDateText;
        AppScreen selectedScreen = shell.SelectedScreen;
        try
        {
            shell.IsActivated = false;
            int navCount = shell.NavItems.Count;
            string navScreens = string.Join("/", shell.NavItems.Select(n => n.Screen));
            int ruleSetCount = shell.RuleSets.Count;
            string productName = shell.ProductName;
            bool isLocked = shell.IsLocked;
            var chartBefore = shell.LastChart;
            shell.StatusMessage = null;
            // One day past the window end must leave the chart as the same object; ReferenceEquals
            // is used so that an equal but recomputed chart still counts as a change.
            shell.IntakeBirthDateText = TrialInputPolicy.WindowEnd.AddDays(1).ToString("yyyy/MM/dd");
            bool rejectsOutOfRange = ReferenceEquals(shell.LastChart, chartBefore);
            bool rejectMessageShown = shell.StatusMessage == TrialInputPolicy.OutOfRangeMessage;
            shell.StatusMessage = null;
            // The window's first day must produce a chart whose birth date equals it; this chart
            // stays in place after the finally block.
            shell.IntakeBirthDateText = TrialInputPolicy.WindowStart.ToString("yyyy/MM/dd");
            bool acceptsInRange = shell.LastChart is not null
                && shell.LastChart.Input.BirthDate == TrialInputPolicy.WindowStart;
            return new TrialProbeResult(productName, isLocked, navCount, navScreens, ruleSetCount,
                rejectsOutOfRange, rejectMessageShown, acceptsInRange);
        }
        finally
        {
            shell.IntakeBirthDateText = birthDateText;
            shell.IsActivated = wasActivated;
            shell.SelectedScreen = selectedScreen;
        }
    }
}
