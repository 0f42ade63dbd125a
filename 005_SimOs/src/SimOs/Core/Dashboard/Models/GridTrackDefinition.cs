namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Defines a single row or column within a grid pod layout.
/// Mirrors WPF's <c>RowDefinition</c>/<c>ColumnDefinition</c> sizing model:
/// <list type="bullet">
///   <item><description><see cref="GridSizeMode.Star"/> — proportional share of remaining space</description></item>
///   <item><description><see cref="GridSizeMode.Auto"/>  — sized to content</description></item>
///   <item><description><see cref="GridSizeMode.Fixed"/> — exact pixel width or height</description></item>
/// </list>
/// </summary>
public sealed record GridTrackDefinition
{
    /// <summary>How this track is sized. Defaults to <see cref="GridSizeMode.Star"/> with weight 1.</summary>
    public GridSizeMode Mode { get; init; } = GridSizeMode.Star;

    /// <summary>
    /// Interpretation depends on <see cref="Mode"/>:
    /// weight multiplier for Star, ignored for Auto, pixel count for Fixed.
    /// </summary>
    public double Value { get; init; } = 1.0;

    /// <summary>Shorthand for a single-weight star track. Common in dashboard XML.</summary>
    public static GridTrackDefinition OneStar => new();

    /// <summary>Creates a star track with the specified weight.</summary>
    public static GridTrackDefinition Star(double weight) => new() { Mode = GridSizeMode.Star, Value = weight };

    /// <summary>Creates a fixed-pixel track.</summary>
    public static GridTrackDefinition Fixed(double pixels) => new() { Mode = GridSizeMode.Fixed, Value = pixels };
}
