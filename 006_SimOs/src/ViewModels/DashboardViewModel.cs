/*
 * Turns dashboard commands into page navigation. Device commands look up a page type from the
 * device's Link and pass either the bare device or a device-plus-section target. The settings
 * commands go to a fixed page. It also watches the device manager's collection so bindings on
 * HasDevices refresh as devices come and go.
 */
using System;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using SimOs.Helpers;
using SimOs.Services;
using SimOs.Views.Pages.Device;
using DevicePageSectionTarget = SimOs.Views.Pages.Device.DevicePageNavigationTarget;

namespace SimOs.ViewModels;

public sealed partial class DashboardViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;

    public DashboardViewModel(
        INavigationService navigationService,
        IDeviceManagerService? deviceManagerService = null,
        BrabeTecBoardsViewModel? ledBoards = null)
    {
        _navigationService = navigationService;
        DeviceManagerService = deviceManagerService;
        LedBoards = ledBoards;

        // Both services are optional; without a device manager nothing is subscribed and
        // HasDevices stays false.
        if (DeviceManagerService is not null)
        {
            DeviceManagerService.Devices.CollectionChanged += OnDevicesCollectionChanged;
        }
    }

    public IDeviceManagerService? DeviceManagerService { get; }

    public BrabeTecBoardsViewModel? LedBoards { get; }

    /// <summary>
    /// With no manager the lifted comparison null &gt; 0 yields false.
    /// </summary>
    public bool HasDevices => DeviceManagerService?.Devices.Count > 0;

    [RelayCommand]
    private void OpenDevice(DeviceViewModel? device) => NavigateToDevice(device);

    [RelayCommand]
    private void OpenDeviceGeneral(DeviceViewModel? device) => NavigateToDevice(device, DevicePageSection.General);

    [RelayCommand]
    private void OpenDeviceLed(DeviceViewModel? device) => NavigateToDevice(device, DevicePageSection.Led);

    [RelayCommand]
    private void OpenDeviceDisplay(DeviceViewModel? device) => NavigateToDevice(device, DevicePageSection.Display);

    [RelayCommand]
    private void OpenDeviceUltraLink(DeviceViewModel? device) => NavigateToDevice(device, DevicePageSection.UltraLink);

    [RelayCommand]
    private void OpenDeviceInputTest(DeviceViewModel? device) => NavigateToDevice(device, DevicePageSection.InputTest);

    [RelayCommand]
    private void OpenDeviceFirmware(DeviceViewModel? device) => NavigateToDevice(device, DevicePageSection.Firmware);

    [RelayCommand]
    private void OpenDisplayPreview() => _navigationService.Navigate(
        typeof(DeviceDisplaySubPage),
        new DisplayPreviewOnlyTarget());

    /// <summary>
    /// Returns quietly when the device is null or its Link maps to no page type. With a section
    /// such as Led, the page receives a target pairing the device with that section so it can open
    /// there.
    /// </summary>
    private void NavigateToDevice(DeviceViewModel? device, DevicePageSection? section = null)
    {
        if (device is null)
        {
            return;
        }

        var pageType = NameToPageTypeConverter.Convert(device.Link);
        if (pageType is null)
        {
            return;
        }

        object parameter = section.HasValue
            ? new DevicePageSectionTarget(device, section.Value)
            : device;

        _navigationService.Navigate(pageType, parameter);
    }

    [RelayCommand]
    private void OpenSettings() => _navigationService.Navigate(typeof(Views.Pages.SettingsPage));

    /// <summary>
    /// Opens the same settings page as OpenSettings, with no parameter.
    /// </summary>
    [RelayCommand]
    private void OpenGamePluginSetup() => _navigationService.Navigate(typeof(Views.Pages.SettingsPage));

    /// <summary>
    /// HasDevices has no notification of its own, so raising it on every add, remove or reset keeps
    /// bindings current.
    /// </summary>
    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasDevices));
    }
}
