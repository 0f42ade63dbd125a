using SimOs.Core.Display;
using SimOs.Resources.Strings;

using System.Globalization;
using System.Text.RegularExpressions;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Arranges the children of a hub node against its authoritative external-port
/// table, used by the device-tree text export.
/// </summary>
internal static partial class UsbHubPortLayout
{
    /// <summary>
    /// Each port, in ascending port order, takes the first still-unused child that resolves to its
    /// number, so two children on one port leave the second orphaned. Output holds one slot per
    /// port followed by one per leftover child.
    /// </summary>
    internal static List<Slot<T>> Arrange<T>(
        IReadOnlyList<UsbHubPort> ports,
        IReadOnlyList<T> children,
        Func<T, uint?> addressOf,
        Func<T, string?> locationOf)
        where T : class
    {
        var unused = new List<T>(children);
        var slots = new List<Slot<T>>(ports.Count + children.Count);

        foreach (var port in ports.OrderBy(p => p.PortNumber))
        {
            // Resolved again per port, so this is ports times children calls; fine for hub-sized
            // lists.
            var match = unused.FindIndex(c => ResolvePortNumber(addressOf(c), locationOf(c)) == port.PortNumber);
            T? device = null;
            if (match >= 0)
            {
                device = unused[match];
                unused.RemoveAt(match);
            }

            slots.Add(new Slot<T>(port, device));
        }

        // Anything left over never resolved to a port this hub reports, so the
        // text adapter has no table to put it against and appends it unnumbered.
        foreach (var orphan in unused)
        {
            slots.Add(new Slot<T>(null, orphan));
        }

        return slots;
    }

    /// <summary>
    /// Resolves the hub port a child sits on: the device's own address when it
    /// has one, otherwise the <c>Port_#</c> number in its location information.
    /// </summary>
    internal static uint? ResolvePortNumber(uint? address, string? locationInfo)
    {
        if (address is { } fromDevice)
        {
            return fromDevice;
        }

        // Without an address and without location text there is nothing to resolve, and the child
        // ends up orphaned.
        if (string.IsNullOrEmpty(locationInfo))
        {
            return null;
        }

        // LocationInformation reports e.g. "Port_#0002.Hub_#0004" for the second
        // port of hub 4; Port_# carries the number the device tree text export
        // prints next to every port row.
        var match = LocationPortRegex().Match(locationInfo);
        // NumberStyles.None accepts digits only, so "0002" gives 2; a number that overflows uint
        // yields null instead of throwing.
        return match.Success && uint.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }

    // An empty port is fine, a connected port is only a warning when no device
    // node sits on it, and every other status is a fault.
    internal static bool IsWarning(UsbHubPort port, bool hasDevice) => port.Status switch
    {
        UsbPortConnectionStatus.NoDeviceConnected => false,
        UsbPortConnectionStatus.DeviceConnected => !hasDevice,
        _ => true,
    };

    /// <summary>
    /// <c>null</c> when a device sits on a port that reports no fault: the
    /// device row says all there is.
    /// </summary>
    internal static string? DescribeRow(UsbHubPort port, bool hasDevice)
    {
        // Every fault status describes itself whether or not a device node sits on the port.
        var desc = port.Status switch
        {
            UsbPortConnectionStatus.NoDeviceConnected => hasDevice ? null : DiagnosticsStrings.UsbPort_Empty,
            UsbPortConnectionStatus.DeviceConnected => hasDevice ? null : DiagnosticsStrings.UsbPort_NoDeviceNode,
            UsbPortConnectionStatus.DeviceFailedEnumeration => DiagnosticsStrings.UsbPort_FailedEnumeration,
            UsbPortConnectionStatus.DeviceCausedOvercurrent => DiagnosticsStrings.UsbPort_Overcurrent,
            UsbPortConnectionStatus.DeviceNotEnoughPower => DiagnosticsStrings.UsbPort_NotEnoughPower,
            UsbPortConnectionStatus.DeviceNotEnoughBandwidth => DiagnosticsStrings.UsbPort_NotEnoughBandwidth,
            UsbPortConnectionStatus.DeviceHubNestedTooDeeply => DiagnosticsStrings.UsbPort_NestedTooDeeply,
            UsbPortConnectionStatus.DeviceInLegacyHub => DiagnosticsStrings.UsbPort_LegacyHub,
            UsbPortConnectionStatus.DeviceEnumerating => DiagnosticsStrings.UsbPort_Enumerating,
            UsbPortConnectionStatus.DeviceReset => DiagnosticsStrings.UsbPort_Reset,
            _ => DiagnosticsStrings.UsbPort_GeneralFailure,
        };

        // Format receives the port number first and the description second.
        return desc is null ? null : string.Format(CultureInfo.CurrentCulture, DiagnosticsStrings.UsbPort_RowFormat, port.PortNumber, desc);
    }

    /// <summary>
    /// Case-insensitive so "port_#0002" matches too; only the first occurrence is used.
    /// </summary>
    [GeneratedRegex(@"Port_#(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex LocationPortRegex();

    internal readonly record struct Slot<T>(UsbHubPort? Port, T? Device)
        where T : class;
}
