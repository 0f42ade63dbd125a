using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Defines outer/inner zone colors. Optionally flashes at a fixed period.
/// </summary>
public sealed record SegmentedZonesEffect : ILedEffect
{
    public required RgbColor OuterColor { get; init; }
    public required RgbColor InnerColor { get; init; }
    /// <summary>
    /// Null means the zones stay solid; a value is the flash period in milliseconds.
    /// </summary>
    public int? FlashPeriodMs { get; init; }
}
