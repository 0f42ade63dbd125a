/*
 * Code-behind for a legacy device page whose first navigation takes the DeviceViewModel from
 * DataContext, initializes the view model, rebinds DataContext to the page, and subscribes to
 * adapter teardown, which returns to "AllDevices". Combo boxes and Apply buttons forward clutch
 * mode, master clutch, deadzones and bite point to the adapter on thread-pool tasks. The bite
 * point number box and slider mirror each other and store the value on the adapter until Apply
 * sends it. Handlers ignore events until initialization completes, which includes events raised
 * while InitializeComponent builds the controls.
 */
using System.Threading.Tasks;
using System.Windows;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Page = System.Windows.Controls.Page;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace SimOs.Views.Pages.Control;

public partial class LegacyDeviceControlsPage : INavigableView<LegacyDeviceControlsPageViewModel>, INavigationAware
{
    private readonly ILoggerAdapter<LegacyDeviceControlsPage> _logger;
    private readonly INavigationService _navigationService;
    private bool _isInitialized;
    
    public LegacyDeviceControlsPage(LegacyDeviceControlsPageViewModel legacyDeviceControlsPageViewModel,
        ILoggerAdapter<LegacyDeviceControlsPage> logger, INavigationService navigationService)
    {
        ViewModel = legacyDeviceControlsPageViewModel;
        _logger = logger;
        _navigationService = navigationService;

        InitializeComponent();
    }
    
    public LegacyDeviceControlsPageViewModel ViewModel { get; }
    
    public async void OnNavigatedTo()
    {
        // Setup runs only on the first navigation to this page instance.
        if (_isInitialized) return;
        _logger.LogDebug("Get navigation event!");

        if (DataContext is LegacyDeviceControlsPageViewModel) return;
        
        ViewModel.DeviceViewModel = (DeviceViewModel)DataContext;

        await ViewModel.Initialize();
        
        // Bindings switch from the device view model to the page only after Initialize has
        // completed.
        DataContext = this;
        
        ViewModel.LegacyUsbDeviceAdapter.TearDown += LegacyUsbDeviceAdapterOnTearDown;
        
        _isInitialized = true;
    }

    private Task LegacyUsbDeviceAdapterOnTearDown()
    {
        Dispatcher.Invoke(delegate
        {
            _navigationService.Navigate("AllDevices");
        });
        
        return Task.CompletedTask;
    }

    public void OnNavigatedFrom() { }

    private void ClutchModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || ViewModel.LegacyUsbDeviceAdapter == null) return;

        // Control values are read here on the UI thread, because the background task below must
        // not touch WPF controls.
        var selectedClutchMode = (ClutchMode)ClutchModeComboBox.SelectedValue;
        
        Task.Run(async () =>
        {
            await ViewModel.LegacyUsbDeviceAdapter.SetClutchModeAsync(selectedClutchMode);
        });
    }

    private void MasterClutchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || ViewModel.LegacyUsbDeviceAdapter == null) return;
        // A change with no removed item is the first selection, made when the box gets its initial
        // value, so only a switch from one clutch to another is sent.
        if (e.RemovedItems.Count == 0) return;

        var selectedClutch = (Clutch)MasterClutchComboBox.SelectedValue;
        
        Task.Run(async () =>
        {
            await ViewModel.LegacyUsbDeviceAdapter.SetMasterClutchAsync(selectedClutch);
        });
    }

    private void ApplyDeadzoneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.LegacyUsbDeviceAdapter == null) return;
        
        // An empty box gives 0, and the byte cast below truncates fractions, so 12.7 is sent as
        // 12.
        var clutch1DzMin = LeftClutchLowerDeadzone.Value ?? 0;
        var clutch1DzMax = LeftClutchUpperDeadzone.Value ?? 0;
        
        var clutch2DzMin = RightClutchLowerDeadzone.Value ?? 0;
        var clutch2DzMax = RightClutchUpperDeadzone.Value ?? 0;
        
        Task.Run(async () =>
        {
            // The right clutch is sent only after the left call completes, and not at all if that
            // call throws.
            await ViewModel.LegacyUsbDeviceAdapter.SetDeadzonesAsync(Clutch.Left, (byte)clutch1DzMin, (byte)clutch1DzMax);
            await ViewModel.LegacyUsbDeviceAdapter.SetDeadzonesAsync(Clutch.Right, (byte)clutch2DzMin, (byte)clutch2DzMax);
        });
    }

    private void ApplyBitePointButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.LegacyUsbDeviceAdapter == null) return;
        
        var bitePoint = BitePointSlider.Value;
        
        Task.Run(async () =>
        {
            await ViewModel.LegacyUsbDeviceAdapter.SetBitePointAsync(bitePoint);
        });
    }
    
    private void BitePointNumberBox_OnValueChanged(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.LegacyUsbDeviceAdapter == null) return;
        
        // This stores the value on the adapter and moves the slider; the device gets it when Apply is clicked.
        ViewModel.LegacyUsbDeviceAdapter.BitePoint = BitePointNumberBox.Value;
        // A cleared box stores null on the adapter but leaves the slider where it was.
        if (BitePointNumberBox.Value is { } typedBitePoint) BitePointSlider.Value = typedBitePoint;
    }
    
    private void BitePointSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_isInitialized || ViewModel.LegacyUsbDeviceAdapter == null) return;
        
        ViewModel.LegacyUsbDeviceAdapter.BitePoint = BitePointSlider.Value;
        // The slider and box mirror each other; when the value is already equal, writing it back
        // does not bounce between them.
        BitePointNumberBox.Value = BitePointSlider.Value;
    }
}
