using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Clutch hardware capability: dual-clutch, deadzone and bite-point support.
/// </summary>
public record ClutchCapability : IDeviceCapability
{
    /// <summary>
    /// Indicates whether the device supports independent master + bite clutch values (<see cref="ClutchMode.Dual"/>).
    /// </summary>
    public bool SupportsDualClutch { get; init; } = true;

    /// <summary>
    /// Indicates whether the device supports encoder deadzone overrides.
    /// </summary>
    public bool SupportsDeadzones { get; init; }

    /// <summary>Maximum user-settable deadzone value (firmware contract).</summary>
    public int DeadzoneMax { get; init; } = 49;

    /// <summary>Minimum user-settable deadzone value (firmware contract).</summary>
    public int DeadzoneMin { get; init; }

    /// <summary>Minimum bite-point value when bite clutch mode is supported.</summary>
    public double BitePointMin { get; init; } = 1.0;

    /// <summary>Maximum bite-point value when bite clutch mode is supported.</summary>
    public double BitePointMax { get; init; } = 99.0;

    /// <summary>Step size for bite-point controls.</summary>
    public double BitePointStep { get; init; } = 1.0;

    /// <summary>Input modes available on this firmware.</summary>
    public ClutchMode[] AvailableModes { get; init; } = [];

    /// <inheritdoc />
    public string CapabilityName => "Clutch";
}
