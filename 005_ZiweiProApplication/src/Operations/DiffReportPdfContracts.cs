/*
 * Contract of the repeat-customer diff report PDF (リピーター差分レポート). The caller builds both
 * change lists with ZiweiChangeTimelineBuilder: the earlier one from the previous visit to today
 * (empty, with HasPrevious false, when no previous visit is known) and the current one from today
 * to six months ahead, plus a period label naming the decade, year and month palaces of today.
 */
using FortuneKit.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Application.Operations;

public interface IDiffReportPdfExporter
{
    DiffReportPdfResult Export(DiffReportPdfRequest request);
}

public sealed record DiffReportPdfRequest(
    string CustomerName,
    DateOnly PreviousDate,
    DateOnly CurrentDate,
    bool HasPrevious,
    IReadOnlyList<ZiweiChangeEvent> PreviousChanges,
    IReadOnlyList<ZiweiChangeEvent> CurrentChanges,
    string PeriodLabel,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record DiffReportPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);
