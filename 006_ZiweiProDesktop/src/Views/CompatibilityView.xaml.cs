/*
 * Compatibility view whose SelectTab clamps the index into the CompatTabs range; for example, 7
 * with three tabs selects 2.
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class CompatibilityView : UserControl
{
    public CompatibilityView()
    {
        InitializeComponent();
    }

    public void SelectTab(int index)
    {
        CompatTabs.SelectedIndex = Math.Clamp(index, 0, CompatTabs.Items.Count - 1);
    }
}
