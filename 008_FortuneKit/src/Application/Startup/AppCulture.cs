/*
 * Keeps the user's culture but makes its calendar Gregorian, for the current thread and as the
 * default for new threads, so that a Japanese-era calendar chosen in the regional settings does
 * not change how dates are parsed and written (yyyy/MM/dd stays a Western year).
 */
using System.Globalization;

namespace FortuneKit.Application.Startup;

public static class AppCulture
{
    public static void EnsureGregorianCalendar()
    {
        var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        if (culture.DateTimeFormat.Calendar is not GregorianCalendar)
        {
            var gregorian = culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault();
            if (gregorian is null) { culture = (CultureInfo)CultureInfo.GetCultureInfo("ja-JP").Clone(); }
            else { culture.DateTimeFormat.Calendar = gregorian; }
        }
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
    }
}
