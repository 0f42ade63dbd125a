/*
 * Draws a slider made of a rounded track, a filled part up to the value in the bar fill color, and
 * a circular thumb at the value's position. It lays out horizontally, filling left to right, or
 * vertically, filling bottom to top. Render computes the clamped fill fraction once, passes it to
 * the matching layout helper, and then draws the resolved text if there is any. The content hash
 * uses the rounded percent, the range, the orientation, the whole style and the text.
 */
using SimOs.Core.Dashboard.Data;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

/// <summary>
/// Draws a slider indicator.
/// </summary>
public sealed class SliderComponentRenderer : IComponentRenderer
{
    /// <summary>
    /// Fraction of the cross-axis size used for the track's thickness; the vertical layout applies
    /// it to the width.
    /// </summary>
    private const float TrackHeightFraction = 0.2f;
    /// <summary>
    /// Thumb diameter as a fraction of the cross-axis size, never smaller than MinThumbSize.
    /// </summary>
    private const float ThumbSizeFraction = 0.6f;
    private const float MinThumbSize = 8f;

    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var range = ctx.MaxValue - ctx.MinValue;
        // With no usable range nothing is drawn, not even the track or the text.
        if (range <= 0) return;

        var isVertical = ctx.Definition.IsSliderVertical;
        var fillPercent = (float)Math.Clamp((ctx.NumericValue - ctx.MinValue) / range, 0.0, 1.0);

        if (isVertical)
            RenderVertical(canvas, bounds, in style, fillPercent);
        else
            RenderHorizontal(canvas, bounds, in style, fillPercent);

