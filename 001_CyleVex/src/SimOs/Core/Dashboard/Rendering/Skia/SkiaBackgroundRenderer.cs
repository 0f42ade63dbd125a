/*
 * Paints a dashboard background. The theme color fills the bounds, then an optional image is drawn
 * over it, placed by the theme's stretch mode and faded by its opacity. Decoded images live in a
 * process-wide concurrent cache keyed by path. Null is cached for paths that failed to load, so a
 * path is not reloaded on later renders until ClearCache disposes and empties the cache.
 */
using System;
using System.Collections.Concurrent;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

public static class SkiaBackgroundRenderer
{
    /// <summary>
    /// Null entries mark paths that could not be loaded, so they are not retried on later calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKImage?> ImageCache = new();

    public static void Render(SKCanvas canvas, SKRect bounds, DashboardTheme theme)
    {
        // Fill background color
        var bgPaint = SkiaRenderCache.GetFillPaint(theme.BackgroundColor);
        canvas.DrawRect(bounds, bgPaint);

        // Draw background image if specified via BackgroundImagePath
        if (!string.IsNullOrEmpty(theme.BackgroundImagePath))
        {
            RenderBackgroundImage(canvas, bounds, theme);
        }
    }

    public static void ClearCache()
    {
        // Disposes each cached image, skipping null entries, then empties the cache so the next
        // render loads from the source again.
        foreach (var image in ImageCache.Values)
        {
            image?.Dispose();
        }
        ImageCache.Clear();
    }

    private static void RenderBackgroundImage(SKCanvas canvas, SKRect bounds, DashboardTheme theme)
    {
        var image = GetCachedImage(theme.BackgroundImagePath);
        if (image is null) return;

        SKRect destRect = CalculateImageRect(bounds, image, theme.BackgroundImageStretch);

        // Opacity below 1 goes through the paint alpha. For example, 0.5 gives alpha 127, since
        // the cast truncates 127.5.
        if (theme.BackgroundImageOpacity < 1.0)
        {
            using var paint = new SKPaint
            {
                Color = SKColors.White.WithAlpha(
                    (byte)(theme.BackgroundImageOpacity * 255))
            };
            canvas.DrawImage(image, destRect, SKSamplingOptions.Default, paint);
        }
        else
        {
            canvas.DrawImage(image, destRect, SKSamplingOptions.Default, null);
        }
    }

    private static SKRect CalculateImageRect(
        SKRect bounds,
        SKImage image,
        BackgroundImageStretch stretch)
    {
        float imageWidth = image.Width;
        float imageHeight = image.Height;

        return stretch switch
        {
            // No stretch: center image at natural size
            BackgroundImageStretch.None => new SKRect(
                bounds.MidX - imageWidth / 2,
                bounds.MidY - imageHeight / 2,
                bounds.MidX + imageWidth / 2,
                bounds.MidY + imageHeight / 2),

            // Fill: stretch to fill entire bounds (may distort)
            BackgroundImageStretch.Fill => bounds,

            // Uniform: scale uniformly to fit within bounds
            BackgroundImageStretch.Uniform => CalculateUniformRect(
                bounds, imageWidth, imageHeight, false),

            // UniformToFill: scale uniformly to fill bounds (may crop)
            BackgroundImageStretch.UniformToFill => CalculateUniformRect(
                bounds, imageWidth, imageHeight, true),

            _ => bounds
        };
    }

    private static SKRect CalculateUniformRect(
        SKRect bounds,
        float imageWidth,
        float imageHeight,
        bool fill)
    {
        float scaleX = bounds.Width / imageWidth;
        float scaleY = bounds.Height / imageHeight;
        // One scale is used for both axes. The smaller scale fits the whole image inside, and the
        // larger covers the bounds and overflows the centered rect. A 200×100 image in 400×400
        // gets 2 (400×200) or 4 (800×400).
        float scale = fill ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);

        float scaledWidth = imageWidth * scale;
        float scaledHeight = imageHeight * scale;

        return new SKRect(
            bounds.MidX - scaledWidth / 2,
            bounds.MidY - scaledHeight / 2,
            bounds.MidX + scaledWidth / 2,
            bounds.MidY + scaledHeight / 2);
    }

    private static SKImage? GetCachedImage(string path)
    {
        return ImageCache.GetOrAdd(path, static p => LoadImage(p));
    }

    private static SKImage? LoadImage(string path)
    {
        try
        {
            // Skip pack:// URIs
            if (path.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
                return null;

            byte[]? data = DashboardImages.Source.ReadBackgroundImage(path);
            // Missing data, or data the decoding check refuses, yields null, which GetOrAdd stores
            // like a loaded image.
            if (data == null || !DashboardImageDecoding.MayDecode(path, data))
                return null;

            using var bitmap = SKBitmap.Decode(data);
            return bitmap is null
                ? null
                : SKImage.FromBitmap(bitmap);
        }
        catch
        {
            // Any exception while reading or decoding also yields null, leaving only the
            // background color drawn.
            return null;
        }
    }
}
