/*
 * Immutable pairing of a required LED effect with an optional MaxDisplayMs value.
 */
namespace SimOs.Core.Led.Effects;

public sealed record FlagPresentation
{
    public required ILedEffect Effect { get; init; }
    public int? MaxDisplayMs { get; init; }
}
