using System.Windows.Controls;
using System.Windows.Threading;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop.Views;

public partial class LiveCockpitView : UserControl
{
    // The view model's timer text changes only when Tick runs, so the view calls it once a second
    // while it is shown.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public LiveCockpitView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => (DataContext as LiveCockpitViewModel)?.Tick();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }
}
