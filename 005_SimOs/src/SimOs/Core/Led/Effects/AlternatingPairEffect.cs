/*
 * Immutable settings record for an LED effect, holding two required colors and a millisecond
 * period.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

public sealed record AlternatingPairEffect : ILedEffect
{
    public required RgbColor ColorA { get; init; }

    public required RgbColor ColorB { get; init; }

    public required int PeriodMs { get; init; }
}
