using System.Collections.Concurrent;
using System.Linq;
using SimOs.Core;
using SimOs.Core.Display;
using SimOs.Models.Data;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices;

/// <summary>
/// One remapper bridge on the USB tree.
/// </summary>
/// <remarks>
/// What the device reports of itself: vendor and product id, product name and
/// serial number.
/// </remarks>
public sealed record RemapperBridgeDevice(
    int VendorId, int ProductId, string ProductName, string? SerialNumber);

/// <summary>
/// Whether a remapper bridge is plugged in.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IRemapperBridgePresence))]
public sealed class RemapperBridgePresence : IRemapperBridgePresence
{
    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <inheritdoc />
    public Task<IReadOnlyList<RemapperBridgeDevice>> FindAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Select(UsbTreeWalker.GetFullUsbTree()), cancellationToken);

    /// <remarks>
    /// Internal rather than private so tests can drive the selection against a
    /// captured tree without touching hardware.
    /// </remarks>
    internal static IReadOnlyList<RemapperBridgeDevice> Select(IEnumerable<UsbTreeWalker.UsbTreeNode> nodes)
    {
        var found = new List<RemapperBridgeDevice>();
        // Only device nodes count; hubs and other node kinds are skipped even when their ids would
        // match.
        found.AddRange(nodes
            .Where(node => node.Kind == UsbNodeKind.UsbDevice
                && RemapperBridgeIdentity.IsBridge((int)node.VendorId, (int)node.ProductId))
            .Select(node => new RemapperBridgeDevice(
                (int)node.VendorId,
                (int)node.ProductId,
                node.BusReportedDescription ?? node.Description,
                SerialOf(node.DeviceInstanceId))));

        return [.. found];
    }

    /// <summary>
    /// The serial number a bridge instance ID carries as its final segment.
    /// </summary>
    private static string? SerialOf(string deviceInstanceId)
    {
        var separator = deviceInstanceId.LastIndexOf('\\');
        // The result is null when there is no backslash or the id ends with one, so an empty
        // serial is never returned.
        return separator < 0 || separator >= deviceInstanceId.Length - 1
            ? null
            : deviceInstanceId[(separator + 1)..];
    }
}
