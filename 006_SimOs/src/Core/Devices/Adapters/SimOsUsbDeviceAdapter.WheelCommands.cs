using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.State;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Data.Commands;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase,
    IEncoderPulseSource,
    IUltraLinkStateSource,
    IInputModeStateSource,
    IRuntimeClutchSettingsAdapter,
    ILaunchGuardDevice,
    IOnWheelConfigurationWatch,
    IWheelTypeSwitchTarget,
    IEepromReadTransport,
    IAnalogTransport
{
    #region IDeviceWheelType

    /// <summary>
    /// Writes the clutch bite point. <see langword="null"/> leaves the value the wheel
    /// currently holds. A changed value is automatically verified by reading it back.
    /// </summary>
    /// <param name="bitePoint">Bite percentage in range 0 - 99.9, one decimal place.</param>
    public async Task<UsbCommandResult> SaveBitePointAsync(double? bitePoint)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();

        if (bitePoint is { } requested && !double.IsFinite(requested))
            return UsbCommandResult.Fail("The clutch bite point must be finite.");
        // A null request writes 40 here, while the runtime override defaults to 50; a non-finite
        // value was already refused because Math.Clamp passes NaN through. 99.9 caps the value so
        // the whole part always fits one byte below 100.
        var value = Math.Clamp(bitePoint ?? 40, 0, 99.9);
        // The byte cast truncates toward zero, so 37.46 gives 37 and the fraction 0.46 is left for
        // the tenths digit.
        var integerPart = (byte)value;
        // Rounding can reach 10 tenths, e.g. 12.96 gives 9.6, and the clamp to 9 keeps the tenths
        // digit a single digit; the bite point then goes out as 12.9, not 13.0.
        var decimalPart = (byte)Math.Clamp(Math.Round((value - integerPart) * 10, MidpointRounding.AwayFromZero), 0, 9);
        Logger.LogInformation("Writing bite point to persistent device storage: {0}.{1}", integerPart, decimalPart);
        var result = await WriteConfirmedClutchSettingAsync(
            StructHelper.GetBytes(new SetClutchBitePointCommand(integerPart, decimalPart)),
            ReportTemplate.SET_CLUTCH_BITE_POINT,
            ReportTemplate.GET_CLUTCH_BITE_POINT,
            report => report.Length > 3 && report[2] == integerPart && report[3] == decimalPart).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
        else
            BitePointIsRuntimeOverride = false;
        return result;
    }

    public async Task<UsbCommandResult> SetClutchModeRuntimeAsync(ClutchMode clutchMode)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();
        // Unknown has no wire value the wheel accepts and is refused before anything is sent.
        if (clutchMode == ClutchMode.Unknown)
            return UsbCommandResult.Fail("Unsupported clutch mode.");

        Logger.LogInformation("Writing clutch mode runtime override to device memory: {0}", Translate.ToDisplay(clutchMode));
        var result = await WriteConfirmedClutchSettingAsync(
            StructHelper.GetBytes(new SetClutchModeRuntimeCommand(clutchMode)),
            ReportTemplate.SET_CLUTCH_MODE_RUNTIME,
            ReportTemplate.GET_CLUTCH_MODE,
            report => report.Length > 2 && report[2] == (byte)clutchMode).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
        else
        {
            // The cached mode and override flag change only after the wheel reports the requested
            // mode back.
            ClutchModeIsRuntimeOverride = true;
            CurrentClutchMode = clutchMode;
        }
        return result;
    }

    public async Task<UsbCommandResult> SetBitePointRuntimeAsync(double? bitePoint)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();

        if (bitePoint is { } requested && !double.IsFinite(requested))
            return UsbCommandResult.Fail("The clutch bite point must be finite.");

        // A null request writes 50 here, unlike the persistent default of 40.
        var value = Math.Clamp(bitePoint ?? 50, 0, 99.9);
        var wholePart = (byte)value;
        // Same split as the persistent write: 12.25 gives 12 and 2.5 tenths, which rounds away
        // from zero to 3.
        var decimals = Math.Round((value - wholePart) * 10, MidpointRounding.AwayFromZero);
        var decimalPart = (byte)Math.Clamp(decimals, 0, 9);

        Logger.LogInformation("Writing bite point runtime override to device memory: {0}.{1}", wholePart, decimalPart);
        var result = await WriteConfirmedClutchSettingAsync(
            StructHelper.GetBytes(new SetClutchBitePointRuntimeCommand(wholePart, decimalPart)),
            ReportTemplate.SET_CLUTCH_BITE_POINT_RUNTIME,
            ReportTemplate.GET_CLUTCH_BITE_POINT,
            report => report.Length > 3 && report[2] == wholePart && report[3] == decimalPart).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
        else
            BitePointIsRuntimeOverride = true;
        return result;
    }

    /// <summary>
    /// Writes a clutch deadzone. A changed value is automatically verified by reading it back.
    /// </summary>
    /// <param name="clutch">Left or right clutch.</param>
    /// <param name="min">Lower deadzone, 0 - 255.</param>
    /// <param name="max">Upper deadzone, 0 - 255.</param>
    public override async Task SetDeadzonesAsync(Clutch clutch, int min, int max)
    {
        await SaveDeadzonesAsync(clutch, min, max).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a clutch deadzone to persistent storage and verifies it by reading it back;
    /// when the write is not confirmed, the setting is read again from the wheel.
    /// </summary>
    /// <param name="clutch">Left or right clutch.</param>
    /// <param name="min">Lower deadzone, 0 - 255.</param>
    /// <param name="max">Upper deadzone, 0 - 255.</param>
    public async Task<UsbCommandResult> SaveDeadzonesAsync(Clutch clutch, int min, int max)
    {
        if (Device is not { IsConnected: true })
            return UsbCommandResult.DeviceUnavailable();

        // Values outside 0 - 255 are clamped, not refused, so -5 writes 0 and 300 writes 255.
        var minByte = (byte)Math.Clamp(min, 0, 255);
        var maxByte = (byte)Math.Clamp(max, 0, 255);
        // The left clutch uses the 0x88/0x89 pair and the clutch-1 command; the right clutch uses
        // 0x86/0x87 and clutch 0. The set and get codes must stay paired with the matching command
        // struct.
        var setCommand = clutch == Clutch.Left ? (byte)0x88 : (byte)0x86;
        var getCommand = clutch == Clutch.Left ? (byte)0x89 : (byte)0x87;
        Logger.LogInformation("Writing {0} clutch deadzone to persistent device storage: {1}/{2}", clutch, minByte, maxByte);

        var request = clutch == Clutch.Left
            ? StructHelper.GetBytes(new SetClutch1DeadzoneCommand(minByte, maxByte))
            : StructHelper.GetBytes(new SetClutch0DeadzoneCommand(minByte, maxByte));
        var result = await WriteConfirmedClutchSettingAsync(
            request,
            setCommand,
            getCommand,
            report => report.Length > 3 && report[2] == minByte && report[3] == maxByte).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogDebug(result.Message ?? string.Empty);
            // After an unconfirmed write the setting is read again, so the shown value follows
            // whatever the wheel actually holds.
            await RefreshWheelSettingAsync(getCommand).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Initiate DFU.
    /// </summary>
    public async Task SetEnterDfuAsync()
    {
        if (Device is not { IsConnected: true })
        {
            Logger.LogWarning("DFU request not sent. Device is {DeviceState}.", Device == null ? "null" : "not connected");
            return;
        }

        Logger.LogDebug("Putting device in DFU Mode");

        // The state is saved before it is switched, so a failed write can put it back; when the
        // view model is absent or had no state, nothing is restored.
        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel is not null)
            DeviceViewModel.ConnectionState = DeviceConnectionState.Transitioning;

        // The device reboots into DFU without answering this report, so a success write ends
        // the session — no response wait.
        var result = await WriteAsync(
            StructHelper.GetBytes(new BasicCommand(ReportTemplate.INTERNAL_REQUEST_DFU_MODE))).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("DFU request write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel is not null && previousState is { } prior)
                DeviceViewModel.ConnectionState = prior;
            // A failed write never ends the session, so the reconnect planned for the reboot has
            // to be called off.
            DeviceViewModel?.CancelPlannedReconnect();
            return;
        }

        Logger.LogInformation("DFU request written to the device.");
    }

    /// <summary>
    /// Reboots the wheel.
    /// </summary>
    /// <returns>True when the restart report was written; False when no session existed,
    /// the transfer failed, or the firmware has no restart command.</returns>
    /// <remarks>
    /// The report is unacknowledged like the DFU request; once the device resets its USB
    /// address no read is possible, so the write result is the whole outcome.
    /// </remarks>
    public async Task<bool> RebootAsync()
    {
        if (Device is not { IsConnected: true })
        {
            Logger.LogWarning("Restart request not sent. Device is {DeviceState}.", Device == null ? "null" : "not connected");
            return false;
        }

        // Without the capability the report is not sent at all, and the connection state is left
        // untouched.
        if (!this.HasCapability<RestartCapability>())
        {
            Logger.LogWarning(
                "Restart request not sent: firmware {FirmwareVersion} has no restart command.",
                FirmwareVersion ?? string.Empty);
            return false;
        }

        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel is not null)
            DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;

        var result = await WriteAsync(
            StructHelper.GetBytes(new BasicCommand(ReportTemplate.INTERNAL_REQUEST_RESTART))).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Restart request write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel is not null && previousState is { } prior)
                DeviceViewModel.ConnectionState = prior;
            DeviceViewModel?.CancelPlannedReconnect();
            return false;
        }

        Logger.LogInformation("Restart request written to the device.");
        return true;
    }

    /// <summary>
    /// Reboots the wheel straight into its USB recovery bootloader (0xE2), without going
    /// through the firmware APPLICATION first.
    /// </summary>
    /// <returns>True when the report was written; False when no session exists or the
    /// firmware does not advertise the bit (the wheel would ignore an unknown code).</returns>
    public async Task<bool> RestartIntoRecoveryAsync()
    {
        // Both conditions are checked before the state changes, so a refused request leaves the
        // view model as it was.
        if (Device is not { IsConnected: true } || !SupportsRestartIntoRecovery)
        {
            Logger.LogWarning(
                "Restart into recovery not sent. Device connected: {Connected}, firmware advertises it: {Advertised}.",
                Device?.IsConnected ?? false,
                SupportsRestartIntoRecovery);
            return false;
        }

        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel is not null)
            DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;

        var result = await WriteAsync(
            StructHelper.GetBytes(new BasicCommand(ReportTemplate.INTERNAL_REQUEST_RESTART_INTO_RECOVERY))).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Restart into recovery write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel is not null && previousState is { } prior)
                DeviceViewModel.ConnectionState = prior;
            DeviceViewModel?.CancelPlannedReconnect();
            return false;
        }

        Logger.LogInformation("Restart into recovery written to the device.");
        return true;
    }

    /// <summary>
    /// Changes the wheel type.
    /// </summary>
    /// <remarks>
    /// Outside manufacturing mode the wheel's current profile is set. In manufacturing mode,
    /// firmware that can initialize a wheel type's own settings receives 0xE3, which writes
    /// the selected type's factory settings and restarts; other firmware falls back to
    /// setting the current profile.
    /// </remarks>
    /// <param name="wheelType">Wheel type.</param>
    public async Task<bool> ChangeWheelTypeAsync(WheelType wheelType)
    {
        // Outside manufacturing mode the 0xE3 path is never taken, whatever the firmware supports.
        if (!ManufacturingModeProbe.Invoke())
            return await SetDeviceVersionAsync(wheelType).ConfigureAwait(false);

        if (!SupportsWheelTypeInitialization)
        {
            Logger.LogWarning(
                "Manufacturing wheel type change to {WheelType}: firmware {FirmwareVersion} cannot initialize the new type's settings; the current settings stay on the wheel.",
                Translate.ToDisplay(wheelType),
                FirmwareVersion ?? string.Empty);
            return await SetDeviceVersionAsync(wheelType).ConfigureAwait(false);
        }

        return await InitializeWheelTypeAsync(wheelType).ConfigureAwait(false);
    }

    /// <summary>
    /// Initializes another wheel type's own settings, sets it as the current type and reboots,
    /// through the 0xE3 report.
    /// </summary>
    private async Task<bool> InitializeWheelTypeAsync(WheelType wheelType)
    {
        if (Device is not { IsConnected: true })
        {
            Logger.LogWarning("Wheel type initialization for {WheelType} skipped: the device is not connected.", Translate.ToDisplay(wheelType));
            return false;
        }

        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel is not null)
            DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;

        var request = StructHelper.GetBytes(new BasicCommand(ReportTemplate.INTERNAL_INITIALIZE_WHEEL_TYPE));
        // Byte 3 carries the target type as the profile id the wheel will later report as current.
        request[3] = ExpectedAppliedProfileId(wheelType);

        // Captured before the write, so the timeline records the moment the request left the
        // desktop.
        var sentAt = _timeProvider.GetUtcNow();
        // The device reboots without answering this report, as with the DFU and recovery
        // requests: a successful write ends the session, which is the whole outcome.
        var result = await WriteAsync(request).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Wheel type initialization for {WheelType} failed: {Message}", Translate.ToDisplay(wheelType), result.Message ?? string.Empty);
            if (DeviceViewModel is not null && previousState is { } prior)
                DeviceViewModel.ConnectionState = prior;
            DeviceViewModel?.CancelPlannedReconnect();
            return false;
        }

        LogWheelTypeChangeTimeline("apply_sent", wheelType, sentAt, sentAt);
        Logger.LogInformation("Wheel type {WheelType} initialization sent; the wheel writes the type's factory settings and restarts.", Translate.ToDisplay(wheelType));
        return true;
    }

    /// <summary>
    /// Sets the wheel's current profile; when the wheel asks for it, a restart follows.
    /// </summary>
    public async Task<bool> SetDeviceVersionAsync(WheelType wheelType)
    {
        if (Device is not { IsConnected: true })
        {
            Logger.LogWarning(
                "Wheel type write for {WheelType} skipped: the device is not connected.",
                Translate.ToDisplay(wheelType));
            return false;
        }

        Logger.LogDebug("Setting device version to {0}", Translate.ToDisplay(wheelType));

        // vNext firmware takes its own exchange and never reaches the profile retry below.
        if (UsesVNextProtocol)
            return await ApplyVNextWheelTypeAsync(wheelType).ConfigureAwait(false);

        // Without profile selection the wheel type is stored and becomes active after the
        // restart the wheel performs.
        if (FirmwareLacksProfileSelection)
            return await StoreWheelTypeAndRestartAsync(wheelType).ConfigureAwait(false);

        // The wheel answers a current-profile set with the applied type in byte 2, so the expected
        // value is worked out before sending.
        var expectedProfile = ExpectedAppliedProfileId(wheelType);
        var request = StructHelper.GetBytes(new SetCurrentProfileCommand(wheelType));
        byte[]? confirmedReply = null;
        DateTimeOffset? applySentAt = null;
        var retry = await _currentProfileRetryPolicy.RunAsync(
            async cancellationToken =>
            {
                var reply = await SendCurrentProfileAsync(
                    request,
                    cancellationToken,
                    sentAt =>
                {
                    // The retry policy may send several times; only the first successful write
                    // starts the timeline, so elapsed times stay measured from the first send.
                    if (applySentAt is not null)
                        return;

                    applySentAt = sentAt;
                    LogWheelTypeChangeTimeline("apply_sent", wheelType, sentAt, sentAt);
                    Logger.LogInformation(
                        "Wheel type change pending reboot decision for {WheelType}.",
                        Translate.ToDisplay(wheelType));
                }).ConfigureAwait(false);

                // A failed write or a timed-out reply both count as silent, which the retry policy
                // may try again.
                if (reply is null)
                    return IxtadorCcSetAttempt.Silent;

                var attempt = ClassifyCurrentProfileReply(reply, expectedProfile);
                if (attempt.Status == IxtadorCcSetStatus.Confirmed)
                    confirmedReply = reply;
                return attempt;
            }).ConfigureAwait(false);
        // Both checks are needed: the policy status alone does not guarantee that a confirmed
        // reply was stored.
        if (retry.Status != IxtadorCcSetStatus.Confirmed || confirmedReply is null)
        {
            Logger.LogWarning(
                "The wheel did not apply wheel type {WheelType} - {Outcome} ({Status}) after {Attempts} attempts.",
                Translate.ToDisplay(wheelType),
                retry.Status,
                retry.WireStatus,
                retry.Attempts);
            return false;
        }

        // A non-zero byte 3 in the confirmed reply means the wheel asks for a restart to apply the
        // type.
        var rebootRequired = confirmedReply[3] != 0;
        Logger.LogInformation(
            "The wheel applied wheel type {WheelType}, reboot required: {RebootRequired}.",
            Translate.ToDisplay(wheelType),
            rebootRequired);

        if (rebootRequired)
        {
            var rebootSignalSeenAt = _timeProvider.GetUtcNow();
            // When no send time was recorded, elapsed time is measured from the reboot signal
            // itself and logs as zero.
            LogWheelTypeChangeTimeline("reboot_required_seen", wheelType, rebootSignalSeenAt, applySentAt ?? rebootSignalSeenAt);
            await RebootForProfileChangeAsync(wheelType, applySentAt ?? rebootSignalSeenAt).ConfigureAwait(false);
        }

        return true;
    }

    private async Task<bool> StoreWheelTypeAndRestartAsync(WheelType wheelType)
    {
        // A type this firmware cannot store is refused before the connection state changes.
        if (!StoresWheelType(wheelType))
        {
            Logger.LogWarning(
                "Wheel type {WheelType} not sent: firmware {FirmwareVersion} does not store it.",
                Translate.ToDisplay(wheelType),
                FirmwareVersion ?? string.Empty);
            return false;
        }

        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel is not null)
            DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;

        var sentAt = _timeProvider.GetUtcNow();

        // The firmware writes the type to its settings and request the reboot that applies
        // it, without answering — as with the restart into recovery.
        var result = await WriteAsync(
            StructHelper.GetBytes(new SetWheelTypeCommand(wheelType))).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Wheel type write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel is not null && previousState is { } prior)
                DeviceViewModel.ConnectionState = prior;
            DeviceViewModel?.CancelPlannedReconnect();
            return false;
        }

        LogWheelTypeChangeTimeline("apply_sent", wheelType, sentAt, sentAt);
        Logger.LogInformation("Wheel type {WheelType} stored; the wheel restarts to apply it.", Translate.ToDisplay(wheelType));
        return true;
    }

    private async Task<byte[]?> SendCurrentProfileAsync(
        byte[] request,
        CancellationToken cancellationToken,
        Action<DateTimeOffset>? onSent = null)
    {
        // Created before the write so the answer the wheel sends in reply to our own
        // report is captured the instant it arrives.
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any earlier pending source is replaced, so a late answer to an earlier report can only
        // complete the newest wait.
        Volatile.Write(ref _currentProfileCompletionSource, completion);
        try
        {
            var sentAt = _timeProvider.GetUtcNow();
            var result = await WriteAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                Logger.LogWarning("Wheel type write failed: {Message}", result.Message ?? string.Empty);
                return null;
            }

            // Called only after a successful write, so the timeline never records a report that
            // did not go out.
            onSent?.Invoke(sentAt);

            return await completion.Task.WaitAsync(
                IxtadorCcTransport.ReplySlotTimeout,
                _timeProvider,
                cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Cleared only when still this wait's own source, so a newer wait that replaced it is
            // left alone.
            Interlocked.CompareExchange(ref _currentProfileCompletionSource, null, completion);

            // The answer window of the current-profile report is over, whether or not the
            // wheel replied.
            TryNotifyIxtadorCcReplyConsumed(0xA2);
        }
    }

    /// <summary>
    /// Classifies a current-profile answer: with byte 3 zero, a pending or refusal status in
    /// byte 2 decides; otherwise byte 2 must carry the expected profile.
    /// </summary>
    private static IxtadorCcSetAttempt ClassifyCurrentProfileReply(byte[] reply, byte expectedProfile)
    {
        var status = reply[2];
        // With byte 3 zero, byte 2 may hold a status code rather than a profile; a status that is
        // not pending or refused falls through and is compared as a profile id.
        if (reply[3] == 0)
        {
            switch ((WireStatus)status)
            {
                case WireStatus.Pending:
                    return IxtadorCcSetAttempt.Pending;
                case WireStatus.WriteFailed:
                case WireStatus.Unsupported:
                    return IxtadorCcSetAttempt.Refused((WireStatus)status);
            }
        }

        // Any reply that neither carries a status nor matches the expected profile counts as
        // refused with Invalid.
        return status == expectedProfile
            ? IxtadorCcSetAttempt.Confirmed
            : IxtadorCcSetAttempt.Refused(WireStatus.Invalid);
    }

    private async Task RebootForProfileChangeAsync(WheelType wheelType, DateTimeOffset applySentAt)
    {
        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel is not null)
            DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;

        var sentAt = _timeProvider.GetUtcNow();
        var result = await WriteAsync(
            StructHelper.GetBytes(new BasicCommand(ReportTemplate.INTERNAL_REQUEST_RESTART)),
            cancellationToken: CancellationToken.None).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Reboot request write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel is not null && previousState is { } prior)
                DeviceViewModel.ConnectionState = prior;
            DeviceViewModel?.CancelPlannedReconnect();
            return;
        }

        LogWheelTypeChangeTimeline("reboot_0x74_sent", wheelType, sentAt, applySentAt);
        Logger.LogInformation("Reboot requested after the wheel type change.");
    }

    private void LogWheelTypeChangeTimeline(
        string eventName,
        WheelType wheelType,
        DateTimeOffset timestampUtc,
        DateTimeOffset applySentAt)
    {
        Logger.LogInformation(
            "Wheel type change timeline: event={Event}, wheelType={WheelType}, timestampUtc={TimestampUtc:O}, elapsedMs={ElapsedMilliseconds}",
            eventName,
            Translate.ToDisplay(wheelType),
            timestampUtc,
            (long)(timestampUtc - applySentAt).TotalMilliseconds);
    }

    private static byte ExpectedAppliedProfileId(WheelType wheelType)
    {
        // The device reports the applied wheel type itself as the current profile.
        // This is an application-specific protocol detail and must stay outside the view.
        return (byte)wheelType;
    }

    private void CompleteCurrentProfileWrite(byte[] report)
    {
        // Reports shorter than 4 bytes are ignored, because the classifier reads bytes 2 and 3.
        if (report.Length < 4)
            return;
        // Exchange takes the source and clears it in one step, so a single wait is completed at
        // most once even when several reports arrive.
        if (Interlocked.Exchange(ref _currentProfileCompletionSource, null) is { } completion)
            completion.TrySetResult(report);
    }

    #endregion

    #region IDeviceSpecificCommands

    /// <summary>
    /// Writes the button pulse width. A changed value is automatically verified by reading
    /// it back.
    /// </summary>
    /// <param name="pulseWidth">Pulse width in ms, range 10 to 250. <c>null</c> writes the default.</param>
    public async Task<UsbCommandResult> SetPulseWidthAsync(double? pulseWidth)
    {
        // A null request writes 30 ms; values outside 10 - 250 are clamped rather than refused.
        var value = Math.Clamp(pulseWidth ?? 30, 10, 250);
        Logger.LogDebug("Setting Pulse Width to {0}", value);
        return await WriteWheelSettingAsync(ReportTemplate.SET_PULSE_WIDTH, ReportTemplate.GET_PULSE_WIDTH, StructHelper.GetBytes(new SetPulseWidthCommand(value))).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the encoder press timing: a bit mask where bit n set puts encoder slot n on
    /// release. A changed value is automatically verified by reading it back.
    /// </summary>
    public async Task<UsbCommandResult> SetEncoderModeAsync(byte encoderMode)
    {
        // Padded to eight digits so every encoder slot shows in the log, e.g. 5 logs as
        // 0b00000101, with slots 0 and 2 on release.
        var bits = Convert.ToString(encoderMode, 2).PadLeft(8, '0');
        Logger.LogInformation("Writing encoder press timing 0b{0} (bit n set = encoder slot n on release)", bits);
        var result = await WriteWheelSettingAsync(ReportTemplate.SET_ENCODER_MODE, ReportTemplate.GET_ENCODER_MODE, StructHelper.GetBytes(new SetEncoderModeCommand(encoderMode))).ConfigureAwait(false);
        Logger.LogInformation(
            "Encoder press timing 0b{0} write {1}: {2}",
            bits,
            result.Success ? "accepted" : "failed",
            result.Message ?? string.Empty);
        return result;
    }

    /// <summary>
    /// Writes the wheel LED brightness. A changed value is automatically verified by
    /// reading it back.
    /// </summary>
    /// <param name="ledBrightness">LED brightness.</param>
    public async Task<UsbCommandResult> SetLedBrightnessAsync(LedBrightness ledBrightness)
    {
        Logger.LogDebug("Setting Led Brightness to {0}", Translate.ToDisplay(ledBrightness));
        return await WriteWheelSettingAsync(ReportTemplate.SET_LED_BRIGHTNESS, ReportTemplate.GET_LED_BRIGHTNESS, StructHelper.GetBytes(new SetLedBrightnessCommand(ledBrightness))).ConfigureAwait(false);
    }

    /// <summary>
    /// Requests the body serial (0x72) and waits for the device to answer; the answer lands
    /// in <see cref="ModelBase.BodySerial"/> through <c>OnSpecialData</c>. Returns false when
    /// the session is not open or no answer arrives in time.
    /// </summary>
    public async Task<bool> ReadBodySerialAsync()
    {
        if (Device is not { IsConnected: true })
            return false;
        // vNext devices answer the body-serial GET through the vNext exchange.
        if (UsesVNextProtocol)
            return await ExecuteVNextGetAsync(ReportTemplate.GET_BODY_SERIAL).ConfigureAwait(false);

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Installed before the request is written, so an answer that comes back at once is not
        // missed.
        Interlocked.Exchange(ref _bodySerialReadCompletion, completion);
        try
        {
            var result = await WriteAsync(
                StructHelper.GetBytes(new BasicCommand(ReportTemplate.INTERNAL_REQUEST_SERIAL))).ConfigureAwait(false);
            if (!result.Success)
                return false;

            // No cancellation token is passed, so only the timeout ends the wait.
            await completion.Task.WaitAsync(BodySerialReadTimeout, _timeProvider, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            // Cleared only when still this read's own source, so a newer read is not disturbed.
            Interlocked.CompareExchange(ref _bodySerialReadCompletion, null, completion);
        }
    }

    /// <summary>
    /// Writes the body serial (0x73) and reads it back to confirm it.
    /// </summary>
    /// <param name="serial">1 to 24 characters, letters, digits and symbols, no spaces.</param>
    public async Task<UsbCommandResult> SetBodySerialAsync(string serial)
    {
        if (!WheelBodySerial.TryEncode(serial, out var field))
            return UsbCommandResult.Fail("The body serial must be 1 to 24 letters, digits or symbols, without spaces.");

        // A full 65-byte report; the rest stays zero padding.
        var report = new byte[65];
        // Byte 0 stays zero; bytes 1 and 2 carry the header and the SET code, and the encoded
        // serial starts at byte 3.
        report[1] = 2;
        report[2] = ReportTemplate.SET_BODY_SERIAL;
        field.CopyTo(report, 3);

        Logger.LogInformation("Writing the wheel body serial");
        var result = await WriteWheelSettingAsync(ReportTemplate.SET_BODY_SERIAL, ReportTemplate.GET_BODY_SERIAL, report).ConfigureAwait(false);
        if (!result.Success)
            return result;

        // The write check alone is not taken as proof; the serial is read back in full and
        // compared with the decoded field below.
        if (!await ReadBodySerialAsync().ConfigureAwait(false))
            return UsbCommandResult.Fail("The wheel did not report its body serial after the write.");
        // Ordinal comparison, so any difference in case or symbol counts as a mismatch.
        return string.Equals(BodySerial, WheelBodySerial.Decode(field), StringComparison.Ordinal)
            ? result
            : UsbCommandResult.Fail("The wheel reports a different body serial than the one written.");
    }

    /// <summary>
    /// Reads the firmware LED animation configuration from the connected session.
    /// Returns null when no session is open or the answer cannot be parsed.
    /// </summary>
    public virtual async Task<FirmwareIdleAnimationConfiguration?> GetFirmwareIdleAnimationConfigurationAsync(
        CancellationToken cancellationToken = default)
    {
        if (Device is not { IsConnected: true })
            return null;

        // 0xBD is both the request and the reply code the answer is matched against.
        var result = await SendFirmwareIdleAnimationCommandAsync(
            StructHelper.GetBytes(new BasicCommand(0xBD)),
            0xBD,
            cancellationToken).ConfigureAwait(false);
        // A failed send, missing data or an answer that cannot be parsed all give null, the same
        // as having no session.
        return result.Success
            && result.Data is not null
            && FirmwareIdleAnimationConfiguration.TryParseGetResponse(result.Data, out var configuration)
                ? configuration
                : null;
    }

    #endregion
}
