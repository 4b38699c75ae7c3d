/*
 * Contracts of the SNS card export: the request the desktop builds, the result of one written
 * PNG, the three choice enums, the exporter interface, and the file naming shared by every
 * exporter so that one template, date, size and colour always give the same file name.
 */
using FortuneKit.Application.Operations;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Operations;

/// <summary>SNS投稿素材のテンプレート（今日の流れ／今月のテーマ／主星紹介）。</summary>
public enum SnsCardTemplateKind { TodayFlow, MonthlyTheme, StarIntro }

/// <summary>正方形（1080x1080）／ストーリー縦長（1080x1920）。</summary>
public enum SnsCardSizeKind { Square, Story }

/// <summary>白地／紫地に金（濃色背景・白文字）／生成り（暖色ベージュ）。</summary>
public enum SnsCardColorThemeKind { White, PurpleGold, WarmBeige }

public sealed record SnsCardExportRequest(
    SnsCardTemplateKind Template,
    ZiweiChart ReferenceChart,
    DateOnly Date,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    PractitionerProfile Profile,
    string OutputDirectory);

/// <summary>An empty OutputPath means nothing was written; Message then says why.</summary>
public sealed record SnsCardExportResult(string OutputPath, int Width, int Height, long FileSizeBytes, string Message);

public interface ISnsCardImageExporter
{
    SnsCardExportResult Export(SnsCardExportRequest request);
    IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
}

public static class SnsCardFileNaming
{
    /// <summary>
    /// File name only, e.g. "sns_20250301_TodayFlow_Square_White.png"; the date comes first so a
    /// folder sorts by day.
    /// </summary>
    public static string BuildFileName(SnsCardTemplateKind template, DateOnly date, SnsCardSizeKind size, SnsCardColorThemeKind color)
        => $"sns_{date:yyyyMMdd}_{template}_{size}_{color}.png";
}
