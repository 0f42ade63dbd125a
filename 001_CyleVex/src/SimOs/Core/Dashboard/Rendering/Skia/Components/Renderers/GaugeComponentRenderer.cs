/*
 * Draws a gauge as a stroked arc track, a second arc filled in proportion to where the value falls
 * between MinValue and MaxValue, and an optional round marker. The hash rounds the value and
 * marker to whole percents so that tiny changes leave it unchanged. Angles follow Skia's
 * convention: degrees clockwise from the positive x axis, with y pointing down.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

public sealed class GaugeComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var range = ctx.MaxValue - ctx.MinValue;
        // An empty or inverted range draws nothing, which also avoids dividing by zero below.
        if (range <= 0)
        {
            return;
        }

        // The defaults give a 270-degree arc from 135 to 405 degrees, which leaves the gap at the
        // bottom.
        var startAngle = ctx.Definition.StartAngle.HasValue ? (float)ctx.Definition.StartAngle.Value : 135f;
        var sweepAngle = ctx.Definition.SweepAngle.HasValue ? (float)ctx.Definition.SweepAngle.Value : 270f;
        var thickness = ctx.Definition.Thickness.HasValue ? (float)ctx.Definition.Thickness.Value : 8f;

        var cx = bounds.MidX;
        var cy = bounds.MidY;
        // radius / 2 is the half-width of the arc box, which is 85% of the shorter side. The box
        // is then inset by half the stroke so the stroke stays inside that square. For example,
        // 100x80 bounds with thickness 8 give 68, which shrinks to a 60-wide box.
        var radius = Math.Min(bounds.Width, bounds.Height) * 0.85f;
        var halfThickness = thickness / 2f;

        var arcRect = new SKRect(
            cx - radius / 2f + halfThickness,
            cy - radius / 2f + halfThickness,
            cx + radius / 2f - halfThickness,
            cy + radius / 2f - halfThickness);

        var bgPath = new SKPathBuilder();
        bgPath.AddArc(arcRect, startAngle, sweepAngle);
        using var arcPath = bgPath.Detach();

        var bgPaint = SkiaRenderCache.GetStrokePaint(style.BarBackground, thickness);
        canvas.DrawPath(arcPath, bgPaint);

        // The value is clamped, so anything outside the range shows an empty or full arc. With min
        // 0, max 200 and value 50, a quarter fills, which is 67.5 of the default 270 degrees.
        var fraction = (float)Math.Clamp((ctx.NumericValue - ctx.MinValue) / range, 0, 1);
        var sweep = sweepAngle * fraction;
        // A zero-length fill arc is skipped.
        if (sweep > 0)
        {
            var fillPath = new SKPathBuilder();
            fillPath.AddArc(arcRect, startAngle, sweep);
            using var fillPathBuilt = fillPath.Detach();

            var fillPaint = SkiaRenderCache.GetStrokePaint(style.BarFill, thickness);
            canvas.DrawPath(fillPathBuilt, fillPaint);
        }

        if (ctx.HasMarker)
        {
            var markerFraction = (float)Math.Clamp((ctx.MarkerValue - ctx.MinValue) / range, 0, 1);
            // The marker angle is converted to radians. markerR is the centre-line radius of the
            // stroke, so the dot sits on the middle of the track.
            var markerAngle = (startAngle + sweepAngle * markerFraction) * MathF.PI / 180f;
            var markerR = arcRect.Width / 2f;
            var mx = arcRect.MidX + markerR * MathF.Cos(markerAngle);
            var my = arcRect.MidY + markerR * MathF.Sin(markerAngle);
            var markerPaint = SkiaRenderCache.GetFillPaint(style.Marker);
            // The dot's diameter is 1.2 times the stroke width, so it overlaps both edges of the
            // track slightly.
            canvas.DrawCircle(mx, my, thickness * 0.6f, markerPaint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        // Values that round to the same whole percent hash alike; for example, 41.2 and 41.4 on a
        // 0..100 range both give 41. Min and max are hashed raw because they change the mapping.
        hash.Add(QuantizePercent(ctx.NumericValue, ctx.MinValue, ctx.MaxValue));
        hash.Add(ctx.MinValue);
        hash.Add(ctx.MaxValue);
        hash.Add(style.BarFill);
        hash.Add(style.BarBackground);
        hash.Add(style.Marker);
        hash.Add(ctx.HasMarker);
        // The marker position is hashed only when a marker is drawn.
        if (ctx.HasMarker)
        {
            hash.Add(QuantizePercent(ctx.MarkerValue, ctx.MinValue, ctx.MaxValue));
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Adding 0.5 before the int cast rounds to the nearest percent. Values outside the range are
    /// not clamped here, so 150 on a 0..100 range gives 150.
    /// </summary>
    private static int QuantizePercent(double value, double min, double max)
    {
        var range = max - min;
        return range <= 0 ? 0 : (int)(((value - min) / range) * 100.0 + 0.5);
    }

    /// <summary>
    /// Both interface members forward to the public methods.
    /// </summary>
    void IComponentRenderer.Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        Render(canvas, bounds, in style, bag, in ctx);
    }

    int IComponentRenderer.ComputeContentHash(
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        return ComputeContentHash(in style, bag, in ctx);
    }
}
