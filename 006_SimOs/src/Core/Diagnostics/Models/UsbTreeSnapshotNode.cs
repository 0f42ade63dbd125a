/*
 * Holds one immutable snapshot of a USB device; nodes link to their parent by instance ID, so a
 * set of them forms a tree.
 */
using System.Collections.Generic;
using SimOs.Core.Display;

namespace SimOs.Core.Diagnostics.Models;

public sealed record UsbTreeSnapshotNode {
    public required string DeviceInstanceId { get; init; }
    public string? ParentDeviceInstanceId { get; init; }
    public string? Description { get; init; }
    public string? BusReportedDescription { get; init; }
    public string? ServiceName { get; init; }
    public string? DeviceClass { get; init; }
    public string? DriverName { get; init; }
    public string? LocationInfo { get; init; }
    public ushort VendorId { get; init; }
    public ushort ProductId { get; init; }
    public bool IsHub { get; init; }
    public bool IsIxtadorDevice { get; init; }
    /// <summary>
    /// Stays "Unknown" when an object initializer leaves it unset.
    /// </summary>
    public string Kind { get; init; } = "Unknown";
    public string? Manufacturer { get; init; }
    public uint? Address { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so nodes with equal port contents differ
    /// unless they share one list.
    /// </summary>
    public List<UsbHubPort>? HubPorts { get; init; }
}
