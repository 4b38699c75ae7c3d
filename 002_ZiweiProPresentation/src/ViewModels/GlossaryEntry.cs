namespace ZiweiPro.Presentation.ViewModels;

/// <summary>用語解説の 1 項目（用語と説明）。</summary>
public sealed record GlossaryEntry(string Label, string Value);
