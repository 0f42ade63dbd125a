/*
 * Describes a gradient as a direction, an optional angle and an ordered list of color stops, with
 * fixed JSON property names and a helper for the common two-stop case.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Gradient;

public sealed record GradientDefinition
{
    [JsonPropertyName("direction")]
    public GradientDirection Direction { get; init; } = GradientDirection.LeftToRight;

    /// <summary>
    /// GradientProjector reads this only when Direction is Custom; every other direction ignores
    /// it.
    /// </summary>
    [JsonPropertyName("customAngleDegrees")]
    public double CustomAngleDegrees { get; init; }

    /// <summary>
    /// Defaults to Empty rather than default(ImmutableArray), so counting or enumerating an unset
    /// Stops does not throw.
    /// </summary>
    [JsonPropertyName("stops")]
    public ImmutableArray<GradientStop> Stops { get; init; } = ImmutableArray<GradientStop>.Empty;

    /// <summary>Create a two-stop gradient.</summary>
    public static GradientDefinition FromTwoColors(
        ArgbColor start,
        ArgbColor end,
        GradientDirection direction = GradientDirection.LeftToRight)
    {
        return new GradientDefinition
        {
            Direction = direction,
            Stops = ImmutableCollectionsMarshal.AsImmutableArray(
            [
                new GradientStop(0.0, start),
                new GradientStop(1.0, end),
            ]),
        };
    }
}
