namespace ZiweiPro.Presentation.ViewModels;

/// <summary>読み物の1行ぶん（見出し＋本文）。</summary>
public sealed record CockpitReadingSection(string Heading, string Body);
