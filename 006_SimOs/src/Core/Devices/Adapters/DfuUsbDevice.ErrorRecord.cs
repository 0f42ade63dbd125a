namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// An error reported by a device.
/// </summary>
/// <param name="Exception">The reported error.</param>
/// <param name="DuringWrite">True when the error arose during a write.</param>
public sealed record DfuDeviceErrorRecord(System.Exception Exception, bool DuringWrite);
