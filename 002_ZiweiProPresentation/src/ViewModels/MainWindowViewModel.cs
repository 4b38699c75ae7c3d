/*
 * Holds two enums: the presentation themes and the life map year ranges.
 */
namespace ZiweiPro.Presentation.ViewModels;

public enum PresentationTheme
{
    CoreChartBoard,
    ThisYearFortune,
    DecadeFlow,
    SihuaNow,
}

public enum ThemeLifeMapRangeMode
{
    TenYears,
    TwentyYears,
    Lifetime,
}
