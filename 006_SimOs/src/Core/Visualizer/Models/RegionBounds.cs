/*
 * A region's shape in coordinates relative to image size, serialized with lowercase JSON keys. The
 * conversion methods multiply by pixel dimensions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;

namespace SimOs.Core.Visualizer.Models;

public sealed class RegionBounds
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    [JsonPropertyName("width")]
    public double Width { get; init; }

    [JsonPropertyName("height")]
    public double Height { get; init; }

    [JsonPropertyName("radius")]
    public double? Radius { get; init; }

    [JsonPropertyName("points")]
    public IReadOnlyList<NormalizedPoint> Points { get; init; }

    /// <summary>
    /// Derived from the box and left out of JSON. For example, X 0.2 with Width 0.4 gives a center
    /// X of 0.4.
    /// </summary>
    [JsonIgnore]
    public Point Center => new(X + Width / 2d, Y + Height / 2d);

    public Rect ToPixelRect(double imageWidth, double imageHeight)
        => new(X * imageWidth, Y * imageHeight, Width * imageWidth, Height * imageHeight);

    /// <summary>
    /// Radius scales by image width alone, so 0.1 on a 500-pixel-wide image is 50 pixels whatever
    /// the height. Returns null when no radius is set.
    /// </summary>
    public double? GetPixelRadius(double imageWidth)
        => Radius is double radius ? radius * imageWidth : null;
}
