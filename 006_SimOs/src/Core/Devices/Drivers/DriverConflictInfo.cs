namespace SimOs.Core.Devices.Drivers;

/// <summary>
/// A driver conflict found on a device: the service bound to it and the one expected.
/// </summary>
public record DriverConflictInfo(string HardwareId, string CurrentDriverProvider, string ExpectedDriverProvider);
