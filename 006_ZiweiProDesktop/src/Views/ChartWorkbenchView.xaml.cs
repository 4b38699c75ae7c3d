/*
 * Chart workbench code that maps requested tab indexes onto ChartTabs and keeps a premium-only tab
 * out of reach in the basic edition.
 */
using System.Windows;
using System.Windows.Controls;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Desktop.Views;

public partial class ChartWorkbenchView : UserControl
{
    // 流年・小限・流年四化盤のタブは Premium 限定とする。
    private const int PremiumFlyingStarMapTabIndex = 2;

    public ChartWorkbenchView()
    {
        InitializeComponent();
    }

    public void SelectTabFor(AppScreen screen, int requestedIndex)
    {
        // ChartDetails always opens tab 1 and ignores requestedIndex.
        ChartTabs.SelectedIndex = screen == AppScreen.ChartDetails
            ? 1
            : ResolveIndex(requestedIndex);
    }

    public void SelectTab(int index)
    {
        ChartTabs.SelectedIndex = ResolveIndex(index);
    }

    // SelectTab 系は Basic 時に Premium 限定タブが指定されたら index=0 へフォールバックする。
    private int ResolveIndex(int index)
    {
        // With four tabs, 9 becomes 3 and -1 becomes 0; in the Basic edition, 2 then falls back to
        // 0.
        var clamped = Math.Clamp(index, 0, ChartTabs.Items.Count - 1);
        return clamped == PremiumFlyingStarMapTabIndex && !AppEdition.IsPremium ? 0 : clamped;
    }
}
