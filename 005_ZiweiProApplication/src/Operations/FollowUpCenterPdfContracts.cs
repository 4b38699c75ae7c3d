/*
 * Contract of the follow-up centre PDF: a dashboard over the period and one letter per customer
 * with the events detected for them, plus the customers skipped for lack of a birth date.
 */
using FortuneKit.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Application.Operations;

/// <summary>One letter: greeting and closing are already filled for this customer.</summary>
public sealed record FollowUpLetterInput(
    string CustomerId,
    string CustomerName,
    string PeriodLabel,
    IReadOnlyList<ZiweiFollowUpEvent> Events,
    string Greeting,
    string Closing);

public sealed record FollowUpCenterPdfRequest(
    DateOnly FromDate,
    DateOnly ToDate,
    int Months,
    int CustomerCount,
    IReadOnlyList<FollowUpLetterInput> Letters,
    IReadOnlyList<string> SkippedCustomerNames,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record FollowUpCenterPdfResult(string OutputPath, long FileSizeBytes, int PageCount, int LetterCount, DateTimeOffset CreatedAt, string Message);

public interface IFollowUpCenterPdfExporter
{
    FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request);
}
