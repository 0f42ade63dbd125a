/*
 * Sends three kinds of commands to a connected wheel: an UltraLink capture request, an UltraLink
 * mode selection for one encoder position, and a wheel-type change. The capture path uses either
 * the vNext request/reply client or a raw report write, depending on UsesVNextProtocol, while mode
 * and wheel-type commands go only through the vNext client. A capture reply is fed back into
 * ProcessResponse, a refused mode write raises a flag shared through Interlocked, and a verified
 * wheel-type receipt is applied against the UltraLink session captured before the request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport
{
    private async Task<bool> SendUltraLinkCaptureAsync(UltraLinkCaptureOperation operation, byte owner)
    {
        if (Device is not { IsConnected: true })
        {
            Logger.LogWarning(
                "UltraLink capture {Operation} not sent. Device is {DeviceState}.",
                operation,
                Device == null ? "null" : "not connected");
            return false;
        }

        if (UsesVNextProtocol)
        {
            var captureReport = UltraLinkCaptureProtocol.BuildCaptureReport(operation, owner);
            // Only the three bytes starting at index 2 of the built report go out as the vNext
            // payload under command 0x9F.
            var reply = await _vnextClient.ExecuteAsync(0x9F, captureReport.AsMemory(2, 3), default).ConfigureAwait(false);
            if (reply is not { Status: VNextStatus.Ok })
            {
                Logger.LogWarning(
                    "UltraLink capture {Operation} was refused ({Status}).",
                    operation,
                    reply?.Status.ToString() ?? "no answer");
                return false;
            }

            // Wrapping the payload with SynthesizeVNextReply lets ProcessResponse handle the
            // answer the same way as an incoming report.
            await ProcessResponse(SynthesizeVNextReply(0x9F, reply.Payload)).ConfigureAwait(false);
            return true;
        }

        var report = UltraLinkCaptureProtocol.BuildCaptureReport(operation, owner);
        Logger.LogInformation(
            "Sending UltraLink capture to wheel - operation={Operation}, owner={Owner}, bytes={Bytes}",
            operation,
            report[4],
            Convert.ToHexString(report, 0, Math.Min(report.Length, 8)));

        // On this path, true means only that the write succeeded, because no reply status is
        // checked, unlike on the vNext path.
        var result = await WriteAsync(report, true, default).ConfigureAwait(false);
        if (!result.Success)
        {
            Logger.LogWarning("UltraLink capture write failed: {Message}", result.Message ?? string.Empty);
            return false;
        }

        return true;
    }

    private async Task<UltraLinkWriteOutcome> WriteUltraLinkModeVNextAsync(int encoderIndex, int modeNumber)
    {
        // The range checks throw before the connection check, so encoderIndex must be 0 to 4 and
        // modeNumber 1 to 12; for example, encoderIndex 5 throws even when the wheel is
        // disconnected.
        ArgumentOutOfRangeException.ThrowIfNegative(encoderIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(encoderIndex, 5);
        ArgumentOutOfRangeException.ThrowIfLessThan(modeNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(modeNumber, 12);

        if (Device is not { IsConnected: true } || !SupportsUltraLinkModeSelection)
        {
            Logger.LogInformation(
                "UltraLink mode {0} for encoder position {1} not sent. The wheel is not connected or does not accept a mode selection.",
                modeNumber,
                encoderIndex);
            return UltraLinkWriteOutcome.NotAcknowledged;
        }

        // The range checks above guarantee that both values fit in a byte without truncation.
        var reply = await _vnextClient.ExecuteAsync(0xC2, new byte[] { (byte)encoderIndex, (byte)modeNumber }, default).ConfigureAwait(false);
        if (reply is { Status: VNextStatus.Ok })
        {
            Logger.LogInformation("The wheel took UltraLink mode {0} for encoder position {1}", modeNumber, encoderIndex);
            return UltraLinkWriteOutcome.Accepted;
        }

        // The flag is set for any non-Ok result, including a missing reply.
        Interlocked.Exchange(ref _republishNextUltralinkStatus, 1);
        Logger.LogInformation(
            "The wheel refused UltraLink mode {0} for encoder position {1} ({2})",
            modeNumber,
            encoderIndex,
            reply?.Status.ToString() ?? "no answer");
        // A null reply means nothing came back, so it maps to NotAcknowledged, while any non-Ok
        // status maps to Refused.
        return reply == null ? UltraLinkWriteOutcome.NotAcknowledged : UltraLinkWriteOutcome.Refused;
    }

    private async Task<bool> ApplyVNextWheelTypeAsync(WheelType wheelType)
    {
        var profileId = ExpectedAppliedProfileId(wheelType);
        var sentAt = _timeProvider.GetUtcNow();
        // The session and its mode revision are captured before the request so that
        // ApplyVNextReceiptAsync can compare the receipt against the state as it was before the
        // change.
        var priorSession = CaptureUltraLinkSession();
        var priorModeRevision = priorSession.ModeRevision;
        // sentAt serves as both the event time and the reference time here, and the later reboot
        // entry measures against the same sentAt.
        LogWheelTypeChangeTimeline("apply_sent", wheelType, sentAt, sentAt);

        var receipt = await _vnextClient.ExecuteAsync(0xA2, new byte[] { profileId }, default).ConfigureAwait(false);
        // Only Verified counts as applied, so a plain Ok status also returns false.
        if (receipt is not { Status: VNextStatus.Verified })
        {
            Logger.LogWarning(
                "The wheel did not apply wheel type {WheelType} - vNext status {Status}.",
                Translate.ToDisplay(wheelType),
                receipt?.Status.ToString() ?? "no answer");
            return false;
        }

        await ApplyVNextReceiptAsync(receipt, priorModeRevision, priorSession).ConfigureAwait(false);
        Logger.LogInformation(
            "The wheel applied wheel type {WheelType}, reboot required: {RebootRequired}.",
            Translate.ToDisplay(wheelType),
            receipt.RebootRequested);

        // A requested reboot marks the view model as Reconnecting, and the method still returns
        // true because the type was applied.
        if (receipt.RebootRequested)
        {
            var rebootSeenAt = _timeProvider.GetUtcNow();
            LogWheelTypeChangeTimeline("reboot_required_seen", wheelType, rebootSeenAt, sentAt);
            if (DeviceViewModel != null)
            {
                DeviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;
            }
        }

        return true;
    }
}
