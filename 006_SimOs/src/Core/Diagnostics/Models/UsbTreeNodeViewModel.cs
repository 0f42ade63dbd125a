using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Diagnostics.UsbIds;
using SimOs.Core.Display;
using static SimOs.Core.Display.UsbTreeWalker;

namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// ViewModel for a USB device node in the tree, bridging <see cref="UsbTreeNode"/>
/// (or its persisted <see cref="UsbTreeSnapshotNode"/> form) to the XAML UI.
/// </summary>
/// <remarks>
/// <para>
/// <b>IXTADOR highlight logic.</b> Every node with a known IXTADOR Vendor ID is marked
/// as <see cref="IsIxtadorDevice"/>. After the full tree is built in
/// <see cref="AssembleHierarchy"/>, each IXTADOR node's ancestor chain is walked using
/// <see cref="ParentDeviceInstanceId"/> and <see cref="IsIxtadorAncestor"/> is set on every
/// ancestor. The combined predicate
/// <see cref="ShouldHighlight"/> is <c>IsIxtadorDevice || IsIxtadorAncestor</c>.
/// </para>
/// <para>
/// <b>Auto-expand / collapse policy.</b>
/// When at least one node in the tree has <see cref="ShouldHighlight"/> = <c>true</c>:
/// all highlighted nodes are expanded; all non-highlighted nodes are collapsed.
/// When no IXTADOR device is present: all nodes are expanded.
/// </para>
/// </remarks>
public partial class UsbTreeNodeViewModel : ObservableObject
{
    // ------------------------------------------------------------------
    // Raw node fields
    // ------------------------------------------------------------------

    public string DeviceInstanceId { get; }
    public string Description { get; }
    /// <summary>Bus-enumerated model name (reg <c>DeviceDesc</c>). Preferred over <see cref="Description"/> when non-empty.</summary>
    public string? BusReportedDescription { get; }
    public string? ServiceName { get; }
    public string? DeviceClass { get; }
    public string? DriverName { get; }
    public string? LocationInfo { get; }
    public ushort VendorId { get; }
    public ushort ProductId { get; }
    public string VidPidDisplay { get; }
    public bool IsHub { get; }

    // ------------------------------------------------------------------
    // IXTADOR highlight flags
    // ------------------------------------------------------------------

    /// <summary>True when this node's VID matches a known IXTADOR Vendor ID constant.</summary>
    public bool IsIxtadorDevice { get; }

    /// <summary>True when this node is an ancestor of at least one <see cref="IsIxtadorDevice"/> node.</summary>
    public bool IsIxtadorAncestor { get; private set; }

    /// <summary>
    /// Combined highlight predicate: <c>IsIxtadorDevice || IsIxtadorAncestor</c>.
    /// Always <c>false</c> when no IXTADOR device is present in the tree.
    /// </summary>
    public bool ShouldHighlight => IsIxtadorDevice || IsIxtadorAncestor;

    /// <summary>
    /// Friendly name shown in the tree/diagnostics panel. Prefers the
    /// bus-enumerated model name (<c>DeviceDesc</c>) when present and distinct
    /// from <see cref="Description"/>; otherwise falls back to
    /// <see cref="Description"/>.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(BusReportedDescription) &&
        !string.Equals(BusReportedDescription, Description, StringComparison.OrdinalIgnoreCase)
            ? BusReportedDescription
            : Description;

    // ------------------------------------------------------------------
    // Graphical-tree fields
    // ------------------------------------------------------------------

    /// <summary>Stable classification from <see cref="UsbTreeSnapshotNode.Kind"/>.</summary>
    public UsbNodeKind Kind { get; }

    /// <summary>
    /// Human-readable manufacturer/vendor string. May be <c>null</c> when the
    /// bus driver could not resolve a friendly name.
    /// </summary>
    public string? Manufacturer { get; }

    /// <summary>
    /// PnP address within the parent hub. Used to compute dotted-decimal
    /// <see cref="PortAddress"/>.
    /// </summary>
    public uint? Address { get; }

    /// <summary>
    /// Dotted-decimal path from controller to this node, e.g. <c>"3.2.1"</c>.
    /// </summary>
    public string? PortAddress { get; private set; }

    /// <summary>
    /// Physical ports reported by this hub, or <c>null</c> when
    /// unavailable.
    /// </summary>
    public IReadOnlyList<UsbHubPort>? HubPorts { get; }

    /// <summary>
    /// True when this child view model is a placeholder representing a
    /// physical hub port rather than an actual USB device.
    /// </summary>
    public bool IsPortPlaceholder { get; private set; }

