namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// A point-in-time list of devices.
/// </summary>
public sealed record LiveDeviceReport(
DateTime CapturedAt,
IReadOnlyList<LiveDeviceRecord> Devices)
{
    /// <summary>
    /// Set when capture failed; Devices may then be empty.
    /// </summary>
    public string? CaptureFailure { get; init; }
}
