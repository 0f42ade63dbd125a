using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Core.Devices.State;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Models.Data.Commands;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Adapter for a wheel that booted into recovery. It offers bootloader entry, profile selection, a reboot and a
/// best-effort diagnostics report.
/// </summary>
[DeviceAdapterFor("Device in Recovery Mode")]
public class RecoveryUsbDeviceAdapter : UsbDeviceAdapterBase, IEepromReadTransport
{
    private static readonly TimeSpan ReplyDeadline = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan HealthFrameDeadline = TimeSpan.FromSeconds(2);
    private const ushort HealthReportIntervalMilliseconds = 100;

    // Profile selection replies carry their answer byte at index 2.
    private const int ProfileSelectionReplyAnswerIndex = 2;

    private RecoveryWheelReport? report;
    private readonly IDeliberateRecoveryTrips? _recoveryTrips;
    private readonly IxtadorCcSetRetryPolicy _profileSelectionRetryPolicy;

    public RecoveryUsbDeviceAdapter(ILoggerAdapter<RecoveryUsbDeviceAdapter> logger,
        SimOs.Models.Interfaces.IThreadContextAwareSnackbarService snackbarService,
        ApplicationCore applicationCore,
        LedMapRegistry? ledMaps = null,
        TimeProvider? timeProvider = null,
        IDeliberateRecoveryTrips? recoveryTrips = null)
        : base(logger, snackbarService, applicationCore, ledMaps, timeProvider)
    {
        _recoveryTrips = recoveryTrips;
        _profileSelectionRetryPolicy = new IxtadorCcSetRetryPolicy(timeProvider ?? TimeProvider.System);
    }

    /// <summary>
    /// The wheel's recovery-mode report; read once at connect.
    /// </summary>
    public RecoveryWheelReport? Report
    {
        get => report;
        private set => SetProperty(ref report, value);
    }

    protected override bool UsesIxtadorCcTransport => true;

    /// <summary>The recovery-mode device does not host dashboard presenters.</summary>
    public override bool CanHostPresenters => false;

