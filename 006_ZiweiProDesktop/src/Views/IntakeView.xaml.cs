/*
 * Intake view code-behind; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class IntakeView : UserControl
{
    public IntakeView()
    {
        InitializeComponent();
    }
}
