using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Registers discovery of the device's display hardware type.
/// </summary>
public record DisplayCapability : IDeviceCapability
{
    /// <summary>Hardware display family from USB discovery.</summary>
    public DisplayType DisplayType { get; init; }
    /// <inheritdoc />
    public string CapabilityName => "Display";
}
