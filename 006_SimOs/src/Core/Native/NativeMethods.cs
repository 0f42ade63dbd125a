using System;
using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.WindowsAndMessaging;

namespace SimOs.Core.Native;

/// <summary>
/// Thin wrappers that adapt the generated PInvoke signatures to managed types and safe handles.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Values arrive in the wParam of WM_DEVICECHANGE, and the DBT_DEVTYP_ values identify which
    /// broadcast structure lParam points at.
    /// </summary>
    public const int DBT_DEVICEARRIVAL = 0x8000;
    public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
    public const int DBT_DEVTYP_OEM = 0;
    public const int DBT_DEVTYP_DEVNODE = 1;
    public const int DBT_DEVTYP_VOLUME = 2;
    public const int DBT_DEVTYP_PORT = 3;
    public const int DBT_DEVTYP_NET = 4;
    public const int DBT_DEVTYP_HANDLE = 6;
    public const int WM_DEVICECHANGE = 0x219;
    public const uint INSTALLFLAG_FORCE = 0x00000001;
    /// <summary>
    /// Enumeration calls fail with this code once memberIndex runs past the last item.
    /// </summary>
    public const int ErrorNoMoreItems = 259;

    [DllImport("msvcrt.dll", EntryPoint = "memcpy", ExactSpelling = true)]
    public static extern nint memcpy(nint dest, nint src, nuint count);

    [DllImport("msvcrt.dll", EntryPoint = "memset", ExactSpelling = true)]
    public static extern nint memset(nint dest, int c, int byteCount);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(
        HANDLE hToken,
        uint dwLogonFlags,
        string lpApplicationName,
        string lpCommandLine,
        uint dwCreationFlags,
        nint lpEnvironment,
        string lpCurrentDirectory,
        ref STARTUPINFOW lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    /// <summary>
    /// Starts a program as the desktop user: under the shell's (Explorer's) token when this process
    /// is elevated, so the program does not inherit the elevation; otherwise as usual.
    /// </summary>
    public static void RunAsDesktopUser(string fileName, string arguments)
    {
        if (!Environment.IsPrivilegedProcess)
        {
            System.Diagnostics.Process.Start(fileName, arguments)?.Dispose();
            return;
        }

        GetWindowThreadProcessId(GetShellWindow(), out var shellProcessId);
        nint shellProcess = OpenProcess(ProcessQueryInformation, false, shellProcessId);
        nint shellToken = 0;
        nint primaryToken = 0;
        try
        {
            if (shellProcess == 0
                || !OpenProcessToken(shellProcess, TokenDuplicate, out shellToken)
                || !DuplicateTokenEx(shellToken, PrimaryTokenAccess, 0, SecurityImpersonation, TokenPrimary, out primaryToken))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            var startup = new STARTUPINFOW { cb = (uint)Marshal.SizeOf<STARTUPINFOW>() };
            if (!CreateProcessWithTokenW(new HANDLE(primaryToken), 0, fileName, $"\"{fileName}\" {arguments}", 0, 0,
                    Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory, ref startup, out var info))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            CloseHandle(info.hProcess.Value);
            CloseHandle(info.hThread.Value);
        }
        finally
        {
            if (primaryToken != 0) CloseHandle(primaryToken);
            if (shellToken != 0) CloseHandle(shellToken);
            if (shellProcess != 0) CloseHandle(shellProcess);
        }
    }

    private const uint ProcessQueryInformation = 0x0400;
    private const uint TokenDuplicate = 0x0002;
    // TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
    private const uint PrimaryTokenAccess = 0x018B;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out nint newToken);

    public static unsafe HDEVNOTIFY RegisterDeviceNotification(
        HWND hWnd,
        DEV_BROADCAST_DEVICEINTERFACE_W* filter,
        REGISTER_NOTIFICATION_FLAGS flags)
    {
        // The window receives WM_DEVICECHANGE, so flags must mark the recipient as a window
        // handle. A returned handle has to be released with UnregisterDeviceNotification.
        return PInvoke.RegisterDeviceNotification((HANDLE)hWnd, filter, flags);
    }

    public static bool UnregisterDeviceNotification(HDEVNOTIFY handle)
    {
        return PInvoke.UnregisterDeviceNotification(handle);
    }

    public static unsafe Guid GetHidGuid()
    {
        Guid hidGuid;
        PInvoke.HidD_GetHidGuid(&hidGuid);
        return hidGuid;
    }

    public static unsafe bool UpdateDriverForPlugAndPlayDevices(
        HWND hwndParent,
        string hardwareId,
        string fullInfPath,
        uint installFlags,
        out bool rebootRequired)
    {
        BOOL needReboot;

        // Pinning keeps the strings in place for the call. .NET strings are null-terminated in
        // memory, which PCWSTR relies on.
        fixed (char* hardwareIdPtr = hardwareId)
        fixed (char* fullInfPathPtr = fullInfPath)
        {
            var result = PInvoke.UpdateDriverForPlugAndPlayDevices(
                hwndParent,
                new PCWSTR(hardwareIdPtr),
                new PCWSTR(fullInfPathPtr),
                (UPDATEDRIVERFORPLUGANDPLAYDEVICES_FLAGS)installFlags,
                &needReboot);

            rebootRequired = needReboot;
            return result;
        }
    }

    public static unsafe bool SetupDiGetDeviceRegistryProperty(
        SetupDiDestroyDeviceInfoListSafeHandle deviceInfoSet,
        ref SP_DEVINFO_DATA deviceInfoData,
        SETUP_DI_REGISTRY_PROPERTY property,
        out uint propertyRegDataType,
        Span<byte> propertyBuffer,
        out uint requiredSize)
    {
        // DangerousGetHandle takes no reference, so deviceInfoSet must not be disposed before the
        // call returns.
        var deviceInfoSetPtr = new HDEVINFO((nint)deviceInfoSet.DangerousGetHandle());

        // The call writes through these pointers, so both stay pinned for its duration. An empty
        // span pins to a null pointer with length 0, which turns the call into a size query: it
        // fails and reports the bytes needed in requiredSize.
        fixed (SP_DEVINFO_DATA* deviceInfoDataPtr = &deviceInfoData)
        fixed (byte* propertyBufferPtr = &propertyBuffer.GetPinnableReference())
        {
            uint regDataType = 0;
            uint required = 0;

            var result = PInvoke.SetupDiGetDeviceRegistryProperty(
                deviceInfoSetPtr,
                deviceInfoDataPtr,
                property,
                &regDataType,
                propertyBufferPtr,
                (uint)propertyBuffer.Length,
                &required);

            propertyRegDataType = regDataType;
            requiredSize = required;
            return result;
        }
    }

    public static bool SetupDiEnumDeviceInfo(
        SetupDiDestroyDeviceInfoListSafeHandle deviceInfoSet,
        uint memberIndex,
        ref SP_DEVINFO_DATA deviceInfoData)
    {
        return PInvoke.SetupDiEnumDeviceInfo(deviceInfoSet, memberIndex, ref deviceInfoData);
    }

    public static SetupDiDestroyDeviceInfoListSafeHandle SetupDiGetClassDevs(
        Guid classGuid,
        SETUP_DI_GET_CLASS_DEVS_FLAGS flags)
    {
        // With no enumerator filter and no parent window, this returns every device of the class
        // that the flags admit.
        return PInvoke.SetupDiGetClassDevs(
            classGuid,
            (string)null,
            HWND.Null,
            flags);
    }

    public static bool SetupDiEnumDeviceInterfaces(
        SetupDiDestroyDeviceInfoListSafeHandle deviceInfoSet,
        Guid interfaceClassGuid,
        uint memberIndex,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
    {
        // A null device filter enumerates interfaces across the whole set. Increase memberIndex
        // from 0 until the call fails with ErrorNoMoreItems.
        return PInvoke.SetupDiEnumDeviceInterfaces(
            deviceInfoSet,
            null,
            in interfaceClassGuid,
            memberIndex,
            ref deviceInterfaceData);
    }

    /// <summary>
    /// Pass a null detail pointer with size 0 first to learn requiredSize. In the real buffer,
    /// cbSize must hold the structure size, not the buffer length.
    /// </summary>
    public static unsafe bool SetupDiGetDeviceInterfaceDetail(
        SetupDiDestroyDeviceInfoListSafeHandle deviceInfoSet,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        SP_DEVICE_INTERFACE_DETAIL_DATA_W* deviceInterfaceDetailData,
        uint deviceInterfaceDetailDataSize,
        out uint requiredSize,
        SP_DEVINFO_DATA* deviceInfoData)
    {
        var deviceInfoSetPtr = new HDEVINFO((nint)deviceInfoSet.DangerousGetHandle());

        fixed (SP_DEVICE_INTERFACE_DATA* deviceInterfaceDataPtr = &deviceInterfaceData)
        {
            uint required = 0;

            var result = PInvoke.SetupDiGetDeviceInterfaceDetail(
                deviceInfoSetPtr,
                deviceInterfaceDataPtr,
                deviceInterfaceDetailData,
                deviceInterfaceDetailDataSize,
                &required,
                deviceInfoData);

            requiredSize = required;
            return result;
        }
    }

    public static unsafe string GetDeviceInstanceIdFromBroadcast(DEV_BROADCAST_DEVICEINTERFACE_W* broadcast)
    {
        // A null broadcast gives an empty string, the same result as an empty name.
        if (broadcast == null)
        {
            return string.Empty;
        }

        // Hardcode the offset directly - the structure layout is fixed by Windows
        // Offset 28 = start of dbcc_name array (after 12 bytes of header + 16 bytes of GUID)
        var namePtr = (char*)((byte*)broadcast + 28);

        // Returns the whole dbcc_name text up to its terminator, unchanged.
        var fullPathSpan = MemoryMarshal.CreateReadOnlySpanFromNullTerminated(namePtr);
        return new string(fullPathSpan);
    }

    /// <summary>
    /// RegisterDeviceNotification checks dbcc_size, and only interfaces of classGuid are reported.
    /// The name stays empty.
    /// </summary>
    public static unsafe DEV_BROADCAST_DEVICEINTERFACE_W CreateDeviceBroadcastInterface(Guid classGuid)
    {
        return new DEV_BROADCAST_DEVICEINTERFACE_W
        {
            dbcc_size = (uint)sizeof(DEV_BROADCAST_DEVICEINTERFACE_W),
            dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
            dbcc_classguid = classGuid
        };
    }
}
