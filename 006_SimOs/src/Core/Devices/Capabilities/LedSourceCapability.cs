using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares LED illumination source capability for a device.
/// </summary>
public record LedSourceCapability : IDeviceCapability
{
    /// <summary>
    /// The default LED source mode.
    /// </summary>
    public LedSourceMode DefaultMode { get; init; }

    /// <inheritdoc />
    public string CapabilityName => "LedSource";
}
