/*
 * 流派ルール設定: 流派の一覧と、ユーザー定義流派の9つの軸の編集・保存（タブ0）、マスタと用語集（タブ1）。
 * マスタ管理の画面はタブ1を開く。
 */
using System.Windows.Controls;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Desktop.Views;

public partial class RuleSetSettingsView : UserControl
{
    public RuleSetSettingsView()
    {
        InitializeComponent();
    }

    public void SelectTabFor(AppScreen screen)
    {
        SettingsTabs.SelectedIndex = screen == AppScreen.MasterDataManagement ? 1 : 0;
    }
}
