/*
 * Arranges children in a grid of equal cells and picks the column count from the available width
 * divided by MinColumnWidth. Measure and arrange both call ColumnsFor, so the two passes agree on
 * the column count for the same width. Measure makes every row as tall as the tallest child, and
 * arrange then splits the final height evenly across the rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SimOs.Controls;

public class MinColumnWidthPanel : Panel
{
    /// <summary>
    /// A change marks the panel for a new measure pass, which works out the column count again.
    /// </summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(
            nameof(MinColumnWidth),
            typeof(double),
            typeof(MinColumnWidthPanel),
            new FrameworkPropertyMetadata(
                200d,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    /// <summary>
    /// The result is kept between 1 and the item count. For example, with a width of 650, the
    /// default minimum of 200 and 5 items, floor(3.25) gives 3 columns. With only 2 items the
    /// result is 2, and with a width of 150 it rises from 0 to 1.
    /// </summary>
    internal int ColumnsFor(double availableWidth, int itemCount)
    {
        if (itemCount <= 0)
        {
            return 1;
        }

        // If the width is unconstrained or the minimum is not positive, every item goes in one
        // row.
        if (double.IsInfinity(availableWidth) || MinColumnWidth <= 0)
        {
            return itemCount;
        }

        return Math.Clamp((int)Math.Floor(availableWidth / MinColumnWidth), 1, itemCount);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var itemCount = InternalChildren.Count;
        var columns = ColumnsFor(availableSize.Width, itemCount);
        // This rounds the row count up, so 7 items in 3 columns give (7 + 2) / 3 = 3 rows.
        var rows = (itemCount + columns - 1) / columns;
        var columnWidth = double.IsInfinity(availableSize.Width)
            ? double.PositiveInfinity
            : availableSize.Width / columns;
        var cellHeight = 0d;
        var widestColumn = 0d;
        foreach (UIElement child in InternalChildren)
        {
            // Each child is limited to its cell width but may be any height; the tallest one sets
            // the height of every row.
            child.Measure(new Size(columnWidth, double.PositiveInfinity));
            cellHeight = Math.Max(cellHeight, child.DesiredSize.Height);
            widestColumn = Math.Max(widestColumn, child.DesiredSize.Width);
        }

        // An unconstrained parent receives the widest child times the column count, while a
        // bounded one receives all of its width.
        var width = double.IsInfinity(availableSize.Width)
            ? widestColumn * columns
            : availableSize.Width;

        return new Size(width, cellHeight * rows);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var itemCount = InternalChildren.Count;
        var columns = ColumnsFor(finalSize.Width, itemCount);
        // With no children the row count would be 0. Taking at least 1 keeps the height division
        // below from dividing by zero.
        var rows = Math.Max(1, (itemCount + columns - 1) / columns);
        var columnWidth = finalSize.Width / columns;
        var cellHeight = finalSize.Height / rows;
        for (var index = 0; index < itemCount; index++)
        {
            // Items fill row by row: with 3 columns, index 4 goes to column 1 of row 1.
            InternalChildren[index].Arrange(new Rect(
                (index % columns) * columnWidth,
                (index / columns) * cellHeight,
                columnWidth,
                cellHeight));
        }

        return finalSize;
    }
}
