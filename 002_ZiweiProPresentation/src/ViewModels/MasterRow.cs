namespace ZiweiPro.Presentation.ViewModels;

/// <summary>マスタ一覧の 1 行（区分・名称・キーワード・備考）。</summary>
public sealed record MasterRow(string Category, string Name, string Keyword, string Note);
