using SimOs.Core.Devices.Persistence;
using SimOs.ViewModels;

namespace SimOs.Services;

/// <summary>
/// A wheel that came up in recovery mode, with the identity it was matched to when there is one.
/// </summary>
public sealed record RecoveryArrival(DeviceViewModel Device, string? SerialNumber, DeviceIdentity? Identity)
{
    /// <summary>The name the matched wheel was given, else the device's display name.</summary>
    public string WheelName => Identity?.UserAssignedName ?? Device.DisplayName ?? string.Empty;
}
