namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares that a device supports automatically disabling UltraLINK.
/// </summary>
public record UltraLinkAutoDisableCapability : IDeviceCapability
{
    /// <inheritdoc />
    public string CapabilityName => "UltraLinkAutoDisable";
}
