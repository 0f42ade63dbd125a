/*
 * A WPF page for configuring one connected device: clutch mode, master clutch, deadzones, bite
 * point, pulse width, encoder mode, LED brightness and wheel type, plus entering DFU and prompting
 * for firmware updates. On navigation it finds a DeviceViewModel, either from DataContext or
 * through the selected navigation menu item, and gives it to the page view model. It awaits the
 * view model's initialization, then makes the page its own DataContext and subscribes to the
 * adapter's TearDown and RegisterEncoders events. Most control handlers do nothing until
 * `_isInitialized` is set and the adapter exists. They read control values on the UI thread and
 * start device writes with Task.Run without awaiting them.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SimOs.Core;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Events;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.ViewModels;
using SimOs.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using INavigationAware = Wpf.Ui.Controls.INavigationAware;
using Page = System.Windows.Controls.Page;

namespace SimOs.Views.Pages.Control;

public partial class SimOsDeviceControlsPage : Page, INavigableView<SimOsDeviceControlsPageViewModel>, INavigationAware, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Registered as dependency properties so XAML can bind to them; both labels default to null.
    /// </summary>
    public static readonly DependencyProperty ClutchOneLabelProperty = DependencyProperty.Register(
        nameof(ClutchOneLabel),
        typeof(string), typeof(SimOsDeviceControlsPage),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ClutchTwoLabelProperty = DependencyProperty.Register(
        nameof(ClutchTwoLabel),
        typeof(string), typeof(SimOsDeviceControlsPage),
        new PropertyMetadata(null));

    /// <summary>
    /// Defaults to false, but the constructor sets it to true; the clutch mode handler hides it
    /// when Button mode is chosen.
    /// </summary>
    public static readonly DependencyProperty ClutchModePreviewIsVisibleProperty = DependencyProperty.Register(
        nameof(ClutchModePreviewIsVisible),
        typeof(bool), typeof(SimOsDeviceControlsPage),
        new PropertyMetadata(false));

    private readonly ILoggerAdapter<SimOsDeviceControlsPage> _logger;
    private readonly INavigationService _navigationService;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IThreadContextAwareSnackbarService _snackbarService;
    /// <summary>
    /// Passed to ViewModel.Initialize; the page itself never reads progress from it.
    /// </summary>
    private Progress<ProgressReport> _progress;
    /// <summary>
    /// Built in the constructor from Application.Current.MainWindow, so the main window must
    /// already exist when the page is created.
    /// </summary>
    private IAppDialogService _appDialogService;
    private Visibility _previousVisibility;
    /// <summary>
    /// Set once in OnNavigatedTo, only after a device is resolved, and never cleared. Later
    /// navigations therefore skip setup, and handlers fired by XAML during loading or binding are
    /// ignored until then.
    /// </summary>
    private bool _isInitialized;
    private ApplicationCore _applicationCore;

    public bool ClutchModePreviewIsVisible
    {
        get { return (bool)GetValue(ClutchModePreviewIsVisibleProperty); }
        set { SetValue(ClutchModePreviewIsVisibleProperty, value); }
    }

    public SimOsDeviceControlsPage(
        SimOsDeviceControlsPageViewModel simOsDeviceControlsPageViewModel,
        ILoggerAdapter<SimOsDeviceControlsPage> logger,
        INavigationService navigationService,
        ApplicationCore applicationCore,
        IDeviceManagerService deviceManagerService,
        IThreadContextAwareSnackbarService snackbarService)
    {
        ViewModel = simOsDeviceControlsPageViewModel;
        _logger = logger;
        _navigationService = navigationService;
        ApplicationCore = applicationCore;
        _deviceManagerService = deviceManagerService;
        _snackbarService = snackbarService;
        _progress = new Progress<ProgressReport>();
        _appDialogService = new AppDialogService(Application.Current.MainWindow);

        InitializeComponent();

        // Assigned after InitializeComponent so that the named controls already exist when this
        // value is first set.
        ClutchModePreviewIsVisible = true;
    }
    
    public SimOsDeviceControlsPageViewModel ViewModel { get; }
    public string ClutchOneLabel
    {
        get { return (string)GetValue(ClutchOneLabelProperty); }
        set { SetValue(ClutchOneLabelProperty, value); }
    }
    
    public string ClutchTwoLabel
    {
        get { return (string)GetValue(ClutchTwoLabelProperty); }
        set { SetValue(ClutchTwoLabelProperty, value); }
    }

    /// <summary>
    /// A plain CLR property that raises PropertyChanged through INotifyPropertyChanged rather than
    /// being a dependency property; assigning an equal value raises nothing.
    /// </summary>
    public ApplicationCore ApplicationCore
    {
        get => _applicationCore;
        set
        {
            if (Equals(value, _applicationCore)) return;
            _applicationCore = value;
            OnPropertyChanged(nameof(ApplicationCore));
        }
    }
    
    /// <summary>
    /// The header is collapsed on every navigation, including repeat visits that return early
    /// because the page is already initialized.
    /// </summary>
    public async void OnNavigatedTo()
    {
        _navigationService.GetNavigationControl().HeaderVisibility = Visibility.Collapsed;
        if (_isInitialized)
            return;
        
        _logger.LogDebug("Get navigation event!");

        // When DataContext still holds the page view model instead of a DeviceViewModel, setup
        // stops here and `_isInitialized` stays false, so the control handlers remain inert.
        if (DataContext is SimOsDeviceControlsPageViewModel)
        {
            return;
        }

        // A null DataContext casts to null and falls through to the menu-item lookup; a
        // DataContext of any other type throws here.
        var deviceViewModel = (DeviceViewModel)DataContext;
        var navigationViewItem = _navigationService.GetNavigationControl().SelectedItem;
        // When the selected item is a group with exactly one child, the child's Id is used for the
        // lookup instead of the group's.
        if (navigationViewItem != null && navigationViewItem.MenuItems?.Count == 1)
        {
            navigationViewItem = (INavigationViewItem)navigationViewItem.MenuItems[0];
        }
            
        // With no selected item, the lookup is made with an empty string.
        if (deviceViewModel == null)
            deviceViewModel = _deviceManagerService.GetUsbDeviceViewModelByMenuItemId(navigationViewItem?.Id ?? string.Empty);

        // On failure the page reports an error and returns to the device list. `_isInitialized`
        // stays false, so the next navigation here tries again.
        if (deviceViewModel == null)
        {
            _snackbarService.Show("Error", "Device not found!", ControlAppearance.Danger);
            _navigationService.Navigate("AllDevices");
            return;
        }
            
        _navigationService.GetNavigationControl().HeaderVisibility = Visibility.Collapsed;
            
        // Set before the await, so a navigation that arrives while Initialize is still running
        // returns early instead of repeating setup and the event subscriptions.
        _isInitialized = true;
            
        ViewModel.DeviceViewModel = deviceViewModel;
            
        await ViewModel.Initialize(_progress, _appDialogService);
        // From here on, bindings resolve against the page, which exposes ViewModel, the labels and
        // ClutchModePreviewIsVisible.
        DataContext = this;
            
        // The subscriptions happen only once because `_isInitialized` guards them; the adapter
        // must exist once Initialize completes.
        ViewModel.SimOsUsbDeviceAdapter.TearDown += SimOsUsbDeviceAdapterOnTearDown;
        ViewModel.SimOsUsbDeviceAdapter.RegisterEncoders += SimOsUsbDeviceAdapterOnRegisterEncoders;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the lambda synchronously on the UI thread and hands back its
    /// completed task, so the encoder control is updated before the adapter's await finishes.
    /// </summary>
    private Task SimOsUsbDeviceAdapterOnRegisterEncoders(int arg)
    {
        return Dispatcher.Invoke(() =>
        {
            EncoderSettingsControl.EncoderCount = arg;
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// When the adapter tears down, the user is sent back to the device list on the UI thread.
    /// </summary>
    private Task SimOsUsbDeviceAdapterOnTearDown()
    {
        Dispatcher.Invoke(() => _navigationService.Navigate("AllDevices"));
        return Task.CompletedTask;
    }

    public void OnNavigatedFrom()
    {
        
    }

    /// <summary>
    /// Runs on every selection change, the first assignment included, so the current mode is sent
    /// to the device once the page is initialized.
    /// </summary>
    private void ClutchModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }

        // The value is read here on the UI thread because controls cannot be read from the
        // Task.Run worker.
        var selectedClutchMode = (ClutchMode)ClutchModeComboBox.SelectedValue;
        // Every mode except Button shows the clutch preview.
        ClutchModePreviewIsVisible = selectedClutchMode != ClutchMode.Button;
        
        // The returned task is not awaited, so the handler returns at once while the write
        // continues in the background.
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetClutchModeAsync(selectedClutchMode));
    }

    private void MasterClutchComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }

        // An empty RemovedItems list means a first selection, such as one set by binding, rather
        // than a change by the user, so nothing is written.
        if (e.RemovedItems.Count == 0)
        {
            return;
        }

        var selectedClutch = (Clutch)MasterClutchComboBox.SelectedValue;
        
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetMasterClutchAsync(selectedClutch));
    }

    private void ApplyDeadzoneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }

        // Empty boxes count as 0. The byte casts drop fractions, so 12.7 becomes 12.
        var clutch1DzMin = LeftClutchLowerDeadzone.Value ?? 0;
        var clutch1DzMax = LeftClutchUpperDeadzone.Value ?? 0;
        var clutch2DzMin = RightClutchLowerDeadzone.Value ?? 0;
        var clutch2DzMax = RightClutchUpperDeadzone.Value ?? 0;

        // The left clutch is written first and then the right, one after the other within the same
        // background task.
        Task.Run(async () =>
        {
            await ViewModel.SimOsUsbDeviceAdapter.SetDeadzonesAsync(Clutch.Left, (byte)clutch1DzMin,
                (byte)clutch1DzMax);
            await ViewModel.SimOsUsbDeviceAdapter.SetDeadzonesAsync(Clutch.Right, (byte)clutch2DzMin,
                (byte)clutch2DzMax);
        });
    }
    
    private void ApplyBitePointButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        // BitePoint holds the value last stored by the slider or number box handlers; it is
        // captured here before the write is sent.
        var bitePoint = ViewModel.SimOsUsbDeviceAdapter.BitePoint;
        
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetBitePointAsync(bitePoint));
    }

    private void EnterDfuButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetEnterDfuAsync());
    }

    private void WheelTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        if (e.RemovedItems.Count == 0)
        {
            return;
        }
        
        var selectedWheelType = (WheelType)WheelTypeComboBox.SelectedValue;
        
        // Unknown and the wheel's current type are both skipped, so SetDeviceVersionAsync is
        // called only for a real change to a known type.
        if(selectedWheelType == WheelType.Unknown)
        {
            return;
        }
        
        if(selectedWheelType == ViewModel.SimOsUsbDeviceAdapter.Wheel.WheelType)
        {
            return;
        }

        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetDeviceVersionAsync(selectedWheelType));
    }

    private void BitePointNumberBox_OnValueChanged(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        // Only the adapter's property is updated here; the device itself is written when Apply is
        // clicked.
        ViewModel.SimOsUsbDeviceAdapter.BitePoint = BitePointNumberBox.Value;
    }

    private void BitePointSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        ViewModel.SimOsUsbDeviceAdapter.BitePoint = BitePointSlider.Value;
        // Copies the slider value into the number box so that both controls show the same bite
        // point.
        BitePointNumberBox.Value = BitePointSlider.Value;
    }

    private void PulseWidthNumberBox_OnValueChanged(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        ViewModel.SimOsUsbDeviceAdapter.PulseWidth = PulseWidthNumberBox.Value;
    }

    private void PulseWithSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        ViewModel.SimOsUsbDeviceAdapter.PulseWidth = PulseWithSlider.Value;
        // Keeps the number box in step with the slider, the same way as for the bite point.
        PulseWidthNumberBox.Value = PulseWithSlider.Value;
    }

    private void ApplyPulseWidthButton_OnClickButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        var pulseWidth = ViewModel.SimOsUsbDeviceAdapter.PulseWidth;
        
        // Sends the stored pulse width; moving the slider or number box alone writes nothing to
        // the device.
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetPulseWidthAsync(pulseWidth));
    }

    private void ApplyEncoderModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        // Reads the mode the adapter currently holds and sends it as it is.
        var encoderMode = ViewModel.SimOsUsbDeviceAdapter.EncoderPushButtonActivationMode;
        
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetEncoderModeAsync(encoderMode));
    }

    private void LedBrightnessComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        // A cleared selection gives a null SelectedValue, and unboxing that to LedBrightness would
        // throw.
        if (LedBrightnessComboBox.SelectedValue == null)
        {
            return;
        }
        
        var selectedLedBrightness = (LedBrightness)LedBrightnessComboBox.SelectedValue;
        
        Task.Run(async () => await ViewModel.SimOsUsbDeviceAdapter.SetLedBrightnessAsync(selectedLedBrightness));
    }
    
    
    #region Firmware Update Notification
    
    /// <summary>
    /// Needs only the adapter and its device, not `_isInitialized`.
    /// </summary>
    private async void CopySerialNumberButtonOnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SimOsUsbDeviceAdapter?.Device == null)
        {
            return;
        }
        
        Clipboard.SetText(ViewModel.SimOsUsbDeviceAdapter.Device.SerialNumber);
        _snackbarService.Show("Copied", "Serial number copied to clipboard!", ControlAppearance.Success);
    }
    
    private async void DeviceInfoFirmwareUpdateButtonOnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        // The update manager receives the adapter's interaction service and progress sink before
        // the prompt is shown; OnLoaded repeats this same wiring.
        ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager.SetDeviceInteractionService(ViewModel.SimOsUsbDeviceAdapter.DeviceInteractionService);
        ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager.SetProgress(ViewModel.SimOsUsbDeviceAdapter.Progress);
        var result = await ViewModel.SimOsUsbDeviceAdapter.AppDialogService.ShowUpdatePromptAsync(
            ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager);

        // The prompt result is a nullable bool; only an explicit true opens the update window, as
        // a modal dialog owned by the main window.
        if (result == true)
        {
            var firmwareUpdateWindow =
                new AutomaticFirmwareUpdateWindow(ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager);
            firmwareUpdateWindow.Owner = Application.Current.MainWindow;
            firmwareUpdateWindow.ShowDialog();
            
        }
    }

    /// <summary>
    /// Can run before navigation has set up the adapter, and returns if it is still null.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SimOsUsbDeviceAdapter == null)
        {
            return;
        }
        
        if (ViewModel.SimOsUsbDeviceAdapter.IsUpdateAvailable)
        {
            ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager.SetDeviceInteractionService(ViewModel.SimOsUsbDeviceAdapter.DeviceInteractionService);
            ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager.SetProgress(ViewModel.SimOsUsbDeviceAdapter.Progress);
            // NotifiedDeviceUpdate is set whatever the user answers, so the automatic prompt
            // appears at most once per adapter. The firmware button can still open the prompt
            // later.
            if (!ViewModel.SimOsUsbDeviceAdapter.NotifiedDeviceUpdate)
            {
                var result = await ViewModel.SimOsUsbDeviceAdapter.AppDialogService.ShowUpdatePromptAsync(
                    ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager);
                
                ViewModel.SimOsUsbDeviceAdapter.NotifiedDeviceUpdate = true;
                if (result == true)
                {
                    var firmwareUpdateWindow =
                        new AutomaticFirmwareUpdateWindow(ViewModel.SimOsUsbDeviceAdapter.SimOsFirmwareUpdateManager);
                    firmwareUpdateWindow.Owner = Application.Current.MainWindow;
                    firmwareUpdateWindow.ShowDialog();
            
                }
            }
        }
    }
    #endregion
    
    #region INotifyPropertyChanged Notifications
    
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling member when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// Returns false without raising PropertyChanged when the new value equals the field under the
    /// type's default comparer; otherwise it stores the value, raises the event and returns true.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    
    #endregion
}
