namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Marks a device that supports the segmented encoder dial mode.
/// </summary>
public record SegmentedEncoderDialCapability : IDeviceCapability
{
    /// <inheritdoc />
    public string CapabilityName => "SegmentedEncoderDial";
}
