// Stand-in for the CsWin32-generated Windows.Win32.PInvoke class: the Windows functions the app and
// the helper call, as DllImports of cfgmgr32, setupapi, newdev, hid, kernel32 and user32, with the
// friendly overloads the callers use.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.HumanInterfaceDevice;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.IO;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

public static unsafe class PInvoke
{
    public static readonly Guid GUID_DEVINTERFACE_USB_HUB = new(0xf18a0e88, 0xc30c, 0x11d0, 0x88, 0x15, 0x00, 0xa0, 0xc9, 0x06, 0xbe, 0xd8);

    public const uint IOCTL_USB_GET_NODE_INFORMATION = 0x00220408;
    public const uint IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 0x00220448;

    // cfgmgr32.dll

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", ExactSpelling = true)]
    public static extern CONFIGRET CM_Locate_DevNode(out uint pdnDevInst, PWSTR pDeviceID, CM_LOCATE_DEVNODE_FLAGS ulFlags);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    public static extern CONFIGRET CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    public static extern CONFIGRET CM_Get_Device_IDW(uint dnDevInst, PWSTR Buffer, uint BufferLen, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", ExactSpelling = true)]
    public static extern CONFIGRET CM_Get_Device_Interface_List_Size(uint* pulLen, Guid* InterfaceClassGuid, PWSTR pDeviceID, CM_GET_DEVICE_INTERFACE_LIST_FLAGS ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", ExactSpelling = true)]
    public static extern CONFIGRET CM_Get_Device_Interface_List(Guid* InterfaceClassGuid, PWSTR pDeviceID, PZZWSTR Buffer, uint BufferLen, CM_GET_DEVICE_INTERFACE_LIST_FLAGS ulFlags);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    public static extern CONFIGRET CM_Disable_DevNode(uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    public static extern CONFIGRET CM_Enable_DevNode(uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    public static extern CONFIGRET CM_Reenumerate_DevNode(uint dnDevInst, CM_REENUMERATE_FLAGS ulFlags);

    // setupapi.dll

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SetupDiDestroyDeviceInfoListSafeHandle SetupDiGetClassDevsNative(Guid* ClassGuid, string? Enumerator, HWND hwndParent, SETUP_DI_GET_CLASS_DEVS_FLAGS Flags);

    public static SetupDiDestroyDeviceInfoListSafeHandle SetupDiGetClassDevs(Guid? ClassGuid, string? Enumerator, HWND hwndParent, SETUP_DI_GET_CLASS_DEVS_FLAGS Flags)
    {
        var classGuid = ClassGuid.GetValueOrDefault();
        return SetupDiGetClassDevsNative(ClassGuid.HasValue ? &classGuid : null, Enumerator, hwndParent, Flags);
    }

    [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
    internal static extern BOOL SetupDiDestroyDeviceInfoList(nint DeviceInfoSet);

    [DllImport("setupapi.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetupDiEnumDeviceInfo(SafeHandle DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", ExactSpelling = true, SetLastError = true)]
    private static extern BOOL SetupDiEnumDeviceInterfacesNative(SafeHandle DeviceInfoSet, SP_DEVINFO_DATA* DeviceInfoData, Guid* InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

    public static BOOL SetupDiEnumDeviceInterfaces(SafeHandle DeviceInfoSet, SP_DEVINFO_DATA? DeviceInfoData, in Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData)
    {
        var deviceInfoData = DeviceInfoData.GetValueOrDefault();
        fixed (Guid* interfaceClassGuid = &InterfaceClassGuid)
        {
            return SetupDiEnumDeviceInterfacesNative(DeviceInfoSet, DeviceInfoData.HasValue ? &deviceInfoData : null, interfaceClassGuid, MemberIndex, ref DeviceInterfaceData);
        }
    }

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetupDiGetDeviceInterfaceDetail(HDEVINFO DeviceInfoSet, SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData, SP_DEVICE_INTERFACE_DETAIL_DATA_W* DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, uint* RequiredSize, SP_DEVINFO_DATA* DeviceInfoData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL SetupDiGetDeviceRegistryProperty(HDEVINFO DeviceInfoSet, SP_DEVINFO_DATA* DeviceInfoData, SETUP_DI_REGISTRY_PROPERTY Property, uint* PropertyRegDataType, byte* PropertyBuffer, uint PropertyBufferSize, uint* RequiredSize);

    // newdev.dll

    [DllImport("newdev.dll", EntryPoint = "UpdateDriverForPlugAndPlayDevicesW", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL UpdateDriverForPlugAndPlayDevices(HWND hwndParent, PCWSTR HardwareId, PCWSTR FullInfPath, UPDATEDRIVERFORPLUGANDPLAYDEVICES_FLAGS InstallFlags, BOOL* bRebootRequired);

    public static BOOL UpdateDriverForPlugAndPlayDevices(HWND hwndParent, string HardwareId, string FullInfPath, UPDATEDRIVERFORPLUGANDPLAYDEVICES_FLAGS InstallFlags, BOOL* bRebootRequired)
    {
        fixed (char* hardwareId = HardwareId)
        fixed (char* fullInfPath = FullInfPath)
        {
            return UpdateDriverForPlugAndPlayDevices(hwndParent, new PCWSTR(hardwareId), new PCWSTR(fullInfPath), InstallFlags, bRebootRequired);
        }
    }

    // hid.dll

    [DllImport("hid.dll", ExactSpelling = true)]
    public static extern void HidD_GetHidGuid(Guid* HidGuid);

    [DllImport("hid.dll", ExactSpelling = true)]
    public static extern BOOLEAN HidD_GetPreparsedData(SafeHandle HidDeviceObject, out PHIDP_PREPARSED_DATA PreparsedData);

    [DllImport("hid.dll", ExactSpelling = true)]
    public static extern BOOLEAN HidD_FreePreparsedData(PHIDP_PREPARSED_DATA PreparsedData);

    [DllImport("hid.dll", ExactSpelling = true)]
    public static extern NTSTATUS HidP_GetCaps(PHIDP_PREPARSED_DATA PreparsedData, out HIDP_CAPS Capabilities);

    // kernel32.dll

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileNative(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, nint hTemplateFile);

    public static SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES? lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, SafeHandle? hTemplateFile)
    {
        var securityAttributes = lpSecurityAttributes.GetValueOrDefault();
        var addedRef = false;
        try
        {
            hTemplateFile?.DangerousAddRef(ref addedRef);
            return CreateFileNative(lpFileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes.HasValue ? &securityAttributes : null, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile?.DangerousGetHandle() ?? 0);
        }
        finally
        {
            if (addedRef)
                hTemplateFile!.DangerousRelease();
        }
    }

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL DeviceIoControl(HANDLE hDevice, uint dwIoControlCode, void* lpInBuffer, uint nInBufferSize, void* lpOutBuffer, uint nOutBufferSize, uint* lpBytesReturned, OVERLAPPED* lpOverlapped);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetNamedPipeServerProcessId(SafeHandle Pipe, out uint ServerProcessId);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL GetNamedPipeClientProcessId(SafeHandle Pipe, out uint ClientProcessId);

    // user32.dll

    [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", ExactSpelling = true, SetLastError = true)]
    public static extern HDEVNOTIFY RegisterDeviceNotification(HANDLE hRecipient, void* NotificationFilter, REGISTER_NOTIFICATION_FLAGS Flags);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL UnregisterDeviceNotification(HDEVNOTIFY Handle);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern BOOL SetForegroundWindow(HWND hWnd);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern BOOL AllowSetForegroundWindow(uint dwProcessId);
}
