/*
 * Feeds telemetry frames into a timeline view model while the control is loaded. On load it
 * subscribes to a dispatcher's frame event, taking LiveDispatcher or else App.GetService, and on
 * unload it detaches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.ViewModels;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.GameTelemetry;
using SimOs.Models;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Controls;

[INotifyPropertyChanged]
public partial class TelemetryTimelineUserControl : UserControl, INavigableView<TelemetryTimelineViewModel>
{
    /// <summary>
    /// Remembers the instance actually subscribed to, so detaching works even if LiveDispatcher
    /// changes later.
    /// </summary>
    private TelemetryDispatcher? _subscribedDispatcher;

    public TelemetryTimelineUserControl()
    {
        ViewModel = new TelemetryTimelineViewModel();
        // Bindings resolve against the control itself, reaching the view model through ViewModel.
        DataContext = this;
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Explicit dispatcher override. Falls back to App.GetService when not set.</summary>
    public TelemetryDispatcher? LiveDispatcher { get; set; }

    [ObservableProperty] public partial TelemetryTimelineViewModel ViewModel { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire repeatedly; detaching first stops a second handler from adding each
        // frame twice.
        Unsubscribe();
        _subscribedDispatcher = LiveDispatcher ?? App.GetService<TelemetryDispatcher>();
        if (_subscribedDispatcher != null)
            _subscribedDispatcher.FrameEmitted += OnFrameEmitted;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Unsubscribe();

    private void Unsubscribe()
    {
        if (_subscribedDispatcher != null)
        {
            _subscribedDispatcher.FrameEmitted -= OnFrameEmitted;
            _subscribedDispatcher = null;
        }
    }

    private void OnFrameEmitted(TelemetryData frame, PropertyBag bag, PropertyRegistry registry)
    {
        // Only the frame is used; bag and registry are ignored.
        ViewModel.AddFrame(frame);
    }
}
