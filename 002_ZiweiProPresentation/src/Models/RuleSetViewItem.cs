/*
 * Immutable display row for a rule set, with a flag for whether it may be edited.
 */
namespace ZiweiPro.Presentation.Models;

public sealed record RuleSetViewItem(
    string RuleSetId,
    string DisplayName,
    string Description,
    bool Editable);
