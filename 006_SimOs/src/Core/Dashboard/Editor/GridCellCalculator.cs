/*
 * Maps dashboard grid cells to pixel rectangles on an editor canvas, and maps drop positions back
 * to cells. GetCellBounds and NormalizedToCell both take off per-side padding and the gaps between
 * tracks. They then size columns and rows through ResolveColumnWidths and ResolveRowHeights, which
 * use fixed/star track definitions when present and plain proportion lists otherwise.
 * GetDisplacementOffset calls GetCellBounds twice to get the pixel shift between two cell origins.
 * The class is static and keeps no state, so results depend only on the grid and canvas size
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;


/// <summary>
/// Provides grid-cell positioning and displacement calculations for the dashboard editor.
/// Converts between cell-index space and pixel space based on the grid definition and canvas dimensions.
/// </summary>
public static class GridCellCalculator
{
    /// <summary>
    /// Calculates track dimensions from a list of track definitions.
    /// Fixed tracks keep their declared pixel size; star tracks split the remaining
    /// space proportionally.
    /// </summary>
    public static double[] CalculateTrackDimensions(
        IReadOnlyList<GridTrackDefinition> definitions,
        int count,
        double totalSize)
    {
        // Two passes are needed because star sizes depend on the total fixed size. For example,
        // [Fixed 100, Star 1, Star 2] over 400 gives totalFixed 100, totalStar 3, starSpace 300
        // and the result [100, 100, 200].
        double[] result = new double[count];
        double totalFixed = 0;
        double totalStar = 0;

        for (int i = 0; i < count; i++)
        {
            // Tracks beyond the supplied definitions fall back to OneStar, and definitions beyond
            // count are ignored.
            var def = i < definitions.Count ? definitions[i] : GridTrackDefinition.OneStar;
            if (def.Mode == GridSizeMode.Fixed)
            {
                result[i] = def.Value;
                totalFixed += def.Value;
            }
            else
            {
                totalStar += def.Value;
            }
        }

        // When fixed tracks exceed the total, star tracks get 0 while fixed tracks keep their full
        // size, so the sum can exceed totalSize.
        double starSpace = Math.Max(0, totalSize - totalFixed);
        // This avoids dividing by zero when there are no star tracks; the second loop then changes
        // nothing.
        if (totalStar <= 0) totalStar = 1;

        for (int i = 0; i < count; i++)
        {
            var def = i < definitions.Count ? definitions[i] : GridTrackDefinition.OneStar;
            if (def.Mode == GridSizeMode.Star)
            {
                result[i] = starSpace * def.Value / totalStar;
            }
        }

        return result;
    }

    public static double[] CalculateDimensions(
        IReadOnlyList<double>? proportions,
        int count,
        double totalSize)
    {
        double[] result = new double[count];

        // A missing list, or one whose length differs from count, splits the space equally: 300
        // over 3 gives 100 each. When count is 0 the loop never runs and an empty array is
        // returned.
        if (proportions == null || proportions.Count != count)
        {
            double equal = totalSize / count;
            for (int i = 0; i < count; i++)
                result[i] = equal;
            return result;
        }

        double total = 0;
        foreach (double p in proportions)
            total += p;

        // Each size is its share of the proportion sum: [1, 2, 1] over 400 gives [100, 200, 100].
        for (int i = 0; i < count; i++)
            result[i] = totalSize * (proportions[i] / total);

        return result;
    }

    /// <summary>
    /// Returns the pixel rect for a cell region identified by a (column, row) origin
    /// and column/row span.
    /// </summary>
    public static Rect GetCellBounds(
        int column,
        int row,
        int columnSpan,
        int rowSpan,
        EditableGridDefinition grid,
        double canvasWidth,
        double canvasHeight)
    {
        // Each side's padding falls back to the uniform Padding when it is not set.
        double paddingLeft = grid.PaddingLeft ?? grid.Padding;
        double paddingRight = grid.PaddingRight ?? grid.Padding;
        double paddingTop = grid.PaddingTop ?? grid.Padding;
        double paddingBottom = grid.PaddingBottom ?? grid.Padding;

        double available = canvasWidth - paddingLeft - paddingRight;
        double availableHeight = canvasHeight - paddingTop - paddingBottom;

        // There are Columns − 1 gaps between tracks. These are taken off before sizing, so track
        // sizes hold content only.
        double totalGapX = (grid.Columns - 1) * grid.CellGap;
        double totalGapY = (grid.Rows - 1) * grid.CellGap;

        double cellContentWidth = available - totalGapX;
        double cellContentHeight = availableHeight - totalGapY;

        double[] colWidths = ResolveColumnWidths(grid, cellContentWidth);
        double[] rowHeights = ResolveRowHeights(grid, cellContentHeight);

        // The left edge is the left padding plus every preceding column and its trailing gap. The
        // `< colWidths.Length` bounds stop the loops at the grid edge, so an origin or span past
        // it is truncated rather than failing.
        double tileLeft = paddingLeft;
        for (int dx = 0; dx < column && dx < colWidths.Length; dx++)
            tileLeft += colWidths[dx] + grid.CellGap;

        double tileTop = paddingTop;
        for (int dy = 0; dy < row && dy < rowHeights.Length; dy++)
            tileTop += rowHeights[dy] + grid.CellGap;

        // Gaps are added only between spanned columns, not before the first. For example, a
        // 420-wide canvas with padding 10, 4 equal columns and gap 10 gives columns of 92.5.
        // Column 1 with span 2 then has left 112.5 and width 195.
        double tileWidth = 0;
        for (int dx = column; dx < column + columnSpan && dx < colWidths.Length; dx++)
        {
            tileWidth += colWidths[dx];
            if (dx > column) tileWidth += grid.CellGap;
        }

        double tileHeight = 0;
        for (int dy = row; dy < row + rowSpan && dy < rowHeights.Length; dy++)
        {
            tileHeight += rowHeights[dy];
            if (dy > row) tileHeight += grid.CellGap;
        }

        return new Rect(tileLeft, tileTop, tileWidth, tileHeight);
    }

    /// <summary>
    /// Converts a normalized drop position (0..1) to the nearest cell origin (column, row),
    /// clamping so the tile stays within bounds.
    /// </summary>
    public static (int column, int row) NormalizedToCell(
        Point normalizedPosition,
        EditableGridDefinition grid,
        double canvasWidth,
        double canvasHeight)
    {
        double paddingLeft = grid.PaddingLeft ?? grid.Padding;
        double paddingRight = grid.PaddingRight ?? grid.Padding;
        double paddingTop = grid.PaddingTop ?? grid.Padding;
        double paddingBottom = grid.PaddingBottom ?? grid.Padding;

        double available = canvasWidth - paddingLeft - paddingRight;
        double availableHeight = canvasHeight - paddingTop - paddingBottom;

        double totalGapX = (grid.Columns - 1) * grid.CellGap;
        double totalGapY = (grid.Rows - 1) * grid.CellGap;
        double cellContentWidth = available - totalGapX;
        double cellContentHeight = availableHeight - totalGapY;

        double[] colWidths = ResolveColumnWidths(grid, cellContentWidth);
        double[] rowHeights = ResolveRowHeights(grid, cellContentHeight);

        // The point is scaled by the full canvas size, padding included, so the loops below
        // compare it in the same pixel space as GetCellBounds.
        double normX = normalizedPosition.X * canvasWidth;
        double normY = normalizedPosition.Y * canvasHeight;

        // A point past every zone keeps this default of the last column.
        int col = grid.Columns - 1;
        double accX = paddingLeft;
        for (int i = 0; i < grid.Columns; i++)
        {
            double end = accX + colWidths[i];
            // Each column's hit zone reaches half a gap past its right edge, and a point inside
            // the left padding lands in column 0. In the 420-wide example, X 0.5 is 210 px. Column
            // 1's zone ends at 205 + 5 = 210, which is not greater than 210, so the point falls to
            // column 2.
            if (normX < end + grid.CellGap / 2.0)
            {
                col = i;
                break;
            }
            accX = end + grid.CellGap;
        }

        int row = grid.Rows - 1;
        double accY = paddingTop;
        for (int i = 0; i < grid.Rows; i++)
        {
            double end = accY + rowHeights[i];
            if (normY < end + grid.CellGap / 2.0)
            {
                row = i;
                break;
            }
            accY = end + grid.CellGap;
        }

        return (Math.Clamp(col, 0, grid.Columns - 1), Math.Clamp(row, 0, grid.Rows - 1));
    }

    /// <summary>
    /// Calculates the cell offset vector for shifting a tile from one cell position to another.
    /// Returns a vector in pixels representing the displacement.
    /// </summary>
    public static Vector GetDisplacementOffset(
        int fromCol, int fromRow,
        int toCol, int toRow,
        int colSpan, int rowSpan,
        EditableGridDefinition grid,
        double canvasWidth, double canvasHeight)
    {
        // Both rects use the same span, so only the origin differs, and the vector is the
        // difference of their top-left corners.
        Rect fromBounds = GetCellBounds(fromCol, fromRow, colSpan, rowSpan, grid, canvasWidth, canvasHeight);
        Rect toBounds = GetCellBounds(toCol, toRow, colSpan, rowSpan, grid, canvasWidth, canvasHeight);

        return new Vector(toBounds.X - fromBounds.X, toBounds.Y - fromBounds.Y);
    }

    private static double[] ResolveColumnWidths(EditableGridDefinition grid, double cellContentWidth)
    {
        // Track definitions take precedence when the list has entries; they are converted to
        // domain values for CalculateTrackDimensions. An empty or missing list falls back to the
        // ColumnWidths proportions.
        if (grid.ColumnDefinitions is { Count: > 0 })
        {
            return CalculateTrackDimensions(
                grid.ColumnDefinitions.Select(d => d.ToDomain()).ToList(),
                grid.Columns,
                cellContentWidth);
        }

        return CalculateDimensions(
            grid.ColumnWidths,
            grid.Columns,
            cellContentWidth);
    }

    /// <summary>
    /// This mirrors ResolveColumnWidths for rows, using RowDefinitions first and RowHeights
    /// otherwise.
    /// </summary>
    private static double[] ResolveRowHeights(EditableGridDefinition grid, double cellContentHeight)
    {
        if (grid.RowDefinitions is { Count: > 0 })
        {
            return CalculateTrackDimensions(
                grid.RowDefinitions.Select(d => d.ToDomain()).ToList(),
                grid.Rows,
                cellContentHeight);
        }

        return CalculateDimensions(
            grid.RowHeights,
            grid.Rows,
            cellContentHeight);
    }
}
