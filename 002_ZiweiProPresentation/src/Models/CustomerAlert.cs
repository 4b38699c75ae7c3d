/*
 * Immutable alert row holding preformatted name, timing and detail text.
 */
namespace ZiweiPro.Presentation.Models;

public sealed record CustomerAlert(string DisplayName, string When, string Detail);
