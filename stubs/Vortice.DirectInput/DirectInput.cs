// Stand-in for Vortice.DirectInput: the DirectInput and device interfaces the joystick reader calls,
// and SharpGen.Runtime's Result. Nothing here creates a device: with no DirectInput device to read,
// the app has none.
using Vortice.DirectInput;

namespace Vortice.DirectInput
{
    public interface IDirectInput8 : IDisposable
    {
        bool IsDeviceAttached(Guid instanceGuid);
    }

    public interface IDirectInputDevice8 : IDisposable
    {
        DeviceInstance DeviceInfo { get; }

        SharpGen.Runtime.Result Acquire();

        SharpGen.Runtime.Result Poll();

        SharpGen.Runtime.Result SetEventNotification(WaitHandle? eventHandle);

        JoystickUpdate[] GetBufferedJoystickData();
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; init; }
    }

    /// <summary>One buffered change: which object of the joystick state changed, and its new value.</summary>
    public struct JoystickUpdate
    {
        public JoystickOffset Offset { get; set; }

        public int Value { get; set; }
    }
}

namespace SharpGen.Runtime
{
    /// <summary>An HRESULT: negative codes are failures.</summary>
    public readonly struct Result
    {
        public Result(int code) => Code = code;

        public int Code { get; }

        public bool Success => Code >= 0;

        public bool Failure => Code < 0;
    }
}
