/*
 * Snaps normalized positions and sizes onto the cells of an editable grid and returns pixel
 * rectangles, passing the cell arithmetic to GridCellCalculator. GetBounds finds the cell under
 * the normalized top-left corner. It turns the normalized width and height into column and row
 * spans by scaling with the grid's counts. It then clamps the spans to the remaining cells and
 * asks for that range's bounds.
 */
using System;
using System.Windows;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Positioning
{
    public sealed class GridPositioningStrategy : IGridPositioningStrategy
    {
        private readonly EditableGridDefinition _grid;

        public GridPositioningStrategy(EditableGridDefinition grid)
        {
            // A null grid is rejected here, so later members can use it without checks.
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        }

        public bool IsGrid => true;

        public Rect GetBounds(
            double normalizedX, double normalizedY,
            double normalizedW, double normalizedH,
            double canvasWidth, double canvasHeight,
            double originX = 0, double originY = 0)
        {
            var (col, row) = NormalizedToCell(
                new Point(normalizedX, normalizedY),
                canvasWidth, canvasHeight);

            // Example: width 0.3 on 4 columns gives 1.2, which rounds to span 1, and a width that
            // rounds to 0 is raised to 1.
            int colSpan = Math.Max(1, (int)Math.Round(normalizedW * _grid.Columns));
            int rowSpan = Math.Max(1, (int)Math.Round(normalizedH * _grid.Rows));

            // This caps spans at the cells left past the start, so column 2 of 4 allows at most 2.
            // Math.Max keeps the upper bound at least 1, because Math.Clamp throws when max is
            // below min.
            colSpan = Math.Clamp(colSpan, 1, Math.Max(1, _grid.Columns - col));
            rowSpan = Math.Clamp(rowSpan, 1, Math.Max(1, _grid.Rows - row));

            return GetCellBounds(col, row, colSpan, rowSpan, canvasWidth, canvasHeight);
        }

        public Rect GetCellBounds(
            int column, int row,
            int columnSpan, int rowSpan,
            double canvasWidth, double canvasHeight)
        {
            return GridCellCalculator.GetCellBounds(
                column, row, columnSpan, rowSpan,
                _grid, canvasWidth, canvasHeight);
        }

        public (int column, int row) NormalizedToCell(
            Point normalizedPosition,
            double canvasWidth,
            double canvasHeight)
        {
            return GridCellCalculator.NormalizedToCell(
                normalizedPosition, _grid, canvasWidth, canvasHeight);
        }
    }
}
