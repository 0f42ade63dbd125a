namespace SimOs.Core.Devices.Capabilities;

/// <summary>
/// Declares UltraLINK multi-encoder / mode-modifier support.
/// </summary>
public record UltraLinkCapability : IDeviceCapability
{
    /// <summary>Maximum number of encoder slots (default: 5).</summary>
    public int MaxEncoders { get; init; } = 5;

    /// <summary>Maximum number of modes per encoder (default: 12).</summary>
    public int MaxModesPerEncoder { get; init; } = 12;

    /// <summary>Whether encoder mode merging is supported.</summary>
    public bool SupportsMergedMode { get; init; } = true;

    /// <inheritdoc />
    public string CapabilityName => "UltraLink";
}