        // Optional text label
        if (ctx.ResolvedText != null)
        {
            // The label font size falls back to 9, and the label always uses a non-bold weight
            // whatever the style's font weight is.
            var fontSize = style.FontSize > 0 ? style.FontSize : 9f;
            var font = SkiaRenderCache.GetSizedFont(style.FontFamily, fontSize, false);
            var textPaint = SkiaPaintPool.Rent();
            textPaint.Color = style.Label;
            var textWidth = font.MeasureText(ctx.ResolvedText);
            var metrics = SkiaRenderCache.GetFontMetrics(style.FontFamily, fontSize, false);

            float x, y;
            if (isVertical)
            {
                x = bounds.MidX - textWidth / 2f;
                y = bounds.Top - 2f + metrics.XHeight; // Above the slider
            }
            else
            {
                // In the horizontal layout the text is right-aligned along the top edge of the
                // bounds.
                x = bounds.Right - textWidth;
                y = bounds.Top + metrics.XHeight;
            }
            canvas.DrawText(ctx.ResolvedText, x, y, SKTextAlign.Left, font, textPaint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(QuantizePercent(ctx.NumericValue, ctx.MinValue, ctx.MaxValue));
        hash.Add(ctx.MinValue);
        hash.Add(ctx.MaxValue);
        hash.Add(ctx.Definition.IsSliderVertical);
        // The whole style is hashed, so a change to any style field changes the hash, not only the
        // colors used here.
        hash.Add(style);
        hash.Add(ctx.ResolvedText);
        return hash.ToHashCode();
    }

    private static void RenderHorizontal(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, float fillPercent)
    {
        // The track is at least 4 px thick: a 30 px tall slider gets 6, a 10 px one gets 4.
        var trackH = Math.Max(4f, bounds.Height * TrackHeightFraction);
        var trackY = bounds.MidY - trackH / 2f;
        var cornerRadius = trackH / 2f;

        var trackRect = new SKRect(bounds.Left, trackY, bounds.Right, trackY + trackH);

        // Background track
        var bgPaint = SkiaRenderCache.GetFillPaint(style.BarBackground);
        DashRenderKit.DrawRoundedRect(canvas, trackRect, cornerRadius, bgPaint);

        // Filled portion
        var thumbX = bounds.Left + bounds.Width * fillPercent;

        // Draw filled track (left of thumb)
        if (thumbX > bounds.Left + 1)
        {
            // Fill starts only once the thumb is more than 1 px from the left edge; with a 200 px
            // width, 0.4% gives 0.8 px and leaves the track empty.
            var fillRect = new SKRect(bounds.Left, trackY, thumbX, trackY + trackH);
            canvas.Save();
            // The square-cornered fill is clipped to the rounded track so its left end follows the
            // track's rounded end; Save and Restore confine this clip to the fill draw.
            canvas.ClipRoundRect(new SKRoundRect(trackRect, cornerRadius), SKClipOperation.Intersect, true);
            var fillPaint = SkiaRenderCache.GetFillPaint(style.BarFill);
            canvas.DrawRect(fillRect, fillPaint);
            canvas.Restore();
        }

        // Thumb circle
        var thumbSize = Math.Max(MinThumbSize, bounds.Height * ThumbSizeFraction);
        // The thumb centre sits exactly on the fill edge, so at 0% and 100% half the thumb lies
        // beyond the bounds; a 30 px tall slider gets an 18 px thumb.
        var cx = thumbX;
        var cy = bounds.MidY;
        // Falls back to the accent color when no thumb color is set.
        var thumbColor = style.SliderThumb != SKColor.Empty ? style.SliderThumb : style.Accent;
        var thumbPaint = SkiaRenderCache.GetFillPaint(thumbColor);
        canvas.DrawCircle(cx, cy, thumbSize / 2f, thumbPaint);

        // Thumb border
        var thumbBorderPaint = SkiaRenderCache.GetStrokePaint(style.Border, 1.5f);
        // The same circle is stroked with a 1.5 px outline after it is filled, so the outline
        // shows on top.
        canvas.DrawCircle(cx, cy, thumbSize / 2f, thumbBorderPaint);
    }

    private static void RenderVertical(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, float fillPercent)
    {
        var trackW = Math.Max(4f, bounds.Width * TrackHeightFraction);
        var trackX = bounds.MidX - trackW / 2f;
        var cornerRadius = trackW / 2f;

        var trackRect = new SKRect(trackX, bounds.Top, trackX + trackW, bounds.Bottom);

        // Background track
        var bgPaint = SkiaRenderCache.GetFillPaint(style.BarBackground);
        DashRenderKit.DrawRoundedRect(canvas, trackRect, cornerRadius, bgPaint);

        // Filled portion (from bottom)
        var thumbY = bounds.Bottom - bounds.Height * fillPercent;

        // thumbY is measured up from the bottom: with bounds 0..100 and 25%, thumbY is 75 and the
        // fill spans 75..100; no fill is drawn within 1 px of the bottom.
        if (thumbY < bounds.Bottom - 1)
        {
            var fillRect = new SKRect(trackX, thumbY, trackX + trackW, bounds.Bottom);
            canvas.Save();
            // The fill is clipped to the rounded track for the same reason as in the horizontal
            // layout.
            canvas.ClipRoundRect(new SKRoundRect(trackRect, cornerRadius), SKClipOperation.Intersect, true);
            var fillPaint = SkiaRenderCache.GetFillPaint(style.BarFill);
            canvas.DrawRect(fillRect, fillPaint);
            canvas.Restore();
        }

        // Thumb circle
        var thumbSize = Math.Max(MinThumbSize, bounds.Width * ThumbSizeFraction);
        var cx = bounds.MidX;
        var cy = thumbY;
        var thumbColor = style.SliderThumb != SKColor.Empty ? style.SliderThumb : style.Accent;
        var thumbPaint = SkiaRenderCache.GetFillPaint(thumbColor);
        canvas.DrawCircle(cx, cy, thumbSize / 2f, thumbPaint);

        var thumbBorderPaint = SkiaRenderCache.GetStrokePaint(style.Border, 1.5f);
        canvas.DrawCircle(cx, cy, thumbSize / 2f, thumbBorderPaint);
    }

    private static int QuantizePercent(double value, double min, double max)
    {
        var range = max - min;
        if (range <= 0) return 0;
        // Rounds half up to a whole percent for the hash; values outside the range can give
        // percents below 0 or above 100.
        return (int)(((value - min) / range) * 100.0 + 0.5);
    }
}
