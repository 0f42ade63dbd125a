namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Encoder hardware capability: detent counts, optional push-mode and pulse-width.
/// </summary>
public record EncoderCapability : IDeviceCapability
{
    /// <summary>Default detent count when firmware does not advertise a specific value.</summary>
    public const int DefaultDetentCount = 12;

    /// <summary>Number of encoders on the device.</summary>
    public int EncoderCount { get; init; }

    /// <summary>Advertised detent counts per encoder index, when available.</summary>
    public IReadOnlyList<int> DetentCounts { get; init; } = [];

    /// <summary>Indicates whether push-button mode packets are supported on this firmware.</summary>
    public bool SupportsPushButtonMode { get; init; } = true;

    /// <summary>Indicates whether push-button pulse-width packets are supported.</summary>
    public bool SupportsPulseWidth { get; init; } = true;

    /// <summary>Supported pulse-width lower bound.</summary>
    public int PulseWidthMin { get; init; } = 10;

    /// <summary>Supported pulse-width upper bound.</summary>
    public int PulseWidthMax { get; init; } = 250;

    /// <inheritdoc />
    public string CapabilityName => "Encoder";

    /// <summary>
    /// Detent count for a zero-based encoder index with <see cref="DefaultDetentCount"/> fallback.
    /// </summary>
    public int DetentCountFor(int encoderIndex)
    {
        // An out-of-range or negative index falls back to the default instead of throwing, so
        // callers may pass any encoder index, even beyond EncoderCount.
        if (encoderIndex < 0 || encoderIndex >= DetentCounts.Count)
        {
            return DefaultDetentCount;
        }

        var count = DetentCounts[encoderIndex];
        // Firmware may report zero or a negative count for an encoder; either is treated as not
        // advertised. Example: DetentCounts [24, 0] gives 24 for index 0, 12 for index 1, and 12
        // for index 5.
        return count > 0 ? count : DefaultDetentCount;
    }
}
