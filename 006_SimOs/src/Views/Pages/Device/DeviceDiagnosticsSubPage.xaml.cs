using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Diagnostics.Devices;
using SimOs.Core.Logging;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.Views.Pages.Device;

/// <summary>
/// The device's diagnostics checks, collected while the page is shown, and the button pin
/// self-test.
/// </summary>
[INotifyPropertyChanged]
[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceDiagnosticsSubPage : SimOsPage, INavigationParameterAware, INavigationAware
{
    private readonly IDeviceDiagnosticsService _diagnostics;
    private readonly IDeviceManagerService _deviceManager;
    private readonly ILoggerAdapter<DeviceDiagnosticsSubPage> _logger;
    private SimOsUsbDeviceAdapter? _adapter;
    private IDisposable? _view;

    public DeviceDiagnosticsSubPage(
        IDeviceDiagnosticsService diagnostics,
        IDeviceManagerService deviceManager,
        ILoggerAdapter<DeviceDiagnosticsSubPage> logger)
    {
        _diagnostics = diagnostics;
        _deviceManager = deviceManager;
        _logger = logger;
        // The page itself is the binding source, so XAML binds through Model.
        DataContext = this;
        InitializeComponent();
    }

    [ObservableProperty]
    public partial DeviceDiagnosticsModel? Model { get; set; }

    public Task OnNavigatedToAsync()
    {
        return Task.CompletedTask;
    }

    public Task OnNavigatedToAsync(object parameter)
    {
        // The view handle is held while the page is shown; a new device closes the previous one.
        _view?.Dispose();
        _view = null;
        _adapter = parameter is DeviceViewModel device
            ? _deviceManager.GetUsbDeviceAdapterById(device.AdapterId) as SimOsUsbDeviceAdapter
            : null;
        Model = _adapter is null ? null : _diagnostics.GetModel(_adapter);
        if (_adapter is not null)
        {
            _view = _diagnostics.OpenView(_adapter);
        }
        return Task.CompletedTask;
    }

    public Task OnNavigatedFromAsync()
    {
        _view?.Dispose();
        _view = null;
        return Task.CompletedTask;
    }

    private void RunButtonPinsSelfTestButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_adapter is not null)
        {
            _diagnostics.RunButtonPinsSelfTestAsync(_adapter)
                .FireAndForget(_logger, nameof(IDeviceDiagnosticsService.RunButtonPinsSelfTestAsync));
        }
    }
}
