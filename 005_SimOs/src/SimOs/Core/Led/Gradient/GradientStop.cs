/*
 * Pairs a position along the gradient axis with a color, written to JSON as a position number and
 * a packed argb integer.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Gradient;

public readonly record struct GradientStop
{
    public GradientStop(double position, ArgbColor color)
    {
        Position = position;
        Color = color;
    }

    [JsonPropertyName("position")]
    public double Position { get; init; }

    [JsonIgnore]
    public ArgbColor Color { get; init; }

    /// <summary>
    /// The getter packs Color and init unpacks into Color, so an argb value of -16711936
    /// (0xFF00FF00) reads back as opaque green.
    /// </summary>
    [JsonPropertyName("argb")]
    public int ArgbValue
    {
        get => Color.ToArgbInt();
        init => Color = ArgbColor.FromArgbInt(value);
    }

    /// <summary>
    /// Keeps JSON properties that match no member so they are written back out when the stop is
    /// serialized again.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
