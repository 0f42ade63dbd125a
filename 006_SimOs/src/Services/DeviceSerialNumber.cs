/*
 * Derives a Device identity for a USB adapter: the reported serial number when present, otherwise
 * a serial parsed from the adapter's USB tree path or, failing that, the device ID. Resolve calls
 * FromUsbNode, which turns each path node into an instance ID with ToDeviceInstanceId. Match
 * compares two identities case-insensitively, first in full and then in short form.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core;

namespace SimOs.Services;

/// <summary>
/// Resolves and normalizes SimOS Device identities across transports.
/// </summary>
public static class DeviceSerialNumber
{
    public static string? Resolve(IUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        var serialNumber = adapter.Device?.SerialNumber;
        if (!string.IsNullOrEmpty(serialNumber)) return serialNumber;

        var vendorId = adapter.Device?.VendorId;
        var productId = adapter.Device?.ProductId;
        // The tree path is tried before the device ID; both need vendor and product IDs.
        return FromUsbNode(adapter.UsbTreePath, vendorId, productId)
            ?? FromUsbNode(adapter.Device?.DeviceId, vendorId, productId);
    }

    public static string? ToShortForm(string? serialNumber)
    {
        try
        {
            return SimOsDeviceInteractionService.GetShortSerialFromUsb(serialNumber);
        }
        catch (FormatException)
        {
            // A serial that cannot be shortened is compared as it stands.
            return serialNumber;
        }
        catch (OverflowException)
        {
            return serialNumber;
        }
    }

    public static bool Match(string? rememberedSerialNumber,
        string? reportedSerialNumber)
    {
        // Null or empty never matches, not even another empty value.
        if (string.IsNullOrEmpty(rememberedSerialNumber)
            || string.IsNullOrEmpty(reportedSerialNumber))
        {
            return false;
        }

        return string.Equals(rememberedSerialNumber, reportedSerialNumber,
                StringComparison.OrdinalIgnoreCase)
            || string.Equals(ToShortForm(rememberedSerialNumber),
                ToShortForm(reportedSerialNumber), StringComparison.OrdinalIgnoreCase);
    }

    private static string? FromUsbNode(string? deviceIdOrTreePath,
        uint? vendorId, uint? productId)
    {
        if (string.IsNullOrEmpty(deviceIdOrTreePath)
            || vendorId is not { } vid
            || productId is not { } pid)
            return null;

        // Transport serials have no uniqueness guarantee. When a USB parent
        // exposes exactly one matching child, its PNP instance suffix is the
        // persistent SimOS Device identity that separates sibling hubs.
        var prefix = $@"USB\VID_{vid:X4}&PID_{pid:X4}\";
        string? serial = null;
        // Nodes are separated by " > ". With VID 0x1234 and PID 0x5678, the node
        // USB\VID_1234&PID_5678\AB12 yields AB12. A suffix containing '&' is skipped, and the last
        // matching node wins.
        foreach (var node in deviceIdOrTreePath.Split(
                     " > ", StringSplitOptions.RemoveEmptyEntries))
        {
            var deviceInstanceId = ToDeviceInstanceId(node);
            if (!deviceInstanceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var candidate = deviceInstanceId[prefix.Length..];
            // The second segment is the transport serial itself. Root, hub
            // and composite device-function nodes are not SimOS identities.
            if (candidate.Length > 0 && !candidate.Contains('&'))
                serial = candidate;
        }
        return serial;
    }

    private static string ToDeviceInstanceId(string devicePath)
    {
        // Only device-interface paths beginning \\?\ are converted; any other node is used
        // unchanged.
        if (!devicePath.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            return devicePath;
        var instance = devicePath[4..];
        // \\?\USB#VID_1234&PID_5678#AB12#{...} drops the prefix and the trailing #{...} interface
        // class, then turns '#' into '\', giving USB\VID_1234&PID_5678\AB12.
        var separator = instance.LastIndexOf("#{", StringComparison.Ordinal);
        if (separator > 0) instance = instance[..separator];
        return instance.Replace('#', '\\');
    }
}
