/*
 * Shows the app's modal windows, content dialogs and snackbar notices, and every method runs its
 * UI work on the main window's dispatcher so callers on any thread can await it. The two
 * window-based prompts set the main window as owner and treat a null ShowDialog result as false.
 * Content dialogs and the snackbar go through services resolved once in the constructor. When one
 * of those services is absent, the method returns false or returns without showing anything. Each
 * yes/no method returns true only for the affirmative choice.
 */
using System.Windows;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Drivers;
using SimOs.Models.Interfaces;
using SimOs.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services;

/// <summary>
/// Service for showing application-level dialogs.
/// </summary>
public class AppDialogService : IAppDialogService
{
    /// <summary>
    /// Nullable; each method that uses one of these services checks it first and falls back to
    /// false or an early return.
    /// </summary>
    private readonly IContentDialogService? _contentDialogService;
    private readonly IThreadContextAwareSnackbarService? _snackbarService;
    private readonly Window _mainWindow;

    public AppDialogService(Window mainWindow)
    {
        _mainWindow = mainWindow;
        _contentDialogService = App.GetService<IContentDialogService>();
        _snackbarService = App.GetService<IThreadContextAwareSnackbarService>();
    }

    public async Task<bool> ShowUpdatePromptAsync(IUpdateManager updateManager)
    {
        // Assigned inside the dispatcher callback; a window closed without setting a result leaves
        // ShowDialog null, which the return maps to false.
        bool? result = false;
        // Invoke hands back the lambda's Task, which is awaited here; ShowDialog blocks inside
        // that lambda until the window closes.
        await _mainWindow.Dispatcher.Invoke(async () =>
        {
            var dialog = new UpdateDialogWindow(updateManager)
            {
                Owner = _mainWindow
            };
            result = dialog.ShowDialog();
        });

        return result ?? false;
    }

    public async Task<bool> ShowWheelTypeUpdateAsync(SimOsUsbDeviceAdapter simOsUsbDeviceAdapter)
    {
        // InvokeAsync queues the dialog on the UI thread and completes with its bool once the
        // modal window closes.
        return await _mainWindow.Dispatcher.InvokeAsync(() =>
        {
            var dialog = new WheelTypeUpdateWindow(simOsUsbDeviceAdapter)
            {
                Owner = _mainWindow
            };

            return dialog.ShowDialog() ?? false;
        });
    }

    public async Task<bool> ShowDriverConflictDialogAsync(DriverConflictInfo conflictInfo)
    {
        if (_contentDialogService == null)
        {
            return false;
        }

        // InvokeAsync with an async lambda yields an operation whose result is itself a
        // Task<bool>: the first await gets that task, and the second waits for the user's choice.
        return await await _mainWindow.Dispatcher.InvokeAsync(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = "Driver Conflict Detected",
                Content = $"A third-party driver is preventing access to your device in firmware update mode.\n\n" +
                         $"Hardware ID: {conflictInfo.HardwareId}\n" +
                         $"Current Driver: {conflictInfo.CurrentDriverProvider}\n" +
                         $"Expected Driver: {conflictInfo.ExpectedDriverProvider}\n\n" +
                         $"Would you like SimOS to attempt to fix this? This will require administrator permission.",
                PrimaryButtonText = "Fix Driver",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            var result = await _contentDialogService.ShowAsync(dialog, CancellationToken.None);
            // Only the primary button counts as consent; Cancel or dismissing the dialog gives
            // false.
            return result == ContentDialogResult.Primary;
        });
    }

    public async Task ShowRebootRequiredDialogAsync()
    {
        if (_snackbarService == null)
        {
            return;
        }

        await _mainWindow.Dispatcher.InvokeAsync(() =>
        {
            // Shown for six seconds with caution styling; the method completes once it is queued,
            // without waiting for the notice to close.
            _snackbarService.Show(
                "Reboot Required",
                "The driver has been updated. Save your work and restart your computer for the changes to take effect.",
                Wpf.Ui.Controls.ControlAppearance.Caution,
                null,
                TimeSpan.FromSeconds(6));
        });
    }

    public async Task<bool> ShowForgetDeviceConfirmationAsync(string deviceName)
    {
        if (_contentDialogService == null)
        {
            return false;
        }

        return await await _mainWindow.Dispatcher.InvokeAsync(async () =>
        {
            // Unlike the driver conflict dialog, Cancel is the default button here, since
            // forgetting permanently deletes the device's saved settings.
            var dialog = new ContentDialog
            {
                Title = "Forget Device",
                Content = $"Are you sure you want to forget '{deviceName}'?\n\n" +
                         $"This will permanently remove the device and all its saved settings " +
                         $"(LED profiles, clutch calibration, etc.). This action cannot be undone.\n\n" +
                         $"If the device is reconnected later, it will be set up as a new device.",
                PrimaryButtonText = "Forget Device",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            var result = await _contentDialogService.ShowAsync(dialog, CancellationToken.None);
            return result == ContentDialogResult.Primary;
        });
    }
}
