/*
 * Renders a USB tree snapshot as indented text: a header, then every root node and its
 * descendants, each with detail lines. Export indexes nodes by instance ID and groups them under
 * their parent ID, ignoring case. It then calls WriteNode recursively from each root. A node with
 * a hub port table has its children placed against that table through UsbHubPortLayout, and an
 * empty port is written by WritePortRow. ComputePortAddress walks parent links through the same
 * index to build a dotted port path.
 */
using SimOs.Core.Display;
using SimOs.Core.Diagnostics.Models;
using System.Text;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Provides functionality to export a USB tree snapshot to a human-readable text format.
/// </summary>
public static class UsbTreeTextExporter
{
    /// <summary>
    /// Converts a USB tree snapshot to a human-readable text string.
    /// </summary>
    public static string Export(UsbTreeSnapshot snapshot)
    {
        var sb = new StringBuilder()
            .AppendLine($"USB Device Tree Snapshot: {snapshot.HostName}")
            .AppendLine($"Captured: {snapshot.CapturedAt:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"Schema: {snapshot.SchemaVersion}")
            .AppendLine(new string('=', 80))
            .AppendLine();

        // Build parent-to-children lookup
        var childrenByParent = new Dictionary<string, List<UsbTreeSnapshotNode>>(StringComparer.OrdinalIgnoreCase);
        // Only ComputePortAddress reads this index. With a duplicate ID the later node wins here,
        // but both still appear in roots or in a children list.
        var nodesById = new Dictionary<string, UsbTreeSnapshotNode>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<UsbTreeSnapshotNode>();

        foreach (var node in snapshot.Nodes)
        {
            nodesById[node.DeviceInstanceId] = node;
            // A null or empty parent ID makes a node a root.
            if (string.IsNullOrEmpty(node.ParentDeviceInstanceId))
            {
                roots.Add(node);
            }
            else
            {
                if (!childrenByParent.TryGetValue(node.ParentDeviceInstanceId, out var siblings))
                {
                    siblings = [];
                    childrenByParent[node.ParentDeviceInstanceId] = siblings;
                }
                siblings.Add(node);
            }
        }

        // Write the tree
        foreach (var root in roots)
        {
            // At indent 0 the connector is empty, so isLast has no visible effect on a root line.
            WriteNode(sb, root, childrenByParent, nodesById, 0, isLast: true);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports a USB tree snapshot to a file asynchronously.
    /// </summary>
    public static async Task ExportToFileAsync(
        UsbTreeSnapshot snapshot,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The whole text is built in memory before anything is written.
        var text = Export(snapshot);
        await File.WriteAllTextAsync(filePath, text, cancellationToken);
    }

    /// <summary>
    /// Writes one node line and its detail lines, then recurses into its children. portStatus is
    /// passed only by a parent's port-table branch, for a seated device on a faulted port.
    /// </summary>
    private static void WriteNode(
        StringBuilder sb,
        UsbTreeSnapshotNode node,
        Dictionary<string, List<UsbTreeSnapshotNode>> childrenLookup,
        Dictionary<string, UsbTreeSnapshotNode> nodesById,
        int indent,
        bool isLast,
        string? portStatus = null)
    {
        // Connector
        var connector = indent == 0 ? string.Empty : new string(' ', (indent - 1) * 3) + (isLast ? " \\-" : " |-");

        // Prefix label
        var prefix = node.Kind switch
        {
            "HostController" => "[Host Controller]",
            "RootHub" => "[Root Hub]",
            "Hub" => "[Hub]",
            "CompositeChild" => "[Interface]",
            _ => string.Empty
        };

        var description = node.Description ?? "Unknown Device";
        var ixtadorMark = node.IsIxtadorDevice ? " *IXTADOR*" : string.Empty;

        sb.Append(connector);
        if (!string.IsNullOrEmpty(prefix)) sb.Append($" {prefix}");
        sb.Append($" {description}");
        
        // VID/PID appear when either is nonzero. VendorId 0x46D with ProductId 0 prints "(VID_046D
        // PID_0000)".
        if (node.VendorId != 0 || node.ProductId != 0)
        {
            sb.Append($"  (VID_{node.VendorId:X4} PID_{node.ProductId:X4})");
        }
        sb.AppendLine(ixtadorMark);

        // Details indent
        var detailIndent = indent == 0 ? "  " : new string(' ', indent * 3) + "  ";

        // The bus-reported name is shown only when it differs from Description, ignoring case.
        if (!string.IsNullOrEmpty(node.BusReportedDescription) &&
            !string.Equals(node.BusReportedDescription, node.Description, StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine($"{detailIndent}Bus Reported: {node.BusReportedDescription}");
        }

        if (!string.IsNullOrEmpty(node.DeviceClass))
        {
            sb.AppendLine($"{detailIndent}Class: {node.DeviceClass}");
        }

        if (!string.IsNullOrEmpty(node.Manufacturer))
        {
            sb.AppendLine($"{detailIndent}Manufacturer: {node.Manufacturer}");
        }

        // Physical port address
        var portAddr = ComputePortAddress(node, nodesById);
        if (!string.IsNullOrEmpty(portAddr))
        {
            sb.AppendLine($"{detailIndent}Port Address: {portAddr}");
        }

        if (!string.IsNullOrEmpty(node.DriverName))
        {
            sb.AppendLine($"{detailIndent}Driver: {node.DriverName}");
        }

        if (!string.IsNullOrEmpty(node.LocationInfo))
        {
            sb.AppendLine($"{detailIndent}Location: {node.LocationInfo}");
        }

        sb.AppendLine($"{detailIndent}Device ID: {node.DeviceInstanceId}");

        if (!string.IsNullOrEmpty(portStatus))
        {
            sb.AppendLine($"{detailIndent}Port Status: {portStatus}");
        }

        childrenLookup.TryGetValue(node.DeviceInstanceId, out var children);
        // A leaf gets an empty list, so neither child loop below runs.
        children ??= [];

        if (node.HubPorts is null)
        {
            // No port table for this node: its children are written in
            // enumeration order without port rows.
            for (var i = 0; i < children.Count; i++)
            {
                WriteNode(sb, children[i], childrenLookup, nodesById, indent + 1, i == children.Count - 1);
            }

            return;
        }

        // The hub's own port table is the authority on which is which. Seated
        // children are written inside their port's row; empty ports get a row
        // of their own, and children that match no port follow unnumbered.
        var slots = UsbHubPortLayout.Arrange(
            node.HubPorts,
            children,
            c => c.Address,
            c => c.LocationInfo);

        // Slots come in port-number order, followed by children that matched no port. The last
        // slot draws the closing connector.
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            var lastInLevel = i == slots.Count - 1;

            if (slot.Device is not null)
            {
                // IsWarning is false for DeviceConnected with a device present, so only fault
                // statuses such as overcurrent produce a status line. Unnumbered slots have no
                // port and get no status.
                var status = slot.Port is { } port && UsbHubPortLayout.IsWarning(port, true)
                    ? UsbHubPortLayout.DescribeRow(port, true)
                    : null;
                WriteNode(sb, slot.Device, childrenLookup, nodesById, indent + 1, lastInLevel, status);
            }
            else
            {

                // An empty Device only arises from a port slot, because leftover children always
                // carry a device. Port is therefore set here.
                WritePortRow(sb, slot.Port, indent + 1, lastInLevel);
            }
        }
    }

    /// <summary>
    /// Uses the same connector shape as WriteNode at this indent. DescribeRow with hasDevice false
    /// returns text for every status, either "empty" or "no device node" for the two normal ones.
    /// </summary>
    private static void WritePortRow(StringBuilder sb, UsbHubPort port, int indent, bool isLast)
    {
        sb.Append(new string(' ', (indent - 1) * 3))
          .Append(isLast ? " \\-" : " |-")
          .Append(' ')
          .Append(UsbHubPortLayout.DescribeRow(port, false));

        if (port.VendorId != 0 || port.ProductId != 0)
        {
            sb.Append($"  (VID_{port.VendorId:X4} PID_{port.ProductId:X4})");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Climbs from the node toward the host controller, collecting each Address on the way, then
    /// reverses the list. For example, a device at address 3 under a hub at 2, under a root hub
    /// without an address, gives [3, 2] and then "2.3".
    /// </summary>
    private static string? ComputePortAddress(UsbTreeSnapshotNode node, Dictionary<string, UsbTreeSnapshotNode> nodesById)
    {
        // A host controller has no port address of its own.
        if (string.Equals(node.Kind, "HostController", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = new List<uint>();
        UsbTreeSnapshotNode? current = node;
        var reachedHost = false;

        while (current is not null)
        {
            if (string.Equals(current.Kind, "HostController", StringComparison.OrdinalIgnoreCase))
            {
                reachedHost = true;
                break;
            }

            if (current.Address.HasValue)
            {
                path.Add(current.Address.Value);
            }

            // A null parent ends the walk as though the top was reached. An empty parent ID
            // instead fails the lookup below.
            if (current.ParentDeviceInstanceId is null)
            {
                reachedHost = true;
                break;
            }

            // A parent ID that is absent from the snapshot breaks the chain, so reachedHost stays
            // false and no address is printed.
            if (!nodesById.TryGetValue(current.ParentDeviceInstanceId, out current))
            {
                break;
            }
        }

        // A chain that reached the top but contained no addresses also prints nothing.
        if (!reachedHost || path.Count == 0)
        {
            return null;
        }

        path.Reverse();
        return string.Join('.', path);
    }
}
