/*
 * Draws a translucent box with a one-unit outline in the theme's label colour and the type name
 * centred inside, all clipped to the bounds.
 */
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Draws a visible failure marker without importing framework-specific primitives,
/// preventing one invalid plugin from appearing as an intentionally blank display.
/// </summary>
internal static class UnrecognizedComponentPlaceholder
{
    public static void Draw(SKCanvas canvas, SKRect bounds, string typeName, DashboardTheme theme)
    {
        SKColor accent = theme.LabelColor.ToSkColor();
        canvas.Save();
        canvas.ClipRect(bounds);
        canvas.DrawRect(bounds, SkiaRenderCache.GetFillPaint(accent.WithAlpha(0x33)));
        // Insetting by half the stroke width keeps the one-unit outline inside the clip.
        SKRect inset = new(
            bounds.Left + 0.5f,
            bounds.Top + 0.5f,
            bounds.Right - 0.5f,
            bounds.Bottom - 0.5f
        );
        canvas.DrawRect(inset, SkiaRenderCache.GetStrokePaint(accent, 1f));
        // Text size follows the bounds: a height of 20 gives 6, raised to 8, and a height of 40
        // gives 12.
        float fontSize = Math.Clamp(bounds.Height * .3f, 8f, 16f);
        DashRenderKit.DrawCenteredText(
            canvas,
            typeName,
            bounds,
            fontSize,
            theme,
            accent,
            true,
            false
        );
        canvas.Restore();
    }
}
