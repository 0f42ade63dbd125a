namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares that a device supports runtime clutch control.
/// </summary>
public record RuntimeClutchCapability : IDeviceCapability
{
    /// <inheritdoc />
    public string CapabilityName => "RuntimeClutch";
}
