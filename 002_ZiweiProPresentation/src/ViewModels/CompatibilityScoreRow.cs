namespace ZiweiPro.Presentation.ViewModels;

/// <summary>相性（2名）のテーマ別スコア 1 行。</summary>
public sealed record CompatibilityScoreRow(string Theme, int Score, string Grade, string Point);
