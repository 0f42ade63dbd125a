using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Persistence;

/// <summary>
/// Identity record for a device.
/// </summary>
public record DeviceIdentity
{
    /// <summary>
    /// Stable application-generated identity. Never changes after creation.
    /// </summary>
    public required Guid PersistentId { get; init; }

    /// <summary>
    /// Device serial number.
    /// </summary>
    public required string SerialNumber { get; init; }

    /// <summary>
    /// Mutable user-assigned display name. Can be changed without creating a new identity.
    /// </summary>
    public string? UserAssignedName { get; set; }

    /// <summary>
    /// Physical wheel type. Immutable after creation.
    /// </summary>
    public WheelType? WheelType { get; init; }

    /// <summary>
    /// USB product ID. Immutable after creation.
    /// </summary>
    public uint? ProductId { get; init; }

    /// <summary>
    /// When this device was first discovered by the application.
    /// </summary>
    public DateTime FirstSeen { get; init; }

    /// <summary>
    /// When this device was last seen (UTC).
    /// </summary>
    public DateTime LastSeen { get; set; }

    /// <summary>
    /// USB tree path when last seen.
    /// </summary>
    public string? LastKnownUsbTreePath { get; set; }

    /// <summary>
    /// Optional and mutable; it can be set by CreateNew or later.
    /// </summary>
    public string? DevicePageLink { get; set; }

    /// <summary>
    /// Factory method to create a new DeviceIdentity with a new v7 UUID.
    /// </summary>
    /// <param name="serialNumber">Device serial number</param>
    /// <param name="wheelType">Wheel type if known at discovery time</param>
    /// <param name="productId">USB product ID if known</param>
    /// <returns>New DeviceIdentity with PersistentId assigned</returns>
    public static DeviceIdentity CreateNew(
        string serialNumber,
        WheelType? wheelType = null,
        uint? productId = null,
        string? devicePageLink = null)
    {
        // One timestamp is used, so FirstSeen equals LastSeen on a new record, both in UTC. A
        // version 7 GUID embeds its creation time, so ids sort roughly by creation order.
        var now = DateTime.UtcNow;
        // Record equality compares every property, including the mutable LastSeen and name. Two
        // snapshots of one device can differ, so match devices by PersistentId.
        return new DeviceIdentity
        {
            PersistentId = Guid.CreateVersion7(),
            SerialNumber = serialNumber,
            WheelType = wheelType,
            ProductId = productId,
            DevicePageLink = devicePageLink,
            FirstSeen = now,
            LastSeen = now
        };
    }
}
