/*
 * Main window shell that puts one view into PageHost whenever the shell view model's
 * SelectedScreen changes. Views are created on first visit and cached per screen, and some screens
 * are mapped onto a shared view, so each view keeps its state between visits. Tab requests from
 * outside are stored in per-view fields. If that view is showing, the request is applied at once;
 * otherwise ShowScreen applies it the next time the view is shown.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FortuneKit.Wpf;
using FortuneKit.Wpf.Views;
using Wpf.Ui.Controls;
using ZiweiPro.Desktop.Views;
using ZiweiPro.Presentation.Navigation;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop;

public partial class MainWindow : FluentWindow
{
    public static bool UsesNativeWpfUi => true;

    public static bool UsesResponsiveWpfLayout => true;

    private readonly ShellViewModel _viewModel;
    /// <summary>
    /// Cache keyed by the resolved screen, so MasterDataManagement and RuleSetSettings share one
    /// view, as do ChartDetails and ChartWorkbench.
    /// </summary>
    private readonly Dictionary<AppScreen, FrameworkElement> _views = new();
    /// <summary>
    /// Last tab index requested from outside for each tabbed view, starting at 0. ShowScreen
    /// reapplies it every time that view is shown.
    /// </summary>
    private int _chartTab;
    private int _practiceTab;
    private int _compatibilityTab;

    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        // Shows the starting screen, because PropertyChanged only fires on later changes.
        ShowScreen(viewModel.SelectedScreen);
        ShellWindowHelpers.SizeToWorkArea(this);
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(_viewModel.SelectedScreen))
        {
            ShowScreen(_viewModel.SelectedScreen);
        }
    }

    private void ShowScreen(AppScreen screen)
    {
        var resolvedView = ResolveView(screen);
        PageHost.Content = resolvedView;
        // Tabs are selected after the view is placed in PageHost. The chart view also receives the
        // screen so that ChartDetails can choose its own tab.
        if (resolvedView is ChartWorkbenchView chartWorkbench)
        {
            chartWorkbench.SelectTabFor(screen, _chartTab);
        }
        if (resolvedView is PracticeView practice)
        {
            practice.SelectTab(_practiceTab);
        }
        if (resolvedView is CompatibilityView compatibility)
        {
            compatibility.SelectTab(_compatibilityTab);
        }
        if (resolvedView is RuleSetSettingsView ruleSettings)
        {
            ruleSettings.SelectTabFor(screen);
        }
    }

    /// <summary>外部（AIチャットの案内リンク等）からチャートを必要なタブへ切り替える。</summary>
    public void RequestChartTab(int index)
    {
        // Stored even when another view is showing, so the next ShowScreen for the chart still
        // opens this tab.
        _chartTab = index;
        if (PageHost.Content is ChartWorkbenchView chartWorkbench)
        {
            chartWorkbench.SelectTab(index);
        }
    }

    /// <summary>外部から実践タブへ切り替える。</summary>
    public void RequestPracticeTab(int index)
    {
        _practiceTab = index;
        if (PageHost.Content is PracticeView practice)
        {
            practice.SelectTab(index);
        }
    }

    /// <summary>外部から相性・四化変化の詳細タブへ切り替える。</summary>
    public void RequestCompatibilityTab(int index)
    {
        _compatibilityTab = index;
        if (PageHost.Content is CompatibilityView compatibility)
        {
            compatibility.SelectTab(index);
        }
    }

    private FrameworkElement ResolveView(AppScreen screen)
    {
        // For example, switching from ChartWorkbench to ChartDetails returns the same cached view
        // instance and only changes which tab is selected.
        var resolvedScreen = screen switch
        {
            AppScreen.MasterDataManagement => AppScreen.RuleSetSettings,
            AppScreen.ChartDetails => AppScreen.ChartWorkbench,
            _ => screen,
        };
        if (_views.TryGetValue(resolvedScreen, out var existing))
        {
            return existing;
        }

        // Screens with no case here get a new DashboardView cached under their own key, so it is a
        // separate instance from the Dashboard screen's view.
        FrameworkElement view = resolvedScreen switch
        {
            AppScreen.FirstRunDiagnostics => new FirstRunView(),
            AppScreen.ManualActivation => new ActivationView(),
            AppScreen.Dashboard => new DashboardView(),
            AppScreen.CustomerManagement => new CustomersView(),
            AppScreen.IntakeExecution => new IntakeView(),
            AppScreen.ChartWorkbench => new ChartWorkbenchView(),
            AppScreen.FortuneCycles => new FortuneCyclesView(),
            AppScreen.RuleSetComparison => new RuleSetComparisonView(),
            AppScreen.Compatibility => new CompatibilityView(),
            AppScreen.ReadingTextEditor => new ReadingTextEditorView(),
            AppScreen.PdfReport => new PdfReportView(),
            AppScreen.RuleSetSettings => new RuleSetSettingsView(),
            AppScreen.Practice => new PracticeView(),
            AppScreen.AiAssistant => new AiAssistantView(),
            AppScreen.SocialPost => new SocialPostView(),
            AppScreen.ReportStudio => new ReportStudioView(),
            AppScreen.LibraryViewer => new LibraryViewerView(),
            AppScreen.LiveCockpit => new LiveCockpitView(),
            AppScreen.MailReadingPack => new MailReadingPackView(),
            AppScreen.PresentationMode => new PresentationModeView(),
            AppScreen.ThemeLifeMap => new ThemeLifeMapView(),
            AppScreen.ThemeWealth => new ThemeWealthView(),
            AppScreen.ThemeHealth => new ThemeHealthView(),
            AppScreen.ThemeRelationship => new ThemeRelationshipView(),
            AppScreen.ThemeCareer => new ThemeCareerView(),
            AppScreen.ThemeMoving => new ThemeMovingView(),
            AppScreen.Settings => new SettingsView(),
            _ => new DashboardView(),
        };

        _views[resolvedScreen] = view;
        return view;
    }

    public void RenderToPng(string outputPath, double height = 920)
    {
        // Renders at a fixed width of 1600 with the given height.
        ShellWindowHelpers.RenderToPng(this, outputPath, 1600, height);
    }
}
