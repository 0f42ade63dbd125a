using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;
using SimOs.Models.Data.Commands;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Power monitoring (estimate, calibration, limit, test pattern), UltraLink capture and mode
/// requests. Requests are raw writes; the wheel's replies arrive through <see cref="ProcessResponse"/>.
/// </summary>
public partial class SimOsUsbDeviceAdapter
{
    /// <summary>Asks for the current-estimate snapshot; the reply updates <see cref="PowerEstimate"/>.</summary>
    public Task<bool> GetPowerEstimateAsync() => SendPowerRequestAsync(PowerProtocol.BuildEstimateRequestPacket(), "estimate");

    /// <summary>Asks for the stored calibration; the reply updates <see cref="PowerCalibration"/>.</summary>
    public Task<bool> GetPowerCalibrationAsync() => SendPowerRequestAsync(PowerProtocol.BuildCalibrationRequestPacket(), "calibration");

    /// <summary>Sets the current limit, or clears it when <paramref name="enabled"/> is false; the echo updates <see cref="PowerLimit"/>.</summary>
    public Task<bool> SetPowerLimitAsync(bool enabled, byte ceilingHundredMilliamps) =>
        SendPowerRequestAsync(PowerProtocol.BuildSetLimitPacket(enabled ? ceilingHundredMilliamps : PowerProtocol.CeilingDisabled), "limit");

    /// <summary>Sends one UltraLink activation-capture operation; the terminal result updates <see cref="UltraLinkCapture"/>.</summary>
    public Task<bool> RequestUltraLinkCaptureAsync(
        UltraLinkCaptureOperation operation = UltraLinkCaptureOperation.Query,
        byte owner = UltraLinkCaptureProtocol.NoOwner) =>
        SendUltraLinkCaptureAsync(operation, owner);

    /// <summary>
    /// Switches one UltraLink encoder to a mode; <paramref name="modeNumber"/> is the 1-based mode
    /// number the wheel reports and takes.
    /// </summary>
    public async Task<bool> SelectUltralinkModeAsync(int encoderIndex, int modeNumber)
    {
        if (Device is not { IsConnected: true })
            return false;
        if (UsesVNextProtocol)
            return await WriteUltraLinkModeVNextAsync(encoderIndex, modeNumber).ConfigureAwait(false) == UltraLinkWriteOutcome.Accepted;
        var result = await WriteAsync(
            SimOsCommandPacket.Build(SimOs.Models.Enums.Commands.SetUltralinkCurrentMode, [(byte)encoderIndex, (byte)modeNumber]),
            true).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
        return result.Success;
    }

    public Task GetWheelVersionAsync() => GetSettingAsync(SimOs.Models.Enums.Commands.GetWheelVersion, "Wheel Version");

    public Task GetMasterClutchAsync() => GetSettingAsync(SimOs.Models.Enums.Commands.GetMasterClutch, "Master Clutch");

    public Task GetAllClutchDeadzonesAsync() => GetSettingAsync(SimOs.Models.Enums.Commands.GetAllClutchDeadzones, "All Clutch Deadzones");

    /// <summary>One vNext read of <paramref name="command"/>; null when the wheel gave no receipt.</summary>
    private Task<VNextTransactionResult?> ExecuteVNextSettingAsync(byte command) =>
        _vnextClient.ExecuteAsync(command, ReadOnlyMemory<byte>.Empty);

    /// <summary>Asks the wheel for one setting; the reply is applied by <see cref="ProcessResponse"/>.</summary>
    private async Task GetSettingAsync(byte command, string what)
    {
        if (Device is not { IsConnected: true })
            return;
        if (UsesVNextProtocol)
        {
            await ExecuteVNextGetAsync(command).ConfigureAwait(false);
            return;
        }
        Logger.LogDebug("Getting {0} from wheel", what);
        var result = await WriteAsync(StructHelper.GetBytes(new BasicCommand(command)), true).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug(result.Message ?? string.Empty);
    }

