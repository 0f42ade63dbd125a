using System.Collections.Generic;
using System.Threading;
using Vortice.DirectInput;

namespace SimOs.Core.Devices.Joysticks;

/// <summary>
/// What TransportInputProvider reads from a joystick. Extracted so tests can run over a scripted fake without
/// DirectInput hardware.
/// </summary>
internal interface IJoystickReadSource
{
    /// <summary>
    /// Signaled when new updates can be read.
    /// </summary>
    WaitHandle UpdateSignal { get; }
    bool IsAttached();
    /// <summary>
    /// Returns false with nothing read when no updates are available.
    /// </summary>
    bool TryReadUpdates(out IReadOnlyList<JoystickUpdate> updates);
}
