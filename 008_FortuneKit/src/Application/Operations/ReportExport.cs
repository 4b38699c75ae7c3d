/*
 * The reading-report export contracts: the report kinds, the request that carries the reading,
 * its summary lines, chart SVGs, trial state and design theme, the result, the design-theme entry
 * shown in the theme picker, and the exporter and previewer that the PDF layer implements.
 */
namespace FortuneKit.Application.Operations;

public enum ReportExportKind
{
    Standard,
    Summary,
    AnnualFortune,
    Compatibility,
    Lifetime
}

public sealed class ReportExportRequest
{
    /// <param name="printingTimeText">The birth date in the old (lunar) calendar, printed on the basic-information page.</param>
    /// <param name="reserved14">Position that callers fill with null; nothing reads it.</param>
    /// <param name="reserved15">Position that callers fill with null; nothing reads it.</param>
    /// <param name="designTheme">Id of the design theme; null or unknown gives the default theme.</param>
    public ReportExportRequest(
        string customerName,
        string theme,
        string ruleSetName,
        string readingText,
        IReadOnlyList<ReadingLineDto> summaryLines,
        string outputDirectory,
        ReportExportKind kind,
        PractitionerProfile? profile,
        IReadOnlyList<string>? chartSvgs,
        bool isTrial,
        string? dayCalendarSvg = null,
        string? dayCalendarTitle = null,
        string? printingTimeText = null,
        string? reserved14 = null,
        string? reserved15 = null,
        string? designTheme = null)
    {
        CustomerName = customerName;
        Theme = theme;
        RuleSetName = ruleSetName;
        ReadingText = readingText;
        SummaryLines = summaryLines;
        OutputDirectory = outputDirectory;
        Kind = kind;
        Profile = profile;
        ChartSvgs = chartSvgs;
        IsTrial = isTrial;
        DayCalendarSvg = dayCalendarSvg;
        DayCalendarTitle = dayCalendarTitle;
        BirthOldCalendar = printingTimeText;
        DesignThemeId = designTheme;
    }

    public string CustomerName { get; }
    public string Theme { get; }
    public string RuleSetName { get; }
    public string ReadingText { get; }
    public IReadOnlyList<ReadingLineDto> SummaryLines { get; }
    public string OutputDirectory { get; }
    public ReportExportKind Kind { get; }
    public PractitionerProfile? Profile { get; }
    /// <summary>Chart SVGs in ChartSvgBuilder order: grid, decade curve, annual curve, flying-star map.</summary>
    public IReadOnlyList<string>? ChartSvgs { get; }
    public bool IsTrial { get; }
    public string? DayCalendarSvg { get; }
    public string? DayCalendarTitle { get; }
    public string? BirthOldCalendar { get; }
    public string? DesignThemeId { get; }
}

public sealed record ReportExportResultDto(string OutputPath, long FileSizeBytes, DateTimeOffset CreatedAt, string Message);

public sealed record ReportDesignThemeInfo(string Id, string DisplayName);

public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

public interface IReadingReportPreviewer
{
    /// <summary>One PNG per page of the PDF that ExportAsync would write for the same request.</summary>
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}
