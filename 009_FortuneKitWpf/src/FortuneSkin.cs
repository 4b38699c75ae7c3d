/*
 * Applies the shared FortuneKit skin: merges the kit's resource dictionary (colours, brushes and
 * base styles) into the application's resources once, and reports whether that succeeded so the
 * program can add its accent on top.
 */
using System;
using System.Windows;

namespace FortuneKit.Wpf;

public static class FortuneSkin
{
    private static readonly Uri SkinUri = new("pack://application:,,,/FortuneKit.Wpf;component/src/Themes/FortuneSkin.xaml");

    public static bool IsActive { get; private set; }

    public static void Apply(System.Windows.Application app)
    {
        if (IsActive)
        {
            return;
        }

        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = SkinUri });
        IsActive = true;
    }
}
