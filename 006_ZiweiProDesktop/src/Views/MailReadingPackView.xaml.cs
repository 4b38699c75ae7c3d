/*
 * メール鑑定パック: メール鑑定の本文を作り、PDFに書き出す。
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class MailReadingPackView : UserControl
{
    public MailReadingPackView()
    {
        InitializeComponent();
    }
}