    /// <summary>
    /// One UltraLink write over vNext: Ok is accepted (restarting when the receipt asks for a
    /// reboot), no receipt is not acknowledged, any other status is refused.
    /// </summary>
    private async Task<UltraLinkWriteOutcome> WriteUltralinkVNextAsync(byte command, ReadOnlyMemory<byte> payload, string what)
    {
        var reply = await _vnextClient.ExecuteAsync(command, payload).ConfigureAwait(false);
        if (reply is { Status: VNextStatus.Ok })
        {
            Logger.LogInformation("UltraLink {0} written to the wheel.", what);
            return reply.RebootRequested ? UltraLinkWriteOutcome.AcceptedRestarting : UltraLinkWriteOutcome.Accepted;
        }

        Interlocked.Exchange(ref _republishNextUltralinkStatus, 1);
        Logger.LogWarning("The wheel refused UltraLink {0} ({1})", what, reply?.Status.ToString() ?? "no answer");
        return reply is null ? UltraLinkWriteOutcome.NotAcknowledged : UltraLinkWriteOutcome.Refused;
    }

    private void HandleUltraLinkCaptureResponse(byte[] data)
    {
        if (UltraLinkCaptureProtocol.TryParseCaptureResponse(data, out var snapshot))
            UltraLinkCapture = snapshot;
        else
            Logger.LogDebug("UltraLink capture reply could not be parsed ({0} bytes)", data.Length);
    }

    /// <summary>
    /// The wheel refused an UltraLink enable (0x97) or disable/save (0x95): the next status is
    /// published again so the page shows what the wheel really holds.
    /// </summary>
    private void HandleUltralinkWriteReply(byte[] data, byte command)
    {
        Interlocked.Exchange(ref _republishNextUltralinkStatus, 1);
        Logger.LogWarning("The wheel refused UltraLink write 0x{0:X2} ({1} bytes)", command, data.Length);
    }

