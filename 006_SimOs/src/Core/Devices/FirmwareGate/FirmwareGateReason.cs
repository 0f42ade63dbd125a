namespace SimOs.Core.Devices.FirmwareGate;

/// <summary>
/// Why the firmware gate reached its result. <see cref="ReadPending"/> covers the brief window in
/// which the firmware version has not been read yet; the gate walls the user during it and, once
/// the window passes without a version, reports <see cref="FirmwareUnreadable"/>.
/// </summary>
public enum FirmwareGateReason
{
    NotApplicable,
    OutdatedFirmware,
    ReadPending,
    /// <summary>
    /// Walled, like ReadPending, but reported only after the pending window ends without a version.
    /// </summary>
    FirmwareUnreadable,
    /// <summary>
    /// Never walled; Current holds the parsed version or null.
    /// </summary>
    DevBypassActive
}
