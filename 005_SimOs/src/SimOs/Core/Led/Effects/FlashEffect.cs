/*
 * Immutable LED effect settings made of required on and off colors plus a period in milliseconds.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects;

public sealed record FlashEffect : ILedEffect
{
    public required RgbColor OnColor { get; init; }

    public required RgbColor OffColor { get; init; }

    public required int PeriodMs { get; init; }
}
