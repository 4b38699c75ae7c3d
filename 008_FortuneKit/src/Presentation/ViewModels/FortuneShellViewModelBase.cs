/*
 * The shared shell of the fortune products: licence state (activated, trial or locked) from the
 * licensing use cases with the manual activation flow, the first-run diagnostics and the start of
 * work, the status bar, the practitioner profile printed on reports, the PDF folder and report
 * design settings kept in the app state, backup and restore, the assistant chat and the SNS post
 * draft. A product derives from it, names itself and its screens, and calls InitializeShell last
 * in its constructor: the licence is read and OnActivationStateChanged runs only then, because the
 * derived overrides use the derived fields. Every later change of IsActivated, by activation or by
 * the public setter, raises the derived states and runs OnActivationStateChanged again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Models;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;

namespace FortuneKit.Presentation.ViewModels;

public abstract partial class FortuneShellViewModelBase : ObservableObject
{
    /// <summary>The product id the manual activation request carries (as the --license-request job).</summary>
    private const string ActivationProductId = "PRO-LICENSE";

    /// <summary>
    /// The use cases and the profile store are set once in the constructor and never replaced; each
    /// command below calls exactly one of them.
    /// </summary>
    private readonly RunFirstDiagnosticsUseCase _runDiagnostics;
    private readonly GetLicenseStatusUseCase _getLicenseStatus;
    private readonly GetStartupRouteUseCase _getStartupRoute;
    private readonly CreateManualActivationRequestUseCase _createActivationRequest;
    private readonly ActivateLicenseUseCase _activateLicense;
    private readonly IPractitionerProfileStore _profileStore;
    private readonly CreateBackupUseCase _createBackup;
    private readonly RestoreBackupUseCase _restoreBackup;
    private readonly AskAiAssistantUseCase _askAssistant;
    private readonly GenerateSocialPostUseCase _generateSocialPost;

    /// <summary>
    /// Read once in the constructor and never refreshed. CurrentProfile copies it with `with`, so
    /// any profile fields other than Brand, PractitionerName and Contact keep their loaded values,
    /// even after SaveProfile.
    /// </summary>
    private readonly PractitionerProfile _savedProfile;
    /// <summary>
    /// Null until InitializeShell runs the diagnostics. StartWork fills it with ??= only if it is
    /// still null, so the diagnostics are not run a second time.
    /// </summary>
    private FirstDiagnosticsResult? _diagnostics;
    /// <summary>
    /// Backs IsActivated. InitializeShell writes it directly because the setter returns early on an
    /// equal value: a licence that reads false while the field is already false would otherwise
    /// raise nothing, and OnActivationStateChanged would never run.
    /// </summary>
    private bool _isActivated;
    /// <summary>
    /// Set to true only by StartWork (on any route but Diagnostics) or by a successful activation.
    /// Until then IsNavigationEnabled is false, whatever the licence state.
    /// </summary>
    private bool _workStarted;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property (StatusMessage,
    /// LicenseState, …) that raises PropertyChanged and its On…Changed hook. Code after
    /// construction goes through those properties.
    /// </summary>
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _licenseState = "";
    [ObservableProperty] private LocalAiMode _recommendedAiMode;
    [ObservableProperty] private string _manualActivationRequestCode = "";
    [ObservableProperty] private string _activationKeyInput = "";

    /// <summary>
    /// These start from the saved profile. A field left blank later falls back to DefaultProfile in
    /// CurrentProfile, not to the saved value.
    /// </summary>
    [ObservableProperty] private string? _brandName;
    [ObservableProperty] private string? _practitionerName;
    [ObservableProperty] private string? _practitionerContact;

    /// <summary>
    /// Changing PdfSaveFolder also notifies PdfSaveFolderDisplay, because the display falls back to
    /// the Documents folder while this field is blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PdfSaveFolderDisplay))]
    private string _pdfSaveFolder;
    /// <summary>
    /// Its generated change hook writes each new value straight into the app state.
    /// </summary>
    [ObservableProperty] private bool _askPdfLocationEachTime;
    [ObservableProperty] private string? _pdfStatusMessage;
    /// <summary>
    /// Setting the property saves the id and calls OnDesignThemeChanged. The id is stored as given;
    /// nothing here checks it against the theme options.
    /// </summary>
    [ObservableProperty] private string? _selectedDesignThemeId;

    /// <summary>
    /// Shared by both backup and restore; each command refuses a blank password.
    /// </summary>
    [ObservableProperty] private string _backupPassword = "";
    /// <summary>
    /// Filled with the full path after a successful backup, so a restore can use that file without
    /// typing it in.
    /// </summary>
    [ObservableProperty] private string _backupFilePath = "";
    [ObservableProperty] private string? _backupStatus;

    [ObservableProperty] private string _chatInput = "";
    [ObservableProperty] private string? _socialPostDraftText;
    [ObservableProperty] private string? _socialPostStatus;

    protected FortuneShellViewModelBase(
        RunFirstDiagnosticsUseCase runDiagnostics,
        GetLicenseStatusUseCase getLicenseStatus,
        GetStartupRouteUseCase getStartupRoute,
        CreateManualActivationRequestUseCase createActivationRequest,
        ActivateLicenseUseCase activateLicense,
        IPractitionerProfileStore profileStore,
        IAppStateStore appState,
        ISaveLocationPicker saveLocationPicker,
        CreateBackupUseCase createBackup,
        RestoreBackupUseCase restoreBackup,
        AskAiAssistantUseCase askAssistant,
        GenerateSocialPostUseCase generateSocialPost)
    {
        _runDiagnostics = runDiagnostics;
        _getLicenseStatus = getLicenseStatus;
        _getStartupRoute = getStartupRoute;
        _createActivationRequest = createActivationRequest;
        _activateLicense = activateLicense;
        _profileStore = profileStore;
        AppState = appState;
        SaveLocationPicker = saveLocationPicker;
        _createBackup = createBackup;
        _restoreBackup = restoreBackup;
        _askAssistant = askAssistant;
        _generateSocialPost = generateSocialPost;

        // The fields are set directly so that no change hook (and no override) runs here.
        _savedProfile = profileStore.Load();
        _brandName = _savedProfile.Brand;
        _practitionerName = _savedProfile.PractitionerName;
        _practitionerContact = _savedProfile.Contact;
        // A null LastPdfFolder becomes "", so PdfSaveFolder is never null and PdfSaveFolderDisplay
        // falls back to the Documents folder.
        var state = appState.Load();
        _pdfSaveFolder = state.LastPdfFolder ?? "";
        _askPdfLocationEachTime = state.AskPdfLocationEachTime;
        _selectedDesignThemeId = state.DesignThemeId;
    }

    // ---------- 製品ごとの設定（派生クラスが与える） ----------

    public abstract string ProductName { get; }

    /// <summary>ドキュメント直下のフォルダ名（PDFの既定の保存先・バックアップの初期フォルダ）。</summary>
    protected abstract string DocumentsFolderName { get; }

    /// <summary>
    /// Read on every CurrentProfile call to fill blank fields.
    /// </summary>
    protected abstract PractitionerProfile DefaultProfile { get; }

    public abstract string AssistantIntroText { get; }

    public abstract string AssistantInputPlaceholder { get; }

    /// <summary>未認証でも体験版として使えるか（false なら認証まで手動認証画面に固定）。</summary>
    protected abstract bool AllowTrialUsage { get; }

    /// <summary>
    /// Checked on every chat send and post generation. When false, both answer with fixed texts and
    /// do not call the AI use cases.
    /// </summary>
    protected abstract bool IsAiEnabledForUser { get; }

    protected abstract void NavigateToActivation();

    protected abstract void NavigateToDashboard();

    protected abstract void NavigateToDiagnostics();

    /// <summary>
    /// Runs after the five notifications in RaiseActivationStateChanged: first from
    /// InitializeShell, then on each real change of IsActivated.
    /// </summary>
    protected abstract void OnActivationStateChanged();

    /// <summary>
    /// Called after the new theme id has been saved to the app state.
    /// </summary>
    protected abstract void OnDesignThemeChanged();

    /// <summary>
    /// Returning null stops GenerateSocialPost and asks the user to run a reading first.
    /// </summary>
    protected abstract string? BuildSocialPostTopicSummary();

    protected abstract IReadOnlyList<string> SocialPostHashtagSeeds { get; }

    protected abstract IReadOnlyList<string>? SocialPostForbiddenTerms { get; }

    /// <summary>
    /// Receives the trimmed question. The result is passed as the system prompt, and the question
    /// itself is passed alongside it.
    /// </summary>
    protected abstract string BuildAssistantSystemPrompt(string question);

    /// <summary>
    /// Runs the first-run diagnostics, reads the licence and applies it. The derived constructor
    /// calls this last, once everything its overrides use is in place.
    /// </summary>
    protected void InitializeShell()
    {
        // Runs the diagnostics unconditionally. The result is kept for StartWork.
        _diagnostics = _runDiagnostics.Execute();
        foreach (var line in _diagnostics.Lines) DiagnosticsLines.Add(line);
        RecommendedAiMode = _diagnostics.RecommendedAiMode;
        // Added here rather than in the constructor because AssistantIntroText is a derived
        // override. It is the first entry in ChatMessages.
        ChatMessages.Add(new ChatMessage(AssistantIntroText, false, true));
        var status = _getLicenseStatus.Execute();
        LicenseState = status.Detail;
        _isActivated = status.IsActivated;
        // Raised even when nothing changed, so the derived class and the bindings receive the
        // initial licence state.
        RaiseActivationStateChanged();
    }

    // ---------- ライセンス ----------

    public bool IsActivated
    {
        get => _isActivated;
        set
        {
            // An equal value returns before any notification, so OnActivationStateChanged does not
            // run twice for the same state.
            if (_isActivated == value) return;
            _isActivated = value;
            RaiseActivationStateChanged();
        }
    }

    /// <summary>
    /// Exactly one of IsActivated, IsTrial and IsLocked is true. For example, not activated with
    /// AllowTrialUsage true gives IsTrial; not activated with it false gives IsLocked.
    /// </summary>
    public bool IsTrial => !IsActivated && AllowTrialUsage;

    public bool IsLocked => !IsActivated && !AllowTrialUsage;

    /// <summary>作業開始（StartWork）後で、ロックされていないときにメニューを使える。</summary>
    public bool IsNavigationEnabled => _workStarted && !IsLocked;

    private void RaiseActivationStateChanged()
    {
        OnPropertyChanged(nameof(IsActivated));
        OnPropertyChanged(nameof(IsTrial));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(IsNavigationEnabled));
        // ProductName is raised with the licence states, so an override that depends on them is
        // read again by its bindings.
        OnPropertyChanged(nameof(ProductName));
        OnActivationStateChanged();
    }

    [RelayCommand]
    private void CreateManualActivationRequest()
    {
        // The request carries the fixed product id and a "machine|user" string, such as
        // "HOST|user" for machine HOST and user user.
        ManualActivationRequestCode = _createActivationRequest
            .Execute(ActivationProductId, Environment.MachineName + "|" + Environment.UserName).RequestCode;
        StatusMessage = "申請コードを作成しました。販売者へお送りください。";
    }

    [RelayCommand]
    private void ActivateLicense()
    {
        // The key is trimmed so that pasted spaces or line breaks are not sent. On failure, only
        // LicenseState and StatusMessage change.
        var status = _activateLicense.Execute(ActivationKeyInput.Trim());
        LicenseState = status.Detail;
        StatusMessage = status.Detail;
        if (!status.IsActivated) return;
        // Set through the setter, so the derived states and OnActivationStateChanged are raised
        // before the dashboard opens.
        IsActivated = true;
        _workStarted = true;
        // Raised again because _workStarted changed after the setter had already notified
        // IsNavigationEnabled.
        OnPropertyChanged(nameof(IsNavigationEnabled));
        NavigateToDashboard();
    }

    // ---------- 初回診断・作業開始 ----------

    public ObservableCollection<string> DiagnosticsLines { get; } = new();

    /// <summary>診断結果と認証状態から開始画面を決める（必須項目の不合格なら診断画面に留まる）。</summary>
    [RelayCommand]
    private void StartWork()
    {
        _diagnostics ??= _runDiagnostics.Execute();
        // The route depends on the diagnostics, the licence and the trial allowance. A failed
        // required check gives Diagnostics, whatever the licence.
        var route = _getStartupRoute.Execute(_diagnostics, IsActivated, AllowTrialUsage);
        if (route == StartupRoute.Diagnostics)
        {
            StatusMessage = "必須の診断項目を満たしていないため開始できません。診断結果をご確認ください。";
            NavigateToDiagnostics();
            return;
        }
        // Work starts on both the Activation and the Dashboard route. On a locked install,
        // IsNavigationEnabled still stays false, because IsLocked is true.
        _workStarted = true;
        OnPropertyChanged(nameof(IsNavigationEnabled));
        if (route == StartupRoute.Activation) NavigateToActivation();
        else NavigateToDashboard();
    }

    // ---------- 鑑定者情報 ----------

    /// <summary>入力中の鑑定者情報。空欄の項目は既定のプロフィールの値になる。</summary>
    public PractitionerProfile CurrentProfile()
    {
        // Example: BrandName "  Star  " gives "Star"; BrandName "   " gives defaults.Brand.
        var defaults = DefaultProfile;
        return _savedProfile with
        {
            Brand = string.IsNullOrWhiteSpace(BrandName) ? defaults.Brand : BrandName.Trim(),
            PractitionerName = string.IsNullOrWhiteSpace(PractitionerName) ? defaults.PractitionerName : PractitionerName.Trim(),
            Contact = string.IsNullOrWhiteSpace(PractitionerContact) ? defaults.Contact : PractitionerContact.Trim(),
        };
    }

    [RelayCommand]
    private void SaveProfile()
    {
        // The merged profile is saved, so blank fields are stored with the default values.
        _profileStore.Save(CurrentProfile());
        StatusMessage = "鑑定者情報を保存しました。";
    }

    // ---------- PDFの保存先・デザイン ----------

    protected IAppStateStore AppState { get; }

    protected ISaveLocationPicker SaveLocationPicker { get; }

    /// <summary>
    /// Recomputed on each read from the user's Documents folder and DocumentsFolderName.
    /// </summary>
    private string DocumentsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DocumentsFolderName);

    /// <summary>実際に使う保存先（未設定ならドキュメント\製品フォルダ）。</summary>
    public string PdfSaveFolderDisplay => string.IsNullOrWhiteSpace(PdfSaveFolder) ? DocumentsFolder : PdfSaveFolder;

    [RelayCommand]
    private void ChoosePdfFolder()
    {
        // The picker opens in the folder in effect. A null result (cancel) leaves both the field
        // and the app state as they were.
        var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", PdfSaveFolderDisplay);
        if (picked is null) return;
        PdfSaveFolder = picked;
        // Persisted as the last PDF folder, which the constructor loads as LastPdfFolder at the
        // next start.
        AppState.SetLastPdfFolder(picked);
    }

    /// <summary>
    /// Loads the current state and saves a copy with one field changed, so the other settings are
    /// kept. The constructor sets the field directly, so this does not fire at start-up.
    /// </summary>
    partial void OnAskPdfLocationEachTimeChanged(bool value) =>
        AppState.Save(AppState.Load() with { AskPdfLocationEachTime = value });

    /// <summary>共通のデザインテーマ一覧。</summary>
    public IReadOnlyList<ReportDesignThemeInfo> DesignThemeOptions { get; } =
        FortuneKit.Pdf.ReportDesignThemes.All.Select(t => new ReportDesignThemeInfo(t.Id, t.Label)).ToList();

    /// <summary>PDFのデザイン選択肢（製品が限定テーマを足すときは派生クラスで差し替える）。</summary>
    public IReadOnlyList<ReportDesignThemeInfo> PdfDesignThemeOptions => DesignThemeOptions;

    partial void OnSelectedDesignThemeIdChanged(string? value)
    {
        // The same load, change and save pattern. The theme id is saved before the derived class
        // reacts.
        AppState.Save(AppState.Load() with { DesignThemeId = value });
        OnDesignThemeChanged();
    }

    // ---------- バックアップ・復元 ----------

    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        // The password is checked before the picker opens, so the user is not asked for a folder
        // in vain.
        if (string.IsNullOrWhiteSpace(BackupPassword)) { BackupStatus = "バックアップのパスワードを入力してください。"; return; }
        var folder = SaveLocationPicker.PickFolder("バックアップの保存先を選択", DocumentsFolder);
        if (folder is null) { BackupStatus = "バックアップをキャンセルしました。"; return; }
        try
        {
            // The file is named "<DocumentsFolderName>_backup_yyyyMMdd_HHmmss.bak" in local time,
            // inside the chosen folder.
            var result = await _createBackup.ExecuteAsync(
                Path.Combine(folder, $"{DocumentsFolderName}_backup_{DateTime.Now:yyyyMMdd_HHmmss}.bak"), BackupPassword);
            BackupFilePath = result.BackupPath;
            BackupStatus = $"バックアップを作成しました（{result.FileCount} ファイル）:\n{result.BackupPath}";
        }
        catch (Exception ex)
        {
            // Any failure becomes status text; the command does not rethrow.
            BackupStatus = "バックアップに失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        // Strips spaces, then surrounding quotes: `  "D:\b.bak" ` becomes D:\b.bak.
        var path = BackupFilePath.Trim().Trim('"');
        if (!File.Exists(path)) { BackupStatus = "復元するバックアップファイルを指定してください。"; return; }
        if (string.IsNullOrWhiteSpace(BackupPassword)) { BackupStatus = "バックアップのパスワードを入力してください。"; return; }
        try
        {
            var result = await _restoreBackup.ExecuteAsync(path, BackupPassword);
            // Customer data is mentioned only when the archive held a database entry.
            BackupStatus = $"復元しました（{(result.DatabaseRestored ? "顧客データ・" : "")}設定 {result.SettingsFileCount} 件）。アプリを再起動してください。";
        }
        catch (Exception ex)
        {
            BackupStatus = "復元に失敗しました: " + ex.Message;
        }
    }

    // ---------- AIアシスタント ----------

    public ObservableCollection<ChatMessage> ChatMessages { get; } = new();

    [RelayCommand]
    private async Task SendChatAsync()
    {
        var question = ChatInput.Trim();
        // A blank question returns at once and leaves the input as it is.
        if (question.Length == 0) return;
        // The question is shown and the input cleared before the answer is awaited.
        ChatMessages.Add(new ChatMessage(question, true));
        ChatInput = "";
        string answer;
        if (!IsAiEnabledForUser)
        {
            answer = "AIアシスタントは製品版の機能です。ライセンス認証後にご利用いただけます。";
        }
        else
        {
            // A failure of the assistant becomes the answer text, so the chat always gets a reply
            // line.
            try { answer = await _askAssistant.ExecuteAsync(BuildAssistantSystemPrompt(question), question); }
            catch (Exception ex) { answer = "回答を取得できませんでした: " + ex.Message; }
        }
        ChatMessages.Add(new ChatMessage(answer, false));
    }

    // ---------- SNS投稿下書き ----------

    [RelayCommand]
    private async Task GenerateSocialPostAsync()
    {
        // Checked before the topic, so an unlicensed user never triggers
        // BuildSocialPostTopicSummary.
        if (!IsAiEnabledForUser) { SocialPostStatus = "SNS投稿下書きは製品版の機能です。ライセンス認証後にご利用いただけます。"; return; }
        var topic = BuildSocialPostTopicSummary();
        if (topic is null) { SocialPostStatus = "鑑定実行後に下書きを作成できます。"; return; }
        try
        {
            var draft = await _generateSocialPost.ExecuteAsync(topic, SocialPostHashtagSeeds, SocialPostForbiddenTerms);
            SocialPostDraftText = draft.Text;
            // The status line shows the mode string the generator returns with the draft.
            SocialPostStatus = draft.Mode;
        }
        catch (Exception ex)
        {
            SocialPostStatus = "下書きの作成に失敗しました: " + ex.Message;
        }
    }
}
