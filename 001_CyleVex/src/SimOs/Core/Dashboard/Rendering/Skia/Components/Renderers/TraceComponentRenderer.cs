/*
 * Draws a numeric history as a strip chart with roughly one column per pixel of width. The
 * decimator fills a pooled array with min, max, first and last values for each column at the
 * current time. Each column is drawn as a vertical min-to-max stroke, and a line joins the
 * previous column's last value to this column's first value. The content hash covers the history
 * version, the geometry, the value range and the stroke styling.
 */
using System;
using System.Buffers;
using SkiaSharp;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws time histories as vertical column extrema with connecting polylines.
/// </summary>
public sealed class TraceComponentRenderer : IComponentRenderer
{
    public bool SupportsSlotHashCaching => false;

    public void Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        TraceHistoryBuffer? history = ctx.TraceHistory;
        double range = ctx.MaxValue - ctx.MinValue;
        // With a zero, negative or non-finite range nothing is drawn. This check also keeps ValueY
        // from dividing by zero.
        if (history is null || history.Count == 0 || !double.IsFinite(range) || range <= 0d)
            return;

        // A width of 300.2 gives 301 columns. The count is held between 1 and 2048.
        int columnCount = Math.Clamp((int)Math.Ceiling(bounds.Width), 1, 2048);
        // The pool can hand back a larger array, so only the first columnCount entries are used.
        // The finally block returns the array even on the early return below.
        var rented = ArrayPool<TraceColumnExtrema>.Shared.Rent(columnCount);
        try
        {
            Span<TraceColumnExtrema> extrema = rented.AsSpan(0, columnCount);
            // The returned count bounds the loop. Each entry carries its own column index for
            // positioning.
            int decimatedCount = TraceHistoryDecimator.Decimate(history, extrema, ctx.CurrentTime);
            if (decimatedCount == 0)
                return;

            float strokeWidth = ResolveStrokeWidth(style.TraceStrokeWidth);
            var accent = ComponentStylePainter.ApplyOpacity(style.Accent, style.Opacity);
            // One cached stroke paint, keyed by color + width, is used for every segment.
            var strokePaint = SkiaRenderCache.GetStrokePaint(accent, strokeWidth);

            SKPoint? lastPoint = null;
            for (int index = 0; index < decimatedCount; index++)
            {
                TraceColumnExtrema column = extrema[index];
                // Centres the point in its column slot. For example, column 0 of 4 across a width
                // of 100 starting at 0 gives x = 12.5.
                float x = ColumnX(column.Column, columnCount, bounds);
                // Larger values sit higher on screen. With a min of 0, a max of 200, a value of
                // 50, a height of 100 and a bottom of 100: normalized is 0.25, so y = 75.
                float lastY = ValueY(column.Last, ctx.MinValue, range, bounds);
                float minY = ValueY(column.Minimum, ctx.MinValue, range, bounds);
                float maxY = ValueY(column.Maximum, ctx.MinValue, range, bounds);
                float openingY = ValueY(column.First, ctx.MinValue, range, bounds);
                if (lastPoint.HasValue)
                {
                    // Connect the previous column's last value to this column's first value.
                    canvas.DrawLine(lastPoint.Value.X, lastPoint.Value.Y, x, openingY, strokePaint);
                }

                // A flat column would make a zero-length line, so a single point is drawn instead.
                if (minY.Equals(maxY))
                {
                    canvas.DrawPoint(x, minY, strokePaint);
                }
                else
                {
                    canvas.DrawLine(x, minY, x, maxY, strokePaint);
                }

                lastPoint = new SKPoint(x, lastY);
            }
        }
        finally
        {
            ArrayPool<TraceColumnExtrema>.Shared.Return(rented);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(ctx.TraceHistory?.Version ?? 0);
        // The current time is hashed only for a non-empty time-window history, so only then does
        // the hash change as time advances.
        if (ctx.TraceHistory is { IsTimeWindow: true, Count: > 0 })
            hash.Add(ctx.CurrentTime);
        hash.Add(ctx.Bounds);
        hash.Add(ctx.MinValue);
        hash.Add(ctx.MaxValue);
        hash.Add(ctx.Definition.HistorySamples);
        hash.Add(ctx.Definition.HistorySeconds);
        // The resolved width is hashed, so raw widths that resolve to the same value (0 and -1
        // both become 2) hash alike.
        hash.Add(ResolveStrokeWidth(style.TraceStrokeWidth));
        hash.Add(style.Accent);
        hash.Add(style.Opacity);
        hash.Add(style.Shadow);
        hash.Add(style.BlendMode);
        return hash.ToHashCode();
    }

    private static float ResolveStrokeWidth(float strokeWidth)
    {
        // Widths that are missing or not positive fall back to 2. All others are held between 0.5
        // and 64, so 0.1 becomes 0.5 and 100 becomes 64.
        if (!float.IsFinite(strokeWidth) || strokeWidth <= 0f)
            return 2f;
        return Math.Clamp(strokeWidth, 0.5f, 64f);
    }

    private static float ColumnX(int column, int columnCount, SKRect bounds)
        => bounds.Left + ((column + 0.5f) / columnCount) * bounds.Width;

    private static float ValueY(double value, double minimum, double range, SKRect bounds)
    {
        // Values outside the min/max range are pinned to the bottom or top edge instead of drawing
        // outside the bounds.
        double normalized = Math.Clamp((value - minimum) / range, 0d, 1d);
        return bounds.Bottom - ((float)normalized * bounds.Height);
    }
}
