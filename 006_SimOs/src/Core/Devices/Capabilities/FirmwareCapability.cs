namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Firmware-update hardware capability.
/// </summary>
public record FirmwareCapability : IDeviceCapability
{
    /// <summary>
    /// Indicates whether this device supports entering DFU mode for firmware flashing.
    /// </summary>
    public bool SupportsDfuMode { get; init; }

    /// <summary>
    /// Indicates whether this device supports bootloader mode.
    /// </summary>
    public bool SupportsBootloader { get; init; }

    /// <summary>
    /// Indicates whether this device supports OTA firmware updates.
    /// </summary>
    public bool SupportsOtaUpdate { get; init; }

    /// <inheritdoc />
    public string CapabilityName => "Firmware";
}
