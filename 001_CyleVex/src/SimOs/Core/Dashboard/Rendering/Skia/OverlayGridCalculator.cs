/*
 * Splits a content rectangle into a rows-by-columns array of cell rectangles separated by a fixed
 * gap, and merges spanned cells into element bounds. Gaps are subtracted first. The rest goes to
 * tracks by fixed-pixel and star definitions or, when there are none, by plain proportions or
 * equal shares. Cells are laid out left to right and top to bottom from the content's top-left
 * corner.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Shared grid column/row size calculator.
/// </summary>
public static class OverlayGridCalculator
{
    /// <summary>
    /// Computes cell bounds for a dashboard grid within the given content area.
    /// </summary>
    public static SKRect[,] ComputeCellBounds(SKRect contentBounds, DashboardGridDefinition grid)
    {
        int columns = grid.Columns;
        int rows = grid.Rows;
        var cells = new SKRect[rows, columns];

        // There is one gap fewer than tracks: 3 columns with gap 10 reserve 20 px, leaving 300 of
        // a 320 px width.
        float totalGap = grid.CellGap * (columns - 1);
        float availableWidth = contentBounds.Width - totalGap;
        float totalGapH = grid.CellGap * (rows - 1);
        float availableHeight = contentBounds.Height - totalGapH;

        float[] columnWidths;
        // Track definitions take precedence over ColumnWidths whenever the list has at least one
        // entry.
        if (grid.ColumnDefinitions is { Count: > 0 })
        {
            columnWidths = ComputeTrackSizes(availableWidth, columns, grid.ColumnDefinitions);
        }
        else
        {
            columnWidths = ComputeSizes(availableWidth, columns, grid.ColumnWidths);
        }

        float[] rowHeights;
        if (grid.RowDefinitions is { Count: > 0 })
        {
            rowHeights = ComputeTrackSizes(availableHeight, rows, grid.RowDefinitions);
        }
        else
        {
            rowHeights = ComputeSizes(availableHeight, rows, grid.RowHeights);
        }

        float currentY = contentBounds.Top;
        for (int r = 0; r < rows; r++)
        {
            float currentX = contentBounds.Left;
            for (int c = 0; c < columns; c++)
            {
                cells[r, c] = new SKRect(
                    currentX,
                    currentY,
                    currentX + columnWidths[c],
                    currentY + rowHeights[r]);
                // Each step advances by track size plus gap, so with 100 px columns and gap 10 the
                // second cell starts at Left + 110.
                currentX += columnWidths[c] + grid.CellGap;
            }
            currentY += rowHeights[r] + grid.CellGap;
        }

        return cells;
    }

    /// <summary>
    /// Gets the combined bounds for an element spanning multiple grid cells.
    /// </summary>
    public static SKRect GetElementBounds(
        SKRect[,] cells,
        int column,
        int row,
        int colSpan,
        int rowSpan)
    {
        // Spans are clamped to the last row and column, so a span running off the grid stops at
        // its edge. The check below then rejects origins beyond the grid.
        int maxRow = Math.Min(row + rowSpan - 1, cells.GetLength(0) - 1);
        int maxCol = Math.Min(column + colSpan - 1, cells.GetLength(1) - 1);

        if (row >= cells.GetLength(0) || column >= cells.GetLength(1))
            return SKRect.Empty;

        var topLeft = cells[row, column];
        var bottomRight = cells[maxRow, maxCol];

        return new SKRect(
            topLeft.Left,
            topLeft.Top,
            bottomRight.Right,
            bottomRight.Bottom);
    }

    /// <summary>
    /// Works in two passes. Fixed tracks take their pixel value, and star tracks then share the
    /// remainder by weight. Tracks past the list count as one star. For example, 300 px with [Fixed
    /// 100, Star 1, Star 3] gives 100, 50 and 150.
    /// </summary>
    internal static float[] ComputeTrackSizes(
        float available,
        int count,
        IReadOnlyList<GridTrackDefinition> definitions)
    {
        var sizes = new float[count];
        float fixedPx = 0;
        double starWeight = 0;

        for (int i = 0; i < count; i++)
        {
            var def = i < definitions.Count
                ? definitions[i]
                : GridTrackDefinition.OneStar;
            if (def.Mode == GridSizeMode.Fixed)
            {
                float px = (float)def.Value;
                sizes[i] = px;
                fixedPx += px;
            }
            else
            {
                starWeight += def.Value;
            }
        }

        // Fixed tracks larger than the space leave zero for stars rather than a negative share,
        // and they are not shrunk themselves.
        float remaining = Math.Max(0, available - fixedPx);
        // This keeps the division defined, and with zero weight every star track gets zero.
        if (starWeight <= 0) starWeight = 1.0;

        for (int i = 0; i < count; i++)
        {
            var def = i < definitions.Count
                ? definitions[i]
                : GridTrackDefinition.OneStar;
            if (def.Mode == GridSizeMode.Star)
            {
                sizes[i] = (float)(remaining * def.Value / starWeight);
            }
        }

        return sizes;
    }

    private static float[] ComputeSizes(
        float available,
        int count,
        IReadOnlyList<double>? proportions)
    {
        var sizes = new float[count];

        if (proportions is null || proportions.Count == 0)
        {
            // Equal distribution
            float equal = available / count;
            Array.Fill(sizes, equal);
        }
        else
        {
            double total = 0;
            for (int i = 0; i < count; i++)
            {
                total += i < proportions.Count ? proportions[i] : 1.0;
            }
            // A non-positive total becomes the track count, so the division stays defined.
            if (total <= 0)
            {
                total = count;
            }

            for (int i = 0; i < count; i++)
            {
                // Tracks past the list get weight 1.0, e.g. [2] over 3 tracks of 400 gives
                // 400*2/4, then 100 and 100.
                double proportion = i < proportions.Count ? proportions[i] : 1.0;
                sizes[i] = (float)(available * proportion / total);
            }
        }

        return sizes;
    }
}
