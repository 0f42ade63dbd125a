namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares that a device supports soft restart.
/// </summary>
public record RestartCapability : IDeviceCapability
{
    /// <inheritdoc />
    public string CapabilityName => "Restart";
}
