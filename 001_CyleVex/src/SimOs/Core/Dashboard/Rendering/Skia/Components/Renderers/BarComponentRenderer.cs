/*
 * Draws a value as a filled bar between the context's minimum and maximum, either across the
 * bounds or, for vertical definitions, from the bottom up. Render draws the track, hands the
 * filled part to DrawFill, and then adds an optional marker line and label; RenderVertical repeats
 * the track and fill steps without a marker. DrawFill picks a gradient or a flat paint, and
 * DrawClippedFill clips it to the track's rounded shape. ComputeContentHash folds in the value,
 * range, marker and style inputs, with the value and marker quantized to whole percent.
 */
using SkiaSharp;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Renders a horizontal or vertical progress bar from MinValue to MaxValue for the current value,
/// with an optional marker line: bar track in BarBackground, fill proportional to value,
/// marker as a vertical line of MarkerThickness.
/// </summary>
public sealed class BarComponentRenderer : IComponentRenderer
{
    public void Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        double range = ctx.MaxValue - ctx.MinValue;
        // An empty or inverted range gives no fraction to draw, and returning here also avoids
        // dividing by zero below; nothing is drawn, not even the track.
        if (range <= 0)
        {
            return;
        }

        if (ctx.Definition.IsVertical)
        {
            RenderVertical(canvas, bounds, in style, in ctx, range);
            return;
        }

        // BarHeight sets the bar's thickness, capped at the bounds; zero or less uses the full
        // height, and the bar is centred vertically in the bounds.
        float barH = style.BarHeight > 0 ? Math.Min(style.BarHeight, bounds.Height) : bounds.Height;
        float barY = bounds.MidY - barH / 2f;
        SKRect barBounds = new(bounds.Left, barY, bounds.Right, barY + barH);

        // Track background.
        SKPaint trackPaint = SkiaRenderCache.GetFillPaint(ComponentStylePainter.ApplyOpacity(style.BarBackground, style.Opacity));
        DashRenderKit.DrawRoundedRect(canvas, barBounds, style.BarCornerRadius, trackPaint);

        // Fill proportional to value.
        float fraction = (float)Math.Clamp((ctx.NumericValue - ctx.MinValue) / range, 0.0, 1.0);
        // For example, min 0, max 8000 and value 6000 give 0.75, so a 200-wide bar fills 150;
        // values outside the range clamp to an empty or a full bar.
        float fillW = barBounds.Width * fraction;
        // A zero fraction skips the fill draw entirely.
        if (fillW > 0f)
        {
            DrawFill(canvas, barBounds, new SKRect(barBounds.Left, barBounds.Top, barBounds.Left + fillW, barBounds.Bottom), in style);
        }

        // Optional marker line with optional marker-value label.
        if (ctx.HasMarker)
        {
            float markerFraction = (float)Math.Clamp((ctx.MarkerValue - ctx.MinValue) / range, 0.0, 1.0);
            // The marker uses the same clamped mapping as the fill, and its line overhangs the bar
            // by 2 units above and below.
            float markerX = barBounds.Left + barBounds.Width * markerFraction;
            SKPaint markerPaint = SkiaRenderCache.GetStrokePaint(ComponentStylePainter.ApplyOpacity(style.Marker, style.Opacity), style.MarkerThickness);
            canvas.DrawLine(markerX, barBounds.Top - 2f, markerX, barBounds.Bottom + 2f, markerPaint);
            if (ctx.Definition.ShowMarkerLabel)
            {
                string label = ctx.MarkerValue.ToString("0.0");
                SKFont labelFont = SkiaRenderCache.GetSizedFont(style.FontFamily, 9f, false);
                SKPaint labelPaint = SkiaPaintPool.Rent();
                labelPaint.Color = ComponentStylePainter.ApplyOpacity(style.Marker, style.Opacity);
                float labelWidth = labelFont.MeasureText(label);
                // The label is centred on the marker but kept inside the bar: with a bar from 0 to
                // 100, a marker at 98 and a 20-wide label, min(88, 80) gives 80, so the label ends
                // at the right edge.
                float labelX = Math.Max(barBounds.Left, Math.Min(markerX - labelWidth / 2f, barBounds.Right - labelWidth));
                // The baseline sits 4 units above the bar's top, so the text is drawn above the
                // bar.
                float labelY = barBounds.Top - 4f;
                canvas.DrawText(label, labelX, labelY, SKTextAlign.Left, labelFont, labelPaint);
            }
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        HashCode hash = new();
        // Because of quantizing, a change smaller than about one percent of the range can leave
        // the hash unchanged.
        hash.Add(QuantizeValue(ctx.NumericValue, ctx.MinValue, ctx.MaxValue));
        hash.Add(ctx.MinValue);
        hash.Add(ctx.MaxValue);
        hash.Add(ctx.HasMarker);
        if (ctx.HasMarker)
        {
            hash.Add(QuantizeValue(ctx.MarkerValue, ctx.MinValue, ctx.MaxValue));
        }
        hash.Add(ctx.Definition.IsVertical);
        hash.Add(style.BarFill);
        hash.Add(style.BarBackground);
        hash.Add(style.BackgroundGradientStart);
        hash.Add(style.BackgroundGradientEnd);
        hash.Add(style.BackgroundGradientAngle);
        hash.Add(style.Opacity);
        hash.Add(style.BarHeight);
        hash.Add(style.BarCornerRadius);
        hash.Add(style.Marker);
        hash.Add(style.MarkerThickness);
        hash.Add(ctx.Definition.ShowMarkerLabel);
        // The label prints the marker to one decimal place, which is finer than whole-percent
        // quantizing, so the raw marker value and the font are added when a label is shown.
        if (ctx.HasMarker && ctx.Definition.ShowMarkerLabel)
        {
            hash.Add(ctx.MarkerValue);
            hash.Add(style.FontFamily);
        }
        return hash.ToHashCode();
    }

