/*
 * One row of the rule-set comparison: the chart's key elements under one rule set and how they
 * differ from the baseline (the first rule set that computed).
 */
namespace ZiweiPro.Application.Readings;

public sealed record RuleSetComparisonRowDto(
    string RuleSetId,
    string DisplayName,
    string MingPalaceLabel,
    string FiveElementClass,
    string MajorStarPlacement,
    string BirthSihuaSummary,
    string DifferenceMemo);
