namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// A specific device bound to a service other than the expected one.
/// </summary>
public sealed record DfuDeviceConflict(
string DeviceInstanceId,
string CurrentService,
string ExpectedService,
string Description);
