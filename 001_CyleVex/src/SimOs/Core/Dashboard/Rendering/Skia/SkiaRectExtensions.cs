/*
 * Extension helpers that turn a NormalizedRect, given as fractions of the display, into a pixel
 * SKRect, and grow an SKRect outward on each side.
 */
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

public static class SkiaRectExtensions
{
    public static SKRect ToSkRect(this NormalizedRect rect, SKSize displaySize)
    {
        // Each edge is scaled by the matching display dimension: X 0.25 and Width 0.5 on an
        // 800-wide display give Left 200 and Right 600.
        return new SKRect(
            (float)(rect.X * displaySize.Width),
            (float)(rect.Y * displaySize.Height),
            (float)((rect.X + rect.Width) * displaySize.Width),
            (float)((rect.Y + rect.Height) * displaySize.Height));
    }

    public static SKRect Inflate(this SKRect rect, float dx, float dy)
    {
        // A negative dx or dy shrinks the rectangle instead.
        return new SKRect(rect.Left - dx, rect.Top - dy, rect.Right + dx, rect.Bottom + dy);
    }
}
