/*
 * Routes the desktop app between screens and keeps the inputs and computed results that those
 * screens share, building on FortuneShellViewModelBase for activation and diagnostics. Each
 * activation state change runs ApplyTrialRestrictions, which rebuilds the navigation and ruleset
 * lists, may change the selected ruleset, and may reset the intake birth date. Assigning LastChart
 * pushes the chart into the presenter, the library viewer and every theme view model. Assigning
 * LastCompatibility forwards the result to the life map together with the two compatibility charts
 * held in private fields. Product names and screen titles are computed on each read from the
 * edition, the trial flag and the selected screen.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Text;
using FortuneKit.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Application.RuleSets;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Presentation.Navigation;
using ZiweiPro.Rulesets;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>
/// 画面ルーター（ShellViewModel）。メニューを選ぶと各画面の ViewModel に切り替わります。
///
/// 構成
/// - 認証は <see cref="FortuneKit.Presentation.ViewModels.FortuneShellViewModelBase"/>(FortuneKit共通) に委ね、
///   起動時診断・手入力認証の流れを共有します。
/// - 本クラスは「選択中の画面」と、画面間で共有する入力値・計算結果を保持します。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>体験版の顧客数の上限。</summary>
    public const int TrialCustomerLimit = 5;

    /// <summary>
    /// The injected services are readonly, so each instance keeps the same ones for its whole
    /// lifetime.
    /// </summary>
    private readonly ExecuteReadingUseCase _executeReading;
    private readonly GetRuleSetsUseCase _getRuleSets;
    private readonly IZiweiCalculationEngine _engine;
    private readonly IRuleSetCatalog _ruleSetCatalog;
    private readonly IUserRuleSetStore _userRuleSetStore;
    private readonly FortuneKit.Application.Operations.ExportPdfReportUseCase _exportPdf;
    private readonly FortuneKit.Application.Operations.IReadingReportPreviewer _previewer;
    private readonly FortuneKit.Application.Customers.DeleteCustomerUseCase _deleteCustomer;
    private readonly FortuneKit.Presentation.Services.IConfirmationDialog _confirmationDialog;
    private readonly PolishReadingTextUseCase _polishText;
    private readonly InitializeCustomerStoreUseCase _initializeCustomerStore;
    private readonly SearchCustomersUseCase _searchCustomers;
    private readonly CreateCustomerUseCase _createCustomer;
    private readonly CreateReadingSessionUseCase _createReadingSession;
    private readonly ListReadingSessionsUseCase _listReadingSessions;
    private readonly FortuneKit.Application.Practice.InitializePracticeStoreUseCase _initializePractice;
    private readonly FortuneKit.Application.Practice.CreateAppointmentUseCase _createAppointment;
    private readonly FortuneKit.Application.Practice.ListAppointmentsUseCase _listAppointments;
    private readonly FortuneKit.Application.Practice.GetRevenueSummaryUseCase _getRevenue;
    private readonly FortuneKit.Application.Practice.GetMonthlyRevenueUseCase _getMonthlyRevenue;

    // 計算結果を保持し、画面間で共有します
    private ZiweiChart? _lastChart;
    /// <summary>
    /// Backing field for LastCompatibility; only that property's setter forwards changes to the
    /// life map.
    /// </summary>
    private ZiweiCompatibilityResult? _lastCompatibility;
    /// <summary>
    /// Charts A and B must be assigned before LastCompatibility is set, because its setter reads
    /// both fields at that moment; setting them afterwards leaves the life map holding the previous
    /// pair's charts.
    /// </summary>
    private ZiweiChart? _lastCompatibilityChartA;
    private ZiweiChart? _lastCompatibilityChartB;

    /// <summary>
    /// Every parameter is a service App registers. The body runs in dependency order: services,
    /// lists, child view models and the edition menu first, then the stored data, and the licence
    /// last, because applying it rebuilds the menu and may compute the trial's start-up chart.
    /// </summary>
    public ShellViewModel(
        ExecuteReadingUseCase executeReading,
        GetRuleSetsUseCase getRuleSets,
        IZiweiCalculationEngine engine,
        IRuleSetCatalog ruleSetCatalog,
        IUserRuleSetStore userRuleSetStore,
        FortuneKit.Application.Operations.ExportPdfReportUseCase exportPdf,
        FortuneKit.Application.Operations.IReadingReportPreviewer previewer,
        FortuneKit.Application.Customers.DeleteCustomerUseCase deleteCustomer,
        FortuneKit.Presentation.Services.IConfirmationDialog confirmationDialog,
        PolishReadingTextUseCase polishText,
        InitializeCustomerStoreUseCase initializeCustomerStore,
        SearchCustomersUseCase searchCustomers,
        CreateCustomerUseCase createCustomer,
        CreateReadingSessionUseCase createReadingSession,
        ListReadingSessionsUseCase listReadingSessions,
        InitializePracticeStoreUseCase initializePractice,
        CreateAppointmentUseCase createAppointment,
        ListAppointmentsUseCase listAppointments,
        GetRevenueSummaryUseCase getRevenue,
        GetMonthlyRevenueUseCase getMonthlyRevenue,
        ICockpitNoteStore cockpitNoteStore,
        IReportLayoutStore reportLayoutStore,
        IMailTemplateStore mailTemplateStore,
        IMailReadingPdfExporter mailReadingPdfExporter,
        ILifeMapPdfExporter lifeMapPdfExporter,
        IThemeDetailPdfExporter themeDetailPdfExporter,
        FortuneKit.Diagnostics.RunFirstDiagnosticsUseCase runDiagnostics,
        FortuneKit.Application.Startup.GetLicenseStatusUseCase getLicenseStatus,
        FortuneKit.Diagnostics.GetStartupRouteUseCase getStartupRoute,
        FortuneKit.Application.Startup.CreateManualActivationRequestUseCase createActivationRequest,
        FortuneKit.Application.Startup.ActivateLicenseUseCase activateLicense,
        IPractitionerProfileStore profileStore,
        IAppStateStore appState,
        FortuneKit.Presentation.Services.ISaveLocationPicker saveLocationPicker,
        FortuneKit.Security.CreateBackupUseCase createBackup,
        FortuneKit.Security.RestoreBackupUseCase restoreBackup,
        FortuneKit.LocalAi.AskAiAssistantUseCase askAssistant,
        FortuneKit.LocalAi.GenerateSocialPostUseCase generateSocialPost)
        : base(runDiagnostics, getLicenseStatus, getStartupRoute, createActivationRequest, activateLicense,
            profileStore, appState, saveLocationPicker, createBackup, restoreBackup, askAssistant, generateSocialPost)
    {
        _executeReading = executeReading;
        _getRuleSets = getRuleSets;
        _engine = engine;
        _ruleSetCatalog = ruleSetCatalog;
        _userRuleSetStore = userRuleSetStore;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _deleteCustomer = deleteCustomer;
        _confirmationDialog = confirmationDialog;
        _polishText = polishText;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;

        NavItems = new();
        Customers = new();
        RuleSets = new();
        RuleSetComparisonRows = new();
        Appointments = new();
        GroupMembers = new();
        GroupPairs = new();
        MonthlyRevenue = new();
        BirthdayAlerts = new();
        ReadingHistory = new();
        BatchResults = new();
        AuspiciousDays = new();

        GenderOptions = ["男", "女", "不明"];
        ReadingThemeOptions = ["総合鑑定", "結婚鑑定", "仕事鑑定", "年運鑑定", "家族鑑定"];
        MasterRows = MasterCatalog.BuildMasterRows();
        GlossaryRows = MasterCatalog.Glossary;
        UserYearBoundaryOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.YearBoundary);
        UserGengSihuaOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.GengSihua);
        UserFuBiSihuaOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.FuBiSihua);
        UserNightZiOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.NightZi);
        UserLeapMonthOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.LeapMonth);
        UserTrueSolarTimeOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.TrueSolarTime);
        UserFireBellOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.FireBellDirection);
        UserBrightnessOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.BrightnessTable);
        UserPalaceNamingOptions = RuleSetAxisLabels.Labels(RuleSetAxisLabels.PalaceNaming);
        SocialPostHashtagSeeds = ["紫微斗数", "占い", "命盤", "鑑定"];

        Library = new LibraryViewerViewModel();
        Presentation = new PresentationModeViewModel();
        Cockpit = new LiveCockpitViewModel(engine, cockpitNoteStore, confirmationDialog);
        ReportStudio = new ReportStudioViewModel(reportLayoutStore);
        MailReadingPack = new MailReadingPackViewModel(executeReading, mailTemplateStore, mailReadingPdfExporter);
        ThemeLifeMap = new ThemeLifeMapViewModel(engine, lifeMapPdfExporter, SelectThemeYear);
        ThemeWealth = new ThemeDetailViewModel(ThemeKind.Wealth, engine, themeDetailPdfExporter);
        ThemeHealth = new ThemeDetailViewModel(ThemeKind.Health, engine, themeDetailPdfExporter);
        ThemeRelationship = new ThemeDetailViewModel(ThemeKind.Relationship, engine, themeDetailPdfExporter);
        ThemeCareer = new ThemeDetailViewModel(ThemeKind.Career, engine, themeDetailPdfExporter);
        ThemeMoving = new ThemeDetailViewModel(ThemeKind.Moving, engine, themeDetailPdfExporter);

        // The edition's full menu. Detail screens reached from a parent entry (ChartDetails,
        // MasterDataManagement) and the start-up screens have no entry of their own.
        EditionNavItems = new NavItem[]
        {
            new(AppScreen.Dashboard, "ダッシュボード", ""),
            new(AppScreen.CustomerManagement, "顧客管理", ""),
            new(AppScreen.IntakeExecution, "鑑定実行", ""),
            new(AppScreen.ChartWorkbench, "命盤（十二宮）", ""),
            new(AppScreen.FortuneCycles, "大限・流年", ""),
            new(AppScreen.RuleSetComparison, "流派比較鑑定", ""),
            new(AppScreen.Compatibility, "相性鑑定", ""),
            new(AppScreen.ReadingTextEditor, "鑑定文", ""),
            new(AppScreen.PdfReport, "PDF鑑定書", ""),
            new(AppScreen.ReportStudio, "鑑定書スタジオ", ""),
            new(AppScreen.LibraryViewer, "解説文庫", ""),
            new(AppScreen.LiveCockpit, "ライブ鑑定", ""),
            new(AppScreen.MailReadingPack, "メール鑑定パック", ""),
            new(AppScreen.PresentationMode, "プレゼンモード", ""),
            new(AppScreen.ThemeLifeMap, "テーマ別ライフマップ", ""),
            new(AppScreen.ThemeWealth, "金運", ""),
            new(AppScreen.ThemeHealth, "健康・体調", ""),
            new(AppScreen.ThemeRelationship, "恋愛・結婚", ""),
            new(AppScreen.ThemeCareer, "仕事・転職", ""),
            new(AppScreen.ThemeMoving, "住まい・移動", ""),
            new(AppScreen.RuleSetSettings, "流派ルール設定", ""),
            new(AppScreen.Practice, "予約・売上・択日", ""),
            new(AppScreen.AiAssistant, "AIアシスタント", ""),
            new(AppScreen.SocialPost, "SNS投稿下書き", ""),
            new(AppScreen.Settings, "設定", ""),
        }.Where(n => AppScreenPolicy.IsAllowed(n.Screen)).ToList();

        FortuneYear = DateTime.Now.Year;
        FortuneMonth = DateTime.Now.Month;

        LoadUserRuleSet();
        LoadCustomers();
        LoadPractice();
        RefreshCustomerAlerts();

        InitializeShell();
        SyncNavSelection();
    }

    /// <summary>
    /// The app starts on the diagnostics screen, which is the same screen that
    /// NavigateToDiagnostics selects.
    /// </summary>
    [ObservableProperty] private AppScreen _selectedScreen = AppScreen.FirstRunDiagnostics;
    [ObservableProperty] private CustomerListItem? _selectedCustomer;
    [ObservableProperty] private CustomerListItem? _selectedCompatibilityCustomerB;
    /// <summary>
    /// This default is the only id the trial filter keeps; ApplyTrialRestrictions replaces it with
    /// the first listed ruleset when it is not among RuleSets.
    /// </summary>
    [ObservableProperty] private string _selectedRuleSetId = "ZIWEI_STANDARD";

    // 鑑定実行（入力フォーム）
    [ObservableProperty] private string _intakeDisplayName = "";
    /// <summary>
    /// ParseIntakeDateOrDefault reads this text through TryParseDate; in trial mode it can be
    /// overwritten with TrialInputPolicy.DefaultDate formatted as yyyy/MM/dd.
    /// </summary>
    [ObservableProperty] private string _intakeBirthDateText = "";
    [ObservableProperty] private string _intakeBirthTimeText = "";
    [ObservableProperty] private string _intakeGenderText = "";
    [ObservableProperty] private string _intakeThemeText = "";
    [ObservableProperty] private string _birthLongitudeText = "";

    // 画面ごとの結果表示用テキスト
    [ObservableProperty] private ZiweiPro.Presentation.Navigation.NavItem? _selectedNavItem;

    // 予約・売上
    [ObservableProperty] private string _newAppointmentName = "";
    [ObservableProperty] private string _newAppointmentDate = "";
    [ObservableProperty] private string _newAppointmentFee = "";
    [ObservableProperty] private string _newAppointmentTheme = "";
    [ObservableProperty] private string _revenueSummaryText = "";

    // グループ相性・鑑定履歴
    [ObservableProperty] private string _groupSummary = "";
    [ObservableProperty] private string _readingHistoryStatus = "";

    // 一括鑑定・誕生日通知・メール下書き・JSON出力・択日
    [ObservableProperty] private string _batchCsvPath = "";
    [ObservableProperty] private string _batchStatus = "";
    [ObservableProperty] private string _alertSummary = "";
    [ObservableProperty] private string _auspiciousMonthText = "";
    [ObservableProperty] private string _auspiciousStatus = "";

    // 流派ユーザー編集
    [ObservableProperty] private string _userYearBoundary = "";
    [ObservableProperty] private string _userGengSihua = "";
    [ObservableProperty] private string _userFuBiSihua = "";
    [ObservableProperty] private string _userNightZi = "";
    [ObservableProperty] private string _userLeapMonth = "";
    [ObservableProperty] private string _userTrueSolarTime = "";
    [ObservableProperty] private string _userFireBell = "";
    [ObservableProperty] private string _userBrightness = "";
    [ObservableProperty] private string _userPalaceNaming = "";
    [ObservableProperty] private string _userRuleSetStatus = "";

    private bool _isSyncingNav;

    /// <summary>
    /// Changing the year also raises FortuneFlowTitle, so any title built from the year refreshes
    /// with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FortuneFlowTitle))]
    private int _fortuneYear;

    [ObservableProperty] private int _fortuneMonth;

    private string? _readingSubjectKey;

    /// <summary>
    /// The text begins with two line breaks and a rule line, so appending it to existing text sets
    /// it apart as a separate footer.
    /// </summary>
    private const string TrialTextFooterNotice = "\n\n────────\n※体験版では、命盤と鑑定文の閲覧までをお試しいただけます。PDF鑑定書・大限/流年・相性鑑定・顧客管理は製品版の機能です。";

    // プレビュー表示
    [ObservableProperty] private bool _isPreviewBusy;
    private string? _previewKind;

    // 各タブの ViewModel（鑑定書スタジオ・ライブ鑑定・メール鑑定・プレゼン・テーマ別）
    public ReportStudioViewModel ReportStudio { get; }
    public LiveCockpitViewModel Cockpit { get; }
    public MailReadingPackViewModel MailReadingPack { get; }
    public PresentationModeViewModel Presentation { get; }
    public ThemeLifeMapViewModel ThemeLifeMap { get; }
    public ThemeDetailViewModel ThemeWealth { get; }
    public ThemeDetailViewModel ThemeHealth { get; }
    public ThemeDetailViewModel ThemeRelationship { get; }
    public ThemeDetailViewModel ThemeCareer { get; }
    public ThemeDetailViewModel ThemeMoving { get; }

    // ---------- 初期化状態（認証は FortuneShellViewModelBase 共通実装に委ねる） ----------
    public override string ProductName => AppEdition.Kind == FortuneEditionKind.Premium
        ? (IsTrial ? "紫微斗数プロプレミアム鑑定ソフト 体験版" : "紫微斗数プロプレミアム鑑定ソフト")
        : (IsTrial ? "紫微斗数鑑定ソフト 体験版" : "紫微斗数プロ鑑定ソフト");

    /// <summary>プレミアム版か（PDFテーマ選択などの表示切替に使う）。</summary>
    public bool IsPremiumEdition => AppEdition.IsPremium;

    /// <summary>PDFテーマ一覧（通常版は共通テーマ。プレミアムは限定テーマを追加）。</summary>
    public new System.Collections.Generic.IReadOnlyList<FortuneKit.Application.Operations.ReportDesignThemeInfo> PdfDesignThemeOptions =>
        AppEdition.IsPremium
            ? [.. DesignThemeOptions, new FortuneKit.Application.Operations.ReportDesignThemeInfo("shibou-murasaki", "紫紺（紫微斗数アクセント・プレミアム限定）"), new FortuneKit.Application.Operations.ReportDesignThemeInfo("kinari-sumi", "生成り墨（クリーム×墨・プレミアム限定）")]
            : base.DesignThemeOptions;

    /// <summary>
    /// The base class reads this override as its documents folder name.
    /// </summary>
    protected override string DocumentsFolderName => "ZiweiPro";

    protected override PractitionerProfile DefaultProfile => ZiweiBranding.DefaultProfile;

    public override string AssistantIntroText =>
        "アプリの使い方や、紫微斗数の用語、表示中の命盤についてお答えします。回答はこのPC内のAIが生成し、" +
        "外部送信はありません。占いの最終的な判断は鑑定結果（計算）が正です。";

    public override string AssistantInputPlaceholder =>
        "質問を入力（例：四化って何？／PDFの保存先を変えたい）";

    protected override bool AllowTrialUsage => true;

    /// <summary>
    /// AI availability is tied to IsActivated rather than to the edition kind.
    /// </summary>
    protected override bool IsAiEnabledForUser => IsActivated;

    // ---------- 体験版（TRIAL）の表示・制限 ----------
    public bool IsTrialEdition => IsTrial;

    /// <summary>
    /// Computed on every read with no backing field, so ApplyTrialRestrictions must raise a change
    /// notification for it explicitly.
    /// </summary>
    public string TrialNotice =>
        "体験版：命式と鑑定文の閲覧のみご利用いただけます。PDF出力・相性鑑定・顧客管理・保存・AIアシスタントは製品版の機能です。" + TrialInputPolicy.RangeNotice;

    protected override void NavigateToActivation() => SelectedScreen = AppScreen.ManualActivation;

    /// <summary>
    /// Trial users go to the intake screen, because the dashboard is not in TrialNavItems.
    /// </summary>
    protected override void NavigateToDashboard() => SelectedScreen = IsTrial ? AppScreen.IntakeExecution : AppScreen.Dashboard;

    protected override void NavigateToDiagnostics() => SelectedScreen = AppScreen.FirstRunDiagnostics;

    public ObservableCollection<NavItem> NavItems { get; }
    public ObservableCollection<CustomerListItem> Customers { get; }
    public ObservableCollection<RuleSetViewItem> RuleSets { get; }
    /// <summary>
    /// This list starts empty; if ApplyTrialRestrictions runs in non-trial mode before it is
    /// assigned, NavItems is left with no entries.
    /// </summary>
    private IReadOnlyList<NavItem> EditionNavItems { get; set; } = Array.Empty<NavItem>();

    /// <summary>体験版で表示する4画面。</summary>
    private static IReadOnlyList<NavItem> TrialNavItems =>
    [
        new(AppScreen.IntakeExecution, "鑑定実行", ""),
        new(AppScreen.ChartWorkbench, "命盤（十二宮）", ""),
        new(AppScreen.ReadingTextEditor, "鑑定文", ""),
        new(AppScreen.Settings, "設定", ""),
    ];

    /// <summary>体験版かどうかでナビ・流派を切り替える</summary>
    private void ApplyTrialRestrictions()
    {
        // IsTrial is read once, so the navigation, the ruleset filter and the date reset all act
        // on the same value.
        var trial = IsTrial;

        // The list is cleared before it is refilled, so repeated activation changes replace the
        // entries instead of appending duplicates.
        NavItems.Clear();
        var items = trial ? TrialNavItems : EditionNavItems;
        foreach (var item in items) { NavItems.Add(item); }

        // Null means no filter: a full edition shows every ruleset that _getRuleSets returns.
        IReadOnlyCollection<string>? allowedRuleSetIds = trial ? new[] { "ZIWEI_STANDARD" } : null;

        var list = _getRuleSets.Execute();
        // ToArray builds the filtered list once, so the Contains check does not run again when
        // RuleSets is filled.
        if (allowedRuleSetIds is not null) { list = list.Where(x => allowedRuleSetIds.Contains(x.RuleSetId)).ToArray(); }
        RuleSets.Clear();
        foreach (var ruleSet in list) { RuleSets.Add(new RuleSetViewItem(ruleSet.RuleSetId, ruleSet.DisplayName, ruleSet.Description, ruleSet.Editable)); }
        // For example, if the user had chosen an editable custom ruleset and the app then runs as
        // a trial, only ZIWEI_STANDARD remains, so the selection moves to it. If the list is
        // empty, the selection is left unchanged.
        if (RuleSets.Count > 0 && !RuleSets.Any(r => r.RuleSetId == SelectedRuleSetId)) { SelectedRuleSetId = RuleSets[0].RuleSetId; }

        // 体験版で許可範囲外の生年月日は、お試し用の既定値に戻す
        if (trial && !TrialInputPolicy.IsAllowed(ParseIntakeDateOrDefault()))
        {
            // An empty or unparsable date is checked as default(DateOnly), so whether it is
            // replaced depends on TrialInputPolicy.IsAllowed for that value.
            IntakeBirthDateText = TrialInputPolicy.DefaultDate.ToString("yyyy/MM/dd");
        }

        // Both properties are computed from IsTrial without backing fields, so bindings only
        // update when they are raised here.
        OnPropertyChanged(nameof(IsTrialEdition));
        OnPropertyChanged(nameof(TrialNotice));
    }

    /// <summary>
    /// When parsing fails, the result is default(DateOnly), which is January 1 of year 1, not
    /// today.
    /// </summary>
    private DateOnly ParseIntakeDateOrDefault() => TryParseDate(IntakeBirthDateText, out var date) ? date : default;

    /// <summary>認証状態が変わった時（アクティベーション直後など）に体験版制限を適用する。</summary>
    protected override void OnActivationStateChanged() => ApplyTrialRestrictions();

    public ObservableCollection<RuleSetComparisonRow> RuleSetComparisonRows { get; }
    public ObservableCollection<AppointmentDto> Appointments { get; }

    // グループ相性（メンバー／ペア）
    public ObservableCollection<SelectableMember> GroupMembers { get; }
    public ObservableCollection<GroupPairRow> GroupPairs { get; }

    public ObservableCollection<MonthlyRevenueDto> MonthlyRevenue { get; }
    public ObservableCollection<CustomerAlert> BirthdayAlerts { get; }
    public ObservableCollection<ReadingHistoryRow> ReadingHistory { get; }
    public ObservableCollection<BatchReadingRow> BatchResults { get; }
    public ObservableCollection<AuspiciousDayRow> AuspiciousDays { get; }

    /// <summary>
    /// These option lists have getters only and are never reassigned within this class.
    /// </summary>
    public IReadOnlyList<string> GenderOptions { get; }
    public IReadOnlyList<string> ReadingThemeOptions { get; }
    public IReadOnlyList<MasterRow> MasterRows { get; }
    public IReadOnlyList<GlossaryEntry> GlossaryRows { get; }
    public IReadOnlyList<string> UserYearBoundaryOptions { get; }
    public IReadOnlyList<string> UserGengSihuaOptions { get; }
    public IReadOnlyList<string> UserFuBiSihuaOptions { get; }
    public IReadOnlyList<string> UserNightZiOptions { get; }
    public IReadOnlyList<string> UserLeapMonthOptions { get; }
    public IReadOnlyList<string> UserTrueSolarTimeOptions { get; }
    public IReadOnlyList<string> UserFireBellOptions { get; }
    public IReadOnlyList<string> UserBrightnessOptions { get; }
    public IReadOnlyList<string> UserPalaceNamingOptions { get; }

    /// <summary>最後に鑑定した命盤（画面間の受け渡し）。セットしたら命盤表示を再描画する。</summary>
    public ZiweiChart? LastChart
    {
        get => _lastChart;
        private set
        {
            // SetProperty compares with the default equality comparer and returns false on an
            // equal value, so assigning the same chart again skips the redraw and all SetChart
            // calls.
            if (!SetProperty(ref _lastChart, value)) { return; }
            // The presenter is refreshed first; the library and the six theme view models then
            // receive the same value, including null, so all of them follow one chart.
            RefreshPresenter();
            Library.SetChart(value);
            ThemeLifeMap.SetChart(value);
            ThemeWealth.SetChart(value);
            ThemeHealth.SetChart(value);
            ThemeRelationship.SetChart(value);
            ThemeCareer.SetChart(value);
            ThemeMoving.SetChart(value);
        }
    }

    /// <summary>解説文庫。</summary>
    public LibraryViewerViewModel Library { get; }

    /// <summary>最後に計算した相性鑑定結果（テーマ別ライフマップに渡すため）。セットしたらライフマップに反映する。</summary>
    public ZiweiCompatibilityResult? LastCompatibility
    {
        get => _lastCompatibility;
        private set
        {
            // An equal value returns early, so the life map is updated only when the result
            // actually changes.
            if (!SetProperty(ref _lastCompatibility, value)) { return; }
            // The two charts are read from their fields at this moment; they are not passed in
            // through the property.
            ThemeLifeMap.SetCompatibility(value, _lastCompatibilityChartA, _lastCompatibilityChartB);
        }
    }

    /// <summary>
    /// Falls back to the fixed label when no ruleset id matches, for example while RuleSets is
    /// still empty.
    /// </summary>
    public string SelectedRuleSetName => RuleSets.FirstOrDefault(r => r.RuleSetId == SelectedRuleSetId)?.DisplayName ?? "標準";
    /// <summary>
    /// Computed from SelectedScreen on each read; any screen value not listed falls back to
    /// ProductName, which itself changes with the edition and the trial flag.
    /// </summary>
    public string CurrentScreenTitle => SelectedScreen switch
    {
        AppScreen.FirstRunDiagnostics => "初回起動・自動診断",
        AppScreen.ManualActivation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.CustomerManagement => "顧客管理",
        AppScreen.IntakeExecution => "鑑定入力・鑑定実行",
        AppScreen.ChartWorkbench => "命盤ワークベンチ（十二宮）",
        AppScreen.ChartDetails => "宮別詳細",
        AppScreen.FortuneCycles => "大限・流年",
        AppScreen.RuleSetComparison => "流派比較鑑定",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.ReadingTextEditor => "鑑定文エディタ",
        AppScreen.PdfReport => "PDF鑑定書作成",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.LibraryViewer => "解説文庫",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.PresentationMode => "プレゼンモード",
        AppScreen.ThemeLifeMap => "テーマ別ライフマップ",
        AppScreen.ThemeWealth => "金運（テーマ別ライフマップ）",
        AppScreen.ThemeHealth => "健康・体調（テーマ別ライフマップ）",
        AppScreen.ThemeRelationship => "恋愛・結婚（テーマ別ライフマップ）",
        AppScreen.ThemeCareer => "仕事・転職（テーマ別ライフマップ）",
        AppScreen.ThemeMoving => "住まい・移動（テーマ別ライフマップ）",
        AppScreen.RuleSetSettings => "流派ルール設定",
        AppScreen.MasterDataManagement => "マスタ管理",
        AppScreen.Practice => "予約・売上・択日",
        AppScreen.AiAssistant => "AIアシスタント（使い方・用語の案内）",
        AppScreen.SocialPost => "SNS投稿下書き",
        AppScreen.Settings => "設定・バックアップ・ライセンス",
        _ => ProductName,
    };
}
