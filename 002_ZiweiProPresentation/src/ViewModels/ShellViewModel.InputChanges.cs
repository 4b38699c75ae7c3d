/*
 * Reacts to the generated property-change hooks of the input panel and navigation. Any change to
 * the birth time, gender or longitude text recomputes the chart. A year change refreshes fortune
 * flows, a month change refreshes daily fortunes, and a sidebar selection drives SelectedScreen.
 * SelectThemeYear pushes a chosen year into a theme's detail view-model, then switches to that
 * theme's screen.
 */
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Application.Operations;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>
/// Root shell view-model. Hosts the sidebar navigation state and the input
/// panel (so calculations re-run when the user changes parameters).
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    private static readonly string[] CoreGlossaryTerms =
        ["命盤", "十二宮", "十四主星", "四化", "命宮", "身宮", "大限", "流年", "廟旺", "五行局", "紫微"];

    private static readonly string[] LifeDomainOrder =
        ["自己", "家族", "仕事", "財", "健康", "対人"];

    partial void OnIntakeBirthTimeTextChanged(string value) => RecomputeChart();

    partial void OnIntakeGenderTextChanged(string value) => RecomputeChart();

    partial void OnBirthLongitudeTextChanged(string value) => RecomputeChart();

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // Returns early while _isSyncingNav is set or when the selection is cleared to null, so in
        // those cases SelectedScreen is left unchanged.
        if (_isSyncingNav || value is null)
        {
            return;
        }

        SelectedScreen = value.Screen;
    }

    partial void OnFortuneYearChanged(int value)
    {
        RefreshFortuneFlows();
    }

    partial void OnFortuneMonthChanged(int value)
    {
        RefreshDailyFortunes();
    }

    private void SelectThemeYear(ThemeKind theme, int year)
    {
        var detail = ThemeDetailViewModelFor(theme);
        // With no detail view-model for the theme, neither the year nor the screen changes;
        // otherwise the year is applied before the screen switch.
        if (detail is null)
        {
            return;
        }

        detail.ApplySelectedYear(year);
        SelectedScreen = ScreenFor(theme);
    }
}
