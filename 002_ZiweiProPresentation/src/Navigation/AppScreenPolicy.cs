/*
 * Decides whether a screen may be shown in the running edition by checking it against a fixed set
 * of premium-only screens and the edition flag.
 */
using System.Collections.Generic;

namespace ZiweiPro.Presentation.Navigation;

/// <summary>
/// Static rules about which <see cref="AppScreen"/> values each edition can reach.
/// </summary>
public static class AppScreenPolicy
{
    /// <summary>
    /// Screens that require Premium. The allow-list is an explicit denylist of
    /// Premium-only screens (invariant: every <see cref="AppScreen"/> member is either
    /// always-on or in this set). A brand-new Premium feature must be added here.
    /// </summary>
    public static readonly IReadOnlySet<AppScreen> PremiumOnlyScreens = new HashSet<AppScreen>
    {
        AppScreen.ReportStudio,
        AppScreen.LibraryViewer,
        AppScreen.LiveCockpit,
        AppScreen.MailReadingPack,
        AppScreen.PresentationMode,
        AppScreen.ThemeLifeMap,
        AppScreen.ThemeWealth,
        AppScreen.ThemeHealth,
        AppScreen.ThemeRelationship,
        AppScreen.ThemeCareer,
        AppScreen.ThemeMoving,
    };

    /// <summary>
    /// Returns true straight away for the premium edition; otherwise a screen is allowed only when
    /// it is absent from the set, so unlisted screens are always reachable.
    /// </summary>
    public static bool IsAllowed(AppScreen screen)
        => AppEdition.IsPremium || !PremiumOnlyScreens.Contains(screen);
}
