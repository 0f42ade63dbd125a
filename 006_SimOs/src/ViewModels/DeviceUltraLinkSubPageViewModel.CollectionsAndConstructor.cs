/*
 * Holds the observable state of the UltraLink sub-page: encoder and button-mode collections with
 * their fixed choice lists, staged lighting and budget text, power-monitoring readings, and the
 * fields that pace power polling and serialise device commands. Card dial colours come from
 * copying the driven-encoder list, layering it over the lower LED profile, recomputing that in an
 * isolated preview engine and slicing each encoder's logical LED range into WPF colours. Lighting
 * snapshots that arrive off the UI thread are re-posted to the dispatcher, and the lighting
 * context is refreshed only when the snapshot's device id matches the current adapter. The
 * constructor subscribes to the budget coordinator, creating one if none is passed, then wires the
 * lighting services and a 250 ms pulse latch for button state.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using SimOs.Controls;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Led;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Logging;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Shared.Devices;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands.Led;
using Wpf.Ui;

namespace SimOs.ViewModels;

/// <summary>
/// View model for the UltraLink device sub-page.
/// Provides real-time power monitoring with historical chart data.
/// </summary>
public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Re-raises change notifications for the numbering, budget, native-button, wheel-budget and
    /// column-label properties in one batch, so every binding re-reads them together after a value
    /// they depend on changes.
    /// </summary>
    private void NotifyAdvancedChanged()
    {
        OnPropertyChanged(nameof(IsStableNumbering));
        OnPropertyChanged(nameof(IsCompactNumbering));
        OnPropertyChanged(nameof(BudgetLegend));
        OnPropertyChanged(nameof(ShowsNativeButtons));
        OnPropertyChanged(nameof(NativeButtonsText));
        OnPropertyChanged(nameof(ShowsWheelRunningBudget));
        OnPropertyChanged(nameof(WheelRunningBudgetText));
        OnPropertyChanged(nameof(ButtonPairColumnLabels));
    }

    /// <summary>
    /// Collection of encoders (hat switch axes) for this UltraLink device.
    /// </summary>
    public ObservableCollection<UltraLinkEncoderViewModel> Encoders { get; } = new();

    public ObservableCollection<UltraLinkEncoderViewModel> DisplayEncoders { get; } = new();

    public ObservableCollection<UltraLinkEncoderViewModel> NumberedEncoders { get; } = new();


    /// <summary>
    /// Collection of per-button firmware mode settings.
    /// </summary>
    public ObservableCollection<ButtonModeSettingViewModel> ButtonModes { get; } = new();

    /// <summary>
    /// Pairs each of the four offered ButtonMode values with its localized label, so a picker can
    /// bind the label and write back the enum value.
    /// </summary>
    public IReadOnlyList<ButtonModeChoice> ButtonModeChoices { get; } =
    [
        new ButtonModeChoice(ButtonMode.Normal, DeviceUltraLinkStrings.ButtonModes_Normal),
        new ButtonModeChoice(ButtonMode.Secondary, DeviceUltraLinkStrings.ButtonModes_Secondary),
        new ButtonModeChoice(ButtonMode.LayeredHold, DeviceUltraLinkStrings.ButtonModes_LayeredHold),
        new ButtonModeChoice(ButtonMode.Toggle, DeviceUltraLinkStrings.ButtonModes_Toggle)
    ];

    /// <summary>
    /// Hold steps are offered as bytes from 1 to 8; zero is not among the choices.
    /// </summary>
    public IReadOnlyList<byte> ButtonHoldStepChoices { get; } = [1, 2, 3, 4, 5, 6, 7, 8];

    public IReadOnlyList<UltraLinkButtonAllocationPolicyOption> AllocationPolicies { get; } =
        UltraLinkButtonAllocationPolicyOption.All;

    /// <summary>
    /// A new page starts on the Stable allocation policy until another option is selected.
    /// </summary>
    private UltraLinkButtonAllocationPolicyOption _selectedAllocationPolicy =
        UltraLinkButtonAllocationPolicyOption.Stable;

    public IReadOnlyList<UltraLinkLabelPreset> LabelPresets { get; } =
        UltraLinkLabelPreset.All;

#pragma warning disable SA1010 // Collection-expression syntax unsupported by the Roslyn version bundled with VS2022 (pre-.NET 10 SDK).
    /// <summary>
    /// Each staged entry keeps an index together with its current and original values, so a move
    /// can be compared against, or returned to, where it started.
    /// </summary>
    private readonly List<(int Index, int Current, int Original)> _stagedModeMoves = new();
    /// <summary>
    /// Empty arrays and strings rather than null let bindings and Count checks read these fields
    /// before any lighting data exists; RefreshCardDials treats an empty driven list as "no dial
    /// colours".
    /// </summary>
    private IReadOnlyList<UltraLinkDrivenEncoder> _lightingDriven = Array.Empty<UltraLinkDrivenEncoder>();
    private IReadOnlyList<Color> _lightingPreviewColors = Array.Empty<Color>();
    private IReadOnlyList<string> _lightingSegmentLabels = Array.Empty<string>();
    private string _lightingPreviewDescription = string.Empty;
    private IReadOnlyList<UltraLinkLightingDialPosition> _lightingDialPositions =
        Array.Empty<UltraLinkLightingDialPosition>();
    private string _lightingDialsDescription = string.Empty;
    private string _lightingEditedLabel = string.Empty;
    private string _sharedBudgetSaveBlock = string.Empty;
    private string _lightingDialsEncoderLabel = string.Empty;
#pragma warning restore SA1010

    /// <summary>
    /// Gets or sets the device view model (wrapper with UI properties).
    /// </summary>
    [ObservableProperty]
    public partial DeviceViewModel? DeviceViewModel { get; set; }

    /// <summary>
    /// Gets or sets the device adapter for communication.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseUltraLink))]
    [NotifyPropertyChangedFor(nameof(CanUsePowerMonitoring))]
    public partial IUsbDeviceAdapter? DeviceAdapter { get; set; }

    /// <summary>Gets whether this connection supports firmware power monitoring.</summary>
    public bool CanUsePowerMonitoring =>
        DeviceAdapter is SimOsUsbDeviceAdapter { PowerEstimate: not null };

    /// <summary>Gets or sets current device draw in milliamps.</summary>
    [ObservableProperty] public partial int PowerCurrentMilliamps { get; set; }
    /// <summary>Gets or sets the run average device draw in milliamps.</summary>
    [ObservableProperty] public partial int PowerAverageMilliamps { get; set; }
    /// <summary>Gets or sets the observed device draw peak in milliamps.</summary>
    [ObservableProperty] public partial int PowerPeakMilliamps { get; set; }
    /// <summary>Gets or sets the number of power samples in the current run.</summary>
    [ObservableProperty] public partial int PowerSampleCount { get; set; }
    /// <summary>Gets or sets the fixed-scale live power history geometry.</summary>
    [ObservableProperty] public partial PointCollection PowerHistoryPoints { get; set; } = new();

    /// <summary>
    /// Gets or sets whether power draw telemetry is available on this device.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPowerEstimateAvailable { get; set; }

    /// <summary>
    /// Gets or sets firmware power-estimator availability.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerEstimateStatusText))]
    public partial PowerEstimateAvailability PowerEstimateAvailability { get; set; } =
        PowerEstimateAvailability.Unknown;

    /// <summary>
    /// Gets or sets whether this adapter cannot request power telemetry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerEstimateStatusText))]
    public partial bool IsPowerMonitoringUnavailable { get; set; }

    /// <summary>
    /// The monitoring-unavailable flag takes precedence over the estimator state. Any availability
    /// other than NotCalibrated or CalibratedForOtherHardware shows the waiting text.
    /// </summary>
    public string PowerEstimateStatusText =>
        IsPowerMonitoringUnavailable ? DeviceUltraLinkStrings.PowerEstimate_MonitoringUnavailable :
        PowerEstimateAvailability switch
        {
            PowerEstimateAvailability.NotCalibrated => DeviceUltraLinkStrings.PowerEstimate_NotCalibrated,
            PowerEstimateAvailability.CalibratedForOtherHardware =>
                DeviceUltraLinkStrings.PowerEstimate_OtherHardware,
            _ => DeviceUltraLinkStrings.PowerEstimate_Waiting
        };

    /// <summary>Gets or sets the requested global brightness percentage.</summary>
    [ObservableProperty] public partial int PowerBrightness { get; set; }
    /// <summary>Gets or sets whether the documented test pattern is active.</summary>
    [ObservableProperty] public partial bool IsPowerTestPatternActive { get; set; }
    /// <summary>Gets or sets whether calibration conditions are currently met.</summary>
    [ObservableProperty] public partial bool IsPowerCalibrationValid { get; set; }
    /// <summary>Base firmware milliamps before enabled lighting is added.</summary>
    [ObservableProperty] public partial int PowerCalibrationBaseMilliamps { get; set; }
    /// <summary>PC-side miscellaneous milliamps excluded from measured lighting draw.</summary>
    [ObservableProperty] public partial int PowerCalibrationAccessoryMilliamps { get; set; }

    /// <summary>
    /// Builds per-encoder dial colours only when the adapter, map, lower profile, preference
    /// service, preview service and at least one driven encoder are all present; otherwise the
    /// dictionary stays empty and every encoder's colours are cleared to null.
    /// </summary>
    private void RefreshCardDials(
        SimOsUsbDeviceAdapter? adapter, LedMap? map, LedProfile? lowerProfile)
    {
        var colors = new Dictionary<int, IReadOnlyList<Color>>();
        if (adapter is not null && map is { } deviceMap &&
            lowerProfile is not null && _lightingPreferences is not null &&
            _lightingPreviewService is not null && _lightingDriven.Count > 0)
        {
            // The isolated preview engine is created on first use and then reused across refreshes
            // until DisposeCardDials releases it.
            _cardDialPreview ??= _lightingPreviewService.CreateIsolated();
            // The with-expression gives each record a fresh copy, so BuildProfile receives copies
            // rather than the instances held in _lightingDriven.
            UltraLinkDrivenEncoder[] driven = _lightingDriven
                .Select(static item => item with { }).ToArray();
            LedProfile effective = UltraLinkLightingOverlay.BuildProfile(
                lowerProfile, deviceMap, driven, adapter.Wheel,
                _lightingPreferences.GetCachedOrDefault(adapter.LightingPreferenceDeviceId));
            RgbColor[] logical = _cardDialPreview.Recompute(effective, deviceMap).ToArray();
            foreach (UltraLinkDrivenEncoder item in driven)
            {
                // Entries whose range falls outside the recomputed buffer are skipped instead of
                // throwing; for example, with 12 logical colours (indices 0 to 11), an entry whose
                // LogicalEnd is 12 is skipped.
                if (item.LedCount <= 0 || item.LogicalStart < 0 ||
                    item.LogicalEnd >= logical.Length)
                {
                    continue;
                }

                // Takes LedCount colours starting at LogicalStart and converts each RgbColor to a
                // WPF Color. An encoder index that appears twice keeps the later slice.
                colors[item.EncoderIndex] = logical
                    .Skip(item.LogicalStart)
                    .Take(item.LedCount)
                    .Select(color => Color.FromRgb(color.R, color.G, color.B))
                    .ToArray();
            }
        }

        // Encoders with no computed entry get null, which clears any dial colours they showed
        // before.
        foreach (UltraLinkEncoderViewModel encoder in this.Encoders)
        {
            IReadOnlyList<Color>? next = colors.GetValueOrDefault(encoder.Index);
            IReadOnlyList<Color>? current = encoder.CardDialSegmentColors;
            // The property is assigned only when the value really changes (null to colours,
            // colours to null, or a different sequence), so unchanged dials raise no change
            // notification.
            if ((next is null && current is not null) ||
                (next is not null && (current is null || !current.SequenceEqual(next))))
            {
                encoder.CardDialSegmentColors = next;
            }
        }
    }

    /// <summary>
    /// The preview is released first, and then the refresh runs with null inputs, which skips
    /// recomputation and clears the colours on all encoders.
    /// </summary>
    private void DisposeCardDials()
    {
        _cardDialPreview?.Dispose();
        _cardDialPreview = null;
        RefreshCardDials(null, null, null);
    }

    /// <summary>
    /// Snapshots may arrive on any thread, so the handler re-posts itself to the dispatcher. When
    /// there is no Application, it runs inline.
    /// </summary>
    private void OnCardDialLightingChanged(UltraLinkLightingSnapshot snapshot)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnCardDialLightingChanged(snapshot));
            return;
        }

        // Snapshots for other devices are ignored, so only a change to this adapter's lighting
        // preferences triggers a context refresh.
        if (this.DeviceAdapter is SimOsUsbDeviceAdapter adapter && adapter.LightingPreferenceDeviceId == snapshot.DeviceId)
        {
            RefreshLightingContext();
        }
    }

    /// <summary>
    /// These expose the in-flight power-monitoring and navigation-refresh tasks to internal
    /// callers, which can await them.
    /// </summary>
    internal System.Threading.Tasks.Task? PowerMonitoringTask => _powerMonitoringTask;
    internal System.Threading.Tasks.Task? NavigationRefreshTask => _navigationRefresh;

    /// <summary>
    /// The semaphore admits one device command at a time; the separate lock object guards access to
    /// the gate itself.
    /// </summary>
    private readonly SemaphoreSlim _deviceCommandGate = new(1, 1);
    private readonly object _deviceCommandGateSync = new();
    /// <summary>
    /// A HashSet records each adapter id at most once, even if an incomplete apply is reported for
    /// it repeatedly.
    /// </summary>
    private readonly HashSet<Guid> _incompleteApplyAdapterIds = new();
    private readonly List<int> _powerSamples = new();
    /// <summary>
    /// Poll interval, time provider and retry policy are internal and settable, so the one-second
    /// polling cadence and the time source can be replaced without a real clock.
    /// </summary>
    internal TimeSpan PowerPollInterval { get; set; } = TimeSpan.FromSeconds(1);
    internal TimeProvider PowerPollTimeProvider { get; set; } = TimeProvider.System;
    internal IxtadorCcSetRetryPolicy PowerLimitRetryPolicy { get; set; } = new();
    /// <summary>
    /// The power history starts with a 1000 mA scale and room for 100 points.
    /// </summary>
    private int _powerScaleMilliamps = 1000;
    private int _powerHistoryLength = 100;

    /// <summary>
    /// Encoder indices whose names have unsaved edits; the set collapses repeated edits to one
    /// entry per encoder.
    /// </summary>
    private readonly HashSet<int> _dirtyNameEncoders = new();

    /// <summary>
    /// Only the device manager, persistence and logger are required. Every other dependency may be
    /// null, and some (the budget coordinator, region map registry and time provider) fall back to
    /// defaults created here.
    /// </summary>
    public DeviceUltraLinkSubPageViewModel(
        IDeviceManagerService deviceManagerService,
        IDevicePersistence devicePersistence,
        ILoggerAdapter<DeviceUltraLinkSubPageViewModel> logger,
        RegionMapRegistry? regionMapRegistry = null,
        INavigationService? navigationService = null,
        UltraLinkLightingPreferenceService? lightingPreferences = null,
        LedEnginePreviewService? lightingPreviewService = null,
        LedMapRegistry? lightingMaps = null,
        IProfileManager? lightingProfiles = null,
        BasicLedProfileComposer? lightingBasicComposer = null,
        TelemetryDispatcher? lightingTelemetry = null,
        IConfirmationDialogService? lightingConfirmation = null,
        IContentNavigationService? contentNavigationService = null,
        TimeProvider? lightingTimeProvider = null,
        UltraLinkModeNameSync? modeNameSync = null,
        ExtendedButtonBudgetCoordinator? budgetCoordinator = null)
    {
        // The coordinator is subscribed to before any other field is assigned, so a shared
        // instance that is passed in notifies this page of budget changes made elsewhere.
        _budgetCoordinator = budgetCoordinator ?? new ExtendedButtonBudgetCoordinator();
        _budgetCoordinator.Changed += OnSharedBudgetChanged;
        _deviceManagerService = deviceManagerService;
        _devicePersistence = devicePersistence;
        _modeNameSync = modeNameSync;
        _logger = logger;
        _regionMapRegistry = regionMapRegistry ?? new RegionMapRegistry();
        _navigationService = navigationService;
        _lightingContentNavigation = contentNavigationService;
        _lightingTimeProvider = lightingTimeProvider ?? TimeProvider.System;
        // The lighting dependencies are passed on together to InitializeLightingServices, which
        // stores them in one place.
        InitializeLightingServices(
            lightingPreferences, lightingPreviewService, lightingMaps,
            lightingProfiles, lightingBasicComposer, lightingTelemetry, lightingConfirmation);
        // The latch calls ApplyJoystickButtonState with a 250 ms window, so button pulses shorter
        // than that can still be shown.
        _buttonPulseLatch = new PulseVisibilityLatch(TimeSpan.FromMilliseconds(250),
            ApplyJoystickButtonState);
    }
}
