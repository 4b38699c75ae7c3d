/*
 * Customer management view code-behind; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();
    }
}
