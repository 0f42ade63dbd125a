using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Applies a single color to each shift group (A/B/C...).
/// </summary>
public sealed record PerGroupColorMapEffect : ILedEffect
{
    /// <summary>
    /// Keys match group names with the dictionary's own comparer, which unlike Overrides elsewhere
    /// is not fixed here.
    /// </summary>
    public required IReadOnlyDictionary<string, RgbColor> ColorsByGroup { get; init; }
}
