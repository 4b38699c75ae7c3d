/*
 * Contract of the rule-set comparison PDF (流派比較レポート): one entry per rule set of the catalog,
 * the first being the baseline the others' DifferenceMemo is measured against.
 */
using FortuneKit.Application.Operations;

namespace ZiweiPro.Application.Operations;

public interface IRuleSetComparisonPdfExporter
{
    RuleSetComparisonPdfResult Export(RuleSetComparisonPdfRequest request);
}

public sealed record RuleSetComparisonPdfRequest(
    string CustomerName,
    IReadOnlyList<RuleSetComparisonPdfEntry> Entries,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record RuleSetComparisonPdfEntry(
    string RuleSetId,
    string DisplayName,
    string Category,
    string Description,
    string MingPalaceLabel,
    string FiveElementClass,
    string MajorStarPlacement,
    string BirthSihuaSummary,
    string DifferenceMemo);

public sealed record RuleSetComparisonPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);
