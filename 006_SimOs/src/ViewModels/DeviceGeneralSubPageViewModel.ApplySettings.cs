/*
 * Moves clutch, encoder, LED, launch guard, Smart Controls and deadzone settings between the
 * device adapter and the bound view model properties. LoadDeviceSettingsCore copies adapter state
 * into the properties, and the Apply/Set methods push user edits back to the adapter. When a
 * runtime clutch adapter is present, clutch mode and bite point follow a stage-then-save flow:
 * confirmed values, revision counters and dirty flags let SaveClutchSettingsAsync persist only
 * what the device accepted. UI corrections that can arrive on worker threads are routed through
 * the WPF dispatcher. Smart Controls toggles are rebuilt from device snapshots, and each toggle
 * change writes the whole configuration back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Persistence;
using System.Windows.Media;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Troubleshooting;
using SimOs.Models.Enums;
using SimOs.Models;
using SimOs.Shared.Devices;
using CommunityToolkit.Mvvm.Input;
using SimOs.Services;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Models.Data;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for the General sub-page of device settings
/// Handles clutch configurations, device settings
/// </summary>
public partial class DeviceGeneralSubPageViewModel : ViewModelBase
{
    /// <summary>
    /// Copies adapter state into bound properties, using fallbacks when the adapter reports null:
    /// Unknown clutch mode, Left master clutch, bite point 50 and pulse width 30. Each
    /// adapter-specific block is its own type test on DeviceAdapter, so a block fills its values
    /// only when that type matches.
    /// </summary>
    private void LoadDeviceSettingsCore(UsbDeviceAdapterBase adapterBase)
    {
        // Notifies the mode list before the selected mode can move below, so bindings re-read the
        // options first.
        OnPropertyChanged(nameof(AvailableClutchModes));

        ClutchMode reportedMode = adapterBase.CurrentClutchMode ?? ClutchMode.Unknown;
        if (CurrentClutchMode != reportedMode)
        {
            // The reported mode is queued as a pending device echo before the assignment, so it is
            // already in the set when the property change fires.
            _pendingClutchModeDeviceEchoes.Add(reportedMode);
            CurrentClutchMode = reportedMode;
        }

        // A null master clutch from the adapter is shown as Left.
        Clutch reportedClutch = adapterBase.MasterClutch ?? Clutch.Left;
        if (CurrentMasterClutch != reportedClutch)
        {
            _pendingMasterClutchDeviceEchoes.Add(reportedClutch);
            CurrentMasterClutch = reportedClutch;
        }

        // Don't overwrite user-adjusted slider values while their debounced write is still
        // in flight: a wire poll that lands in the debounce window would otherwise snap the
        // thumb back to the stale device value and hide the just-applied change.
        bool bitePointWritePending = Volatile.Read(ref _bitePointCts) != null;
        bool pulseWidthWritePending = Volatile.Read(ref _pulseWidthCts) != null;
        bool deadzoneWritePending = Volatile.Read(ref _deadzoneCts) != null;

        if (!bitePointWritePending)
        {
            // When this is skipped because a write is pending, BitePointValue keeps the user's
            // value, not the device value.
            BitePointValue = adapterBase.BitePoint ?? 50.0;
        }

        // Confirmed device state is the dirty baseline for connect, initial load and reconnect;
        // saving stored settings must never commit a staged in-memory runtime value.
        _confirmedRuntimeClutchMode = CurrentClutchMode;
        // This reads the adapter's bite point rather than BitePointValue, because BitePointValue
        // may still hold a user value whose debounced write has not completed.
        _confirmedRuntimeBitePoint = adapterBase.BitePoint ?? 50.0;
        _appliedConfigMode = ReportedConfigMode;
        if (_appliedConfigMode.IsActive)
        {
            // The connect/reconnect descriptors maintained (not staged) are the owner's
            // authoritative populated runtime: the selector shows the maintained mode warm
            // (neutral, no dirty, no warning) and the displayed bite point follows it.
            var maintainedMode = (ClutchMode)_appliedConfigMode.StagedClutchMode;
            if (CurrentClutchMode != maintainedMode)
            {
                _pendingClutchModeDeviceEchoes.Add(maintainedMode);
                CurrentClutchMode = maintainedMode;
            }
            BitePointValue = _appliedConfigMode.StagedBitePoint;
        }

        // LoadDeviceSettings also services non-Unified adapters.  Interface-specific
        // settings must remain absent for those adapters instead of reappearing through
        // a generic try/catch probe.
        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            EncoderPushButtonActivationMode = simOsAdapter.EncoderPushButtonActivationMode;
            EncoderCount = simOsAdapter.EncoderCount;

            if (!pulseWidthWritePending)
            {
                PulseWidth = simOsAdapter.PulseWidth ?? 30.0;
            }

            LedAnimationEnabled = simOsAdapter.LedAnimationEnabled;
            // The animation color is rebuilt from the adapter's three byte channels, with no alpha
            // channel.
            LedAnimationColor = Color.FromRgb(
                simOsAdapter.LedAnimationRed,
                simOsAdapter.LedAnimationGreen,
                simOsAdapter.LedAnimationBlue);

            SelectedWheelType = simOsAdapter.WheelType;
            CurrentLedSourceMode = simOsAdapter.LedSourceMode;
            LaunchGuardEnabled = simOsAdapter.LaunchGuardEnabled;
            LaunchGuardSpeedKmh = simOsAdapter.LaunchGuardSpeedKmh;

            if (!deadzoneWritePending)
            {
                Clutch1DzMin = simOsAdapter.Clutch1DzMin;
                Clutch1DzMax = simOsAdapter.Clutch1DzMax;
                Clutch2DzMin = simOsAdapter.Clutch2DzMin;
                Clutch2DzMax = simOsAdapter.Clutch2DzMax;
            }
        }

        // Load legacy device settings
        if (DeviceAdapter is LegacyUsbDeviceAdapter legacyAdapter)
        {
            if (!deadzoneWritePending)
            {
                Clutch1DzMin = legacyAdapter.Clutch1DzMin;
                Clutch1DzMax = legacyAdapter.Clutch1DzMax;
                Clutch2DzMin = legacyAdapter.Clutch2DzMin;
                Clutch2DzMax = legacyAdapter.Clutch2DzMax;
            }

            Clutch1Min = legacyAdapter.Clutch1Min;
            Clutch1Max = legacyAdapter.Clutch1Max;
            Clutch2Min = legacyAdapter.Clutch2Min;
            Clutch2Max = legacyAdapter.Clutch2Max;
        }

        // Load unified controller device settings
        if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter unifiedAdapter)
        {
            if (!deadzoneWritePending)
            {
                Clutch1DzMin = unifiedAdapter.Clutch1DzMin;
                Clutch1DzMax = unifiedAdapter.Clutch1DzMax;
                Clutch2DzMin = unifiedAdapter.Clutch2DzMin;
                Clutch2DzMax = unifiedAdapter.Clutch2DzMax;
            }

            Clutch1Min = unifiedAdapter.Clutch1Min;
            Clutch1Max = unifiedAdapter.Clutch1Max;
            Clutch2Min = unifiedAdapter.Clutch2Min;
            Clutch2Max = unifiedAdapter.Clutch2Max;
            // A null UUID is shown as an empty string.
            DeviceUuid = unifiedAdapter.Uuid ?? string.Empty;
        }
    }

    [RelayCommand]
    private async Task SetClutchModeAsync(ClutchMode clutchMode)
    {
        if (DeviceAdapter == null)
        {
            return;
        }

        if (RuntimeClutchAdapter is { } runtimeAdapter)
        {
            // Re-selecting the confirmed mode needs no device write; only the selector is snapped
            // back to the confirmed value.
            if (_confirmedRuntimeClutchMode == clutchMode)
            {
                await RestoreConfirmedClutchModeAsync();
                return;
            }

            // On failure the selector is restored to the last confirmed mode, so the UI never
            // shows a mode the device refused.
            UsbCommandResult result = await runtimeAdapter.SetClutchModeRuntimeAsync(clutchMode);
            if (!result.Success)
            {
                ClutchSettingsOperationFailed = true;
                await RestoreConfirmedClutchModeAsync();
                return;
            }

            _confirmedRuntimeClutchMode = clutchMode;
            // The revision counter lets SaveClutchSettingsAsync notice a new runtime change that
            // landed while its save was awaiting.
            _clutchModeRuntimeRevision++;
            CurrentClutchMode = clutchMode;
            _clutchModeRuntimeDirty = true;
            ClutchSettingsOperationFailed = false;
            ClutchSettingsSaveFailed = false;
            UpdateRuntimeClutchDirtyState();
            return;
        }

        CurrentClutchMode = clutchMode;
        await DeviceAdapter.SetClutchModeAsync(clutchMode);
    }

    [RelayCommand]
    private async Task SetMasterClutchAsync(Clutch clutch)
    {
        if (DeviceAdapter == null)
        {
            return;
        }

        // The selector updates before the write. On a refused SimOs write it is reset from the
        // adapter's reported MasterClutch.
        CurrentMasterClutch = clutch;
        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            if (!(await simOsAdapter.SaveMasterClutchAsync(clutch)).Success)
            {
                ClutchSettingsOperationFailed = true;
                await RestoreMasterClutchFromDeviceAsync();
                return;
            }

            ClutchSettingsOperationFailed = false;
            return;
        }

        await DeviceAdapter.SetMasterClutchAsync(clutch);
    }

    private Task RestoreMasterClutchFromDeviceAsync()
    {
        // The adapter value is read now, before any dispatcher hop. If the adapter is not a
        // UsbDeviceAdapterBase or reports no master clutch, the selector is left as it is.
        var held = (DeviceAdapter as UsbDeviceAdapterBase)?.MasterClutch;
        return UpdateRuntimeClutchUiAsync(() =>
        {
            if (!held.HasValue)
            {
                return;
            }

            Clutch reported = held.Value;
            if (CurrentMasterClutch != reported)
            {
                _pendingMasterClutchDeviceEchoes.Add(reported);
                CurrentMasterClutch = reported;
            }
        });
    }

    private async Task ApplyBitePointAsync()
    {
        if (DeviceAdapter == null)
        {
            return;
        }

        if (RuntimeClutchAdapter is { } runtimeAdapter)
        {
            double requestedBitePoint = BitePointValue;
            if (_confirmedRuntimeBitePoint is { } confirmedBitePoint &&
                Math.Abs(confirmedBitePoint - requestedBitePoint) < 0.001)
            {
                await RestoreConfirmedBitePointAsync();
                return;
            }

            UsbCommandResult result = await runtimeAdapter.SetBitePointRuntimeAsync(requestedBitePoint);

            if (!result.Success)
            {
                ClutchSettingsOperationFailed = true;
                await RestoreConfirmedBitePointAsync();
                return;
            }

            _confirmedRuntimeBitePoint = requestedBitePoint;
            _bitePointRuntimeRevision++;
            if (DeviceAdapter is UsbDeviceAdapterBase adapter)
            {
                // Updating the adapter's cached BitePoint means a later LoadDeviceSettingsCore
                // reads the new value instead of the value from before the runtime write.
                adapter.BitePoint = requestedBitePoint;
            }
            _bitePointRuntimeDirty = true;
            ClutchSettingsOperationFailed = false;
            ClutchSettingsSaveFailed = false;

            UpdateRuntimeClutchDirtyState();
            return;
        }

        if (DeviceAdapter is UsbDeviceAdapterBase fallbackAdapter)
        {
            // Fallback path: the adapter cache is set before the device call, and nothing is
            // restored if the call fails.
            fallbackAdapter.BitePoint = BitePointValue;
        }
        await DeviceAdapter.SetBitePointAsync(BitePointValue);
    }

    [RelayCommand]
    private async Task SaveClutchSettingsAsync()
    {
        IRuntimeClutchSettingsAdapter runtimeAdapter = RuntimeClutchAdapter;
        if (runtimeAdapter == null || !HasUnsavedRuntimeClutchSettings)
        {
            return;
        }

        ClutchMode? clutchModeToSave = ClutchModeIsUnsaved ? _confirmedRuntimeClutchMode : (ClutchMode?)null;
        long clutchModeRevisionSnapshot = _clutchModeRuntimeRevision;
        bool saveBitePoint = BitePointIsUnsaved;
        double? bitePointSnapshot = _confirmedRuntimeBitePoint;
        long bitePointRevisionSnapshot = _bitePointRuntimeRevision;
        if (clutchModeToSave.HasValue)
        {
            ClutchMode saveClutchMode = clutchModeToSave.Value;
            // The clutch mode is saved first, and a failure returns before the bite point save, so
            // both settings stay marked unsaved.
            UsbCommandResult result = await runtimeAdapter.SaveClutchModeAsync(saveClutchMode);
            if (!result.Success)
            {
                ClutchSettingsSaveFailed = true;
                UpdateRuntimeClutchDirtyState();
                return;
            }

            if (_clutchModeRuntimeRevision == clutchModeRevisionSnapshot)
            {
                _clutchModeRuntimeDirty = false;
            }
        }

        if (saveBitePoint)
        {
            // This sends the snapshot taken before the mode save, even if the confirmed bite point
            // changed while that save was awaiting.
            UsbCommandResult result = await runtimeAdapter.SaveBitePointAsync(bitePointSnapshot);
            if (!result.Success)
            {
                ClutchSettingsSaveFailed = true;
                UpdateRuntimeClutchDirtyState();
                return;
            }

            if (_bitePointRuntimeRevision == bitePointRevisionSnapshot)
            {
                _bitePointRuntimeDirty = false;
            }
        }

        ClutchSettingsSaveFailed = false;
        UpdateRuntimeClutchDirtyState();
    }

    private void UpdateRuntimeClutchDirtyState()
    {
        // The aggregate flag is recomputed from the per-setting properties, and those are notified
        // explicitly because they have no setters that raise change events here.
        HasUnsavedRuntimeClutchSettings = ClutchModeIsUnsaved || BitePointIsUnsaved;
        OnPropertyChanged(nameof(ClutchModeIsUnsaved));
        OnPropertyChanged(nameof(BitePointIsUnsaved));
    }

    private Task RestoreConfirmedClutchModeAsync()
    {
        return UpdateRuntimeClutchUiAsync(() => CurrentClutchMode = _confirmedRuntimeClutchMode);
    }

    private Task RestoreConfirmedBitePointAsync()
    {
        return UpdateRuntimeClutchUiAsync(() => BitePointValue = _confirmedRuntimeBitePoint ?? 50.0);
    }

    private async Task UpdateRuntimeClutchUiAsync(Action update)
    {
        // Runs the update inline when there is no WPF application dispatcher or the caller is
        // already on the UI thread. Otherwise it is queued with InvokeAsync and awaited.
        System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            update();
            return;
        }

        await dispatcher.InvokeAsync(update);
    }

    /// <summary>
    /// The adapter's cached mode is set before the write. On refusal the cache is reverted only if
    /// it still holds the requested value, so a change made by another update meanwhile is kept.
    /// The UI is then resynced from the adapter and a danger snackbar shows for five seconds.
    /// </summary>
    private async Task ApplyEncoderModeAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter simOsAdapter)
        {
            return;
        }

        byte held = simOsAdapter.EncoderPushButtonActivationMode;
        byte requested = EncoderPushButtonActivationMode;
        simOsAdapter.EncoderPushButtonActivationMode = requested;

        UsbCommandResult result = await simOsAdapter.SetEncoderModeAsync(requested);
        if (result.Success)
        {
            return;
        }

        if (simOsAdapter.EncoderPushButtonActivationMode == requested)
        {
            simOsAdapter.EncoderPushButtonActivationMode = held;
        }
        await UpdateRuntimeClutchUiAsync(() => EncoderPushButtonActivationMode = simOsAdapter.EncoderPushButtonActivationMode);
        _snackbarService?.Show(
            DeviceGeneralStrings.Encoder_PushButton_RefusedTitle,
            DeviceGeneralStrings.Encoder_PushButton_RefusedMessage,
            ControlAppearance.Danger,
            null,
            TimeSpan.FromSeconds(5));
    }

    internal async Task ApplyLaunchGuardSettingsAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter simOsAdapter)
        {
            return;
        }

        // After assignment the speed is read back from the adapter, so the view shows whatever
        // value the adapter's setter kept.
        simOsAdapter.LaunchGuardEnabled = LaunchGuardEnabled;
        simOsAdapter.LaunchGuardSpeedKmh = LaunchGuardSpeedKmh;
        LaunchGuardSpeedKmh = simOsAdapter.LaunchGuardSpeedKmh;
        // The values are copied into locals so the persistence callback does not read view model
        // properties at some later point.
        bool enabled = simOsAdapter.LaunchGuardEnabled;
        int speedKmh = simOsAdapter.LaunchGuardSpeedKmh;
        await PersistDeviceSettingAsync(settings =>
        {
            settings.LaunchGuardEnabled = enabled;
            settings.LaunchGuardSpeedKmh = speedKmh;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Apply pulse width setting to device
    /// </summary>
    private async Task ApplyPulseWidthAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter simOsAdapter)
        {
            return;
        }

        // The adapter cache is updated before the device write, so a load during the write already
        // sees the new width.
        simOsAdapter.PulseWidth = PulseWidth;
        await simOsAdapter.SetPulseWidthAsync(PulseWidth);
    }

    [RelayCommand]
    private async Task SetLedSourceModeAsync(LedSourceMode mode)
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter simOsAdapter)
        {
            return;
        }

        CurrentLedSourceMode = mode;
        if (_deviceSettings != null)
        {
            _deviceSettings.LedSourceMode = mode;
        }

        // A missing setup-check prompt counts as disabled.
        bool setupCheckOn = _setupCheckPrompt?.IsEnabled ?? false;
        await _ledSourceSwitcher.SwitchAsync(
            simOsAdapter,
            mode,
            mode == LedSourceMode.ForceSimHub && !setupCheckOn ? PromptCompanionInstallIfMissingAsync : null);

        if (setupCheckOn)
        {
            LedSourceSetupCheckTask = _setupCheckPrompt.CheckAfterSwitchAsync(simOsAdapter.Id, mode);
        }
    }

    /// <summary>
    /// Apply startup animation settings to device (enabled flag + custom color)
    /// </summary>
    [RelayCommand]
    private async Task ApplyLedAnimationAsync()
    {
        if (!StartupAnimationSettingsAvailable || DeviceAdapter is not SimOsUsbDeviceAdapter adapter)
        {
            return;
        }

        // The color is sent before the enabled flag, and both are skipped when startup animation
        // settings are unavailable.
        await adapter.SetLedAnimationColorAsync(LedAnimationColor.R, LedAnimationColor.G, LedAnimationColor.B);
        await adapter.SetLedAnimationEnabledAsync(LedAnimationEnabled);

    }

    [RelayCommand]
    private Task PlayLedAnimationAsync()
    {
        // A press during a running preview returns that preview's task, so previews never overlap.
        Task runningPreview = LedAnimationPreviewTask;
        if (runningPreview is { IsCompleted: false })
        {
            return runningPreview;
        }

        LedAnimationPreviewTask = RunLedAnimationPreviewAsync();
        return LedAnimationPreviewTask;
    }

    private async Task RefreshSmartControlsAsync()
    {
        // The snapshot is null for other adapter types or when Smart Controls are unsupported;
        // rebuilding with null empties all toggle groups.
        SmartControlsSnapshot snapshot = DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter
                                         && simOsAdapter.SupportsSmartControls
            ? await simOsAdapter.GetSmartControlsAsync()
            : null;
        RebuildSmartControls(snapshot);

        // Queue the universal capture read right behind the Smart Controls refresh, but only
        // when the stored WheelSettings are known and UltraLink is enabled.
        if (snapshot is not null
            && DeviceAdapter is SimOsUsbDeviceAdapter adapter
            && adapter.UltraLinkCapture is null
            && adapter.WheelSettingsSnapshot is { UltraLinkMasterEnabled: true })
        {
            await adapter.RequestUltraLinkCaptureAsync();
        }
    }

    private void RebuildSmartControls(SmartControlsSnapshot snapshot)
    {
        System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the collections are rebuilt on the UI thread.
            dispatcher.Invoke(() => RebuildSmartControlsCore(snapshot));
            return;
        }

        RebuildSmartControlsCore(snapshot);
    }

    private void RebuildSmartControlsCore(SmartControlsSnapshot snapshot)
    {
        bool wasSyncing = IsSyncingFromDevice;
        // IsSyncingFromDevice is held while the collections are repopulated and then restored to
        // its previous value, not forced to false, so a caller that was already syncing stays in
        // that state.
        IsSyncingFromDevice = true;
        try
        {
            SmartControlAccelerationSources.Clear();
            SmartControlPushSources.Clear();
            SmartControlThumbSources.Clear();
            SmartControlFunkySources.Clear();

            if (snapshot is not null)
            {
                // Encoder index ranges are fixed: push 0–4, thumb 5–10, funky 11–13. The caps keep
                // the groups from overlapping, so a ThumbEncoderCount of 8 still yields only
                // indices 5–10. Only the push group receives the wheel, so only it gets remapped
                // ordering and wheel-specific labels.
                AppendSources(snapshot, SmartControlPushSources, 0, Math.Min((int)snapshot.Capabilities.PushEncoderCount, 5), DeviceAdapter?.Wheel);
                AppendSources(snapshot, SmartControlThumbSources, 5, Math.Min((int)snapshot.Capabilities.ThumbEncoderCount, 6));
                AppendSources(snapshot, SmartControlFunkySources, 11, Math.Min((int)snapshot.Capabilities.FunkySwitchCount, 3));
            }

            RefreshSmartControlRoles();
            bool device = snapshot?.Config.LocalFeedbackEnabled == true;
            // The echo flag is set only when the device value differs from the shown value.
            // OnSmartControlToggled consumes it and skips one write.
            _pendingSmartControlsLocalFeedbackDeviceEcho = SmartControlsLocalFeedbackEnabled != device;
            SmartControlsLocalFeedbackEnabled = device;
        }
        finally
        {
            IsSyncingFromDevice = wasSyncing;
        }

        OnPropertyChanged(nameof(ShowSmartControls));
        OnPropertyChanged(nameof(ShowSmartControlsLocalFeedback));
        NotifySmartControlSummaryChanged();
    }

    private void AppendSources(
        SmartControlsSnapshot snapshot,
        ObservableCollection<SmartControlToggleViewModel> group,
        int rotaryBase,
        int count,
        Wheel? wheel = null)
    {
        // Display order is the wheel's firmware remap (no-op for wheels without one), so the
        // toggles line up with the visually physical encoder positions; rotary indices — the
        // device protocol/config — stay canonical.
        foreach (int slot in Enumerable.Range(0, count)
                     .OrderBy(candidate => Wheel.EncoderDisplayNumberOf(wheel, candidate)))
        {
            int encoderIndex = rotaryBase + slot;

            // Each toggle goes both into its visual group and into the flat acceleration list that
            // ApplySmartControlsAsync iterates.
            var source = new SmartControlToggleViewModel(
                SmartControlSourceLabel(encoderIndex, wheel),
                encoderIndex,
                modeIndex: -1,
                isEnabled: snapshot.Config.IsAccelerationEnabled(encoderIndex),
                changed: OnSmartControlToggled);
            group.Add(source);
            SmartControlAccelerationSources.Add(source);
        }
    }

    /// <summary>
    /// The summary is always refreshed. A pending device echo suppresses exactly one write, and
    /// otherwise the write task is stored in SmartControlsWriteTask rather than awaited.
    /// </summary>
    private void OnSmartControlToggled()
    {
        NotifySmartControlSummaryChanged();
        if (_pendingSmartControlsLocalFeedbackDeviceEcho)
        {
            _pendingSmartControlsLocalFeedbackDeviceEcho = false;
            return;
        }

        SmartControlsWriteTask = ApplySmartControlsAsync();
    }

    /// <summary>
    /// Starts from the adapter's last config (or Empty), overwrites each acceleration bit from the
    /// toggles along with the local feedback flag, then sends everything in one write. The toggles
    /// are rebuilt from the adapter's SmartControls whether or not the write succeeded, and a
    /// refusal sets explanatory status text.
    /// </summary>
    internal async Task ApplySmartControlsAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter simOsAdapter)
        {
            return;
        }

        SmartControlsConfig config = simOsAdapter.SmartControls?.Config ?? SmartControlsConfig.Empty;
        foreach (SmartControlToggleViewModel source in SmartControlAccelerationSources)
        {
            config = config.WithAcceleration(source.EncoderIndex, source.IsEnabled);
        }

        config = config.WithLocalFeedback(SmartControlsLocalFeedbackEnabled);
        UsbCommandResult result = await simOsAdapter.SetSmartControlsAsync(config);
        SmartControlsStatusText = result.Success ? string.Empty : ExplainSmartControlsRefusal();
        RebuildSmartControls(simOsAdapter.SmartControls);
    }

    private async Task RefreshStartupAnimationSupportAsync()
    {
        // Disconnected or non-SimOs adapters report support as true; RunLedAnimationPreviewAsync
        // blocks those cases with its own disconnected notice.
        if (DeviceAdapter is not SimOsUsbDeviceAdapter { IsConnected: true } adapter)
        {
            StartupAnimationPreviewSupported = true;
            return;
        }
        FirmwareIdleAnimationConfiguration configuration =
            await adapter.GetFirmwareIdleAnimationConfigurationAsync(default);
        // Only an explicit SpatialSupported of false disables the preview; a null configuration
        // leaves it enabled.
        if (configuration is { SpatialSupported: false })
        {
            StartupAnimationPreviewSupported = false;
            LedAnimationPreviewNotice =
                DeviceGeneralStrings.StartupAnimation_Preview_NoSpatialMap;
            return;
        }
        StartupAnimationPreviewSupported = true;
    }

    /// <summary>
    /// Checks run in a fixed order: wait for any pending support refresh, then require a
    /// connection, then LEDs not owned by SimHub, then spatial support. Each refusal sets its own
    /// notice.
    /// </summary>
    private async Task RunLedAnimationPreviewAsync()
    {
        Task supportRefresh = StartupAnimationSupportRefreshTask;
        if (supportRefresh is not null)
        {
            await supportRefresh;
        }
        if (DeviceAdapter is not SimOsUsbDeviceAdapter
            {
                IsConnected: true
            } adapter)
        {
            LedAnimationPreviewNotice =
                DeviceGeneralStrings.StartupAnimation_Preview_Disconnected;
            return;
        }
        if (adapter.LedSourceMode == LedSourceMode.ForceSimHub ||
            adapter.LedActiveSource == LedActiveSource.SimHub)
        {
            LedAnimationPreviewNotice =
                DeviceGeneralStrings.StartupAnimation_Preview_SimHubOwnsLeds;
            return;
        }
        if (!StartupAnimationPreviewSupported)
        {
            LedAnimationPreviewNotice =
                DeviceGeneralStrings.StartupAnimation_Preview_NoSpatialMap;
            return;
        }

        LedAnimationPreviewNotice = string.Empty;
        int connectionGeneration = adapter.ConnectionGeneration;
        // A fresh owner object, together with the connection generation taken at start, identifies
        // this preview's LED override. If it cannot be acquired, the preview ends silently.
        var owner = new object();
        if (!adapter.TryAcquireManualLedOverride(owner, connectionGeneration))
        {
            return;
        }

        try
        {
            await adapter.PlayLedAnimationAsync();
            // The hold uses PreviewTimeProvider, so the wait before release follows that
            // provider's clock.
            await Task.Delay(LedAnimationPreviewHold, PreviewTimeProvider);
        }
        finally
        {
            // The release runs in finally, so the override is handed back even when playback
            // throws. If the release call returns false, the LED profile is refreshed through the
            // other adapter call.
            if (!adapter.TryReleaseManualLedOverrideAndRefresh(owner, connectionGeneration))
            {
                adapter.RefreshLedProfileIfManualOutputAvailable();
            }
        }
    }

    /// <summary>
    /// Apply deadzone settings to device
    /// </summary>
    private async Task ApplyDeadzonesAsync()
    {
        if (DeviceAdapter == null || !ShowDeadzoneSettings)
        {
            return;
        }

        // The (int) casts drop fractions, so a slider value of 12.7 is sent as 12. The left clutch
        // is written before the right.
        await DeviceAdapter.SetDeadzonesAsync(Clutch.Left, (int)Clutch1DzMin, (int)Clutch1DzMax);
        await DeviceAdapter.SetDeadzonesAsync(Clutch.Right, (int)Clutch2DzMin, (int)Clutch2DzMax);
    }

    /// <summary>
    /// Enter DFU mode command
    /// </summary>
    [RelayCommand]
    private async Task EnterDfuModeAsync()
    {
        // SimOs adapters are tested first; any other adapter type leaves this command doing
        // nothing.
        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            await simOsAdapter.SetEnterDfuAsync();
        }
        else if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter unifiedAdapter)
        {
            await unifiedAdapter.SetEnterDfu();
        }
    }
}
