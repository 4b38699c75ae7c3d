namespace ZiweiPro.Application.Operations;

/// <summary>
/// 單一報告章節開關記錄（章節 key 與 enabled flag）
/// </summary>
public sealed record ReportChapterSetting(string Key, bool Enabled);

/// <summary>
/// 報告版面設定（標準章節＋生命周期章節顯示開關 + 自訂章節）
/// </summary>
public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting> StandardChapters,
    IReadOnlyList<ReportChapterSetting> LifetimeChapters,
    string CustomChapterTitle,
    string CustomChapterBody);
