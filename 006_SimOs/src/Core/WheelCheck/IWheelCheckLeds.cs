using SimOs.Core.Devices.Core;

namespace SimOs.Core.WheelCheck;

/// <summary>Factory for the wheel's SimOs LEDs.</summary>
public interface IWheelCheckLeds
{
    /// <summary>
    ///     Holds <paramref name="adapter"/>'s SimOs LEDs until disposed.
    /// </summary>
    IWheelCheckLedSession? TryAcquire(IUsbDeviceAdapter adapter);
}
