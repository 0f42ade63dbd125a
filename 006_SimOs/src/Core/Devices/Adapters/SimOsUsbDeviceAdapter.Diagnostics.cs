/*
 * Writes wheel settings and collects diagnostics and health data from the wheel over two
 * protocols, the legacy packet path and vNext transactions, chosen by UsesVNextProtocol. Legacy
 * settings writes register a pending write that the reply path completes, and a write that fails
 * causes the paired GET command to be sent so the real value is read back. Diagnostic getters only
 * send a request; the Handle*Response methods later parse the replies, keep the latest result in a
 * property and log it. IO health and button debug requests wait on TaskCompletionSource fields
 * guarded by locks, while the health report and raw input capture intervals are derived from
 * holder counters under _streamHoldersGate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUsbDeviceAdapter, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport {
    // Friendly name for a setting by its SET chunk command, used when reporting a write that
    // the wheel refused or that went unanswered.
    private static string SettingFieldName(byte setCommand) => setCommand switch {
        0x84 or 0x8B => "clutch mode",
        0x83 or 0x8A => "clutch bite point",
        0x86 or 0x88 => "clutch deadzone",
        0x8D => "master clutch",
        0x91 => "encoder mode",
        0x93 => "encoder pulse width",
        0xB1 => "LED brightness",
        0xB8 => "LED source mode",
        0xB3 => "startup animation color",
        0xB6 => "startup animation",
        0x9B => "button modes",
        0x97 => "UltraLink configuration",
        0x95 => "UltraLink modes",
        0x9D => "UltraLink numbering",
        0xAC => "power limit",
        0xAF => "smart controls",
        0xA6 => "desktop input",
        0xC1 => "wheel settings",
        0x73 => "body serial",
        _ => $"0x{setCommand:X2}",
    };

    /// <summary>
    /// Returns DeviceUnavailable without sending when no connected device is present. On any
    /// failure, including a vNext refusal, it re-reads the setting with pairedGetCommand before
    /// returning the same failed result to the caller.
    /// </summary>
    private async Task<UsbCommandResult> WriteWheelSettingAsync(byte setCommand, byte pairedGetCommand, byte[] body)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();
        // vNext receives only the value bytes sliced out of the packet by TypedSetPayload. Legacy
        // sends the whole packet and passes the GET command along for reply tracking.
        var result = UsesVNextProtocol
            ? await WriteVNextDurableSettingAsync(setCommand, TypedSetPayload(setCommand, body)).ConfigureAwait(false)
            : await WriteLegacySettingAsync(setCommand, pairedGetCommand, body).ConfigureAwait(false);
        if (result.Success) return result;

        // Reporting the wheel's verdict (or its silence) is how these settings failures stop
        // being invisible; vNext reports its own refusals from that client.
        if (!UsesVNextProtocol)
            Logger.LogInformation("The {Field} write failed: {Message}", SettingFieldName(setCommand), result.Message ?? string.Empty);
        // A refused or unacknowledged write refreshes the setting from
        // the wheel, so the desktop shows the real value rather than the one it tried to set.
        await RefreshWheelSettingAsync(pairedGetCommand).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// The outcome depends on what happens after sending. A send failure returns that failure. A
    /// Status reply other than Ok or Pending returns a Fail. Any other reply, and a timeout, return
    /// the successful send result. Because a timeout counts as success, the caller does not refresh
    /// the setting in that case.
    /// </summary>
    private async Task<UsbCommandResult> WriteLegacySettingAsync(byte setCommand, byte pairedGetCommand, byte[] body)
    {
        var pending = new PendingSettingWrite(setCommand, pairedGetCommand);
        // Only one legacy write is tracked at a time, and a newer write replaces the slot. The
        // slot is filled before the packet goes out so it is already in place when the reply
        // arrives.
        lock (_pendingSettingWriteGate) _pendingSettingWrite = pending;

        var writeResult = await WriteAsync(body, true).ConfigureAwait(false);
        if (!writeResult.Success) {
            ClearPendingSettingWrite(pending);
            // The wheel will never answer for this write, so the C&C slot has to be freed here.
            TryNotifyIxtadorCcReplyConsumed(setCommand);
            return writeResult;
        }

        try {
            // An OKAY accepts, an ERROR refuses (PROTOCOL.md §10).
            var reply = await pending.Completion.Task
                .WaitAsync(IxtadorCcTransport.ReplySlotTimeout, _timeProvider)
                .ConfigureAwait(false);
            // With a Status reply of Ok or Pending, or with any reply whose kind is not Status,
            // the send result passes through unchanged. With a Status reply of, for example, an
            // error value, the caller gets a Fail whose message names that status.
            return reply.Kind == IxtadorCcReplyKind.Status &&
                   reply.Status is not (WireStatus.Ok or WireStatus.Pending)
                ? UsbCommandResult.Fail($"The wheel refused the settings write ({reply.Status}).")
                : writeResult;
        }
        catch (TimeoutException) {
            // This does the same cleanup as a send failure, but it returns the send result, so the
            // write is reported as succeeded.
            ClearPendingSettingWrite(pending);
            TryNotifyIxtadorCcReplyConsumed(setCommand);
            return writeResult;
        }
    }

    /// <summary>
    /// Only sends the GET request and does not wait for the answer. The legacy send result is
    /// ignored. Nothing is sent when the device is disconnected.
    /// </summary>
    private async Task RefreshWheelSettingAsync(byte getCommand)
    {
        if (Device is not { IsConnected: true })
            return;

        if (UsesVNextProtocol) {
            await ExecuteVNextGetAsync(getCommand).ConfigureAwait(false);
            return;
        }

        byte[] buffer = StructHelper.GetBytes(new BasicCommand(getCommand));
        await WriteAsync(buffer, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Desktop settings are applied before the snapshot, and both carry the session, so a receipt
    /// that belongs to an older session is not published. A snapshot is only applied when the
    /// receipt has one and it parses. The reboot check runs whether or not there was a snapshot.
    /// </summary>
    internal async Task ApplyVNextReceiptAsync(VNextTransactionResult result, long requestedAtModeRevision, UltraLinkSession session)
    {
        if (result.HasSnapshot && WheelSettingsSnapshotV3Protocol.TryParse(result.Payload, out var parsed)) {
            ApplyDesktopSettings(parsed, session);
            await ApplyParsedWheelSettingsSnapshotAsync(parsed.Snapshot, null, requestedAtModeRevision: requestedAtModeRevision, expectedSession: session).ConfigureAwait(false);
        }
        if (result.RebootRequested) {
            Logger.LogInformation("The wheel reboots itself after this settings write.");
            // Tells the device view model to expect the coming disconnect and reconnect after the
            // wheel's self-reboot.
            DeviceViewModel?.ExpectPlannedReconnect();
        }
    }

    /// <summary>
    /// Builds a legacy-shaped reply: byte 0 is 3, byte 1 is the command, and the payload starts at
    /// offset 2. For 0xD4, which GetDiagnosticLedAsync requests, the array is exactly payload+2.
    /// For every other command it is padded to at least 64 bytes. For example, a 10-byte payload
    /// gives a 12-byte reply for 0xD4 and a 64-byte reply, zero from index 12, for any other
    /// command, while a 70-byte payload gives 72 bytes either way.
    /// </summary>
    private static byte[] SynthesizeVNextReply(byte command, byte[] payload)
    {
        var reply = new byte[command == 0xD4 ? payload.Length + 2 : Math.Max(payload.Length + 2, 64)];
        reply[0] = 3;
        reply[1] = command;
        payload.CopyTo(reply, 2);
        return reply;
    }

    /// <summary>
    /// The value bytes start after a 3-byte header. Each SET command has a fixed value length,
    /// except 0x9B, which takes the rest of the packet. For example, 0x83 on a 64-byte packet
    /// yields bytes 3 and 4, 0x9B yields 61 bytes, 0xB4 yields an empty slice, and an unlisted
    /// command yields 1 byte. AsMemory views the same array without copying, and it throws when the
    /// packet is shorter than 3 plus the length.
    /// </summary>
    private static ReadOnlyMemory<byte> TypedSetPayload(byte setCommand, byte[] packet)
    {
        var length = setCommand switch {
            0x83 or 0x8A or
            0x86 or 0x88 => 2,
            0x97 or 0xB3 => 3,
            0x9B => packet.Length - 3,
            0xBE or 0xBF => 3,
            0x95 => 5,
            0xA9 => 24,
            0x73 => 24,
            0xAA => 6,
            0xB4 => 0,
            _ => 1,
        };
        return packet.AsMemory(3, length);
    }

    private void OnVNextNotification(VNextMessage message)
    {
        // Only settings-snapshot notifications are handled: the target must be
        // GetWheelSettingsSnapshot and the SettingsSnapshot flag must be set. Every other
        // notification is ignored here.
        if (message.Header.TargetCommand != SimOs.Models.Enums.Commands.GetWheelSettingsSnapshot || (message.Header.Flags & VNextFlags.SettingsSnapshot) == 0)
            return;
        if (WheelSettingsSnapshotV3Protocol.TryParse(message.Payload, out var parsed)) {
            ApplyDesktopSettings(parsed, _incomingVNextSession.Value);
            // The snapshot is applied without awaiting, so a notification handler does not block
            // on it. The session is read from _incomingVNextSession at each use.
            _ = ApplyParsedWheelSettingsSnapshotAsync(parsed.Snapshot, null, expectedSession: _incomingVNextSession.Value);
        } else
            Logger.LogWarning("vNext snapshot notification could not be parsed ({ByteCount} bytes)", message.Payload.Length);
    }

    // Publishes the desktop-owned config and EEPROM schema revision,
    // unless the snapshot belongs to a session that is no longer current.
    private void ApplyDesktopSettings(WheelSettingsSnapshotV3 parsed, UltraLinkSession? expectedSession)
    {
        // The lock only covers the session check. The two assignments below run outside it.
        lock (_snapshotResponseGate) {
            if (expectedSession is { } expected && !IsCurrentUltraLinkSession(expected))
                return;
        }
        PersistedSettingsSchema = parsed.EepromSchema;
        DesktopConfig = parsed.DesktopConfig;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the body on the dispatcher thread and blocks until it finishes. The
    /// brush is created inside so it belongs to that thread, as WPF brushes require.
    /// </summary>
    private void SetAppUpdateRequiredStatus()
    {
        Dispatcher.Invoke(() => {
            ConnectionStatus.ConnectionString = "App Update Required";
            ConnectionStatus.ConnectionStatusIconColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
            ConnectionStatus.IsConnectionStatusIconFilled = true;
        });
    }

    /// <summary>
    /// On vNext the request goes through the vNext GET path. On legacy a plain 0xD6 command is sent
    /// and only a send failure is logged. In both cases the reply is not awaited here.
    /// </summary>
    public async Task GetDiagnosticWatchdogAsync()
    {
        if (Device is not { IsConnected: true })
            return;
        if (UsesVNextProtocol) {
            await ExecuteVNextGetAsync(0xD6).ConfigureAwait(false);
            return;
        }
        Logger.LogDebug("Getting watchdog diagnostics from wheel");
        var result = await WriteAsync(StructHelper.GetBytes(new BasicCommand(0xD6)), true).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
    }

    /// <summary>
    /// Follows the same shape as GetDiagnosticWatchdogAsync, with command 0xD7.
    /// </summary>
    public async Task GetDiagnosticCrashAsync()
    {
        if (Device is not { IsConnected: true })
            return;
        if (UsesVNextProtocol) {
            await ExecuteVNextGetAsync(0xD7).ConfigureAwait(false);
            return;
        }
        Logger.LogDebug("Getting crash diagnostics from wheel");
        var result = await WriteAsync(StructHelper.GetBytes(new BasicCommand(0xD7)), true).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
    }

    /// <summary>
    /// These five getters are vNext-only. On a legacy or disconnected wheel they complete at once
    /// and send nothing.
    /// </summary>
    public Task GetDiagnosticLedAsync() => RequestDiagnosticAsync(0xD4);
    public Task GetDiagnosticStackAsync() => RequestDiagnosticAsync(0xD5);
    public Task GetDiagnosticTimingAsync() => RequestDiagnosticAsync(0xD1);
    public Task GetDiagnosticI2cAsync() => RequestDiagnosticAsync(0xD2);
    public Task GetDiagnosticUsbAsync() => RequestDiagnosticAsync(0xD3);

    private Task RequestDiagnosticAsync(byte command)
    {
        return Device is not { IsConnected: true } || !UsesVNextProtocol
            ? Task.CompletedTask
            : ExecuteVNextGetAsync(command);
    }

    /// <summary>
    /// Concurrent callers share one pending reply, and only the caller that finds no reply pending
    /// sends 0x98. The method returns once a response, a timeout or a send failure completes that
    /// reply. Callers then read the IoHealth property, which is not refreshed when the wait ends by
    /// timeout.
    /// </summary>
    public async Task GetIoHealthAsync()
    {
        if (Device is not { IsConnected: true } || !UsesVNextProtocol)
            return;
        TaskCompletionSource reply;
        bool requestNeeded;
        lock (_ioHealthGate) {
            // requestNeeded is taken before ??= creates the source, so exactly one caller per
            // round sends the request. RunContinuationsAsynchronously keeps the response handler
            // from running the waiters' continuations inline.
            requestNeeded = _ioHealthReply is null;
            _ioHealthReply ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            reply = _ioHealthReply;
        }
        if (requestNeeded) {
            var result = await WriteAsync(StructHelper.GetBytes(new BasicCommand(0x98)), true).ConfigureAwait(false);
            if (!result.Success) {
                Logger.LogDebug(result.Message ?? string.Empty);
                // Completing the shared reply releases the other waiters and clears the field, so
                // the next call sends a fresh request.
                CompleteIoHealthReply(reply);
                return;
            }
        }
        try {
            await reply.Task.WaitAsync(IoHealthReplyTimeout, _timeProvider).ConfigureAwait(false);
        }
        catch (TimeoutException) {
            // Passing this reply means a newer request started after it is not cleared by this
            // timeout.
            CompleteIoHealthReply(reply);
        }
    }

    /// <summary>
    /// With no argument, it completes whatever reply is pending, which is how
    /// HandleIoHealthResponse calls it. With an argument, it completes the reply only if that same
    /// instance is still pending. The field is cleared under the lock, and TrySetResult runs
    /// outside it.
    /// </summary>
    private void CompleteIoHealthReply(TaskCompletionSource? expected = null)
    {
        TaskCompletionSource? reply;
        lock (_ioHealthGate) {
            reply = _ioHealthReply;
            // && binds tighter than ||. The method returns when nothing is pending, or when a
            // specific reply was expected and a different one is now pending.
            if (reply is null || expected is not null && !ReferenceEquals(reply, expected)) return;
            _ioHealthReply = null;
        }
        reply.TrySetResult();
    }

    /// <summary>
    /// The semaphore lets only one request run at a time, because there is a single reply slot. The
    /// expected index lets a late answer for another index be ignored. It returns null on a legacy
    /// or disconnected wheel, on a send failure and on a timeout. In every case the finally block
    /// empties the slot and releases the semaphore.
    /// </summary>
    public async Task<ButtonDebugRecord?> GetButtonDebugAsync(byte index)
    {
        if (Device is not { IsConnected: true } || !UsesVNextProtocol)
            return null;
        await _buttonDebugRequestLock.WaitAsync().ConfigureAwait(false);
        try {
            var reply = new TaskCompletionSource<ButtonDebugRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_buttonDebugGate) {
                _buttonDebugExpectedIndex = index;
                _buttonDebugReply = reply;
            }
            // The payload is a single byte: the button index.
            var result = await WriteAsync(
                SimOsCommandPacket.Build(0x99, [index]),
                true
            ).ConfigureAwait(false);
            if (!result.Success) {
                Logger.LogDebug(result.Message ?? string.Empty);
                return null;
            }
            try {
                return await reply.Task.WaitAsync(ButtonDebugReplyTimeout, _timeProvider).ConfigureAwait(false);
            }
            catch (TimeoutException) {
                Logger.LogInformation("The wheel did not answer the button debug request for index {Index}", index);
                return null;
            }
        }
        finally {
            lock (_buttonDebugGate) _buttonDebugReply = null;
            _buttonDebugRequestLock.Release();
        }
    }

    /// <summary>
    /// A parsed record completes the waiting request only when its index matches the one asked for
    /// and a request is still pending. Otherwise the reply is null and the record is dropped.
    /// Because TrySetResult is used, a duplicate answer does nothing.
    /// </summary>
    internal void HandleButtonDebugResponse(byte[] data)
    {
        if (!ButtonDebugProtocol.TryParseResponse(data, out var record)) {
            Logger.LogWarning("Discarded unparsable button debug response ({ByteCount} bytes)", data.Length);
            return;
        }
        TaskCompletionSource<ButtonDebugRecord>? reply;
        lock (_buttonDebugGate)
            reply = record.Index == _buttonDebugExpectedIndex ? _buttonDebugReply : null;
        reply?.TrySetResult(record);
    }

    /// <summary>
    /// The parsed result is stored before logging. The longer log line is used only when all three
    /// optional counts are present, and the three-field line otherwise.
    /// </summary>
    internal void HandleDiagnosticLedResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseLedResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable LED diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        LastLedDiagnostics = diagnostics;
        if (diagnostics is not null && diagnostics.ScreenSwitchOns is { } switchOns &&
            diagnostics.DropsAfterScreenSwitchOn is { } switchOnDrops &&
            diagnostics.RefusedLedPackets is { } ledRefusals)
            Logger.LogInformation(
                "Rec LED diagnostics from wheel - frames={Frames}, drops={Drops}, maxRenderUs={MaxRenderMicroseconds}, screenSwitchOns={ScreenSwitchOns}, dropsAfterSwitchOn={DropsAfterScreenSwitchOn}, refusedLedPackets={RefusedLedPackets}",
                diagnostics.Frames,
                diagnostics.Drops,
                diagnostics.MaxRenderMicroseconds,
                switchOns,
                switchOnDrops,
                ledRefusals
            );
        else
            Logger.LogInformation(
                "Rec LED diagnostics from wheel - frames={Frames}, drops={Drops}, maxRenderUs={MaxRenderMicroseconds}",
                diagnostics.Frames,
                diagnostics.Drops,
                diagnostics.MaxRenderMicroseconds
            );
    }

    /// <summary>
    /// Stack results are logged but not kept in a property.
    /// </summary>
    internal void HandleDiagnosticStackResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseStackResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable stack diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        Logger.LogInformation(
            "Rec stack diagnostics from wheel - free words usb={UsbFreeWords}, acquisition={AcquisitionFreeWords}, input={InputFreeWords}, supervisor={SupervisorFreeWords}, led={LedFreeWords}, housekeeping={HousekeepingFreeWords}",
            diagnostics.UsbFreeWords,
            diagnostics.AcquisitionFreeWords,
            diagnostics.InputFreeWords,
            diagnostics.SupervisorFreeWords,
            diagnostics.LedFreeWords,
            diagnostics.HousekeepingFreeWords
        );
    }

    /// <summary>
    /// Timing results are logged but not kept in a property.
    /// </summary>
    internal void HandleDiagnosticTimingResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseTimingResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable timing diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        Logger.LogInformation(
            "Rec timing diagnostics from wheel - acquisitionCycles={AcquisitionCycles}, deadlineMisses={DeadlineMisses}, acquisitionMaxUs={AcquisitionMaxMicroseconds}, uptimeMs={UptimeMilliseconds}",
            diagnostics.AcquisitionCycles,
            diagnostics.AcquisitionDeadlineMisses,
            diagnostics.AcquisitionMaxMicroseconds,
            diagnostics.UptimeMilliseconds
        );
    }

    /// <summary>
    /// Stores the latest I2C counters in LastI2cDiagnostics before logging.
    /// </summary>
    internal void HandleDiagnosticI2cResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseI2cResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable I2C diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        LastI2cDiagnostics = diagnostics;
        Logger.LogInformation(
            "Rec i2c diagnostics from wheel - transactions={Transactions}, errors={Errors}, recoveries={Recoveries}, lastStatus={LastStatus}",
            diagnostics.Transactions,
            diagnostics.Errors,
            diagnostics.Recoveries,
            diagnostics.LastStatus
        );
    }

    /// <summary>
    /// Stores the latest USB counters in LastUsbDiagnostics before logging.
    /// </summary>
    internal void HandleDiagnosticUsbResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseUsbResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable USB diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        LastUsbDiagnostics = diagnostics;
        Logger.LogInformation(
            "Rec usb diagnostics from wheel - reports={Reports}, drops={Drops}, timeouts={Timeouts}, maxLatencyUs={MaxLatencyMicroseconds}",
            diagnostics.Reports,
            diagnostics.Drops,
            diagnostics.Timeouts,
            diagnostics.MaxLatencyMicroseconds
        );
    }

    /// <summary>
    /// IoHealth is assigned before the pending request is completed, so waiters see the new report
    /// when they resume. Any valid report completes a pending request, even an unrequested one.
    /// </summary>
    internal void HandleIoHealthResponse(byte[] data)
    {
        if (!IoHealthProtocol.TryParseResponse(data, out var report)) {
            Logger.LogWarning("Discarded unparsable io health response ({ByteCount} bytes)", data.Length);
            return;
        }
        var previousReport = IoHealth;
        IoHealth = report;
        CompleteIoHealthReply();
        // Reads and resets the one-shot flag atomically, so only one report consumes a request to
        // log at Information.
        var logNextAtInformation = Interlocked.Exchange(ref _logNextIoHealthAtInformation, 0) == 1;
        // Only the first report, or a change in recovery count, last recovery status or input
        // diagnostics, counts as material. For example, two reports that differ only in
        // SecondsSinceRecovery are not logged unless the flag was set.
        var materialChange = previousReport is null ||
                             previousReport.RecoveryCount != report.RecoveryCount ||
                             previousReport.LastRecoveryStatus != report.LastRecoveryStatus ||
                             previousReport.HasInputDiagnostics != report.HasInputDiagnostics;
        if (!logNextAtInformation && !materialChange)
            return;
        // Logged at release severity so it reaches desktop logs
        // without requiring a Debug build.
        Logger.LogInformation(
            "Rec io health from wheel - recoveries={Recoveries}, lastStatus={LastStatus}, secondsSinceRecovery={SecondsSinceRecovery}, hasDiagnostics={HasDiagnostics}",
            report.RecoveryCount,
            report.LastRecoveryStatus,
            report.SecondsSinceRecovery,
            report.HasInputDiagnostics
        );
    }

    /// <summary>
    /// Stores the latest watchdog counters in LastWatchdogDiagnostics and logs them.
    /// </summary>
    internal void HandleDiagnosticWatchdogResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseWatchdogResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable watchdog diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        LastWatchdogDiagnostics = diagnostics;
        Logger.LogInformation("Rec watchdog diagnostics from wheel - refreshes={Refreshes}, misses={Misses}", diagnostics.Refreshes, diagnostics.Misses);
    }

    /// <summary>
    /// Stores the crash record and logs its register values as 8-digit hex.
    /// </summary>
    internal void HandleDiagnosticCrashResponse(byte[] data)
    {
        if (!DiagnosticsProtocol.TryParseCrashResponse(data, out var diagnostics)) {
            Logger.LogWarning("Discarded unparsable crash diagnostics response ({ByteCount} bytes)", data.Length);
            return;
        }
        LastCrashDiagnostics = diagnostics;
        Logger.LogInformation(
            "Rec crash diagnostics from wheel - valid={Valid}, pc=0x{ProgramCounter:X8}, lr=0x{LinkRegister:X8}, cfsr=0x{Cfsr:X8}, hfsr=0x{Hfsr:X8}",
            diagnostics.Valid,
            diagnostics.ProgramCounter,
            diagnostics.LinkRegister,
            diagnostics.Cfsr,
            diagnostics.Hfsr
        );
    }

    /// <summary>
    /// Asks for one health report by raising the interval to 100 ms and then waiting up to
    /// HealthReportDeadline for _healthReportCompletionSource to be completed. The snapshot is used
    /// only to decide whether to log a miss. The finally block runs even when the interval request
    /// fails.
    /// </summary>
    public async Task GetHealthReportAsync()
    {
        if (Device is not { IsConnected: true } || !UsesVNextProtocol)
            return;
        var completionSource = new TaskCompletionSource<SimOs.Shared.Devices.HealthSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        _healthReportCompletionSource = completionSource;
        try {
            if (!await SetHealthReportIntervalAsync(100).ConfigureAwait(false)) {
                Logger.LogInformation("The wheel did not answer the health report request");
                return;
            }
            // The deadline runs on _timeProvider, and when it expires it cancels the completion
            // source, which ends the wait with snapshot set to null.
            using var cts = new CancellationTokenSource(HealthReportDeadline, _timeProvider);
            using var registration = cts.Token.Register(() => completionSource.TrySetCanceled());
            SimOs.Shared.Devices.HealthSnapshot? snapshot;
            try { snapshot = await completionSource.Task.ConfigureAwait(false); }
            catch (OperationCanceledException) { snapshot = null; }
            if (snapshot is null)
                Logger.LogInformation("The wheel did not answer the health report request");
        }
        finally {
            // The field is cleared only if it still holds this call's source, so an overlapping
            // newer call keeps its own. The interval then goes back to what stream holders need,
            // which is 0 with none, so a running stream is not stopped.
            Interlocked.CompareExchange(ref _healthReportCompletionSource, null, completionSource);
            await SetHealthReportIntervalAsync(HeldHealthReportInterval).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The holder is counted even when nothing is sent. The last start's interval applies to every
    /// holder. For example, starts at 250 and then 500 leave the interval at 500 until both holders
    /// stop, and then it drops to 0.
    /// </summary>
    public async Task<bool> StartHealthReportStreamAsync(ushort intervalMilliseconds)
    {
        lock (_streamHoldersGate) {
            _healthStreamHolders++;
            _healthStreamIntervalMilliseconds = intervalMilliseconds;
        }
        return Device is { IsConnected: true } && UsesVNextProtocol &&
               await SetHealthReportIntervalAsync(intervalMilliseconds).ConfigureAwait(false);
    }

    public async Task<bool> StopHealthReportStreamAsync()
    {
        // Clamped at zero, so an extra stop cannot make the count negative.
        lock (_streamHoldersGate) _healthStreamHolders = Math.Max(0, _healthStreamHolders - 1);
        return Device is { IsConnected: true } && UsesVNextProtocol &&
               await SetHealthReportIntervalAsync(HeldHealthReportInterval).ConfigureAwait(false);
    }

    private ushort HeldHealthReportInterval
    {
        get
        {
            lock (_streamHoldersGate)
                return _healthStreamHolders > 0 ? _healthStreamIntervalMilliseconds : (ushort)0;
        }
    }

    /// <summary>
    /// Returns true only for an Ok receipt. A null receipt or any other status gives false. Callers
    /// check the connection and protocol before calling.
    /// </summary>
    private async Task<bool> SetHealthReportIntervalAsync(ushort intervalMilliseconds)
    {
        var receipt = await _vnextClient.ExecuteAsync(
            SimOs.Models.Enums.Commands.SetHealthReportInterval,
            HealthReportProtocol.BuildIntervalPayload(intervalMilliseconds)
        ).ConfigureAwait(false);
        return receipt is { Status: VNextStatus.Ok };
    }

    public Task<bool> ArmRawInputCaptureAsync()
    {
        ushort intervalMilliseconds;
        // The interval is computed in the same lock as the counter change, so it matches the
        // counts at that moment. It is sent after the lock is released.
        lock (_streamHoldersGate) {
            _rawInputCaptureHolders++;
            intervalMilliseconds = HeldRawInputCaptureIntervalLocked();
        }
        return SetRawInputCaptureIntervalAsync(intervalMilliseconds);
    }

    public Task<bool> DisarmRawInputCaptureAsync()
    {
        ushort intervalMilliseconds;
        lock (_streamHoldersGate) {
            _rawInputCaptureHolders = Math.Max(0, _rawInputCaptureHolders - 1);
            intervalMilliseconds = HeldRawInputCaptureIntervalLocked();
        }
        return SetRawInputCaptureIntervalAsync(intervalMilliseconds);
    }

    public Task<bool> ArmDesktopControlCaptureAsync()
    {
        ushort intervalMilliseconds;
        lock (_streamHoldersGate) {
            _desktopControlCaptureHolders++;
            intervalMilliseconds = HeldRawInputCaptureIntervalLocked();
        }
        return SetRawInputCaptureIntervalAsync(intervalMilliseconds);
    }

    public Task<bool> DisarmDesktopControlCaptureAsync()
    {
        ushort intervalMilliseconds;
        lock (_streamHoldersGate) {
            _desktopControlCaptureHolders = Math.Max(0, _desktopControlCaptureHolders - 1);
            intervalMilliseconds = HeldRawInputCaptureIntervalLocked();
        }
        return SetRawInputCaptureIntervalAsync(intervalMilliseconds);
    }

    /// <summary>
    /// The caller must hold _streamHoldersGate. Desktop control wins over raw capture. For example,
    /// with one holder of each the result is 10; when desktop control disarms it becomes 100, and
    /// when both are gone it becomes 0.
    /// </summary>
    private ushort HeldRawInputCaptureIntervalLocked()
    {
        if (_desktopControlCaptureHolders > 0)
            return 10;
        return _rawInputCaptureHolders > 0 ? (ushort)100 : (ushort)0;
    }

    private async Task<bool> SetRawInputCaptureIntervalAsync(ushort intervalMilliseconds)
    {
        // Holder counts have already changed by this point, even when this returns false without
        // sending.
        if (Device is not { IsConnected: true } || !UsesVNextProtocol)
            return false;
        var receipt = await _vnextClient.ExecuteAsync(
            SimOs.Models.Enums.Commands.SetInputCaptureInterval,
            RawInputFrameProtocol.BuildIntervalPayload(intervalMilliseconds)
        ).ConfigureAwait(false);
        return receipt is { Status: VNextStatus.Ok };
    }

    internal void HandleRawInputFrame(byte[] data)
    {
        // Unparsable frames are dropped without logging, and the previous LastRawInputFrame stays
        // in place.
        if (!RawInputFrameProtocol.TryParseFrame(data, out var frame))
            return;
        LastRawInputFrame = frame;
    }

    private void LogHealthTableAtDebug(SimOs.Shared.Devices.HealthSnapshot snapshot)
    {
        var now = _timeProvider.GetTimestamp();
        var previous = Interlocked.Read(ref _lastHealthTableDebugTimestamp);
        // A stored value of 0 means nothing has been logged yet. Otherwise the table is logged at
        // most once every 60 seconds.
        if (previous != 0 && _timeProvider.GetElapsedTime(previous, now).TotalSeconds < 60)
            return;

        // A timestamp of 0 is stored as 1 so that it cannot be mistaken for the "never logged"
        // value.
        Interlocked.Exchange(ref _lastHealthTableDebugTimestamp, now == 0 ? 1 : now);
        Logger.LogDebug("[Wheel health]\n{Report}", HealthReportFormatter.Format(snapshot));
    }
}
