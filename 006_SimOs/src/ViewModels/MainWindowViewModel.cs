/*
 * Keeps the main window's sidebar in step with the device manager's device list and routes info
 * bar actions, recovery notices and diagnostic export through the task dialog service. The
 * constructor subscribes to three device manager events and builds a navigation item for each
 * device already present; later list changes arrive in DeviceCardsOnCollectionChanged, which
 * rebuilds items on the UI dispatcher. Devices with an empty Link never get an item. Each
 * generated item's Id is written back into its device's MenuItemId, and both removal lookups and
 * automatic navigation match items to devices through that value.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Converters;
using SimOs.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Diagnostics;
using SimOs.Core.Installer;
using SimOs.Helpers;
using SimOs.Resources.Strings;
using SimOs.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;
namespace SimOs.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;
    private readonly IDiagnosticBundleExporter _diagnosticBundleExporter;
    private readonly IFolderOpener _folderOpener;
    /// <summary>
    /// Holds null when no SafeModeState is supplied; IsSafeMode reads it through ?. and falls back
    /// to false.
    /// </summary>
    private readonly SafeModeState _safeModeState;
    /// <summary>
    /// Holds null when not supplied; OnWheelArrivedInRecovery reads it through ?. so a missing
    /// instance means no arrival counts as deliberate.
    /// </summary>
    private readonly IDeliberateRecoveryTrips _recoveryTrips;
    /// <summary>
    /// One shared converter instance serves every Forget Device binding, inverting Connected so the
    /// menu item is enabled only while the device is disconnected.
    /// </summary>
    private static readonly InverseBooleanConverter InverseConverter = new();

    // Field to track if DataContext (ApplicationCore) has been set
    private bool _isInitialized = false;

    /// <summary>
    /// The generated property also raises HasDevices when the service instance is replaced; changes
    /// inside its Devices collection are reported separately by DeviceCardsOnCollectionChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDevices))]
    private IDeviceManagerService _deviceManagerService;

    [ObservableProperty]
    private ApplicationCore _applicationCore;
    [ObservableProperty]
    private string _applicationTitle = string.Empty;
    /// <summary>
    /// One entry per device with a non-empty Link. It is filled in the constructor and later
    /// changed only inside the dispatcher callback of DeviceCardsOnCollectionChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<INavigationViewItem> _deviceNavigationViewItems = [];
    [ObservableProperty]
    private INavigationViewItem _previouslySelectedItem;
    [ObservableProperty]
    private ObservableCollection<Wpf.Ui.Controls.MenuItem> _trayMenuItems = [];

    [ObservableProperty]
    private TaskDialogService? _taskDialogService;

    public InstallationStepRegistry StepRegistry { get; }
    public UpdateCheckService UpdateCheckService { get; }
    public SimOs.ViewModels.Catalog.CatalogNavigationViewModel? CatalogNavigation { get; }
    public SidebarLastInputViewModel? LastInput { get; }
    public SidebarTelemetrySourceViewModel? TelemetrySource { get; }
    public OnlineFeatures? OnlineFeatures { get; }
    public AccountTitleBarViewModel? AccountTitleBar { get; }
    public bool IsManufacturingMode { get; }
    /// <summary>
    /// Reports false when no safe mode state was injected.
    /// </summary>
    public bool IsSafeMode => _safeModeState?.IsActive ?? false;

    public MainWindowViewModel(
        IDeviceManagerService deviceManagerService,
        ApplicationCore applicationCore,
        INavigationService navigationService,
        TaskDialogService taskDialogService,
        InstallationStepRegistry stepRegistry,
        UpdateCheckService updateCheckService,
        IDiagnosticBundleExporter diagnosticBundleExporter,
        IFolderOpener folderOpener,
        SafeModeState? safeModeState = null,
        SimOs.ViewModels.Catalog.CatalogNavigationViewModel? catalogNavigation = null,
        SimOs.Core.ManufacturingModeSetting? manufacturingMode = null,
        SimOs.Core.WheelCheck.WheelCheckFirstConnectPrompt? wheelCheckFirstConnectPrompt = null,
        OnlineFeatures? onlineFeatures = null,
        IDeliberateRecoveryTrips? recoveryTrips = null,
        SidebarLastInputViewModel? lastInput = null,
        SidebarTelemetrySourceViewModel? telemetrySource = null,
        AccountTitleBarViewModel? accountTitleBar = null)
    {
        AccountTitleBar = accountTitleBar;
        LastInput = lastInput;
        TelemetrySource = telemetrySource;
        _recoveryTrips = recoveryTrips!;
        OnlineFeatures = onlineFeatures;
        // A missing manufacturing setting counts as disabled.
        IsManufacturingMode = manufacturingMode?.IsEnabled ?? false;
        // The first-connect prompt is started here, as soon as it is supplied, independent of the
        // rest of the set-up.
        wheelCheckFirstConnectPrompt?.Start();
        CatalogNavigation = catalogNavigation;
        _navigationService = navigationService;
        _safeModeState = safeModeState!;
        _diagnosticBundleExporter = diagnosticBundleExporter;
        _folderOpener = folderOpener;
        // On a new instance the flag is still false, so this block runs; InitializeViewModel sets
        // it at the end.
        if (!_isInitialized)
        {
            ApplicationCore = applicationCore;
            TaskDialogService = taskDialogService;
            StepRegistry = stepRegistry;
            UpdateCheckService = updateCheckService;

            // Update device manager
            DeviceManagerService = deviceManagerService;
            DeviceManagerService.Devices.CollectionChanged += DeviceCardsOnCollectionChanged;
            DeviceManagerService.TriggerAutomaticNavigation += OnTriggerAutomaticNavigation;
            DeviceManagerService.WheelArrivedInRecovery += OnWheelArrivedInRecovery;
            // Add existing devices
            foreach (var d in DeviceManagerService.Devices)
            {
                // Without a Link there is no page type to map to, so the device gets no sidebar
                // entry.
                if (string.IsNullOrEmpty(d.Link))
                {
                    continue;
                }
                var newItem = GenerateDeviceNavigationViewItem(d);
                DeviceNavigationViewItems.Add(newItem);
            }


            InitializeViewModel();
            // Raised explicitly after seeding so bindings pick up the filled list.
            OnPropertyChanged(nameof(DeviceNavigationViewItems));
        }
    }

    // Cancel background task - user has backgrounded this so odds are they aren't exactly interested in seeing it ongoing
    [RelayCommand]
    private void CancelTask()
    {
        TaskDialogService.CancelBackground();
    }

    // Expand to foreground
    [RelayCommand]
    private void ExpandTask()
    {
        TaskDialogService.ExpandToForeground();
    }

    [RelayCommand]
    private void RestartNormally()
    {
        ApplicationCore.RestartNormally();
    }

    [RelayCommand]
    private void InvokeInfoBarAction()
    {
        // The info bar's own action runs when one is set and can execute; a null command or one
        // whose CanExecute is false falls back to bringing the background task to the foreground.
        var action = TaskDialogService.InfoBarActionCommand;
        if (action != null && action.CanExecute(null))
        {
            action.Execute(null);
        }
        else
        {
            ExpandTask();
        }
    }

    internal void OnWheelArrivedInRecovery(RecoveryArrival arrival)
    {
        // A wheel CheckWheel just took out on purpose lands in Recovery too; silence the nudge for it
        if (_recoveryTrips?.IsDeliberate(arrival.Device.PersistentId, arrival.SerialNumber) == true)
        {
            return;
        }

        // The action button runs ExportRecoveryDiagnosticsCommand, the command generated from
        // ExportRecoveryDiagnosticsAsync below.
        TaskDialogService.ShowInfoBar(
            ShellStrings.RecoveryNotice_Title,
            string.Format(CultureInfo.CurrentUICulture, ShellStrings.RecoveryNotice_Message_Format, arrival.WheelName),
            InfoBarSeverity.Warning,
            ShellStrings.RecoveryNotice_ExportAction,
            ExportRecoveryDiagnosticsCommand,
            isClosable: true);
    }

    [RelayCommand]
    private async Task ExportRecoveryDiagnosticsAsync()
    {
        try
        {
            // Export runs without cancellation; any exception from it or from the follow-up steps
            // is shown as an error info bar with the exception message instead of leaving the
            // command.
            var bundlePath = await _diagnosticBundleExporter.ExportDiagnosticBundleAsync(null, null, CancellationToken.None);
            TaskDialogService.ShowInfoBar(
                ShellStrings.RecoveryNotice_Exported_Title,
                string.Format(CultureInfo.CurrentUICulture, ShellStrings.RecoveryNotice_Exported_Message_Format, bundlePath),
                InfoBarSeverity.Success,
                isClosable: true);
            // The containing folder is opened only when it can be resolved and exists; for example
            // a bundle path of C:\logs\bundle.zip opens C:\logs.
            var folder = Path.GetDirectoryName(bundlePath);
            if (folder != null && Directory.Exists(folder))
            {
                _folderOpener.OpenFolder(folder);
            }
        }
        catch (Exception ex)
        {
            TaskDialogService.ShowInfoBar(
                ShellStrings.RecoveryNotice_ExportFailed_Title,
                ex.Message,
                InfoBarSeverity.Error,
                isClosable: true);
        }
    }

    /// <summary>Nudges an existing install toward the new auto-navigate setting (on, once per install).</summary>
    internal void ShowAutoNavigateToDeviceMigrationNotice()
    {
        TaskDialogService.ShowInfoBar(
            SettingsStrings.AutoNavigateMigration_Title,
            SettingsStrings.AutoNavigateMigration_Message,
            InfoBarSeverity.Informational,
            isClosable: true);
        // ShowInfoBar is called here without an action, so the button text and command are
        // assigned directly afterwards; InvokeInfoBarAction then runs this command when the button
        // is used.
        TaskDialogService.InfoBarActionButtonText = SettingsStrings.AutoNavigateMigration_Action;
        TaskDialogService.InfoBarActionCommand = OpenAutoNavigateToDeviceSettingCommand;
    }

    [RelayCommand]
    private void OpenAutoNavigateToDeviceSetting()
    {
        // Navigates to the settings page first, then closes the info bar.
        _navigationService.Navigate(typeof(Views.Pages.SettingsPage));
        TaskDialogService.IsInfoBarOpen = false;
    }

    /// <summary>
    /// Reads the live count, so it is true as soon as any device exists, including ones with no
    /// Link and therefore no sidebar item.
    /// </summary>
    public bool HasDevices => DeviceManagerService.Devices.Count > 0;

    /// <summary>
    /// Get or set whether this navigation view is visible. Changes made for this view will persist in the configuration script.
    /// </summary>
    public bool IsNavigationRailOpen
    {
        // With no configuration loaded the rail is treated as open.
        get => (ApplicationCore.AppConfiguration?.IsNavigationRailOpen ?? true);
        set
        {
            // Writes are dropped when no configuration exists or the value is unchanged, so no
            // change notification is raised in those cases.
            if (ApplicationCore.AppConfiguration is not { } appConfiguration || appConfiguration.IsNavigationRailOpen == value)
            {
                return;
            }
            appConfiguration.IsNavigationRailOpen = value;
            OnPropertyChanged();
        }
    }

    private void OnTriggerAutomaticNavigation()
    {
        // Only perform automatic navigation if the user has enabled it.
        if (ApplicationCore.AppConfiguration?.AutoNavigateToDevice != true)
        {
            return;
        }

        // Maps each sidebar item back to its device through the MenuItemId assigned in
        // GenerateDeviceNavigationViewItem and keeps only items whose device is connected.
        var targetDeviceNavigationItems = DeviceNavigationViewItems
            .Where(item =>
            {
                var deviceViewModel = DeviceManagerService.GetUsbDeviceViewModelByMenuItemId(item.Id);
                return deviceViewModel is { Connected: true };
            })
            .ToList();

        // Navigation happens only when exactly one connected device is found; with two connected
        // wheels the count is 2 and nothing happens, and with none there is no target.
        if (targetDeviceNavigationItems.Count == 1)
        {
            var targetItem = targetDeviceNavigationItems[0];
            // Passes the item's TargetDataContext, the DeviceViewModel given when the item was
            // built, along with its Id.
            _navigationService.GetNavigationControl().Navigate(targetItem.Id, targetItem.TargetDataContext);
        }
    }

    private void DeviceCardsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Invoke is synchronous, so the thread raising the change waits until the sidebar list has
        // been updated on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems!.Cast<DeviceViewModel>())
                    {
                        if (string.IsNullOrEmpty(item.Link))
                        {
                            continue;
                        }

                        var newItem = GenerateDeviceNavigationViewItem(item);
                        DeviceNavigationViewItems.Add(newItem);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems!.Cast<DeviceViewModel>())
                    {
                        // For a device that never got an item (empty Link) this finds null, and
                        // Remove then finds nothing and leaves the list unchanged.
                        var correspondingItem = FindCorrespondingNavigationItem(item);
                        DeviceNavigationViewItems.Remove(correspondingItem);
                    }
                    break;
                // Replaced devices lose their old items and get new ones appended at the end, so
                // their position in the sidebar can change.
                case NotifyCollectionChangedAction.Replace:
                    foreach (var item in e.OldItems!.Cast<DeviceViewModel>())
                    {
                        var correspondingItem = FindCorrespondingNavigationItem(item);
                        DeviceNavigationViewItems.Remove(correspondingItem);
                    }

                    foreach (var item in e.NewItems!.Cast<DeviceViewModel>())
                    {
                        if (string.IsNullOrEmpty(item.Link))
                        {
                            continue;
                        }

                        var newItem = GenerateDeviceNavigationViewItem(item);
                        DeviceNavigationViewItems.Add(newItem);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Reset carries no item lists, so the sidebar is rebuilt from the full current
                    // Devices collection.
                    DeviceNavigationViewItems.Clear();
                    foreach (var deviceViewModel in DeviceManagerService.Devices)
                    {
                        if (string.IsNullOrEmpty(deviceViewModel.Link))
                        {
                            continue;
                        }

                        var newItem = GenerateDeviceNavigationViewItem(deviceViewModel);
                        DeviceNavigationViewItems.Add(newItem);
                    }
                    break;
            }
            // Raised after every action, including Move, which no case handles and which leaves
            // the list unchanged.
            OnPropertyChanged(nameof(DeviceNavigationViewItems));
            OnPropertyChanged(nameof(HasDevices));
        });
    }

    // item.Id (guid) is the key in the device link to navigate items. The device list also maps to NavItems on id
    private INavigationViewItem FindCorrespondingNavigationItem(DeviceViewModel oldItem)
    {
        // Returns null when no item carries the device's MenuItemId.
        var existingItem =
            DeviceNavigationViewItems.FirstOrDefault(x => x.Id == oldItem.MenuItemId);
        return existingItem;
    }

    private static NavigationViewItem GenerateDeviceNavigationViewItem(DeviceViewModel newItem)
    {
        // The page type comes from the device's Link through NameToPageTypeConverter, and the
        // device itself is passed as the item's target data context.
        var navItem = new NavigationViewItem(null, null, NameToPageTypeConverter.Convert(newItem.Link), newItem);
        // This Id is the key that FindCorrespondingNavigationItem and automatic navigation use;
        // building a new item for the same device overwrites it.
        newItem.MenuItemId = navItem.Id;

        navItem.NavigationCacheMode = NavigationCacheMode.Enabled;
        navItem.DataContext = newItem;
        // FindResource throws when the template resource cannot be found, so item creation depends
        // on that key being present in application resources.
        navItem.Template = (ControlTemplate)Application.Current.FindResource("DeviceCardNavigationViewItemTemplate");
        var deviceForgetMenuItem = new System.Windows.Controls.MenuItem
        {
            Header = "Forget Device"
        };

        // The Forget Device item follows Connected through the inverse converter: enabled when
        // disconnected, disabled when connected.
        deviceForgetMenuItem.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(DeviceViewModel.Connected))
        {
            Source = newItem,
            Converter = InverseConverter,
        });

        deviceForgetMenuItem.Click += async (_, _) =>
        {
            try
            {
                // Devices without a persistent id cannot be forgotten, so the click does nothing
                // for them.
                if (newItem.PersistentId is not { } persistentId) return;

                // Services are resolved at click time, and the click is abandoned if either one
                // cannot be resolved.
                var dialog = App.GetService<IAppDialogService>();
                var deviceManager = App.GetService<IDeviceManagerService>();
                if (dialog == null || deviceManager == null) return;

                bool confirmed = await dialog.ShowForgetDeviceConfirmationAsync(
                    newItem.DisplayName ?? "Unknown Device");

                // Connected is checked again after the dialog, because the device may have
                // reconnected while the user was confirming.
                if (confirmed && !newItem.Connected)
                    await deviceManager.ForgetDeviceAsync(persistentId);
            }
            catch (Exception)
            {
            }
        };

        // Each item gets its own context menu holding only the Forget Device entry.
        navItem.ContextMenu = new System.Windows.Controls.ContextMenu();
        navItem.ContextMenu.Items.Add(deviceForgetMenuItem);

        return navItem;
    }

    private void InitializeViewModel()
    {
        // Marks construction as done; the constructor reads this flag before running its set-up
        // block.
        _isInitialized = true;
    }
}
