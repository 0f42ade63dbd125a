/*
 * A point stored as fractions of an image's size and serialized with lowercase x and y keys.
 * ToPixelPoint scales it: (0.5, 0.25) on a 200×100 image gives (100, 25).
 */
using System.Text.Json.Serialization;
using System.Windows;

namespace SimOs.Core.Visualizer.Models;

public sealed class NormalizedPoint
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    public Point ToPixelPoint(double imageWidth, double imageHeight)
        => new(X * imageWidth, Y * imageHeight);
}
