/*
 * Window that runs an update manager's update and shows its progress. The constructor hands the
 * manager a Progress<ProgressReport>, whose reports are copied into a progress bar and two labels.
 * Once content is rendered, the update runs on a thread-pool task and the window closes when it
 * finishes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SimOs.Core;
using SimOs.Models;

namespace SimOs.Views.Windows;

public partial class AutomaticFirmwareUpdateWindow
{
    /// <summary>
    /// A dependency property, so XAML can bind to the manager.
    /// </summary>
    public static readonly DependencyProperty UpdateManagerProperty =
        DependencyProperty.Register("UpdateManager", typeof(IUpdateManager),
            typeof(AutomaticFirmwareUpdateWindow),
            new PropertyMetadata(null));

    private readonly Progress<ProgressReport> _progress;

    public AutomaticFirmwareUpdateWindow(IUpdateManager updateManager)
    {
        UpdateManager = updateManager;

        // Progress captures the constructing thread's synchronization context, so
        // ProgressOnProgressChanged runs on the UI thread.
        _progress = new Progress<ProgressReport>();
        _progress.ProgressChanged += ProgressOnProgressChanged;

        UpdateManager.SetProgress(_progress);

        InitializeComponent();
    }

    private void ProgressOnProgressChanged(object? sender, ProgressReport e)
    {
        UpdateProgressBar.IsIndeterminate = e.IsIndeterminate;
        
        // Maximum is reassigned only when the total really changed, with a tolerance for double
        // comparison.
        if (Math.Abs(UpdateProgressBar.Maximum - e.Total) > 0.0001)
        {
            UpdateProgressBar.Maximum = e.Total;
        }

        UpdateProgressBar.Value = e.Current;
        UpdateLeftText.Text = e.LeftText;
        UpdateRightText.Text = e.RightText;
    }

    public IUpdateManager UpdateManager
    {
        get => (IUpdateManager)GetValue(UpdateManagerProperty);
        set => SetValue(UpdateManagerProperty, value);
    }

    private async void OnContentRendered(object? sender, EventArgs e)
    {
        // Running the update off the UI thread keeps progress updates and the Abort button
        // responsive.
        await Task.Run(UpdateManager.StartUpdateAsync);
        Close();
    }

    private void AbortButtonOnClick(object sender, RoutedEventArgs e)
    {
        // The abort is requested before the modal dialog, so the update stops while it is open.
        UpdateManager.AbortUpdate();
        MessageBox.Show(this, "The update process was aborted. To use the wheel again, " +
                              "please disconnect and reconnect the wheel.", "Update Aborted",
            MessageBoxButton.OK);
    }
}
