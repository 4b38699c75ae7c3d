/*
 * Immutable per-year bar for a theme detail chart; BarHeight is stored as supplied, not computed
 * from Level here.
 */
namespace ZiweiPro.Presentation.ViewModels;

public sealed record ThemeDetailBarPoint(
    int Year,
    int Age,
    int Level,
    string Symbol,
    double BarHeight,
    string ReasonText);
