/*
 * Draws a dashboard button as a rounded box whose fill, border and label colours change with
 * whether the context's numeric value is zero, and builds a hash of the inputs that affect those
 * pixels. Render first copies the style with default corner radii filled in. It then hands that
 * copy to ComponentStylePainter for the background and border, centres the label over them, and
 * adds a dark translucent overlay when the button is active. ComputeContentHash hashes the
 * activity flag, the label and the style fields Render reads. The explicit interface members
 * forward to the public methods.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

public sealed class ButtonComponentRenderer : IComponentRenderer
{
    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        // Any nonzero value makes the button active, negatives included; only exactly 0 is
        // inactive.
        var isActive = ctx.NumericValue != 0;

        // Background: dim when inactive, normal when active
        var bg = isActive ? BlendColor(style.Accent, SKColors.White, 0.3f) : style.Background;
        // An empty ButtonBorder falls back to the general Border colour, and an active button
        // replaces either with the accent.
        var borderColor = style.ButtonBorder != SKColor.Empty ? style.ButtonBorder : style.Border;
        var borderResolved = isActive ? style.Accent : borderColor;

        // Default rounded corners if not specified
        var cr = style.CornerRadius > 0 ? style.CornerRadius : 4f;
        // The with-expression produces a copy, so the caller's style is left unchanged. Each
        // corner at 0 or below takes the shared radius. For example, CornerRadius 0 with
        // CornerRadiusTopLeft 6 gives a top-left of 6 and 4 on the other three corners.
        var resolvedStyle = style with
        {
            CornerRadius = cr,
            CornerRadiusTopLeft = style.CornerRadiusTopLeft > 0 ? style.CornerRadiusTopLeft : cr,
            CornerRadiusTopRight = style.CornerRadiusTopRight > 0 ? style.CornerRadiusTopRight : cr,
            CornerRadiusBottomRight = style.CornerRadiusBottomRight > 0 ? style.CornerRadiusBottomRight : cr,
            CornerRadiusBottomLeft = style.CornerRadiusBottomLeft > 0 ? style.CornerRadiusBottomLeft : cr
        };

        // Background and border both receive resolvedStyle so they share the same corner radii.
        // Their colours are passed separately because they differ from the style's own.
        ComponentStylePainter.DrawBackground(canvas, bounds, in resolvedStyle, bg);
        ComponentStylePainter.DrawBorder(canvas, bounds, in resolvedStyle, borderResolved);

        // Label text centered
        var text = ctx.ResolvedText ?? ctx.Definition.ButtonLabel;
        if (!string.IsNullOrEmpty(text))
        {
            // Without an explicit size the text scales with the button height but never drops
            // below 9. A 40-high button gives 14, and a 20-high one gives 9 rather than 7.
            var fontSize = style.FontSize > 0 ? style.FontSize : Math.Max(9f, bounds.Height * 0.35f);
            var font = SkiaRenderCache.GetSizedFont(style.FontFamily, fontSize, style.FontWeight);
            var paint = SkiaPaintPool.Rent();
            // An active button swaps colours, so the label takes the style background and stays
            // visible on the lightened accent fill.
            paint.Color = isActive ? style.Background : style.Foreground;
            var metrics = SkiaRenderCache.GetFontMetrics(style.FontFamily, fontSize, style.FontWeight);
            var textWidth = font.MeasureText(text);
            var x = bounds.MidX - textWidth / 2f;
            // Skia's ascent is negative, so subtracting half of ascent plus descent moves the
            // baseline down until the glyph box is vertically centred. Because x already accounts
            // for the measured width, the text is drawn left-aligned.
            var y = bounds.MidY - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText(text, x, y, SKTextAlign.Left, font, paint);
        }

        // Active glow overlay
        if (isActive)
        {
            // The overlay is inset by one pixel on every side and uses only the shared radius cr,
            // not the per-corner values.
            var glowBounds = new SKRect(bounds.Left + 1, bounds.Top + 1, bounds.Right - 1, bounds.Bottom - 1);
            // Black at alpha 30 out of 255 slightly darkens everything drawn so far inside the
            // inset rect.
            var glowPaint = SkiaRenderCache.GetFillPaint(new SKColor(0, 0, 0, 30));
            DashRenderKit.DrawRoundedRect(canvas, glowBounds, cr, glowPaint);
        }
    }

    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        // Only the zero/nonzero flag is hashed, because that is all Render reads from the value; a
        // change from 1 to 2 leaves the hash unchanged.
        hash.Add(ctx.NumericValue != 0);
        hash.Add(ctx.ResolvedText ?? ctx.Definition.ButtonLabel);
        hash.Add(style.Background);
        hash.Add(style.Accent);
        hash.Add(style.Foreground);
        hash.Add(style.Border);
        hash.Add(style.ButtonBorder);
        hash.Add(style.BackgroundGradientStart);
        hash.Add(style.BackgroundGradientEnd);
        hash.Add(style.BackgroundGradientAngle);
        hash.Add(style.BorderGradientStart);
        hash.Add(style.BorderGradientEnd);
        hash.Add(style.BorderGradientAngle);
        hash.Add(style.CornerRadius);
        hash.Add(style.CornerRadiusTopLeft);
        hash.Add(style.CornerRadiusTopRight);
        hash.Add(style.CornerRadiusBottomRight);
        hash.Add(style.CornerRadiusBottomLeft);
        hash.Add(style.BorderThickness);
        hash.Add(style.Opacity);
        hash.Add(style.FontSize);
        hash.Add(style.FontFamily);
        hash.Add(style.FontWeight);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Interpolates each channel linearly from a toward b, and the byte cast truncates. With t =
    /// 0.3, accent (0,100,200,255) blended with white gives (76,146,216,255).
    /// </summary>
    private static SKColor BlendColor(SKColor a, SKColor b, float t)
    {
        return new SKColor(
            (byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t),
            (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
    }

    /// <summary>
    /// Both interface members forward to the public methods, so callers through IComponentRenderer
    /// and direct callers run the same code.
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
