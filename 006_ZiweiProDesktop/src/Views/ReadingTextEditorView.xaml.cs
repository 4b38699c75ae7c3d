/*
 * Code-behind whose constructor only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class ReadingTextEditorView : UserControl
{
    public ReadingTextEditorView()
    {
        InitializeComponent();
    }
}
