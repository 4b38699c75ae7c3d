/*
 * Names every screen the app can navigate to. Members have no explicit values, so each one's
 * number follows its place in the list.
 */
namespace ZiweiPro.Presentation.Navigation;

public enum AppScreen
{
    /// <summary>
    /// Because it is first, this member is 0 and so equals default(AppScreen).
    /// </summary>
    FirstRunDiagnostics,
    ManualActivation,
    Dashboard,
    CustomerManagement,
    IntakeExecution,
    ChartWorkbench,
    ChartDetails,
    FortuneCycles,
    RuleSetComparison,
    Compatibility,
    ReadingTextEditor,
    PdfReport,
    RuleSetSettings,
    MasterDataManagement,
    Practice,
    AiAssistant,
    SocialPost,
    ReportStudio,
    LibraryViewer,
    LiveCockpit,
    MailReadingPack,
    PresentationMode,
    ThemeLifeMap,
    ThemeWealth,
    ThemeHealth,
    ThemeRelationship,
    ThemeCareer,
    ThemeMoving,
    Settings,
}
