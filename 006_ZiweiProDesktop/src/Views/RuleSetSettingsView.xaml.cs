/*
 * Loads its XAML and maps the requested screen to the tab selected in SettingsTabs.
 */
using System.Windows.Controls;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Desktop.Views;

public partial class RuleSetSettingsView : UserControl
{
    public RuleSetSettingsView()
    {
        InitializeComponent();
    }

    public void SelectTabFor(AppScreen screen)
    {
        // MasterDataManagement opens the second tab; every other screen falls back to the first.
        SettingsTabs.SelectedIndex = screen == AppScreen.MasterDataManagement ? 1 : 0;
    }
}
