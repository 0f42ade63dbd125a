using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Foundation;

namespace SimOs.Core.Display;

/// <summary>
/// One present PnP device node with the registry properties the USB tree readers use.
/// </summary>
public sealed record RawCmNode
{
    public required uint DevNode { get; init; }
    /// <summary>0 when the node has no parent (the root).</summary>
    public uint ParentDevNode { get; init; }
    public required string DeviceInstanceId { get; init; }
    public string? Description { get; init; }
    public string? BusReportedDescription { get; init; }
    public string? ServiceName { get; init; }
    public string? DeviceClass { get; init; }
    public string? DriverName { get; init; }
    public string? LocationInfo { get; init; }
    public string? Manufacturer { get; init; }
    public uint? Address { get; init; }
    public ushort VendorId { get; init; }
    public ushort ProductId { get; init; }
    public UsbNodeKind Kind { get; init; }
}

/// <summary>
/// Lists every present device node through SetupAPI and cfgmgr32 and classifies the USB ones.
/// </summary>
public static class CmTreeEnumerator
{
    // DIGCF_ALLCLASSES and the SPDRP_* registry properties of setupapi.h that this reader asks for.
    private const SETUP_DI_GET_CLASS_DEVS_FLAGS DigcfAllClasses = (SETUP_DI_GET_CLASS_DEVS_FLAGS)0x00000004;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpDeviceDesc = (SETUP_DI_REGISTRY_PROPERTY)0x00;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpService = (SETUP_DI_REGISTRY_PROPERTY)0x04;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpClass = (SETUP_DI_REGISTRY_PROPERTY)0x07;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpDriver = (SETUP_DI_REGISTRY_PROPERTY)0x09;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpMfg = (SETUP_DI_REGISTRY_PROPERTY)0x0B;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpLocationInformation = (SETUP_DI_REGISTRY_PROPERTY)0x0D;
    private const SETUP_DI_REGISTRY_PROPERTY SpdrpAddress = (SETUP_DI_REGISTRY_PROPERTY)0x1C;

    /// <summary>All present device nodes; an empty list when the set cannot be opened.</summary>
    public static unsafe List<RawCmNode> EnumerateAll()
    {
        List<RawCmNode> nodes = [];
        using SetupDiDestroyDeviceInfoListSafeHandle set = PInvoke.SetupDiGetClassDevs(
            null, null, default, DigcfAllClasses | SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_PRESENT);
        if (set.IsInvalid)
        {
            return nodes;
        }

        HDEVINFO hSet = (HDEVINFO)set.DangerousGetHandle();
        SP_DEVINFO_DATA data = new() { cbSize = (uint)sizeof(SP_DEVINFO_DATA) };
        for (uint i = 0; PInvoke.SetupDiEnumDeviceInfo(set, i, ref data); i++)
        {
            string? id = ReadDeviceId(data.DevInst);
            if (id is null)
            {
                continue;
            }

            string? service = ReadString(hSet, &data, SpdrpService);
            string? deviceClass = ReadString(hSet, &data, SpdrpClass);
            TryParseVidPid(id, out ushort vendorId, out ushort productId);
            nodes.Add(new RawCmNode
            {
                DevNode = data.DevInst,
                ParentDevNode = PInvoke.CM_Get_Parent(out uint parent, data.DevInst, 0) == CONFIGRET.CR_SUCCESS ? parent : 0,
                DeviceInstanceId = id,
                Description = ReadString(hSet, &data, SpdrpDeviceDesc),
                ServiceName = service,
                DeviceClass = deviceClass,
                DriverName = ReadString(hSet, &data, SpdrpDriver),
                LocationInfo = ReadString(hSet, &data, SpdrpLocationInformation),
                Manufacturer = ReadString(hSet, &data, SpdrpMfg),
                Address = ReadUInt32(hSet, &data, SpdrpAddress),
                VendorId = vendorId,
                ProductId = productId,
                Kind = Classify(id, deviceClass, service),
            });
        }

        return nodes;
    }

    /// <summary>The setup class name of a device node, e.g. "USB"; null when absent.</summary>
    public static string? ReadDeviceClass(uint devNode) => Find(devNode)?.DeviceClass;

    /// <summary>The service (driver) name of a device node; null when absent.</summary>
    public static string? ReadServiceName(uint devNode) => Find(devNode)?.ServiceName;

    /// <summary>Reads the hex VID_xxxx and PID_xxxx parts of an instance id or device path.</summary>
    public static bool TryParseVidPid(string text, out ushort vendorId, out ushort productId)
    {
        vendorId = 0;
        productId = 0;
        int v = text.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
        int p = text.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
        return v >= 0 && p >= 0 && v + 8 <= text.Length && p + 8 <= text.Length
            && ushort.TryParse(text.AsSpan(v + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vendorId)
            && ushort.TryParse(text.AsSpan(p + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out productId);
    }

    private static RawCmNode? Find(uint devNode) => EnumerateAll().Find(n => n.DevNode == devNode);

    private static UsbNodeKind Classify(string id, string? deviceClass, string? service)
    {
        bool usbClass = string.Equals(deviceClass, "USB", StringComparison.OrdinalIgnoreCase);
        if (!id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
        {
            // A USB-class node outside the USB enumerator is a host controller (PCI\...).
            return usbClass ? UsbNodeKind.HostController : UsbNodeKind.Other;
        }

        if (id.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase)) return UsbNodeKind.RootHub;
        if (id.Contains("&MI_", StringComparison.OrdinalIgnoreCase)) return UsbNodeKind.CompositeChild;
        if (usbClass && service?.Contains("hub", StringComparison.OrdinalIgnoreCase) == true) return UsbNodeKind.Hub;
        return UsbNodeKind.UsbDevice;
    }

    private static unsafe string? ReadDeviceId(uint devNode)
    {
        char* buffer = stackalloc char[512];
        return PInvoke.CM_Get_Device_IDW(devNode, buffer, 512, 0) == CONFIGRET.CR_SUCCESS
            ? new string(buffer)
            : null;
    }

    private static unsafe string? ReadString(HDEVINFO set, SP_DEVINFO_DATA* data, SETUP_DI_REGISTRY_PROPERTY property)
    {
        byte* buffer = stackalloc byte[1024];
        uint type;
        uint size;
        if (!PInvoke.SetupDiGetDeviceRegistryProperty(set, data, property, &type, buffer, 1022, &size))
        {
            return null;
        }

        // REG_SZ or the first string of a REG_MULTI_SZ; terminated here in case the value was not.
        buffer[Math.Min(size, 1022u)] = 0;
        buffer[Math.Min(size, 1022u) + 1] = 0;
        string value = new((char*)buffer);
        return value.Length == 0 ? null : value;
    }

    private static unsafe uint? ReadUInt32(HDEVINFO set, SP_DEVINFO_DATA* data, SETUP_DI_REGISTRY_PROPERTY property)
    {
        uint value;
        uint type;
        uint size;
        return PInvoke.SetupDiGetDeviceRegistryProperty(set, data, property, &type, (byte*)&value, sizeof(uint), &size)
            ? value
            : null;
    }
}
