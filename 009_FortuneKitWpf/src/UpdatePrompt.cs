/*
 * The background update check the products start once their main window is shown. No update
 * address is configured for any product built on this kit, so the check has nothing to ask and
 * returns at once; it never blocks start-up or shows a prompt without an address.
 */
using System.Windows;

namespace FortuneKit.Wpf;

public static class UpdatePrompt
{
    public static void StartBackgroundCheck(Window owner, string appId, bool quietWhenCurrent)
    {
    }
}
