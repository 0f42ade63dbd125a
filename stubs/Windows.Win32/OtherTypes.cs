// Stand-in for CsWin32-generated types of Windows.Win32: HID, files, I/O, USB hubs, device
// broadcasts, processes and security attributes, with the Windows struct layouts.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.Devices.HumanInterfaceDevice
{
    public readonly struct PHIDP_PREPARSED_DATA
    {
        public readonly nint Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct HIDP_CAPS
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        public fixed ushort Reserved[17];
        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;
        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [Flags]
    public enum FILE_SHARE_MODE : uint
    {
        FILE_SHARE_READ = 0x00000001,
        FILE_SHARE_WRITE = 0x00000002,
    }

    public enum FILE_CREATION_DISPOSITION : uint
    {
        OPEN_EXISTING = 3,
    }

    [Flags]
    public enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        SECURITY_ANONYMOUS = 0x00000000,
    }
}

namespace Windows.Win32.Security
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SECURITY_ATTRIBUTES
    {
        public uint nLength;
        public void* lpSecurityDescriptor;
        public BOOL bInheritHandle;
    }
}

namespace Windows.Win32.System.IO
{
    [StructLayout(LayoutKind.Sequential)]
    public struct OVERLAPPED
    {
        public nuint Internal;
        public nuint InternalHigh;
        public uint Offset;
        public uint OffsetHigh;
        public HANDLE hEvent;
    }
}

namespace Windows.Win32.Devices.Usb
{
    // usbioctl.h and usbspec.h lay these out with 1-byte packing.
    public enum USB_HUB_NODE
    {
    }

    public enum USB_CONNECTION_STATUS
    {
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct USB_HUB_DESCRIPTOR
    {
        public byte bDescriptorLength;
        public byte bDescriptorType;
        public byte bNumberOfPorts;
        public ushort wHubCharacteristics;
        public byte bPowerOnToPowerGood;
        public byte bHubControlCurrent;
        public fixed byte bRemoveAndPowerMask[64];
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_HUB_INFORMATION
    {
        public USB_HUB_DESCRIPTOR HubDescriptor;
        public BOOLEAN HubIsBusPowered;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_MI_PARENT_INFORMATION
    {
        public uint NumberOfInterfaces;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_NODE_INFORMATION
    {
        public USB_HUB_NODE NodeType;
        public _u_e__Union u;

        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct _u_e__Union
        {
            [FieldOffset(0)]
            public USB_HUB_INFORMATION HubInformation;

            [FieldOffset(0)]
            public USB_MI_PARENT_INFORMATION MiParentInformation;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_DEVICE_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    /// <summary>The fixed part; the pipe list follows it in the caller's buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_NODE_CONNECTION_INFORMATION_EX
    {
        public uint ConnectionIndex;
        public USB_DEVICE_DESCRIPTOR DeviceDescriptor;
        public byte CurrentConfigurationValue;
        public byte Speed;
        public BOOLEAN DeviceIsHub;
        public ushort DeviceAddress;
        public uint NumberOfOpenPipes;
        public USB_CONNECTION_STATUS ConnectionStatus;
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    [Flags]
    public enum REGISTER_NOTIFICATION_FLAGS : uint
    {
        DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000,
        DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004,
    }

    public readonly struct HDEVNOTIFY
    {
        public readonly nint Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DEV_BROADCAST_HDR
    {
        public uint dbch_size;
        public uint dbch_devicetype;
        public uint dbch_reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct DEV_BROADCAST_DEVICEINTERFACE_W
    {
        public uint dbcc_size;
        public uint dbcc_devicetype;
        public uint dbcc_reserved;
        public Guid dbcc_classguid;
        public fixed char dbcc_name[1];
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct DEV_BROADCAST_PORT_W
    {
        public uint dbcp_size;
        public uint dbcp_devicetype;
        public uint dbcp_reserved;
        public fixed char dbcp_name[1];
    }
}

namespace Windows.Win32.System.Threading
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct STARTUPINFOW
    {
        public uint cb;
        public PWSTR lpReserved;
        public PWSTR lpDesktop;
        public PWSTR lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public ushort wShowWindow;
        public ushort cbReserved2;
        public byte* lpReserved2;
        public HANDLE hStdInput;
        public HANDLE hStdOutput;
        public HANDLE hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public HANDLE hProcess;
        public HANDLE hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }
}
