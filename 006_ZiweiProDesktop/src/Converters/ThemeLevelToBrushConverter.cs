/*
 * Maps an int level to one of four static brushes, so every binding reuses the same instances.
 * Levels 1, 2 and 3 each get their own brush. Level 0, any other integer such as 4 or -1, and any
 * non-int value get the white Normal brush. Converting back throws.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZiweiPro.Desktop.Converters;

/// <summary>
/// 時期の重さ(ThemeLevel: 0=普通/1=上昇/2=強い/3=調整)を淡いカード背景色に変換する（強弱視線誘導）。
/// </summary>
public sealed class ThemeLevelToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Normal = new(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));        // #FFFFFF 普通
    private static readonly SolidColorBrush Rising = new(System.Windows.Media.Color.FromRgb(0xEE, 0xF2, 0xFF));        // #EEF2FF 上昇
    private static readonly SolidColorBrush Strong = new(System.Windows.Media.Color.FromRgb(0xC7, 0xD2, 0xFE));        // #C7D2FE 強い
    private static readonly SolidColorBrush Adjust = new(System.Windows.Media.Color.FromRgb(0xFF, 0xF3, 0xE0));         // #FFF3E0 調整

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is int level ? level switch { 1 => Rising, 2 => Strong, 3 => Adjust, _ => Normal } : Normal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
