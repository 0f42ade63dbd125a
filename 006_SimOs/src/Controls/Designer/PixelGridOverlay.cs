using System.Windows;
using System.Windows.Media;

namespace SimOs.Controls.Designer;

/// <summary>
/// Utility class for rendering a pixel grid overlay and checkerboard background
/// in tiling designers.
/// </summary>
public static class PixelGridOverlay
{
    /// <summary>
    /// Minimum zoom level at which pixel grid lines are visible.
    /// </summary>
    public const double MinZoomForPixelGrid = 3.0;

    /// <summary>
    /// The alpha value for grid line color. Value of 20 (out of 255) gives ~8% opacity.
    /// This is subtle enough to not obscure content while still being visible on dark backgrounds.
    /// </summary>
    private const byte GridLineAlpha = 20;

    /// <summary>
    /// Determines whether the pixel grid should be shown at the given zoom level.
    /// </summary>
    /// <param name="zoom">The current zoom level.</param>
    /// <returns>True if zoom is at or above <see cref="MinZoomForPixelGrid"/>; otherwise false.</returns>
    public static bool ShouldShow(double zoom)
    {
        // Below 3x a tile would be under 3 screen pixels wide, so the lines would crowd together;
        // at exactly 3.0 the grid shows.
        return zoom >= MinZoomForPixelGrid;
    }

    /// <summary>
    /// Computes the grid tile size for a given zoom level.
    /// </summary>
    /// <param name="zoom">The current zoom level.</param>
    /// <returns>The tile size, equal to the zoom level.</returns>
    public static double ComputeTileSize(double zoom)
    {
        // One source pixel spans zoom screen units, so one tile is one pixel, e.g. zoom 8 gives
        // 8-unit tiles.
        return zoom;
    }

    /// <summary>
    /// Creates a grid brush with lines drawn along the top and left edge of each tile.
    /// </summary>
    /// <param name="zoom">The current zoom level, used as the tile size.</param>
    /// <returns>A frozen <see cref="DrawingBrush"/> with a repeating pixel grid pattern.</returns>
    public static DrawingBrush CreateGridBrush(double zoom)
    {
        double tileSize = ComputeTileSize(zoom);

        var semiTransparentWhite = new SolidColorBrush(Color.FromArgb(GridLineAlpha, 255, 255, 255));

        // A 0.5-wide pen centred on the tile edge keeps the lines thin at every zoom.
        var pen = new Pen(semiTransparentWhite, 0.5);
        // Freezing makes the pen immutable and lets the brush built from it be frozen as well.
        pen.Freeze();

        // Draw grid lines at tile boundaries
        var drawing = new GeometryDrawing
        {
            Pen = pen,
            Geometry = new GeometryGroup
            {
                Children =
                {
                    new LineGeometry(new Point(0, 0), new Point(tileSize, 0)),
                    new LineGeometry(new Point(0, 0), new Point(0, tileSize)),
                }
            }
        };

        // Absolute units make the viewport measure in device-independent units, not as a fraction
        // of the filled area, so each tile is exactly tileSize.
        var brush = new DrawingBrush
        {
            Drawing = drawing,
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, tileSize, tileSize),
            ViewportUnits = BrushMappingMode.Absolute,
        };

        // A frozen brush cannot be changed later and can be used from other threads; a new zoom
        // needs a new brush.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Creates a checkerboard brush with 10px cells.
    /// Uses a fixed 20px tile — in WPF the brush auto-scales when the canvas is zoomed.
    /// </summary>
    /// <returns>A frozen <see cref="DrawingBrush"/> with a repeating checkerboard pattern.</returns>
    public static DrawingBrush CreateCheckerboardBrush()
    {
        // Freezing is needed before the drawing group can be frozen along with the brush.
        var lightGrey = new SolidColorBrush(Color.FromRgb(204, 204, 204));
        var darkerGrey = new SolidColorBrush(Color.FromRgb(170, 170, 170));
        lightGrey.Freeze();
        darkerGrey.Freeze();

        var drawingGroup = new DrawingGroup();

        // Background (light) - fills the full tile
        drawingGroup.Children.Add(new GeometryDrawing(lightGrey, null,
            new RectangleGeometry(new Rect(0, 0, 20, 20))));

        // Checkerboard cells (darker) - top-left and bottom-right quadrants
        drawingGroup.Children.Add(new GeometryDrawing(darkerGrey, null,
            new GeometryGroup
            {
                Children =
                {
                    new RectangleGeometry(new Rect(0, 0, 10, 10)),
                    new RectangleGeometry(new Rect(10, 10, 10, 10)),
                }
            }));

        // The 20x20 tile holds a 2x2 pattern of 10-unit cells. Darker cells at top-left and
        // bottom-right over the light background give the alternating pattern when tiled.
        var brush = new DrawingBrush
        {
            Drawing = drawingGroup,
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 20, 20),
            ViewportUnits = BrushMappingMode.Absolute,
        };

        brush.Freeze();
        return brush;
    }
}
