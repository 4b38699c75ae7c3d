/*
 * Loads its XAML and lets callers choose the selected tab.
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class PracticeView : UserControl
{
    public PracticeView()
    {
        InitializeComponent();
    }

    public void SelectTab(int index)
    {
        // The index is clamped, so with three tabs 7 selects index 2 and -1 selects index 0.
        PracticeTabs.SelectedIndex = Math.Clamp(index, 0, PracticeTabs.Items.Count - 1);
    }
}
