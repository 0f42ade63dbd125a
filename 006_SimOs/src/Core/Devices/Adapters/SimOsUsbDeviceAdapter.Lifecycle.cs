/*
 * Defines the adapter's firmware-version gates and timing constants, writes clutch settings and
 * confirms them, runs the read loop that routes incoming reports, and handles device faults and
 * disposal. A non-VNext clutch write stores a pending record under `_pendingClutchSettingGate`
 * before sending. `CompletePendingClutchSettingWrite` settles that record from a matching incoming
 * report, and the writer also reads back the paired GET. The monitor loop captures the device, the
 * connection generation and the UltraLink session, and stops as soon as any of them changes.
 * Firmware-version changes re-check which gated capabilities should be registered. Disposal shuts
 * down Launch Guard, then releases the locks, the VNext client and the configuration-watch timer.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol;
using SimOs.Models;
using SimOs.Models.Data.Commands;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport
{
    /// <summary>
    /// The effect duration Launch Guard asks the clutch layer for.
    /// </summary>
    public static readonly TimeSpan LaunchGuardForceDuration = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long an effective-clutch snapshot is trusted without a newer one.
    /// </summary>
    internal static readonly TimeSpan EffectiveClutchSnapshotMaxAge = TimeSpan.FromSeconds(5);

    /// <summary>
    /// At most one current-profile re-send per this interval.
    /// </summary>
    internal static readonly TimeSpan CurrentProfileResendInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>First firmware with UltraLink support.</summary>
    internal static readonly Version UltraLinkMinimumFirmware = new (2, 0, 2);

    /// <summary>First firmware with button modes.</summary>
    internal static readonly Version ButtonModesMinimumFirmware = new (2, 0, 1);

    /// <summary>First firmware with a selectable LED source.</summary>
    internal static readonly Version LedSourceMinimumFirmware = new(1, 8, 5);

    /// <summary>First firmware supporting body-serial sends.</summary>
    internal static readonly Version BodySerialMinimumFirmware = new(1, 8, 5);

    /// <summary>
    /// How long a body-serial send waits for the display's reply.
    /// </summary>
    private static readonly TimeSpan BodySerialReadTimeout = TimeSpan.FromSeconds(2);

    /// <summary>First firmware supporting clutch deadzones.</summary>
    internal static readonly Version ClutchDeadzoneMinimumFirmware = new(2, 0, 0);

    /// <summary>First firmware supporting runtime clutch settings.</summary>
    internal static readonly Version RuntimeClutchMinimumFirmware = new(2, 0, 1);

    /// <summary>First firmware supporting profile selection.</summary>
    internal static readonly Version ProfileSelectionMinimumFirmware = new(2, 0, 0);

    /// <summary>First firmware supporting a wheel restart.</summary>
    internal static readonly Version RestartMinimumFirmware = new(2, 0, 0);

    /// <summary>First firmware reporting the running wheel type in its settings.</summary>
    internal static readonly Version RunningWheelTypeInSettingsMinimumFirmware = new(2, 0, 0);

    /// <summary>First firmware emitting smart-controls reports.</summary>
    internal static readonly Version SmartControlsMinimumFirmware = new (2, 1, 10);

    /// <summary>First firmware supporting UltraLink mode selection.</summary>
    internal static readonly Version UltraLinkModeSelectionMinimumFirmware = new (2, 1, 13);

    /// <summary>First firmware with the encoder label order.</summary>
    internal static readonly Version EncoderLabelOrderMinimumFirmware = new (2, 2, 0);

    /// <summary>First firmware with the clockwise UltraLink upper button.</summary>
    internal static readonly Version UltraLinkClockwiseUpperButtonMinimumFirmware = new (2, 2, 0);

    /// <summary>First firmware implementing the on-wheel-configuration report.</summary>
    internal static readonly Version OnWheelConfigurationReportMinimumFirmware = new (2, 1, 14);

    /// <summary>
    /// How often the watch re-reads the state while it is open.
    /// </summary>
    internal static readonly TimeSpan OnWheelConfigurationPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Firmware below this version has UltraLink switched off automatically.
    /// </summary>
    private static readonly Version UltraLinkForcedOffBelow = new (2, 0, 0);

    private static readonly TimeSpan UltralinkDisarmNoticeDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Each entry pairs a capability type with a grant predicate and a factory.
    /// `FirmwareGatedCapabilitiesAreStale` compares, entry by entry, whether the type is registered
    /// with whether the predicate grants it now. The LED entry uses `== true`, so a null `Wheel`
    /// denies it.
    /// </summary>
    private static readonly FirmwareGatedCapability[] FirmwareGatedCapabilities =
    [
        new(typeof(UltraLinkCapability),
            adapter => !adapter.IsGenericDevice && adapter.FirmwareSupportsUltraLink,
            () => new UltraLinkCapability()),

        new(typeof(UltraLinkAutoDisableCapability),
            adapter => !adapter.IsGenericDevice && adapter.FirmwareIsBelowUltraLinkFloor,
            () => new UltraLinkAutoDisableCapability()),

        new(typeof(LedSourceCapability),
            adapter => adapter.Wheel?.SupportsLed == true && adapter.FirmwareIsUnknownOrReaches(LedSourceMinimumFirmware),
            () => new LedSourceCapability()),

        new(typeof(RuntimeClutchCapability),
            adapter => adapter.FirmwareIsUnknownOrReaches(RuntimeClutchMinimumFirmware),
            () => new RuntimeClutchCapability()),

        new(typeof(RestartCapability),
            adapter => adapter.FirmwareIsUnknownOrReaches(RestartMinimumFirmware),
            () => new RestartCapability()),
    ];

    /// <summary>
    /// Holds the same twelve wheel types that appear as values in `ProductIdToWheelType`, listed in
    /// a different order.
    /// </summary>
    private static readonly WheelType[] PickerWheelTypes =
    [
        WheelType.Artemis,
        WheelType.Interlock,
        WheelType.HyperP1RevB,
        WheelType.HyperSl,
        WheelType.FpeV2,
        WheelType.GxlV2,
        WheelType.X29,
        WheelType.GtMax32,
        WheelType.HyperP1,
        WheelType.FpeV1VoCore,
        WheelType.GxlV1,
        WheelType.GtMax32RevB,
    ];

    /// <summary>
    /// Per-exchange wait limits for request/reply traffic; the health report has its own overall
    /// deadline.
    /// </summary>
    private static readonly TimeSpan DefaultSnapshotReplyTimeout = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan HealthReportDeadline = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan IoHealthReplyTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ButtonDebugReplyTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Maps a USB product id to its wheel type, with one entry for each type in `PickerWheelTypes`.
    /// </summary>
    private static readonly Dictionary<uint, WheelType> ProductIdToWheelType = new()
    {
        { 0x1001, WheelType.GtMax32 },
        { 0x1002, WheelType.HyperP1 },
        { 0x1003, WheelType.X29 },
        { 0x1004, WheelType.HyperSl },
        { 0x1005, WheelType.FpeV2 },
        { 0x1006, WheelType.GxlV2 },
        { 0x1007, WheelType.HyperP1RevB },
        { 0x1008, WheelType.FpeV1VoCore },
        { 0x1009, WheelType.Interlock },
        { 0x1010, WheelType.GxlV1 },
        { 0x1011, WheelType.Artemis },
        { 0x1012, WheelType.GtMax32RevB },
    };

    internal static readonly Version VNextMinimumFirmware = new(2, 1, 0);

    /// <summary>
    /// Sends a clutch setting and returns `Ok` with the confirming report, `EmptySuccess` when the
    /// outcome stays pending, `Timeout` on silence, or `Fail` with a message. The VNext path skips
    /// the lock, the retry policy and the pending record.
    /// </summary>
    private async Task<UsbCommandResult> WriteConfirmedClutchSettingAsync(
        byte[] body,
        byte setCommand,
        byte pairedGetCommand,
        Func<byte[], bool> confirmsRequestedValue)
    {
        // Returns before any lock is taken, so a disconnected adapter never waits on another
        // writer.
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();

        if (UsesVNextProtocol)
            return await WriteVNextDurableSettingAsync(setCommand, TypedSetPayload(setCommand, body)).ConfigureAwait(false);

        try
        {
            // Serializes non-VNext clutch writes because there is a single pending-record slot. If
            // the semaphore was already disposed, the write reports the device as unavailable.
            await _clutchSettingWriteLock.WaitAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return UsbCommandResult.DeviceUnavailable();
        }

        // Read in the finally block after the lock is released, so the state refresh runs without
        // holding the write lock.
        var mustRefreshClutchStateAfterRefusal = false;
        try
        {
            // Both delegates below set `confirmedReport` and `failureMessage`; `failureMessage` is
            // only set when the send itself fails.
            byte[]? confirmedReport = null;
            string? failureMessage = null;
            var pairedGetBody = StructHelper.GetBytes(new BasicCommand(pairedGetCommand));

            // The first delegate performs a full write attempt. The second only reads back the
            // paired GET, and the final attempt's status becomes `result`.
            var result = await _clutchSettingRetryPolicy.RunAsync(
                async cancellationToken =>
                {
                    // Each attempt registers a new pending record before sending, so the reply to
                    // this send can be matched even if it arrives before the write returns.
                    var pending = new PendingClutchSettingWrite(setCommand, setCommand, pairedGetCommand, confirmsRequestedValue);
                    // Overwrites any earlier record; `CompletePendingClutchSettingWrite` and
                    // `ClearPendingClutchSettingWrite` use the same gate.
                    lock (_pendingClutchSettingGate)
                        _pendingClutchSettingWrite = pending;

                    var sent = await WriteAsync(body, true).ConfigureAwait(false);
                    if (!sent.IsSuccess)
                    {
                        // Removes the record only if it is still this attempt's, so a newer
                        // attempt's record is kept.
                        ClearPendingClutchSettingWrite(pending);
                        // The correlated reply can win the race with the send's completion.
                        if (pending.Completion.Task.IsCompletedSuccessfully)
                        {
                            // The task has already completed, so `GetResult` returns without
                            // blocking.
                            var raced = pending.Completion.Task.GetAwaiter().GetResult();
                            // A raced reply that is still `Pending` is ignored, and the attempt
                            // ends as `Silent` with the send's failure message.
                            if (raced.Attempt.Status != IxtadorCcSetStatus.Pending)
                            {
                                confirmedReport = raced.Attempt.Status == IxtadorCcSetStatus.Confirmed ? raced.Report : null;
                                return raced.Attempt;
                            }
                        }

                        failureMessage = sent.Message;
                        return IxtadorCcSetAttempt.Silent;
                    }

                    // Confirm the paired GET reads back what this write asked for.
                    SimOs.Models.UsbCommandResult read;
                    try
                    {
                        // The read-back lets the caller confirm the value even if the correlated
                        // reply never arrives.
                        read = await WriteAsync(pairedGetBody).ConfigureAwait(false);
                    }
                    catch
                    {
                        // This write has reached the hardware: wait for its own reply instead.
                        var delivered = await WaitForPendingClutchSettingReplyAfterDeliveryFailureAsync(pending, cancellationToken).ConfigureAwait(false);
                        if (delivered.Attempt.Status == IxtadorCcSetStatus.Confirmed)
                            confirmedReport = delivered.Report;
                        return delivered.Attempt;
                    }

                    // A correlated reply that has already decided the attempt outranks the
                    // read-back; only a still-pending reply falls back to classifying the GET
                    // data.
                    var pendingReply = await WaitForPendingClutchSettingReplyAfterDeliveryFailureAsync(pending, CancellationToken.None).ConfigureAwait(false);
                    // Example: the reply is still `Pending` and the read succeeds with data
                    // carrying the requested value, so the classification is `Confirmed` and
                    // `read.Data` becomes the returned report.
                    var classification = pendingReply.Attempt.Status == IxtadorCcSetStatus.Pending
                        ? DurableSetPolicy.ClassifyObservedRequestedValue(
                            read.IsSuccess,
                            read.Data,
                            IxtadorCcTransport.IsConfirmation,
                            () => confirmsRequestedValue(read.Data!))
                        : IxtadorCcAttemptClassification.Decided(pendingReply.Attempt.Status);
                    if (classification.Kind == IxtadorCcSetStatus.Confirmed)
                        confirmedReport = read.Data;

                    // The pending reply's attempt is passed through as the fallback when the
                    // classification itself carries no decision.
                    return classification.ToSetAttempt(pendingReply.Attempt);
                },
                async cancellationToken =>
                {
                    // A retry first reads back the paired GET, so a write that already landed is not sent twice.
                    var read = await WriteAsync(pairedGetBody).ConfigureAwait(false);
                    var classification = DurableSetPolicy.ClassifyObservedRequestedValue(
                        read.IsSuccess,
                        read.Data,
                        IxtadorCcTransport.IsConfirmation,
                        () => confirmsRequestedValue(read.Data!));
                    if (classification.Kind == IxtadorCcSetStatus.Confirmed)
                        confirmedReport = read.Data;

                    // Unlike the first attempt, a retry has no correlated reply, so `Pending` is
                    // its fallback.
                    return classification.ToSetAttempt(IxtadorCcSetAttempt.Pending);
                }).ConfigureAwait(false);

            // Marks on-wheel configuration as active and schedules a state refresh, because the
            // wheel's effective value did not change.
            if (result.Status == IxtadorCcSetStatus.RefusedByOnWheelConfiguration)
            {
                mustRefreshClutchStateAfterRefusal = true;
                IsOnWheelConfigurationActive = true;
                Logger.LogInformation(
                    "The wheel refused the {0} write ({1}): on-wheel configuration owns the setting",
                    SettingFieldName(setCommand),
                    result.WireStatus);
                return UsbCommandResult.Fail(OnWheelConfigurationRefusalMessage);
            }

            // Leaves `IsOnWheelConfigurationActive` unchanged, since this status does not tell the
            // two causes apart.
            if (result.Status == IxtadorCcSetStatus.RefusedBySettingsStore)
            {
                mustRefreshClutchStateAfterRefusal = true;
                Logger.LogInformation(
                    "The wheel refused the {0} write ({1}): on-wheel configuration may own the setting, or the settings store is unavailable",
                    SettingFieldName(setCommand),
                    result.WireStatus);
                return UsbCommandResult.Fail(SettingsStoreBusyRefusalMessage);
            }

            if (result.Status == IxtadorCcSetStatus.Confirmed && confirmedReport is not null)
            {
                ClearOnWheelConfigurationActive();
                return UsbCommandResult.Ok(confirmedReport);
            }

            // A write that never reached a terminal status is reported as success without a
            // report, and it also ends on-wheel configuration.
            if (result.Status == IxtadorCcSetStatus.Pending)
            {
                ClearOnWheelConfigurationActive();
                return UsbCommandResult.EmptySuccess();
            }

            // A send failure's own message takes precedence over the generic timeout and refusal
            // results below.
            if (!string.IsNullOrWhiteSpace(failureMessage))
                return UsbCommandResult.Fail(failureMessage);

            if (result.Status == IxtadorCcSetStatus.Silent)
            {
                Logger.LogInformation("The wheel did not answer the {0} write", SettingFieldName(setCommand));
                return UsbCommandResult.Timeout();
            }

            Logger.LogInformation(
                "The wheel refused the {0} write ({1})",
                SettingFieldName(setCommand),
                result.WireStatus);
            // Any other terminal status, such as `Refused(WireStatus.Invalid)` for a confirmation
            // carrying the wrong value, ends here.
            return UsbCommandResult.Fail($"The device refused the setting write ({result.WireStatus}).");
        }
        finally
        {
            try
            {
                // Disposal may already have disposed the semaphore; that case is tolerated.
                _clutchSettingWriteLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // Dispose is shutting the adapter down; there are no waiters left to wake.
            }

            // Refreshes after the release, so a refresh that itself writes cannot deadlock on this
            // lock.
            if (mustRefreshClutchStateAfterRefusal)
                await RefreshEffectiveClutchStateAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The wheel accepted a configuration write, so on-wheel configuration has ended.
    /// </summary>
    private void ClearOnWheelConfigurationActive()
    {
        // Repeated calls after the first transition do nothing and do not log again.
        if (!IsOnWheelConfigurationActive)
            return;

        IsOnWheelConfigurationActive = false;
        Logger.LogInformation("Wheel accepted a configuration write: on-wheel configuration has ended");
    }

    /// <summary>
    /// Checks run in a fixed order: confirmation first, then on-wheel refusal, then settings-store
    /// refusal, then pending. A confirmation is only accepted when `ConfirmsRequestedValue` holds
    /// for the report; otherwise it becomes `Refused(WireStatus.Invalid)`.
    /// </summary>
    private static IxtadorCcSetAttempt ClassifyClutchSettingReply(
        IxtadorCcReply reply,
        PendingClutchSettingWrite pending,
        byte[] report)
    {
        if (reply.Kind == IxtadorCcReplyKind.Confirmation)
        {
            if (!pending.ConfirmsRequestedValue(report))
                return IxtadorCcSetAttempt.Refused(WireStatus.Invalid);

            return IxtadorCcSetAttempt.Confirmed;
        }

        if (IxtadorCcTransport.IsRefusedByOnWheelConfiguration(pending.SetCommand, reply.Status))
            return IxtadorCcSetAttempt.RefusedByOnWheelConfiguration;

        if (IxtadorCcTransport.IsRefusedBySettingsStoreBusy(pending.SetCommand, reply.Status))
            return IxtadorCcSetAttempt.RefusedBySettingsStore;

        // A pending wire status keeps the attempt non-terminal.
        if (reply.Status == WireStatus.Pending)
            return IxtadorCcSetAttempt.Pending;

        return IxtadorCcSetAttempt.Refused(reply.Status);
    }

    private void ClearPendingClutchSettingWrite(PendingClutchSettingWrite pending)
    {
        lock (_pendingClutchSettingGate)
        {
            // Reference comparison keeps a stale attempt's cleanup from removing a newer attempt's
            // record.
            if (ReferenceEquals(_pendingClutchSettingWrite, pending))
                _pendingClutchSettingWrite = null;
        }
    }

    /// <summary>
    /// Runs for an incoming report. Under the gate, it leaves the record in place for unrelated
    /// reports, and clears it before completing, so one record settles at most once.
    /// </summary>
    private void CompletePendingClutchSettingWrite(byte[] report)
    {
        lock (_pendingClutchSettingGate)
        {
            var current = _pendingClutchSettingWrite;
            if (current is null)
                return;

            // The reply may match either the SET command or its paired GET.
            var reply = IxtadorCcTransport.ClassifyReply(report, current.SetCommand, current.PairedGetCommand);
            if (reply.Kind == IxtadorCcReplyKind.Unrelated)
                return;

            _pendingClutchSettingWrite = null;

            var attempt = ClassifyClutchSettingReply(reply, current, report);
            // Notifies with `SentCommand`, while the generic setting path notifies with
            // `SetCommand`.
            TryNotifyIxtadorCcReplyConsumed(current.SentCommand);
            current.Completion.TrySetResult(new PendingClutchSettingReply(attempt, report));
        }
    }

    private void ClearPendingSettingWrite(PendingSettingWrite pending)
    {
        lock (_pendingSettingWriteGate)
        {
            if (ReferenceEquals(_pendingSettingWrite, pending))
                _pendingSettingWrite = null;
        }
    }

    /// <summary>
    /// Same matching as the clutch path, but the awaiter receives the raw classified reply and
    /// decides the outcome itself.
    /// </summary>
    private void CompletePendingSettingWrite(byte[] report)
    {
        lock (_pendingSettingWriteGate)
        {
            var current = _pendingSettingWrite;
            if (current is null)
                return;

            var reply = IxtadorCcTransport.ClassifyReply(report, current.SetCommand, current.PairedGetCommand);
            if (reply.Kind == IxtadorCcReplyKind.Unrelated)
                return;

            _pendingSettingWrite = null;
            TryNotifyIxtadorCcReplyConsumed(current.SetCommand);
            current.Completion.TrySetResult(reply);
        }
    }

    private void CompleteFirmwareIdleAnimationCommand(byte[] report)
    {
        // Byte 1 is read below, so a report of one byte or less is ignored.
        if (report.Length <= 1)
            return;

        TaskCompletionSource<byte[]>? completion;
        lock (_firmwareIdleAnimationGate)
        {
            if (report[1] != _firmwareIdleAnimationExpectedCommand)
                return;

            // Taking and clearing the source under the gate lets only one matching report complete
            // a request.
            completion = _firmwareIdleAnimationCompletionSource;
            _firmwareIdleAnimationCompletionSource = null;
        }

        // Completing after the lock is released keeps any continuation that runs synchronously
        // from running while the gate is held.
        completion?.TrySetResult(report);
    }

    internal async Task MonitorLoopAsync(CancellationToken cancellationToken)
    {
        // These captured values identify the connection this loop belongs to; a reconnect starts a
        // loop with new values.
        var monitoredDevice = Device;
        var connectionGeneration = ConnectionGeneration;
        var ultraLinkSession = CaptureUltraLinkSession();

        while (true)
        {
            if (cancellationToken.IsCancellationRequested ||
                monitoredDevice is not { IsConnected: true } ||
                !ReferenceEquals(Device, monitoredDevice) ||
                ConnectionGeneration != connectionGeneration)
                break;

            UsbCommandResult result;
            try
            {
                // A thrown read exception becomes a fault without teardown, while an unsuccessful
                // result becomes a fault with teardown.
                result = await ReadAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("Monitor loop cancelled");
                break;
            }
            catch (ObjectDisposedException)
            {
                Logger.LogDebug("Monitor loop: device disposed");
                break;
            }
            catch (Exception readEx)
            {
                Logger.LogError("Failed to read from device: {0}", readEx.Message, readEx);
                await HandleDeviceFaultAsync(false).ConfigureAwait(false);
                break;
            }

            // Checked again after the read, which may take time, so data from a replaced
            // connection is dropped unprocessed.
            if (cancellationToken.IsCancellationRequested ||
                !ReferenceEquals(Device, monitoredDevice) ||
                ConnectionGeneration != connectionGeneration)
                break;

            if (result.TimedOut)
            {
                // A read timeout is not a fault.
                continue;
            }

            if (!result.Success)
            {
                Logger.LogError("Failed to read from device: {0}\r\nTerminating processing!", result.Message);
                await HandleDeviceFaultAsync(true).ConfigureAwait(false);
                break;
            }

            // Null or empty data is skipped without treating it as a fault.
            if (result.Data is not { Length: > 0 })
                continue;

            // Analog frames go to the event. Other reports go to `ProcessResponse` only when their
            // first byte is 0x03, and the rest are discarded.
            if (AnalogStreamProtocol.IsFrame(result.Data))
            {
                AnalogStreamReportReceived?.Invoke(this, result.Data);
            }
            else if (result.Data[0] == 0x03)
            {
                await ProcessResponse(result.Data,
                    ultraLinkSession, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Registered capabilities track the firmware version, so a firmware change keeps the
    /// gated capabilities in step with it.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Capabilities are re-registered before listeners are notified, so handlers of the
        // `FirmwareVersion` change see the updated set.
        if (e.PropertyName == nameof(FirmwareVersion) && FirmwareGatedCapabilitiesAreStale())
            RegisterCapabilities();

        base.OnPropertyChanged(e);

        // `ButtonModesRestartPending` also changes with connection state, so a connect or
        // disconnect raises it too.
        if (e.PropertyName == nameof(IsConnected))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ButtonModesRestartPending)));

        // SelectableWheelTypes is refreshed whenever the firmware version changes.
        if (e.PropertyName == nameof(FirmwareVersion))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectableWheelTypes)));
    }

    /// <summary>
    /// Returns true when registration no longer matches the firmware. Example: `RestartCapability`
    /// is registered, but the firmware now reports a version below `RestartMinimumFirmware`, so the
    /// predicate denies it and the result is true.
    /// </summary>
    private bool FirmwareGatedCapabilitiesAreStale()
    {
        // The clutch capability's deadzone support follows the firmware version as well.
        var registered = Capabilities;
        // Compares the registered clutch capability's deadzone flag with the current firmware
        // gate.
        if (registered.OfType<ClutchCapability>().FirstOrDefault() is { } clutch &&
            clutch.SupportsDeadzones != FirmwareIsUnknownOrReaches(ClutchDeadzoneMinimumFirmware))
            return true;

        return FirmwareGatedCapabilities.Any(gated =>
            registered.Any(capability => capability.GetType() == gated.CapabilityType) != gated.IsGranted(this));
    }

    private async Task HandleDeviceFaultAsync(bool tearDown)
    {
        // Resets the log reader before disconnecting.
        LogReader.Reset();
        try
        {
            // With a WPF application present, the disconnect and the fault status run through the
            // dispatcher. `Invoke<Task>` returns the async lambda's task, which is then awaited.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                await dispatcher.Invoke<Task>(async () =>
                {
                    await DisconnectAsync(tearDown).ConfigureAwait(false);
                    SetConnectionFaultStatus();
                });
                return;
            }

            // Without a dispatcher, the adapter disconnects but does not set the connection fault
            // status.
            await DisconnectAsync(tearDown).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the monitor loop still exits normally.
            Logger.LogError("Error handling device fault: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Prepares Launch Guard for the transport going away; the presenter is shut down and released
    /// even if that preparation throws.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        try
        {
            await PrepareLaunchGuardForTransportLossAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError("Launch Guard transport teardown failed for device {DeviceId}: {Message}", Id, ex.Message);
        }
        finally
        {
            _launchGuardPresenter?.Shutdown();
            _launchGuardPresenter = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            var presenter = _launchGuardPresenter;
            if (presenter is not null)
            {
                // By this point the synchronous path cannot await the restore, so only the outcome
                // is logged.
                presenter.Shutdown();
                // Still engaged here means the remembered mode was not restored before disposal.
                if (IsLaunchGuardEngaged)
                    Logger.LogError("Launch Guard could not restore the remembered clutch mode for device {DeviceId}; the adapter was disposed without awaiting the restore", Id);
            }
        }

        // Cancels the monitor loop's source and settles initialization, so anything awaiting
        // `_initializationSettled` is released.
        CancellationTokenSource?.Cancel();
        _initializationSettled.TrySetResult();
        base.Dispose(disposing);
        _launchGuardPresenter = null;

        if (disposing)
        {
            // Unsubscribes before disposing the client, so no notification reaches a disposing
            // adapter.
            _vnextClient.NotificationReceived -= OnVNextNotification;
            _vnextClient.Dispose();
            _clutchSettingWriteLock.Dispose();
            _firmwareIdleAnimationRequestLock.Dispose();
            _settingsRequestLock.Dispose();
            _snapshotRequestLock.Dispose();
            _buttonDebugRequestLock.Dispose();
            _eepromReadLock.Dispose();
            _analogRequestLock.Dispose();
            ITimer? timer;
            // The timer is detached under the gate and disposed after leaving it, and the holder
            // count is reset to zero.
            using (_configurationWatchGate.EnterScope())
            {
                timer = _configurationWatchTimer;
                _configurationWatchTimer = null;
                _configurationWatchHolders = 0;
            }
            timer?.Dispose();
        }
    }

    /// <summary>
    /// Runtime state all transactions of one UltraLink session must agree on. Each transaction
    /// captures the session and its reactions re-validate it.
    /// </summary>
    internal readonly partial record struct UltraLinkSession(
        IUsbDeviceApi? Device,
        long Generation,
        long ModeRevision,
        long StateRevision);
}
