using System;

namespace SimOs.Core.Devices.Joysticks;

/// <summary>
/// A device that provides an input snapshot and reports when a new one is published.
/// </summary>
public interface IJoystickInputSource
{
    /// <summary>
    /// Null until a first snapshot is published.
    /// </summary>
    JoystickInputSnapshot? Input { get; }
    event Action? InputPublished;
}