    private static void RenderVertical(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, in ComponentRenderContext ctx, double range)
    {
        // In vertical mode BarHeight limits the width instead, and the bar is centred
        // horizontally.
        float barW = style.BarHeight > 0 ? Math.Min(style.BarHeight, bounds.Width) : bounds.Width;
        float barX = bounds.MidX - barW / 2f;
        SKRect barBounds = new(barX, bounds.Top, barX + barW, bounds.Bottom);

        SKPaint trackPaint = SkiaRenderCache.GetFillPaint(ComponentStylePainter.ApplyOpacity(style.BarBackground, style.Opacity));
        DashRenderKit.DrawRoundedRect(canvas, barBounds, style.BarCornerRadius, trackPaint);

        float fraction = (float)Math.Clamp((ctx.NumericValue - ctx.MinValue) / range, 0.0, 1.0);
        float fillH = barBounds.Height * fraction;
        if (fillH <= 0f)
        {
            return;
        }
        // The fill grows upward from the bar's bottom edge.
        SKRect fillBounds = new(barBounds.Left, barBounds.Bottom - fillH, barBounds.Right, barBounds.Bottom);
        DrawFill(canvas, barBounds, fillBounds, in style);
    }

    private static int QuantizeValue(double value, double min, double max)
    {
        double range = max - min;
        // Maps the value to a whole percent of the range, rounding half up: min 0, max 200 and
        // value 75.3 give 37.65 + 0.5, truncated to 38. Values outside the range are not clamped,
        // and an empty range gives 0.
        return range <= 0 ? 0 : (int)(((value - min) / range * 100.0) + 0.5);
    }

    private static void DrawFill(SKCanvas canvas, SKRect barBounds, SKRect fillBounds, in ResolvedComponentStyle style)
    {
        // The gradient is used only when both gradient colours are set; its geometry spans the
        // whole bar, so a partial fill shows the part of the gradient under it. The shader and
        // paint are created per call and disposed after the draw.
        if (style.BackgroundGradientStart != SKColor.Empty && style.BackgroundGradientEnd != SKColor.Empty)
        {
            using SKShader shader = DashRenderKit.CreateLinearGradient(
                barBounds,
                ComponentStylePainter.ApplyOpacity(style.BackgroundGradientStart, style.Opacity),
                ComponentStylePainter.ApplyOpacity(style.BackgroundGradientEnd, style.Opacity),
                style.BackgroundGradientAngle);
            using SKPaint gradientPaint = new()
            {
                Shader = shader,
                IsAntialias = true
            };
            DrawClippedFill(canvas, barBounds, fillBounds, style.BarCornerRadius, gradientPaint);
            return;
        }
        DrawClippedFill(canvas, barBounds, fillBounds, style.BarCornerRadius, SkiaRenderCache.GetFillPaint(ComponentStylePainter.ApplyOpacity(style.BarFill, style.Opacity)));
    }

    private static void DrawClippedFill(SKCanvas canvas, SKRect barBounds, SKRect fillBounds, float cornerRadius, SKPaint fillPaint)
    {
        // With no corner radius a plain rectangle matches the track; otherwise the fill is clipped
        // to the track's rounded rectangle so a partial fill keeps the rounded end, and Restore
        // removes the clip.
        if (cornerRadius <= 0f)
        {
            canvas.DrawRect(fillBounds, fillPaint);
            return;
        }
        canvas.Save();
        canvas.ClipRoundRect(new SKRoundRect(barBounds, cornerRadius), antialias: true);
        canvas.DrawRect(fillBounds, fillPaint);
        canvas.Restore();
    }
}
