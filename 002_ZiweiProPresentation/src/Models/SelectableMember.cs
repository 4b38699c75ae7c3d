/*
 * Wraps a customer list entry as a checkbox row, exposing display text derived from it and a
 * change-notifying selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZiweiPro.Presentation.Models;

/// <summary>
/// 合盤の双方選択ダイアログでチェックボックス行にバインドされる家族メンバー。
/// 選択状態（IsSelected）はここで持ち、選択ウィンドウ側でトグルする。
/// </summary>
public sealed partial class SelectableMember : ObservableObject
{
    /// <summary>
    /// The customer is fixed at construction, and both labels are recomputed from it on every read.
    /// </summary>
    public SelectableMember(CustomerListItem customer) => Customer = customer;

    public CustomerListItem Customer { get; }

    public string DisplayName => Customer.DisplayName;

    /// <summary>表示用の生年月日時。例: 1975/04/10 14:30・男</summary>
    public string BirthLabel =>
        $"{Customer.BirthDate:yyyy/MM/dd} {Customer.BirthTime?.ToString("HH:mm") ?? "時刻不明"}・{Customer.GenderLabel}";

    /// <summary>
    /// The toolkit generates IsSelected from this field, and its setter raises PropertyChanged only
    /// on an actual change.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
