using System.Windows;

namespace SimOs.Controls.Designer.Positioning
{
    /// <summary>
    /// Freeform positioning strategy — no grid or snap constraints.
    /// Items are placed at their exact normalized position on the canvas.
    /// </summary>
    public sealed class FreeformPositioningStrategy : IGridPositioningStrategy
    {
        public bool IsGrid => false;

        /// <summary>
        /// originX and originY are fractions of the item's own size. For example, an origin of 0.5
        /// centres the item on its position: x = 0.5, w = 0.2 on a 1000-wide canvas gives a left
        /// edge of 400.
        /// </summary>
        public Rect GetBounds(
            double normalizedX, double normalizedY,
            double normalizedW, double normalizedH,
            double canvasWidth, double canvasHeight,
            double originX = 0, double originY = 0)
        {
            double width = normalizedW * canvasWidth;
            double height = normalizedH * canvasHeight;
            double x = (normalizedX * canvasWidth) - (originX * width);
            double y = (normalizedY * canvasHeight) - (originY * height);
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Freeform has no cells, so every cell query returns the full canvas and every point maps
        /// to cell (0, 0).
        /// </summary>
        public Rect GetCellBounds(int column, int row, int columnSpan, int rowSpan,
            double canvasWidth, double canvasHeight)
        {
            // Freeform has no cells — return full canvas
            return new Rect(0, 0, canvasWidth, canvasHeight);
        }

        public (int column, int row) NormalizedToCell(Point normalizedPosition,
            double canvasWidth, double canvasHeight)
        {
            return (0, 0);
        }
    }
}
