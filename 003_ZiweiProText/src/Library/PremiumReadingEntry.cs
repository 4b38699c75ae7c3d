/*
 * Holds one premium reading text with its category, lookup key, title and body.
 */
namespace ZiweiPro.Text.Library;

public sealed record PremiumReadingEntry(
    string Category,
    string Key,
    string Title,
    string Body);