    public override async Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null)
    {
        // The base task is awaited, so the device is marked connected only after base early
        // initialisation completes, and its exceptions reach the caller.
        await base.InitEarlyAsync(deviceApi, joystickDevice);
        SetConnectedStatus();
    }

    public override async Task ContinueInitAsync()
    {
        await base.ContinueInitAsync().ConfigureAwait(false);
        await ConnectAsync().ConfigureAwait(false);

        // The report is read only when ConnectAsync left the device connected. Otherwise Report
        // stays null.
        if (Device?.IsConnected == true)
        {
            var report = await ReadWheelReportAsync().ConfigureAwait(false);
            Report = report;
            LogReport(Report);
        }
    }

    // Routes the device to the recovery controls and names it as a device in recovery unless the trip was deliberate.
    public override void PopulateDeviceViewModel()
    {
        base.PopulateDeviceViewModel();
        if (DeviceViewModel == null || Device == null)
        {
            return;
        }

        DeviceViewModel.DeviceId = Device.DeviceId;
        DeviceViewModel.DeviceUuid = Device.SerialNumber;
        DeviceViewModel.Link = "RecoveryDeviceControls";
        DeviceViewModel.Connected = true;
        // The recovery name is applied unless the trip is known to be deliberate. With no trip
        // service registered, it is always applied.
        if (_recoveryTrips?.IsDeliberate(DeviceViewModel.PersistentId, Device.SerialNumber) != true)
        {
            DeviceViewModel.Name = SimOs.Resources.Strings.DeviceHubStrings.Recovery_DeviceName;
        }
    }

    /// <summary>
    /// Sends the bootloader request; returns false when the device is unavailable or the write fails. The device card
    /// is put into its transitioning state first, and a failed write restores the prior state and cancels the
    /// planned reconnect.
    /// </summary>
    public async Task<bool> EnterBootloaderAsync()
    {
        if (Device == null || !Device.IsConnected)
        {
            Logger.LogWarning("Bootloader request not sent. Device is {DeviceState}.",
                Device == null ? "null" : "not connected");
            return false;
        }

        // The card state is captured before it is changed, so that a failed write can put it back.
        // It is restored only when there was a card and a state to return to.
        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel != null)
        {
            DeviceViewModel.ConnectionState = DeviceConnectionState.Transitioning;
        }

        var bootReq = new BasicCommand(112);
        var result = await WriteAsync(StructHelper.GetBytes(bootReq)).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Bootloader request write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel != null && previousState != null)
            {
                DeviceViewModel.ConnectionState = previousState.Value;
            }
            // The planned reconnect is cancelled after the state is restored, because no
            // disconnect follows a request that was never written.
            DeviceViewModel?.CancelPlannedReconnect();
            return false;
        }

        Logger.LogInformation("Bootloader request written to the device in recovery.");
        return true;
    }

    /// <summary>
    /// Profile selection while the wheel is in recovery. The committed selection is confirmed through a change of
    /// the settings revision in the protocol caps and retried under the shared retry policy; the wheel is then
    /// rebooted. Returns false when the device is unavailable or the setting does not commit.
    /// </summary>
    public async Task<bool> SelectProfileAsync(WheelType wheelType)
    {
        if (Device == null || !Device.IsConnected)
        {
            Logger.LogWarning("Profile selection not sent. Device is {DeviceState}.",
                Device == null ? "null" : "not connected");
            return false;
        }

        // The baseline revision must be read before any selection is sent, because confirmation
        // compares against it. Without it there is nothing to compare, so the selection is never
        // sent.
        var baselineCaps = await ReadProtocolCapsAsync().ConfigureAwait(false);
        if (baselineCaps == null)
        {
            Logger.LogWarning("Profile selection not sent. The wheel did not report its settings revision.");
            return false;
        }

        byte profileId = (byte)wheelType;
        var outcome = await _profileSelectionRetryPolicy.RunAsync(
            async _ =>
            {
                var reply = await RequestAsync(162, new[] { profileId }).ConfigureAwait(false);
                if (reply == null)
                {
                    return IxtadorCcSetAttempt.Silent;
                }

                // This assumes the reply is at least three bytes long. A shorter reply would throw
                // an index exception inside the attempt.
                byte answer = reply[ProfileSelectionReplyAnswerIndex];
                if (answer == profileId)
                {
                    return IxtadorCcSetAttempt.Pending;
                }

                // An answer of 8 is treated like an echo of the profile, leaving the attempt
                // pending so the confirm step decides. Any other answer is returned as a refusal
                // carrying that status.
                return answer == 8
                    ? IxtadorCcSetAttempt.Pending
                    : IxtadorCcSetAttempt.Refused((WireStatus)answer);
            },
            async _ =>
            {
                var currentCaps = await ReadProtocolCapsAsync().ConfigureAwait(false);
                // A commit is shown only by a change of the settings revision from the baseline
                // read before the first attempt, whatever the new value. A caps read that fails
                // counts as still pending, not as a refusal.
                return currentCaps != null && currentCaps.SettingsRevision != baselineCaps.SettingsRevision
                    ? IxtadorCcSetAttempt.Confirmed
                    : IxtadorCcSetAttempt.Pending;
            }).ConfigureAwait(false);
        if (outcome.Status != IxtadorCcSetStatus.Confirmed)
        {
            Logger.LogWarning("The wheel in recovery did not commit profile {WheelType} - {Outcome} ({Status}) after {Attempts} attempts.",
                wheelType.ToDisplay(), outcome.Status, outcome.WireStatus, outcome.Attempts);
            return false;
        }

        Logger.LogInformation("The wheel in recovery committed profile {WheelType}.", wheelType.ToDisplay());
        // Success here is the success of writing the reboot. Whether the wheel comes back is not
        // awaited.
        return await RebootAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the recovery-mode reboot. Mirrors <see cref="EnterBootloaderAsync"/>: the device card is put into its
    /// reconnecting state, and a failed write restores the prior state and cancels the planned reconnect.
    /// </summary>
    public async Task<bool> RebootAsync()
    {
        if (Device == null || !Device.IsConnected)
        {
            Logger.LogWarning("Restart request not sent. Device is {DeviceState}.",
                Device == null ? "null" : "not connected");
            return false;
        }

        var previousState = DeviceViewModel?.ConnectionState;
        if (DeviceViewModel != null)
        {
            DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;
        }

        var resetReq = new BasicCommand(116);
        var result = await WriteAsync(StructHelper.GetBytes(resetReq)).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("Restart request write failed: {Message}", result.Message ?? string.Empty);
            if (DeviceViewModel != null && previousState != null)
            {
                DeviceViewModel.ConnectionState = previousState.Value;
            }
            DeviceViewModel?.CancelPlannedReconnect();
            return false;
        }

        Logger.LogInformation("Restart request written to the device in recovery.");
        return true;
    }

    /// <summary>
    /// Reads the recovery wheel's protocol caps. Null when the wheel is unavailable or the reply does not parse.
    /// </summary>
    private async Task<VNextProtocolCaps?> ReadProtocolCapsAsync()
    {
        var reply = await RequestAsync(163).ConfigureAwait(false);
        // The caps parser gets the reply without its first byte.
        return reply is not null
            && VNextProtocolCapsProtocol.TryParseResponse(reply.AsSpan(1), out var caps)
            ? caps
            : null;
    }

    /// <summary>
    /// Best-effort read of the recovery wheel's health, build, crash and watchdog diagnostics plus its legacy EEPROM
    /// regions. Each item that does not answer is listed as unanswered.
    /// </summary>
    internal async Task<RecoveryWheelReport> ReadWheelReportAsync()
    {
        // The items are read one after another on the same channel, so each request waits for its
        // own reply before the next is sent. The health read goes first, and its stop request is
        // sent before the other requests go out.
        var unanswered = new List<string>();
        var healthReport = await ReadHealthTaskReportAsync().ConfigureAwait(false);
        if (healthReport == null) unanswered.Add("health report");
        var protocolCaps = await ReadProtocolCapsAsync().ConfigureAwait(false);
        if (protocolCaps == null) unanswered.Add("protocol caps");
        BuildDiagnostics? build = null;
        var buildReply = await RequestAsync(208).ConfigureAwait(false);
        if (buildReply is null || !DiagnosticsProtocol.TryParseBuildResponse(buildReply, out build)) unanswered.Add("build");
        CrashDiagnostics? crash = null;
        var crashReply = await RequestAsync(215).ConfigureAwait(false);
        if (crashReply is null || !DiagnosticsProtocol.TryParseCrashResponse(crashReply, out crash)) unanswered.Add("crash record");
        WatchdogDiagnostics? watchdog = null;
        var watchdogReply = await RequestAsync(214).ConfigureAwait(false);
        if (watchdogReply is null || !DiagnosticsProtocol.TryParseWatchdogResponse(watchdogReply, out watchdog)) unanswered.Add("watchdog");
        var eeprom = new List<EepromRegionDump>();
        // One region that fails does not stop the report. It is listed as unanswered by its hex
        // address, and the remaining regions are still read.
        foreach (var (regionAddress, regionLength) in RecoveryWheelReport.LegacyEepromRegions)
        {
            var region = await ReadEepromRegionAsync(regionAddress, regionLength).ConfigureAwait(false);
            if (region is null)
            {
                unanswered.Add($"eeprom 0x{regionAddress:X4}");
                continue;
            }
            eeprom.Add(new EepromRegionDump(regionAddress, Convert.ToHexString(region)));
        }
        return new RecoveryWheelReport(
            build?.FirmwareVersion ?? protocolCaps?.FirmwareVersion,
            build?.ReleaseType ?? protocolCaps?.ReleaseType,
            build?.BuildId,
            build?.CompanionProfileId ?? protocolCaps?.CompanionProfileId,
            protocolCaps?.McuSerial,
            protocolCaps?.BootReason,
            build?.ResetReason,
            healthReport?.FailedBoots,
            healthReport?.WatchdogDegraded,
            healthReport?.SettingsMigrationPending,
            crash,
            watchdog,
            eeprom,
            unanswered);
    }

    /// <summary>
    /// Starts health reports at the default interval, reads until a task report arrives or the frame deadline
    /// passes, then stops the reports again. Null when the request is not answered or no frame arrives in time.
    /// </summary>
    private async Task<HealthTaskReport?> ReadHealthTaskReportAsync()
    {
        var request = HealthReportProtocol.BuildIntervalPayload(HealthReportIntervalMilliseconds);
        var reply = await RequestAsync(216, request).ConfigureAwait(false);
        if (reply == null)
        {
            return null;
        }

        HealthTaskReport? parsed = null;
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < HealthFrameDeadline)
        {
            var result = await ReadAsync().ConfigureAwait(false);
            if (result.TimedOut)
            {
                continue;
            }
            if (!result.Success)
            {
                break;
            }
            if (result.Data != null && HealthReportProtocol.TryParseTaskReport(result.Data, out var report))
            {
                parsed = report;
                break;
            }
        }

        // Health reports are switched off again on every exit path (frame parsed, read failure or
        // deadline), so the wheel is not left streaming frames that later replies would have to be
        // picked out of. The reply to the stop request is not needed.
        var _ = await RequestAsync(216, HealthReportProtocol.BuildIntervalPayload(0)).ConfigureAwait(false);
        return parsed;
    }

    private async Task<byte[]?> ReadEepromRegionAsync(ushort address, int length)
    {
        var region = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            // Each read is capped at 56 bytes. For a region of 130 bytes this gives three
            // requests: 56 at the base address, 56 at base+56 and 18 at base+112.
            byte count = (byte)Math.Min(56, length - offset);
            // The address wraps at 0xFFFF if address plus offset overflows a ushort.
            ushort chunkAddress = (ushort)(address + offset);
            var reply = await RequestAsync(225, EepromProtocol.BuildReadPayload(chunkAddress, count)).ConfigureAwait(false);
            // A chunk is kept only when the echoed address and the data length both match the
            // request. Any mismatch or silence drops the whole region rather than keep a partial
            // dump.
            if (reply == null
                || !EepromProtocol.TryParseReadResponse(reply, out var parsedAddress, out var data, out _)
                || parsedAddress != chunkAddress
                || data.Length != count)
            {
                return null;
            }
            data.CopyTo(region, offset);
            offset += count;
        }
        return region;
    }

    /// <summary>
    /// IEepromReadTransport — sends one EEPROM read request and returns its reply, or null when nothing answered.
    /// </summary>
    public Task<byte[]?> RequestEepromReadAsync(byte[] payload, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the request is sent. Once sent, the request runs
        // until it has a reply or its deadline passes.
        cancellationToken.ThrowIfCancellationRequested();
        return RequestAsync(225, payload);
    }

    /// <summary>
    /// A command request and its matching reply; null when the write fails, the read fails or nothing answered in time.
    /// </summary>
    private async Task<byte[]?> RequestAsync(byte command, ReadOnlyMemory<byte> payload = default)
    {
        var write = await WriteAndReadAsync(SimOsCommandPacket.Build(command, payload.Span)).ConfigureAwait(false);
        if (!write.Success)
        {
            return null;
        }
        // The combined write-and-read may already return the matching reply, and then no further
        // reads are made. Any other frame it returns is discarded and the wait below begins.
        if (write.Data != null && SimOsCommandPacket.IsReplyTo(write.Data, command))
        {
            return write.Data;
        }

        var deadline = Stopwatch.StartNew();
        // Frames that are not a reply to this command (a health frame, or a late reply to an
        // earlier request) are read and dropped until the deadline passes. A read timeout only
        // restarts the wait, while any other read failure ends the request with null.
        while (deadline.Elapsed < ReplyDeadline)
        {
            var result = await ReadAsync().ConfigureAwait(false);
            if (result.TimedOut)
            {
                continue;
            }
            if (!result.Success)
            {
                return null;
            }
            if (result.Data != null && SimOsCommandPacket.IsReplyTo(result.Data, command))
            {
                return result.Data;
            }
        }
        return null;
    }

    private void LogReport(RecoveryWheelReport report)
    {
        Logger.LogInformation(
            "Rec recovery report from wheel - bootReason={0}, firmware={1}, release={2}, build={3}, profile={4}, mcuSerial={5}, resetReason={6}, failedBoots={7}, watchdogDegraded={8}, settingsMigrationPending={9}, crashValid={10}, watchdogRefreshes={11}, watchdogMisses={12}, unanswered=[{13}]",
            report.BootReason?.ToString() ?? "not reported",
            report.FirmwareVersion?.ToString() ?? "not reported",
            report.ReleaseType?.ToString() ?? "not reported",
            report.BuildId ?? "not reported",
            report.CompanionProfileId?.ToString() ?? "not reported",
            report.McuSerial ?? "not reported",
            report.ResetReason?.ToString() ?? "not reported",
            report.FailedBoots?.ToString() ?? "not reported",
            report.WatchdogDegraded?.ToString() ?? "not reported",
            report.SettingsMigrationPending?.ToString() ?? "not reported",
            report.Crash == null ? "not reported" : report.Crash.Valid.ToString(),
            report.Watchdog?.Refreshes.ToString() ?? "not reported",
            report.Watchdog?.Misses.ToString() ?? "not reported",
            string.Join(", ", report.Unanswered));
        var crash = report.Crash;
        if (crash is { Valid: true })
        {
            Logger.LogInformation("Rec recovery crash record from wheel - pc=0x{0:X8}, lr=0x{1:X8}, cfsr=0x{2:X8}, hfsr=0x{3:X8}",
                crash.ProgramCounter, crash.LinkRegister, crash.Cfsr, crash.Hfsr);
        }
        foreach (var region in report.Eeprom)
        {
            Logger.LogInformation("Rec recovery EEPROM from wheel - 0x{0:X4}: {1}", region.Address, region.Hex);
        }
    }

    /// <summary>
    /// Clutch settings are accepted and ignored while the wheel is in recovery.
    /// </summary>
    public override Task SetMasterClutchAsync(Clutch clutch)
    {
        return Task.CompletedTask;
    }

    public override Task SetClutchModeAsync(ClutchMode clutchMode)
    {
        return Task.CompletedTask;
    }

    public override Task SetBitePointAsync(double? bitePoint)
    {
        return Task.CompletedTask;
    }

    public override Task SetDeadzonesAsync(Clutch clutch, int min, int max)
    {
        return Task.CompletedTask;
    }

    // The wheel in recovery does not answer the firmware version query; skip it.
    public override Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
