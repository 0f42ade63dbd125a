/*
 * Converts between the LED gradient ArgbColor and SkiaSharp SKColor, replaces a color's alpha, and
 * blends two colors.
 */
using System;
using SimOs.Core.Led.Gradient;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

public static class SkiaColorExtensions
{
    public static SKColor ToSkColor(this ArgbColor color)
        => new(color.R, color.G, color.B, color.A);

    public static SKColor ToSkColor(this ArgbColor color, byte alpha)
        => new(color.R, color.G, color.B, alpha);

    public static ArgbColor ToArgbColor(this SKColor color)
        => ArgbColor.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);

    public static SKColor WithAlpha(this SKColor color, byte alpha)
        => new(color.Red, color.Green, color.Blue, alpha);

    public static SKColor Lerp(SKColor a, SKColor b, float t)
    {
        // t is clamped to 0..1, and each channel, alpha included, is interpolated separately and
        // truncated to a byte. For example, red 0 to 255 at t 0.5 gives 127.
        t = Math.Clamp(t, 0f, 1f);
        return new SKColor(
            (byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t),
            (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
    }
}
