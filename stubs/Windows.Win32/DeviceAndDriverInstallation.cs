// Stand-in for the CsWin32-generated Windows.Win32.Devices.DeviceAndDriverInstallation types
// (configuration manager, SetupAPI, driver update).
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Windows.Win32.Devices.DeviceAndDriverInstallation;

public enum CONFIGRET : uint
{
    CR_SUCCESS = 0x00000000,
}

[Flags]
public enum CM_LOCATE_DEVNODE_FLAGS : uint
{
    CM_LOCATE_DEVNODE_NORMAL = 0x00000000,
}

[Flags]
public enum CM_GET_DEVICE_INTERFACE_LIST_FLAGS : uint
{
    CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0x00000000,
}

[Flags]
public enum CM_REENUMERATE_FLAGS : uint
{
    CM_REENUMERATE_NORMAL = 0x00000000,
}

[Flags]
public enum SETUP_DI_GET_CLASS_DEVS_FLAGS : uint
{
    DIGCF_PRESENT = 0x00000002,
    DIGCF_DEVICEINTERFACE = 0x00000010,
}

public enum SETUP_DI_REGISTRY_PROPERTY : uint
{
}

[Flags]
public enum UPDATEDRIVERFORPLUGANDPLAYDEVICES_FLAGS : uint
{
    INSTALLFLAG_FORCE = 0x00000001,
}

public readonly struct HDEVINFO
{
    public readonly nint Value;

    public HDEVINFO(nint value) => Value = value;

    public static explicit operator HDEVINFO(nint value) => new(value);
}

[StructLayout(LayoutKind.Sequential)]
public struct SP_DEVINFO_DATA
{
    public uint cbSize;
    public Guid ClassGuid;
    public uint DevInst;
    public nuint Reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct SP_DEVICE_INTERFACE_DATA
{
    public uint cbSize;
    public Guid InterfaceClassGuid;
    public uint Flags;
    public nuint Reserved;
}

/// <summary>A size field followed by the NUL-terminated device path, as long as the buffer holds.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct SP_DEVICE_INTERFACE_DETAIL_DATA_W
{
    public uint cbSize;
    public fixed char DevicePath[1];
}

/// <summary>A device information set, destroyed with SetupDiDestroyDeviceInfoList.</summary>
public class SetupDiDestroyDeviceInfoListSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SetupDiDestroyDeviceInfoListSafeHandle()
        : base(true)
    {
    }

    protected override bool ReleaseHandle() => PInvoke.SetupDiDestroyDeviceInfoList(handle);
}
