/*
 * PDF鑑定書作成: 種類とデザインを選んでプレビューし、保存先へPDFを書き出す。
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class PdfReportView : UserControl
{
    public PdfReportView()
    {
        InitializeComponent();
    }
}
