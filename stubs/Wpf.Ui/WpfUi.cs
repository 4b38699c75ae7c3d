/*
 * Stand-in for the Wpf.Ui (Fluent) package, which no registry here serves: only the members ZiweiPro calls.
 * FluentWindow is a plain Window and the accent manager puts the accent colour into the application's
 * resources under the key "SystemAccentColor"; no Fluent styling is drawn.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Light
    }

    public static class ApplicationAccentColorManager
    {
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme, bool systemGlassColor, bool updateAccents)
        {
            if (System.Windows.Application.Current is { } app)
            {
                app.Resources["SystemAccentColor"] = systemAccent;
                app.Resources["SystemAccentBrush"] = new SolidColorBrush(systemAccent);
            }
        }
    }
}
