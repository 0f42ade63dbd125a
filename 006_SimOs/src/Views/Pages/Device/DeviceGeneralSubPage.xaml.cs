/*
 * Hosts a device's general settings, bound to itself so that XAML reaches the view model through
 * the ViewModel property. Navigation passes in a DeviceViewModel, hands it to the view model and
 * initializes it, and leaving the page cleans the view model up. Three combo box handlers turn
 * user selections into view model commands. They share guards that skip changes during navigation,
 * changes with no adapter, changes where nothing was deselected, and values that came from the
 * device.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Win32;
using SimOs.Controls;
using SimOs.Core;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;

namespace SimOs.Views.Pages.Device;

[INotifyPropertyChanged]
[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceGeneralSubPage : SimOsPage, INavigableView<DeviceGeneralSubPageViewModel>, INavigationParameterAware, Wpf.Ui.Abstractions.Controls.INavigationAware
{
    public DeviceGeneralSubPage(DeviceGeneralSubPageViewModel viewModel, ApplicationCore applicationCore)
    {
        ViewModel       = viewModel;
        ApplicationCore = applicationCore;
        DataContext     = this;
        InitializeComponent();
    }

    public ApplicationCore ApplicationCore { get; init; }

    [ObservableProperty]
    public partial DeviceGeneralSubPageViewModel ViewModel { get; set; }

    public Task OnNavigatedToAsync() => Task.CompletedTask;

    /// <summary>
    /// A parameter that is not a DeviceViewModel becomes null and is still assigned. The flag stays
    /// set across InitializeAsync, so selection changes raised while the view model fills the
    /// combos are ignored by the handlers below; finally clears it even if initialization throws.
    /// </summary>
    public async Task OnNavigatedToAsync(object parameter)
    {
        _isNavigating = true;
        try
        {
            // Tear down the previous device's per-device surface only on a
            // genuine device-to-device handoff; same-device navigations just
            // re-initialize.
            DeviceViewModel? incomingDevice = parameter as DeviceViewModel;
            string?          incomingDeviceId = incomingDevice?.DeviceId;
            // Example: the first navigation to device A skips Cleanup because no id is recorded
            // yet, then navigating to B cleans up A before initializing B.
            if (incomingDevice is not null && _initializedDeviceId is not null && _initializedDeviceId != incomingDeviceId)
                ViewModel.Cleanup();

            ViewModel.DeviceViewModel = incomingDevice;
            await ViewModel.InitializeAsync();
            // Recorded only after InitializeAsync completes; if it throws, the earlier id stays.
            _initializedDeviceId = incomingDeviceId;
        }
        finally
        {
            _isNavigating = false;
        }
    }

    public Task OnNavigatedFromAsync()
    {
        // _initializedDeviceId is not reset here, so a later navigation to a different device runs
        // Cleanup again before initializing.
        ViewModel.Cleanup();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Id of the device last initialized; null until the first completed navigation.
    /// </summary>
    private string? _initializedDeviceId;

    private bool _isNavigating;

    private void ClutchModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ClutchModeComboBox.SelectedValue is not ClutchMode mode)
            return;

        // Skip values the device itself just reported; posting them back
        // would loop the device.
        if (ViewModel.ConsumeClutchModeDeviceEcho(mode))
            return;

        // The echo check above runs first, so a device echo is consumed even while navigating or
        // without an adapter.
        if (_isNavigating || ViewModel.DeviceAdapter is null)
            return;

        // An empty RemovedItems is a programmatic echo, not a user selection.
        if (e.RemovedItems.Count == 0)
            return;

        ViewModel.SetClutchModeCommand.Execute(mode);
    }

    private void MasterClutchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MasterClutchComboBox.SelectedValue is not Clutch clutch)
            return;

        // Skip values the device itself just reported; posting them back
        // would loop the device.
        if (ViewModel.ConsumeMasterClutchDeviceEcho(clutch))
            return;

        if (_isNavigating || ViewModel.DeviceAdapter is null)
            return;

        // Only act on identity-changing transitions. See ClutchModeComboBox
        // above for the loop this guard prevents — same pattern, different
        // combo.
        if (e.RemovedItems.Count == 0)
            return;

        ViewModel.SetMasterClutchCommand.Execute(clutch);
    }

    private void WheelTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the clutch combos, this handler relies on the view model's IsSyncingFromDevice
        // flag instead of consuming a recorded echo.
        if (_isNavigating || ViewModel.IsSyncingFromDevice || ViewModel.DeviceAdapter is null)
            return;

        if (e.RemovedItems.Count == 0)
            return;

        if (WheelTypeComboBox.SelectedValue is not WheelType selectedType)
            return;

        // For the SimOs USB adapter, reselecting the wheel type it already reports sends nothing;
        // other adapters get the command whenever the earlier guards pass.
        if (ViewModel.DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter && simOsAdapter.WheelType == selectedType)
            return;

        ViewModel.SetWheelTypeCommand.Execute(selectedType);
    }
}
