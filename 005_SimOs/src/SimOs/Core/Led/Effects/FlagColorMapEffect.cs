using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Flag order keys are comma separated strings, so each distinct order needs its own entry.
/// </summary>
public sealed record FlagColorMapEffect : ILedEffect
{
    /// <summary>
    /// Maps telemetry flag order strings (comma separated) to colors.
    /// </summary>
    public required IReadOnlyDictionary<string, RgbColor> FlagColors { get; init; }

    /// <summary>
    /// Not required, so this stays null unless set.
    /// </summary>
    public IReadOnlyDictionary<string, FlagPresentation> FlagPresentations { get; init; }

    /// <summary>
    /// Color used when the order is empty or missing.
    /// </summary>
    public RgbColor IdleColor { get; init; }
}
