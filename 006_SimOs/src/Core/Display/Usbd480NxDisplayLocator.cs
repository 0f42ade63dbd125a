using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Finds USBD480-NX monitors by correlating two views of the USB tree:
///
/// <list type="number">
///   <item>the display handler's own listing, via <c>--list-usbd480-nx</c>, which yields
///   the name, serial, port chain and width/height per monitor; and</item>
///   <item>a CfgMgr32 walk of every device node, which yields the device instance
///   id and its ancestry.</item>
/// </list>
///
/// The two are joined on the serial string. When the monitor has no serial the join
/// falls back to the logical USB port chain — the path of hub ports from the root hub
/// down to the monitor.
/// </summary>
/// <remarks>
/// The two enumerations are not taken in a single snapshot, so they can describe the bus
/// at slightly different moments. The results are reported to the caller unchanged, for
/// it to treat as a live hint rather than as immutable fact.
/// </remarks>
internal static class Usbd480NxDisplayLocator
{
    private const string HandlerFileName = "SimOS.DisplayHandler.exe";

    /// <summary>
    /// Bounds the listing call so discovery does not stall on a handler that hangs.
    /// </summary>
    private const int ListingTimeoutMs = 5000;

    /// <summary>
    /// Serialises listing runs, so two concurrent discoveries queue rather than overlap.
    /// </summary>
    private static readonly System.Threading.Lock ListingLock = new();

    /// <summary>
    /// Returns the USBD480-NX monitor connected under <paramref name="wheelHub"/>, or
    /// null when none is — which is also the outcome while the handler is absent.
    /// </summary>
    /// <param name="wheelHub">
    /// Device instance id of this device's own USB hub.
    /// </param>
    public static UsbTreeWalker.DisplayDeviceInfo? FindUnderHub(string wheelHub)
    {
        // No listing means no display can be identified, so the device tree walk is skipped.
        var listed = RunHandlerListing();
        if (listed.Count == 0)
        {
            return null;
        }

        var nodes = CmTreeEnumerator.EnumerateAll();
        return SelectUnderHub(Correlate(listed, nodes), nodes, wheelHub);
    }

    /// <summary>
    /// Returns every USBD480-NX monitor the handler lists, each paired with its USB
    /// controller where one could be matched.
    /// </summary>
    public static IReadOnlyList<UsbTreeWalker.DisplayDeviceInfo> FindAll()
    {
        var listed = RunHandlerListing();
        return listed.Count == 0
            ? Array.Empty<UsbTreeWalker.DisplayDeviceInfo>()
            : Correlate(listed, CmTreeEnumerator.EnumerateAll());
    }

    /// <summary>
    /// Joins the handler's listing with the CfgMgr32 device tree into display records.
    /// Split from <see cref="RunHandlerListing"/>/<see cref="CmTreeEnumerator"/> so the
    /// join can be tested with hand-built inputs.
    /// </summary>
    internal static IReadOnlyList<UsbTreeWalker.DisplayDeviceInfo> Correlate(
        IReadOnlyList<Usbd480NxListedDisplay> listed,
        IReadOnlyList<RawCmNode> nodes)
    {
        System.ArgumentNullException.ThrowIfNull(listed);
        System.ArgumentNullException.ThrowIfNull(nodes);

        // Nodes sharing a DevNode collapse to the first one, so the lookup never fails with a
        // duplicate key.
        var byDevNode = nodes
            .GroupBy(n => n.DevNode)
            .ToDictionary(g => g.Key, g => g.First());

        // Only USB device nodes are candidates. Interface nodes (&MI_), hubs and
        // composite children are left out, so one monitor cannot match more than
        // one node.
        var devices = nodes.Where(IsUsbDeviceNode).ToList();

        var results = new List<UsbTreeWalker.DisplayDeviceInfo>(listed.Count);
        foreach (var display in listed)
        {
            // A serial match is tried first; the port chain is used only when the serial is
            // missing or ambiguous. A listed display with no match is still returned, with zero
            // VID/PID and null ids.
            var match = MatchBySerial(display, devices) ?? MatchByPortChain(display, devices, byDevNode);
            // The parent hub is resolved only from a matched node; otherwise the parent stays
            // null.
            var parent = match is null ? null : (byDevNode.TryGetValue(match.ParentDevNode, out var p) ? p : null);
            results.Add(new UsbTreeWalker.DisplayDeviceInfo
            {
                DevicePath = display.UsbPath,
                DisplayType = UsbTreeWalker.DisplayType.Usbd480Nx,
                VendorId = match?.VendorId ?? 0,
                ProductId = match?.ProductId ?? 0,
                DeviceInstanceId = match?.DeviceInstanceId,
                SerialNumber = display.SerialNumber.Length > 0 ? display.SerialNumber : null,
                ParentHubInstanceId = match is null ? null : parent?.DeviceInstanceId,
                DeviceName = display.Name.Length > 0 ? display.Name : null,
                NativeWidth = display.Width,
                NativeHeight = display.Height,
                HasTouch = display.TouchType != Usbd480NxTouchType.None,
            });
        }

        return results;
    }

