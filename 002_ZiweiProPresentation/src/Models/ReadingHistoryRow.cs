/*
 * Immutable reading-history row whose fields are all preformatted display strings.
 */
namespace ZiweiPro.Presentation.Models;

public sealed record ReadingHistoryRow(string When, string Theme, string RuleSet);
