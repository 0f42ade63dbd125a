namespace SimOs.Core.Devices.FirmwareGate;

/// <summary>
/// Why a status is blocking, if it is. DevBypassActive reports a bypass of a check that would have failed.
/// </summary>
public enum FirmwareGateReason
{
    /// <summary>
    /// DevBypassActive marks a passing status that is only passing because of the bypass.
    /// </summary>
    NotApplicable,
    OutdatedFirmware,
    PendingFirmware,
    UnreadableFirmware,
    DevBypassActive,
    TransportTimeout
}
