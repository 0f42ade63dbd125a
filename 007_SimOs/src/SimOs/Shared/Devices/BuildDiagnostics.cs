/*
 * Bundles firmware build details reported by a device, and turns the raw reset code into a
 * reset-reason value.
 */
namespace SimOs.Shared.Devices;

public sealed record BuildDiagnostics(
    Version FirmwareVersion,
    byte ReleaseType,
    Version TinyUsbVersion,
    Version FreeRtosVersion,
    byte CompanionProfileId,
    uint ResetReasonCode,
    string BuildId)
{
    /// <summary>
    /// The code is capped at 255 and checked as a byte, so any code with no matching reset-reason
    /// member reads as Unknown.
    /// </summary>
    public McuResetReason ResetReason =>
        Enum.IsDefined(typeof(McuResetReason), (byte)Math.Min(ResetReasonCode, byte.MaxValue))
            ? (McuResetReason)(byte)ResetReasonCode
            : McuResetReason.Unknown;
}
