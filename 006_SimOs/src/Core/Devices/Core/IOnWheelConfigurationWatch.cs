using System;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// What the guard touches, split out as an interface so the guard is testable against a fake device.
/// </summary>
public interface IOnWheelConfigurationWatch
{
    /// <summary>
    /// Watching lasts until the returned handle is disposed.
    /// </summary>
    IDisposable WatchOnWheelConfiguration();
}
