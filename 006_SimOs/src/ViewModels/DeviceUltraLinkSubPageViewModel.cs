using System.Buffers;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Logging;
using SimOs.Core.Visualizer.Services;
using SimOs.Models.Data;
using SimOs.Services;
using SimOs.Shared.Devices;
using SimOs.ViewModels.Led;
using Wpf.Ui;
using Wpf.Ui.Controls;
using DeviceUltraLinkStrings = SimOs.Resources.Strings.DeviceUltraLinkStrings;

namespace SimOs.ViewModels;

/// <summary>
/// Device page for the UltraLink wheel: encoders, button numbering, the shared button budget
/// and bite-point trims, mirrored from the wheel.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
{
    private const bool FrontButtonSurfaceEnabled = false;
    private const int ButtonsPerMode = 2;
    private const int PowerHistoryCapacity = 90;
    private const int PowerChartHeight = 100;
    private const int PowerChartWidth = 100;
    private const int MaxSaveAttempts = 3;
    private const int BudgetSegmentCount = 7;

    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IDevicePersistence _devicePersistence;
    private readonly UltraLinkModeNameSync _modeNameSync;
    private readonly ILoggerAdapter<DeviceUltraLinkSubPageViewModel> _logger;
    private readonly RegionMapRegistry _regionMapRegistry;
    private readonly PulseVisibilityLatch _buttonPulseLatch;
    private readonly INavigationService _navigationService;
    private DeviceSettings? _deviceSettings;
    private IJoystickDevice? _joystick;
    private Guid? _loadedAdapterId;
    private bool _loadingNames;
    private bool _namesDirty;
    private bool _buttonPairEditPending;
    private bool _syncing;
    private bool _masterEnabledEditPending;
    private bool _hasUnconfirmedWrite;
    private bool _restartClaimPending;
    private bool _modeCountsUnwritten;
    private byte _writtenMasterEnabled;
    private byte _writtenEnabledMask;
    private byte _writtenInvertedMask;
    private long _editRevision;
    private long _writtenEditRevision;
    private TaskCompletionSource? _powerMonitoringStop;
    private Task? _powerMonitoringTask;
    private PowerEstimateSnapshot? _lastPowerEstimateSnapshot;
    private bool _powerLimitEditPending;
    private bool _powerSyncing;
    private byte? _pendingPowerLimitCeiling;
    private bool _configRequestFailed;
    private IReadOnlyList<ButtonModeSetting>? _reportedButtonModeSettings;
    private bool _configReceiptAwaited;
    private long _configReceiptBaseline;
    private IUsbDeviceApi? _configReceiptConnection;
    private int _configReceiptConnectionGeneration;

    private LedEnginePreviewService? _cardDialPreview;
    private bool _numbering;
    private bool _hasAppliedButtonNumbers;
    private bool _linkSessionRan;
    private bool _linkStartedWithMasterOff;
    private bool _linkEncoderPicked;
    private bool _selectingDefaultLinkEncoder;
    private UltraLinkCaptureState _lastLinkState = UltraLinkCaptureState.Idle;
    private int _encoderColumns;
    private long _navigationGeneration;
    private long _refreshRunId;
    private bool _isNavigationActive;
    private volatile bool _disposed;
    private int _deviceCommandUsers;
    private Task? _navigationRefresh;

    private UltraLinkEncoderViewModel? _observedEditEncoder;
    private UltraLinkLightingEditorViewModel? _observedEditLighting;
    private bool _openingEditLighting;
    private bool _biteTrimStaged;
    private int? _editStartMode;
    private bool _editSelectedWheelMode;
    private readonly TimeProvider _lightingTimeProvider;
    private UltraLinkLightingPreferenceService? _lightingPreferences;
    private LedEnginePreviewService? _lightingPreviewService;
    private LedMapRegistry? _lightingMaps;
    private IProfileManager? _lightingProfiles;
    private BasicLedProfileComposer? _lightingBasicComposer;
    private TelemetryDispatcher? _lightingTelemetry;
    private IConfirmationDialogService? _lightingConfirmation;
    private IContentNavigationService? _lightingContentNavigation;
    private Guid? _lightingAdapterId;
    private LedMap? _lightingMap;
    private LedProfile? _lightingLowerProfile;
    private LedProfile? _lightingSavedProfile;
    private BasicLedProfileSettings _lightingBasicSettings;
    private object? _lightingMapClusters;
    private bool _lightingWasBasic;
    private long _lightingDraftRevision;
    private long _lightingFocusRevision;
    private bool _lightingActualFresh;
    private bool _lightingStoreSubscribed;
    private bool _lightingAttachmentPending;
    private bool _lightingRetained;
    private readonly ExtendedButtonBudgetCoordinator _budgetCoordinator;
    private int _frontBudgetButtons;
    private bool _publishedOwnFrontButtons;
    private bool _sharedBudgetBlocksSave;
    private ExtendedButtonBudgetCheck _sharedBudgetCombinedCheck;
    private ExtendedButtonBudgetCheck _sharedBudgetUltraLinkWriteCheck;
    private ExtendedButtonBudgetCheck _sharedBudgetFrontWriteCheck;
    private bool _allocationPolicyEditPending;
    private bool _revertingAllocationPolicy;
    private UltraLinkButtonAllocationPolicyOption? _allocationPolicyBeforeEdit;

    /// <summary>Wheel numbering for switches: every mode gets its own run, at the price of a budget.</summary>
    public bool IsStableNumbering
    {
        get => SelectedAllocationPolicy.Policy == UltraLinkButtonAllocationPolicy.Stable;
        set => ChooseNumbering(value, UltraLinkButtonAllocationPolicyOption.Stable);
    }

    /// <summary>Wheel numbering that reuses button numbers: the budget goes further, but no switch.</summary>
    public bool IsCompactNumbering
    {
        get => SelectedAllocationPolicy.Policy == UltraLinkButtonAllocationPolicy.Compact;
        set => ChooseNumbering(value, UltraLinkButtonAllocationPolicyOption.Compact);
    }

    /// <summary>True once a numbering snapshot is present; drives the advanced panel's visibility.</summary>
    public bool ShowsWheelNumberingPolicy => WheelNumbering != null;

    /// <summary>One-line answer to "which policy is the wheel on?", for the always-visible row.</summary>
    public string WheelNumberingPolicyText => string.Format(
        CultureInfo.CurrentCulture,
        DeviceUltraLinkStrings.Advanced_WheelRunsFormat,
        WheelRunsStableNumbering ? DeviceUltraLinkStrings.Allocation_StableName : DeviceUltraLinkStrings.Allocation_CompactName);

    /// <summary>The shared button space, one segment per encoder that uses buttons, plus the
    /// front buttons when they use any and the free headroom once a config snapshot is present.</summary>
    public IReadOnlyList<UltraLinkBudgetLegendItem> BudgetLegend
    {
        get
        {
            var items = Encoders
                .Where(encoder => encoder.BudgetButtons > 0)
                .Select(encoder => new UltraLinkBudgetLegendItem(
                    encoder.Index,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        DeviceUltraLinkStrings.Advanced_LegendEncoderFormat,
                        encoder.DisplayNumber, encoder.BudgetButtons)))
                .ToList();

            // The front buttons take a share of the same budget, so they get their own segment,
            // but only when they use at least one button.
            if (_frontBudgetButtons > 0)
            {
                items.Add(new UltraLinkBudgetLegendItem(
                    -2, // Sentinel below any real encoder index.
                    string.Format(
                        CultureInfo.CurrentCulture,
                        DeviceUltraLinkStrings.Advanced_LegendFrontButtonsFormat,
                        _frontBudgetButtons)));
            }

            // The free headroom needs the config's budget, so it is only shown once a snapshot is
            // present.
            if (Config != null)
            {
                items.Add(new UltraLinkBudgetLegendItem(
                    -1, // Reserved segment for the shared headroom.
                    string.Format(
                        CultureInfo.CurrentCulture,
                        DeviceUltraLinkStrings.Advanced_LegendFreeFormat,
                        PendingButtonsRemaining)));
            }

            return items;
        }
    }

    /// <summary>True once a config snapshot reports native buttons.</summary>
    public bool ShowsNativeButtons => Config is { MainButtonCount: > 0 };

    /// <summary>The wheel's own buttons, as the config report counts them.</summary>
    public string NativeButtonsText => string.Format(
        CultureInfo.CurrentCulture,
        DeviceUltraLinkStrings.Advanced_NativeButtonsFormat,
        Config?.MainButtonCount ?? 0);

    /// <summary>True once a config snapshot is present; drives whether the wheel's own running
    /// figure is stated.</summary>
    public bool ShowsWheelRunningBudget => Config != null;

    /// <summary>What the wheel itself is running: buttons used of its budget, from the config report.</summary>
    public string WheelRunningBudgetText => string.Format(
        CultureInfo.CurrentCulture,
        DeviceUltraLinkStrings.Advanced_WheelRunningFormat,
        Config?.ButtonsUsed ?? 0,
        Config?.ButtonBudget ?? 0);

    /// <summary>
    /// Column headings for the numbering panel: one per mode the widest enabled encoder has,
    /// numbered from "Mode 1". A disabled encoder takes no part. Empty when every encoder is
    /// disabled - there are then no per-mode buttons to label.
    /// </summary>
    public IReadOnlyList<string> ButtonPairColumnLabels
    {
        get
        {
            // A mode count is capped by the rows the encoder actually has. With no enabled encoder
            // the default 0 gives an empty list, not an exception from Max.
            var modes = Encoders
                .Where(encoder => encoder.IsEnabled)
                .Select(encoder => Math.Min(encoder.ModeCount, encoder.PositionRows.Count))
                .DefaultIfEmpty(0)
                .Max();

            // The labels count from 1: three modes give Mode 1, Mode 2 and Mode 3.
            return Enumerable.Range(1, Math.Max(0, modes))
                .Select(mode => string.Format(
                    CultureInfo.CurrentCulture,
                    DeviceUltraLinkStrings.Numbering_ModeLabelFormat,
                    mode))
                .ToList();
        }
    }

    // A pending pair edit counts only under stable numbering, where it can reach the wheel.
    internal bool HasButtonPairEdit => _buttonPairEditPending && IsStableNumbering;

    // The policy the wheel has actually reported, as opposed to the one selected on the page.
    private bool WheelRunsStableNumbering =>
        WheelNumbering is { AllocationPolicy: 1 };

    /// <summary>
    /// Builds the numbering request Apply sends: one slot per encoder with its enabled flag,
    /// its mode count and its pair bases.
    /// </summary>
    internal UltraLinkNumbering BuildNumberingRequest()
    {
        var slots = new List<UltraLinkNumberingSlot>(Encoders.Count);
        for (var index = 0; index < Encoders.Count; index++)
        {
            slots.Add(new UltraLinkNumberingSlot(
                Encoders[index].IsEnabled,
                (byte)Math.Clamp(Encoders[index].ModeCount, 0, 12),
                BuildPairBases(index)));
        }

        // The selected policy is sent, not the one the wheel reports, so an unsaved policy choice
        // reaches the wheel on Apply.
        return new UltraLinkNumbering(AllocationPolicyToWireByte(SelectedAllocationPolicy.Policy), slots);
    }

    internal void ApplyBiteTrims(SmartControlsSnapshot? smartControls)
    {
        // Without clutch-mode support every toggle is disabled, but the stored trim states are
        // still read below.
        var clutchesAreAvailable = smartControls?.Capabilities?.SupportsClutchModes == true;
        // Only the first five encoders can trim the bite point.
        foreach (var encoder in Encoders)
        {
            foreach (var mode in encoder.ModeNames)
            {
                mode.CanTrimBitePoint = clutchesAreAvailable && encoder.Index < 5;
            }
        }

        // A staged trim edit is not overwritten by the wheel's report.
        if (_biteTrimStaged)
        {
            return;
        }

        foreach (var encoder in Encoders)
        {
            foreach (var mode in encoder.ModeNames)
            {
                // Mode numbers start at 1 while the wheel's bite-mode index starts at 0. A missing
                // snapshot reads as not trimming.
                mode.TrimsBitePoint = smartControls?.Config.IsBiteModeEnabled(
                    encoder.Index,
                    mode.ModeNumber - 1) == true;
            }
        }
    }

    [RelayCommand]
    private void ToggleBiteTrim(UltraLinkModeNameViewModel? mode)
    {
        // A null mode or one that cannot trim is ignored, so the staged flag is only set by a real
        // change.
        if (mode == null || !mode.CanTrimBitePoint)
        {
            return;
        }

        mode.TrimsBitePoint = !mode.TrimsBitePoint;
        _biteTrimStaged = true;
        NotifyStagedEditsChanged();
    }

    // Follows the policy the wheel reports, unless the user has an unsaved policy edit.
    private void FollowWheelAllocationPolicy(UltraLinkNumbering? reported)
    {
        // A pending policy edit wins over the report until it is applied or dropped, so the wheel
        // cannot undo the user's choice mid-edit.
        if (reported is null || _allocationPolicyEditPending)
        {
            return;
        }

        // On the wire 1 means stable; every other value is read as compact.
        var wheelPolicy = reported.AllocationPolicy == 1
            ? UltraLinkButtonAllocationPolicyOption.Stable
            : UltraLinkButtonAllocationPolicyOption.Compact;

        // No change and no notifications when the page already shows the wheel's policy.
        if (Equals(SelectedAllocationPolicy, wheelPolicy))
        {
            return;
        }

        // The guard flag marks this as a sync from the wheel, so the selection change is not taken
        // as a user edit of the policy.
        _revertingAllocationPolicy = true;
        try
        {
            SelectedAllocationPolicy = wheelPolicy;
        }
        finally
        {
            _revertingAllocationPolicy = false;
        }
        // Both radio properties are raised after the guard is cleared, since each one derives from
        // the same selection.
        OnPropertyChanged(nameof(IsStableNumbering));
        OnPropertyChanged(nameof(IsCompactNumbering));
    }

    // While the wheel runs stable numbering, each numbered mode within the encoder's mode count
    // takes the wheel's reported pair base, offset by the native button count.
    private int[][] WithWheelPairBases(int[][] numbers)
    {
        // Pair bases are taken from the wheel only while it reports stable numbering and both the
        // config and status snapshots are present. Otherwise the numbers come back unchanged.
        if (!WheelRunsStableNumbering || Config is not { } reportedConfig || Status is not { } status)
        {
            return numbers;
        }

        var slots = WheelNumbering!.Slots;
        // Encoders beyond the reported slots keep their local numbers.
        for (var index = 0; index < numbers.Length && index < slots.Count; index++)
        {
            // The wheel's own mode count from the status report bounds which modes take a reported
            // base, not the mode count edited on the page.
            var modeCount = index < status.Encoders.Count ? status.Encoders[index].ModeCount : 0;
            for (var mode = 0; mode < numbers[index].Length; mode++)
            {
                // A zero entry stands for a mode with no number, so it is never given a wheel
                // base.
                if (numbers[index][mode] == 0 || mode >= modeCount)
                {
                    continue;
                }

                var pairBase = mode < slots[index].PairBases.Count ? slots[index].PairBases[mode] : 0;
                if (pairBase > 0)
                {
                    // A pair base is relative to the native buttons: with 32 native buttons and a
                    // reported base of 5, the mode shows button 37. A base of 0 leaves the locally
                    // computed number in place.
                    numbers[index][mode] = reportedConfig.MainButtonCount + pairBase;
                }
            }
        }

        return numbers;
    }

    // The pair base each mode uses, relative to the native buttons. A disabled encoder sends
    // back exactly what the wheel reported for it.
    private byte[] BuildPairBases(int index)
    {
        // Twelve bases per slot, matching the clamp of the mode count to 12 in the request, so
        // modes past twelve are never sent.
        var bases = new byte[12];
        // Under compact numbering, or before any config snapshot gives the native count, every
        // base is sent as zero.
        if (!IsStableNumbering || Config is null)
        {
            return bases;
        }

        var encoder = Encoders[index];
        if (!encoder.IsEnabled)
        {
            var reported = WheelNumbering;
            if (reported is null || index >= reported.Slots.Count)
            {
                return bases;
            }

            // The reported bases go back unchanged, so applying while an encoder is disabled keeps
            // the numbering the wheel already holds for it.
            return reported.Slots[index].PairBases.ToArray();
        }

        // Bounded by the named modes too, so a mode count larger than the list of mode names
        // cannot index past it.
        var modeCount = Math.Clamp(encoder.ModeCount, 0, Math.Min(encoder.ModeNames.Count, bases.Length));
        for (var mode = 0; mode < modeCount; mode++)
        {
            // Inverse of the wheel offset: button 37 with 32 native buttons gives base 5. A number
            // at or below the native count, or more than 255 past it, does not fit the byte and is
            // sent as 0.
            var pair = encoder.ModeNames[mode].ButtonNumber - Config.MainButtonCount;
            bases[mode] = pair is > 0 and <= byte.MaxValue ? (byte)pair : (byte)0;
        }

        return bases;
    }

    // Records that a mode button's number was edited, unless the page is syncing from the wheel.
    private void TrackButtonPairEdit()
    {
        // Edits echoed while syncing from the wheel are not user edits. Once the flag is set,
        // later edits need no repeat notification.
        if (_syncing || _buttonPairEditPending)
        {
            return;
        }

        _buttonPairEditPending = true;
        NotifyStagedEditsChanged();
    }

    private void ClearButtonPairEdit()
    {
        // The notification is raised only when the flag actually changes.
        if (!_buttonPairEditPending)
        {
            return;
        }

        _buttonPairEditPending = false;
        NotifyStagedEditsChanged();
    }

    /// <summary>
    /// Selects a numbering policy when chosen; choosing compact drops a pending pair edit.
    /// Both policy properties are raised either way.
    /// </summary>
    private void ChooseNumbering(bool chosen, UltraLinkButtonAllocationPolicyOption option)
    {
        if (chosen)
        {
            // Compact numbering reuses button numbers, so a pending pair edit has nowhere to go
            // and is dropped before the policy switches.
            if (option.Policy == UltraLinkButtonAllocationPolicy.Compact)
            {
                ClearButtonPairEdit();
            }

            SelectedAllocationPolicy = option;
        }

        // Raised even when the option is unchosen, so the radio pair re-reads the selection that
        // is still in effect.
        OnPropertyChanged(nameof(IsStableNumbering));
        OnPropertyChanged(nameof(IsCompactNumbering));
    }
}
