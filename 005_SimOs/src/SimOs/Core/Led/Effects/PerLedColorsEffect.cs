using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Applies an explicit per-LED color list. Each color is applied to a consecutive LED starting from the
/// anchor position + offset.
/// </summary>
public sealed record PerLedColorsEffect : ILedEffect
{
    /// <summary>
    /// Each entry takes the next LED after the anchor and offset, so list length sets how many LEDs
    /// change.
    /// </summary>
    public required IReadOnlyList<RgbColor> Colors { get; init; }
    public LedAnchor Anchor { get; init; }
    /// <summary>
    /// Defaults to zero, placing the first color directly at the anchor position.
    /// </summary>
    public int Offset { get; init; }

    /// <summary>
    /// When set, toggles the effect between its solid colors and black with this period (both phases equal).
    /// </summary>
    public int? FlashPeriodMs { get; init; }
}
