/*
 * Binds one selected device's USB adapter to a set of input testers and keeps them in step with
 * the device's connection. The testers are basic, advanced, an analog signal view and a wheel
 * check. InitializeAsync looks up the adapter, loads its stored settings, seeds the basic/advanced
 * mode and binds; Cleanup undoes this. Later connection-state or adapter-id changes run
 * RefreshDeviceAdapterAsync. Adapter property changes are moved onto the UI dispatcher and fanned
 * out to the clutch preview, advanced control map, Ultralink button map and raw capture summary. A
 * refresh version counter and a presence read id drop async results that arrive after a newer
 * refresh or after Cleanup. BindDeviceAdapter is the central step: it rebuilds child view models
 * and re-evaluates raw input capture arming and IO health polling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Shared.Devices;
using SimOs.Core;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.WheelCheck;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using Strings = SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Views.Pages.Device;
using Wpf.Ui;

namespace SimOs.ViewModels;

/// <summary>
/// View model for the subpage where the user can select a SimOS device and test its inputs (wheel steering, pedals).
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceInputTestSubPageViewModel : ViewModelBase
{
	private readonly IDeviceManagerService _deviceManagerService;

    private readonly IDevicePersistence _devicePersistence;

    private readonly TimeProvider _timeProvider;
    private readonly Func<IUsbDeviceAdapter, IIoHealthPoller?> _ioHealthPollerFactory;
    private readonly ISharedIoHealthPollers? _sharedIoHealthPollers;
    private readonly IRemapperBridgePresence? _remapperBridgePresence;
    private readonly IWheelCheckService? _wheelCheckService;
    private readonly INavigationService? _navigationService;
    private readonly IAnalogSampleStore? _analogSamples;
    private DeviceSettings? _deviceSettings; // Settings that need to be re-saved on changes so are kept for later
    private bool _isSeedingMode; // Suppresses the basic-mode persistence callback while reloaded settings seed the toggle
    /// <summary>
    /// Incremented by InitializeAsync, Cleanup and each refresh that swaps adapter identity; async
    /// continuations capture it and compare through IsCurrentDeviceIdentity, so a settings load or
    /// Ultralink query that finishes after a newer refresh is discarded.
    /// </summary>
    private int _deviceAdapterRefreshVersion;
    private int _presenceReadId; // Latest-wins ordering for the connection-time bridge-presence read
    private bool _isActive;
    /// <summary>
    /// Records what was last requested of the current adapter, so UpdateRawInputCaptureArming sends
    /// an arm or disarm call only on a transition rather than on every bind.
    /// </summary>
    private bool _rawInputCaptureArmed;
    /// <summary>
    /// The poller and the adapter it was created for are kept as a pair; UpdateIoHealthPolling
    /// compares the pair's adapter with DeviceAdapter to detect an adapter swap and replace the
    /// poller.
    /// </summary>
    private IIoHealthPoller? _ioHealthPoller;
    private IUsbDeviceAdapter? _ioHealthPollerAdapter;

    /// <summary>
    /// Test-only drain point for the latest device adapter refresh.
    /// </summary>
    internal Task? DeviceAdapterRefreshTask { get; private set; }

    /// <summary>
    /// Test-only drain point for the adapter-scoped Raw Input Capture transition.
    /// </summary>
    internal Task<bool>? RawInputCaptureTask { get; private set; }

    /// <summary>
    /// Only the device manager is required. Persistence falls back to NullDevicePersistence, time
    /// to the system clock, and the poller factory to CreateIoHealthPoller. Without a bridge
    /// presence source the indicator stays false; without the wheel check service no WheelCheck is
    /// created; without navigation CreateOpenLedSource yields null.
    /// </summary>
    public DeviceInputTestSubPageViewModel(
        IDeviceManagerService deviceManagerService,
        IDevicePersistence? devicePersistence = null,
        TimeProvider? timeProvider = null,
        Func<IUsbDeviceAdapter, IIoHealthPoller?>? ioHealthPollerFactory = null,
        ISharedIoHealthPollers? sharedIoHealthPollers = null,
        IRemapperBridgePresence? remapperBridgePresence = null,
        IWheelCheckService? wheelCheckService = null,
        INavigationService? navigationService = null,
        IAnalogSampleStore? analogSamples = null)
    {
        _analogSamples = analogSamples;
        _wheelCheckService = wheelCheckService;
        _navigationService = navigationService;
        _deviceManagerService = deviceManagerService;
        _devicePersistence = devicePersistence ?? new NullDevicePersistence();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _sharedIoHealthPollers = sharedIoHealthPollers;
        _remapperBridgePresence = remapperBridgePresence;
        _ioHealthPollerFactory = ioHealthPollerFactory ?? CreateIoHealthPoller;
    }

    [ObservableProperty]
    public partial DeviceViewModel? DeviceViewModel { get; set; }

    [ObservableProperty]
    public partial IUsbDeviceAdapter? DeviceAdapter { get; set; }

    [ObservableProperty]
    public partial WheelTesterDeviceListViewModel? TesterViewModel { get; set; }

    [ObservableProperty]
    public partial InputTestBasicViewModel? BasicTester { get; set; }

    /// <summary>
    /// Analog is created and disposed only by RefreshAnalog; the HasAnalog notification lets the
    /// view show or hide the signal panel as it appears or goes away.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnalog))]
    public partial InputTestAnalogViewModel? Analog { get; private set; }

    public bool HasAnalog => Analog is not null;

    /// <summary>
    /// Raised by ShowInSignal after it has selected an analog input, so handlers already see the
    /// new SelectedInput.
    /// </summary>
    public event EventHandler? SignalRequested;

    [ObservableProperty]
    public partial InputTestAdvancedViewModel? AdvancedTester { get; set; }

    /// <summary>
    ///     True (default) → BasicTester is the visible view. False → the advanced tester.
    ///     Persisted per device; OnIsBasicModeChanged saves the value to DeviceSettings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdvancedMode), nameof(IsBasicTabSelected), nameof(ShowAdvancedTester))]
    public partial bool IsBasicMode { get; set; } = true;

    /// <summary>
    /// Wheel-check mode overrides the tab state: while it is true, IsBasicTabSelected and
    /// IsAdvancedMode both read false, but IsBasicMode keeps its stored value for when wheel-check
    /// mode ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdvancedMode), nameof(IsBasicTabSelected), nameof(ShowAdvancedTester))]
    public partial bool IsWheelCheckMode { get; set; }

    /// <summary>
    /// The setter acts only on true, as radio-button bindings expect; the false written when
    /// another tab is chosen is ignored. Wheel-check mode is cleared first, so the derived
    /// properties settle on the basic tab.
    /// </summary>
    public bool IsBasicTabSelected
    {
        get => IsBasicMode && !IsWheelCheckMode;
        set
        {
            if (!value)
            {
                return;
            }

            IsWheelCheckMode = false;
            IsBasicMode = true;
        }
    }

    /// <summary>
    /// Same radio pattern as IsBasicTabSelected; writing IsBasicMode false here runs both
    /// OnIsBasicModeChanged hooks, which persist the choice and re-evaluate polling.
    /// </summary>
    public bool IsAdvancedMode
    {
        get => !IsBasicMode && !IsWheelCheckMode;
        set
        {
            if (!value)
            {
                return;
            }

            IsWheelCheckMode = false;
            IsBasicMode = false;
        }
    }

    /// <summary>
    /// During a wheel check the advanced tester is shown only while the check is on an input step;
    /// OnWheelCheckPropertyChanged re-raises this when IsInputStep changes.
    /// </summary>
    public bool ShowAdvancedTester => (IsAdvancedMode || (IsWheelCheckMode && WheelCheck?.IsInputStep == true));
    /// <summary>
    /// Read only when ReplaceWheelCheck constructs a WheelCheckViewModel; changing it later does
    /// not reach an existing wheel check.
    /// </summary>
    public WheelCheckAudience WheelCheckAudience { get; set; }

    /// <summary>
    /// Hall sensor availability and the sensor switch decide whether polling runs, so either change
    /// re-evaluates the poller.
    /// </summary>
    private void OnAdvancedTesterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(InputTestAdvancedViewModel.IsHallSensorsOn) or nameof(InputTestAdvancedViewModel.HasHallSensors))
        {
            UpdateIoHealthPolling();
        }
    }

    /// <summary>
    /// Keeps at most one poller. RefreshAnalog runs first because the analog view shares the same
    /// active, connected and advanced-mode conditions. Polling needs all of: active page,
    /// connected, advanced tab, an adapter, and hall sensors present and switched on. An existing
    /// poller is unsubscribed and disposed when polling should stop or when it belongs to another
    /// adapter; a new one is made only when none remains. Example: switching to the basic tab makes
    /// shouldPoll false, so the poller is disposed and none is created.
    /// </summary>
    private void UpdateIoHealthPolling()
    {
        RefreshAnalog();
        IUsbDeviceAdapter? adapter = DeviceAdapter;
        bool shouldPoll = _isActive
            && IsConnected
            && IsAdvancedMode
            && adapter is not null
            && AdvancedTester is { HasHallSensors: true, IsHallSensorsOn: true };

        IIoHealthPoller? poller = _ioHealthPoller;
        if (poller is not null && (!shouldPoll || !ReferenceEquals(_ioHealthPollerAdapter, adapter)))
        {
            poller.ReportReceived -= OnIoHealthReportReceived;
            poller.Dispose();
            _ioHealthPoller = null;
            _ioHealthPollerAdapter = null;
        }

        if (!shouldPoll || _ioHealthPoller is not null)
        {
            return;
        }

        // shouldPoll guarantees a non-null adapter here. The factory may return null for
        // unsupported adapters; nothing starts then, and the next call asks the factory again
        // because _ioHealthPoller is still null.
        _ioHealthPoller = _ioHealthPollerFactory(adapter!);
        _ioHealthPollerAdapter = adapter;
        IIoHealthPoller? createdPoller = _ioHealthPoller;
        if (createdPoller is not null)
        {
            createdPoller.ReportReceived += OnIoHealthReportReceived;
            createdPoller.Start();
        }
    }

    /// <summary>
    /// Only SimOsUsbDeviceAdapter instances get a poller. A poller from the shared source is
    /// preferred when that source is present and returns one; otherwise a dedicated poller is built
    /// on this view model's time provider.
    /// </summary>
    private IIoHealthPoller? CreateIoHealthPoller(IUsbDeviceAdapter adapter)
    {
        if (adapter is not SimOsUsbDeviceAdapter simOsAdapter)
        {
            return null;
        }

        return _sharedIoHealthPollers?.GetPoller(simOsAdapter)
            ?? new SimOsIoHealthPoller(simOsAdapter, _timeProvider);
    }

    /// <summary>
    /// Reports from a poller that has since been replaced are dropped by comparing the sender with
    /// the current poller.
    /// </summary>
    private void OnIoHealthReportReceived(object? sender, IoHealthReport report)
    {
        if (ReferenceEquals(sender, _ioHealthPoller))
        {
            AdvancedTester?.ApplyIoHealth(report);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAdvancedTester))]
    public partial WheelCheckViewModel? WheelCheck { get; private set; }

    [ObservableProperty]
    public partial bool ClutchPreviewIsVisible { get; set; }

    [ObservableProperty]
    public partial bool IsConnected { get; set; }
    [ObservableProperty]
    public partial bool ShowRawInputCapture { get; set; }
    [ObservableProperty]
    public partial bool IsRemapperBridgePresent { get; set; }
    [ObservableProperty]
    public partial string? RawInputCaptureSummary { get; set; } = string.Empty;
    [ObservableProperty]
    public partial UltralinkButtonMap? UltralinkButtonMap { get; set; }
    [ObservableProperty]
    public partial IReadOnlyList<IReadOnlyList<string>> UltraLinkModeLabels { get; set; } = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUltraLinkScheme))]
    public partial string? UltraLinkSchemeText { get; set; } = string.Empty;

    /// <summary>
    ///     Whether the current clutch mode combines the clutches: combined mode shows a
    ///     single full-width left clutch panel; the live-clutch modes keep the two-column
    ///     Left/Right preview.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RightColumnGridLength), nameof(LeftClutchTitle),
        nameof(BitePointValue), nameof(LeftClutchAxisCode), nameof(RightClutchAxisCode))]
    public partial bool IsCombinedClutch { get; set; }

    /// <summary>
    /// Both axis codes depend on the adapter's joystick, so BindDeviceAdapter raises them
    /// explicitly and IsCombinedClutch also notifies them.
    /// </summary>
    public string LeftClutchAxisCode => ResolveAxisCode(isLeftClutch: true);

    public string RightClutchAxisCode => ResolveAxisCode(isLeftClutch: false);

    public bool HasUltraLinkScheme => !string.IsNullOrEmpty(UltraLinkSchemeText);

    /// <summary>
    /// In combined mode the right column collapses to Auto width so the left clutch panel spans the
    /// row; otherwise the right column takes one star share beside the left.
    /// </summary>
    public GridLength RightColumnGridLength => IsCombinedClutch
        ? new GridLength(0, GridUnitType.Auto)
        : new GridLength(1, GridUnitType.Star);

    public string LeftClutchTitle => IsCombinedClutch
        ? Strings.DeviceInputTestStrings.Clutch_CombinedTitle
        : Strings.DeviceInputTestStrings.Clutch_LeftTitle;

    /// <summary>
    ///     The adapter's bite point while the clutch is combined. Reads as 0 otherwise
    ///     and for adapters without a bite point.
    /// </summary>
    public double BitePointValue => IsCombinedClutch ? (DeviceAdapter as UsbDeviceAdapterBase)?.BitePoint ?? 0 : 0;

    /// <summary>
    /// _isActive is set before any binding so that arming, polling and wheel check creation are
    /// allowed. Each handler is removed before being added, so repeated calls keep a single
    /// subscription. The first BindDeviceAdapter shows the adapter at once without settings. After
    /// the settings load and version check, the mode is seeded and a pending wheel check request
    /// for this adapter switches to wheel-check mode. A second bind then adds the Ultralink mode
    /// labels from the settings. SimOs adapters are finally asked for their Ultralink config and
    /// then their status.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (DeviceViewModel is null)
        {
            return;
        }

        _isActive = true;
        DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;
        int refreshVersion = ++_deviceAdapterRefreshVersion;
        if (_remapperBridgePresence is not null)
        {
            _remapperBridgePresence.Changed -= OnRemapperBridgePresenceChanged;
            _remapperBridgePresence.Changed += OnRemapperBridgePresenceChanged;
        }

        _ = RefreshRemapperBridgePresenceAsync();
        IUsbDeviceAdapter? adapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
        if (DeviceAdapter is not null)
        {
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        }

        DeviceAdapter = adapter;
        _deviceSettings = null;
        BindDeviceAdapter();
        if (adapter is null)
        {
            return;
        }

        DeviceSettings settings = await _devicePersistence.LoadDeviceSettingsAsync(adapter.Id);
        // Identity is checked by Id, not instance: an adapter reconnected under the same Id in the
        // meantime still receives the loaded settings.
        if (!IsCurrentDeviceIdentity(refreshVersion, adapter))
        {
            return;
        }

        _deviceSettings = settings;
        SeedMode();
        if (_wheelCheckService?.TryTakeOpenRequest(adapter.Id) == true)
        {
            IsWheelCheckMode = true;
        }

        BindDeviceAdapter();
        // The Ultralink queries need the very same adapter instance, checked again between the two
        // calls; adapter events raised off the UI thread are moved back to the dispatcher by
        // OnDeviceAdapterPropertyChanged.
        if (adapter is SimOsUsbDeviceAdapter simOsAdapter && IsCurrentDeviceAdapter(refreshVersion, adapter))
        {
            await simOsAdapter.GetUltralinkConfigAsync().ConfigureAwait(false);
            if (!IsCurrentDeviceAdapter(refreshVersion, adapter))
            {
                return;
            }

            await simOsAdapter.GetUltralinkStatusAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// _isActive is cleared first so UpdateRawInputCaptureArming disarms capture and
    /// UpdateIoHealthPolling disposes the poller; through RefreshAnalog it also disposes the analog
    /// view. Bumping both counters voids pending settings loads and presence reads. The testers and
    /// wheel check are disposed through their Replace methods, while DeviceViewModel and
    /// DeviceAdapter references stay set for a later InitializeAsync.
    /// </summary>
    public void Cleanup()
    {
        _isActive = false;
        _deviceAdapterRefreshVersion++;
        _presenceReadId++;
        IsRemapperBridgePresent = false;
        if (_remapperBridgePresence is not null)
        {
            _remapperBridgePresence.Changed -= OnRemapperBridgePresenceChanged;
        }

        UpdateRawInputCaptureArming();
        UpdateIoHealthPolling();
        if (DeviceViewModel is not null)
        {
            DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        }

        if (DeviceAdapter is not null)
        {
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        }

        TesterViewModel = null;
        ReplaceWheelCheck(null);
        ReplaceBasicTester(null);
        UltralinkButtonMap = null;
        UltraLinkModeLabels = [];
        UltraLinkSchemeText = string.Empty;
    }

    /// <summary>
    /// Re-checks Remapper bridge presence when the presence source reports a change.
    /// </summary>
    private void OnRemapperBridgePresenceChanged(object? sender, EventArgs e)
    {
        _ = RefreshRemapperBridgePresenceAsync();
    }

    private async Task RefreshRemapperBridgePresenceAsync()
    {
        int readId = ++_presenceReadId;
        var present = false;
        if (_remapperBridgePresence is not null)
        {
            try
            {
                present = (await _remapperBridgePresence.FindAsync()).Count > 0;
            }
            catch (Exception)
            {
                // Indicator only; a failed enumeration leaves it hidden
                present = false;
            }
        }

        // A later connection's read overtakes this one; don't clobber its result.
        if (readId == _presenceReadId)
        {
            IsRemapperBridgePresent = present;
        }
    }

    /// <summary>
    /// Returns early when the wheel check already targets this adapter, including null for null.
    /// Otherwise the old one is disposed, and a new one is built only with an adapter, a service
    /// and an active page. The advanced tester is passed as a getter, so the wheel check sees
    /// whichever tester is current when it asks.
    /// </summary>
    private void ReplaceWheelCheck(IUsbDeviceAdapter? adapter)
    {
        if (WheelCheck?.Adapter == adapter)
        {
            return;
        }

        WheelCheck?.Dispose();
        WheelCheck = adapter is null || _wheelCheckService is null || !_isActive
            ? null
            : new WheelCheckViewModel(_wheelCheckService, adapter, WheelCheckAudience,
                () => AdvancedTester, CreateOpenLedSource());
    }

    /// <summary>
    /// The lambda captures the device at creation time, so it navigates to the General section for
    /// that device even if DeviceViewModel changes later.
    /// </summary>
    private Action? CreateOpenLedSource()
    {
        INavigationService? navigation = _navigationService;
        DeviceViewModel? device = DeviceViewModel;
        if (navigation is null || device is null)
        {
            return null;
        }

        return () => navigation.Navigate(
            typeof(UnifiedDevicePage),
            new DevicePageNavigationTarget(device, DevicePageSection.General));
    }

    /// <summary>
    /// Applies the device persistence's stored mode on (re)connection without firing
    /// the persistence callback — the device already holds this value.
    /// </summary>
    private void SeedMode()
    {
        // The finally block clears the flag even if a change handler throws; without stored
        // settings the mode falls back to basic.
        _isSeedingMode = true;
        try
        {
            IsBasicMode = _deviceSettings?.InputTestBasicMode ?? true;
        }
        finally
        {
            _isSeedingMode = false;
        }
    }

    /// <summary>
    /// Handles both testers: each is kept when IsFor reports it already serves this joystick,
    /// otherwise it is disposed and rebuilt, or cleared for a null joystick. Assigning a new
    /// AdvancedTester runs OnAdvancedTesterChanged, which moves the subscription and re-evaluates
    /// polling. The dispatcher is null when no WPF Application exists.
    /// </summary>
    private void ReplaceBasicTester(IJoystickDevice? joystick)
    {
        if (AdvancedTester is null || joystick is null || !AdvancedTester.IsFor(joystick))
        {
            AdvancedTester?.Dispose();
            AdvancedTester = joystick is null
                ? null
                : new InputTestAdvancedViewModel(joystick, _timeProvider, System.Windows.Application.Current?.Dispatcher);
        }

        if (BasicTester is not null && joystick is not null && BasicTester.IsFor(joystick))
        {
            return;
        }

        BasicTester?.Dispose();
        BasicTester = joystick is null
            ? null
            : new InputTestBasicViewModel(joystick, _timeProvider, System.Windows.Application.Current?.Dispatcher);
    }

    /// <summary>
    /// Builds one snapshot of everything the advanced tester draws from the adapter. Optional
    /// capability interfaces fall back to null or zero when the adapter lacks them. Clutch mode,
    /// master clutch and bite point prefer the mode source, then the joystick or base adapter. The
    /// right clutch panel is included only when the preview is visible and the clutch is not
    /// combined. RefreshAnalog at the end lets the analog view pick up the tester's rebuilt analog
    /// input list.
    /// </summary>
    private void RefreshAdvancedMap()
    {
        if (AdvancedTester is null || DeviceAdapter is null)
        {
            return;
        }

        IJoystickDevice? joystick = DeviceAdapter.Joystick;
        var modeSource = DeviceAdapter as IInputModeStateSource;
        var ultraLinkSource = DeviceAdapter as IUltraLinkStateSource;
        AdvancedTester.Apply(new InputControlMapSource(
            DeviceAdapter.Wheel,
            joystick?.ButtonCount ?? 0,
            joystick?.PovCount ?? 0,
            modeSource?.ButtonModeSettings,
            modeSource?.EncoderPushButtonActivationMode ?? 0,
            ultraLinkSource?.UltralinkConfig,
            UltralinkButtonMap,
            ultraLinkSource?.UltralinkStatus,
            modeSource?.UltraLinkCapture,
            modeSource?.SmartControls,
            modeSource?.CurrentClutchMode ?? joystick?.ClutchMode,
            modeSource?.MasterClutch ?? joystick?.MasterClutch,
            modeSource?.BitePoint ?? (DeviceAdapter as UsbDeviceAdapterBase)?.BitePoint,
            UltraLinkModeLabels,
            LeftClutchTitle,
            LeftClutchAxisCode,
            Strings.DeviceInputTestStrings.Clutch_RightTitle,
            RightClutchAxisCode,
            ClutchPreviewIsVisible && !IsCombinedClutch,
            modeSource?.WheelSettingsSnapshot));
        RefreshAnalog();
    }

    /// <summary>
    /// The adapter serves as analog source only while active and connected, and only if it is an
    /// IAnalogTransport supporting stream or capture. The existing view is disposed when that
    /// source disappears or IsFor rejects it; otherwise it is reused through ??= and only its
    /// inputs and active flag change. Example: moving to the basic tab keeps the same Analog and
    /// calls SetActiveAsync(false), which is not awaited.
    /// </summary>
    private void RefreshAnalog()
    {
        IAnalogTransport? source = _isActive && IsConnected
            && DeviceAdapter is IAnalogTransport transport
            && (transport.SupportsAnalogStream || transport.SupportsAnalogCapture)
                ? transport
                : null;
        if (Analog is not null &&
            (source is null || !Analog.IsFor(source)))
        {
            Analog.Dispose();
            Analog = null;
        }

        if (AdvancedTester is not null)
        {
            AdvancedTester.IsSignalAvailable = source is not null;
        }

        if (source is null)
        {
            return;
        }

        Analog ??= new InputTestAnalogViewModel(
            source,
            _timeProvider,
            _analogSamples,
            DeviceViewModel?.DisplayName ?? string.Empty,
            DeviceAdapter?.Device?.SerialNumber ?? DeviceViewModel?.DeviceUuid);
        Analog.SetInputs(AdvancedTester?.AnalogInputs ?? []);
        _ = Analog.SetActiveAsync(IsAdvancedMode);
    }

    /// <summary>
    /// A hall lane is matched by its trigger button and an event row by its signal source; any
    /// other target, or no matching input, leaves the selection unchanged and raises nothing.
    /// </summary>
    [RelayCommand]
    private void ShowInSignal(object? target)
    {
        if (Analog is null)
        {
            return;
        }

        AnalogCaptureInput? input = target is InputTestHallLaneViewModel lane
            ? Analog.Inputs.FirstOrDefault(candidate => candidate.TriggerButton == lane.Layout.Button)
            : target is InputTestEventRowViewModel { SignalSource: { } source }
                ? Analog.Inputs.FirstOrDefault(candidate => candidate.Source == source)
                : null;
        if (input is null)
        {
            return;
        }

        Analog.SelectedInput = input;
        SignalRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The joystick's OS type wins first: Legacy maps left to Rz and right to Z,
    /// UnifiedControllerGen2 left to X and right to Y. Other OS types fall through to the clutch
    /// mode. Example: another OS type in Separate mode gives Slider for the left panel and Rz for
    /// the right; in any other mode, or with no joystick, both panels read Z.
    /// </summary>
    private string ResolveAxisCode(bool isLeftClutch)
    {
        var joystick = DeviceAdapter?.Joystick;
        if (joystick is not null)
        {
            switch (joystick.OsType)
            {
                case DeviceOsType.Legacy:
                    return isLeftClutch ? Strings.DeviceInputTestStrings.Axis_CodeRz : Strings.DeviceInputTestStrings.Axis_CodeZ;
                case DeviceOsType.UnifiedControllerGen2:
                    return isLeftClutch ? Strings.DeviceInputTestStrings.Axis_CodeX : Strings.DeviceInputTestStrings.Axis_CodeY;
            }
        }

        // Two-clutch mode: left → dedicated slider axis, right → Rz.
        // All other modes stay on Z for both panels.
        if (joystick?.ClutchMode == ClutchMode.Separate)
        {
            return isLeftClutch ? Strings.DeviceInputTestStrings.Axis_CodeSlider : Strings.DeviceInputTestStrings.Axis_CodeRz;
        }

        return Strings.DeviceInputTestStrings.Axis_CodeZ;
    }

    /// <summary>
    /// Only connection state and adapter id can change which adapter backs the page. The refresh is
    /// invoked synchronously on the UI thread because it writes bound properties.
    /// </summary>
    private void OnDeviceViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_isActive)
        {
            return;
        }

        if (e.PropertyName is not (nameof(DeviceViewModel.ConnectionState) or nameof(DeviceViewModel.AdapterId)))
        {
            return;
        }

        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(RefreshDeviceAdapter);
            return;
        }

        RefreshDeviceAdapter();
    }

    /// <summary>
    /// The method runs synchronously up to its first await; the stored task is only the latest one.
    /// </summary>
    private void RefreshDeviceAdapter() => DeviceAdapterRefreshTask = RefreshDeviceAdapterAsync();

    /// <summary>
    /// Covers three cases. When no adapter exists for the id, the old one is unhooked and disarmed
    /// and the page is cleared. With the same Id (a reconnect), only the instance is swapped:
    /// settings are not reloaded and the version is not bumped, so an in-flight load for this Id
    /// still applies. With a different Id, the old adapter is disarmed, the new one is bound
    /// without settings, and after the settings load and version check the mode is seeded and the
    /// adapter bound again.
    /// </summary>
    private async Task RefreshDeviceAdapterAsync()
    {
        if (!_isActive || DeviceViewModel is null)
        {
            return;
        }

        IUsbDeviceAdapter? replacementAdapter =
            _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
        if (replacementAdapter is null)
        {
            _deviceAdapterRefreshVersion++;
            IUsbDeviceAdapter? adapter = DeviceAdapter;
            if (adapter is not null)
            {
                adapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            }

            await DisarmPreviousRawInputCaptureAsync(adapter);
            DeviceAdapter = null;
            _deviceSettings = null;
            BindDeviceAdapter();
            return;
        }

        if (DeviceAdapter?.Id == replacementAdapter.Id)
        {
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            if (!ReferenceEquals(DeviceAdapter, replacementAdapter))
            {
                // The flag described the old instance; clearing it lets the arming step in
                // BindDeviceAdapter see a transition and arm the new instance when connected.
                _rawInputCaptureArmed = false;
            }

            DeviceAdapter = replacementAdapter;
            BindDeviceAdapter();
            return;
        }

        int refreshVersion = ++_deviceAdapterRefreshVersion;
        IUsbDeviceAdapter? previousAdapter = DeviceAdapter;
        if (previousAdapter is not null)
        {
            previousAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        }

        // Disarming has to happen before DeviceAdapter switches, because
        // UpdateRawInputCaptureArming only talks to the current adapter; afterwards the flag is
        // false, so binding the new adapter arms it.
        await DisarmPreviousRawInputCaptureAsync(previousAdapter);
        DeviceAdapter = replacementAdapter;
        _deviceSettings = null;
        BindDeviceAdapter();
        DeviceSettings settings = await _devicePersistence.LoadDeviceSettingsAsync(replacementAdapter.Id);
        if (!IsCurrentDeviceAdapter(refreshVersion, replacementAdapter))
        {
            return;
        }

        _deviceSettings = settings;
        SeedMode();
        BindDeviceAdapter();
    }

    /// <summary>
    /// Id equality accepts a reconnected instance of the same device; IsCurrentDeviceAdapter below
    /// additionally demands the same instance.
    /// </summary>
    private bool IsCurrentDeviceIdentity(int refreshVersion, IUsbDeviceAdapter adapter) =>
        _isActive &&
        refreshVersion == _deviceAdapterRefreshVersion &&
        DeviceAdapter?.Id == adapter.Id;

    private bool IsCurrentDeviceAdapter(int refreshVersion, IUsbDeviceAdapter adapter) =>
        IsCurrentDeviceIdentity(refreshVersion, adapter) && ReferenceEquals(DeviceAdapter, adapter);

    /// <summary>
    /// Runs after every adapter, joystick or settings change. IsConnected and capture arming are
    /// settled first, then either everything is cleared or rebuilt. The tester list view model is
    /// recreated on every bind, the testers are reused for an unchanged joystick, and the wheel
    /// check exists only while connected. The adapter handler is removed at the start and re-added
    /// near the end, so repeated binds keep one subscription. The advanced map and polling come
    /// last because they read the values set above.
    /// </summary>
    private void BindDeviceAdapter()
    {
        DeviceConnectionState? connectionState = DeviceViewModel?.ConnectionState;
        // Only the connected application-mode state counts as connected. Any other state,
        // or no adapter at all, leaves the device disconnected.
        IsConnected = DeviceAdapter is not null && connectionState is DeviceConnectionState.ConnectedAppMode;
        UpdateRawInputCaptureArming();
        if (DeviceAdapter is null)
        {
            UpdateIoHealthPolling();
            TesterViewModel = null;
            ReplaceWheelCheck(null);
            ReplaceBasicTester(null);
            UltralinkButtonMap = null;
            UltraLinkModeLabels = [];
            UltraLinkSchemeText = string.Empty;
            ShowRawInputCapture = false;
            RawInputCaptureSummary = string.Empty;
            return;
        }

        DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        TesterViewModel = new WheelTesterDeviceListViewModel(DeviceViewModel!, DeviceAdapter);
        ReplaceBasicTester(DeviceAdapter.Joystick);
        ReplaceWheelCheck(IsConnected ? DeviceAdapter : null);
        // Each stored mode-name list becomes a read-only view; with no settings loaded yet the
        // labels are empty.
        UltraLinkModeLabels = [.. _deviceSettings?.UltraLinkModeNames
            .Select(labels => (IReadOnlyList<string>)labels.AsReadOnly()) ?? []];
        RefreshUltralinkButtonMap();
        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            ClutchMode? clutchMode = simOsAdapter.CurrentClutchMode;
            // Button mode hides the clutch preview. Combined and Launch merge the two
            // clutches into one combined panel.
            ClutchPreviewIsVisible = clutchMode != ClutchMode.Button;
            IsCombinedClutch = clutchMode is ClutchMode.Combined or ClutchMode.Launch;
        }
        else
        {
            // Adapters other than the SimOs one report no clutch mode here, so the preview follows
            // joystick presence and is never combined.
            ClutchPreviewIsVisible = DeviceAdapter.Joystick is not null;
            IsCombinedClutch = false;
        }
        ShowRawInputCapture = DeviceAdapter is SimOsUsbDeviceAdapter;
        RefreshRawInputCaptureSummary();
        DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
        OnPropertyChanged(nameof(BitePointValue));
        OnPropertyChanged(nameof(LeftClutchAxisCode));
        OnPropertyChanged(nameof(RightClutchAxisCode));
        RefreshAdvancedMap();
        UpdateIoHealthPolling();
    }

    /// <summary>
    /// Capture is armed only while active, connected and bound to a SimOs adapter, and a call is
    /// made only when that result differs from the flag. When the current adapter is not a SimOs
    /// adapter there is nothing to send, so only the flag changes.
    /// </summary>
    private void UpdateRawInputCaptureArming()
    {
        bool arm = _isActive
            && IsConnected
            && DeviceAdapter is SimOsUsbDeviceAdapter;
        if (arm == _rawInputCaptureArmed)
        {
            return;
        }

        _rawInputCaptureArmed = arm;
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter)
        {
            return;
        }

        RawInputCaptureTask = arm
            ? adapter.ArmRawInputCaptureAsync()
            : adapter.DisarmRawInputCaptureAsync();
    }

    /// <summary>
    /// Returns a completed task when nothing was armed or the adapter is not a SimOs one; the flag
    /// is cleared before the disarm call starts.
    /// </summary>
    private Task DisarmPreviousRawInputCaptureAsync(IUsbDeviceAdapter? previousAdapter)
    {
        if (!_rawInputCaptureArmed || previousAdapter is not SimOsUsbDeviceAdapter adapter)
        {
            return Task.CompletedTask;
        }

        _rawInputCaptureArmed = false;
        return adapter.DisarmRawInputCaptureAsync();
    }

    /// <summary>
    /// Shows waiting text until the adapter has produced a frame; the invariant culture keeps the
    /// numeric fields formatted the same on every locale.
    /// </summary>
    private void RefreshRawInputCaptureSummary()
    {
        RawInputFrame? frame = (DeviceAdapter as SimOsUsbDeviceAdapter)?.LastRawInputFrame;
        RawInputCaptureSummary = frame is null
            ? Strings.DeviceInputTestStrings.RawCapture_Waiting
            : string.Format(CultureInfo.InvariantCulture,
                Strings.DeviceInputTestStrings.RawCapture_SummaryFormat,
                frame.Sequence,
                frame.GpioWord,
                frame.InvalidExpanderMask,
                frame.OfflineExpanderMask);
    }

    /// <summary>
    /// Events from an adapter that is no longer current, or after Cleanup, are ignored. Events from
    /// other threads are handed to UiThreadPost.Run with the dispatcher, and the checks run again
    /// there. One property name can hit several branches. CurrentClutchMode updates the preview
    /// flags before the advanced map is rebuilt, so the map sees the new IsCombinedClutch.
    /// BitePoint both re-raises BitePointValue and rebuilds the map.
    /// </summary>
    private void OnDeviceAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_isActive || !ReferenceEquals(sender, DeviceAdapter))
        {
            return;
        }

        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            UiThreadPost.Run(dispatcher, () => OnDeviceAdapterPropertyChanged(sender, e));
            return;
        }

        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.CurrentClutchMode) &&
            DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapterForPreview)
        {
            ClutchMode? clutchMode = simOsAdapterForPreview.CurrentClutchMode;
            ClutchPreviewIsVisible = clutchMode != ClutchMode.Button;
            IsCombinedClutch = clutchMode is ClutchMode.Combined or ClutchMode.Launch;
        }

        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.BitePoint))
        {
            OnPropertyChanged(nameof(BitePointValue));
        }

        // The names are taken from SimOsUsbDeviceAdapter but match events from any adapter that
        // raises the same names.
        if (e.PropertyName is nameof(SimOsUsbDeviceAdapter.ButtonModeSettings) or
            nameof(SimOsUsbDeviceAdapter.EncoderPushButtonActivationMode) or
            nameof(SimOsUsbDeviceAdapter.WheelSettingsSnapshot) or
            nameof(SimOsUsbDeviceAdapter.UltraLinkCapture) or
            nameof(SimOsUsbDeviceAdapter.SmartControls) or
            nameof(SimOsUsbDeviceAdapter.CurrentClutchMode) or
            nameof(SimOsUsbDeviceAdapter.MasterClutch) or
            nameof(SimOsUsbDeviceAdapter.BitePoint) or
            nameof(SimOsUsbDeviceAdapter.Wheel))
        {
            RefreshAdvancedMap();
        }

        if (e.PropertyName is nameof(SimOsUsbDeviceAdapter.UltralinkConfig) or nameof(SimOsUsbDeviceAdapter.UltralinkStatus))
        {
            RefreshUltralinkButtonMap();
        }

        // A new joystick changes testers, clutch preview and axis codes, so the whole binding is
        // redone.
        if (e.PropertyName == nameof(DeviceAdapter.Joystick))
        {
            BindDeviceAdapter();
        }

        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.LastRawInputFrame))
        {
            RefreshRawInputCaptureSummary();
        }
    }

    /// <summary>
    /// The map and caption are cleared first, so any unmet condition leaves none. A map is built
    /// only for an armed, merged config with a status present, from each encoder's ModeCount. Both
    /// paths end in RefreshAdvancedMap so the tester drops or picks up the map.
    /// </summary>
    private void RefreshUltralinkButtonMap()
    {
        UltralinkButtonMap = null;
        UltraLinkSchemeText = string.Empty;
        if (DeviceAdapter is not IUltraLinkStateSource adapter ||
            adapter.UltralinkConfig is not { IsArmed: true, Merged: true } config ||
            adapter.UltralinkStatus is not { } status)
        {
            RefreshAdvancedMap();
            return;
        }

        var buttonMap = new UltralinkButtonMap(
            config,
            [.. status.Encoders.Select(encoder => encoder.ModeCount)])
        {
            ClockwiseIsUpperButton = ((IUltraLinkStateSource)DeviceAdapter).UltraLinkClockwiseIsUpperButton
        };
        UltralinkButtonMap = buttonMap;
        UltraLinkSchemeText = ResolveSchemeText(config, buttonMap);
        RefreshAdvancedMap();
    }

    /// <summary>
    /// Only slots with allocated modes count, and all of them must share one inversion setting.
    /// Example: slots with 2, 0 and 3 modes, inverted false, ignored, false, give the caption for
    /// false. If the third is true the result is empty, and it is also empty when no slot has
    /// modes.
    /// </summary>
    private static string ResolveSchemeText(UltralinkConfig config, UltralinkButtonMap buttonMap)
    {
        bool? isInverted = null;
        foreach (UltralinkButtonSlot slot in buttonMap.Slots)
        {
            if (slot.AllocatedModeCount == 0)
            {
                continue;
            }

            bool slotInverted = config.IsInverted(slot.SlotIndex);
            if (isInverted is { } current && current != slotInverted)
            {
                return string.Empty;
            }

            isInverted = slotInverted;
        }

        return isInverted is { } scheme ? UltraLinkInteractionScheme.CaptionFor(scheme) : string.Empty;
    }

    /// <summary>
    /// Hall sensor flags live on the tester, so the subscription follows the current instance and
    /// polling is re-evaluated for it.
    /// </summary>
    partial void OnAdvancedTesterChanged(InputTestAdvancedViewModel? oldValue, InputTestAdvancedViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnAdvancedTesterPropertyChanged;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnAdvancedTesterPropertyChanged;
        }

        UpdateIoHealthPolling();
    }

    /// <summary>
    /// Both IsBasicMode hooks run on each change. This one skips seeding and the time before
    /// settings load, then updates the in-memory copy and starts a stored-settings update keyed by
    /// DeviceId without awaiting it.
    /// </summary>
    partial void OnIsBasicModeChanged(bool value)
    {
        if (_isSeedingMode || _deviceSettings is not { } settings)
        {
            return;
        }

        settings.InputTestBasicMode = value;
        _ = _devicePersistence.UpdateDeviceSettingsAsync(settings.DeviceId, stored => stored.InputTestBasicMode = value);
    }

    /// <summary>
    /// Runs for seeded changes too, so polling follows the mode restored from settings.
    /// </summary>
    partial void OnIsBasicModeChanged(bool oldValue, bool newValue)
    {
        UpdateIoHealthPolling();
    }

    /// <summary>
    /// Leaving wheel-check mode cancels a check still running, then polling is re-evaluated because
    /// the advanced tab may now be showing.
    /// </summary>
    partial void OnIsWheelCheckModeChanged(bool value)
    {
        if (!value && WheelCheck is { IsRunning: true } activeWheelCheck)
        {
            activeWheelCheck.Cancel();
        }

        UpdateIoHealthPolling();
    }

    /// <summary>
    /// The subscription follows the current wheel check so ShowAdvancedTester tracks its input
    /// step.
    /// </summary>
    partial void OnWheelCheckChanged(WheelCheckViewModel? oldValue, WheelCheckViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnWheelCheckPropertyChanged;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnWheelCheckPropertyChanged;
        }
    }

    private void OnWheelCheckPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WheelCheckViewModel.IsInputStep))
        {
            OnPropertyChanged(nameof(ShowAdvancedTester));
        }
    }
}
