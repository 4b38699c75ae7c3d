/*
 * Immutable title, value and detail text for one theme highlight card.
 */
namespace ZiweiPro.Presentation.ViewModels;

public sealed record ThemeHighlightCard(string Title, string ValueText, string DetailText);
