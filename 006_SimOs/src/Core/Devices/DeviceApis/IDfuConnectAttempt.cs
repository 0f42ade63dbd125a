using System;

namespace SimOs.Core.Devices.DeviceApis;

/// <summary>One DFU connect's slot in an attempt tracker.</summary>
public interface IDfuConnectAttempt : IDisposable
{
    /// <summary>
    /// Number is this connect's attempt number; ErrorCount and LastError track its USB errors.
    /// </summary>
    int Number { get; }
    int ErrorCount { get; }
    string? LastError { get; }
}
