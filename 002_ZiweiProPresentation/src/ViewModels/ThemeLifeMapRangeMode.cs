/*
 * Holds the life map year ranges (the presentation themes are declared beside
 * PresentationModeViewModel).
 */
namespace ZiweiPro.Presentation.ViewModels;

public enum ThemeLifeMapRangeMode
{
    TenYears,
    TwentyYears,
    Lifetime,
}
