/*
 * One report design theme as the settings list shows it: the id a report request carries and the
 * name shown to the user.
 */
namespace FortuneKit.Application.Operations;

public sealed record ReportDesignThemeInfo(string Id, string DisplayName);