    /// <summary>True when this port placeholder corresponds to an empty port.</summary>
    public bool IsPortEmpty { get; private set; }

    /// <summary>True when the port represents a hardware problem
    /// (connection fault, over-current). Drives a diagnostic visual cue.</summary>
    public bool IsPortWarning { get; private set; }

    /// <summary>
    /// Human-readable status string for ports with a warning
    /// (e.g. "Over-Current"). Empty for other nodes.
    /// </summary>
    public string? PortStatusText { get; private set; }

    /// <summary>Known IXTADOR Vendor IDs.</summary>
    internal static readonly ushort[] IxtadorVendorIds = [0x35F9, 0xC872, 0x1209, 0x04D8, 0x0483];

    /// <summary>
    /// Manufacturer name: the Windows-reported manufacturer when trustworthy,
    /// else the USB-IF database entry for the vendor ID, else <c>null</c>.
    /// </summary>
    public string? ResolvedManufacturer { get; }

    /// <summary>Which lookup path supplied <see cref="ResolvedManufacturer"/>.</summary>
    public ManufacturerSource ManufacturerSource { get; }

    /// <summary>
    /// UI label surfaced only when <see cref="ResolvedManufacturer"/> came from
    /// the USB-IF database. XAML binds this string so the presenter stays pure.
    /// </summary>
    public string ManufacturerSourceHint => ManufacturerSource == ManufacturerSource.UsbIds
        ? "  (USB-IF)"
        : string.Empty;

    // ------------------------------------------------------------------
    // Search predicate (UI-time only)
    // ------------------------------------------------------------------

    /// <summary>True when this node matches the active search term.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearchRelevant))]
    public partial bool IsSearchMatch { get; set; }

    /// <summary>True when this node is an ancestor of a search-matching node (so the path to the match stays visible while the rest of the branch is hidden).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearchRelevant))]
    public partial bool IsSearchAncestor { get; set; }

    /// <summary>True when this node should remain visible (or trigger a branch expansion) under the active search term — either a match or an ancestor of one.</summary>
    public bool IsSearchRelevant => IsSearchMatch || IsSearchAncestor;

    // ------------------------------------------------------------------
    // Expand/collapse state
    // ------------------------------------------------------------------

    /// <summary>
    /// Expand/collapse state. Set by the auto-expand policy.
    /// </summary>
    [ObservableProperty] public partial bool IsExpanded { get; set; } = true;

    // ------------------------------------------------------------------
    // Children
    // ------------------------------------------------------------------

    public ObservableCollection<UsbTreeNodeViewModel> Children { get; } = new();

    /// <summary>
    /// Human-readable label for the presentation role defined by
    /// <see cref="Kind"/>.
    /// </summary>
    public string NodeKindDisplay { get; }

    /// <summary>instance ID of the parent node, or <c>null</c> for root nodes.</summary>
    public string? ParentDeviceInstanceId { get; }

    // ------------------------------------------------------------------
    // Constructors
    // ------------------------------------------------------------------

    public UsbTreeNodeViewModel(
        UsbTreeNode node,
        UsbIdsLookupService? lookupService = null)
    {
        DeviceInstanceId = node.DeviceInstanceId;
        Description = node.Description ?? "Unknown Device";
        BusReportedDescription = node.BusReportedDescription;
        ServiceName = node.ServiceName;
        DeviceClass = node.DeviceClass;
        DriverName = node.DriverName;
        LocationInfo = node.LocationInfo;
        VendorId = node.VendorId;
        ProductId = node.ProductId;
        IsHub = node.IsHub;
        Kind = node.Kind;
        ParentDeviceInstanceId = node.ParentDeviceInstanceId;
        // A live node is matched against IxtadorVendorIds here. The snapshot constructor instead
        // uses the flag stored in the snapshot.
        IsIxtadorDevice = Array.Exists(IxtadorVendorIds, vid => vid == node.VendorId);
        Manufacturer = node.Manufacturer;
        Address = node.Address;
        HubPorts = node.HubPorts;
        // VID and PID are shown as four-digit uppercase hex, e.g. VID_04D8 PID_000A. When both are
        // zero, the text is empty.
        VidPidDisplay = node.VendorId != 0 || node.ProductId != 0
            ? $"VID_{node.VendorId:X4} PID_{node.ProductId:X4}"
            : string.Empty;
        NodeKindDisplay = ResolveKindDisplay(node.Kind);
        (ResolvedManufacturer, ManufacturerSource) = ResolveManufacturer(node.Manufacturer, node.VendorId, lookupService);
    }

