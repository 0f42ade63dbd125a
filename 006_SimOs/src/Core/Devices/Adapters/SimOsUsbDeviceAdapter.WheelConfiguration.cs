/*
 * Handles the wheel-configuration traffic of the USB adapter: health reports, UltraLink config,
 * status and modes, wheel settings snapshots, UltraLink numbering, smart controls, Desktop Mode
 * inputs and front-button modes. Each request takes one of two routes. On the legacy route a
 * packet is written with WriteAsync and the reply arrives later through a handler such as
 * HandleWheelSettingsSnapshotResponseAsync or HandleButtonModesResponse. On the vNext route a
 * request-and-response call returns the reply directly. Snapshot replies from both routes end in
 * ApplyParsedWheelSettingsSnapshotAsync, which publishes an immutable WheelSnapshotState under
 * _snapshotResponseGate and then pushes the derived values. Captured UltraLinkSession values let
 * replies from an older session be dropped.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter
    : UsbDeviceAdapterBase,
      IUsbDeviceAdapter,
      INotifyPropertyChanged,
      IDisposable,
      IUltraLinkStateSource,
      IInputModeStateSource,
      IRuntimeClutchSettingsAdapter,
      ILaunchGuardDevice,
      IOnWheelConfigurationWatch,
      IWheelTypeSwitchTarget,
      IEepromReadTransport,
      IEncoderPulseSource,
      IAnalogTransport
{
    /// <summary>
    /// Passes each frame to _healthReportAssembler, and acts only once a whole report has been
    /// assembled. A report with a waiting caller, or any report while HeldHealthReportInterval is
    /// 0, is logged at information level and completes the waiter. Recurring reports that nobody
    /// asked for go to the debug log only.
    /// </summary>
    internal void HandleHealthReportFrame(byte[] data)
    {
        // A lost fragment is reported through the out flag, apart from the result. A null snapshot
        // means no complete report is ready yet, so nothing below runs for this frame.
        var snapshot = _healthReportAssembler.Accept(data, out bool lostFragment);
        if (lostFragment)
        {
            Logger.LogWarning("Discarded an incomplete wheel health report; a fragment was lost in flight");
        }
        if (snapshot is null)
        {
            return;
        }
        LastHealthSnapshot = snapshot;
        // The completion source is read into a local once, so the null check and TrySetResult
        // below act on the same instance even if the field is replaced meanwhile.
        var completion = _healthReportCompletionSource;
        // With an interval of 0 and no waiter, control falls through, so the report is still
        // logged at information level.
        if (completion is null && HeldHealthReportInterval != 0)
        {
            // Recurring reports nobody asked for are only logged at debug level.
            LogHealthTableAtDebug(snapshot);
            return;
        }
        // Interlocked.Exchange returns the old flag value, so only the call that finds it at 0
        // logs the full table. Every later call, even a concurrent one, logs the one-line summary
        // and sends the table to debug.
        if (Interlocked.Exchange(ref _healthTableLogged, 1) == 0)
        {
            Logger.LogInformation("[Wheel health]\n{0}", HealthReportFormatter.Format(snapshot));
        }
        else
        {
            Logger.LogInformation("Wheel health: {0}", HealthReportFormatter.FormatSummary(snapshot));
            LogHealthTableAtDebug(snapshot);
        }
        // The completion source can be null here when the interval is 0; the null-conditional call
        // then does nothing.
        completion?.TrySetResult(snapshot);
    }

    /// <summary>
    /// Reads bytes 2 and 4, so fewer than 5 bytes cannot be parsed and count as not armed. The
    /// wheel counts as armed if either byte is non-zero. For example, bytes 2 = 0 and 4 = 1 give
    /// true; byte 3 is ignored.
    /// </summary>
    internal bool IsUltralinkArmed(byte[] data)
    {
        if (data.Length < 5)
        {
            Logger.LogWarning("UltraLink config response too short to parse ({0} bytes)", data.Length);
            return false;
        }
        byte enabledMask = data[2];
        byte globalOn = data[4];
        return (enabledMask != 0) || (globalOn != 0);
    }
    /// <inheritdoc/>
    public async Task<bool> GetUltralinkConfigAsync()
    {
        // Device is read once, so the null check and the connection check apply to the same
        // instance. On the legacy route, true only means the request was written; the reply is
        // handled elsewhere.
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            Logger.LogInformation("UltraLink config request not sent. The wheel is not connected.");
            return false;
        }
        if (UsesVNextProtocol)
        {
            return await ExecuteVNextGetAsync(MaximumLaunchGuardSpeedKmh)
                .ConfigureAwait(false);
        }

        Logger.LogDebug("Getting UltraLink config from wheel");
        // The legacy request is a BasicCommand that carries only the command code, serialized to
        // bytes by StructHelper.
        var cmd = new BasicCommand(MaximumLaunchGuardSpeedKmh);
        var sendBytes = StructHelper.GetBytes(cmd);
        var result = await WriteAsync(sendBytes).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogDebug(result.Message ?? string.Empty);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Writes an all-off UltraLink configuration to the wheel.
    /// </summary>
    private async Task DisarmUltralinkAsync()
    {
        // Sends zero for all three SetUltralinkConfigCommand arguments, which
        // SetUltralinkConfigAsync passes in the order globalOn, enabledMask, invertedMask.
        await WriteWheelSettingAsync(151,
            MaximumLaunchGuardSpeedKmh,
            StructHelper.GetBytes(new SetUltralinkConfigCommand(0, 0, 0))).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the wheel's own current settings values back with a snapshot
    /// request, which is the only way to learn a value the user set from
    /// the wheel's front buttons rather than from this app. Returns
    /// <c>null</c> when the device isn't connected, the request fails, or no
    /// reply arrives inside <paramref name="timeout"/>; callers that need a
    /// value should treat that as "read the cached one instead".
    /// </summary>
    public async Task<WheelSettingsSnapshot?> GetWheelSettingsSnapshotAsync(TimeSpan? timeout = null)
    {
        // vNext wheels are asked directly. On the legacy route a completion source is parked in
        // the shared slot _snapshotCompletionSource, and the reply handler completes it.
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return null;
        }

        if (UsesVNextProtocol)
        {
            return await GetWheelSettingsSnapshotVNextAsync().ConfigureAwait(false);
        }

        // Held until the finally block, so legacy snapshot requests run one at a time and each
        // owns the shared slot while it waits.
        await _snapshotRequestLock.WaitAsync().ConfigureAwait(false);
        // Continuations run asynchronously, so completing this task from the reply handler, which
        // holds _snapshotResponseGate, does not resume this method inline under that lock.
        var completionSource = new TaskCompletionSource<WheelSettingsSnapshot?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        UltraLinkSession requestSession;
        lock (_snapshotResponseGate)
        {
            // Records the mode revision at request time. ApplyParsedWheelSettingsSnapshotAsync
            // treats the reply as stale if the revision has moved: a request made at 7 and
            // answered after a change to 8 is not taken as the wheel's current mode.
            _snapshotRequestModeRevision = Interlocked.Read(ref _ultralinkModeRevision);
            // Captures device, generation, mode revision and state revision under the gate, so the
            // check after the reply compares against one consistent set of values.
            requestSession = new UltraLinkSession(
                _ultralinkSessionDevice,
                _ultralinkSessionGeneration,
                _ultralinkModeRevision,
                _ultralinkStateRevision);
            _snapshotRequestSession = requestSession;

            _snapshotCompletionSource = completionSource;
        }

        try
        {
            // On a failed write the method returns at once, and the finally block clears the slot
            // and releases the lock.
            var commandResult = await WriteAsync(WheelSettingsSnapshotProtocol.BuildRequestPacket()).ConfigureAwait(false);
            if (!commandResult.Success)
            {
                Logger.LogDebug(commandResult.Message ?? string.Empty);
                return null;
            }

            // The timeout is measured with _timeProvider and starts only after the request was
            // written. Without a timeout argument, DefaultSnapshotReplyTimeout applies.
            using var cts = new CancellationTokenSource(timeout ?? DefaultSnapshotReplyTimeout, _timeProvider);
            // On timeout the task is cancelled, so the await below throws
            // OperationCanceledException and the catch returns null.
            using var registration = cts.Token.Register(() =>
            {
                lock (_snapshotResponseGate)
                {
                    // Only ours: a newer request may own the slot by now.
                    if (ReferenceEquals(_snapshotCompletionSource, completionSource)
                        && completionSource.TrySetCanceled())
                    {
                        // An unanswered request leaves the wheel's mode uncertain.
                        _legacySnapshotModeUncertain = true;
                        _snapshotCompletionSource = null;
                    }
                }
            });
            // The result can be null when the wheel refused the request, because
            // ApplyParsedWheelSettingsSnapshotAsync completes the waiter with the parsed value.
            var snapshot = await completionSource.Task.ConfigureAwait(false);
            lock (_snapshotResponseGate)
            {
                // A reply is returned only if IsCurrentUltraLinkSession still accepts the session
                // captured before sending; otherwise the caller gets null.
                return IsCurrentUltraLinkSession(requestSession) ? snapshot : null;
            }
        }
        catch (OperationCanceledException)
        {
            Logger.LogDebug("Wheel settings snapshot not answered (timed out)");
            return null;
        }
        finally
        {
            // Clears the slot only if it still holds this request's source; a slot already cleared
            // or handed on is left alone.
            lock (_snapshotResponseGate)
            {
                if (ReferenceEquals(_snapshotCompletionSource, completionSource))
                {
                    _snapshotCompletionSource = null;
                }
            }
            // A semaphore that has already been disposed is tolerated, so the finally block never
            // throws ObjectDisposedException.
            try
            {
                _snapshotRequestLock.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// vNext snapshot read: one request with an empty payload, with no slot or lock. The device,
    /// connection generation and session are captured beforehand to check the reply against.
    /// </summary>
    private async Task<WheelSettingsSnapshot?> GetWheelSettingsSnapshotVNextAsync()
    {
        var requestedDevice = Device;
        var connectionGeneration = ConnectionGeneration;
        var session = CaptureUltraLinkSession();
        var modeRevision = session.ModeRevision;
        var result = await _vnextClient.ExecuteAsync(
            158, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);

        var current = Device;
        // Device is read again after the await. Any change of instance, disconnect or new
        // generation discards the reply without publishing anything.
        if (current is null || !current.IsConnected
            || !ReferenceEquals(Device, requestedDevice)
            || ConnectionGeneration != connectionGeneration)
        {
            return null;
        }

        // The status byte is kept even for a failed read, so the refusal can be published; it is
        // null when no result came back at all.
        var statusCode = result is null ? (byte?)null : (byte)result.Status;
        // Only an Ok status with a payload that parses as V3 counts as a snapshot. A null result,
        // another status or a bad payload publishes a null snapshot with the status code.
        if (result is not null
            && result.Status == VNextStatus.Ok
            && WheelSettingsSnapshotV3Protocol.TryParse(result.Payload, out var parsedV3))
        {
            // The desktop settings are applied before the snapshot. The mode revision captured
            // before the call lets a mode change during the request mark the reply as stale.
            // legacyResponse false keeps the uncertainty flag out of the decision.
            ApplyDesktopSettings(parsedV3, session);
            await ApplyParsedWheelSettingsSnapshotAsync(
                parsedV3.Snapshot,
                null,
                modeRevision,
                legacyResponse: false,
                expectedSession: session).ConfigureAwait(false);
            // The session is checked again after publishing, so a session that changed during the
            // apply yields null even though the state was published.
            lock (_snapshotResponseGate)
            {
                if (!IsCurrentUltraLinkSession(session))
                {
                    return null;
                }
            }
            return parsedV3.Snapshot;
        }

        await ApplyParsedWheelSettingsSnapshotAsync(
            null,
            statusCode,
            expectedSession: session).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// The public overload captures the session now. The private one checks it before the vNext
    /// call and again after it, so a session change during the call yields null.
    /// </summary>
    public Task<UltraLinkNumbering?> GetUltraLinkNumberingAsync()
        => GetUltraLinkNumberingAsync(CaptureUltraLinkSession());

    private async Task<UltraLinkNumbering?> GetUltraLinkNumberingAsync(
        UltraLinkSession session)
    {
        var device = Device;
        if (device is null || !device.IsConnected
            || !IsCurrentUltraLinkSession(session))
        {
            return null;
        }
        // The result is returned only if the session is still current, the status is Ok and the
        // payload parses. Otherwise the result is null.
        var result = await ExecuteVNextSettingAsync(
            UltraLinkNumberingProtocol.GetCommand).ConfigureAwait(false);
        return IsCurrentUltraLinkSession(session)
            && result is not null
            && result.Status == VNextStatus.Ok
            && UltraLinkNumberingProtocol.TryParse(
                result.Payload.AsSpan(),
                out var numbering)
                ? numbering
                : null;
    }

    /// <summary>
    /// Needs a connected wheel on the vNext protocol. Writes the numbering as a durable setting,
    /// reads it back, and returns the write's own result.
    /// </summary>
    public async Task<UsbCommandResult> SetUltraLinkNumberingAsync(
        UltraLinkNumbering numbering)
    {
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return UsbCommandResult.DeviceUnavailable();
        }
        if (!UsesVNextProtocol)
        {
            return UsbCommandResult.Fail(
                "UltraLink numbering requires the wheel's vNext protocol.");
        }
        var result = await WriteVNextDurableSettingAsync(
            157,
            UltraLinkNumberingProtocol.BuildRequestPayload(numbering))
            .ConfigureAwait(false);
        await GetUltraLinkNumberingAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// As with numbering, a session that changes while the call is in flight turns the report into
    /// null.
    /// </summary>
    public Task<SmartControlsSnapshot?> GetSmartControlsAsync()
        => GetSmartControlsAsync(CaptureUltraLinkSession());

    private async Task<SmartControlsSnapshot?> GetSmartControlsAsync(
        UltraLinkSession session)
    {
        var device = Device;
        if (device is null || !device.IsConnected
            || !IsCurrentUltraLinkSession(session))
        {
            return null;
        }
        var result = await ExecuteVNextSettingAsync(
            SmartControlsProtocol.GetCommand).ConfigureAwait(false);
        return IsCurrentUltraLinkSession(session)
            && result is not null
            && result.Status == VNextStatus.Ok
            && SmartControlsProtocol.TryParseReport(
                result.Payload.AsSpan(),
                out var snapshot)
                ? snapshot
                : null;
    }

    /// <summary>
    /// A null config throws before any device check. Both the vNext protocol and
    /// SupportsSmartControls are required, and either one missing gives the same failure message.
    /// </summary>
    public async Task<UsbCommandResult> SetSmartControlsAsync(
        SmartControlsConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return UsbCommandResult.DeviceUnavailable();
        }
        if (!UsesVNextProtocol || !SupportsSmartControls)
        {
            return UsbCommandResult.Fail(SmartControlsUnsupportedMessage);
        }
        var result = await WriteVNextDurableSettingAsync(
            175,
            SmartControlsProtocol.BuildSetPayload(config)).ConfigureAwait(false);
        await GetSmartControlsAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>Queries the Desktop Mode input slots.</summary>
    public Task<DesktopInputInventory?> GetDesktopInputsAsync()
        => GetDesktopInputsAsync(CaptureUltraLinkSession());

    /// <summary>
    /// Uses the Desktop Mode command from the shared command enum. The session checks before and
    /// after the call match the other vNext getters.
    /// </summary>
    private async Task<DesktopInputInventory?> GetDesktopInputsAsync(
        UltraLinkSession session)
    {
        var device = Device;
        if (device is null || !device.IsConnected
            || !IsCurrentUltraLinkSession(session))
        {
            return null;
        }
        var result = await ExecuteVNextSettingAsync(
            SimOs.Models.Enums.Commands.GetDesktopInputs).ConfigureAwait(false);
        return IsCurrentUltraLinkSession(session)
            && result is not null
            && result.Status == VNextStatus.Ok
            && DesktopInputProtocol.TryParseInventory(
                result.Payload,
                out var inventory)
            ? inventory
            : null;
    }

    /// <summary>
    /// Writes the Desktop Mode configuration to the wheel.
    /// </summary>
    public async Task<UsbCommandResult> SetDesktopConfigAsync(DesktopConfig config)
    {
        // This write is gated on SettingsCarryDesktopInput alone, not on UsesVNextProtocol, before
        // the config body is written as durable setting 166.
        ArgumentNullException.ThrowIfNull(config);
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return UsbCommandResult.DeviceUnavailable();
        }
        if (!SettingsCarryDesktopInput)
        {
            return UsbCommandResult.Fail(DesktopInputUnsupportedMessage);
        }
        return await WriteVNextDurableSettingAsync(
            166,
            DesktopInputProtocol.BuildConfigBody(config)).ConfigureAwait(false);
    }

    public async Task<bool> RefreshEffectiveClutchStateAsync()
    {
        // One snapshot read yields the clutch mode, bite point and both override
        // flags.
        var snapshot = await GetWheelSettingsSnapshotAsync().ConfigureAwait(false);
        // No snapshot means nothing could be learned, so false is returned. Otherwise the clutch
        // state is applied from the returned snapshot, and whatever HasEffectiveClutchState then
        // reports is the result.
        if (snapshot is null)
        {
            return false;
        }
        ApplyEffectiveClutchState(snapshot);
        return HasEffectiveClutchState;
    }

    internal Task HandleWheelSettingsSnapshotResponseAsync(
        byte[] data,
        UltraLinkSession? expectedSession = null)
    {
        // Byte 0 is skipped before parsing, so at least 2 bytes are needed. A reply that fails to
        // parse leaves any pending request in the slot, where it waits until its timeout.
        if (data.Length < 2
            || !WheelSettingsSnapshotProtocol.TryParseResponse(data.AsSpan(1), out var response))
        {
            Logger.LogWarning("Wheel settings snapshot response could not be parsed ({0} bytes)", data.Length);
            return Task.CompletedTask;
        }

        long? requestedAtModeRevision;
        TaskCompletionSource<WheelSettingsSnapshot?>? requestCompletion;
        lock (_snapshotResponseGate)
        {
            // When the caller supplies a session that is no longer current, the reply is ignored
            // and the pending slot is left untouched.
            if (expectedSession is { } captured)
            {
                if (!IsCurrentUltraLinkSession(captured))
                {
                    return Task.CompletedTask;
                }
            }
            // The slot is taken and cleared under the gate, so each pending request is completed
            // by at most one reply. An unsolicited reply finds null and has no request revision.
            requestCompletion = _snapshotCompletionSource;
            requestedAtModeRevision = requestCompletion is null
                ? null
                : _snapshotRequestModeRevision;
            // A pending request from an earlier session is cancelled rather
            // than completed with this reply.
            if (requestCompletion is not null && !IsCurrentUltraLinkSession(_snapshotRequestSession))
            {
                requestCompletion.TrySetCanceled();
                requestCompletion = null;
                requestedAtModeRevision = null;
            }
            _snapshotCompletionSource = null;
        }

        // The parsed snapshot, which can be null, and its status go on to the shared apply step
        // with the legacy flag set.
        var statusCode = (byte?)response.StatusCode;
        return ApplyParsedWheelSettingsSnapshotAsync(
            response.Snapshot,
            statusCode,
            requestedAtModeRevision,
            legacyResponse: true,
            requestCompletion: requestCompletion,
            expectedSession: expectedSession);
    }

    /// <summary>
    /// Shared by both routes. Under the gate it drops replies from an old session, decides whether
    /// the reply is stale, bumps the revision counters and swaps in a new WheelSnapshotState.
    /// Outside the gate it raises notifications, pushes derived values and completes any waiter.
    /// </summary>
    internal virtual Task ApplyParsedWheelSettingsSnapshotAsync(
        WheelSettingsSnapshot? parsedSnapshot,
        byte? statusCode,
        long? requestedAtModeRevision = null,
        bool legacyResponse = false,
        TaskCompletionSource<WheelSettingsSnapshot?>? requestCompletion = null,
        UltraLinkSession? expectedSession = null)
    {
        // The timestamp is taken only for a real snapshot; a refusal publishes a null update time.
        var updatedUtc = parsedSnapshot is null ? (DateTimeOffset?)null : _timeProvider.GetUtcNow();
        WheelSnapshotState publishedState;
        lock (_snapshotResponseGate)
        {
            if (expectedSession is { } session)
            {
                if (!IsCurrentUltraLinkSession(session))
                {
                    // Cancelling the waiter makes GetWheelSettingsSnapshotAsync end through its
                    // cancellation catch and return null.
                    requestCompletion?.TrySetCanceled();
                    return Task.CompletedTask;
                }
            }

            var previous = _wheelSnapshotState;
            // With no snapshot, the previous UltraLink status is carried into the new state
            // unchanged.
            var ultralinkStatus = previous.UltraLinkStatus;
            if (parsedSnapshot is not null)
            {
                // Once an acknowledged mode set is uncertain, a legacy reply
                // cannot be taken as the wheel's current mode.
                bool isStaleResponse = legacyResponse
                    && _legacySnapshotModeUncertain
                    && _lastLiveModeRevision > _lastAuthoritativeModeRevision
                    || (requestedAtModeRevision is { } requestRevision
                        ? requestRevision != Interlocked.Read(ref _ultralinkModeRevision)
                        : Interlocked.Read(ref _lastLiveModeRevision) > Interlocked.Read(ref _lastAuthoritativeModeRevision));
                // The state revision rises for every parsed snapshot. Only a reply that is not
                // stale also advances the mode revision and makes it authoritative: with mode
                // revision 7, both become 8.
                Interlocked.Increment(ref _ultralinkStateRevision);
                if (!isStaleResponse)
                {
                    long modeRevision = Interlocked.Increment(ref _ultralinkModeRevision);
                    Interlocked.Exchange(ref _lastAuthoritativeModeRevision, modeRevision);
                }
                // LED state is always rebuilt from the reply. A stale reply keeps the previous
                // slot count and encoders and swaps in only the LED state. With no previous
                // status, a full status is built even from a stale reply.
                var ledState = BuildUltralinkLedState(parsedSnapshot);
                // The config mode is never taken from the snapshot; it carries over from the
                // previous status and is Inactive if there was none.
                var configMode = ultralinkStatus?.ConfigMode ?? UltralinkConfigModeStatus.Inactive;
                ultralinkStatus = isStaleResponse && ultralinkStatus is not null
                    ? new UltralinkStatus(
                        ultralinkStatus.SlotCount,
                        ultralinkStatus.Encoders,
                        ledState,
                        configMode)
                    : BuildUltralinkStatus(parsedSnapshot, ledState, configMode);
            }
            // When the snapshot is null, the override flags keep their previous values.
            // PublicationRevision goes up by one on every publication, refusals included.
            var next = new WheelSnapshotState(
                parsedSnapshot,
                statusCode,
                updatedUtc,
                ultralinkStatus,
                parsedSnapshot?.ClutchModeIsRuntimeOverride
                    ?? previous.ClutchModeIsRuntimeOverride,
                parsedSnapshot?.BitePointIsRuntimeOverride
                    ?? previous.BitePointIsRuntimeOverride,
                previous.PublicationRevision + 1);
            Volatile.Write(ref _wheelSnapshotState, next);
            publishedState = next;
        }
        // These three notifications go out outside the gate for both outcomes, because snapshot,
        // status and time all change either way.
        OnPropertyChanged(nameof(WheelSettingsSnapshot));
        OnPropertyChanged(nameof(WheelSettingsSnapshotStatusCode));
        OnPropertyChanged(nameof(WheelSettingsSnapshotUpdatedUtc));

        if (parsedSnapshot is not null)
        {
            var snapshot = parsedSnapshot;
            var wheelLimit = new PowerLimit(
                snapshot.PowerLimitHundredMilliamps,
                snapshot.LimiterFactorPercent);
            OnPropertyChanged(nameof(UltralinkStatus));
            OnPropertyChanged(nameof(ClutchModeIsRuntimeOverride));
            OnPropertyChanged(nameof(BitePointIsRuntimeOverride));
            // Before each derived value is pushed, the publication revision is read again. If a
            // newer publication has landed in between, its values are not overwritten by this
            // older snapshot's.
            if (Volatile.Read(ref _wheelSnapshotState).PublicationRevision == publishedState.PublicationRevision)
            {
                PowerLimit = wheelLimit;
            }
            if (Volatile.Read(ref _wheelSnapshotState).PublicationRevision == publishedState.PublicationRevision)
            {
                ApplyEffectiveClutchState(snapshot);
            }
            // Refresh the cached activation mode from the wheel too, so the main
            // settings window reflects changes made from the wheel's own front
            // buttons. Only modes the app can name are taken.
            if (Volatile.Read(ref _wheelSnapshotState).PublicationRevision == publishedState.PublicationRevision
                && snapshot.EncoderMode <= 31)
            {
                EncoderPushButtonActivationMode = snapshot.EncoderMode;
            }
            // Only a width the app can name is taken; an unknown byte is left
            // where it is.
            if (Volatile.Read(ref _wheelSnapshotState).PublicationRevision == publishedState.PublicationRevision)
            {
                byte deviceWidth = snapshot.EncoderPulseWidthMilliseconds;
                // A width is accepted only from 10 to 250 and is then clamped up to at least 16.
                // So 12 becomes 16, 200 stays 200, and 8 is ignored.
                if (deviceWidth is >= 10 and <= 250)
                {
                    PulseWidth = Math.Clamp(
                        snapshot.EncoderPulseWidthMilliseconds,
                        (byte)16,
                        (byte)250);
                }
            }
            Logger.LogDebug(
                "Rec wheel settings snapshot from wheel - clutch={0} (override={1}), bitePoint={2} (override={3}), encoderMode=0x{4:X2}, pulseWidth={5} ms, ledBrightness={6}, powerLimit={7} mA, limiterFactor={8}%",
                snapshot.ClutchMode, snapshot.ClutchModeIsRuntimeOverride,
                snapshot.BitePoint, snapshot.BitePointIsRuntimeOverride,
                snapshot.EncoderMode, snapshot.EncoderPulseWidthMilliseconds,
                snapshot.LedBrightness,
                wheelLimit.CeilingMilliamps, snapshot.LimiterFactorPercent);
        }
        else
        {
            // The refusal path logs the status, which is null when a vNext call returned nothing.
            Logger.LogWarning(
                "Wheel refused the settings snapshot - status={0}",
                statusCode);
        }
        // Any waiter is completed last, with the snapshot or null, after the properties have been
        // pushed.
        requestCompletion?.TrySetResult(parsedSnapshot);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only sends the status request and returns nothing. The reply is handled elsewhere, the vNext
    /// call's result is discarded, and a failed legacy write is only logged at debug.
    /// </summary>
    public async Task GetUltralinkStatusAsync()
    {
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return;
        }
        if (UsesVNextProtocol)
        {
            await ExecuteVNextGetAsync(148)
                .ConfigureAwait(false);
            return;
        }
        Logger.LogDebug("Getting UltraLink status from wheel");
        var cmd = new BasicCommand(148);
        var sendBytes = StructHelper.GetBytes(cmd);
        var result = await WriteAsync(sendBytes).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogDebug(result.Message ?? string.Empty);
        }
    }

    /// <summary>
    /// True while a front-button mapping accepted in the current connection
    /// generation still needs a restart to take effect.
    /// </summary>
    public bool ButtonModesRestartPending
        => Volatile.Read(ref _buttonModesRestartGeneration) == ConnectionGeneration;

    /// <inheritdoc/>
    public async Task<bool> GetButtonModesAsync()
    {
        // True means the request went out. On the legacy route the reply is parsed later by
        // HandleButtonModesResponse into ButtonModeSettings.
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return false;
        }
        if (UsesVNextProtocol)
        {
            return await ExecuteVNextGetAsync(154)
                .ConfigureAwait(false);
        }
        var cmd = new BasicCommand(154);
        var result = await WriteAsync(StructHelper.GetBytes(cmd)).ConfigureAwait(false);
        return result.Success;
    }

    /// <inheritdoc/>
    public async Task<ButtonModesWriteOutcome> SetButtonModesAsync(
        IReadOnlyList<ButtonModeSetting> settings)
    {
        // NotAccepted comes back for a missing wheel or a failed write, and AcceptedRestarting
        // only when a vNext receipt asks for a reboot. Anything else returns Accepted and marks a
        // restart as pending for this connection generation. The legacy route never reports
        // AcceptedRestarting.
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            return ButtonModesWriteOutcome.NotAccepted;
        }
        bool restartsItself = false;

        if (UsesVNextProtocol)
        {
            // The vNext write carries only the settings block of the legacy packet.
            var (writeResult, receipt) = await WriteVNextDurableSettingWithReceiptAsync(
                155,
                ButtonModesProtocol.BuildSetPacket(settings)
                    .AsMemory(3, settings.Count + 1)).ConfigureAwait(false);
            if (!writeResult.Success)
            {
                return ButtonModesWriteOutcome.NotAccepted;
            }

            // The receipt tells whether the wheel reboots to apply the change.
            restartsItself = receipt?.RebootRequested == true;
        }
        else
        {
            var result = await WriteAsync(ButtonModesProtocol.BuildSetPacket(settings)).ConfigureAwait(false);
            if (!result.Success)
            {
                return ButtonModesWriteOutcome.NotAccepted;
            }
        }

        if (restartsItself)
        {
            return ButtonModesWriteOutcome.AcceptedRestarting;
        }

        // ButtonModesRestartPending stays true only while ConnectionGeneration equals the value
        // stored here, so a different generation turns it off without another write.
        Volatile.Write(ref _buttonModesRestartGeneration, ConnectionGeneration);
        OnPropertyChanged(nameof(ButtonModesRestartPending));
        return ButtonModesWriteOutcome.Accepted;
    }

    /// <inheritdoc/>
    public async Task<bool> RestartToApplyButtonModesAsync()
    {
        // The resulting disconnect is the one the user asked for, so the owner
        // has to be expecting it before it happens.
        DeviceViewModel?.ExpectPlannedReconnect();
        // The pending-restart marker is not touched here; it depends only on the stored connection
        // generation.
        bool started = await RebootAsync().ConfigureAwait(false);
        if (!started)
        {
            // The wheel was never asked to reboot, so there is no disconnect to
            // wait for.
            DeviceViewModel?.CancelPlannedReconnect();
        }
        return started;
    }

    private void HandleButtonModesResponse(byte[] data)
    {
        // A reply that fails to parse leaves the previous ButtonModeSettings in place.
        if (!ButtonModesProtocol.TryParseResponse(data, out var settings))
        {
            Logger.LogWarning("Front-button mode response could not be parsed ({0} bytes)", data.Length);
            return;
        }
        ButtonModeSettings = settings;
    }

    /// <inheritdoc/>
    public async Task<UltraLinkWriteOutcome> SetUltralinkModesAsync(
        ReadOnlyMemory<byte> modeCounts)
    {
        // Device is read again only to word the warning. Accepted means the write succeeded; no
        // reply is awaited on the legacy route.
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            Logger.LogWarning("UltraLink modes not sent. Device is {DeviceState}.",
                Device is null ? "null" : "not connected");
            return UltraLinkWriteOutcome.NotAcknowledged;
        }
        if (UsesVNextProtocol)
        {
            return await WriteUltralinkVNextAsync(
                149,
                modeCounts,
                "modes").ConfigureAwait(false);
        }
        // The mode counts are copied into the legacy command as given, with no length check in
        // this method.
        var cmd = new SetUltralinkModesCommand(modeCounts.Span);
        var sendBytes = StructHelper.GetBytes(cmd);
        Logger.LogInformation(
            "Sending UltraLink modes to wheel - counts=[{Counts}], bytes={Bytes}",
            string.Join(",", modeCounts.ToArray()),
            Convert.ToHexString(sendBytes, 0, Math.Min(sendBytes.Length, 8)));
        var result = await WriteAsync(sendBytes).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("UltraLink modes write failed: {Message}", result.Message ?? string.Empty);
            return UltraLinkWriteOutcome.NotAcknowledged;
        }
        Logger.LogInformation("UltraLink modes written to the wheel.");
        return UltraLinkWriteOutcome.Accepted;
    }

    /// <inheritdoc/>
    public async Task<UltraLinkWriteOutcome> SetUltralinkConfigAsync(
        byte globalOn,
        byte enabledMask,
        byte invertedMask)
    {
        var device = Device;
        if (device is null || !device.IsConnected)
        {
            Logger.LogWarning("UltraLink config not sent. Device is {DeviceState}.",
                Device is null ? "null" : "not connected");
            return UltraLinkWriteOutcome.NotAcknowledged;
        }
        if (UsesVNextProtocol)
        {
            // The vNext payload carries the three bytes in the same order as the legacy command's
            // arguments: globalOn, enabledMask, invertedMask.
            return await WriteUltralinkVNextAsync(
                151,
                new[] { globalOn, enabledMask, invertedMask },
                "config").ConfigureAwait(false);
        }
        // The legacy packet is built from the same three bytes, and only the write's success is
        // reported; the wheel's reply is not awaited here.
        var cmd = new SetUltralinkConfigCommand(globalOn, enabledMask, invertedMask);
        var sendBytes = StructHelper.GetBytes(cmd);
        Logger.LogInformation(
            "Sending UltraLink config to wheel - master={Master}, mask=0x{Mask:X2}, inverted=0x{Inverted:X2}, bytes={Bytes}",
            globalOn, enabledMask, invertedMask,
            Convert.ToHexString(sendBytes, 0, Math.Min(sendBytes.Length, 8)));
        var result = await WriteAsync(sendBytes).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("UltraLink config write failed: {Message}", result.Message ?? string.Empty);
            return UltraLinkWriteOutcome.NotAcknowledged;
        }
        Logger.LogInformation("UltraLink config written to the wheel.");
        return UltraLinkWriteOutcome.Accepted;
    }

    /// <summary>
    /// One LED slot for each snapshot slot, in the snapshot's order, carrying index, enabled and
    /// present flags and the applied modes.
    /// </summary>
    private static UltralinkLedState BuildUltralinkLedState(WheelSettingsSnapshot snapshot) =>
        new(snapshot.UltraLinkMasterEnabled,
            snapshot.UltraLinkSlotCount,
            snapshot.UltraLinkSlots
                .Select(slot => new UltralinkLedSlot(slot.PhysicalIndex, slot.IsEnabled, slot.IsPhysicallyPresent, slot.AppliedModes))
                .ToList());

    /// <summary>
    /// One encoder status for each slot, in order, from its enabled flag, current mode and applied
    /// modes. The slot count comes from the snapshot, while the LED state and config mode are
    /// supplied by the caller.
    /// </summary>
    private static UltralinkStatus BuildUltralinkStatus(
        WheelSettingsSnapshot snapshot,
        UltralinkLedState ledState,
        UltralinkConfigModeStatus configMode) =>
        new(snapshot.UltraLinkSlotCount,
            snapshot.UltraLinkSlots
                .Select(slot => new UltralinkEncoderStatus(slot.IsEnabled, slot.CurrentMode, slot.AppliedModes))
                .ToList(),
            ledState,
            configMode);
}
