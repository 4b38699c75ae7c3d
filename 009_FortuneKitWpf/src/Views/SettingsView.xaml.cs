/*
 * The bindings in SettingsView.xaml name members of FortuneShellViewModelBase, which the window
 * sets as the DataContext.
 */
using System.Windows.Controls;

namespace FortuneKit.Wpf.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
