/*
 * The six life themes scored year by year, and one theme's score for one year: Level 0 Normal,
 * 1 Rising, 2 Strong or 3 Adjust (化忌), with a machine-readable reason code and Japanese text.
 */
namespace ZiweiPro.Application.Operations;

public enum ThemeKind
{
    Overall,
    Wealth,
    Health,
    Relationship,
    Career,
    Moving,
}

public sealed record ThemeYearScore(ThemeKind Theme, int Year, int Level, string ReasonCode, string ReasonText);
