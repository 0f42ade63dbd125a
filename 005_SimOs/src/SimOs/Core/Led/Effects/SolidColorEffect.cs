using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Fills all pixels with one colour.
/// </summary>
public sealed record SolidColorEffect : ILedEffect
{
    /// <summary>
    /// Colour applied to every pixel; the effect has no other settings.
    /// </summary>
    public required RgbColor Color { get; init; }
}
