using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Models.Enums;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.State;
using SimOs.Core.Diagnostics;
using SimOs.Core.Display;
using SimOs.Core.Installer;
using SimOs.Core.Localization;
using SimOs.Core;
using SimOs.Core.TaskDialog;
using SimOs.Core.Troubleshooting;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Models;
using SimOs.Views.Pages.Device;
using Wpf.Ui;
using FirmwareGateStatus = SimOs.Core.Devices.FirmwareGate.FirmwareGateStatus;
using IFirmwareGate = SimOs.Core.Devices.FirmwareGate.IFirmwareGate;

namespace SimOs.ViewModels
{
    /// <summary>
    /// <para>
    /// ViewModel for the unified Device page.
    /// Handles universal device concerns: identification, metadata, renaming.
    /// </para>
    /// <para>
    /// Universal commands (Rename, Confirm) work on any Device regardless of type.
    /// Type-specific sections (LED, Display, Diagnostics) are in separate ViewModels.
    /// </para>
    /// </summary>
    [ServiceRegistration(Lifetime.Transient, false)]
    public partial class UnifiedDevicePageViewModel : ViewModelBase
    {
        private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Application.Current.Dispatcher;
        private readonly IComponentUpdateService _componentUpdateService;
        private readonly ITaskDialogService _taskDialogService;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly IDevicePersistence _devicePersistence;
        private readonly IFirmwareGate _firmwareGate;
        private readonly INavigationService _navigationService;
        private readonly ApplicationCore? _applicationCore;
        private readonly SimOs.Core.Diagnostics.ExitReasonRecorder? _exitReasons;
        private readonly IDeliberateRecoveryTrips? _recoveryTrips;
        private readonly ILedSourceSwitcher? _ledSourceSwitcher;
        private SimOs.Core.Display.OutputOwnershipState? _ownership;
        private CancellationTokenSource? _gateRefreshCts;
        private bool _gateSubscribed;
        private bool _appConfigSubscribed;

        /// <summary>
        /// Completes when the gate evaluation for the current adapter finishes (test seam).
        /// Null before an adapter is assigned; cancelled and replaced on adapter change/detach.
        /// </summary>
        internal Task? GateRefreshTask { get; private set; }

