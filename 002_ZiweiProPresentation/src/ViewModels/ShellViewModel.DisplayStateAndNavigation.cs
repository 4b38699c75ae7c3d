/*
 * Extends the shared fortune shell view model with bindable state for the chart preview, the
 * reading editor, the presenter, mail drafts and the JSON export status, all as source-generated
 * observable properties (the other inputs are declared in ShellViewModel.cs). Change hooks tie
 * navigation to the activation lock and the screen policy. They also re-run the chart whenever the
 * selected customer, rule set, intake name or birth date changes, so the chart follows the current
 * inputs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>紫微斗数 UI 编排 ViewModel。</summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    [ObservableProperty]
    public partial string? PreviewText { get; set; }

    [ObservableProperty]
    public partial string? ReadingEditorText { get; set; }

    [ObservableProperty]
    public partial ChartPresenter? Presenter { get; set; }
    [ObservableProperty]
    public partial string? MailDraftText { get; set; }

    [ObservableProperty]
    public partial string? JsonExportStatus { get; set; }


    [ObservableProperty]
    public partial string? PreviewStatus { get; set; }
    #region 导航屏幕与退出锁定

    /// <summary>
    /// Runs after every SelectedScreen change. A redirect re-enters this method through the
    /// generated setter, so each redirect returns at once and leaves the title and nav refresh to
    /// that nested call.
    /// </summary>
    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // While locked, any screen other than manual activation is replaced by it; for example,
        // choosing Dashboard while locked lands on ManualActivation.
        if (IsLocked && value != AppScreen.ManualActivation)
        {
            SelectedScreen = AppScreen.ManualActivation;
            return;
        }

        // Screens the policy rejects fall back to the dashboard.
        if (!AppScreenPolicy.IsAllowed(value))
        {
            SelectedScreen = AppScreen.Dashboard;
            return;
        }

        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    /// <summary>
    /// Re-evaluates whether delete is available, then loads the customer into the intake fields
    /// before recomputing, so the chart and reading history use the new customer rather than the
    /// previous one.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        ApplyCustomerToIntake(value);
        RecomputeChart();
        RefreshReadingHistory();
    }

    /// <summary>
    /// The displayed rule-set name and the chart both depend on the selected rule set id.
    /// </summary>
    partial void OnSelectedRuleSetIdChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedRuleSetName));
        RecomputeChart();
    }

    /// <summary>
    /// Each edit to the intake name or birth date recomputes the chart.
    /// </summary>
    partial void OnIntakeDisplayNameChanged(string value) => RecomputeChart();

    partial void OnIntakeBirthDateTextChanged(string value) => RecomputeChart();
    #endregion
}
