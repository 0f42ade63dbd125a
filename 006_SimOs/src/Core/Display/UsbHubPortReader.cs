using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.Usb;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.IO;

namespace SimOs.Core.Display;

/// <summary>
/// A downstream port on a USB hub, with its connection status and, when the hub
/// reported a device descriptor, its VID/PID.
/// </summary>
public sealed record UsbHubPort
{
    /// <summary>1-based logical port number.</summary>
    public required uint PortNumber { get; init; }

    public required UsbPortConnectionStatus Status { get; init; }

    /// <summary>
    /// Zero when no device descriptor was reported.
    /// </summary>
    public ushort VendorId { get; init; }

    /// <summary>Zero when no device descriptor was reported.</summary>
    public ushort ProductId { get; init; }

    /// <summary>Connection speed, as the driver reports it. Null when nothing is attached.</summary>
    public int? Speed { get; init; }
}

/// <summary>
/// Enumerates a hub's downstream ports — every port the hub reports — rather than only
/// the devices that happen to be enumerated on them.
///
/// <para>Port count comes from <c>IOCTL_USB_GET_NODE_INFORMATION</c>, which reports the
/// hub's own <c>bNumberOfPorts</c>. Each port's state comes from
/// <c>IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX</c>. Neither query resets a port.</para>
/// </summary>
internal static class UsbHubPortReader
{
    // Large enough for USB_NODE_CONNECTION_INFORMATION_EX.
    private const int ConnectionBufferSize = 512;

    /// <summary>
    /// Requesting write access on the hub handle is what the hub IOCTLs used below require.
    /// </summary>
    private const uint GenericWrite = 0x40000000;

    /// <param name="hubInstanceId">Device instance id of the hub.</param>
    /// <returns>The hub's ports in order, or null when the hub could not be opened.</returns>
    internal static List<UsbHubPort>? Read(string hubInstanceId)
    {
        var interfacePath = GetHubInterfacePath(hubInstanceId);
        if (interfacePath is null)
        {
            return null;
        }

        using var handle = PInvoke.CreateFile(
            interfacePath,
            GenericWrite,
            FILE_SHARE_MODE.FILE_SHARE_WRITE,
            null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            FILE_FLAGS_AND_ATTRIBUTES.SECURITY_ANONYMOUS,
            null);

        if (handle.IsInvalid)
        {
            return null;
        }

        var portCount = ReadPortCount(handle);
        // A failed query gives 0 and counts as "could not be opened"; a hub that reports zero
        // ports also gives null rather than an empty list.
        if (portCount <= 0)
        {
            return null;
        }

        var ports = new List<UsbHubPort>(portCount);
        // Ports are 1-based, matching the ConnectionIndex the IOCTL expects.
        for (uint portNumber = 1; portNumber <= portCount; portNumber++)
        {
            ports.Add(ReadPort(handle, portNumber));
        }

        return ports;
    }

    /// <returns>
    /// The hub's device interface path, or null when the device exposes no hub interface.
    /// </returns>
    private static unsafe string? GetHubInterfacePath(string hubInstanceId)
    {
        var hubGuid = PInvoke.GUID_DEVINTERFACE_USB_HUB;

        fixed (char* deviceId = hubInstanceId)
        {
            uint listLength = 0;
            // A size of 1 or less holds only the final terminator, meaning there is no interface.
            if (PInvoke.CM_Get_Device_Interface_List_Size(
                    &listLength,
                    &hubGuid,
                    new PWSTR(deviceId),
                    CM_GET_DEVICE_INTERFACE_LIST_FLAGS.CM_GET_DEVICE_INTERFACE_LIST_PRESENT) != 0
                || listLength <= 1)
            {
                return null;
            }

            var buffer = new char[listLength];
            fixed (char* pBuffer = buffer)
            {
                if (PInvoke.CM_Get_Device_Interface_List(
                        &hubGuid,
                        new PWSTR(deviceId),
                        new PZZWSTR(pBuffer),
                        listLength,
                        CM_GET_DEVICE_INTERFACE_LIST_FLAGS.CM_GET_DEVICE_INTERFACE_LIST_PRESENT) != 0)
                {
                    return null;
                }
            }

            // A multi-sz: the first string is this hub's interface.
            var terminator = Array.IndexOf(buffer, '\0');
            // A buffer that starts with a terminator holds an empty first string, which is treated
            // as no interface.
            return terminator > 0 ? new string(buffer, 0, terminator) : null;
        }
    }

    private static unsafe int ReadPortCount(SafeFileHandle handle)
    {
        var info = default(USB_NODE_INFORMATION);
        uint returned = 0;

        if (!PInvoke.DeviceIoControl(
                (HANDLE)handle.DangerousGetHandle(),
                (uint)PInvoke.IOCTL_USB_GET_NODE_INFORMATION,
                &info,
                (uint)sizeof(USB_NODE_INFORMATION),
                &info,
                (uint)sizeof(USB_NODE_INFORMATION),
                &returned,
                null))
        {
            return 0;
        }

        // Only the hub descriptor arm of the union is read; it holds a byte, so the count is 0 to
        // 255.
        return info.u.HubInformation.HubDescriptor.bNumberOfPorts;
    }

    private static unsafe UsbHubPort ReadPort(SafeFileHandle handle, uint portNumber)
    {
        // The IOCTL sizes its input and output from the caller's buffer, so a zeroed
        // stack buffer of fixed size is used for both.
        Span<byte> buffer = stackalloc byte[ConnectionBufferSize];
        buffer.Clear();

        fixed (byte* pBuffer = buffer)
        {
            var info = (USB_NODE_CONNECTION_INFORMATION_EX*)pBuffer;
            // The port index is the only input field; the rest of the buffer is filled as output.
            info->ConnectionIndex = portNumber;

            uint returned = 0;
            if (!PInvoke.DeviceIoControl(
                    (HANDLE)handle.DangerousGetHandle(),
                    (uint)PInvoke.IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX,
                    pBuffer,
                    (uint)buffer.Length,
                    pBuffer,
                    (uint)buffer.Length,
                    &returned,
                    null))
            {
                // A port that fails the query is still listed, so the list stays one entry per
                // port in order.
                return new UsbHubPort
                {
                    PortNumber = portNumber,
                    Status = UsbPortConnectionStatus.DeviceGeneralFailure,
                };
            }

            var status = (UsbPortConnectionStatus)info->ConnectionStatus;
            // A bLength of zero means the hub reported no device descriptor, so the VID and PID
            // are left at zero.
            var descriptorPresent = info->DeviceDescriptor.bLength != 0;
            return new UsbHubPort
            {
                PortNumber = portNumber,
                Status = Enum.IsDefined(status) ? status : UsbPortConnectionStatus.DeviceGeneralFailure,
                VendorId = descriptorPresent ? info->DeviceDescriptor.idVendor : (ushort)0,
                ProductId = descriptorPresent ? info->DeviceDescriptor.idProduct : (ushort)0,
                Speed = status == UsbPortConnectionStatus.NoDeviceConnected ? null : info->Speed,
            };
        }
    }
}
