/*
 * Hides an element when the bound value is true and shows it for false, null or any value that is
 * not a bool. Converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZiweiPro.Desktop.Converters;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
