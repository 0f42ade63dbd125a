/*
 * Draws a circular gauge: a full background ring in the bar background color, then a clockwise arc
 * in the bar fill color whose sweep is the value's share of the min-to-max range. The content hash
 * uses only the value rounded to a whole percent and the two bar colors.
 */
using SimOs.Core.Dashboard.Data;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws a circular progress ring.
/// </summary>
public sealed class ProgressRingComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var range = ctx.MaxValue - ctx.MinValue;
        // With a zero or negative range nothing is drawn, not even the background ring.
        if (range <= 0) return;

        var thickness = ctx.Definition.Thickness.HasValue ? (float)ctx.Definition.Thickness.Value : 6f;
        var size = Math.Min(bounds.Width, bounds.Height) * 0.85f;
        // Strokes straddle their path, so the oval is inset by half the stroke: a 100x60 box gives
        // size 51, and a 6 px stroke gives a 45 px oval whose outer edge stays within 51.
        var inset = thickness / 2f;

        var ovalRect = new SKRect(
            bounds.MidX - size / 2f + inset,
            bounds.MidY - size / 2f + inset,
            bounds.MidX + size / 2f - inset,
            bounds.MidY + size / 2f - inset);

        var bgPaint = SkiaRenderCache.GetStrokePaint(style.BarBackground, thickness);
        canvas.DrawOval(ovalRect, bgPaint);

        var fillPercent = (float)Math.Clamp((ctx.NumericValue - ctx.MinValue) / range, 0.0, 1.0);
        var sweep = 360f * fillPercent;
        if (sweep > 0)
        {
            var builder = new SKPathBuilder();
            // An angle of -90 starts the arc at 12 o'clock, and Skia sweeps positive angles
            // clockwise.
            builder.AddArc(ovalRect, -90, sweep);
            using var path = builder.Detach();
            var fillPaint = SkiaRenderCache.GetStrokePaint(style.BarFill, thickness);
            canvas.DrawPath(path, fillPaint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(QuantizePercent(ctx.NumericValue, ctx.MinValue, ctx.MaxValue));
        hash.Add(style.BarFill);
        hash.Add(style.BarBackground);
        return hash.ToHashCode();
    }

    private static int QuantizePercent(double value, double min, double max)
    {
        var range = max - min;
        if (range <= 0) return 0;
        // Adds 0.5 and then truncates, so 37.4% hashes as 37 and 37.6% as 38; values outside the
        // range are not clamped here.
        return (int)(((value - min) / range) * 100.0 + 0.5);
    }
}
