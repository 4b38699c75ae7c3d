/*
 * First-run view code-behind; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class FirstRunView : UserControl
{
    public FirstRunView()
    {
        InitializeComponent();
    }
}
