/*
 * Shows an element only when the bound value is the int 0. Any other number, a null, or a zero of
 * another type such as a long collapses it. Converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZiweiPro.Desktop.Converters;

public sealed class ZeroCountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is int number && number == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
