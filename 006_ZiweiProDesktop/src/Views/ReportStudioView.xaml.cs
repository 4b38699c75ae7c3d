/*
 * 鑑定書スタジオ: 鑑定書の章立て（章の表示と順序、独自の章）を編集して保存する。
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class ReportStudioView : UserControl
{
    public ReportStudioView()
    {
        InitializeComponent();
    }
}
