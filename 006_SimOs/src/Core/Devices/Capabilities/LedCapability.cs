namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares LED control capabilities for a device.
/// </summary>
public record LedCapability : IDeviceCapability
{
    /// <summary>True if the device supports full RGB color control.</summary>
    public bool SupportsRgb { get; init; } = true;

    /// <summary>True if the device supports a global brightness setting.</summary>
    public bool SupportsBrightness { get; init; }

    /// <summary>
    /// A key into a per-LED ID map for devices whose LED order doesn't match
    /// the standard layout. Null for the standard layout.
    /// </summary>
    public string? LedMapKey { get; init; }

    /// <inheritdoc />
    public string CapabilityName => "Led";
}
