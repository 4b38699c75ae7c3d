/*
 * Joins a chart control to the shell it is shown for: the control redraws when its DataContext is
 * replaced and whenever that ShellViewModel's Presenter changes, so a recomputed chart reaches
 * screens whose views are kept between visits.
 */
using System.ComponentModel;
using System.Windows;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop.Controls;

internal static class PresenterRedraw
{
    public static void Attach(FrameworkElement control, Action redraw)
    {
        PropertyChangedEventHandler onShellChanged = (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.Presenter)) redraw();
        };
        control.DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ShellViewModel oldShell) oldShell.PropertyChanged -= onShellChanged;
            if (e.NewValue is ShellViewModel newShell) newShell.PropertyChanged += onShellChanged;
            redraw();
        };
    }
}
