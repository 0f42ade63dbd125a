/*
 * Draws the theme's dashboard grid separator lines as a single filled path. Render turns the
 * grid's padding, cell gap and row and column proportions into cell sizes, places a candidate line
 * in the middle of the gap after each row and column, and keeps the indices listed in the theme.
 * BuildGridShape lays each kept line as a rectangle spanning the inset display area. When
 * intersections are enabled, it merges a rounded joint from BuildIntersectionJoint into every
 * crossing, so the lines meet with curved inner corners.
 */
using SkiaSharp;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia
{
    public static class SkiaGridLineRenderer
    {
        // Radius of the rounded corners at line intersections, as a multiple of the
        // line thickness; e.g. a 2 px line gets 6 px rounded corners.
        private const float IntersectionCornerRadiusFactor = 3f;

        public static void Render(SKCanvas canvas, SkiaDashboardRenderContext context)
        {
            var theme = context.Theme;
            if (!theme.ShowGridLines)
            {
                return;
            }

            // Returns early only when both index lists are missing or empty; an index list with
            // only out-of-range entries is caught later at the count check.
            if ((theme.GridHorizontalLines == null || theme.GridHorizontalLines.Length == 0) &&
                (theme.GridVerticalLines == null || theme.GridVerticalLines.Length == 0))
            {
                return;
            }

            var displaySize = context.DisplaySize;
            var grid = context.ActiveGrid;

            float hInset = (float)(theme.GridLineInsetHorizontal ?? theme.GridLineInset);
            float vInset = (float)(theme.GridLineInsetVertical ?? theme.GridLineInset);

            float gridLeft = grid.PaddingLeft ?? grid.Padding;
            float gridTop = grid.PaddingTop ?? grid.Padding;
            float gridBottom = grid.PaddingBottom ?? grid.Padding;
            float gridRight = grid.PaddingRight ?? grid.Padding;

            // Each line is centred on its computed position, extending halfThickness to either
            // side.
            float thickness = (float)theme.GridLineThickness;
            float halfThickness = thickness / 2.0f;

            float availableHeight = displaySize.Height - gridTop - gridBottom;
            float availableWidth = displaySize.Width - gridLeft - gridRight;

            // Only the gaps between cells are subtracted; e.g. 3 rows with a CellGap of 8 remove
            // 16 px before the rows share the height.
            float totalVerticalGap = (float)(grid.Rows - 1) * (float)grid.CellGap;
            float totalHorizontalGap = (float)(grid.Columns - 1) * (float)grid.CellGap;

            var rowHeights = CalculateDimensions(grid.RowHeights, grid.Rows, availableHeight - totalVerticalGap);
            var colWidths = CalculateDimensions(grid.ColumnWidths, grid.Columns, availableWidth - totalHorizontalGap);

            var rowYPositions = CalculateRowYPositions(grid, rowHeights, gridTop);
            var colXPositions = CalculateColumnXPositions(grid, colWidths, gridLeft);

            // Lines span the display minus the theme inset, not the grid padding, so they can run
            // into the padding area.
            var extent = new SKRect(hInset, vInset, displaySize.Width - hInset, displaySize.Height - vInset);

            var horizontalYs = new System.Collections.Generic.List<float>();
            var verticalXs = new System.Collections.Generic.List<float>();

            if (theme.GridHorizontalLines != null)
            {
                foreach (var index in theme.GridHorizontalLines)
                {
                    // Indices outside the row range are ignored. Index i selects the line after
                    // row i, so the last index sits below the final row, in the bottom padding.
                    if (index >= 0 && index < rowYPositions.Length)
                    {
                        horizontalYs.Add(rowYPositions[index]);
                    }
                }
            }

            if (theme.GridVerticalLines != null)
            {
                foreach (var index in theme.GridVerticalLines)
                {
                    if (index >= 0 && index < colXPositions.Length)
                    {
                        verticalXs.Add(colXPositions[index]);
                    }
                }
            }

            if (horizontalYs.Count == 0 && verticalXs.Count == 0)
            {
                return;
            }

            // With intersections off, the radius of 0 makes BuildGridShape skip the joint pass.
            float cornerRadius = theme.ShowGridIntersections
                ? thickness * IntersectionCornerRadiusFactor
                : 0f;

            // The path is disposed after drawing, while the paint is owned by SkiaRenderCache.
            using var shape = BuildGridShape(horizontalYs, verticalXs, extent, halfThickness, cornerRadius);
            canvas.DrawPath(shape, SkiaRenderCache.GetFillPaint(theme.GridLineColor));
        }

        private static SKPath BuildGridShape(
            System.Collections.Generic.List<float> horizontalLines,
            System.Collections.Generic.List<float> verticalLines,
            SKRect extent, float halfThickness, float cornerRadius)
        {
            var builder = new SKPathBuilder();
            // Overlapping rectangles in one path still fill as one solid shape under the default
            // winding fill.
            foreach (var y in horizontalLines)
            {
                builder.AddRect(new SKRect(
                    extent.Left, y - halfThickness,
                    extent.Right, y + halfThickness));
            }

            foreach (var x in verticalLines)
            {
                builder.AddRect(new SKRect(
                    x - halfThickness, extent.Top,
                    x + halfThickness, extent.Bottom));
            }

            var shape = builder.Detach();

            if (cornerRadius <= 0f)
            {
                return shape;
            }

            foreach (float y in horizontalLines)
            {
                foreach (float x in verticalLines)
                {
                    using var joint = BuildIntersectionJoint(x, y, extent, halfThickness, cornerRadius);
                    // Each crossing is unioned into the running shape. If Op fails, the crossing
                    // is left square and the previous shape is kept; on success, the old native
                    // path is disposed before being replaced.
                    var combined = shape.Op(joint, SKPathOp.Union);
                    if (combined == null)
                    {
                        continue;
                    }

                    shape.Dispose();
                    shape = combined;
                }
            }

            return shape;
        }

        /// <summary>
        /// Joint patch for one line intersection: a pad around the crossing that reaches
        /// cornerRadius beyond the line edges, with a circle of cornerRadius cut away at each
        /// corner where both lines continue, leaving rounded inner corners. On a side where
        /// the crossing lies at the edge of the extent, the pad ends flush with the line.
        /// </summary>
        private static SKPath BuildIntersectionJoint(
            float x, float y, SKRect extent, float halfThickness, float cornerRadius)
        {
            // E.g. halfThickness 1 and cornerRadius 6 give a pad of 7. A circle of radius 6
            // centred at (x-7, y-7) reaches exactly to the line edges at x-1 and y-1, so the cut
            // arc meets both lines tangentially.
            float pad = halfThickness + cornerRadius;
            // A crossing lying on or beyond an extent edge has no line continuing past it on that
            // side, so the pad stops flush with the line there and that corner gets no circle.
            bool hasLeft = x > extent.Left;
            bool hasRight = x < extent.Right;
            bool hasTop = y > extent.Top;
            bool hasBottom = y < extent.Bottom;

            var padBuilder = new SKPathBuilder();
            padBuilder.AddRect(new SKRect(
                x - (hasLeft ? pad : halfThickness),
                y - (hasTop ? pad : halfThickness),
                x + (hasRight ? pad : halfThickness),
                y + (hasBottom ? pad : halfThickness)));
            var shape = padBuilder.Detach();

            var filletBuilder = new SKPathBuilder();

            if (hasLeft && hasTop)
            {
                filletBuilder.AddCircle(x - pad, y - pad, cornerRadius);
            }

            if (hasRight && hasTop)
            {
                filletBuilder.AddCircle(x + pad, y - pad, cornerRadius);
            }

            if (hasLeft && hasBottom)
            {
                filletBuilder.AddCircle(x - pad, y + pad, cornerRadius);
            }

            if (hasRight && hasBottom)
            {
                filletBuilder.AddCircle(x + pad, y + pad, cornerRadius);
            }

            using var fillets = filletBuilder.Detach();
            if (fillets.IsEmpty)
            {
                return shape;
            }

            // If the difference fails, an empty path is returned, and unioning it leaves the
            // crossing unchanged.
            var result = shape.Op(fillets, SKPathOp.Difference);
            if (result == null)
            {
                result = new SKPath();
            }

            shape.Dispose();
            return result;
        }

        /// <summary>
        /// Worked example: paddingTop 10, heights [100, 100] and gap 8 give lines at 114 and 222,
        /// each 4 px past the end of its row.
        /// </summary>
        private static float[] CalculateRowYPositions(DashboardGridDefinition grid, float[] rowHeights, float paddingTop)
        {
            var positions = new float[grid.Rows];
            float current = paddingTop;
            var cellGap = grid.CellGap;

            for (int i = 0; i < grid.Rows; i++)
            {
                current += rowHeights[i];
                // Line is in the middle of the gap
                positions[i] = current + (cellGap / 2.0f);
                current += cellGap;
            }
            return positions;
        }

        private static float[] CalculateColumnXPositions(DashboardGridDefinition grid, float[] colWidths, float paddingLeft)
        {
            var positions = new float[grid.Columns];
            float current = paddingLeft;
            var cellGap = grid.CellGap;

            for (int i = 0; i < grid.Columns; i++)
            {
                current += colWidths[i];
                // Line is in the middle of the gap
                positions[i] = current + (cellGap / 2.0f);
                current += cellGap;
            }
            return positions;
        }

        /// <summary>
        /// Splits totalSize across count cells by proportion; e.g. [1, 2, 1] over 400 gives 100,
        /// 200, 100. A missing list, or one whose length differs from count, gives equal shares.
        /// </summary>
        private static float[] CalculateDimensions(System.Collections.Generic.IReadOnlyList<double> proportions, int count, float totalSize)
        {
            var dims = new float[count];
            if (proportions == null || proportions.Count != count)
            {
                float uniform = totalSize / count;
                for (int i = 0; i < count; i++) dims[i] = uniform;
            }
            else
            {
                float sum = (float)proportions.Sum();
                for (int i = 0; i < count; i++)
                {
                    dims[i] = totalSize * ((float)proportions[i] / sum);
                }
            }
            return dims;
        }
    }
}
