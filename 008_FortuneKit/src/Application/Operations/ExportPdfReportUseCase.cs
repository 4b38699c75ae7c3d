/*
 * The PDF-report command of the window: hands the request to the registered reading-report
 * exporter and returns its result (path and message).
 */
namespace FortuneKit.Application.Operations;

public sealed class ExportPdfReportUseCase(IReadingReportExporter exporter)
{
    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request, CancellationToken cancellationToken = default) =>
        exporter.ExportAsync(request, cancellationToken);
}
