/*
 * Code-behind for a DFU device page whose first navigation takes a DeviceViewModel from
 * DataContext, or looks it up from the selected menu item, then initializes the view model and
 * rebinds DataContext to the page. If initialization succeeds, the page subscribes to adapter
 * teardown, which navigates back to "AllDevices", and preloads the last firmware file from
 * configuration. The buttons choose a hex file, reset the device or flash it, each running its
 * adapter call on a thread-pool task. Every button handler returns early until initialization has
 * finished and an adapter exists.
 */
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SimOs.Core;
using SimOs.Core.Logging;
using SimOs.Services;
using SimOs.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Page = System.Windows.Controls.Page;

namespace SimOs.Views.Pages.Control;

public partial class DfuDeviceControlsPage : INavigableView<DfuDeviceControlsPageViewModel>, INavigationAware
{
    private readonly ILoggerAdapter<DfuDeviceControlsPage> _logger;
    private readonly INavigationService _navigationService;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly ApplicationCore _applicationCore;
    private OpenFileDialog _openFileDialog;
    private bool _isInitialized;
    
    public DfuDeviceControlsPage(DfuDeviceControlsPageViewModel dfuDeviceControlsPageViewModel,
        ILoggerAdapter<DfuDeviceControlsPage> logger, INavigationService navigationService,
        IDeviceManagerService deviceManagerService, ApplicationCore applicationCore)
    {
        ViewModel = dfuDeviceControlsPageViewModel;
        _logger = logger;
        _navigationService = navigationService;
        _deviceManagerService = deviceManagerService;
        _applicationCore = applicationCore;

        // The dialog opens on the last accessed firmware file.
        _openFileDialog = new OpenFileDialog()
        {
            Filter = "Hex Files|*.hex",
            RestoreDirectory = true,
            FileName = _applicationCore.AppConfiguration.LastAccessedFirmwareFile
        };
        
        InitializeComponent();
    }
    
    public DfuDeviceControlsPageViewModel ViewModel { get; }
    
    public async void OnNavigatedTo()
    {
        // OnNavigatedTo fires on every visit, but this flag limits the setup to the first one.
        if (_isInitialized) return;
        _logger.LogDebug("Get navigation event!");

        if (DataContext is DfuDeviceControlsPageViewModel) return;

        // The navigation host hands the device in as DataContext; a null DataContext casts to null
        // and falls through to the menu lookup below.
        ViewModel.DeviceViewModel = (DeviceViewModel)DataContext;

        var selectedItem = _navigationService.GetNavigationControl().SelectedItem;

        // A menu item with exactly one child stands for that child, so the child's Id is used for
        // the device lookup.
        if (selectedItem?.MenuItems is { Count: 1 })
            selectedItem = (INavigationViewItem)selectedItem.MenuItems[0];

        if (ViewModel.DeviceViewModel == null)
            ViewModel.DeviceViewModel = _deviceManagerService.GetUsbDeviceViewModelByMenuItemId(selectedItem?.Id ?? string.Empty);

        var result = await ViewModel.InitializeAsync();
        
        // This happens after initialization, so bindings switch to the page only once the view
        // model is ready.
        DataContext = this;

        if (result)
        {
            ViewModel.DfuUsbDeviceAdapter!.TearDown += DfuUsbDeviceAdapterOnTearDown;

            if (!string.IsNullOrWhiteSpace(_applicationCore.AppConfiguration.LastAccessedFirmwareFile))
            {
                ViewModel.DfuUsbDeviceAdapter!.SetFirmwareFile(_applicationCore.AppConfiguration.LastAccessedFirmwareFile);
            }
        }
        
        // The flag is set even when initialization fails; the button handlers also check the
        // adapter for null.
        _isInitialized = true;
    }

    private Task DfuUsbDeviceAdapterOnTearDown()
    {
        // Navigation must run on the page's UI thread, so it goes through the Dispatcher whichever
        // thread raised TearDown.
        Dispatcher.Invoke(delegate
        {
            _navigationService.Navigate("AllDevices");
        });
        
        return Task.CompletedTask;
    }

    public void OnNavigatedFrom() { }

    private void SelectFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.DfuUsbDeviceAdapter == null) return;

        // ShowDialog returns true only when the user confirmed a file.
        if (_openFileDialog.ShowDialog() == true)
        {
            Task.Run(async () =>
            {
                await ViewModel.DfuUsbDeviceAdapter.SetFirmwareFile(_openFileDialog.FileName);
            });
        }
    }

    private void CancelAndResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.DfuUsbDeviceAdapter == null) return;
        
        Task.Run(ViewModel.DfuUsbDeviceAdapter.ResetDevice);
    }

    private void FlashDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.DfuUsbDeviceAdapter == null) return;
        
        Task.Run(async () =>
        {
            await ViewModel.DfuUsbDeviceAdapter.FlashDevice(false);
        });
        
    }
}
