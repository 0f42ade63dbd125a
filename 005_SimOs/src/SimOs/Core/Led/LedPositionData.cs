namespace SimOs.Core.Led;

/// <summary>
/// Represents the geometric position of an LED as a pair of (X, Y) world coordinates.
/// </summary>
/// <param name="x">The horizontal coordinate.</param>
/// <param name="y">The vertical coordinate.</param>
public readonly struct LedPositionData(double x, double y)
{
    /// <summary>Gets the horizontal coordinate.</summary>
    public double X { get; } = x;

    /// <summary>Gets the vertical coordinate.</summary>
    public double Y { get; } = y;
}
