namespace SimOs.Core.Dashboard.Input;

/// <summary>Axis-aligned rectangle in device-pixel coordinates.</summary>
public readonly record struct HitBounds(double X, double Y, double Width, double Height)
{
    /// <summary>Returns whether an inclusive-left and inclusive-top point is inside this rectangle.</summary>
    /// <remarks>
    /// Adjacent component rectangles therefore do not both hit a shared boundary coordinate.
    /// Empty or negative-size bounds are always missed.
    /// </remarks>
    public bool Contains(double x, double y)
    {
        // Comparing x - Width against X keeps the right and bottom edges exclusive; a zero or
        // negative Width or Height makes that test fail for every x >= X.
        return x >= X && x - Width < X && y >= Y && y - Height < Y;
    }
}
