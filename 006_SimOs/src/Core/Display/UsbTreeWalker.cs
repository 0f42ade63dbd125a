using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Foundation;

namespace SimOs.Core.Display;

/// <summary>
/// Walks the Windows USB device tree to find out whether the SimWheel's display screen
/// is a sibling (child of the same hub) of the wheel's USB HID device.
/// </summary>
public static class UsbTreeWalker
{
    // VoCore2 identity
    private const ushort VoCoreVendorId = 0xC872; // 51314
    /// <summary>
    /// This pair and the USBD480 pair below are the only ids IsDisplayDevice accepts; a new display
    /// model must be added there and in GetDisplayType.
    /// </summary>
    private const ushort VoCoreProductId = 0x1004; // 4100

    // USBD480 identity
    private const ushort Usbd480VendorId = 0x04D8; // 1240
    private const ushort Usbd480ProductId = 0x0052; // 82

    // Buffer size for Device Instance IDs (MAX_DEVICE_ID_LEN).
    private const int MaxDeviceIdLen = 200;
    // Safety cap so a malformed chain can't loop forever.
    private const int MaxAncestorDepth = 20;

    // USB bus enumerator prefix. A genuine USB node instance id is always `USB\VID_xxxx&PID_yyyy\serial`;
    // anything else (PCI\, HTREE\ROOT\0, SWD\, …) is not a USB node.
    private const string UsbInstanceIdPrefix = "USB\\";

    // Marker carried by a root hub's instance id (`USB\ROOT_HUB30…`).
    private const string RootHubInstanceIdMarker = "ROOT_HUB";
    // The Setup-API class name of a plain USB hub (a real connection point on the bus).
    private const string HubSetupClass = "USB";
    // Service name of the Microsoft composite-device bus driver. A composite parent is Driver-Class
    // `USB` too, but it is NOT a connection point.
    private const string CompositeDeviceService = "usbccgp";

    // Device interface GUID strings, as they appear inside device paths.
    private const string GenericUsbGuidString = "a5dcbf10-6530-11d2-901f-00c04fb951ed";
    private const string WinUsbGuidString = "dee824ef-729b-4a0e-9c14-b7117d33a817";

