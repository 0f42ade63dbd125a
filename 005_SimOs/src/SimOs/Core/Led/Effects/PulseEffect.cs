using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Pulses between a base color and a peak color over a fixed period.
/// </summary>
public sealed record PulseEffect : ILedEffect
{
    public required RgbColor BaseColor { get; init; }
    public required RgbColor PeakColor { get; init; }
    /// <summary>
    /// Required with no default, so each effect states one full base-to-peak cycle length in
    /// milliseconds.
    /// </summary>
    public required int PeriodMs { get; init; }
    /// <summary>
    /// Defaults to Sine when no curve is given.
    /// </summary>
    public PulseCurve Curve { get; init; } = PulseCurve.Sine;
}
