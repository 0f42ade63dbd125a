// Stand-in for Vortice.DirectInput: the DirectInput and device interfaces the joystick reader calls,
// and SharpGen.Runtime's Result. Nothing here creates a device: with no DirectInput device to read,
// the app has none.
using Vortice.DirectInput;

namespace Vortice.DirectInput
{
    /// <summary>Creates DirectInput. The stand-in's DirectInput enumerates no devices.</summary>
    public static class DInput
    {
        public static IDirectInput8 DirectInput8Create() => new NoDeviceDirectInput();

        private sealed class NoDeviceDirectInput : IDirectInput8
        {
            public bool IsDeviceAttached(Guid instanceGuid) => false;

            public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags) => [];

            public IDirectInputDevice8 CreateDevice(Guid instanceGuid) =>
                throw new SharpGen.Runtime.SharpGenException("No DirectInput device here.");

            public void Dispose()
            {
            }
        }
    }

    public interface IDirectInput8 : IDisposable
    {
        bool IsDeviceAttached(Guid instanceGuid);

        IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags);

        IDirectInputDevice8 CreateDevice(Guid instanceGuid);
    }

    public enum DeviceClass
    {
        All = 0,
        Device = 1,
        Pointer = 2,
        Keyboard = 3,
        GameControl = 4,
    }

    [Flags]
    public enum DeviceEnumerationFlags
    {
        AllDevices = 0,
        AttachedDevices = 1,
    }

    [Flags]
    public enum CooperativeLevel
    {
        Exclusive = 1,
        NonExclusive = 2,
        Foreground = 4,
        Background = 8,
    }

    /// <summary>The DIJOYSTATE2 layout DirectInput fills for a joystick.</summary>
    public struct RawJoystickState
    {
    }

    public class DeviceCapabilities
    {
        public int AxeCount { get; init; }

        public int ButtonCount { get; init; }

        public int PovCount { get; init; }
    }

    public class DeviceProperties
    {
        public int BufferSize { get; set; }
    }

    public interface IDirectInputDevice8 : IDisposable
    {
        DeviceInstance DeviceInfo { get; }

        SharpGen.Runtime.Result Acquire();

        SharpGen.Runtime.Result Unacquire();

        DeviceCapabilities Capabilities { get; }

        DeviceProperties Properties { get; }

        SharpGen.Runtime.Result SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level);

        SharpGen.Runtime.Result SetDataFormat<T>() where T : unmanaged;

        SharpGen.Runtime.Result Poll();

        SharpGen.Runtime.Result SetEventNotification(WaitHandle? eventHandle);

        JoystickUpdate[] GetBufferedJoystickData();
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; init; }

        /// <summary>Data1 carries the USB product id in its high word and the vendor id in its low word.</summary>
        public Guid ProductGuid { get; init; }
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
    public class SharpGenException : Exception
    {
        public SharpGenException(string message) : base(message)
        {
        }
    }

    /// <summary>An HRESULT: negative codes are failures.</summary>
    public readonly struct Result
    {
        public Result(int code) => Code = code;

        public int Code { get; }

        public bool Success => Code >= 0;

        public bool Failure => Code < 0;
    }
}
