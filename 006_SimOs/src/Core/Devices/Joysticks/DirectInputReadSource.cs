/*
 * Wraps a DirectInput joystick so a caller can wait on UpdateSignal, which the device sets when
 * its input changes, and then call TryReadUpdates to drain the buffered events. IsAttached checks
 * whether the device is still present.
 */
using System.Collections.Generic;
using System.Threading;
using Vortice.DirectInput;

namespace SimOs.Core.Devices.Joysticks;

/// <summary>
/// DirectInput-backed source that reads the device's buffered input data.
/// </summary>
internal sealed class DirectInputReadSource : IJoystickReadSource
{
    private readonly IDirectInput8 _directInput;
    private readonly IDirectInputDevice8 _joystick;
    private readonly AutoResetEvent _signal;

    public DirectInputReadSource(IDirectInput8 directInput, IDirectInputDevice8 joystick, AutoResetEvent signal)
    {
        _directInput = directInput;
        _joystick = joystick;
        _signal = signal;

        // Signals on device state change.
        _joystick.SetEventNotification(_signal);
    }

    public WaitHandle UpdateSignal => _signal;

    public bool IsAttached() => _directInput.IsDeviceAttached(_joystick.DeviceInfo.InstanceGuid);

    public bool TryReadUpdates(out IReadOnlyList<JoystickUpdate> updates)
    {
        updates = System.Array.Empty<JoystickUpdate>();

        // Poll runs first, and Acquire is tried only when Poll fails. If both fail, the caller
        // gets false along with the empty list set above.
        if (_joystick.Poll().Failure && _joystick.Acquire().Failure)
        {
            return false;
        }

        // Once Acquire succeeds after a failed Poll, the buffer is read without polling again.
        updates = _joystick.GetBufferedJoystickData();
        return true;
    }
}