    /// <summary>
    /// Checks, up to three times 500 ms apart, that initialisation left both a firmware version and
    /// a wheel; a missing part is asked for again between checks.
    /// </summary>
    private async Task ValidateDeviceDataAsync()
    {
        if (Device is not { IsConnected: true })
            return;

        const int maxRetries = 2;
        for (var attempt = 0; attempt <= maxRetries; attempt++)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500), _timeProvider).ConfigureAwait(false);
            var hasFirmwareVersion = !string.IsNullOrEmpty(FirmwareVersion);
            var hasWheel = Wheel.HasValue;
            if (hasFirmwareVersion && hasWheel)
                return;
            if (attempt == maxRetries)
                break;

            Logger.LogWarning(
                "Device data incomplete after init (attempt {0}/{1}): FirmwareVersion={2}, Wheel={3}",
                attempt + 1, maxRetries, hasFirmwareVersion, hasWheel);
            if (!hasWheel)
                await GetWheelVersionAsync().ConfigureAwait(false);
            if (!hasFirmwareVersion)
                await RefreshFirmwareVersionAsync().ConfigureAwait(false);
        }

        if (string.IsNullOrEmpty(FirmwareVersion))
            Logger.LogWarning("Firmware version still unavailable after retries");
        if (!Wheel.HasValue)
            Logger.LogWarning("Wheel version still unavailable after retries");
    }

    /// <summary>
    /// Waits, up to the set-confirmation timeout, for the wheel's own reply to a clutch setting write
    /// that has reached it; with no reply the attempt stays Pending and the record is cleared.
    /// </summary>
    private async Task<PendingClutchSettingReply> WaitForPendingClutchSettingReplyAfterDeliveryFailureAsync(
        PendingClutchSettingWrite pending, CancellationToken cancellationToken)
    {
        try
        {
            return await pending.Completion.Task
                .WaitAsync(IxtadorCcTransport.SetConfirmationTimeout, _timeProvider, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            ClearPendingClutchSettingWrite(pending);
            return new PendingClutchSettingReply(IxtadorCcSetAttempt.Pending, Array.Empty<byte>());
        }
    }

    /// <summary>
    /// Publishes a reported UltraLink status, unless it belongs to an older session or state
    /// revision than the current one.
    /// </summary>
    private Task HandleUltralinkStatusResponseAsync(byte[] data, UltraLinkSession? expectedSession, long? expectedStateRevision)
    {
        if (!UltralinkProtocol.TryParseStatusResponse(data, out var status))
        {
            Logger.LogDebug("UltraLink status reply could not be parsed ({0} bytes)", data.Length);
            return Task.CompletedTask;
        }

        lock (_snapshotResponseGate)
        {
            if (expectedSession is { } session && !IsCurrentUltraLinkSession(session))
                return Task.CompletedTask;
            if (expectedStateRevision is { } revision && revision != Interlocked.Read(ref _ultralinkStateRevision))
                return Task.CompletedTask;

            var previous = _wheelSnapshotState;
            Volatile.Write(ref _wheelSnapshotState, previous with
            {
                UltraLinkStatus = status,
                PublicationRevision = previous.PublicationRevision + 1,
            });
            Interlocked.Exchange(ref _republishNextUltralinkStatus, 0);
        }

        OnPropertyChanged(nameof(UltralinkStatus));
        return Task.CompletedTask;
    }

    /// <summary>
    /// An armed UltraLink on firmware below the UltraLink floor is switched off; the driver is told
    /// after the notice delay, and the config is read again so the restart notice can follow.
    /// </summary>
    private async Task AutoDisableUltralinkAsync(byte[] data, TimeSpan? noticeDelay, CancellationToken cancellationToken)
    {
        Logger.LogWarning("UltraLink is armed on firmware that cannot run it; switching it off ({0} bytes)", data.Length);
        await DisarmUltralinkAsync().ConfigureAwait(false);
        _disarmRestartNoticePending = true;
        _ = Task.Delay(noticeDelay ?? UltralinkDisarmNoticeDelay, _timeProvider, cancellationToken)
            .ContinueWith(
                _ => SnackbarService.Show(ShellStrings.Notice_UltralinkDisarm_Title, ShellStrings.Notice_UltralinkDisarm_Message,
                    ControlAppearance.Caution, null, TimeSpan.FromSeconds(10)),
                CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        await GetUltralinkConfigAsync().ConfigureAwait(false);
    }

    /// <summary>Once the wheel reports the switched-off config, the driver is asked to restart it.</summary>
    private void AnnounceDisarmRestartWhenReported(UltralinkConfig config)
    {
        if (!_disarmRestartNoticePending || config.MasterEnabled || config.EnabledMask != 0)
            return;

        _disarmRestartNoticePending = false;
        SnackbarService.Show(ShellStrings.Notice_UltralinkDisarm_RestartTitle, ShellStrings.Notice_UltralinkDisarm_RestartMessage,
            ControlAppearance.Caution, null, TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Reads the wheel's settings again after it reported its firmware version, so the settings
    /// follow the firmware that now runs.
    /// </summary>
    private async Task InitializeDeviceParametersAsync()
    {
        if (Device is not { IsConnected: true })
            return;
        await GetWheelSettingsSnapshotAsync().ConfigureAwait(false);
    }

    private async Task<bool> SendPowerRequestAsync(byte[] packet, string what)
    {
        if (Device is not { IsConnected: true })
            return false;
        var result = await WriteAsync(packet, true).ConfigureAwait(false);
        if (!result.Success)
            Logger.LogDebug("Power {0} request not sent: {1}", what, result.Message ?? string.Empty);
        return result.Success;
    }

    private void HandlePowerEstimateResponse(byte[] data)
    {
        if (!PowerProtocol.TryParseEstimateResponse(data, out var snapshot))
        {
            Logger.LogDebug("Power estimate report could not be parsed ({0} bytes)", data.Length);
            return;
        }

        PowerEstimate = snapshot;
        PowerEstimateUpdatedUtc = DateTime.UtcNow;
    }

    private void HandlePowerCalibrationResponse(byte[] data)
    {
        if (PowerProtocol.TryParseCalibrationResponse(data, out var calibration))
            PowerCalibration = calibration;
        else
            Logger.LogDebug("Power calibration report could not be parsed ({0} bytes)", data.Length);
    }

    private void HandlePowerLimitResponse(byte[] data)
    {
        if (PowerProtocol.TryParseLimitResponse(data, out var limit))
            PowerLimit = limit;
        else
            Logger.LogDebug("Power limit report could not be parsed ({0} bytes)", data.Length);
    }

    private void HandlePowerTestPatternResponse(byte[] data)
    {
        if (PowerProtocol.TryParseTestPatternResponse(data, out var response))
            Logger.LogInformation("Power test pattern: status {0}, enabled {1}, timeout {2}s", response.StatusCode, response.Enabled, response.TimeoutSeconds);
        else
            Logger.LogDebug("Power test pattern report could not be parsed ({0} bytes)", data.Length);
    }

    private void HandlePowerRejection(byte[] data, byte command)
    {
        if (PowerProtocol.TryParseRejection(data, command, out var statusCode))
            Logger.LogWarning("Power command 0x{0:X2} was rejected (status {1})", command, statusCode);
    }
}
