/*
 * テーマ別ライフマップ: テーマ×年の運気の表（相性の重なりを含む）。
 */
using System.Windows.Controls;

namespace ZiweiPro.Desktop.Views;

public partial class ThemeLifeMapView : UserControl
{
    public ThemeLifeMapView()
    {
        InitializeComponent();
    }
}
