/*
 * Keeps at most one dashboard preview window referenced at a time. ShowInstance reuses the loaded
 * window or builds a new one from the factory, then refreshes displays and shows it. A placeholder
 * panel is visible while the view model has no PreviewFrame, and closing tears down the view model
 * and any physical display connection.
 */
using System.ComponentModel;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;

namespace SimOs.Views.Windows;

/// <summary>
/// Window for displaying dashboard preview
/// </summary>
public partial class DashboardPreviewWindow : FluentWindow
{
    private static readonly Lock _lock = new();
    private static DashboardPreviewWindow? _instance;

    /// <summary>
    /// Gets the ViewModel for the dashboard preview
    /// </summary>
    public DashboardPreviewViewModel ViewModel { get; }

    public DashboardPreviewWindow(DashboardPreviewViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;
        InitializeComponent();

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        UpdatePlaceholderVisibility();
    }

    public static DashboardPreviewWindow ShowInstance(Func<DashboardPreviewViewModel> viewModelFactory)
    {
        DashboardPreviewWindow window;
        lock (_lock)
        {
            // An instance that is no longer loaded is replaced rather than reactivated.
            if (_instance != null && _instance.IsLoaded)
            {
                MainWindowActivator.Restore(_instance);
                _instance.Activate();
                return _instance;
            }

            _instance = new DashboardPreviewWindow(viewModelFactory());
            window = _instance;
        }

        // Refresh and Show run after the lock is released, so the lock covers only the instance
        // check and assignment.
        window.ViewModel.RefreshDisplaysCommand.Execute(null);
        window.Show();
        return window;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DashboardPreviewViewModel.PreviewFrame))
        {
            UpdatePlaceholderVisibility();
        }
    }

    private void UpdatePlaceholderVisibility()
    {
        PlaceholderPanel.Visibility = ViewModel.PreviewFrame == null
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    protected override void OnClosed(EventArgs e)
    {
        lock (_lock)
        {
            // Clearing only when the field still points to this window keeps a newer instance from
            // being dropped.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.Cleanup();
        base.OnClosed(e);

        if (ViewModel.IsPhysicalDisplayConnected)
        {
            // The disconnect is started but not awaited, so it may finish after the window has
            // closed.
            _ = ViewModel.DisconnectDisplayCommand.ExecuteAsync(null);
        }
    }
}
