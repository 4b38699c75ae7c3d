/*
 * 鑑定文エディタ: 鑑定文の編集とAI（またはオフライン）による推敲、生成された鑑定文の表示。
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
