namespace LandeTor
{
    /// <summary>Window message the device listener handles (winuser.h).</summary>
    internal static class RegistrationConstants
    {
        public const int WM_DEVICECHANGE = 0x0219;
    }

    /// <summary>WM_DEVICECHANGE events the listener reacts to (dbt.h).</summary>
    internal enum EventSource
    {
        DeviceArrival = 0x8000,
        DeviceRemoval = 0x8004
    }

    /// <summary>dbch_devicetype values of a device broadcast header (dbt.h).</summary>
    internal enum DeviceType : uint
    {
        Port = 0x00000003,
        Interface = 0x00000005
    }
}