    /// <summary>
    /// Selects the display, if any, whose device node has <paramref name="wheelHub"/>
    /// among its ancestors. Separate from <see cref="Correlate"/> so the containment
    /// rule can be tested with hand-built inputs, exactly as is the join.
    /// </summary>
    internal static UsbTreeWalker.DisplayDeviceInfo? SelectUnderHub(
        IReadOnlyList<UsbTreeWalker.DisplayDeviceInfo> displays,
        IReadOnlyList<RawCmNode> nodes,
        string? wheelHub)
    {
        // A null or empty hub id selects nothing rather than matching every display.
        if (string.IsNullOrEmpty(wheelHub))
        {
            return null;
        }

        var byDevNode = nodes
            .GroupBy(n => n.DevNode)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var display in displays)
        {
            // A display without a matched instance id finds no node and is passed over.
            var node = nodes.FirstOrDefault(n => string.Equals(
                n.DeviceInstanceId,
                display.DeviceInstanceId,
                StringComparison.OrdinalIgnoreCase));
            // The first display found under the hub wins; any later ones are ignored.
            if (node is not null
                && Ancestors(node, byDevNode).Any(a => string.Equals(
                    a.DeviceInstanceId,
                    wheelHub,
                    StringComparison.OrdinalIgnoreCase)))
            {
                return display;
            }
        }

