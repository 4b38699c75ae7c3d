/*
 * Contracts of the theme life-map PDFs: the combined map of every theme (テーマ別ライフマップ) and the
 * single-theme detail (テーマ別ライフマップ個別), both over consecutive years scored by
 * ThemeScoreCalculator. An empty OutputPath in the result means nothing was written and Message
 * says why.
 */
using FortuneKit.Application.Operations;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Operations;

public interface ILifeMapPdfExporter
{
    LifeMapPdfResult Export(LifeMapPdfRequest request);
}

public sealed record LifeMapPdfRequest(
    string CustomerName,
    ZiweiChart PersonChart,
    IReadOnlyList<int> Years,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record LifeMapPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);

public interface IThemeDetailPdfExporter
{
    ThemeDetailPdfResult Export(ThemeDetailPdfRequest request);
}

public sealed record ThemeDetailPdfRequest(
    string CustomerName,
    ZiweiChart PersonChart,
    ThemeKind Theme,
    IReadOnlyList<int> Years,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record ThemeDetailPdfResult(string OutputPath, long FileSizeBytes, int PageCount, DateTimeOffset CreatedAt, string Message);
