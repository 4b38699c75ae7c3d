/*
 * Builds the ShellViewModel the way App.ConfigureServices registers it, with every file under one
 * temp folder: every non-WPF service App registers, in App's order (the SNS card exporter and
 * MainWindow are WPF and left out), and the two WPF dialogs replaced by
 * answers the test sets (confirm yes, pick the temp folder). No licence token exists there, so the
 * shell starts as the trial.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using Microsoft.Extensions.DependencyInjection;
using ZiweiPro.Application.Learning;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Application.RuleSets;
using ZiweiPro.Core.Services;
using ZiweiPro.Pdf;
using ZiweiPro.Presentation.ViewModels;
using ZiweiPro.Rulesets;
using ZiweiPro.Text;

namespace ZiweiPro.Tests.Shell;

/// <summary>
/// The host doubles as the confirmation dialog and the folder picker. Tests steer those answers
/// through PickedFolder and Confirm without opening any window.
/// </summary>
public sealed class ShellHost : IDisposable, IConfirmationDialog, ISaveLocationPicker
{
    /// <summary>
    /// Passed to LocalAiChatService as its reply when no model is available. The chat test compares
    /// against this same constant.
    /// </summary>
    public const string ChatUnavailable = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";

    /// <summary>
    /// Holds every singleton. Dispose releases it before the temp folder is removed.
    /// </summary>
    private readonly ServiceProvider _provider;

    public ShellHost()
    {
        // A GUID-named folder per host, so tests running side by side never share a database or
        // JSON file.
        Folder = Path.Combine(Path.GetTempPath(), "ziwei-shell-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // The picker answers the host folder until a test changes PickedFolder. Exported PDFs
        // therefore land in the folder that Dispose deletes.
        PickedFolder = Folder;
        // ServiceTypes is read from this collection, so AppServicesTests compares App.cs against
        // exactly these registrations.
        var services = new ServiceCollection();
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("ZiweiPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        // ILicenseService is resolved from the provider, so the manager works with the same
        // singleton as the rest of the graph. The last argument is passed as null.
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseService>(), PublicKeyPem, At("license.token"), null));
        // The catalog is built from this same store singleton. A rule set saved through the shell
        // is therefore what GetRequired returns afterwards, which
        // SaveUserRuleSet_TheActiveChartFollowsIt depends on.
        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore(At("user-ruleset.json")));
        services.AddSingleton<IRuleSetCatalog>(sp => new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<IZiweiCalculationEngine, ZiweiCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, ProfessionalReadingTextGenerator>();
        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(At("report-layout.json")));
        services.AddSingleton<IReadingReportExporter, ZiweiPdfReportExporter>();
        // The previewer is the exporter instance cast to the interface, not a second object. If
        // ZiweiPdfReportExporter did not implement IReadingReportPreviewer, resolving it would
        // throw InvalidCastException.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(At("cockpit-notes.json")));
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
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(At("mail-templates.json")));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        services.AddSingleton<ILifeMapPdfExporter, LifeMapPdfExporter>();
        services.AddSingleton<IThemeDetailPdfExporter, ThemeDetailPdfExporter>();
        // A pre-built instance is not disposed by the ServiceProvider, so disposing _provider does
        // not call back into this host's Dispose.
        services.AddSingleton<IConfirmationDialog>(this);
        services.AddTransient<DeleteCustomerUseCase>();
        // Env vars nobody sets: no model is found, so every AI path takes its offline answer.
        services.AddSingleton(_ => new LlamaServerHost(new LocalAiOptions(
            "ZiweiProShellTests", "ZIWEI_SHELL_TEST_NO_LLM", "ZIWEI_SHELL_TEST_MODEL", "none.gguf", "", "", 0)));
        // The polisher wraps an offline fallback. Its closing sentence is what the polish test
        // expects at the end of the editor text, since no model is ever found.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(
            sp.GetRequiredService<LlamaServerHost>(), "鑑定文を整えてください。", new OfflineTextPolisher("本鑑定は紫微斗数上の傾向整理としてお読みください。")));
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(sp.GetRequiredService<LlamaServerHost>(), ChatUnavailable));
        services.AddTransient<AskAiAssistantUseCase>();
        // Registered by its concrete type so the generator below can take it as the offline
        // composer.
        services.AddSingleton<OfflineSocialPostComposer>();
        // The social-post generator shares the one LlamaServerHost with the polisher and the chat,
        // so all three see the same unavailable model.
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(
            sp.GetRequiredService<LlamaServerHost>(), sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(At("profile.json"), ZiweiBranding.DefaultProfile));
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(At("app-state.json")));
        // The same host instance again, this time answering folder picks.
        services.AddSingleton<ISaveLocationPicker>(this);
        // One options object holds the database path. The backup service reads DatabasePath from
        // it, so backups and the repositories point at the same file.
        services.AddSingleton(new SqliteDataOptions(At("ziwei-pro.db"), "test-key"));
        services.AddSingleton<IApplicationBackupService>(sp => new EncryptedBackupService(
            sp.GetRequiredService<SqliteDataOptions>().DatabasePath, new BackupFormatOptions("ZIWEI_BACKUP_V1", "ZiweiProBackup", "ziwei-pro"), null));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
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
        // ShellViewModel is a singleton. Every read of Shell returns the same view model, so
        // WithSample changes what host.Shell shows afterwards.
        services.AddSingleton<ShellViewModel>();
        // Captured before the provider is built. It includes the two registrations that are this
        // host itself.
        ServiceTypes = services.Select(d => d.ServiceType).ToList();
        _provider = services.BuildServiceProvider();
    }

    public string Folder { get; }

    public ShellViewModel Shell => _provider.GetRequiredService<ShellViewModel>();

    /// <summary>Every service registered above, in App's order.</summary>
    public IReadOnlyList<Type> ServiceTypes { get; }

    /// <summary>
    /// GetRequiredService throws when a constructor parameter has no registration, which is what
    /// AppServicesTests relies on.
    /// </summary>
    public object Resolve(Type serviceType) => _provider.GetRequiredService(serviceType);

    public string At(string name) => Path.Combine(Folder, name);

    /// <summary>Sets the intake the way App's routines do and recomputes the chart.</summary>
    public ShellViewModel WithSample(bool activated = true, string date = "1985/06/15")
    {
        var shell = Shell;
        // The licence flag is set first. While IsActivated is false, date edits are checked
        // against the trial window, as the self-test test shows.
        shell.IsActivated = activated;
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.IntakeBirthDateText = date;
        shell.IntakeBirthTimeText = "10:30";
        shell.IntakeGenderText = "男";
        // One recompute after all four fields are set, so the chart reflects the name, time and
        // gender as well, not only the date edit.
        shell.RecomputeChart();
        return shell;
    }

    /// <summary>
    /// Every confirmation answers yes, so delete commands go ahead without prompting.
    /// </summary>
    public bool Confirm(string title, string message) => true;

    /// <summary>What the folder picker answers; null is a cancel.</summary>
    public string? PickedFolder { get; set; }

    /// <summary>
    /// Title and initial folder are ignored. A null PickedFolder makes the command take its cancel
    /// path.
    /// </summary>
    public string? PickFolder(string title, string initialFolder) => PickedFolder;

    public void Dispose()
    {
        // Disposing the provider first lets the repositories release their connections before the
        // pools are cleared.
        _provider.Dispose();
        // Pooled SQLite connections keep the database file open. Clearing them lets the folder be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException from a lingering file lock is swallowed, so clean-up never fails a test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    // The product's public key (ZiweiAppPlatform.LicensePublicKeyPem): no token here is signed for it.
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVwkY+nPuWEMRPsOqepMQbI0+0GAH\n" +
        "TeZDw8ysDB1kdyKyER5gz16wk0+kgFmvfQLdqGP+tyO9Z5uzv+zkB0EsMQ==\n" +
        "-----END PUBLIC KEY-----\n";
}
