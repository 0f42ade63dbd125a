using System.Runtime.InteropServices;
using SimOs.Core.Native;
using SimOs.Models.Exceptions;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Storage.FileSystem;

namespace SimOs.Core.Devices.Programmers;

/// <summary>
/// The HID bootloader found by its "Vid_xxxx&amp;Pid_xxxx" identity; Scan looks for it among the
/// present HID interfaces.
/// </summary>
public sealed class BootloaderHidDevice(string vidPid)
{
    public string? DevicePath { get; private set; }

    public bool FoundDevice => DevicePath != null;

    public unsafe void Scan()
    {
        DevicePath = null;
        var hidGuid = NativeMethods.GetHidGuid();
        using var deviceInfoSet = NativeMethods.SetupDiGetClassDevs(hidGuid,
            SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_PRESENT | SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_DEVICEINTERFACE);
        if (deviceInfoSet.IsInvalid)
            throw new HidDeviceException("HID device list unavailable");

        var interfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)sizeof(SP_DEVICE_INTERFACE_DATA) };
        for (uint index = 0; NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, hidGuid, index, ref interfaceData); index++)
        {
            NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, null, 0, out var requiredSize, null);
            if (requiredSize == 0)
                continue;
            var detail = Marshal.AllocHGlobal((int)requiredSize);
            try
            {
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData,
                        (SP_DEVICE_INTERFACE_DETAIL_DATA_W*)detail, requiredSize, out _, null))
                    continue;
                var path = new string((char*)(detail + 4));
                if (path.Contains(vidPid, StringComparison.OrdinalIgnoreCase))
                {
                    DevicePath = path;
                    return;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
            }
        }
    }

    public WinApiFile GetWriteFile() => Open(FileAccess.Write, 0x40000000);

    public WinApiFile GetReadFile() => Open(FileAccess.Read, 0x80000000);

    private WinApiFile Open(FileAccess access, uint desiredAccess)
    {
        var handle = PInvoke.CreateFile(DevicePath ?? throw new HidDeviceException("HID device not connected"),
            desiredAccess, FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE, null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING, FILE_FLAGS_AND_ATTRIBUTES.SECURITY_ANONYMOUS, null);
        if (handle.IsInvalid)
            throw new HidDeviceException($"Cannot open {DevicePath}");
        return new WinApiFile(handle, access);
    }
}
