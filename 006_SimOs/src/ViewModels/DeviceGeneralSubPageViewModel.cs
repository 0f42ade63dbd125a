/*
 * Holds the state and bindable lists behind a device's general settings page: smart control toggle
 * lists, front button modes, clutch mode and bite point, and declared display options. The
 * constructor takes two required services and optional ones, creating its own LED source switcher
 * and button budget coordinator when none are injected. It hooks the coordinator's Changed event
 * and, if a telemetry dispatcher is present, its StaleStateChanged event. Clutch mode changes
 * raise notifications for the derived properties that depend on it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Core.Display;
using SimOs.Core.Devices.Persistence;
using SimOs.Services;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Installer.Services;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Core.Troubleshooting;
using SimOs.Shared.Devices;
using SimOs.Resources.Strings;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceGeneralSubPageViewModel : ViewModelBase
{
    /// <summary>
    /// Being a const false, any check against it is settled at compile time until the value is
    /// changed here.
    /// </summary>
    private const bool StartupAnimationSettingsSupported = false;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IDevicePersistence _devicePersistence;
    private readonly ILedSourceSwitcher _ledSourceSwitcher;
    private readonly ILedSourceSetupCheckPrompt? _setupCheckPrompt;
    private readonly IComponentUpdateService? _componentUpdateService;
    private readonly AtsrPluginInstallationService? _atsrPluginService;
    private readonly IThreadContextAwareSnackbarService? _snackbarService;
    private readonly TelemetryDispatcher? _telemetryDispatcher;
    private readonly ILoggerAdapter<DeviceGeneralSubPageViewModel>? _logger;
    /// <summary>
    /// When no coordinator is injected, the constructor creates a private one, so only this
    /// instance sees its Changed events.
    /// </summary>
    private readonly ExtendedButtonBudgetCoordinator _budgetCoordinator;
    private bool _pendingSmartControlsLocalFeedbackDeviceEcho;
    private OutputOwnershipState _ownership;
    private CancellationTokenSource? _bitePointCts;
    private CancellationTokenSource? _pulseWidthCts;
    private CancellationTokenSource? _deadzoneCts;
    private DeviceSettings _deviceSettings;
    private bool _clutchModeRuntimeDirty;
    private bool _bitePointRuntimeDirty;
    /// <summary>
    /// Nullable so that "no value confirmed yet" stays distinct from any real mode, which a plain
    /// enum default could not express.
    /// </summary>
    private ClutchMode? _confirmedRuntimeClutchMode;
    private double? _confirmedRuntimeBitePoint;
    private UltralinkConfigModeStatus? _appliedConfigMode;
    private IDisposable? _onWheelConfigurationWatch;
    /// <summary>
    /// Separate counters for clutch mode and bite point, so a change to one setting does not touch
    /// the other's count.
    /// </summary>
    private long _clutchModeRuntimeRevision;
    private long _bitePointRuntimeRevision;
    private LaunchGuardStatusState? _loggedLaunchGuardStatusState;
    private ITimer? _launchGuardForceTimer;
    private ExtendedButtonBudgetCheck _frontButtonsCombinedCheck;
    private ExtendedButtonBudgetCheck _frontButtonsWriteCheck;

    public ObservableCollection<SmartControlToggleViewModel> SmartControlAccelerationSources { get; }
        = [];

    public ObservableCollection<SmartControlToggleViewModel> SmartControlPushSources { get; }
        = [];

    public ObservableCollection<SmartControlToggleViewModel> SmartControlThumbSources { get; }
        = [];

    public ObservableCollection<SmartControlToggleViewModel> SmartControlFunkySources { get; }
        = [];

    /// <summary>
    /// Lists keep insertion order and allow duplicates, so the same value can be queued more than
    /// once.
    /// </summary>
    private readonly List<ClutchMode> _pendingClutchModeDeviceEchoes = [];
    private readonly List<Clutch> _pendingMasterClutchDeviceEchoes = [];
    /// <summary>
    /// Both tiles start at index 0 on the Buttons lane; they are fields rather than readonly, so
    /// they can be replaced later.
    /// </summary>
    private InputTestTileViewModel _leftClutchButtonTile = new InputTestTileViewModel(0, InputTestLane.Buttons);
    private InputTestTileViewModel _rightClutchButtonTile = new InputTestTileViewModel(0, InputTestLane.Buttons);

    /// <summary>
    /// Each timing path gets its own internally settable provider, so a controllable clock can
    /// replace one without affecting the others.
    /// </summary>
    internal TimeProvider PreviewTimeProvider { get; set; } = TimeProvider.System;
    internal TimeProvider SettingApplyTimeProvider { get; set; } = TimeProvider.System;
    internal TimeProvider LaunchGuardForceTimeProvider { get; set; } = TimeProvider.System;
    /// <summary>
    /// Four fixed entries with None first, each pairing a display type with its localized label.
    /// </summary>
    public IReadOnlyList<DeclaredDisplayOption> DeclaredDisplayOptions { get; }
        =
        [
            new DeclaredDisplayOption(DisplayType.None, DeviceGeneralStrings.DeclaredDisplay_None),
            new DeclaredDisplayOption(DisplayType.Usbd480, DeviceGeneralStrings.DeclaredDisplay_Usbd480),
            new DeclaredDisplayOption(DisplayType.VoCore, DeviceGeneralStrings.DeclaredDisplay_VoCore),
            new DeclaredDisplayOption(DisplayType.VoCoreMPro, DeviceGeneralStrings.DeclaredDisplay_VoCoreMPro),
        ];

    public ObservableCollection<ButtonModeSettingViewModel> FrontButtons { get; } = [];

    public IReadOnlyList<ButtonModeChoice> FrontButtonModeChoices { get; }
        =
        [
            new ButtonModeChoice(ButtonMode.Normal, DeviceUltraLinkStrings.ButtonModes_Normal),
            new ButtonModeChoice(ButtonMode.Secondary, DeviceUltraLinkStrings.ButtonModes_Secondary),
            new ButtonModeChoice(ButtonMode.LayeredHold, DeviceUltraLinkStrings.ButtonModes_LayeredHold),
            new ButtonModeChoice(ButtonMode.Toggle, DeviceUltraLinkStrings.ButtonModes_Toggle),
        ];

    /// <summary>
    /// Range(1, 8) yields step counts 1 to 8, each stored as a byte and labelled with steps × 0.5
    /// seconds. For example, step 1 shows 0.5 and step 8 shows 4. Labels are formatted once, with
    /// the culture current at construction time.
    /// </summary>
    public IReadOnlyList<FrontButtonHoldChoice> FrontButtonHoldChoices { get; }
        = Enumerable.Range(1, 8)
            .Select(steps => new FrontButtonHoldChoice(
                    (byte)steps,
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        DeviceUltraLinkStrings.ButtonModes_SecondsFormat,
                        steps * 0.5)))
            .ToArray();

    /// <summary>
    /// Starts empty rather than null, so string checks need no null handling.
    /// </summary>
    private string _frontButtonsSaveBlock = string.Empty;

    /// <summary>
    /// Only the device manager and persistence are required; each optional dependency may stay
    /// null, apart from the LED switcher and budget coordinator, which fall back to new instances.
    /// </summary>
    public DeviceGeneralSubPageViewModel(
        IDeviceManagerService deviceManagerService,
        IDevicePersistence devicePersistence,
        IComponentUpdateService? componentUpdateService = null,
        AtsrPluginInstallationService? atsrPluginService = null,
        IThreadContextAwareSnackbarService? snackbarService = null,
        TelemetryDispatcher? telemetryDispatcher = null,
        ILoggerAdapter<DeviceGeneralSubPageViewModel>? logger = null,
        ILedSourceSwitcher? ledSourceSwitcher = null,
        ILedSourceSetupCheckPrompt? setupCheckPrompt = null,
        ManufacturingModeSetting? manufacturingMode = null,
        ExtendedButtonBudgetCoordinator? budgetCoordinator = null)
    {
        // A missing manufacturing mode setting is treated as disabled.
        BodySerialEditor = new BodySerialEditorViewModel(manufacturingMode?.IsEnabled ?? false);
        _budgetCoordinator = budgetCoordinator ?? new ExtendedButtonBudgetCoordinator();
        // Subscribes before the other fields are assigned, so a Changed event raised during
        // construction would reach the handler before those fields are set.
        _budgetCoordinator.Changed += OnSharedBudgetChanged;
        _setupCheckPrompt = setupCheckPrompt;
        // The fallback switcher is built from the same device manager and persistence that this
        // view model stores.
        _ledSourceSwitcher = ledSourceSwitcher ?? new LedSourceSwitcher(deviceManagerService, devicePersistence);
        _deviceManagerService = deviceManagerService;
        _devicePersistence = devicePersistence;
        _componentUpdateService = componentUpdateService;
        _atsrPluginService = atsrPluginService;
        _snackbarService = snackbarService;
        _telemetryDispatcher = telemetryDispatcher;
        _logger = logger;

        // The telemetry subscription exists only when a dispatcher was supplied; with none,
        // stale-state changes never reach this instance.
        if (_telemetryDispatcher != null)
        {
            _telemetryDispatcher.StaleStateChanged += OnTelemetryStaleStateChanged;
        }
    }

    [ObservableProperty]
    public partial DeviceViewModel? DeviceViewModel { get; set; }

    /// <summary>
    /// Gets or sets the device adapter for typed communication.
    /// </summary>
    [ObservableProperty]
    public partial IUsbDeviceAdapter? DeviceAdapter { get; set; }

    /// <summary>
    /// Each of the three clutch status flags notifies ClutchSettingsStatusText and
    /// ShowClutchSettingsStatus, so the shown status refreshes whenever any one of them flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClutchSettingsStatusText), nameof(ShowClutchSettingsStatus))]
    public partial bool HasUnsavedRuntimeClutchSettings { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClutchSettingsStatusText), nameof(ShowClutchSettingsStatus))]
    public partial bool ClutchSettingsOperationFailed { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClutchSettingsStatusText), nameof(ShowClutchSettingsStatus))]
    public partial bool ClutchSettingsSaveFailed { get; set; }

    /// <summary>
    /// A change notifies nine dependent properties. A new property derived from the clutch mode
    /// must be added to this list, or bindings to it will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClutchModePreviewIsVisible))]
    [NotifyPropertyChangedFor(nameof(ButtonModeIsEnabled))]
    [NotifyPropertyChangedFor(nameof(IsCombinedClutch))]
    [NotifyPropertyChangedFor(nameof(MasterClutchIsVisible))]
    [NotifyPropertyChangedFor(nameof(BitePointIsVisible))]
    [NotifyPropertyChangedFor(nameof(EffectiveBitePointValue))]
    [NotifyPropertyChangedFor(nameof(IsInCalibrationMode))]
    [NotifyPropertyChangedFor(nameof(LaunchGuardModeSupported))]
    [NotifyPropertyChangedFor(nameof(ShowLaunchGuard))]
    public partial ClutchMode? CurrentClutchMode { get; set; }

    /// <summary>
    /// Only this class can set it; bindings can read it but not change it.
    /// </summary>
    public bool IsSyncingFromDevice { get; private set; }

    /// <summary>
    /// Created once in the constructor and never replaced.
    /// </summary>
    public BodySerialEditorViewModel BodySerialEditor { get; }
}
