using System.Windows;

namespace SimOs.Controls.Designer.Positioning;

/// <summary>
/// Strategy that defines how normalized positions within a grid are mapped to canvas bounds.
/// </summary>
public interface IGridPositioningStrategy
{
    /// <summary>
    /// True when this strategy positions items on a grid.
    /// </summary>
    bool IsGrid { get; }

    /// <summary>
    /// Returns the bounds of an item given its normalized grid position and size,
    /// relative to an origin point.
    /// </summary>
    Rect GetBounds(
        double normalizedX, double normalizedY,
        double normalizedW, double normalizedH,
        double canvasWidth, double canvasHeight,
        double originX = 0, double originY = 0);

    /// <summary>
    /// Returns the bounds of a specific cell in the grid.
    /// </summary>
    Rect GetCellBounds(int column, int row, int columnSpan, int rowSpan, double canvasWidth, double canvasHeight);

    /// <summary>
    /// Converts a normalized position to grid cell coordinates.
    /// </summary>
    /// <returns>A tuple of (column, row) indices.</returns>
    (int column, int row) NormalizedToCell(Point normalizedPosition, double canvasWidth, double canvasHeight);
}
