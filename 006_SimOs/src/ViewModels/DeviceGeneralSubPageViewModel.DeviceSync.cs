/*
 * Binds the device settings page to the USB device adapter chosen by the device view model, and
 * keeps the page in step with that adapter. InitializeAsync and RefreshDeviceAdapter attach
 * handlers to the adapter, its joystick, its on-wheel configuration watch and its LED ownership
 * state, and Cleanup detaches them. Adapter and connection events are moved onto the UI thread and
 * then raise property notifications or reload settings from the device while IsSyncingFromDevice
 * is set. Edits to bite point, pulse width and deadzone are debounced through token sources that
 * the schedule, the delayed apply and Cleanup all compete for. Echo queues let the page tell a
 * device echo of its own write from a change made elsewhere.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using Vortice.DirectInput;
using SimOs.Services;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.State;
using SimOs.Core.Devices;
using SimOs.Core.Display;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Logging;
using SimOs.Core;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public partial class DeviceGeneralSubPageViewModel : ViewModelBase
{
    public void Cleanup()
    {
        // The timer is disposed and cleared first, so that no force tick runs against an adapter
        // the page is leaving.
        _launchGuardForceTimer?.Dispose();
        _launchGuardForceTimer = null;
        if (DeviceAdapter is SimOsUsbDeviceAdapter forceAdapter)
        {
            // The returned task is not awaited here, so Cleanup returns before the device has
            // finished stopping the launch guard force.
            StopLaunchGuardForceOnLeaveAsync(forceAdapter);
        }
        // Passing null disposes the current watch or ownership subscription without making a new
        // one.
        WatchOnWheelConfiguration(null);
        WatchOwnership(null);
        // Cancelling all three pending applies keeps a debounced write from reaching the device
        // after the page has been left. Any apply that has already claimed its token source still
        // runs.
        CancelAndDisposeCts(ref _bitePointCts);
        CancelAndDisposeCts(ref _pulseWidthCts);
        CancelAndDisposeCts(ref _deadzoneCts);
        if (_telemetryDispatcher != null)
        {
            _telemetryDispatcher.StaleStateChanged -= OnTelemetryStaleStateChanged;
        }
        _budgetCoordinator.Changed -= OnSharedBudgetChanged;
        if (DeviceViewModel != null)
        {
            DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        }
        if (DeviceAdapter != null)
        {
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            if (DeviceAdapter.Joystick != null)
            {
                DeviceAdapter.Joystick.ButtonStateChanged -= OnButtonStateChanged;
            }
        }
        // The loaded settings are dropped last, so later PersistDeviceSettingAsync calls only
        // write through persistence while DeviceAdapter is still set.
        _deviceSettings = null;
    }

    /// <summary>
    /// Hides Bite Point while no clutch mode is known or the mode has no bite point.
    /// The bound value remains on the view model so re-enabling a capable device can restore it.
    /// </summary>
    public bool BitePointIsVisible
    {
        get
        {
            if (CurrentClutchMode is not { } mode
                || mode is ClutchMode.Button or ClutchMode.None or ClutchMode.Unknown)
            {
                return false;
            }

            // By this point only Auto and modes that have a bite point remain, and Auto also hides
            // the control.
            return mode != ClutchMode.Auto;
        }
    }

    /// <summary>
    /// Bindings read zero while the control is hidden, so a stale BitePointValue is never shown for
    /// a mode that has no bite point.
    /// </summary>
    public double EffectiveBitePointValue => BitePointIsVisible
        ? BitePointValue
        : 0.0;

    /// <summary>
    /// Whether CurrentClutchMode is set to mode 2 ("Calibration Mode").
    /// </summary>
    public bool IsInCalibrationMode => CurrentClutchMode == ClutchMode.Auto;

    /// <summary>View model for the left clutch button.</summary>
    public InputTestTileViewModel LeftClutchButtonTile
    {
        get => _leftClutchButtonTile;
        private set => SetProperty(ref _leftClutchButtonTile, value);
    }

    /// <summary>View model for the right clutch button.</summary>
    public InputTestTileViewModel RightClutchButtonTile
    {
        get => _rightClutchButtonTile;
        private set => SetProperty(ref _rightClutchButtonTile, value);
    }

    /// <summary>
    /// Runs in this order: it refreshes the plugin status, subscribes to the device view model,
    /// resolves the adapter, loads persisted settings, subscribes to the adapter, raises capability
    /// notifications, reads values from the device, and refreshes the plugin status again. If there
    /// is no view model or no adapter it returns early, after the first refresh has run.
    /// </summary>
    public async Task InitializeAsync()
    {
        RefreshCompanionPluginStatus();

        if (DeviceViewModel == null)
        {
            return;
        }

        // Removing the handler before adding it keeps a second InitializeAsync call from
        // subscribing twice.
        DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;

        var adapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
        if (adapter == null)
        {
            return;
        }

        DeviceAdapter = adapter;
        var loadedSettings = await _devicePersistence.LoadDeviceSettingsAsync(adapter.Id);
        // When no settings are stored for the adapter, defaults are created in memory, so
        // _deviceSettings is non-null from here on.
        _deviceSettings = loadedSettings ?? DeviceSettings.CreateDefault(adapter.Id);

        adapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
        WatchOnWheelConfiguration(adapter);
        WatchOwnership(adapter);

        if (adapter.Joystick != null)
        {
            adapter.Joystick.ButtonStateChanged += OnButtonStateChanged;
        }
        NotifyCapabilityProperties();
        LoadDeviceSettings();

        await RefreshCompanionPluginStatusAsync();
    }

    private void OnDeviceViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only connection-state and adapter-id changes matter here. Every other property change on
        // the device view model is ignored.
        if (e.PropertyName is not (nameof(DeviceViewModel.ConnectionState) or nameof(DeviceViewModel.AdapterId)))
        {
            return;
        }

        // May fire off the UI thread: the setters below belong on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the handler has run again on the UI thread.
            // When there is no application, the handler runs on the current thread.
            dispatcher.Invoke(() => OnDeviceViewModelPropertyChanged(sender, e));
            return;
        }

        // A wheel-type change stays pending while the device reconnects; any other
        // connection state ends it.
        if (e.PropertyName == nameof(DeviceViewModel.ConnectionState) && DeviceViewModel is { } vm
            && vm.ConnectionState != DeviceConnectionState.Reconnecting)
        {
            // For example, a change to Connected or Disconnected clears the pending flag, while
            // Reconnecting keeps it.
            IsWheelTypeChangePending = false;
        }

        // Both handled properties can change which adapter the AdapterId resolves to, so the
        // adapter is looked up again in either case.
        RefreshDeviceAdapter();
    }

    // Re-read the adapter from the device manager.
    private void RefreshDeviceAdapter()
    {
        if (DeviceViewModel == null)
        {
            return;
        }

        if (DeviceAdapter != null)
        {
            // Handlers are detached from the old adapter before DeviceAdapter is replaced, so its
            // later events cannot reach this page.
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            if (DeviceAdapter.Joystick != null)
            {
                DeviceAdapter.Joystick.ButtonStateChanged -= OnButtonStateChanged;
            }
        }

        DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
        // The watch is moved before the null check, so a missing adapter still disposes the
        // previous watch.
        WatchOnWheelConfiguration(DeviceAdapter);
        if (DeviceAdapter == null)
        {
            return;
        }

        DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
        if (DeviceAdapter.Joystick != null)
        {
            DeviceAdapter.Joystick.ButtonStateChanged += OnButtonStateChanged;
        }

        NotifyCapabilityProperties();
        LoadDeviceSettings();
    }

    /// <summary>
    /// Raises change notifications for every property that depends on the adapter's type or
    /// firmware. It is called after the adapter is swapped or the firmware version changes.
    /// </summary>
    private void NotifyCapabilityProperties()
    {
        OnPropertyChanged(nameof(ShowClutchCard));
        OnPropertyChanged(nameof(ShowGenericDeviceNotice));
        OnPropertyChanged(nameof(ShowEncoderSettings));
        OnPropertyChanged(nameof(ShowLedSource));
        OnPropertyChanged(nameof(ShowLedSection));
        OnPropertyChanged(nameof(ShowStartupAnimation));
        OnPropertyChanged(nameof(ShowDeadzoneSettings));
        OnPropertyChanged(nameof(ShowUuid));
        OnPropertyChanged(nameof(ShowDeveloperTools));
        OnPropertyChanged(nameof(WheelTypeOptions));
        OnPropertyChanged(nameof(BitePointMin));
        OnPropertyChanged(nameof(BitePointMax));
        OnPropertyChanged(nameof(BitePointStep));
        // Runs after BitePointMin and BitePointMax are announced, so the current bite point is
        // checked against the new range.
        ValidateProperty(BitePointValue, nameof(BitePointValue));
        OnPropertyChanged(nameof(AvailableClutchModes));
        OnPropertyChanged(nameof(DeadzoneMax));
        OnPropertyChanged(nameof(DeadzoneMin));
        OnPropertyChanged(nameof(SupportsRuntimeClutchSettings));
        // These calls recompute derived state as well as announcing it, so a new adapter's runtime
        // override, launch guard and clutch tile state are rebuilt here.
        UpdateRuntimeClutchDirtyState();
        OnPropertyChanged(nameof(ShowLaunchGuard));
        OnPropertyChanged(nameof(LaunchGuardModeSupported));
        RefreshLaunchGuardStatus();
        RefreshLaunchGuardForce();
        OnPropertyChanged(nameof(ShowSmartControls));
        OnPropertyChanged(nameof(ShowSmartControlsLocalFeedback));
        OnPropertyChanged(nameof(ShowFrontButtons));
        NotifyOnWheelConfigurationChanged();
        RefreshClutchButtonTiles();
    }

    private void NotifyOnWheelConfigurationChanged()
    {
        OnPropertyChanged(nameof(OnWheelConfigurationIsActive));
        OnPropertyChanged(nameof(ClutchControlsAreEditable));
        OnPropertyChanged(nameof(ClutchSettingsStatusText));
        OnPropertyChanged(nameof(ShowClutchSettingsStatus));
    }

    /// <summary>
    /// Moves the configuration watch to the given adapter, disposing the previous one.
    /// </summary>
    private void WatchOnWheelConfiguration(IUsbDeviceAdapter? adapter)
    {
        _onWheelConfigurationWatch?.Dispose();
        // Adapters that do not implement the watch interface leave the field null, and the next
        // call's Dispose then does nothing.
        _onWheelConfigurationWatch = (adapter as IOnWheelConfigurationWatch)?.WatchOnWheelConfiguration();
    }

    /// <summary>
    /// Rebuilds the clutch tiles from the current wheel's clutch button numbers; an unknown
    /// number becomes 0.
    /// </summary>
    private void RefreshClutchButtonTiles()
    {
        var left = DeviceAdapter?.Wheel?.LeftClutchButtonNumber ?? 0;
        var right = DeviceAdapter?.Wheel?.RightClutchButtonNumber ?? 0;

        // New tiles are created on each call and take the current pressed flags, so a press that
        // is held during a refresh stays shown.
        LeftClutchButtonTile = new InputTestTileViewModel(left, InputTestLane.Buttons)
        {
            IsPressed = LeftButtonIsPressed
        };
        RightClutchButtonTile = new InputTestTileViewModel(right, InputTestLane.Buttons)
        {
            IsPressed = RightButtonIsPressed
        };
    }

    private void WatchOwnership(IUsbDeviceAdapter? adapter)
    {
        if (_ownership is not null)
        {
            _ownership.Changed -= OnOwnershipChanged;
        }
        // Only SimOs adapters have an output ownership state. Every other adapter, and null,
        // clears it.
        _ownership = adapter is SimOsUsbDeviceAdapter
            ? OutputOwnershipState.For(adapter!)
            : null;
        if (_ownership is not null)
        {
            _ownership.Changed += OnOwnershipChanged;
            // The LED source is copied right away, because a Changed event would only report later
            // changes.
            CurrentLedSourceMode = _ownership.LedSource;
        }
        OnPropertyChanged(nameof(LedOwnerStatusText));
        OnPropertyChanged(nameof(ShowLedOwnerStatus));
    }

    private void OnOwnershipChanged(object? sender, EventArgs e)
    {
        // May fire off the UI thread: the setters below belong on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Re-runs this handler through UiThreadPost on the UI thread's dispatcher.
            UiThreadPost.Run(dispatcher, () => OnOwnershipChanged(sender, e));
            return;
        }

        // Drops events from an ownership state that has since been replaced or cleared by
        // WatchOwnership.
        if (sender != _ownership || _ownership is null)
        {
            return;
        }
        CurrentLedSourceMode = _ownership.LedSource;
        OnPropertyChanged(nameof(LedOwnerStatusText));
        OnPropertyChanged(nameof(ShowLedOwnerStatus));
    }

    /// <summary>
    /// Text appears only in Auto LED source mode. SimHub driving the LEDs takes precedence over
    /// SimOs owning them, and any other owner yields null, which hides the status.
    /// </summary>
    public string? LedOwnerStatusText => _ownership is { LedSource: LedSourceMode.Auto } o
        ? o.IsSimHubDriving
            ? DeviceGeneralStrings.Led_Source_Owner_SimHub
            : o.LedOwner == LedActiveSource.SimOs
                ? DeviceGeneralStrings.Led_Source_Owner_SimOs
                : null
        : null;

    public bool ShowLedOwnerStatus => LedOwnerStatusText is not null;

    /// <summary>
    /// Persists the declared display type, then applies it to the device.
    /// </summary>
    private async Task ApplyDeclaredDisplayTypeAsync(IDeclaredDisplayDevice device, DisplayType displayType)
    {
        try
        {
            // The setting is persisted before the device is told. If persisting throws, the device
            // call is skipped and only the log entry remains.
            await PersistDeviceSettingAsync(settings => settings.DeclaredDisplayType = displayType);
            await device.SetDeclaredDisplayTypeAsync(displayType);
        }
        catch (Exception ex)
        {
            _logger?.LogError("Could not apply the declared display {DisplayType}: {Message}", displayType, ex.Message);
        }
    }

    /// <summary>
    /// Applies a change to the page's loaded settings and persists it for the current adapter.
    /// </summary>
    private async Task PersistDeviceSettingAsync(Action<DeviceSettings> change)
    {
        if (_deviceSettings is not null)
        {
            // The same change runs once on the in-memory copy and again inside persistence, so it
            // should be a plain assignment that gives the same result when applied twice.
            change(_deviceSettings);
        }
        if (DeviceAdapter is { } adapter)
        {
            // ConfigureAwait(false) means callers may resume off the UI thread after this await.
            await _devicePersistence.UpdateDeviceSettingsAsync(adapter.Id, change).ConfigureAwait(false);
        }
    }

    #region Apply Task Synchronization

    /// <summary>
    /// The latest scheduled apply of each kind. Null before the first scheduling.
    /// </summary>
    internal Task? LedSourceSetupCheckTask { get; private set; }
    /// <summary>
    /// Each schedule call replaces its property, so a waiting caller sees only the newest apply,
    /// which may finish without writing if a later schedule cancels it.
    /// </summary>
    internal Task? BitePointApplyTask { get; private set; }
    internal Task? PulseWidthApplyTask { get; private set; }
    internal Task? DeadzoneApplyTask { get; private set; }
    #endregion

    /// <summary>
    /// Restarts the half-second settle before the bite point is applied.
    /// </summary>
    private void ScheduleBitePointApply()
    {
        // Cancels the pending settle. For example, edits at 0 ms and 300 ms cancel the first wait,
        // and only the second one applies, at about 800 ms.
        CancelAndDisposeCts(ref _bitePointCts);
        var cts = new CancellationTokenSource();
        _bitePointCts = cts;
        // The claim succeeds only if the slot still holds this exact token source. A later
        // schedule or Cleanup will already have swapped it out.
        BitePointApplyTask = RunScheduledApplyAsync(cts,
            () => Interlocked.CompareExchange(ref _bitePointCts, null, cts) == cts,
            ApplyBitePointAsync);
    }

    private void SchedulePulseWidthApply()
    {
        CancelAndDisposeCts(ref _pulseWidthCts);
        var cts = new CancellationTokenSource();
        _pulseWidthCts = cts;
        PulseWidthApplyTask = RunScheduledApplyAsync(cts,
            () => Interlocked.CompareExchange(ref _pulseWidthCts, null, cts) == cts,
            ApplyPulseWidthAsync);
    }

    private void ScheduleDeadzoneApply()
    {
        CancelAndDisposeCts(ref _deadzoneCts);
        var cts = new CancellationTokenSource();
        _deadzoneCts = cts;
        DeadzoneApplyTask = RunScheduledApplyAsync(cts,
            () => Interlocked.CompareExchange(ref _deadzoneCts, null, cts) == cts,
            ApplyDeadzonesAsync);
    }

    /// <summary>
    /// Waits the settle delay, then applies once if this schedule still owns its token source.
    /// </summary>
    private async Task RunScheduledApplyAsync(CancellationTokenSource cts, Func<bool> claim, Func<Task> apply)
    {
        try
        {
            // The delay runs on SettingApplyTimeProvider rather than on wall-clock time, and the
            // token cancels it when a newer edit or Cleanup arrives.
            await Task.Delay(TimeSpan.FromMilliseconds(500), SettingApplyTimeProvider, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The claim and CancelAndDisposeCts both take the token source out of the slot atomically,
        // so exactly one of them owns it and disposes it.
        if (!claim())
        {
            return;
        }

        // After a successful claim the slot no longer refers to this token source, so nothing else
        // will dispose it.
        cts.Dispose();

        // The apply runs after ConfigureAwait(false), possibly on a pool thread. Any exception it
        // throws ends up in the stored apply task.
        await apply();
    }

    /// <summary>
    /// Takes the token source out of its slot, then cancels and disposes it.
    /// </summary>
    private static void CancelAndDisposeCts(ref CancellationTokenSource? cts)
    {
        // Exchange empties the slot before cancelling, so a pending claim that runs concurrently
        // fails and does not apply.
        var previous = Interlocked.Exchange(ref cts, null);
        previous?.Cancel();
        previous?.Dispose();
    }

    /// <summary>
    /// Each branch matches property names and returns after the first match, so a property is
    /// handled by at most one branch. Most branches apply only when the adapter is a SimOs adapter.
    /// </summary>
    private void OnDeviceAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // May fire off the UI thread: keep the state writes on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            UiThreadPost.Run(dispatcher, () => OnDeviceAdapterPropertyChanged(sender, e));
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName == nameof(SimOsUsbDeviceAdapter.IsOnWheelConfigurationActive))
        {
            NotifyOnWheelConfigurationChanged();
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName == nameof(SimOsUsbDeviceAdapter.UltralinkStatus))
        {
            // Reload only when the reported configuration mode differs from the applied one.
            if (ReportedConfigMode != _appliedConfigMode)
            {
                NotifyOnWheelConfigurationChanged();
                LoadDeviceSettings();
            }

            return;
        }

        // These two checks are not limited to SimOs adapters. Only the dirty flag is recomputed,
        // and no reload happens.
        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.ClutchModeIsRuntimeOverride)
            || e.PropertyName == nameof(SimOsUsbDeviceAdapter.BitePointIsRuntimeOverride))
        {
            UpdateRuntimeClutchDirtyState();
            return;
        }

        if (e.PropertyName == nameof(IUsbDeviceAdapter.FirmwareVersion))
        {
            // A firmware change can change capabilities, so every capability-dependent property is
            // announced again and the settings are reloaded.
            NotifyCapabilityProperties();
            return;
        }

        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.ButtonModesRestartPending))
        {
            OnPropertyChanged(nameof(FrontButtonsRestartPending));
            return;
        }

        if (e.PropertyName == nameof(UsbDeviceAdapterBase.CurrentClutchMode)
            || e.PropertyName == nameof(UsbDeviceAdapterBase.MasterClutch)
            || e.PropertyName == nameof(UsbDeviceAdapterBase.BitePoint))
        {
            LoadDeviceSettings();
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName == nameof(SimOsUsbDeviceAdapter.LedAnimationSupported))
        {
            OnPropertyChanged(nameof(ShowStartupAnimation));
            LoadDeviceSettings();
            return;
        }

        var isSimOSForApply = DeviceAdapter is SimOsUsbDeviceAdapter;
        if (isSimOSForApply
            && e.PropertyName is nameof(SimOsUsbDeviceAdapter.EncoderPushButtonActivationMode)
                or nameof(SimOsUsbDeviceAdapter.PulseWidth)
                or nameof(SimOsUsbDeviceAdapter.EncoderCount)
                or nameof(SimOsUsbDeviceAdapter.LedAnimationEnabled)
                or nameof(SimOsUsbDeviceAdapter.LaunchGuardSpeedKmh)
                or nameof(SimOsUsbDeviceAdapter.LedAnimationRed)
                or nameof(SimOsUsbDeviceAdapter.LedAnimationGreen)
                or nameof(SimOsUsbDeviceAdapter.LedAnimationBlue)
                or nameof(SimOsUsbDeviceAdapter.LaunchGuardEnabled))
        {
            LoadDeviceSettings();
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter sim && e.PropertyName == nameof(SimOsUsbDeviceAdapter.SmartControls))
        {
            RebuildSmartControls(sim.SmartControls);
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter buttons && e.PropertyName == nameof(SimOsUsbDeviceAdapter.ButtonModeSettings))
        {
            // discardPending false passes the flag through to ApplyFrontButtonSettings.
            ApplyFrontButtonSettings(buttons.ButtonModeSettings, discardPending: false);
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName == nameof(SimOsUsbDeviceAdapter.UltraLinkCapture))
        {
            RefreshSmartControlRoles();
            RefreshFrontButtonBudget();
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName is nameof(SimOsUsbDeviceAdapter.UltralinkConfig) or nameof(SimOsUsbDeviceAdapter.UltraLinkNumbering))
        {
            RefreshFrontButtonBudget();
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName == nameof(SimOsUsbDeviceAdapter.LaunchGuardForcedUntilUtc))
        {
            OnPropertyChanged(nameof(ShowLaunchGuard));
            OnPropertyChanged(nameof(LaunchGuardModeSupported));
            RefreshLaunchGuardForce();
            return;
        }

        if (DeviceAdapter is SimOsUsbDeviceAdapter && e.PropertyName is nameof(SimOsUsbDeviceAdapter.IsLaunchGuardEngaged)
            or nameof(SimOsUsbDeviceAdapter.LedSourceMode) or nameof(SimOsUsbDeviceAdapter.LedActiveSource)
            or nameof(SimOsUsbDeviceAdapter.WheelSettingsSnapshot))
        {
            OnPropertyChanged(nameof(ShowLaunchGuard));
            OnPropertyChanged(nameof(LaunchGuardModeSupported));
            RefreshLaunchGuardStatus();
            RefreshSmartControlRoles();
            return;
        }

        var isAdapter = DeviceAdapter is
            LegacyUsbDeviceAdapter
            or UnifiedControllerUsbDeviceAdapter
            or SimOsUsbDeviceAdapter;
        // Clutch ranges and deadzones apply to Legacy, UnifiedController and SimOs adapters, and a
        // change to any of them reloads all settings from the device.
        if (isAdapter
            && e.PropertyName is nameof(LegacyUsbDeviceAdapter.Clutch1DzMin)
                or nameof(LegacyUsbDeviceAdapter.Clutch1DzMax)
                or nameof(LegacyUsbDeviceAdapter.Clutch2DzMin)
                or nameof(LegacyUsbDeviceAdapter.Clutch2DzMax)
                or nameof(LegacyUsbDeviceAdapter.Clutch1Min)
                or nameof(LegacyUsbDeviceAdapter.Clutch1Max)
                or nameof(LegacyUsbDeviceAdapter.Clutch2Min)
                or nameof(LegacyUsbDeviceAdapter.Clutch2Max))
        {
            LoadDeviceSettings();
        }
    }

    private Task OnButtonStateChanged(JoystickOffset offset, int value)
    {
        // Button numbers are 1-based: Buttons0 maps to 1 and Buttons4 to 5. A raw value of 128,
        // the DirectInput pressed byte, counts as pressed, and any other value counts as released.
        ApplyFrontButtonInput(
            (int)offset - (int)JoystickOffset.Buttons0 + 1,
            value == 128);

        // Clutch tiles are updated only when the wheel reports both clutch button numbers. Front
        // button input has already been forwarded before this check.
        if (DeviceAdapter?.Wheel is not { LeftClutchButtonNumber: not null, RightClutchButtonNumber: not null } wheel)
        {
            return Task.CompletedTask;
        }

        // Turns the 1-based number back into an offset. For example, left clutch button 3 gives
        // Buttons0 + 2.
        var leftClutch = JoystickOffset.Buttons0 + wheel.LeftClutchButtonNumber!.Value - 1;
        var rightClutch = JoystickOffset.Buttons0 + wheel.RightClutchButtonNumber!.Value - 1;

        if (offset == leftClutch)
        {
            // Invoke blocks the input thread until the pressed flag has been set on the UI thread.
            Application.Current.Dispatcher.Invoke(() => LeftButtonIsPressed = value == 128);
        }

        if (offset == rightClutch)
        {
            Application.Current.Dispatcher.Invoke(() => RightButtonIsPressed = value == 128);
        }

        return Task.CompletedTask;
    }

    #region Echo-Suppression Queues
    /// <summary>
    /// Consumes up to and including the first pending echo of the requested mode — earlier
    /// queued entries fall away with it (an echo arriving out of order must not strand them
    /// and swallow a genuine change later); a genuine change matches nothing.
    /// </summary>
    internal bool ConsumeClutchModeDeviceEcho(ClutchMode selectedClutchMode)
    {
        // IndexOf finds the first match. For example, with [A, B, C] a consume of B removes A and
        // B, leaves [C] and returns true, while a consume of D returns false and removes nothing.
        var index = _pendingClutchModeDeviceEchoes.IndexOf(selectedClutchMode);
        if (index < 0)
        {
            return false;
        }

        // With duplicates such as [A, A], one consume removes only the first A, so the second echo
        // still matches later.
        _pendingClutchModeDeviceEchoes.RemoveRange(0, index + 1);
        return true;
    }

    /// <summary>
    /// MasterClutch counterpart of <see cref="ConsumeClutchModeDeviceEcho"/>.
    /// </summary>
    internal bool ConsumeMasterClutchDeviceEcho(Clutch selectedClutch)
    {
        var index = _pendingMasterClutchDeviceEchoes.IndexOf(selectedClutch);
        if (index < 0)
        {
            return false;
        }

        _pendingMasterClutchDeviceEchoes.RemoveRange(0, index + 1);
        return true;
    }
    #endregion

    private void LoadDeviceSettings()
    {
        // Only adapters derived from UsbDeviceAdapterBase expose the values the load reads. For
        // any other adapter, the load does nothing.
        if (DeviceAdapter is not UsbDeviceAdapterBase adapter)
        {
            return;
        }

        // The sync guard clears once the UI thread has worked off the updates this load queued.
        IsSyncingFromDevice = true;
        try
        {
            LoadDeviceSettingsCore(adapter);
        }
        finally
        {
            // ContextIdle runs after the binding and property work that this load queued at higher
            // priority, so those updates still see the sync flag. The finally block schedules the
            // reset even when the load throws.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () => IsSyncingFromDevice = false,
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }
}
