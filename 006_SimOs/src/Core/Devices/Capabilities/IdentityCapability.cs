namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares which persistent identity properties a device provides.
/// </summary>
public record IdentityCapability : IDeviceCapability
{
    /// <summary>Whether the device exposes a persistent UUID.</summary>
    public bool HasUuid { get; init; }

    /// <summary>Whether the device reports a serial number.</summary>
    public bool HasSerialNumber { get; init; } = true;

    /// <inheritdoc />
    public string CapabilityName => "Identity";
}
