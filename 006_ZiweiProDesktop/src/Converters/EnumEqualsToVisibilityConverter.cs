/*
 * Shows an element only when the bound value's text equals the converter parameter's text,
 * compared case-sensitively. For example, an enum value Story matches the parameter "Story" but
 * not "story". A null on either side collapses the element, and converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZiweiPro.Desktop.Converters;

/// <summary>
/// 現在値がバインディングパラメータで指定された名前と一致するかで Visibility を返す
/// </summary>
public sealed class EnumEqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is not null && parameter is not null && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
