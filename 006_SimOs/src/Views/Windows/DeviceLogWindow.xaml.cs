/*
 * Shows a single device log window at a time. ShowInstance reactivates the loaded window or
 * creates one from the factory and shows it outside the lock. Closing disposes the view model and
 * clears the shared reference, and the log text box scrolls to its end on every change.
 */
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace SimOs.Views.Windows;

/// <summary>
/// Window for displaying device communication logs
/// </summary>
public partial class DeviceLogWindow : FluentWindow
{
    private static readonly Lock _lock = new();
    private static DeviceLogWindow? _instance;

    /// <summary>
    /// Gets the ViewModel for the device log window
    /// </summary>
    public DeviceLogViewModel ViewModel { get; }

    public DeviceLogWindow(DeviceLogViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// Shows the device log window (singleton)
    /// </summary>
    public static DeviceLogWindow ShowInstance(Func<DeviceLogViewModel> viewModelFactory)
    {
        DeviceLogWindow window;
        lock (_lock)
        {
            if (_instance != null)
            {
                // A window that exists but is no longer loaded is replaced by a new one.
                if (_instance.IsLoaded)
                {
                    _instance.Activate();
                    // Restoring to Normal brings back a minimized window; a maximized one is also
                    // reset to Normal.
                    _instance.WindowState = System.Windows.WindowState.Normal;
                    return _instance;
                }
            }

            _instance = new DeviceLogWindow(viewModelFactory());
            window = _instance;
        }
        window.Show();
        return window;
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel.Dispose();

        lock (_lock)
        {
            // Only clear the field if it still refers to this window, so a newer instance
            // survives.
            if (_instance == this)
            {
                _instance = null;
            }
        }
        base.OnClosed(e);
    }

    private void LogTextBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox textBox)
        {
            // Scrolling on every text change keeps the newest log line in view, even if the user
            // had scrolled up.
            textBox.ScrollToEnd();
        }
    }
}
