namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Describes a DFU device whose installed driver does not match
/// what the STM Bootloader driver stack expects.
/// </summary>
public sealed record DfuDeviceConflict(
    string DeviceInstanceId,
    string? CurrentService,
    string ExpectedService,
    string? Description);
