/*
 * The five theme screens share one layout, ThemeDetailView; each screen is that layout bound to
 * its own ThemeDetailViewModel on the shell.
 */
using System.Windows.Controls;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop.Views;

public partial class ThemeDetailView : UserControl
{
    public ThemeDetailView()
    {
        InitializeComponent();
    }

    protected ThemeDetailView(string shellProperty) : this()
    {
        SetBinding(DataContextProperty, shellProperty);
    }
}

public sealed class ThemeWealthView() : ThemeDetailView(nameof(ShellViewModel.ThemeWealth));

public sealed class ThemeHealthView() : ThemeDetailView(nameof(ShellViewModel.ThemeHealth));

public sealed class ThemeRelationshipView() : ThemeDetailView(nameof(ShellViewModel.ThemeRelationship));

public sealed class ThemeCareerView() : ThemeDetailView(nameof(ShellViewModel.ThemeCareer));

public sealed class ThemeMovingView() : ThemeDetailView(nameof(ShellViewModel.ThemeMoving));
