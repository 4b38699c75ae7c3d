namespace ZiweiPro.Presentation.Models;

/// <summary>一括算出グリッドの行（1顧客分）。表示専用。</summary>
public sealed record BatchReadingRow(string DisplayName, string MingPalace, string ZiweiBranch, string FiveElementClass, string? Error);
