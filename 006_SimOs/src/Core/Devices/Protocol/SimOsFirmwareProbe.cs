using SimOs.Models;
using SimOs.Models.Data.Commands;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// Detection complement for devices that carry the SimOS wheel VID but a non-SimOS PID.
/// The single question answered here is whether the firmware wire contract is present — an
/// answer to the firmware version query (reply byte [0] = 3; byte [1] echoes the command code).
/// </summary>
public static class SimOsFirmwareProbe
{
    /// <summary>
    /// Reads allowed per attempt while waiting for the identity reply behind other queued
    /// frames. The loop ends as soon as the identity answer arrives.
    /// </summary>
    internal static readonly int[] ReplyReadsPerAttempt = { 6, 3, 3 };
    /// <summary>
    /// The wait grows linearly with the attempt number: 25 ms before the second attempt, 50 ms
    /// before the third.
    /// </summary>
    internal const int BackoffMilliseconds = 25;
    /// <summary>
    /// A firmware version reply needs at least five bytes: report id, echoed command, and at least
    /// three payload bytes.
    /// </summary>
    private const int MinimumReplyLength = 4 + 1;
    private const uint SimOsVendorId = 13817;
    private const byte FirmwareVersionCommand = 129;

    public static async Task<bool> AnswersFirmwareVersionQueryAsync(IUsbDeviceApi deviceApi, CancellationToken cancellationToken = default)
    {
        FirmwareProbeResult result = await ProbeAsync(deviceApi, null, cancellationToken).ConfigureAwait(false);
        return result.Answered;
    }

    /// <summary>
    /// The attempt count follows the read table, so adding an entry adds one more attempt with its
    /// own read budget.
    /// </summary>
    internal static int MaxAttempts => ReplyReadsPerAttempt.Length;

    internal static async Task<FirmwareProbeResult> ProbeAsync(
        IUsbDeviceApi deviceApi,
        Func<TimeSpan, CancellationToken, Task>? delay,
        CancellationToken cancellationToken = default)
    {
        // A remapper bridge can carry the SimOS VID; it is classified from the ID pair alone,
        // so it is never connected and never written.
        if (deviceApi.VendorId is { } vendorId && deviceApi.ProductId is { } productId && RemapperBridgeIdentity.IsBridge((int)vendorId, (int)productId))
        {
            // Zero attempts in the result marks a device rejected before any write was made.
            return new FirmwareProbeResult(false, 0);
        }

        // Connecting happens only after the vendor check, so devices from other vendors are never
        // opened.
        if (deviceApi.VendorId != SimOsVendorId || (!deviceApi.IsConnected && !await deviceApi.ConnectAsync().ConfigureAwait(false)))
        {
            return new FirmwareProbeResult(false, 0);
        }

        // A delay can be injected so tests can skip the real backoff.
        delay ??= Task.Delay;
        int attempts = 0;
        while (attempts < MaxAttempts)
        {
            if (attempts > 0)
            {
                await delay(TimeSpan.FromMilliseconds(BackoffMilliseconds * attempts), cancellationToken).ConfigureAwait(false);
            }
            // Incremented before the query so a success reports attempts as one-based, e.g.
            // success on the first try returns 1.
            attempts++;
            if (await QueryOnceAsync(deviceApi, ReplyReadsPerAttempt[attempts - 1], cancellationToken).ConfigureAwait(false))
            {
                return new FirmwareProbeResult(true, attempts);
            }
        }
        return new FirmwareProbeResult(false, attempts);
    }

    private static async Task<bool> QueryOnceAsync(IUsbDeviceApi deviceApi, int maxReads, CancellationToken cancellationToken)
    {
        UsbCommandResult request = await deviceApi.WriteAsync(StructHelper.GetBytes(new BasicCommand(FirmwareVersionCommand)), true, cancellationToken).ConfigureAwait(false);
        if (!request.Success)
        {
            return false;
        }

        // Other queued frames can arrive ahead of the identity reply, so several reads are spent
        // before a new query is sent.
        for (int read = 0; read < maxReads; read++)
        {
            UsbCommandResult reply = await deviceApi.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (reply.Success && IsFirmwareVersionReply(reply.Data))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsFirmwareVersionReply(byte[]? data) =>
        data is not null
        && data.Length >= MinimumReplyLength
        && data[0] == 3
        && data[1] == FirmwareVersionCommand;

    /// <summary>Outcome of the firmware probe, including the diagnostics attempt count.</summary>
    internal readonly record struct FirmwareProbeResult(bool Answered, int Attempts);
}
