/*
 * Draws a configurable arc gauge with three parts: a round-capped background arc over the defined
 * sweep, a round-capped fill arc over the value's share of that sweep, and optional text centred
 * in the ring. Start angle, sweep and thickness come from the component definition, with defaults
 * of -90, 360 and 12. The content hash rounds the value to a whole percent and adds the range, the
 * three colors and the text.
 */
using SimOs.Core.Dashboard.Data;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws an arc (radial bar) as a progress indicator.
/// </summary>
public sealed class RadialBarComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var range = ctx.MaxValue - ctx.MinValue;
        // With a zero or negative range nothing is drawn, including the background arc and the
        // text.
        if (range <= 0) return;

        var thickness = ctx.Definition.Thickness.HasValue ? (float)ctx.Definition.Thickness.Value : 12f;
        var startAngle = ctx.Definition.StartAngle.HasValue ? (float)ctx.Definition.StartAngle.Value : -90f;
        var sweepAngle = ctx.Definition.SweepAngle.HasValue ? (float)ctx.Definition.SweepAngle.Value : 360f;

        var size = Math.Min(bounds.Width, bounds.Height) * 0.9f;
        var radius = size / 2f;
        // The arc path runs half a stroke inside the 90% square, so the stroked band stays within
        // that square.
        var inset = thickness / 2f;

        var arcRect = new SKRect(
            bounds.MidX - radius + inset,
            bounds.MidY - radius + inset,
            bounds.MidX + radius - inset,
            bounds.MidY + radius - inset);

        var bgBuilder = new SKPathBuilder();
        bgBuilder.AddArc(arcRect, startAngle, sweepAngle);
        using var bgPath = bgBuilder.Detach();
        var bgPaint = SkiaRenderCache.GetStrokePaint(style.BarBackground, thickness);
        bgPaint.StrokeCap = SKStrokeCap.Round;
        canvas.DrawPath(bgPath, bgPaint);

        var fillPercent = (float)Math.Clamp((ctx.NumericValue - ctx.MinValue) / range, 0.0, 1.0);
        var fillSweep = sweepAngle * fillPercent;
        // Sweeps of half a degree or less are skipped: with a 270 degree sweep, a value 0.1% above
        // the minimum gives 0.27 degrees and draws no fill.
        if (fillSweep > 0.5f)
        {
            var fillBuilder = new SKPathBuilder();
            fillBuilder.AddArc(arcRect, startAngle, fillSweep);
            using var fillPath = fillBuilder.Detach();
            var fillPaint = SkiaRenderCache.GetStrokePaint(style.BarFill, thickness);
            fillPaint.StrokeCap = SKStrokeCap.Round;
            canvas.DrawPath(fillPath, fillPaint);
        }

        // Center text
        if (ctx.ResolvedText != null)
        {
            // A zero or negative style font size falls back to 22% of the ring size, for example
            // 19.8 for a 90 px ring.
            var fontSize = style.FontSize > 0 ? style.FontSize : size * 0.22f;
            var font = SkiaRenderCache.GetSizedFont(style.FontFamily, fontSize, style.FontWeight);
            var textPaint = SkiaPaintPool.Rent();
            textPaint.Color = style.Foreground;
            var metrics = SkiaRenderCache.GetFontMetrics(style.FontFamily, fontSize, style.FontWeight);
            var textWidth = font.MeasureText(ctx.ResolvedText);
            var x = bounds.MidX - textWidth / 2f;
            // Skia's ascent is negative and its descent positive, so subtracting their half-sum
            // centres the glyph box: with ascent -10 and descent 3, the baseline sits 3.5 below
            // centre and the glyphs reach 6.5 above and below it.
            var y = bounds.MidY - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText(ctx.ResolvedText, x, y, SKTextAlign.Left, font, textPaint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(QuantizePercent(ctx.NumericValue, ctx.MinValue, ctx.MaxValue));
        hash.Add(ctx.MinValue);
        hash.Add(ctx.MaxValue);
        hash.Add(style.BarFill);
        hash.Add(style.BarBackground);
        hash.Add(style.Foreground);
        hash.Add(ctx.ResolvedText);
        return hash.ToHashCode();
    }

    private static int QuantizePercent(double value, double min, double max)
    {
        var range = max - min;
        if (range <= 0) return 0;
        // Rounds to the nearest whole percent, so a change of under half a percent can leave the
        // hash unchanged.
        return (int)(((value - min) / range) * 100.0 + 0.5);
    }
}