        /// <summary>Retry interval while the gate shows Checking (default 3 s).</summary>
        internal TimeSpan GateRetryInterval { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>Seam for tests to inject a fake OutputOwnershipState.</summary>
        internal Func<IUsbDeviceAdapter, SimOs.Core.Display.OutputOwnershipState> OwnershipFactory { get; set; }
            = SimOs.Core.Display.OutputOwnershipState.For;

        // ── Construction ───────────────────────────────────────────────────────

        public UnifiedDevicePageViewModel(
            IDeviceManagerService deviceManagerService,
            INavigationService navigationService,
            IDevicePersistence devicePersistence,
            IFirmwareGate firmwareGate,
            IComponentUpdateService componentUpdateService,
            ITaskDialogService taskDialogService,
            ApplicationCore? applicationCore = null,
            ExitReasonRecorder? exitReasons = null,
            IDeliberateRecoveryTrips? recoveryTrips = null,
            ILedSourceSwitcher? ledSourceSwitcher = null)
        {
            _ledSourceSwitcher = ledSourceSwitcher;
            _recoveryTrips = recoveryTrips;
            if (_recoveryTrips != null)
            {
                _recoveryTrips.Changed += OnRecoveryTripsChanged;
            }
            _exitReasons = exitReasons;

            _deviceManagerService = deviceManagerService;
            _navigationService = navigationService;
            _devicePersistence = devicePersistence;
            _firmwareGate = firmwareGate;

            // Inject services for firmware update via TaskDialog flow
            _componentUpdateService = componentUpdateService;
            _taskDialogService = taskDialogService;
            _applicationCore = applicationCore;

            // Subscribe to Firmware Gate status changes (fires only on wall state transitions)
            _firmwareGate.StatusChanged += OnFirmwareGateStatusChanged;
            _gateSubscribed = true;

            // Register EnumDisplayNames resources for label localization
            EnumDisplayNames.Register(DeviceHubStrings.ResourceManager);

            // Subscribe to telemetry preference changes so IsTelemetryProcessingEnabled
            // refreshes when the user toggles the TelemetryToggle on the Troubleshooting page.
            AppConfiguration? appConfig = _applicationCore?.AppConfiguration;
            if (appConfig != null)
            {
                appConfig.PropertyChanged += OnAppConfigPropertyChanged;
                _appConfigSubscribed = true;
            }
        }

        // ── Device identification ──────────────────────────────────────────────

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnected))]
        [NotifyPropertyChangedFor(nameof(IsDisconnected))]
        [NotifyPropertyChangedFor(nameof(IsDfuMode))]
        [NotifyPropertyChangedFor(nameof(IsRecoveryMode))]
        [NotifyPropertyChangedFor(nameof(ShowRecoveryNotice))]
        [NotifyPropertyChangedFor(nameof(IsReadingLegacySettings))]
        [NotifyPropertyChangedFor(nameof(IsUnidentifiedDfuDevice))]
        [NotifyPropertyChangedFor(nameof(IsPositionalMatch))]
        [NotifyPropertyChangedFor(nameof(ShowGeneralCard))]
        [NotifyPropertyChangedFor(nameof(ShowLedCard))]
        [NotifyPropertyChangedFor(nameof(ShowDisplayCard))]
        [NotifyPropertyChangedFor(nameof(ShowPowerCard))]
        [NotifyPropertyChangedFor(nameof(ShowInputTestCard))]
        [NotifyPropertyChangedFor(nameof(ShowDiagnosticsCard))]
        [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
        [NotifyPropertyChangedFor(nameof(ModelDisplayText))]
        [NotifyPropertyChangedFor(nameof(SerialNumberDisplay))]
        [NotifyPropertyChangedFor(nameof(SerialDisplayText))]
        [NotifyPropertyChangedFor(nameof(CanCopySerialNumber))]
        [NotifyPropertyChangedFor(nameof(LastSeenDisplayText))]
        private DeviceViewModel? _deviceViewModel;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FirmwareVersion))]
        [NotifyPropertyChangedFor(nameof(FirmwareDisplayText))]
        [NotifyPropertyChangedFor(nameof(BodySerialDisplayText))]
        [NotifyPropertyChangedFor(nameof(SupportsLed))]
        [NotifyPropertyChangedFor(nameof(SupportsDashboard))]
        [NotifyPropertyChangedFor(nameof(SupportsUltraLink))]
        [NotifyPropertyChangedFor(nameof(ShowLedCard))]
        [NotifyPropertyChangedFor(nameof(ShowDisplayCard))]
        [NotifyPropertyChangedFor(nameof(ShowPowerCard))]
        [NotifyPropertyChangedFor(nameof(ShowUltraLinkCard))]
        [NotifyPropertyChangedFor(nameof(CanEditNickname))]
        [NotifyPropertyChangedFor(nameof(SerialNumberDisplay))]
        [NotifyPropertyChangedFor(nameof(SerialDisplayText))]
        [NotifyPropertyChangedFor(nameof(CanCopySerialNumber))]
        [NotifyPropertyChangedFor(nameof(CanRecheckFirmware))]
        [NotifyCanExecuteChangedFor(nameof(RecheckFirmwareCommand))]
        private IUsbDeviceAdapter? _deviceAdapter;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsContentVisible))]
        [NotifyPropertyChangedFor(nameof(IsWallVisible))]
        [NotifyPropertyChangedFor(nameof(IsCheckingFirmware))]
        private bool _isWalled;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsContentVisible))]
        [NotifyPropertyChangedFor(nameof(IsWallVisible))]
        [NotifyPropertyChangedFor(nameof(IsCheckingFirmware))]
        private DevicePageSection? _selectedSection;

        /// <summary>Content is visible unless the wall is blocking the current UI state.</summary>
        public bool IsContentVisible => !IsWalled || SelectedSection == DevicePageSection.Firmware;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWallVisible))]
        [NotifyPropertyChangedFor(nameof(IsCheckingFirmware))]
        private FirmwareGateStatus? _walledStatus;

        /// <summary>Wall card visibility: walled and not on the Firmware sub-page.</summary>
        public bool IsWallVisible => IsWalled && !IsFirmwarePending && SelectedSection != DevicePageSection.Firmware;

        /// <summary>Checking card visibility: walled with Checking reason and not on the Firmware sub-page.</summary>
        public bool IsCheckingFirmware => IsFirmwarePending && SelectedSection != DevicePageSection.Firmware;

        /// <summary>
        /// The Checking card and the wall card are mutually exclusive. A PendingFirmware verdict
        /// shows the checking card, and any other walled reason shows the wall.
        /// </summary>
        private bool IsFirmwarePending =>
            IsWalled && WalledStatus?.Reason == FirmwareGateReason.PendingFirmware;

        // Computed properties - based on DeviceAdapter, not DeviceViewModel
        public string? FirmwareVersion => DeviceAdapter switch
        {
            DfuUsbDeviceAdapter => "DFU Mode",
            BootloaderUsbDeviceAdapter => "Bootloader Mode",
            RecoveryUsbDeviceAdapter => DeviceHubStrings.Recovery_FirmwareLabel,
            UsbDeviceAdapterBase adapter => adapter.FirmwareVersion ?? string.Empty,
            _ => string.Empty
        };

        /// <summary>
        /// A missing view model or connection state is shown as Disconnected rather than blank.
        /// </summary>
        public string? ConnectionStatusText =>
            DeviceViewModel?.ConnectionState is null
                ? EnumDisplayNames.Get(DeviceConnectionState.Disconnected)
                : EnumDisplayNames.Get(DeviceViewModel.ConnectionState);

        public string? ModelDisplayText =>
            DeviceViewModel?.Name is { Length: > 0 } name
                ? string.Format(CultureInfo.CurrentCulture, DeviceHubStrings.Header_Model_Format, name)
                : null;

        public string? FirmwareDisplayText =>
            FirmwareVersion is { Length: > 0 } firmware
                ? string.Format(CultureInfo.CurrentCulture, DeviceHubStrings.Header_Firmware_Format, firmware)
                : null;

        public string? BodySerialDisplayText =>
            DeviceAdapter is SimOsUsbDeviceAdapter { BodySerial: { Length: > 0 } serial }
                ? string.Format(CultureInfo.CurrentCulture, DeviceHubStrings.Header_BodySerial_Format, serial)
                : null;

        /// <summary>
        /// LED-source badge: null unless the device is on the forced SimHub policy,
        /// otherwise the source word.
        /// </summary>
        public string? LedSourceDisplayText =>
            _ownership?.LedSource != LedSourceMode.ForceSimHub
                ? null
                : IsLedSourceSimHubStopped
                    ? DeviceHubStrings.Header_LedSource_SimHubStopped
                    : DeviceHubStrings.Header_LedSource_SimHub;

        /// <summary>
        /// True while the explicit policy is SimHub but SimHub is not running —
        /// the state that gates the one-click fallback and the all-stop exit prompt.
        /// </summary>
        public bool IsLedSourceSimHubStopped =>
            _ownership is { LedSource: LedSourceMode.ForceSimHub, IsSimHubRunning: false };

        /// <summary>One-click, non-destructive switch to the SimOS source (§3.9).</summary>
        [RelayCommand(CanExecute = nameof(IsLedSourceSimHubStopped))]
        private async Task SwitchLedSourceToSimOsAsync()
        {
            // The adapter is captured before the await so the switch targets the device shown when
            // the user clicked. The switcher is resolved from the container when none was
            // injected, and the call does nothing if neither exists.
            IUsbDeviceAdapter? adapter = DeviceAdapter;
            ILedSourceSwitcher? switcher = _ledSourceSwitcher ?? App.GetService<ILedSourceSwitcher>();
            if (adapter is null || switcher is null)
            {
                return;
            }

            await switcher.SwitchAsync(adapter.Id, LedSourceMode.ForceSimOs);
        }

        /// <summary>
        /// The device serial for copy output, falling back to the device UUID:
        /// null when neither is known, so callers can check truthiness instead
        /// of comparing against a sentinel string.
        /// </summary>
        public string? SerialNumberDisplay =>
            DeviceAdapter?.Device?.SerialNumber is { Length: > 0 } serial
                ? serial
                : DeviceViewModel?.DeviceUuid;

        public bool CanCopySerialNumber =>
            !string.IsNullOrEmpty(SerialNumberDisplay);

        /// <summary>
        /// Never null: an unknown ID shows the unavailable word inside the same format.
        /// </summary>
        public string? SerialDisplayText =>
            string.Format(
                CultureInfo.CurrentCulture,
                DeviceHubStrings.Header_DeviceId_Format,
                !string.IsNullOrEmpty(SerialNumberDisplay) ? SerialNumberDisplay : DeviceHubStrings.Header_DeviceIdUnavailable);

        public string? LastSeenDisplayText =>
            string.Format(
                CultureInfo.CurrentCulture,
                DeviceHubStrings.Header_LastSeen_Format,
                DeviceViewModel?.LastSeen is { } seen
                    ? seen.ToString("g", CultureInfo.CurrentCulture)
                    : DeviceHubStrings.Header_LastSeen_Never);

        public bool SupportsLed => DeviceAdapter?.HasCapability<LedCapability>() ?? false;

        public bool SupportsDashboard => DeviceAdapter?.HasCapability<DisplayCapability>() ?? false;

        public bool SupportsUltraLink => UltraLinkAvailability.IsAvailable(DeviceAdapter);

        public bool ShowGeneralCard => IsSectionAvailable(DevicePageSection.General);

        public bool ShowLedCard => IsSectionAvailable(DevicePageSection.Led);

        public bool ShowDisplayCard => IsSectionAvailable(DevicePageSection.Display);

        public bool ShowPowerCard => IsSectionAvailable(DevicePageSection.Power);

        public bool ShowUltraLinkCard => IsSectionAvailable(DevicePageSection.UltraLink);

        /// <summary>
        /// Defaults to true when no application core or configuration exists.
        /// </summary>
        public bool IsTelemetryProcessingEnabled => _applicationCore?.AppConfiguration?.TelemetryEnabled ?? true;

        public bool ShowInputTestCard => IsSectionAvailable(DevicePageSection.InputTest);

        public bool ShowDiagnosticsCard => IsSectionAvailable(DevicePageSection.Diagnostics);

        public bool ShowFirmwareCard => true;

        public bool IsConnected => DeviceViewModel?.ConnectionState is
            DeviceConnectionState.ConnectedAppMode or
            DeviceConnectionState.ConnectedBootloaderMode or
            DeviceConnectionState.ConnectedDfuMode or
            DeviceConnectionState.ConnectedRecoveryMode;

        public bool IsDisconnected => DeviceViewModel?.ConnectionState is null or
            DeviceConnectionState.Disconnected or
            DeviceConnectionState.NotConnected;

        public bool IsDfuMode => DeviceViewModel?.ConnectionState == DeviceConnectionState.ConnectedDfuMode;

        public bool IsRecoveryMode => DeviceViewModel?.ConnectionState == DeviceConnectionState.ConnectedRecoveryMode;

        /// <summary>
        /// True when the awaiting recovery pass is the lawful SimOs-directed mode use (UltraLink §6.6.5.2),
        /// not an unsolicited transit. Selects the no-warranty wording and the offline
        /// ownership scope (DesktopApp §3.11.3) for the same surfaces.
        /// </summary>
        public bool IsReadingLegacySettings
        {
            get
            {
                DeviceViewModel? device = DeviceViewModel;
                return device is not null && (_recoveryTrips?.IsDeliberate(device.PersistentId, device.DeviceUuid) ?? false);
            }
        }

        /// <summary>True while the recovery wall is actually up: a Recovery connection with no
        /// deliberate trip expected. A deliberate trip suppresses the wall so user settings
        /// (DPI, color profile, parameters) never flash (Recovery-Mode §4.5).</summary>
        public bool ShowRecoveryNotice => IsRecoveryMode && !IsReadingLegacySettings;

        /// <summary>
        /// Returns <c>true</c> when a DFU-mode device's persistent record lacks
        /// both VID/PID and a confirmed serial — the dead-Device case (Desktop §4.4).
        /// Distinct from a byte-confirmed match to a known Device, which is the
        /// revival path rather than a failure path.
        /// </summary>
        public bool IsUnidentifiedDfuDevice =>
            IsDfuMode && (DeviceViewModel?.IsUnidentifiedDfuDevice ?? false);

        public bool IsBootloaderMode => DeviceViewModel?.ConnectionState == DeviceConnectionState.ConnectedBootloaderMode;

        /// <summary>
        /// Returns <c>true</c> when a DFU or Bootloader-mode device was recognized via the
        /// positional fallback path (HMAC does not match canonical dead-Device contents)
        /// but the unit's VID/PID identified it as a known Device. Distinct from cross-Device
        /// mismatch (Design Principle 12): the badge surfaces the fallback, not a rebinding.
        /// </summary>
        public bool IsPositionalMatch =>
            (IsDfuMode || IsBootloaderMode) && (DeviceViewModel?.IsPositionalMatch ?? false);

        /// <summary>
        /// Renaming is allowed before any adapter is known. Once one is attached, only SimOS
        /// adapters qualify, so DFU, bootloader and recovery adapters block it.
        /// </summary>
        public bool CanEditNickname => DeviceAdapter is null || DeviceAdapter is SimOsUsbDeviceAdapter;

        private bool IsSectionAvailable(DevicePageSection section) =>
            DeviceViewModel is { } device &&
            DevicePageSectionAvailability.IsAvailable(section, device, DeviceAdapter);

        // ── Rename state ───────────────────────────────────────────────────────

        [ObservableProperty]
        private bool _isRenaming;

        [ObservableProperty]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(UnifiedDevicePageViewModel), nameof(ValidateRenameText))]
        private string? _renameText;

        // ── Status feedback ─────────────────────────────────────────────────

        [ObservableProperty]
        private string? _statusMessage;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RecheckFirmwareCommand))]
        private bool _isRecheckingFirmware;

        /// <summary>
        /// No recheck in DFU, recovery or bootloader modes, nor for adapters outside the gate's
        /// scope.
        /// </summary>
        public bool CanRecheckFirmware =>
            !IsRecheckingFirmware &&
            DeviceAdapter is { IsFirmwareGateInScope: true } &&
            !IsDfuMode &&
            !IsRecoveryMode &&
            !IsBootloaderMode;

        /// <summary>
        /// Initializes the ViewModel with a DeviceViewModel and fetches adapter reference.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Callers must set DeviceViewModel before calling this; without it the page stays
            // empty and nothing is subscribed.
            if (DeviceViewModel is null)
            {
                return;
            }

            // This handler is removed only in Cleanup. Calling InitializeAsync twice without
            // Cleanup would subscribe twice.
            DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;

            // Fetch and store adapter reference
            DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);

            if (DeviceAdapter is not null)
            {
                DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
            }

            // Notify all computed properties that depend on adapter
            NotifyAllComputedProperties();

            // A power estimate is probed only once per adapter, and only in app mode. Bootloader,
            // DFU and recovery adapters cannot answer it.
            if (DeviceViewModel.ConnectionState == DeviceConnectionState.ConnectedAppMode &&
                DeviceAdapter is SimOsUsbDeviceAdapter { PowerEstimate: null } simosAdapter)
            {
                await DevicePowerCommandCoordinator.For(simosAdapter).ProbeAsync();
            }
        }

        /// <summary>
        /// Cleans up event subscriptions.
        /// </summary>
        public void Cleanup()
        {
            if (DeviceViewModel is not null)
            {
                DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
            }

            if (DeviceAdapter is not null)
            {
                DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            }

            if (_recoveryTrips != null)
            {
                _recoveryTrips.Changed -= OnRecoveryTripsChanged;
            }

            if (_ownership is not null)
            {
                _ownership.Changed -= OnOwnershipChanged;
            }

            if (_gateSubscribed)
            {
                _firmwareGate.StatusChanged -= OnFirmwareGateStatusChanged;
                _gateSubscribed = false;
            }

            // The flag is cleared only if the configuration object is still reachable, so a later
            // Cleanup call retries the unsubscribe.
            if (_appConfigSubscribed)
            {
                AppConfiguration? appConfig = _applicationCore?.AppConfiguration;
                if (appConfig != null)
                {
                    appConfig.PropertyChanged -= OnAppConfigPropertyChanged;
                    _appConfigSubscribed = false;
                }
            }

            // Cancelling makes the running poll throw OperationCanceledException, which it
            // swallows. Dispose follows Cancel so the token is not disposed while still
            // unsignalled.
            _gateRefreshCts?.Cancel();
            _gateRefreshCts?.Dispose();
            _gateRefreshCts = null;
        }

        private void OnRecoveryTripsChanged(object? sender, EventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsReadingLegacySettings));
                OnPropertyChanged(nameof(ShowRecoveryNotice));
            });
        }

        private void OnAppConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppConfiguration.TelemetryEnabled))
            {
                OnPropertyChanged(nameof(IsTelemetryProcessingEnabled));
            }
        }

        /// <summary>
        /// ConnectionState or AdapterId changes mean the manager may now hold a different adapter
        /// object, for example after a switch into DFU, so the adapter reference is fetched again
        /// on the UI thread.
        /// </summary>
        private void OnDeviceViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Check again if adapter reference changed (in case device transitioned to DFU mode)
            if (e.PropertyName is nameof(DeviceViewModel.ConnectionState) or nameof(DeviceViewModel.AdapterId))
            {
                _dispatcher.Invoke(RefreshDeviceAdapter);
            }

            // Forward DeviceViewModel.IsUnidentifiedDfuDevice changes to the page-level
            // binding so the warning banner updates as soon as LoadAsync recomputes
            // the flag (Desktop §4.4, DFU dead-Device case).
            if (e.PropertyName == nameof(DeviceViewModel.IsUnidentifiedDfuDevice))
            {
                OnPropertyChanged(nameof(IsUnidentifiedDfuDevice));
            }

            // Forward DeviceViewModel.IsPositionalMatch changes to the page-level
            // badge binding so it updates when the adapter posts DeviceReady with
            // the positional fallback flag set (Design Principle 12).
            if (e.PropertyName == nameof(DeviceViewModel.IsPositionalMatch))
            {
                OnPropertyChanged(nameof(IsPositionalMatch));
            }

            // Notify Header on DeviceViewModel property changes
            if (e.PropertyName == nameof(DeviceViewModel.Name))
            {
                OnPropertyChanged(nameof(ModelDisplayText));
            }

            if (e.PropertyName == nameof(DeviceViewModel.LastSeen))
            {
                OnPropertyChanged(nameof(LastSeenDisplayText));
            }

            if (e.PropertyName == nameof(DeviceViewModel.DeviceUuid))
            {
                OnPropertyChanged(nameof(SerialNumberDisplay));
                OnPropertyChanged(nameof(SerialDisplayText));
                OnPropertyChanged(nameof(CanCopySerialNumber));
            }
        }

        /// <summary>
        /// Unsubscribes before reassigning. Otherwise the old adapter would keep raising into this
        /// view model and hold it alive.
        /// </summary>
        private void RefreshDeviceAdapter()
        {
            if (DeviceViewModel is null)
            {
                return;
            }

            // Unsubscribe from old adapter
            if (DeviceAdapter is not null)
            {
                DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            }

            // Fetch new adapter
            DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);

            if (DeviceAdapter is not null)
            {
                DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
            }

            // Notify all computed properties
            NotifyAllComputedProperties();
        }

        /// <summary>
        /// Only these adapter properties feed bindings here. Other adapter property changes are
        /// ignored to avoid a full re-notify on every report.
        /// </summary>
        private void OnDeviceAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Update when adapter properties that affect UI change
            if (e.PropertyName is nameof(DeviceAdapter.IsConnected)
                                or nameof(SimOsUsbDeviceAdapter.Wheel)
                                or nameof(SimOsUsbDeviceAdapter.DeclaredDisplayType)
                                or nameof(SimOsUsbDeviceAdapter.PowerEstimate)
                                or nameof(SimOsUsbDeviceAdapter.BodySerial)
                                or nameof(UsbDeviceAdapterBase.FirmwareVersion))
            {
                // The rx notification arrives on the HID reader thread. Going
                // through the mode-neutral post keeps it fail-safe when no
                // WPF dispatcher exists (tray mode), unlike a raw Invoke.
                UiThreadPost.Run(_dispatcher, NotifyAllComputedProperties);
            }
        }

        private void NotifyAllComputedProperties()
        {
            OnPropertyChanged(nameof(FirmwareVersion));
            OnPropertyChanged(nameof(FirmwareDisplayText));
            OnPropertyChanged(nameof(BodySerialDisplayText));
            OnPropertyChanged(nameof(SupportsLed));
            OnPropertyChanged(nameof(SupportsDashboard));
            OnPropertyChanged(nameof(SupportsUltraLink));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsDisconnected));
            OnPropertyChanged(nameof(IsDfuMode));
            OnPropertyChanged(nameof(IsRecoveryMode));
            OnPropertyChanged(nameof(ShowRecoveryNotice));
            OnPropertyChanged(nameof(IsReadingLegacySettings));
            OnPropertyChanged(nameof(IsUnidentifiedDfuDevice));
            OnPropertyChanged(nameof(IsBootloaderMode));
            OnPropertyChanged(nameof(IsPositionalMatch));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ShowGeneralCard));
            OnPropertyChanged(nameof(ShowLedCard));
            OnPropertyChanged(nameof(ShowDisplayCard));
            OnPropertyChanged(nameof(ShowPowerCard));
            OnPropertyChanged(nameof(ShowUltraLinkCard));
            OnPropertyChanged(nameof(ShowInputTestCard));
            OnPropertyChanged(nameof(ShowDiagnosticsCard));
            OnPropertyChanged(nameof(CanEditNickname));
            OnPropertyChanged(nameof(SerialNumberDisplay));
            OnPropertyChanged(nameof(SerialDisplayText));
            OnPropertyChanged(nameof(CanCopySerialNumber));
            OnPropertyChanged(nameof(CanRecheckFirmware));
            NotifyLedSourceChanged();
            RecheckFirmwareCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Runs on every DeviceAdapter assignment, including the one in InitializeAsync. The
        /// synchronous Evaluate sets the wall right away. The previous poll is then cancelled
        /// before a new one starts, so at most one RefreshGateStateAsync loop is live per view
        /// model.
        /// </summary>
        partial void OnDeviceAdapterChanged(IUsbDeviceAdapter? value)
        {
            // Ownership is re-bound before anything else so the LED-source badge never reflects
            // the previous adapter.
            TrackOwnership(value);
            RefreshGateState();

            _gateRefreshCts?.Cancel();
            _gateRefreshCts?.Dispose();
            _gateRefreshCts = null;

            // On detach no poll is started and GateRefreshTask keeps the previous, now cancelled
            // task.
            if (value is null)
            {
                return;
            }

            _gateRefreshCts = new CancellationTokenSource();
            GateRefreshTask = RefreshGateStateAsync(_gateRefreshCts.Token);
        }

        private void RefreshGateState()
        {
            if (DeviceAdapter is null)
            {
                IsWalled = false;
                WalledStatus = null;
                return;
            }

            ApplyGateStatus(_firmwareGate.Evaluate(DeviceAdapter));
        }

        /// <summary>
        /// WalledStatus is assigned before IsWalled when walling, and after when unwalling.
        /// IsWallVisible and IsCheckingFirmware read both values, so the wall never appears with a
        /// null or stale reason.
        /// </summary>
        private void ApplyGateStatus(FirmwareGateStatus status)
        {
            if (status.IsWalled)
            {
                WalledStatus = status;
                IsWalled = true;
                return;
            }

            IsWalled = false;
            WalledStatus = status;
        }

        /// <summary>
        /// Polls the gate for the adapter captured at start. It runs off the UI thread after
        /// ConfigureAwait(false), so every write to bound state goes through the dispatcher. It
        /// ends when the adapter is replaced, when the verdict is neither TransportTimeout nor
        /// PendingFirmware, when the adapter reports disconnected, or when the token is cancelled.
        /// </summary>
        private async Task RefreshGateStateAsync(CancellationToken cancellationToken)
        {
            IUsbDeviceAdapter? adapter = DeviceAdapter;
            if (adapter is null)
            {
                return;
            }

            try
            {
                while (true)
                {
                    FirmwareGateStatus status = await _firmwareGate.EvaluateAsync(adapter, cancellationToken)
                        .ConfigureAwait(false);
                    // Evaluation may finish after the adapter changed and its token was cancelled.
                    // Throwing here drops the verdict before it can reach the dispatcher.
                    cancellationToken.ThrowIfCancellationRequested();

                    bool adapterStillCurrent = false;
                    _dispatcher.Invoke(() =>
                    {
                        // The adapter may have been swapped while EvaluateAsync was awaited. A
                        // stale verdict for the old adapter must not wall or unwall the new one,
                        // so the check and the apply share one dispatcher call.
                        adapterStillCurrent = ReferenceEquals(DeviceAdapter, adapter);
                        if (!adapterStillCurrent)
                        {
                            return;
                        }

                        ApplyGateStatus(status);
                    });

                    // The gate may run to minutes (version probe timeout + verdict read).
                    // Retry on Checking only while this adapter is still current and connected.
                    bool retry = adapterStillCurrent
                        && status.Reason is FirmwareGateReason.TransportTimeout or FirmwareGateReason.PendingFirmware
                        && adapter.IsConnected;
                    if (!retry)
                    {
                        return;
                    }

                    // With the default 3 s interval, a device stuck in PendingFirmware is
                    // re-evaluated roughly every 3 s plus the evaluation time. The delay observes
                    // the token, so a detach ends the loop at once.
                    await Task.Delay(GateRetryInterval, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Device detached or the changed event outran the refresh; discard.
            }
            catch (Exception)
            {
                // Gate verdict stays Unknown (permissive) per §2.3.
            }
        }

        /// <summary>
        /// The gate event can arrive on any thread. Events tagged with another adapter are ignored.
        /// A null adapter counts as a global change and re-evaluates the current device.
        /// </summary>
        private void OnFirmwareGateStatusChanged(object? sender, FirmwareGateStatusChangedEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                if (e.Adapter is not null && !ReferenceEquals(e.Adapter, DeviceAdapter))
                {
                    return;
                }

                RefreshGateState();
            });
        }

        /// <summary>
        /// Each adapter gets its own ownership tracker. The old one is unhooked first so its
        /// Changed events stop reaching this page.
        /// </summary>
        private void TrackOwnership(IUsbDeviceAdapter? adapter)
        {
            if (_ownership is not null)
            {
                _ownership.Changed -= OnOwnershipChanged;
            }

            _ownership = adapter is null ? null : OwnershipFactory(adapter);
            if (_ownership is not null)
            {
                _ownership.Changed += OnOwnershipChanged;
            }

            NotifyLedSourceChanged();
        }

        /// <summary>
        /// Ownership changes can come from a background thread, so they are routed through
        /// UiThreadPost like adapter changes.
        /// </summary>
        private void OnOwnershipChanged(object? sender, EventArgs e)
        {
            UiThreadPost.Run(_dispatcher, NotifyLedSourceChanged);
        }

        private void NotifyLedSourceChanged()
        {
            OnPropertyChanged(nameof(LedSourceDisplayText));
            OnPropertyChanged(nameof(IsLedSourceSimHubStopped));
            SwitchLedSourceToSimOsCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// CanExecute also depends on IsRecheckingFirmware, so the button stays disabled while a
        /// recheck is in flight.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRecheckFirmware))]
        private async Task RecheckFirmwareAsync(CancellationToken cancellationToken)
        {
            IUsbDeviceAdapter? adapter = DeviceAdapter;
            if (adapter is null)
            {
                StatusMessage = DeviceHubStrings.StatusMessage_NoDevice;
                return;
            }

            // Runtime contract ping: re-read bState just before the probe (Walled-Garden §2.3).
            if (!CanRecheckFirmware)
            {
                StatusMessage = DeviceHubStrings.StatusMessage_RecheckUnavailable;
                return;
            }

            StatusMessage = null;
            IsRecheckingFirmware = true;
            try
            {
                // Fresh read only; the pipeline's reject/promotion step is the single
                // ApplyProbedVersion site, invoked exactly once (Walled-Garden §2.3.3).
                await adapter.RefreshFirmwareVersionAsync(cancellationToken);
                // Both awaits resume on the UI thread because no ConfigureAwait(false) is used, so
                // the status properties below are set directly.
                FirmwareGateStatus status = await _firmwareGate.EvaluateAsync(adapter, cancellationToken);

                // The device may have been swapped during the probe. The result then belongs to
                // the old adapter and is dropped without a message.
                if (!ReferenceEquals(DeviceAdapter, adapter))
                {
                    return;
                }

                ApplyGateStatus(status);

                // UnreadableFirmware is a normal verdict, not an exception, so it needs its own
                // user message after the gate state has been applied.
                if (status.Reason == FirmwareGateReason.UnreadableFirmware)
                {
                    StatusMessage = DeviceHubStrings.StatusMessage_RecheckFailed;
                }
            }
            catch (OperationCanceledException)
            {
                // Page unloading; no UI to report to.
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    DeviceHubStrings.StatusMessage_RecheckFailed_Format,
                    ex.Message);
            }
            finally
            {
                // Cleared on every path, including early cancellation, so CanRecheckFirmware can
                // become true again.
                IsRecheckingFirmware = false;
            }
        }

        // ── Navigation commands ────────────────────────────────────────────────

        [RelayCommand]
        private void NavigateToGeneral() =>
            _navigationService.NavigateWithHierarchy(typeof(DeviceGeneralSubPage), DeviceViewModel);

        [RelayCommand]
        private void NavigateToLed() =>
            _navigationService.NavigateWithHierarchy(typeof(DeviceLedSubPage), DeviceViewModel);

        [RelayCommand]
        private void NavigateToDisplay() =>
            _navigationService.NavigateWithHierarchy(typeof(DeviceDisplaySubPage), DeviceViewModel);

        [RelayCommand]
        private void NavigateToUltraLink() =>
            _navigationService.NavigateWithHierarchy(typeof(DeviceUltraLinkSubPage), DeviceViewModel);

        [RelayCommand]
        private void NavigateToInputTest() =>
            _navigationService.NavigateWithHierarchy(typeof(DeviceInputTestSubPage), DeviceViewModel);

        [RelayCommand]
        private void NavigateToFirmware() =>
            _navigationService.NavigateWithHierarchy(typeof(DeviceFirmwareSubPage), DeviceViewModel);

        // ── Update action command ────────────────────────────────────────────

        /// <summary>
        /// Runs SimOS firmware update flow via TaskDialog, using bundled firmware only.
        ///
        /// All firmware for one device must be one lineage: a Harbor download is
        /// the user's deliberate choice, not this hardware path's (Walled-Garden
        /// §2.3.5). A missing bundled file means the install is incomplete, and
        /// the general business updater is the abstraction that repairs resources.
        /// </summary>
        [RelayCommand]
        private async Task UpdateFirmwareAsync(CancellationToken cancellationToken)
        {
            // The live adapter is read here and again below. A detach between the two reads falls
            // through to the general updater path.
            if (DeviceAdapter is null)
            {
                StatusMessage = DeviceHubStrings.StatusMessage_NoDevice;
                return;
            }

            StatusMessage = null;

            // Without the bundled file, or a SimOS adapter with an update manager, the general
            // component updater runs instead. The flash path never downloads firmware.
            string? bundledPath = ResolveBundledFirmwarePath();
            // The flash path also requires a live SimOS adapter. A non-SimOS adapter or a missing
            // bundled file always falls back to the component updater.
            bool useSimOsPath =
                bundledPath is not null &&
                DeviceAdapter is SimOsUsbDeviceAdapter { SimOsFirmwareUpdateManager: not null };

            try
            {
                if (useSimOsPath && DeviceAdapter is SimOsUsbDeviceAdapter simosAdapterAction)
                {
                    // A false result means the dialog did not finish successfully; the dialog
                    // reports the details, and this page only shows a short note.
                    if (!await RunBundledFirmwareUpdateAsync(simosAdapterAction, bundledPath!, cancellationToken).ConfigureAwait(false))
                    {
                        StatusMessage = DeviceHubStrings.StatusMessage_UpdateIncomplete;
                    }

                    return;
                }

                if (!await _componentUpdateService.RunBlockingAsync(
                    InstallerComponentFlags.FirmwareUpdate).ConfigureAwait(false))
                {
                    StatusMessage = DeviceHubStrings.StatusMessage_UpdateIncomplete;
                }
            }
            catch (OperationCanceledException)
            {
                StatusMessage = DeviceHubStrings.StatusMessage_Cancelled;
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    DeviceHubStrings.StatusMessage_Failed_Format,
                    ex.Message);
            }
        }

        private async Task<bool> RunBundledFirmwareUpdateAsync(
            SimOsUsbDeviceAdapter adapter,
            string bundledPath,
            CancellationToken cancellationToken)
        {
            TaskOperation operation = new()
            {
                Title = DeviceHubStrings.TaskOperation_BundledTitle,
                WelcomeMessage = DeviceHubStrings.TaskOperation_BundledWelcomeMessage,
                SuccessTitle = DeviceHubStrings.TaskOperation_BundledSuccessTitle,
                SuccessMessage = DeviceHubStrings.TaskOperation_BundledSuccessMessage,
                ErrorTitle = DeviceHubStrings.TaskOperation_BundledErrorTitle,
                ErrorMessage = DeviceHubStrings.TaskOperation_BundledErrorMessage,
                AllowBackground = false,
                StopOnError = true,
                Steps =
                [
                    new TaskOperationStep
                    {
                        Title = DeviceHubStrings.TaskOperation_BundledFlashStepTitle,
                        Description = DeviceHubStrings.TaskOperation_BundledFlashStepDescription,
                        ExecuteAsync = async (_, progress, ct) =>
                        {
                            // Prefer the live adapter and fall back to the one captured at flow
                            // start: page navigation can null DeviceAdapter while flashing is
                            // still required (firmware wall).
                            SimOsUsbDeviceAdapter flasher = CurrentSimOsAdapter() ?? adapter;
                            // Progress is set on the same manager that starts the flash, so the
                            // dialog tracks the device actually being written.
                            flasher.SimOsFirmwareUpdateManager!.SetProgress(progress);
                            // Flash failures throw (classified chain); a rejected
                            // image returns normally and surfaces via Verdict at
                            // success. Offline outcome: stay walled; the wall message
                            // supplies the diagnosis.
                            await flasher.SimOsFirmwareUpdateManager!.StartBundledUpdateAsync(
                                flasher,
                                bundledPath,
                                ct);
                        }
                    }
                ]
            };

            // Device flash rule: the recovery wall's "Update Firmware" button always
            // drives the flash to completion in the foreground, same as WinAppHost and
            // every Win_App firmware path (WalledGarden firmware-wall endgame).
            return await _taskDialogService.RunAsync(operation, TaskDisplayMode.Foreground, cancellationToken);
        }

        private SimOsUsbDeviceAdapter? CurrentSimOsAdapter()
        {
            if (DeviceViewModel is not { } device)
            {
                return null;
            }

            return _deviceManagerService.GetUsbDeviceAdapterById(device.AdapterId)
                as SimOsUsbDeviceAdapter;
        }

        /// <summary>
        /// Resolves bundled SimOS firmware path currently used by manual flash operations.
        /// </summary>
        private static string? ResolveBundledFirmwarePath()
        {
            // Resolved on each update, so a file added or removed after launch is picked up.
            string path = Path.Combine(
                AppContext.BaseDirectory,
                "Resources",
                "firmware",
                "simOS_alpha.hex");
            return File.Exists(path) ? path : null;
        }

        // ── Rename commands ────────────────────────────────────────────────────

        [RelayCommand]
        private void StartRename()
        {
            // Editing starts from the user's own name when set, otherwise from the hardware name.
            RenameText = DeviceViewModel?.UserAssignedName ?? DeviceViewModel?.Name;
            IsRenaming = true;
        }

        [RelayCommand]
        private void CancelRename()
        {
            IsRenaming = false;
            RenameText = null;
        }

        [RelayCommand]
        private async Task SaveRenameAsync()
        {
            // Without a saved record there is nowhere to store the name, so the edit is closed
            // silently.
            if (DeviceViewModel?.PersistentId is not { } persistentId || persistentId == Guid.Empty)
            {
                IsRenaming = false;
                return;
            }

            // A duplicate name keeps the editor open with its error shown and writes nothing.
            if (GetErrors(nameof(RenameText)).Any())
            {
                return;
            }

            // Whitespace-only input is stored as null, which clears the custom name. Example: "
            // Rig A " is saved as "Rig A".
            string? newName = string.IsNullOrWhiteSpace(RenameText) ? null : RenameText.Trim();

            await _devicePersistence.UpdateUserAssignedNameAsync(persistentId, newName);
            // Set only after persistence succeeds. If the write throws, the view model keeps the
            // old name and the editor stays open.
            DeviceViewModel.UserAssignedName = newName;
            // Raised for the DeviceViewModel property itself so bindings that go through it
            // re-read the new name.
            OnPropertyChanged(nameof(DeviceViewModel));
            IsRenaming = false;
            RenameText = null;
        }

        /// <summary>
        /// Validates that the device name is unique (design.md §6.4.2).
        /// </summary>
        public static ValidationResult? ValidateRenameText(string? value, ValidationContext context)
        {
            // The static validator reaches the instance through the validation context to see the
            // device list and the current device.
            UnifiedDevicePageViewModel model = (UnifiedDevicePageViewModel)context.ObjectInstance;
            string? candidate = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

            // Empty is allowed — falls back to hardware Device Name
            if (candidate is null)
            {
                return ValidationResult.Success;
            }

            // Check if any other device has the same user-assigned name
            bool isDuplicate = model._deviceManagerService.Devices.Any(device =>
                device.DeviceId != model.DeviceViewModel?.DeviceId &&
                string.Equals(device.UserAssignedName, candidate, StringComparison.OrdinalIgnoreCase));

            if (isDuplicate)
            {
                return new ValidationResult(
                    DeviceHubStrings.Header_RenameTextBox_DuplicateError,
                    [nameof(RenameText)]);
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// Closes the application.
        /// </summary>
        [RelayCommand]
        private void CloseApplication()
        {
            // The exit reason is recorded before Shutdown so it is written even though the
            // application exits right after.
            _exitReasons?.Record(ExitReason.WalledGardenClose);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
