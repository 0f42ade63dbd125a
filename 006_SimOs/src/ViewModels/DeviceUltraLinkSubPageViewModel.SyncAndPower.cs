/*
 * Keeps the UltraLink sub-page in step with the connected device: it turns config and status
 * reports into encoder view-model state, routes adapter property changes onto the UI dispatcher,
 * and runs power-monitoring reads, limit writes and polling. Adapter events and async commands
 * capture _navigationGeneration (and for refresh, the connection generation) up front, then check
 * it again before acting, so work started for an earlier page visit or connection has no effect.
 * BuildEncoders creates the encoder view models from capability data, and RebuildDisplayEncoders
 * orders them for display. Mode names come from settings only after EnsureNameShape pads them to
 * five lists of twelve.
 */
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Logging;
using SimOs.Core.Visualizer.Services;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Shared.Devices;
using SimOs.Views.Pages.Device;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Only Mode, HoldSteps and HasPendingChanges re-raise the two aggregate button-mode properties
    /// and refresh the shared budget readouts; any other property change from a button-mode setting
    /// is ignored.
    /// </summary>
    private void OnButtonModePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ButtonModeSettingViewModel.Mode) or nameof(ButtonModeSettingViewModel.HoldSteps)
            or nameof(ButtonModeSettingViewModel.HasPendingChanges))
        {
            OnPropertyChanged(nameof(HasPendingButtonModeChanges));
            OnPropertyChanged(nameof(HasUnavailableButtonModeChanges));
            RefreshSharedBudgetReadouts();
        }
    }

    /// <summary>
    /// _syncing is set for the whole method and cleared in finally, including on the early return
    /// taken when a reboot is required.
    /// </summary>
    internal void ApplyDeviceState(UltralinkConfig? config, UltralinkStatus? status)
    {
        _syncing = true;
        try
        {
            // A reboot report returns before Config, Status or any encoder is touched, so the
            // encoders keep their previous values until a later report arrives without
            // RebootRequired.
            if (config?.RebootRequired == true)
            {
                _restartClaimPending = false;
                if (!IsReconnecting)
                {
                    AnnounceWheelRestart();
                }
                return;
            }
            // A pending restart claim that is answered by a config without RebootRequired is
            // reported as applied with no restart needed; a null config leaves the claim pending.
            if (_restartClaimPending && config is not null)
            {
                _restartClaimPending = false;
                SetApplyOutcome(
                    UltraLinkApplyOutcome.AppliedWithoutRestart,
                    DeviceUltraLinkStrings.ApplyResult_NoRestartNeeded,
                    InfoBarSeverity.Informational);
            }
            Config = config;
            Status = status;
            // Config must be assigned before ConfirmWrittenConfig runs; its result decides whether
            // applied button numbers are restored near the end.
            var confirmedConfigWrite = ConfirmWrittenConfig();
            if (Config is not null)
            {
                // While the user has an unsent master-switch edit, the device value does not
                // overwrite it.
                if (!_masterEnabledEditPending)
                {
                    MasterEnabled = Config.MasterEnabled;
                }
                for (var index = 0; index < Encoders.Count; index++)
                {
                    // Bit n of EnabledMask enables encoder n; for example, a mask of 0b00101
                    // enables encoders 0 and 2 and disables encoder 1.
                    Encoders[index].ApplyDeviceEnabled((Config.EnabledMask & (1 << index)) != 0);
                    bool isInverted;
                    // For encoders with segmented dial artwork, a stored UltraLinkInvertedMask
                    // takes precedence over the device's inversion bit. For example, a mask of
                    // 0b010 marks only encoder 1 as inverted. Without a stored mask,
                    // Config.IsInverted decides.
                    if (_deviceSettings?.UltraLinkInvertedMask is byte artemisInversion
                        && Encoders[index].HasSegmentedDialArtwork)
                    {
                        isInverted = (artemisInversion & (1 << index)) != 0;
                    }
                    else
                    {
                        isInverted = Config.IsInverted(index);
                    }
                    Encoders[index].ApplyDeviceInverted(isInverted);
                }
            }
            if (Status is not null)
            {
                // The loop is bounded by both counts, so a status with fewer entries leaves the
                // remaining encoders unchanged, and extra entries are ignored.
                for (var index = 0; index < Encoders.Count && index < Status.Encoders.Count; index++)
                {
                    Encoders[index].ApplyStatus(Status.Encoders[index]);
                }
            }
            // The currently applied button numbers are captured first. If none are known they are
            // reloaded from the wheel, and after a confirmed config write the captured numbers are
            // restored.
            CaptureAppliedButtonNumbers();
            if (!HasButtonNumbers())
            {
                ReloadButtonNumbersFromWheel();
            }
            if (confirmedConfigWrite)
            {
                RestoreAppliedButtonNumbers();
            }
            RefreshModeRowStates();
            NotifyConfigurationStatusChanged();
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Events from an adapter that is not the current navigation's adapter are dropped. Each
    /// recognised property runs its handler inline on the UI thread, or posts it through
    /// UiThreadPost when the event is raised on another thread.
    /// </summary>
    private void OnDeviceAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not IUsbDeviceAdapter deviceAdapter || !IsCurrentNavigation(deviceAdapter, _navigationGeneration))
        {
            return;
        }
        var generation = _navigationGeneration;
        if (e.PropertyName == nameof(IUsbDeviceAdapter.Joystick))
        {
            // Ability discovery finishes after connection; only then is the hardware filter known.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // Off the UI thread, the Task.Run itself is posted, so the candidate scan is
                // queued from the dispatcher rather than started directly from the raising thread.
                UiThreadPost.Run(dispatcher, () => Task.Run(PopulatePressCandidatesAsync));
                return;
            }
            Task.Run(PopulatePressCandidatesAsync);
            return;
        }
        // All remaining properties belong to SimOsUsbDeviceAdapter, so other adapter types stop
        // after the joystick case.
        if (sender is not SimOsUsbDeviceAdapter adapter)
        {
            return;
        }
        if (e.PropertyName is nameof(SimOsUsbDeviceAdapter.IsConnected)
            or nameof(SimOsUsbDeviceAdapter.Device)
            or nameof(SimOsUsbDeviceAdapter.ConnectionGeneration)
            or nameof(SimOsUsbDeviceAdapter.Wheel)
            or nameof(SimOsUsbDeviceAdapter.LedProfileRevision))
        {
            // Only a LedProfileRevision change tells the layout rebuild that the profile was
            // refreshed; connection, device and wheel changes pass false.
            var profileRefreshed = e.PropertyName == nameof(SimOsUsbDeviceAdapter.LedProfileRevision);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, () => RebuildCurrentWheelLayout(profileRefreshed));
                return;
            }
            RebuildCurrentWheelLayout(profileRefreshed);
            return;
        }
        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.UltralinkConfigResponseRevision))
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, () => RefreshModeRowStates());
                return;
            }
            RefreshModeRowStates();
            return;
        }
        if (e.PropertyName is nameof(SimOsUsbDeviceAdapter.PowerEstimate)
            or nameof(SimOsUsbDeviceAdapter.PowerEstimateUpdatedUtc)
            or nameof(SimOsUsbDeviceAdapter.PowerCalibration)
            or nameof(SimOsUsbDeviceAdapter.PowerLimit))
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, ApplyObservedPowerState);
                return;
            }
            ApplyObservedPowerState();
            return;
        }
        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.UltraLinkNumbering))
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, () => ApplyObservedButtonNumbers());
                return;
            }
            ApplyObservedButtonNumbers();
            return;
        }
        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.SmartControls))
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, ApplyObservedSmartControls);
                return;
            }
            ApplyObservedSmartControls();
            return;
        }
        // The config, status, capture, button-mode and restart-pending notifications all funnel
        // into ApplyObservedDeviceState; unlisted property names are ignored.
        if (e.PropertyName is not (
            nameof(SimOsUsbDeviceAdapter.UltralinkConfig)
            or nameof(SimOsUsbDeviceAdapter.UltralinkStatus)
            or nameof(SimOsUsbDeviceAdapter.UltraLinkCapture)
            or nameof(SimOsUsbDeviceAdapter.ButtonModeSettings)
            or nameof(SimOsUsbDeviceAdapter.ButtonModesRestartPending)))
        {
            return;
        }
        var dispatcher2 = Application.Current?.Dispatcher;
        if (dispatcher2 is not null && !dispatcher2.CheckAccess())
        {
            UiThreadPost.Run(dispatcher2, ApplyObservedDeviceState);
            return;
        }
        ApplyObservedDeviceState();
    }

    /// <summary>
    /// Nothing is sent if the view model is disposed, the adapter is not a SimOsUsbDeviceAdapter,
    /// or power monitoring is unavailable. The three reads run in order inside one coordinator run:
    /// calibration, then wheel settings snapshot, then estimate.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPowerAsync()
    {
        if (_disposed
            || DeviceAdapter is not SimOsUsbDeviceAdapter adapter
            || !CanUsePowerMonitoring)
        {
            return;
        }

        // Each send checks the navigation captured here at the moment it is issued and substitutes
        // a completed task when the page has moved on, so the later reads become no-ops instead of
        // reaching the device.
        var generation = _navigationGeneration;
        var coordinator = DevicePowerCommandCoordinator.For(adapter);
        await coordinator.RunAsync(async cancellationToken =>
        {
            await coordinator.SendAsync(
                () => IsCurrentNavigation(adapter, generation)
                    ? adapter.GetPowerCalibrationAsync()
                    : Task.CompletedTask,
                cancellationToken);
            await coordinator.SendAsync(
                () => IsCurrentNavigation(adapter, generation)
                    ? adapter.GetWheelSettingsSnapshotAsync()
                    : Task.CompletedTask,
                cancellationToken);
            await coordinator.SendAsync(
                () => IsCurrentNavigation(adapter, generation)
                    ? adapter.GetPowerEstimateAsync()
                    : Task.CompletedTask,
                cancellationToken);
        });
    }

    /// <summary>
    /// When the limit is disabled the ceiling is sent as 0. The converted ceiling is stored in
    /// _pendingPowerLimitCeiling so ApplyPowerLimit can recognise the matching device report.
    /// </summary>
    [RelayCommand]
    private async Task ApplyPowerLimitAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter || !CanUsePowerMonitoring)
        {
            return;
        }

        var ceiling = PowerLimitEnabled
            ? PowerProtocol.ToCeilingHundredMilliamps(PowerLimitMilliamps)
            : (byte)0;
        _pendingPowerLimitCeiling = ceiling;
        var coordinator = DevicePowerCommandCoordinator.For(adapter);
        await coordinator.RunAsync(cancellationToken => coordinator.SendAsync(
            () => adapter.SetPowerLimitAsync(PowerLimitEnabled, ceiling),
            cancellationToken));
    }

    /// <summary>
    /// Both fields are detached before signalling, so a second call finds nothing to stop and
    /// awaits nothing. TrySetResult does not throw if the stop source was already completed.
    /// Awaiting the task lets the running monitoring loop finish before this returns.
    /// </summary>
    private async Task StopPowerMonitoringAsync()
    {
        var stopSource = _powerMonitoringStop;
        var task = _powerMonitoringTask;
        _powerMonitoringStop = null;
        _powerMonitoringTask = null;
        IsPowerMonitoringActive = false;
        stopSource?.TrySetResult();
        if (task is not null)
        {
            await task;
        }
    }

    /// <summary>
    /// Each pass waits for PowerPollInterval on PowerPollTimeProvider or for the stop signal,
    /// whichever comes first. The delay is not cancelled when stop fires; it is simply no longer
    /// awaited.
    /// </summary>
    private async Task PollPowerAsync(SimOsUsbDeviceAdapter adapter, Task stopTask)
    {
        while (!_disposed && !stopTask.IsCompleted)
        {
            await Task.WhenAny(
                Task.Delay(PowerPollInterval, PowerPollTimeProvider, CancellationToken.None),
                stopTask);
            // Checking again after the wait keeps a stop or dispose that happened during the delay
            // from sending one more estimate request.
            if (_disposed || stopTask.IsCompleted)
            {
                break;
            }
            var coordinator = DevicePowerCommandCoordinator.For(adapter);
            await coordinator.RunAsync(cancellationToken => coordinator.SendAsync(
                adapter.GetPowerEstimateAsync,
                cancellationToken));
        }
    }

    /// <summary>
    /// A snapshot identical by reference to the last one is skipped, so repeated notifications
    /// carrying the same object add no duplicate sample. A new snapshot without milliamps still
    /// updates availability, brightness and test-pattern state, but leaves the history and
    /// statistics untouched.
    /// </summary>
    private void ApplyPowerEstimate(PowerEstimateSnapshot? snapshot)
    {
        if (snapshot is null || ReferenceEquals(snapshot, _lastPowerEstimateSnapshot))
        {
            return;
        }
        _lastPowerEstimateSnapshot = snapshot;
        PowerEstimateAvailability = snapshot.Estimate.Availability;
        PowerBrightness = snapshot.Brightness;
        IsPowerTestPatternActive = snapshot.TestPatternActive;
        IsPowerEstimateAvailable = snapshot.Estimate.TryGetMilliamps(out var milliamps);
        if (!IsPowerEstimateAvailable)
        {
            return;
        }

        // The history is a sliding window that drops the oldest sample once it exceeds
        // PowerHistoryCapacity.
        _powerSamples.Add(milliamps);
        if (_powerSamples.Count > PowerHistoryCapacity)
        {
            _powerSamples.RemoveAt(0);
        }
        PowerCurrentMilliamps = milliamps;
        // The mean is rounded away from zero; for example, samples of 100 and 101 mA average 100.5
        // and display as 101.
        PowerAverageMilliamps = (int)Math.Round(_powerSamples.Average(), MidpointRounding.AwayFromZero);
        PowerPeakMilliamps = _powerSamples.Max();
        PowerSampleCount = _powerSamples.Count;
        PowerHistoryPoints = BuildPowerHistoryPoints();
        // Readings are logged only while continuous monitoring is active, so a one-off refresh
        // adds no log line.
        if (IsPowerMonitoringActive)
        {
            _logger.LogInformation(
                "Power monitor reading: current={0} mA, average={1} mA, peak={2} mA, brightness={3}, testPattern={4}.",
                PowerCurrentMilliamps,
                PowerAverageMilliamps,
                PowerPeakMilliamps,
                PowerBrightness,
                IsPowerTestPatternActive);
        }
    }

    /// <summary>
    /// A null calibration resets the validity flag and every readout to false or 0.
    /// </summary>
    private void ApplyPowerCalibration(PowerCalibration? calibration)
    {
        IsPowerCalibrationValid = calibration?.IsValid ?? false;
        PowerCalibrationBaseMilliamps = calibration?.BaseCurrentMilliamps ?? 0;
        PowerCalibrationAccessoryMilliamps = calibration?.AccessoryCurrentMilliamps ?? 0;
        PowerCalibrationSupplyMillivolts = calibration?.ReferenceSupplyMillivolts ?? 0;
        PowerCalibrationLedCount = calibration?.Identity.LedCount ?? 0;
    }

    /// <summary>
    /// A null limit is ignored and the previous readouts stay as they were. When the reported
    /// ceiling equals the pending one, the write counts as confirmed: the pending ceiling is
    /// cleared and the edit hold is released. While an edit is still pending, the user's enabled
    /// flag and milliamp value are kept. The dim factor is updated on every report.
    /// </summary>
    private void ApplyPowerLimit(PowerLimit? limit)
    {
        if (limit is null)
        {
            return;
        }

        _powerSyncing = true;
        try
        {
            if (_pendingPowerLimitCeiling is byte pendingCeiling
                && limit.CeilingHundredMilliamps == pendingCeiling)
            {
                _pendingPowerLimitCeiling = null;
                _powerLimitEditPending = false;
            }
            if (!_powerLimitEditPending)
            {
                PowerLimitEnabled = limit.IsEnabled;
                // A disabled limit resets the editor value to 1000 mA instead of showing the
                // device's ceiling.
                PowerLimitMilliamps = limit.IsEnabled ? limit.CeilingMilliamps : 1000;
            }
            PowerDimFactorPercent = limit.DimFactorPercent;
        }
        finally
        {
            _powerSyncing = false;
        }
    }

    /// <summary>
    /// A null limit, or a limit without a ceiling, yields null, which never equals a byte, so the
    /// result is false. For example, an observed ceiling of 12 matches a requested 12.
    /// </summary>
    private static bool PowerLimitMatches(PowerLimit? limit, byte ceiling)
    {
        var observed = limit?.CeilingHundredMilliamps is byte observedCeiling
            ? (int?)observedCeiling
            : null;
        return observed == ceiling;
    }

    /// <summary>
    /// Maps the samples into a 0–100 box for drawing. X is spread evenly from 0 to 100, so three
    /// samples land at 0, 50 and 100. Y is inverted because WPF's y axis grows downward, which puts
    /// larger currents higher. For example, with a 1234 mA peak, Ceiling(2.468) is 3, giving a 1500
    /// mA scale, so 750 mA plots at y = 50.
    /// </summary>
    private PointCollection BuildPowerHistoryPoints()
    {
        var points = new PointCollection(_powerSamples.Count);
        if (_powerSamples.Count == 0)
        {
            return points;
        }

        // Use a small fixed 0.5 A scale floor to avoid making tiny current
        // variations look dramatic, then expand in 0.5 A increments as needed.
        var scaleMilliamps = Math.Max(
            500,
            (int)Math.Ceiling(_powerSamples.Max() / 500d) * 500);
        // Clamping the divisor to 1 puts a single sample at x = 0 instead of dividing by zero.
        var divisor = Math.Max(1, _powerSamples.Count - 1);
        for (var index = 0; index < _powerSamples.Count; index++)
        {
            var x = index / (double)divisor * 100d;
            var y = 100d - (_powerSamples[index] / (double)scaleMilliamps * 100d);
            points.Add(new System.Windows.Point(x, y));
        }
        return points;
    }

    /// <summary>
    /// Calls from other threads are marshalled with a synchronous Invoke, so the encoders exist
    /// when the call returns. The count is clamped to 0–5. If the existing count already matches
    /// and is nonzero, only capabilities are reapplied and the current view models keep their
    /// state. Otherwise the old handlers are unsubscribed before clearing, so discarded encoders no
    /// longer call back into this page.
    /// </summary>
    internal void BuildEncoders(EncoderCapability? encoderCapability, SegmentedEncoderDialCapability? segmentedEncoderDialCapability = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => BuildEncoders(encoderCapability, segmentedEncoderDialCapability));
            return;
        }
        // For example, a reported count of 7 becomes 5, and a missing capability becomes 0, which
        // then takes the rebuild path and leaves the list empty.
        var count = Math.Clamp(encoderCapability?.EncoderCount ?? 0, 0, 5);
        if (Encoders.Count == count && count > 0)
        {
            ApplyEncoderCapabilities(encoderCapability, segmentedEncoderDialCapability);
            return;
        }
        foreach (var encoder in Encoders)
        {
            encoder.PropertyChanged -= OnEncoderPropertyChanged;
            encoder.ModeNameChanged -= OnModeNameChanged;
            encoder.ModeMoved -= OnEncoderModeMoved;
        }
        Encoders.Clear();
        EditingEncoder = null;
        _encoderColumns = 0;
        for (var index = 0; index < count; index++)
        {
            var encoder = new UltraLinkEncoderViewModel(index, segmentedEncoderDialCapability is not null);
            encoder.PropertyChanged += OnEncoderPropertyChanged;
            encoder.ModeNameChanged += OnModeNameChanged;
            encoder.ModeMoved += OnEncoderModeMoved;
            Encoders.Add(encoder);
        }
        ApplyEncoderCapabilities(encoderCapability, segmentedEncoderDialCapability);
        ApplyArtemisInversionDefault();
        RebuildDisplayEncoders();
        SelectDefaultLinkEncoder();
        OnPropertyChanged(nameof(HasEncoders));
        OnPropertyChanged(nameof(EncoderColumns));
        NotifyPendingChangesChanged();
        NotifyBudgetChanged();
        RefreshModeRowStates();
    }

    /// <summary>
    /// Spans are reset to 1 before any arrangement applies its own. A wheel display order is used
    /// only if it is a permutation of the encoder indexes; for three encoders, [2,0,1] is accepted
    /// and [0,0,1] is rejected.
    /// </summary>
    private void RebuildDisplayEncoders()
    {
        DisplayEncoders.Clear();
        foreach (var encoder in Encoders)
        {
            encoder.EncoderCardSpan = 1;
        }
        IReadOnlyList<int>? displayOrder = DeviceAdapter?.Wheel?.EncoderDisplayOrder;
        var validOrder = displayOrder is not null
            && displayOrder.Count == Encoders.Count
            && displayOrder.Distinct().Count() == displayOrder.Count
            && displayOrder.All(index => index >= 0 && index < Encoders.Count);
        SimOs.Core.Visualizer.Models.DeviceRegionMap? regionMap = DeviceAdapter?.Wheel is { } mapWheel
            ? _regionMapRegistry.GetMapForWheel(mapWheel)
            : null;
        var arranged = EncoderArrangement.TryCreate(
            regionMap,
            Encoders.Count,
            out var tileOrder,
            out var tileSpans,
            out var columns);
        // Without a region-map arrangement, exactly three encoders get three columns; every other
        // count falls back to 0.
        _encoderColumns = arranged
            ? columns
            : Encoders.Count == 3 ? 3 : 0;
        var orderedEncoders = validOrder
            ? displayOrder!.Select(index => Encoders[index])
            : Encoders;
        var boardEncoders = orderedEncoders;
        // The tile order only assigns spans; the card order in DisplayEncoders still comes from
        // the validated display order or the index order.
        if (arranged)
        {
            for (var board = 0; board < tileOrder.Count; board++)
            {
                Encoders[tileOrder[board]].EncoderCardSpan = tileSpans[board];
            }
        }
        foreach (var encoder in boardEncoders)
        {
            DisplayEncoders.Add(encoder);
        }
        NumberedEncoders.Clear();
        foreach (var encoder in Encoders)
        {
            encoder.DisplayNumber = Wheel.EncoderDisplayNumberOf(DeviceAdapter?.Wheel, encoder.Index);
        }
        // OrderBy is a stable sort, so encoders with equal display numbers keep their index order.
        foreach (var encoder in Encoders.OrderBy(encoder => encoder.DisplayNumber))
        {
            NumberedEncoders.Add(encoder);
        }
    }

    private void ApplyEncoderCapabilities(EncoderCapability? encoderCapability, SegmentedEncoderDialCapability? segmentedEncoderDialCapability)
    {
        for (var index = 0; index < Encoders.Count; index++)
        {
            // When there is no capability, or it yields no value for an index, each encoder falls
            // back to 12 detents.
            Encoders[index].DetentCount = encoderCapability?.DetentCountFor(index) ?? 12;
            Encoders[index].HasSegmentedDialArtwork = segmentedEncoderDialCapability is not null;
        }
    }

    /// <summary>
    /// Runs only when some encoder has segmented dial artwork. A missing stored mask counts as 0,
    /// so every encoder defaults to not inverted.
    /// </summary>
    private void ApplyArtemisInversionDefault()
    {
        if (!Encoders.Any(encoder => encoder.HasSegmentedDialArtwork))
        {
            return;
        }
        var artemisInversion = _deviceSettings?.UltraLinkInvertedMask ?? 0;
        for (var index = 0; index < Encoders.Count; index++)
        {
            Encoders[index].ApplyDefaultInverted((artemisInversion & (1 << index)) != 0);
        }
    }

    /// <summary>
    /// Runs only while a stored mask exists, the migration flag is not yet true, and a
    /// segmented-dial encoder is present. A mask with every encoder bit set is reset to 0; for
    /// three encoders that is (1 &lt;&lt; 3) - 1 = 7. The flag is set even when the mask is left
    /// unchanged, so this happens once per settings object.
    /// </summary>
    private void MigrateArtemisInversionDefault()
    {
        if (_deviceSettings is not {
                UltraLinkInvertedMask: byte artemisInversion,
                UltraLinkInversionMigrationApplied: not true
            } || !Encoders.Any(encoder => encoder.HasSegmentedDialArtwork))
        {
            return;
        }
        var clearedMask = (byte)((1 << Encoders.Count) - 1);
        if (artemisInversion == clearedMask)
        {
            _deviceSettings.UltraLinkInvertedMask = 0;
        }
        _deviceSettings.UltraLinkInversionMigrationApplied = true;
    }

    /// <summary>
    /// EnsureNameShape runs first so every encoder index below five has a twelve-entry name list to
    /// read. _loadingNames stays true while names and value links are assigned and is cleared in
    /// finally.
    /// </summary>
    private void LoadNamesFromSettings()
    {
        EnsureNameShape();
        if (_deviceSettings is null)
        {
            return;
        }
        _loadingNames = true;
        try
        {
            for (var encoderIndex = 0; encoderIndex < Encoders.Count; encoderIndex++)
            {
                for (var modeIndex = 0; modeIndex < Encoders[encoderIndex].ModeNames.Count; modeIndex++)
                {
                    Encoders[encoderIndex].ModeNames[modeIndex].Name = _deviceSettings.UltraLinkModeNames[encoderIndex][modeIndex];
                    Encoders[encoderIndex].ModeNames[modeIndex].StoredValueLink = UltraLinkModeValueLink.ChoiceAt(
                        _deviceSettings.UltraLinkModeValueLinks,
                        encoderIndex,
                        modeIndex);
                }
            }
        }
        finally
        {
            _loadingNames = false;
        }
    }

    /// <summary>
    /// Returns false without syncing when there is no sync service or device settings, or when
    /// names are marked dirty. It returns true only when the shared names replaced the stored ones,
    /// after UltraLinkModeNameFile.Shape processes them. Only IO and access errors are caught and
    /// logged; any other exception reaches the caller.
    /// </summary>
    private async Task<bool> LoadSharedNamesAsync(IUsbDeviceAdapter adapter)
    {
        if (_modeNameSync is null || _deviceSettings is null || _namesDirty)
        {
            return false;
        }
        try
        {
            var sharedNames = await _modeNameSync.SyncDeviceAsync(adapter.Id, DeviceSerialNumber.Resolve(adapter));
            if (sharedNames is null)
            {
                return false;
            }
            _deviceSettings.UltraLinkModeNames = UltraLinkModeNameFile.Shape(sharedNames);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Shared UltraLink mode names could not be read: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Pads or trims the stored names to exactly five lists of twelve entries. Missing lists are
    /// added before the per-encoder loop so indexes 0–4 exist, and surplus lists are removed
    /// afterwards without being padded. For example, six lists whose first holds 14 names end as
    /// five lists with the first trimmed to 12.
    /// </summary>
    private void EnsureNameShape()
    {
        if (_deviceSettings is null)
        {
            return;
        }
        while (_deviceSettings.UltraLinkModeNames.Count < 5)
        {
            _deviceSettings.UltraLinkModeNames.Add([]);
        }
        for (var encoderIndex = 0; encoderIndex < 5; encoderIndex++)
        {
            while (_deviceSettings.UltraLinkModeNames[encoderIndex].Count < 12)
            {
                _deviceSettings.UltraLinkModeNames[encoderIndex].Add(string.Empty);
            }
            if (_deviceSettings.UltraLinkModeNames[encoderIndex].Count > 12)
            {
                _deviceSettings.UltraLinkModeNames[encoderIndex].RemoveRange(
                    12,
                    _deviceSettings.UltraLinkModeNames[encoderIndex].Count - 12);
            }
        }
        if (_deviceSettings.UltraLinkModeNames.Count > 5)
        {
            _deviceSettings.UltraLinkModeNames.RemoveRange(5, _deviceSettings.UltraLinkModeNames.Count - 5);
        }
    }

    /// <summary>
    /// A wrong adapter type or missing capability logs a warning and sets a blocked message instead
    /// of reading. Navigation and connection identity are captured before waiting for the device
    /// command gate, then checked again once inside, because the wait can outlast a navigation or
    /// reconnect.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        var deviceAdapter = DeviceAdapter;
        if (deviceAdapter is not SimOsUsbDeviceAdapter adapter)
        {
            _logger.LogWarning("UltraLink read skipped. Adapter is {0}.", DeviceAdapter?.GetType().Name ?? "null");
            ActionBlockedMessage = DeviceUltraLinkStrings.ActionBlocked_Adapter;
            return;
        }
        if (!CanUseUltraLink)
        {
            _logger.LogWarning("UltraLink read skipped. The device reports no UltraLink capability.");
            ActionBlockedMessage = DeviceUltraLinkStrings.ActionBlocked_Capability;
            return;
        }
        var generation = _navigationGeneration;
        var connection = adapter.Device;
        var connectionGeneration = adapter.ConnectionGeneration;
        if (!IsCurrentNavigation(adapter, generation))
        {
            return;
        }
        ActionBlockedMessage = null;
        // Only the newest run clears IsRefreshing, so an older refresh finishing late does not
        // hide the indicator of one still in progress.
        var runId = ++_refreshRunId;
        IsRefreshing = true;
        if (!await TryEnterDeviceCommandAsync())
        {
            return;
        }
        try
        {
            if (IsCurrentOperation(adapter, generation, connection, connectionGeneration))
            {
                await RefreshCoreAsync(adapter, generation, connection, connectionGeneration);
            }
        }
        finally
        {
            // The gate is released in finally, even if RefreshCoreAsync throws.
            ExitDeviceCommand();
            if (IsCurrentNavigation(adapter, generation) && runId == _refreshRunId)
            {
                // If there was no connection at the start, or the connection changed during the
                // run, the config request is marked failed and no receipt is awaited any more.
                if (connection is null || !IsSameConnection(adapter, connection, connectionGeneration))
                {
                    _configReceiptAwaited = false;
                    _configRequestFailed = true;
                    NotifyConfigurationStatusChanged();
                }
                IsRefreshing = false;
            }
        }
    }

    /// <summary>
    /// Waiting on an empty Loaded-priority dispatcher operation lets queued higher-priority work,
    /// including rendering, run before the device read starts. Nothing is queued once dispatcher
    /// shutdown has begun. Every exception is logged here and not rethrown.
    /// </summary>
    private async Task RefreshAfterPaintAsync(SimOsUsbDeviceAdapter adapter, long generation)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }
                await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            if (IsCurrentNavigation(adapter, generation))
            {
                await RefreshAsync();
            }
        }
        catch (Exception exception)
        {
            _logger.LogError("UltraLink deferred refresh failed: {0}", exception);
        }
    }
}
