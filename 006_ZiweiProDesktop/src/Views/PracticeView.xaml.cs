/*
 * 予約・売上・択日: 0 = 予約と売上、1 = 択日（吉日）、2 = ツール（メール下書き・CSV一括鑑定・命盤JSON出力）。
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
        PracticeTabs.SelectedIndex = Math.Clamp(index, 0, PracticeTabs.Items.Count - 1);
    }
}