    // USB device interface GUIDs searched for display devices.
    private static readonly Guid GenericUsbGuid = new("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    /// <summary>
    /// Must match WinUsbGuidString, which FixDevicePathGuid and BuildDevicePathFromInstanceId put
    /// into paths.
    /// </summary>
    private static readonly Guid WinUsbGuid = new("dee824ef-729b-4a0e-9c14-b7117d33a817");

    /// <summary>
    /// Record describing a display device found in the USB tree.
    /// </summary>
    public sealed record DisplayDeviceInfo
    {
        /// <summary>
        /// The device path string usable with CreateFileW.
        /// </summary>
        public required string DevicePath { get; init; }

        /// <summary>
        /// The type of display hardware.
        /// </summary>
        public required DisplayType DisplayType { get; init; }

        /// <summary>
        /// The USB Vendor ID of this display.
        /// </summary>
        public required ushort VendorId { get; init; }

        /// <summary>
        /// The USB Product ID of this display.
        /// </summary>
        public required ushort ProductId { get; init; }

        /// <summary>
        /// The Device Instance ID of this display. Optional; null when unknown.
        /// </summary>
        public string? DeviceInstanceId { get; init; }

        /// <summary>
        /// The serial number of this display. Optional; null when no SerialNumber is available.
        /// </summary>
        public string? SerialNumber { get; init; }

        /// <summary>
        /// The parent hub instance ID for this display. Optional; null when unknown.
        /// </summary>
        public string? ParentHubInstanceId { get; init; }

        /// <summary>
        /// Optional display device name. Null if unknown.
        /// </summary>
        public string? DeviceName { get; init; }

        /// <summary>
        /// Native display width in pixels. 0 if unknown.
        /// </summary>
        public int NativeWidth { get; init; }

        /// <summary>
        /// Native display height in pixels. 0 if unknown.
        /// </summary>
        public int NativeHeight { get; init; }

        /// <summary>
        /// Optional: does this display have touch capability? Null if unknown.
        /// </summary>
        public bool? HasTouch { get; init; }
    }

    /// <summary>
    /// Describes the type of display hardware discovered in the USB tree.
    /// </summary>
    public enum DisplayType
    {
        /// <summary>
        /// Unknown is the default value and is what GetDisplayType returns for any id pair it does
        /// not list.
        /// </summary>
        Unknown,
        VoCore,
        Usbd480,
        Usbd480Nx,
    }

    /// <summary>
    /// Finds a sibling display device (same parent hub) for the given wheel HID device.
    /// </summary>
    /// <param name="wheelDeviceId">The normalized device ID from GetRawData (e.g., `HID#VID_0483&PID_5750#...`).</param>
    /// <returns>
    /// A <see cref="DisplayDeviceInfo"/> if a sibling display device is found,
    /// otherwise <c>null</c>.
    /// </returns>
    public static DisplayDeviceInfo? FindDisplayOnSameHub(string wheelDeviceId)
    {
        if (string.IsNullOrEmpty(wheelDeviceId))
        {
            return null;
        }

        try
        {
            // Extract the Device Instance ID from the wheel device path; this is the handle
            // passed to the CM_* APIs (see ExtractDeviceInstanceId).
            string? wheelInstanceId = ExtractDeviceInstanceId(wheelDeviceId);
            if (string.IsNullOrEmpty(wheelInstanceId))
            {
                return null;
            }

            // The wheel's USB hub: nearest ancestor that is really a hub, never a composite
            // functioning node.
            string? wheelHub = ResolveParentHub(wheelInstanceId, GetNextUsbAncestor);
            if (string.IsNullOrEmpty(wheelHub))
            {
                return null;
            }

            // First pass: a display whose immediate USB parent is the wheel's hub.
            foreach ((string devicePath, ushort vendorId, ushort productId) in EnumerateUsbDevices())
            {
                if (IsDisplayDevice(vendorId, productId))
                {
                    string? displayInstanceId = ExtractDeviceInstanceId(devicePath);
                    if (string.IsNullOrEmpty(displayInstanceId))
                    {
                        continue;
                    }

                    string? displayParent = GetImmediateUsbParent(displayInstanceId);
                    if (!string.IsNullOrEmpty(displayParent) &&
                        string.Equals(wheelHub, displayParent, StringComparison.OrdinalIgnoreCase))
                    {
                        DisplayType displayType = GetDisplayType(vendorId, productId);
                        return new DisplayDeviceInfo
                        {
                            DevicePath = FixDevicePathGuid(devicePath, displayType),
                            DisplayType = displayType,
                            VendorId = vendorId,
                            ProductId = productId,
                            DeviceInstanceId = displayInstanceId,
                            SerialNumber = ExtractSerialNumber(displayInstanceId),
                            ParentHubInstanceId = displayParent,
                        };
                    }
                }
            }

            // Second pass: a display anywhere below the wheel's hub.
            foreach ((string devicePath, ushort vendorId, ushort productId) in EnumerateUsbDevices())
            {
                if (IsDisplayDevice(vendorId, productId))
                {
                    string? displayInstanceId = ExtractDeviceInstanceId(devicePath);
                    if (string.IsNullOrEmpty(displayInstanceId))
                    {
                        continue;
                    }

                    List<string> displayAncestors = GetAncestorPath(displayInstanceId);
                    if (IsDisplayUnderWheelHub(wheelHub, displayAncestors))
                    {
                        DisplayType displayType = GetDisplayType(vendorId, productId);
                        return new DisplayDeviceInfo
                        {
                            DevicePath = FixDevicePathGuid(devicePath, displayType),
                            DisplayType = displayType,
                            VendorId = vendorId,
                            ProductId = productId,
                            DeviceInstanceId = displayInstanceId,
                            SerialNumber = ExtractSerialNumber(displayInstanceId),
                            ParentHubInstanceId = displayAncestors.Count > 0 ? displayAncestors[0] : null,
                        };
                    }
                }
            }

            // Fall back to a USBD480 NX display under the wheel's hub.
            return Usbd480NxDisplayLocator.FindUnderHub(wheelHub);
        }
        catch (Exception)
        {
            // Swallow any exceptions silently; return null.
            return null;
        }
    }

    /// <summary>
    /// Resolves a child device's parent USB hub by walking up the PnP tree until a node that is
    /// really a hub is found. <c>CM_Get_Parent</c> returns the enumerator parent, which is a
    /// functioning node rather than a connection point when the device sits under a USB
    /// composite parent; such nodes are walked past.
    /// </summary>
    /// <param name="deviceInstanceId">The child device's instance ID.</param>
    /// <param name="nextAncestor">Resolves the next ancestor one link up the chain.</param>
    /// <returns>The nearest ancestor that is a true hub, or null if none is found.</returns>
    internal static string? ResolveParentHub(string deviceInstanceId, Func<string, UsbAncestor?> nextAncestor)
    {
        ArgumentNullException.ThrowIfNull(nextAncestor);
        if (string.IsNullOrEmpty(deviceInstanceId))
        {
            return null;
        }

        // Start at the child device; each step resolves the current node's parent.
        string? current = deviceInstanceId;
        // The walk is capped at MaxAncestorDepth hops; a chain still without a hub after 20 hops
        // resolves to null instead of looping.
        for (int depth = 0; depth < MaxAncestorDepth; depth++)
        {
            // Next link up the PnP chain — null once the chain leaves USB or hits a root.
            UsbAncestor? ancestor = nextAncestor(current!);
            if (ancestor == null)
            {
                return null;
            }

            // First hop to pass the hub test wins; anything else keeps the walk going upward.
            if (ancestor.Value.IsHub)
            {
                return ancestor.Value.InstanceId;
            }

            current = ancestor.Value.InstanceId;
        }

        return null;
    }

    /// <summary>
    /// One upward hop in a device's enumerator parent chain, tagged with whether the parent node
    /// is a true USB hub rather than a composite functioning node.
    /// </summary>
    internal readonly record struct UsbAncestor(string InstanceId, bool IsHub);

    /// <summary>
    /// One parent-link lookup: locates <paramref name="deviceInstanceId"/>'s device node, resolves
    /// its CM_* parent, and wraps the parent in <see cref="UsbAncestor"/> using
    /// <see cref="IsUsbHub"/> to classify it. Returns null if the child can't be located, has no
    /// parent, or the parent is not a USB node.
    /// </summary>
    internal static unsafe UsbAncestor? GetNextUsbAncestor(string deviceInstanceId)
    {
        fixed (char* pInstanceId = deviceInstanceId)
        {
            // Step 1: locate the child device node from its device instance ID.
            Windows.Win32.Foundation.PWSTR pwstrInstanceId = new(pInstanceId);
            CONFIGRET cr = PInvoke.CM_Locate_DevNode(
                out uint devNode,
                pwstrInstanceId,
                CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL);

            if (cr != CONFIGRET.CR_SUCCESS)
            {
                return null;
            }

            // Step 2: get the parent device node.
            cr = PInvoke.CM_Get_Parent(out uint parentDevNode, devNode, 0);
            if (cr != CONFIGRET.CR_SUCCESS)
            {
                return null;
            }

            // Step 3: walk one link up — return the parent as an ancestor, or null once it leaves USB.
            string? parentInstanceId = GetDeviceInstanceIdFromNode(parentDevNode);
            // A non-USB parent (PCI, root, software device) ends the walk here, so
            // ResolveParentHub returns null instead of climbing past the controller.
            if (string.IsNullOrEmpty(parentInstanceId) ||
                !parentInstanceId.StartsWith(UsbInstanceIdPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Classify the parent: a root-hub node, or Setup-API class 'USB' that is not a
            // 'usbccgp' composite-device node.
            bool isHub = IsUsbHub(
                parentInstanceId,
                CmTreeEnumerator.ReadDeviceClass(parentDevNode),
                CmTreeEnumerator.ReadServiceName(parentDevNode));

            return new UsbAncestor(parentInstanceId, isHub);
        }
    }

    /// <summary>
    /// Classifies a PnP tree node as a USB hub: either the root hub (its Device-Instance-ID carries
    /// the <c>ROOT_HUB</c> marker), or a node of Driver Class <c>USB</c> whose service is not
    /// <c>usbccgp</c>. A composite <c>usbccgp</c> parent is also Driver Class <c>USB</c>, but is
    /// a node that parents interfaces, not a hub.
    /// </summary>
    internal static bool IsUsbHub(string? instanceId, string? deviceClass, string? serviceName)
    {
        if (string.IsNullOrEmpty(instanceId))
        {
            return false;
        }

        // Root hub: `USB\ROOT_HUB30…`.
        if (instanceId.Contains(RootHubInstanceIdMarker, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only a Driver Class of 'USB' can be a hub at all.
        if (!string.Equals(deviceClass, HubSetupClass, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A Driver Class 'USB' node is either a plain hub or a composite parent ('usbccgp');
        // only the service name separates them.
        return !string.Equals(serviceName, CompositeDeviceService, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the immediate parent device instance ID of the given device. Returns null if the
    /// device cannot be located, has no parent, or the parent is not a USB node.
    /// </summary>
    internal static unsafe string? GetImmediateUsbParent(string deviceInstanceId)
    {
        fixed (char* pInstanceId = deviceInstanceId)
        {
            // Step 1: locate the child device node from its device instance ID.
            Windows.Win32.Foundation.PWSTR pwstrInstanceId = new(pInstanceId);
            CONFIGRET cr = PInvoke.CM_Locate_DevNode(
                out uint devNode,
                pwstrInstanceId,
                CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL);

            if (cr != CONFIGRET.CR_SUCCESS)
            {
                return null;
            }

            // Step 2: get the parent device node.
            cr = PInvoke.CM_Get_Parent(out uint parentDevNode, devNode, 0);
            if (cr != CONFIGRET.CR_SUCCESS)
            {
                return null;
            }

            // Step 3: Get parent's device instance ID.
            string? parentInstanceId = GetDeviceInstanceIdFromNode(parentDevNode);
            if (string.IsNullOrEmpty(parentInstanceId))
            {
                return null;
            }

            // Step 4: Verify it starts with "USB\" (the USB enumerator).
            if (!parentInstanceId.StartsWith(UsbInstanceIdPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return parentInstanceId;
        }
    }

    /// <summary>
    /// Describes the CM_* USB-tree correlation for a wheel device ID:
    /// the extracted instance ID, its ancestor chain and hub, and each display candidate's
    /// ancestor chain. Diagnostic-only.
    /// </summary>
    public static string DescribeDisplayCorrelation(string? wheelDeviceId)
    {
        StringBuilder report = new();
        try
        {
            report.Append("wheel device id: ").Append(string.IsNullOrEmpty(wheelDeviceId) ? "(none)" : wheelDeviceId);

            string? wheelInstanceId = string.IsNullOrEmpty(wheelDeviceId) ? null : ExtractDeviceInstanceId(wheelDeviceId);
            report.AppendLine().Append("wheel instance: ").Append(string.IsNullOrEmpty(wheelInstanceId) ? "(unresolved)" : wheelInstanceId);

            if (!string.IsNullOrEmpty(wheelInstanceId))
            {
                report.AppendLine().Append("wheel ancestors: ").Append(FormatChain(GetAncestorPath(wheelInstanceId)));
                report.AppendLine().Append("wheel hub: ").Append(ResolveParentHub(wheelInstanceId, GetNextUsbAncestor) ?? "(unresolved)");
            }

            HashSet<string> seenDisplays = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string devicePath, ushort vendorId, ushort productId) found in EnumerateUsbDevices())
            {
                if (!IsDisplayDevice(found.vendorId, found.productId))
                {
                    continue;
                }

                string? displayInstanceId = ExtractDeviceInstanceId(found.devicePath);
                // Both interface GUIDs can report the same device; the set keeps each candidate to
                // one report line.
                if (string.IsNullOrEmpty(displayInstanceId) || !seenDisplays.Add(displayInstanceId))
                {
                    continue;
                }

                report.AppendLine().Append("display candidate: ").Append(displayInstanceId)
                    .Append(" ancestors: ").Append(FormatChain(GetAncestorPath(displayInstanceId)));
            }

            if (seenDisplays.Count == 0)
            {
                report.AppendLine().Append("display candidates: none present on the USB tree");
            }
        }
        catch (Exception ex)
        {
            // The partial report built so far is kept and the error is appended, so this method
            // always returns text.
            report.AppendLine().Append("description failed: ").Append(ex.Message);
        }

        return report.ToString();
    }

    private static string FormatChain(List<string> ancestors) =>
        ancestors.Count == 0 ? "(none)" : string.Join(" > ", ancestors);

    /// <summary>
    /// Finds ALL display devices currently present in the USB tree (no parent/sibling constraint).
    /// </summary>
    public static List<DisplayDeviceInfo> FindAllDisplayDevices()
    {
        List<DisplayDeviceInfo> found = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach ((string devicePath, ushort vendorId, ushort productId) in EnumerateUsbDevices())
            {
                if (!IsDisplayDevice(vendorId, productId))
                {
                    continue;
                }

                string? displayInstanceId = ExtractDeviceInstanceId(devicePath);
                // Devices with no resolvable instance id are never deduplicated, so the same path
                // found under both GUIDs is listed twice.
                if (!string.IsNullOrEmpty(displayInstanceId) && !seen.Add(displayInstanceId))
                {
                    continue; // already reported this specific device
                }

                List<string>? ancestors = null;
                if (!string.IsNullOrEmpty(displayInstanceId))
                {
                    ancestors = GetAncestorPath(displayInstanceId);
                }

                DisplayType displayType = GetDisplayType(vendorId, productId);
                found.Add(new DisplayDeviceInfo
                {
                    DevicePath = FixDevicePathGuid(devicePath, displayType),
                    DisplayType = displayType,
                    VendorId = vendorId,
                    ProductId = productId,
                    DeviceInstanceId = displayInstanceId,
                    SerialNumber = ExtractSerialNumber(displayInstanceId),
                    ParentHubInstanceId = ancestors?.Count > 0 ? ancestors[0] : null,
                });
            }

            // Display nodes found in the device tree that the interface enumeration missed.
            // Composite interface (&MI_) nodes and already-reported instance ids are skipped.
            foreach (RawCmNode cmNode in CmTreeEnumerator.EnumerateAll())
            {
                if (!IsDisplayDevice(cmNode.VendorId, cmNode.ProductId)
                    || !cmNode.DeviceInstanceId.StartsWith(UsbInstanceIdPrefix, StringComparison.OrdinalIgnoreCase)
                    || cmNode.DeviceInstanceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase)
                    || !seen.Add(cmNode.DeviceInstanceId))
                {
                    continue;
                }

                DisplayType displayType = GetDisplayType(cmNode.VendorId, cmNode.ProductId);
                List<string> ancestors = GetAncestorPath(cmNode.DeviceInstanceId);
                found.Add(new DisplayDeviceInfo
                {
                    DevicePath = BuildDevicePathFromInstanceId(cmNode.DeviceInstanceId, displayType),
                    DisplayType = displayType,
                    VendorId = cmNode.VendorId,
                    ProductId = cmNode.ProductId,
                    DeviceInstanceId = cmNode.DeviceInstanceId,
                    SerialNumber = ExtractSerialNumber(cmNode.DeviceInstanceId),
                    ParentHubInstanceId = ancestors.Count > 0 ? ancestors[0] : null,
                });
            }

            // USBD480 NX displays.
            found.AddRange(Usbd480NxDisplayLocator.FindAll());
        }
        catch (Exception)
        {
            // Swallow; return what we have.
        }

        return found;
    }

    /// <summary>
    /// A node in the full USB tree captured from the Windows PnP tree (cfgmgr32).
    /// </summary>
    public sealed record UsbTreeNode
    {
        /// <summary>
        /// Enumerator instance ID (e.g., `USB\VID_0483&PID_5750\6864`).
        /// </summary>
        public required string DeviceInstanceId { get; init; }

        /// <summary>
        /// Device-interface path; <c>null</c> when unknown.
        /// </summary>
        public string? DevicePath { get; init; }

        /// <summary>
        /// Device description string. Null when the property is absent.
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Bus-reported device description string. Null when absent.
        /// </summary>
        public string? BusReportedDescription { get; init; }

        /// <summary>
        /// The service/driver name, e.g. “hidusb”, “usbhub3”; null when absent.
        /// </summary>
        public string? ServiceName { get; init; }

        /// <summary>
        /// The device setup class name, e.g. “HIDClass”, “USB”; null when absent.
        /// </summary>
        public string? DeviceClass { get; init; }

        /// <summary>
        /// The driver key for this node; null when absent.
        /// </summary>
        public string? DriverName { get; init; }

        /// <summary>
        /// The location-info string, e.g. “Port_#0001.Hub_#0002”; null when absent.
        /// </summary>
        public string? LocationInfo { get; init; }

        /// <summary>
        /// The USB vendor ID.
        /// </summary>
        public ushort VendorId { get; init; }

        /// <summary>
        /// The USB product ID.
        /// </summary>
        public ushort ProductId { get; init; }

        /// <summary>
        /// The parent's enumerator instance ID; null when the parent is not part of the captured tree.
        /// </summary>
        public string? ParentDeviceInstanceId { get; init; }

        /// <summary>
        /// True for hub-kind nodes.
        /// </summary>
        public bool IsHub { get; init; }

        /// <summary>
        /// What this node is, classified structurally. See <see cref="UsbNodeKind"/>.
        /// </summary>
        public UsbNodeKind Kind { get; init; }

        /// <summary>
        /// The manufacturer string; <c>null</c> when absent.
        /// </summary>
        public string? Manufacturer { get; init; }

        /// <summary>
        /// USB address of the device; null when unknown.
        /// </summary>
        public uint? Address { get; init; }

        /// <summary>
        /// On hub nodes, the ordered list of downstream ports.
        /// Null on non-hub nodes and on hubs whose port enumeration failed
        /// (absence of data stays distinct from "no ports").
        /// </summary>
        public IReadOnlyList<UsbHubPort>? HubPorts { get; init; }
    }

    /// <summary>
    /// Captures the full USB tree below the host controllers from the cfgmgr32 (PnP) tree.
    /// </summary>
    public static List<UsbTreeNode> GetFullUsbTree()
    {
        try
        {
            List<RawCmNode> all = CmTreeEnumerator.EnumerateAll();

            // Subtree mark: a node is marked when it is a host controller or its parent was
            // marked earlier in the enumeration.
            HashSet<uint> mark = [];
            foreach (RawCmNode node in all)
            {
                // This single pass relies on the enumeration listing every parent before its
                // children. A child seen before its parent is left unmarked and dropped from the
                // captured tree.
                if (node.Kind == UsbNodeKind.HostController || mark.Contains(node.ParentDevNode))
                {
                    mark.Add(node.DevNode);
                }
            }

            // Instance IDs of the marked nodes, keyed by device node.
            Dictionary<uint, string?> ids = new(mark.Count);
            foreach (RawCmNode node in all)
            {
                if (mark.Contains(node.DevNode))
                {
                    // TryAdd keeps the first id if a device node appears twice, so a repeated node
                    // cannot throw here.
                    ids.TryAdd(node.DevNode, node.DeviceInstanceId);
                }
            }

            List<UsbTreeNode> nodes = new(mark.Count);
            foreach (RawCmNode node in all)
            {
                if (!mark.Contains(node.DevNode))
                {
                    continue;
                }

                // A parent outside the marked subtree (above a host controller) is left null,
                // which is what ParentDeviceInstanceId documents for a missing parent.
                ids.TryGetValue(node.ParentDevNode, out string? parent);

                RawCmNode n = node;
                UsbNodeKind k = n.Kind;
                // Root and ordinary hubs count as hubs and get port enumeration below.
                bool isHub = k is UsbNodeKind.RootHub or UsbNodeKind.Hub;

                // Port enumeration is only attempted on hub nodes.
                nodes.Add(new UsbTreeNode
                {
                    DeviceInstanceId = n.DeviceInstanceId,
                    Description = n.Description,
                    BusReportedDescription = n.BusReportedDescription,
                    ServiceName = n.ServiceName,
                    DeviceClass = n.DeviceClass,
                    DriverName = n.DriverName,
                    LocationInfo = n.LocationInfo,
                    VendorId = n.VendorId,
                    ProductId = n.ProductId,
                    ParentDeviceInstanceId = parent,
                    IsHub = isHub,
                    Kind = n.Kind,
                    Manufacturer = n.Manufacturer,
                    Address = n.Address,
                    HubPorts = k is UsbNodeKind.RootHub or UsbNodeKind.Hub
                        ? TryReadHubPorts(n.DeviceInstanceId)
                        : null,
                });
            }

            return nodes;
        }
        catch
        {
            // Any failure yields an empty tree, which cannot be told apart from a system with no
            // host controllers.
            return [];
        }
    }

    /// <summary>
    /// Defensive wrapper: a hub node's port enumeration can fail and the tree capture must keep
    /// the node regardless — failure shows up as null <c>HubPorts</c>, not a dropped node.
    /// </summary>
    private static List<UsbHubPort>? TryReadHubPorts(string hubInstanceId)
    {
        try
        {
            // Any exception is turned into a null HubPorts, so one unreadable hub cannot abort the
            // whole tree capture.
            return UsbHubPortReader.Read(hubInstanceId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the device's USB ancestor chain rendered root-first and ending with the device's
    /// own instance ID, joined by " > ". Returns the instance ID alone when no ancestors are found.
    /// </summary>
    public static string? GetNormalizedTreePath(string? deviceIdOrPath)
    {
        if (string.IsNullOrEmpty(deviceIdOrPath))
        {
            return null;
        }

        try
        {
            string? instanceId = ExtractDeviceInstanceId(deviceIdOrPath);
            if (string.IsNullOrEmpty(instanceId))
            {
                return null;
            }

            // Reversing turns parent-first into root-first. For ancestors [hub, roothub], the
            // result is "roothub > hub > device".
            List<string> ancestors = GetAncestorPath(instanceId); // leaf's parent → … → root
            if (ancestors.Count == 0)
            {
                // Walk yielded nothing (locate failed or no USB parent) — show the raw ID.
                return instanceId;
            }

            return string.Join(" > ", ancestors.Reverse<string>().Append(instanceId));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// USB ancestor chain, immediate parent first, root-most last. Walks <c>CM_Get_Parent</c>
    /// until the walk can't ascend or the parent is no longer a USB node.
    /// </summary>
    public static unsafe List<string> GetAncestorPath(string deviceInstanceId)
    {
        List<string> path = [];

        fixed (char* pInstanceId = deviceInstanceId)
        {
            // Start at the node itself; each pass replaces this with its parent.
            CONFIGRET cr = PInvoke.CM_Locate_DevNode(
                out uint devNode,
                new Windows.Win32.Foundation.PWSTR(pInstanceId),
                CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL);
            if (cr != CONFIGRET.CR_SUCCESS)
            {
                // An empty list means either the node could not be located or it has no USB
                // parent; callers cannot tell the two apart.
                return path; // can't locate the node at all — empty chain
            }

            uint current = devNode;
            do
            {
                cr = PInvoke.CM_Get_Parent(out uint parent, current, 0);
                if (cr != CONFIGRET.CR_SUCCESS)
                {
                    break; // reached the tree root
                }

                string? parentInstanceId = GetDeviceInstanceIdFromNode(parent);
                if (string.IsNullOrEmpty(parentInstanceId) ||
                    !parentInstanceId.StartsWith(UsbInstanceIdPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    break; // left the USB subtree
                }

                path.Add(parentInstanceId);
                current = parent;
            }
            while (path.Count <= MaxAncestorDepth);
        }

        return path;
    }

    /// <summary>
    /// Extracts the Device Instance ID from a device path.
    /// </summary>
    /// <remarks>Returns null for a null or empty input; input without the "\\?\" prefix only has '#' replaced with '\'.</remarks>
    private static string? ExtractDeviceInstanceId(string devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
        {
            return null;
        }

        if (!devicePath.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
        {
            // Input without the prefix, such as a normalized HID#... id or USB\..., only has its
            // '#' separators turned into '\'; callers depend on this for wheel ids.
            return devicePath.Replace('#', '\\');
        }

        string trimmed = devicePath[4..]; // Strip "\\?\" prefix

        // Strip trailing device-interface GUID (the "#{<guid>}" suffix) if present.
        int guidStart = trimmed.LastIndexOf("#{", StringComparison.Ordinal);
        // Greater than zero rather than >= 0: a "#{" at index 0 would leave nothing, so the suffix
        // is only stripped when something precedes it.
        if (guidStart > 0)
        {
            trimmed = trimmed[..guidStart];
        }

        // Replace '#' characters with '\' to get the actual device instance ID.
        return trimmed.Replace('#', '\\');
    }

    /// <summary>
    /// True when the wheel's hub is one of the display's ancestors.
    /// </summary>
    internal static bool IsDisplayUnderWheelHub(string? wheelHub, IReadOnlyList<string> displayAncestors)
    {
        if (string.IsNullOrEmpty(wheelHub))
        {
            return false;
        }

        foreach (string candidate in displayAncestors)
        {
            if (string.Equals(candidate, wheelHub, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gets the Device Instance ID from a device node number.
    /// </summary>
    /// <returns>The Device Instance ID string, or <see langword="null"/> if not found.</returns>
    private static unsafe string? GetDeviceInstanceIdFromNode(uint devNode)
    {
        // One char beyond MaxDeviceIdLen leaves room for the terminating NUL; the same count is
        // passed to the API.
        Span<char> buffer = new char[MaxDeviceIdLen + 1];
        fixed (char* pBuffer = &MemoryMarshal.GetReference(buffer))
        {
            CONFIGRET cr = PInvoke.CM_Get_Device_IDW(
                devNode,
                new PWSTR(pBuffer),
                (uint)MaxDeviceIdLen + 1,
                0);

            if (cr == CONFIGRET.CR_SUCCESS)
            {
                // Wide-char buffer: search by char, not byte pattern.
                int nullIndex = buffer.IndexOf('\0');
                // If no NUL is found in the buffer, reading from pBuffer would run past the
                // buffer's end.
                return nullIndex >= 0 ? new string(buffer[..nullIndex]) : new string(pBuffer);
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts the USB serial-number key from a device instance ID.
    /// </summary>
    private static string? ExtractSerialNumber(string? deviceInstanceId)
    {
        if (string.IsNullOrEmpty(deviceInstanceId))
        {
            return null;
        }

        int lastSep = deviceInstanceId.LastIndexOf('\\');
        // A trailing backslash, or an id with no backslash, gives null instead of an empty serial.
        if (lastSep >= 0 && lastSep < deviceInstanceId.Length - 1)
        {
            return deviceInstanceId[(lastSep + 1)..];
        }

        return null;
    }

    /// <summary>
    /// Determines if a USB device is a display device based on VID/PID.
    /// </summary>
    private static bool IsDisplayDevice(ushort vendorId, ushort productId) =>
        (vendorId == VoCoreVendorId && productId == VoCoreProductId) ||
        (vendorId == Usbd480VendorId && productId == Usbd480ProductId);

    /// <summary>
    /// Gets the DisplayType for the given VID/PID.
    /// </summary>
    private static DisplayType GetDisplayType(ushort vendorId, ushort productId)
    {
        if (vendorId == VoCoreVendorId && productId == VoCoreProductId)
        {
            return DisplayType.VoCore;
        }

        if (vendorId == Usbd480VendorId && productId == Usbd480ProductId)
        {
            return DisplayType.Usbd480;
        }

        return DisplayType.Unknown;
    }

    /// <summary>
    /// Builds a device path from a device instance ID and display type.
    /// Uses the WinUSB GUID for VoCore2, the generic USB GUID otherwise.
    /// </summary>
    private static string BuildDevicePathFromInstanceId(string deviceInstanceId, DisplayType displayType)
    {
        // VoCore is opened through WinUSB, so its path must carry the WinUSB interface GUID; this
        // matches FixDevicePathGuid.
        string guid = displayType == DisplayType.VoCore ? WinUsbGuidString : GenericUsbGuidString;
        return @"\\?\" + deviceInstanceId.Replace('\\', '#') + "#" + "{" + guid + "}";
    }

    /// <summary>
    /// For VoCore2 displays, replaces the generic USB interface GUID in the device path with the WinUSB GUID.
    /// </summary>
    private static string FixDevicePathGuid(string devicePath, DisplayType displayType)
    {
        if (displayType == DisplayType.VoCore)
        {
            // Case-insensitive because the SetupAPI path may carry the GUID in either case; the
            // lowercase constants would otherwise miss it.
            return devicePath.Replace(GenericUsbGuidString, WinUsbGuidString, StringComparison.OrdinalIgnoreCase);
        }

        return devicePath;
    }

    /// <summary>
    /// Enumerates USB devices for both GenericUsb and WinUSB GUIDs.
    /// </summary>
    /// <returns>An enumerable of tuples: (DevicePath, VendorId, ProductId).</returns>
    private static IEnumerable<(string DevicePath, ushort VendorId, ushort ProductId)> EnumerateUsbDevices()
    {
        // Generic USB is searched first, so a device exposing both interfaces appears first under
        // the generic GUID.
        Guid[] guidsToCheck = [GenericUsbGuid, WinUsbGuid];

        foreach (Guid interfaceGuid in guidsToCheck)
        {
            foreach ((string DevicePath, ushort VendorId, ushort ProductId) device in EnumerateDevicesWithGuid(interfaceGuid))
            {
                yield return device;
            }
        }
    }

    /// <summary>
    /// Enumerates devices with the given device interface GUID using SetupAPI.
    /// </summary>
    internal static unsafe List<(string DevicePath, ushort VendorId, ushort ProductId)> EnumerateDevicesWithGuid(
        Guid interfaceGuid)
    {
        List<(string DevicePath, ushort VendorId, ushort ProductId)> devices = [];

        // Step 1: find all present devices exposing this interface GUID.
        SetupDiDestroyDeviceInfoListSafeHandle deviceInfoSet = PInvoke.SetupDiGetClassDevs(
            ClassGuid: interfaceGuid,
            Enumerator: null,
            hwndParent: HWND.Null,
            Flags: SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_PRESENT | SETUP_DI_GET_CLASS_DEVS_FLAGS.DIGCF_DEVICEINTERFACE);

        if (deviceInfoSet.IsInvalid)
        {
            return devices;
        }

        using (deviceInfoSet)
        {
            // The raw handle is needed by the detail overload that takes pointers; it stays valid
            // only inside this using block, which owns the handle's lifetime.
            HDEVINFO hDevInfoSet = (HDEVINFO)deviceInfoSet.DangerousGetHandle();

            // Step 2: iterate interfaces via SetupDiEnumDeviceInterfaces.
            SP_DEVICE_INTERFACE_DATA interfaceData = new()
            {
                cbSize = (uint)sizeof(SP_DEVICE_INTERFACE_DATA),
            };

            uint deviceIndex = 0;
            while (PInvoke.SetupDiEnumDeviceInterfaces(
                deviceInfoSet,
                null,
                in interfaceGuid,
                deviceIndex,
                ref interfaceData))
            {
                // Step 3a: pass 0 for size; the API fails with ERROR_INSUFFICIENT_BUFFER but
                // returns the required byte count in requiredSize — allocate and call again.
                uint requiredSize = 0;
                // Sizing call: its return value is ignored on purpose because it is expected to
                // fail. Only requiredSize matters, and a zero there means the interface is
                // skipped.
                PInvoke.SetupDiGetDeviceInterfaceDetail(
                    hDevInfoSet,
                    &interfaceData,
                    null,
                    0,
                    &requiredSize,
                    null);

                if (requiredSize > 0)
                {
                    // Hand-allocate the detail buffer.
                    // cbSize must be 8 (64-bit) or 6 (32-bit) per SetupAPI contract.
                    IntPtr detailPtr = Marshal.AllocHGlobal((int)requiredSize);
                    try
                    {
                        // Write cbSize prefix: must be 8 on 64-bit, 6 on 32-bit.
                        Marshal.WriteInt32(
                            detailPtr,
                            Marshal.SizeOf<IntPtr>() == 8 ? 8 : 6);

                        // Step 3b: retrieve the actual device path.
                        SP_DEVICE_INTERFACE_DETAIL_DATA_W* detailDataPtr =
                            (SP_DEVICE_INTERFACE_DETAIL_DATA_W*)detailPtr;
                        // Second call writes the path into the buffer sized by the first call; the
                        // cbSize written above is the fixed struct header size, not the buffer
                        // length, which is passed separately as requiredSize.
                        bool ok = PInvoke.SetupDiGetDeviceInterfaceDetail(
                            hDevInfoSet,
                            &interfaceData,
                            detailDataPtr,
                            requiredSize,
                            null,
                            null);

                        if (ok)
                        {
                            // DevicePath NUL-terminated wide string after the 4-byte cbSize field.
                            char* pDevPath = (char*)((byte*)detailDataPtr + 4);
                            string pid = new(MemoryMarshal.CreateReadOnlySpanFromNullTerminated(pDevPath));

                            // Step 4: parse the VID/PID from the path.
                            if (CmTreeEnumerator.TryParseVidPid(pid, out ushort vendorId, out ushort productId))
                            {
                                devices.Add((pid, vendorId, productId));
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detailPtr);
                    }
                }

                // The index advances whether or not the path parsed, so one bad entry does not
                // stall the loop; enumeration ends when SetupDiEnumDeviceInterfaces returns false.
                deviceIndex++;
            }
        }

        return devices;
    }
}