    public UsbTreeNodeViewModel(UsbTreeSnapshotNode snapshot, UsbIdsLookupService? lookupService = null)
    {
        DeviceInstanceId = snapshot.DeviceInstanceId;
        Description = snapshot.Description ?? "Unknown Device";
        BusReportedDescription = snapshot.BusReportedDescription;
        ServiceName = snapshot.ServiceName;
        DeviceClass = snapshot.DeviceClass;
        DriverName = snapshot.DriverName;
        LocationInfo = snapshot.LocationInfo;
        VendorId = snapshot.VendorId;
        ProductId = snapshot.ProductId;
        IsHub = snapshot.IsHub;
        IsIxtadorDevice = snapshot.IsIxtadorDevice;
        ParentDeviceInstanceId = snapshot.ParentDeviceInstanceId;
        // A missing or unknown Kind string falls back to the enum default rather than failing the
        // load.
        Kind = Enum.TryParse<UsbNodeKind>(snapshot.Kind, ignoreCase: true, out var kind)
            ? kind
            : default;
        Manufacturer = snapshot.Manufacturer;
        Address = snapshot.Address;
        HubPorts = snapshot.HubPorts;
        VidPidDisplay = snapshot.VendorId != 0 || snapshot.ProductId != 0
            ? $"VID_{snapshot.VendorId:X4} PID_{snapshot.ProductId:X4}"
            : string.Empty;
        NodeKindDisplay = ResolveKindDisplay(Kind);
        (ResolvedManufacturer, ManufacturerSource) = ResolveManufacturer(snapshot.Manufacturer, snapshot.VendorId, lookupService);
    }

    // ------------------------------------------------------------------
    // Hierarchical tree assembly
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds a hierarchical tree from a flat collection of device nodes so the
    /// TreeView can render parent→child relationships via
    /// <c>HierarchicalDataTemplate</c>.
    /// </summary>
    public static ObservableCollection<UsbTreeNodeViewModel> BuildTree(List<UsbTreeNode> flatNodes, UsbIdsLookupService? lookupService = null)
    {
        var viewModels = flatNodes.Select(n => new UsbTreeNodeViewModel(n, lookupService)).ToList();
        return AssembleHierarchy(viewModels);
    }

    /// <summary>
    /// Builds a hierarchical tree from persisted snapshot nodes so the cached
    /// snapshot-recovery path can reconstruct <see cref="UsbNodeKind"/> from the schema it
    /// already persists.
    /// </summary>
    public static ObservableCollection<UsbTreeNodeViewModel> BuildTreeFromSnapshot(List<UsbTreeSnapshotNode> snapshotNodes, UsbIdsLookupService? lookupService = null)
    {
        var viewModels = snapshotNodes.Select(n => new UsbTreeNodeViewModel(n, lookupService)).ToList();
        return AssembleHierarchy(viewModels);
    }

    private static ObservableCollection<UsbTreeNodeViewModel> AssembleHierarchy(List<UsbTreeNodeViewModel> viewModels)
    {
        // Drop nodes classified as "Other" to keep the UI hierarchy readable.
        viewModels = viewModels
            .Where(vm => vm.Kind != UsbNodeKind.Other)
            .ToList();

        // The lookup uses case-insensitive ids, matching the comparisons used when attaching
        // parents. On duplicate ids the first node wins, but every duplicate is still placed in
        // the tree by the loop below.
        var lookup = new Dictionary<string, UsbTreeNodeViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var vm in viewModels)
            lookup.TryAdd(vm.DeviceInstanceId, vm);

        var roots = new ObservableCollection<UsbTreeNodeViewModel>();

        foreach (var vm in viewModels)
        {
            // A node whose parent id equals its own id becomes a root. Otherwise it would be added
            // as its own child and the tree would be cyclic. A parent that is missing or was
            // filtered out as Other also makes the node a root.
            if (vm.ParentDeviceInstanceId != null
                && !string.Equals(vm.DeviceInstanceId, vm.ParentDeviceInstanceId, StringComparison.OrdinalIgnoreCase)
                && lookup.TryGetValue(vm.ParentDeviceInstanceId, out var parent))
            {
                parent.Children.Add(vm);
            }
            else
            {
                roots.Add(vm);
            }
        }

        // The hub list is copied with ToList because ApplyHubPorts appends placeholders to
        // viewModels, and enumerating the list while it grows would throw. Placeholders have no
        // HubPorts, so they are never processed as hubs themselves.
        foreach (var hub in viewModels.Where(vm => vm.HubPorts != null).ToList())
            ApplyHubPorts(hub, viewModels, lookup);

