/*
 * 流派比較鑑定: 流派ごとの命宮・紫微・五行局・生年四化・大限の向きを並べる。
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class RuleSetComparisonView : UserControl
{
    public RuleSetComparisonView()
    {
        InitializeComponent();
    }
}
