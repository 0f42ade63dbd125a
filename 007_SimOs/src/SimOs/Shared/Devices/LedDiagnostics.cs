namespace SimOs.Shared.Devices;

/// <summary>
/// Read-only v3.4 renderer health from <see cref="StatusDetail.LedStatus"/>.
/// Counters are snapshots of monotonic firmware counters; use them for deltas and
/// operational display, not as durable logging or a replacement for an oscilloscope.
/// </summary>
public sealed record LedDiagnostics
{
    /// <summary>
    /// The three counters are required, while the Screen-related counters are optional init
    /// properties left null when the status response does not carry them.
    /// </summary>
    public LedDiagnostics(uint frames, uint drops, uint maxRenderMicroseconds)
    {
        Frames = frames;
        Drops = drops;
        MaxRenderMicroseconds = maxRenderMicroseconds;
    }

    /// <summary>
    /// The counter is a raw snapshot that can wrap as a uint, so deltas should use unchecked
    /// subtraction.
    /// </summary>
    public uint Frames { get; }
    public uint Drops { get; }
    public uint MaxRenderMicroseconds { get; }

    /// <summary>Screen-to-On edges observed by v3.4 firmware.</summary>
    public uint? ScreenSwitchOns { get; init; }

    /// <summary>Drops since the last Screen-to-On edge, including the newly-observed drop.</summary>
    public uint? DropsAfterScreenSwitchOn { get; init; }

    /// <summary>Bad 'L' payloads refused while Screen remained Off.</summary>
    public uint? RefusedLedPackets { get; init; }
}
