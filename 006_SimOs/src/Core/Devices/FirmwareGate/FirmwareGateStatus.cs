namespace SimOs.Core.Devices.FirmwareGate;

/// <summary>
/// ButtonRemappingExpected is true when Current is null or older than 1.9.1, except in
/// NotApplicable, which sets it false.
/// </summary>
public sealed record FirmwareGateStatus(bool IsWalled, Version? Required, Version? Current, FirmwareGateReason Reason, bool ButtonRemappingExpected = false)
{
    /// <summary>
    /// Neutral reading for when the gate does not apply.
    /// </summary>
    public static FirmwareGateStatus NotApplicable { get; } = new(
        IsWalled: false,
        Required: null,
        Current: null,
        Reason: FirmwareGateReason.NotApplicable,
        ButtonRemappingExpected: false);
}
