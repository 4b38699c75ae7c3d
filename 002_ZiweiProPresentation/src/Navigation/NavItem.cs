/*
 * Immutable navigation entry pairing a target screen with label and glyph.
 */
namespace ZiweiPro.Presentation.Navigation;

public sealed record NavItem(AppScreen Screen, string Label, string Glyph);
