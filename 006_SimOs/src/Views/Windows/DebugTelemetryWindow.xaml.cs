using System.Windows;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// Window for debugging and simulating telemetry data
/// </summary>
public partial class DebugTelemetryWindow : FluentWindow
{
    private static readonly object _lock = new();
    private static DebugTelemetryWindow? _instance;

    /// <summary>
    /// Gets the ViewModel for the debug telemetry window
    /// </summary>
    public DebugTelemetryViewModel ViewModel { get; }

    public DebugTelemetryWindow(DebugTelemetryViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }

    public static bool HasInstance
    {
        get
        {
            lock (_lock)
            {
                return _instance != null;
            }
        }
    }

    /// <summary>
    /// Shows the single debug telemetry window, reusing an open one and restoring it from
    /// minimized.
    /// </summary>
    public static DebugTelemetryWindow ShowInstance(Func<DebugTelemetryViewModel> viewModelFactory)
    {
        lock (_lock)
        {
            if (_instance != null)
            {
                if (_instance.IsLoaded)
                {
                    _instance.Activate();
                    _instance.WindowState = WindowState.Normal;
                    return _instance;
                }
            }

            // A stale instance that is no longer loaded is replaced; Show runs while the lock is
            // held.
            _instance = new DebugTelemetryWindow(viewModelFactory());
            _instance.Show();
            return _instance;
        }
    }

    /// <summary>
    /// Does nothing when there is no window or it is not loaded; otherwise closes it and clears the
    /// field.
    /// </summary>
    public static void CloseInstance()
    {
        lock (_lock)
        {
            if (_instance != null)
            {
                if (_instance.IsLoaded)
                {
                    _instance.Close();
                    _instance = null;
                }
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Animation is stopped first so the simulated telemetry does not keep running after the
        // window is gone; this also detaches the view model from the shared debug API.
        _ = ViewModel.OnNavigatedFromAsync();

        lock (_lock)
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        base.OnClosed(e);
    }
}
