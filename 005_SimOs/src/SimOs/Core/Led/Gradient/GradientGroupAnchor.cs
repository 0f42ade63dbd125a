/*
 * A point with X and Y coordinates, written to JSON as x and y.
 */
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Gradient;

public sealed record GradientGroupAnchor
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }
}
