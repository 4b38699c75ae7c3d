/*
 * Rows of the theme life map: one row per theme (or the partner overlay), one cell per year with
 * the theme level, its name and the reason text.
 */
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>ライフマップの 1 マス（テーマ × 年）。Level は 0=普通/1=上昇/2=強い/3=調整。</summary>
public sealed record ThemeLifeMapCell(ThemeKind Theme, int Year, int Level, string LevelLabel, string ReasonText)
{
    public static ThemeLifeMapCell From(ThemeYearScore score) =>
        new(score.Theme, score.Year, score.Level, LabelOf(score.Level), score.ReasonText);

    /// <summary>The theme's Japanese name, as the map's rows show it.</summary>
    public string ThemeName => ThemeScoreCalculator.DisplayName(Theme);

    private static string LabelOf(int level) => level switch
    {
        ThemeScoreCalculator.LevelRising => "上昇",
        ThemeScoreCalculator.LevelStrong => "強い",
        ThemeScoreCalculator.LevelAdjust => "調整",
        _ => "普通",
    };
}

/// <summary>ライフマップの 1 行（テーマ名と年ごとのマス）。</summary>
public sealed record ThemeLifeMapRow(string Label, IReadOnlyList<ThemeLifeMapCell> Cells);
