/*
 * Paints a component's rounded-rect background and border from a resolved style. Each method uses
 * a linear gradient when both of its gradient colors are set, and otherwise a solid fallback
 * color, with alpha scaled by the style opacity first. Corner radii always go in the order
 * top-left, top-right, bottom-right, bottom-left.
 */
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

internal static class ComponentStylePainter
{
    public static void DrawBackground(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        SKColor fallbackColor)
    {
        // The gradient is used only when both start and end are non-empty; a single set color
        // falls back to the solid fill.
        if (style.BackgroundGradientStart != SKColor.Empty && style.BackgroundGradientEnd != SKColor.Empty)
        {
            using var shader = DashRenderKit.CreateLinearGradient(
                bounds,
                ApplyOpacity(style.BackgroundGradientStart, style.Opacity),
                ApplyOpacity(style.BackgroundGradientEnd, style.Opacity),
                style.BackgroundGradientAngle);
            // The shader and paint are built per call and disposed on return, unlike the shared
            // cached paint used on the solid path.
            using var paint = new SKPaint { Shader = shader, IsAntialias = true };
            DashRenderKit.DrawRoundedRect(
                canvas,
                bounds,
                style.CornerRadiusTopLeft,
                style.CornerRadiusTopRight,
                style.CornerRadiusBottomRight,
                style.CornerRadiusBottomLeft,
                paint);
            return;
        }

        var color = ApplyOpacity(fallbackColor, style.Opacity);
        // Nothing is drawn once opacity brings the alpha to zero, e.g. alpha 255 at opacity 0
        // gives 0.
        if (color.Alpha <= 0)
            return;

        DashRenderKit.DrawRoundedRect(
            canvas,
            bounds,
            style.CornerRadiusTopLeft,
            style.CornerRadiusTopRight,
            style.CornerRadiusBottomRight,
            style.CornerRadiusBottomLeft,
            SkiaRenderCache.GetFillPaint(color));
    }

    public static void DrawBorder(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        SKColor fallbackColor)
    {
        // Zero or negative thickness skips the border entirely, gradient or solid.
        if (style.BorderThickness <= 0f)
            return;

        if (style.BorderGradientStart != SKColor.Empty && style.BorderGradientEnd != SKColor.Empty)
        {
            using var shader = DashRenderKit.CreateLinearGradient(
                bounds,
                ApplyOpacity(style.BorderGradientStart, style.Opacity),
                ApplyOpacity(style.BorderGradientEnd, style.Opacity),
                style.BorderGradientAngle);
            using var paint = new SKPaint
            {
                Shader = shader,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = style.BorderThickness
            };
            DashRenderKit.DrawRoundedRect(
                canvas,
                bounds,
                style.CornerRadiusTopLeft,
                style.CornerRadiusTopRight,
                style.CornerRadiusBottomRight,
                style.CornerRadiusBottomLeft,
                paint);
            return;
        }

        // Unlike the background, there is no zero-alpha check, so a fully transparent stroke is
        // still drawn.
        var color = ApplyOpacity(fallbackColor, style.Opacity);
        DashRenderKit.DrawRoundedRect(
            canvas,
            bounds,
            style.CornerRadiusTopLeft,
            style.CornerRadiusTopRight,
            style.CornerRadiusBottomRight,
            style.CornerRadiusBottomLeft,
            SkiaRenderCache.GetStrokePaint(color, style.BorderThickness));
    }

    /// <summary>
    /// The byte cast truncates: alpha 200 at opacity 0.333 gives 66.6, stored as 66. Opacity of 1
    /// or more returns the color unchanged.
    /// </summary>
    public static SKColor ApplyOpacity(SKColor color, float opacity)
        => opacity < 1f
            ? color.WithAlpha((byte)(color.Alpha * opacity))
            : color;
}
