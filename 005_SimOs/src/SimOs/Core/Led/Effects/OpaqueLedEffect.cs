using System.Text.Json;

namespace SimOs.Core.Led.Effects;

/// <summary>
/// Wraps a JSON effect definition.
/// </summary>
public sealed record OpaqueLedEffect : ILedEffect
{
    /// <summary>
    /// Required together with the raw payload, which is kept as a JsonElement.
    /// </summary>
    public required string Discriminator { get; init; }

    public required JsonElement Payload { get; init; }
}
