/*
 * Fixed settings for the Ziwei desktop app: the license public key, AI prompt texts, per-user file
 * locations, database options, local AI model placement and backup format. Every file path is
 * built from LocalAppDataRoot, a ZiweiPro folder under the user's local application data, except
 * the database folder, which an environment variable can move. CreateDataOptions resolves the
 * database path and encryption key from environment variables. When no key is set, it falls back
 * to a key derived from the user and machine names.
 */
using System.IO;
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;

namespace ZiweiPro.Desktop;

/// <summary>
/// 紫微斗数アプリの配置・同梱モデル等の契約。共通の法定文言・バックアップ形式・データ保護などは
/// FortuneKitの共通基盤（<see cref="LocalAiOptions"/>等）から提供される。
/// </summary>
internal static class ZiweiAppPlatform
{
    /// <summary>
    /// Used for LocalAppDataRoot and also passed as AppDataFolderName to LocalAiOptions.
    /// </summary>
    public const string AppDataFolderName = "ZiweiPro";

    /// <summary>
    /// LicenseCli.GenerateKeys prints the public PEM meant to be pasted here. It must be the half
    /// of the pair whose private key LicenseCli uses to sign tokens, so generating a new pair means
    /// replacing this whole block.
    /// </summary>
    public const string LicensePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVwkY+nPuWEMRPsOqepMQbI0+0GAH\n" +
        "TeZDw8ysDB1kdyKyER5gz16wk0+kgFmvfQLdqGP+tyO9Z5uzv+zkB0EsMQ==\n" +
        "-----END PUBLIC KEY-----\n";

    /// <summary>鑑定文を整えるための編集用システムプロンプト（共通基盤の既定から紫微固有の文面に差し替え）。</summary>
    public const string PolisherSystemPrompt =
        "あなたは紫微斗数の鑑定文を整える日本語の編集者です。渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。" +
        // 紫微斗数の用語は意味を解釈し直さず原語のままに保つ。
        "紫微・天府・武曲・廉貞・貪狼・七殺・破軍・化禄・化権・化科・化忌・廟旺・大限・流年などの占い専門用語は意味を解釈し直さず、そのままの表記で残すこと。" +
        "新しい主張・断定・運勢の予言・誇張は決して追加しないこと。同じ内容を繰り返さないこと。セクション見出し【...】と文章の構成はそのまま保つこと。" +
        "出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。";

    /// <summary>オフライン整形（フォールバック）時に添える定型の締めの一文（API部分一致に依存しないため定数を公開）。</summary>
    public const string OfflinePolisherTrailer = "本鑑定は紫微斗数上の傾向整理としてお読みください。";

    /// <summary>チャット不可（AI同梱なし）の案内文（アプリ固有の用語参照先を差し替えて使用）。</summary>
    public const string ChatUnavailableGuidance = "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、占いの用語は「マスタ」→「用語辞典」をご覧ください。";

    public static string LocalAppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataFolderName);

    /// <summary>
    /// Stored beside the other per-user files under LocalAppDataRoot.
    /// </summary>
    public static string LicenseTokenPath => Path.Combine(LocalAppDataRoot, "license-premium.token");

    public static string AppStatePath => Path.Combine(LocalAppDataRoot, "app-state.json");

    /// <summary>
    /// 紫微の実践プロフィール（占い師名・連絡先・出力テンプレ）の保存先。
    /// </summary>
    public static string PractitionerProfilePath => Path.Combine(LocalAppDataRoot, "practitioner-profile.json");

    /// <summary>鑑定文PDF書き出しの帳票レイアウト（ロゴ・余白）の保存先。</summary>
    public static string ReportLayoutPath => Path.Combine(LocalAppDataRoot, "report-layout.json");

    /// <summary>
    /// 運勢ライブ運営卓のメモ保存先。
    /// アプリ固有データは %LocalAppData%\ZiweiPro 起点とし、<c>practitioner-profile.json</c>等と
    /// 同じディレクトリ直下に置く。
    /// </summary>
    public static string CockpitNoteStorePath => Path.Combine(LocalAppDataRoot, "cockpit-notes.json");

    /// <summary>
    /// 件名/本文テンプレ管理の保存先。アプリ固有データは%LocalAppData%\ZiweiPro起点とし、
    /// <c>practitioner-profile.json</c>等と同じディレクトリ直下に置く。
    /// </summary>
    public static string MailTemplateStorePath => Path.Combine(LocalAppDataRoot, "mail-templates.json");

    /// <summary>データDBの保存先と暗号化キーを解決して共通設定を組み立てる。</summary>
    public static SqliteDataOptions CreateDataOptions()
    {
        var dir = Environment.GetEnvironmentVariable("ZIWEI_PRO_DATA_DIR");
        // A set ZIWEI_PRO_DATA_DIR is trimmed and replaces the default Data folder; for example, "
        // D:\z " gives D:\z\ziwei-pro.db.
        var root = string.IsNullOrWhiteSpace(dir) ? Path.Combine(LocalAppDataRoot, "Data") : dir.Trim();
        var dbPath = Path.Combine(root, "ziwei-pro.db");
        var key = Environment.GetEnvironmentVariable("ZIWEI_PRO_DB_KEY");
        // A blank or missing ZIWEI_PRO_DB_KEY falls back to the derived key; a set value is
        // trimmed and used as it is.
        var resolvedKey = string.IsNullOrWhiteSpace(key) ? DeriveLocalDevelopmentKey() : key.Trim();
        return new SqliteDataOptions(dbPath, resolvedKey);
    }

    private static string DeriveLocalDevelopmentKey()
    {
        // The key is the SHA-256 of "user|machine|ZiweiPro", written as 64 uppercase hex
        // characters. It stays the same for one user on one machine, but a different user name or
        // machine name gives a different key for the same database path.
        var materialSource = $"{Environment.UserName}|{Environment.MachineName}|ZiweiPro";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(materialSource)));
    }

    /// <summary>軽量AI（Qwen2.5 GGUF）の配置契約。</summary>
    public static LocalAiOptions LocalAi { get; } = new LocalAiOptions(
        AppDataFolderName: AppDataFolderName,
        DisableEnvVar: "ZIWEI_PRO_DISABLE_LLM",
        ModelFileEnvVar: "ZIWEI_PRO_LLM_MODEL",
        ModelFileName: "qwen2.5-1.5b-instruct-q4_k_m.gguf",
        ModelDownloadUrl: "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf",
        ExpectedModelSha256: "6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e",
        ExpectedModelSizeBytes: 1_117_320_736L);

    /// <summary>バックアップ暗号ヘッダと復元候補フォルダ名（紫微）。</summary>
    public static BackupFormatOptions BackupFormat { get; } = new BackupFormatOptions(
        MagicHeader: "ZIWEI_BACKUP_V1",
        RestoreCandidateFolderPrefix: "ZiweiProBackup",
        SettingsFolderName: "ziwei-pro");
}