        return null;
    }

    private static bool IsUsbDeviceNode(RawCmNode node)
    {
        var deviceInstanceId = node.DeviceInstanceId;
        // Interface children (&MI_) share the device's serial, so keeping them would turn a unique
        // serial match into an ambiguous one.
        if (!deviceInstanceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)
            || deviceInstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return node.Kind is not (UsbNodeKind.RootHub or UsbNodeKind.Hub or UsbNodeKind.CompositeChild);
    }

    /// <summary>
    /// Joins on the serial, the last segment of the device instance id. A monitor
    /// that reports no serial falls through to <see cref="MatchByPortChain"/>.
    /// </summary>
    private static RawCmNode? MatchBySerial(Usbd480NxListedDisplay display, List<RawCmNode> devices)
    {
        if (display.SerialNumber.Length == 0)
        {
            return null;
        }

        var matches = devices.Where(n =>
        {
            var instanceId = n.DeviceInstanceId;
            // For example, from "USB\VID_xxxx&PID_yyyy\ABC123" the part after the last backslash,
            // "ABC123", is compared with the listed serial, ignoring case.
            var lastBackslash = instanceId.LastIndexOf('\\');
            return lastBackslash >= 0
                && string.Equals(instanceId[(lastBackslash + 1)..], display.SerialNumber, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        // Ambiguous answers are skipped rather than guessed.
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Joins on the logical USB port chain: the port on the root hub, then the port
    /// on each successive hub down to the device. Only a unique match is returned.
    /// </summary>
    private static RawCmNode? MatchByPortChain(
        Usbd480NxListedDisplay display,
        List<RawCmNode> devices,
        Dictionary<uint, RawCmNode> byDevNode)
    {
        var ports = display.PortChain;
        if (ports.Count == 0)
        {
            return null;
        }

        // Nodes whose chain cannot be built yield null and never match, so a partial chain cannot
        // stand in for a full one.
        var matches = devices.Where(n => PortChain(n, byDevNode) is { } chain && chain.SequenceEqual(ports)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// The logical port numbers from the root hub down to <paramref name="node"/>, root
    /// hub port first. Null when the chain breaks — a node without a port address, or
    /// whose parent is missing — so nothing is ever matched on a partial chain.
    /// </summary>
    private static List<uint>? PortChain(RawCmNode node, Dictionary<uint, RawCmNode> byDevNode)
    {
        var chain = new List<uint>();
        var current = node;
        // Capped at 16 levels so a cyclic or corrupt parent link cannot loop forever; reaching the
        // cap returns null.
        for (var depth = 0; depth < 16; depth++)
        {
            if (current.Address is not { } port || !byDevNode.TryGetValue(current.ParentDevNode, out var parent))
            {
                return null;
            }

            // Ports are prepended while walking upward, so the result is in root-first order; for
            // example, a device on port 3 of a hub that sits on root port 1 gives [1, 3].
            chain.Insert(0, port);
            // The root hub itself has no port, so the walk stops at the first parent that is the
            // root hub.
            if (parent.Kind == UsbNodeKind.RootHub)
            {
                return chain;
            }

            current = parent;
        }

        return null;
    }

    private static IEnumerable<RawCmNode> Ancestors(RawCmNode node, Dictionary<uint, RawCmNode> byDevNode)
    {
        var current = node;
        // A depth of 32 bounds the walk against parent cycles; it stops quietly at the first
        // parent that is not in the map.
        for (var depth = 0; depth < 32 && byDevNode.TryGetValue(current.ParentDevNode, out var parent); depth++)
        {
            yield return parent;
            current = parent;
        }
    }

    /// <returns>
    /// The records the handler reports, or an empty list when the handler is absent,
    /// the listing fails, exceeds its time budget, or emits nothing usable. Never throws.
    /// </returns>
    private static IReadOnlyList<Usbd480NxListedDisplay> RunHandlerListing()
    {
        var handlerPath = Path.Combine(AppContext.BaseDirectory, "display", HandlerFileName);
        if (!File.Exists(handlerPath))
        {
            return Array.Empty<Usbd480NxListedDisplay>();
        }

        // Held for the whole child run, so a hung handler can delay other callers by up to the
        // five-second timeout.
        lock (ListingLock)
        {
            try
            {
                using var process = new Process
                {
                    StartInfo =
                    {
                        FileName = handlerPath,
                        Arguments = "--list-usbd480-nx",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    },
                };

                process.Start();
                // Reading starts before the wait, so a full stdout pipe cannot block the child and
                // turn a normal exit into a timeout.
                var stdout = process.StandardOutput.ReadToEndAsync();
                // Drained and otherwise unused: an unread redirected stderr stream fills
                // its pipe buffer and blocks the child on its own write.
                process.StandardError.ReadToEndAsync();

                if (!process.WaitForExit(ListingTimeoutMs))
                {
                    // Killing the whole tree keeps no child of the handler running after the
                    // listing is given up.
                    process.Kill(entireProcessTree: true);
                    return Array.Empty<Usbd480NxListedDisplay>();
                }

                // Exit has already been seen, so this waits only for the remaining output to
                // drain.
                return Usbd480NxListing.Parse(stdout.GetAwaiter().GetResult());
            }
            catch
            {
                // Any failure, from starting, killing or parsing, is reported the same way as
                // having no monitors.
                return Array.Empty<Usbd480NxListedDisplay>();
            }
        }
    }
}