        // Port addresses are computed after placeholders exist, so empty ports also get a dotted
        // path, e.g. "3.2" for port 2 under a hub at address 3.
        foreach (var vm in viewModels)
            vm.PortAddress = ComputePortAddress(vm, lookup);

        // Mark ancestors of IXTADOR nodes
        foreach (var vm in viewModels)
        {
            // Ancestor marking runs after ApplyHubPorts and ComputePortAddress, so the lookup
            // already holds the port placeholders. The alreadyMarked check stops a walk at the
            // first ancestor that an earlier Ixtador node has already marked, so shared hubs are
            // visited once.
            if (vm.IsIxtadorDevice)
                MarkAncestors(vm, lookup, markAction: a => a.IsIxtadorAncestor = true,
                              alreadyMarked: a => a.IsIxtadorAncestor);
        }

        // This must run last, because ShouldHighlight depends on the IsIxtadorAncestor flags set
        // by the loop above. If it ran earlier, every ancestor would collapse and the only
        // highlighted devices would stay hidden.
        ApplyIxtadorCollapse(viewModels);

        return roots;
    }

    /// <summary>
    /// Apply hub-port layout (<see cref="UsbHubPortLayout"/>): ports without a
    /// device become placeholders; warning ports are flagged for diagnostics.
    /// </summary>
    private static void ApplyHubPorts(
        UsbTreeNodeViewModel hub,
        List<UsbTreeNodeViewModel> viewModels,
        Dictionary<string, UsbTreeNodeViewModel> lookup)
    {
        // The layout pairs each hub port with the child whose Address or LocationInfo matches it.
        // Children are snapshotted into an array before Clear, so the arrangement does not read a
        // collection that is being emptied.
        var layout = UsbHubPortLayout.Arrange(
            hub.HubPorts!,
            [.. hub.Children],
            c => c.Address,
            c => c.LocationInfo);

        // Children are rebuilt from the layout only, so its slot order becomes the display order.
        hub.Children.Clear();

        foreach (var slot in layout)
        {
            if (slot.Device is not null)
            {
                // Real device: annotate port diagnostics and attach.
                if (slot.Port is not null && UsbHubPortLayout.IsWarning(slot.Port, true))
                {
                    slot.Device.IsPortWarning = true;
                    slot.Device.PortStatusText = UsbHubPortLayout.DescribeRow(slot.Port, true);
                }
                hub.Children.Add(slot.Device);
                continue;
            }

            // A slot without a device always carries a port here, and the port becomes a
            // placeholder node.
            var port = slot.Port!;

            // The placeholder id is the hub id plus "#PORT" and the port number, so it is unique
            // per hub. Address is set to the port number, so ComputePortAddress includes it in the
            // path.
            var placeholder = new UsbTreeNodeViewModel(
                new UsbTreeNode
                {
                    DeviceInstanceId = $"{hub.DeviceInstanceId}#PORT{port.PortNumber}",
                    ParentDeviceInstanceId = hub.DeviceInstanceId,
                    Description = UsbHubPortLayout.DescribeRow(port, hasDevice: false),
                    VendorId = port.VendorId,
                    ProductId = port.ProductId,
                    Address = port.PortNumber,
                })
            {
                IsPortPlaceholder = true,
                IsPortEmpty = port.Status == UsbPortConnectionStatus.NoDeviceConnected,
                IsPortWarning = UsbHubPortLayout.IsWarning(port, false),
            };
            hub.Children.Add(placeholder);
            // The placeholder is appended to viewModels and added to the lookup, so later passes
            // treat it like any other node. The Kind is left at its default, because this list was
            // already filtered for Other before placeholders were added.
            viewModels.Add(placeholder);
            lookup.TryAdd(placeholder.DeviceInstanceId, placeholder);
        }
    }

    private static string? ComputePortAddress(
        UsbTreeNodeViewModel node,
        Dictionary<string, UsbTreeNodeViewModel> lookup)
    {
        // A host controller has no port position, so it gets no path.
        if (node.Kind == UsbNodeKind.HostController)
            return null;

        var addresses = new List<uint>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = node;
        var anchoredAtHostController = false;

        // The visited set stops the walk on a parent cycle. When a cycle is hit,
        // anchoredAtHostController stays false and the result is null.
        while (current != null && visited.Add(current.DeviceInstanceId))
        {
            if (current.Kind == UsbNodeKind.HostController)
            {
                anchoredAtHostController = true;
                break;
            }

            if (current.Address.HasValue)
                addresses.Add(current.Address.Value);

            // A node with no parent id is treated as a top of the chain, just like a host
            // controller.
            if (current.ParentDeviceInstanceId == null)
            {
                anchoredAtHostController = true;
                break;
            }

            // An id not found in the lookup, for example a parent removed as Other, breaks the
            // chain, and no address is produced.
            if (!lookup.TryGetValue(current.ParentDeviceInstanceId, out current))
                break;
        }

        // Addresses are collected from child to root, so they are reversed to read
        // controller-first. For example, a device at address 1, under a hub at 2, under a root
        // port at 3, gives "3.2.1".
        if (!anchoredAtHostController || addresses.Count == 0)
            return null;

        addresses.Reverse();
        return string.Join('.', addresses);
    }

    // ------------------------------------------------------------------
    // D2: Auto-expand / collapse policy
    // ------------------------------------------------------------------

    /// <summary>
    /// Sets <see cref="IsExpanded"/> on all <paramref name="nodes"/> according to the D2 policy:
    /// <list type="bullet">
    ///   <item>At least one <see cref="ShouldHighlight"/> = <c>true</c> → expand highlighted, collapse rest.</item>
    ///   <item>No IXTADOR device → expand all nodes.</item>
    /// </list>
    /// </summary>
    internal static void ApplyIxtadorCollapse(IEnumerable<UsbTreeNodeViewModel> nodes)
    {
        var all = nodes.ToList();
        var anyIxtador = all.Any(vm => vm.ShouldHighlight);
        foreach (var vm in all)
            vm.IsExpanded = anyIxtador ? vm.ShouldHighlight : true;
    }

    // ------------------------------------------------------------------
    // Shared ancestor-propagation helper
    // ------------------------------------------------------------------

    /// <summary>
    /// Walks the ancestor chain of <paramref name="node"/>
    /// using <see cref="ParentDeviceInstanceId"/> via <paramref name="lookup"/>.
    /// Calls <paramref name="markAction"/> on each ancestor while
    /// <paramref name="alreadyMarked"/> returns <c>false</c>.
    /// </summary>
    internal static void MarkAncestors(
        UsbTreeNodeViewModel node,
        Dictionary<string, UsbTreeNodeViewModel> lookup,
        Action<UsbTreeNodeViewModel> markAction,
        Func<UsbTreeNodeViewModel, bool> alreadyMarked)
    {
        var parentId = node.ParentDeviceInstanceId;

        // The walk stops at a null parent id or at an id not found in the lookup. Nodes without a
        // parent therefore mark nothing.
        while (parentId != null && lookup.TryGetValue(parentId, out var ancestor))
        {
            if (alreadyMarked(ancestor)) break;
            markAction(ancestor);
            parentId = ancestor.ParentDeviceInstanceId;
        }
    }

    private static string ResolveKindDisplay(UsbNodeKind kind)
    {
        return kind switch
        {
            UsbNodeKind.HostController => "Host Controller",
            UsbNodeKind.RootHub => "Root Hub",
            UsbNodeKind.Hub => "USB Hub",
            UsbNodeKind.UsbDevice => "USB Device",
            UsbNodeKind.CompositeChild => "Interface",
            UsbNodeKind.Other => "Device",
            _ => string.Empty,
        };
    }

    // Manufacturer values treated as "no manufacturer" so the UsbIds fallback gets a chance.
    private static readonly HashSet<string> ManufacturerBlocklist = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft",
        "Generic USB Hub",
        "USB",
    };

    private static bool IsTrustworthyWindowsManufacturer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Values starting with '(' are rejected as untrustworthy, so the vendor-ID lookup gets a
        // chance.
        if (value[0] == '(') return false;
        // The blocklist is checked against the trimmed value, so padded entries such as " USB "
        // are also rejected.
        return !ManufacturerBlocklist.Contains(value.Trim());
    }

    private static (string? Manufacturer, ManufacturerSource Source) ResolveManufacturer(
        string? rawManufacturer,
        ushort vendorId,
        UsbIdsLookupService? lookup)
    {
        if (IsTrustworthyWindowsManufacturer(rawManufacturer))
            return (rawManufacturer!.Trim(), ManufacturerSource.Windows);

        // With no lookup service, or with no database entry, the source becomes None and the
        // manufacturer is null.
        var resolved = lookup?.Lookup(vendorId);
        if (!string.IsNullOrEmpty(resolved))
            return (resolved, ManufacturerSource.UsbIds);

        return (null, ManufacturerSource.None);
    }
}
