/*
 * Requests, results and interfaces of the premium PDF exporters (calendar, handbook, date
 * selection, family matrix, monthly deep report). The exporters live in ZiweiPro.Pdf; App builds
 * the requests positionally. A result with an empty OutputPath means nothing was written and
 * Message says why.
 */
using FortuneKit.Application.Operations;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Operations;

/// <summary>
/// Three requests (this one, KaiunTechoPdfRequest and MonthlyDeepReportPdfRequest) share the same
/// parameter list, and CustomerName and OutputDirectory are both strings, so a positional call with
/// the two swapped still compiles.
/// </summary>
public sealed record KoyomiCalendarPdfRequest(string CustomerName, int Year, ZiweiChart PersonChart, string OutputDirectory,
    PractitionerProfile? Profile, bool IsTrial, string? DesignThemeId);
public sealed record KoyomiCalendarPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);
/// <summary>
/// Export is synchronous and returns its result directly, so the caller waits until the exporter
/// has finished.
/// </summary>
public interface IKoyomiCalendarPdfExporter { KoyomiCalendarPdfResult Export(KoyomiCalendarPdfRequest request); }

public sealed record KaiunTechoPdfRequest(string CustomerName, int Year, ZiweiChart PersonChart, string OutputDirectory,
    PractitionerProfile? Profile, bool IsTrial, string? DesignThemeId);
public sealed record KaiunTechoPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);
public interface IKaiunTechoPdfExporter { KaiunTechoPdfResult Export(KaiunTechoPdfRequest request); }

/// <summary>
/// The span here is FromDate plus a count of Days rather than a Year, and Purpose is an extra
/// string that comes before FromDate in positional calls.
/// </summary>
public sealed record TakujitsuReportPdfRequest(string CustomerName, string Purpose, DateOnly FromDate, int Days, ZiweiChart PersonChart,
    string OutputDirectory, PractitionerProfile? Profile, bool IsTrial, string? DesignThemeId);
/// <summary>
/// RecommendedCount is the only field this result adds to the common path, size, page, time and
/// message fields.
/// </summary>
public sealed record TakujitsuReportPdfResult(string OutputPath, long FileSizeBytes, int PageCount, int RecommendedCount, DateTimeOffset CreatedAt, string Message);
public interface ITakujitsuReportPdfExporter { TakujitsuReportPdfResult Export(TakujitsuReportPdfRequest request); }

public sealed record FamilyMatrixMember(string DisplayName, ZiweiChart Chart);
/// <summary>
/// Members is an IReadOnlyList, so the exporter sees the members in the caller's order.
/// </summary>
public sealed record FamilyMatrixPdfRequest(string FamilyName, IReadOnlyList<FamilyMatrixMember> Members, string OutputDirectory,
    PractitionerProfile? Profile, bool IsTrial, string? DesignThemeId);
/// <summary>
/// PairCount is filled in by the exporter; nothing in the request carries it.
/// </summary>
public sealed record FamilyMatrixPdfResult(string OutputPath, long FileSizeBytes, int PageCount, int PairCount, DateTimeOffset CreatedAt, string Message);
public interface IFamilyMatrixPdfExporter { FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request); }

/// <summary>
/// Same shape as the calendar and handbook requests, so only the record type decides which exporter
/// accepts it.
/// </summary>
public sealed record MonthlyDeepReportPdfRequest(string CustomerName, int Year, ZiweiChart PersonChart, string OutputDirectory,
    PractitionerProfile? Profile, bool IsTrial, string? DesignThemeId);
public sealed record MonthlyDeepReportPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);
public interface IMonthlyDeepReportPdfExporter { MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request); }
