/*
 * Draws an image component by key, letterboxed into the bounds at the image's own aspect ratio.
 * Images are loaded once per key into a static cache shared by every instance. Each key's load
 * runs inside a Lazy, so concurrent first requests wait on one load. Images within the size limits
 * are converted to raster copies until a total pixel budget is used up. ClearCache disposes loaded
 * images and resets the budget counter.
 */
using System;
using System.Collections.Concurrent;
using SkiaSharp;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

public sealed class ImageComponentRenderer : IComponentRenderer
{
    /// <summary>
    /// Failed loads are cached as null, so a missing or undecodable key is not retried until
    /// ClearCache runs.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<SKImage?>> ImageCache =
        new(StringComparer.Ordinal);

    // Running total of pixels retained across the cache.
    private static long _rasterizedPixels;

    public void Render(SKCanvas canvas, SKRect bounds, in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var key = ctx.Definition.ImageKey;
        // An empty key draws nothing.
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        var image = ImageCache
            .GetOrAdd(key, static k => new Lazy<SKImage?>(() => LoadImage(k)))
            .Value;
        if (image is null)
        {
            return;
        }

        // Letterbox: fit-to-bounds preserving aspect ratio, centered
        var srcAspect = (float)image.Width / image.Height;
        var dstAspect = bounds.Width / bounds.Height;
        SKRect destRect;

        // A larger source aspect means the image is relatively wider, so it fills the width and is
        // centred vertically. A 200x100 image in 100x100 bounds becomes 100x50 at a y offset of
        // 25.
        if (srcAspect > dstAspect)
        {
            // Image is wider than destination
            var w = bounds.Width;
            var h = w / srcAspect;
            var y = (bounds.Height - h) / 2f;
            destRect = new SKRect(bounds.Left, bounds.Top + y, bounds.Right, bounds.Top + y + h);
        }
        else
        {
            // Image is taller than destination
            var h = bounds.Height;
            // Otherwise the image fills the height and is centred horizontally. Equal aspects land
            // here and fill the bounds exactly.
            var w = h * srcAspect;
            var x = (bounds.Width - w) / 2f;
            destRect = new SKRect(bounds.Left + x, bounds.Top, bounds.Left + x + w, bounds.Bottom);
        }

        // Opacity is applied through the paint's alpha only when it is below 1; 0.5 gives alpha
        // 127 after truncation.
        if (style.Opacity < 1.0f)
        {
            var paint = SkiaPaintPool.Rent();
            paint.Color = paint.Color.WithAlpha((byte)(style.Opacity * 255));
            canvas.DrawImage(image, destRect, SKSamplingOptions.Default, paint);
        }
        else
        {
            // At full opacity the image is drawn with no paint.
            canvas.DrawImage(image, destRect, SKSamplingOptions.Default, null);
        }
    }

    /// <summary>
    /// Only the key and opacity are hashed, because the cache keeps the same image under a key
    /// until it is cleared.
    /// </summary>
    public int ComputeContentHash(in ResolvedComponentStyle style, PropertyBag bag, in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        hash.Add(ctx.Definition.ImageKey);
        hash.Add(style.Opacity);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Only values already created are disposed, so clearing never triggers a load for a key that
    /// was never rendered.
    /// </summary>
    public static void ClearCache()
    {
        foreach (var lazy in ImageCache.Values)
        {
            if (lazy.IsValueCreated)
            {
                lazy.Value?.Dispose();
            }
        }

        ImageCache.Clear();
        System.Threading.Interlocked.Exchange(ref _rasterizedPixels, 0);
    }

    private static SKImage? LoadImage(string key)
    {
        try
        {
            // Null bytes or a refusal from MayDecode give null, which is then cached for this key.
            var bytes = DashboardImages.Source.ReadComponentImage(key);
            if (bytes is null || !DashboardImageDecoding.MayDecode(key, bytes))
            {
                return null;
            }

            var decoded = SKImage.FromEncodedData(bytes);
            // Failed decodes and images outside the raster limits are returned as they are,
            // without counting toward the budget.
            if (decoded is null || !DashboardRasterImage.IsWithinLimits(decoded.Width, decoded.Height))
            {
                return decoded;
            }

            // Decoded bitmaps are retained in a process-lifetime cache, so the pixel budget
            // is conservative. Past it the decoded image is kept as-is.
            var pixels = (long)decoded.Width * decoded.Height;
            // Adding first and checking afterwards reserves the pixels atomically. If the new
            // total exceeds 8388608, the reservation is undone. For example, with 8,000,000
            // already counted, a 1000x500 image takes the total to 8,500,000, so it is not
            // rasterised.
            if (System.Threading.Interlocked.Add(ref _rasterizedPixels, pixels)
                > 8388608L)
            {
                System.Threading.Interlocked.Add(ref _rasterizedPixels, -pixels);
                return decoded;
            }

            // ToRasterImage(true) asks for a copy with its pixel data in memory. A null result
            // releases the reservation, and the decoded image is kept instead.
            var raster = decoded.ToRasterImage(true);
            if (raster is null)
            {
                System.Threading.Interlocked.Add(ref _rasterizedPixels, -pixels);
                return decoded;
            }

            // When a separate raster copy comes back, the decoded source is disposed because only
            // the raster is cached. If the same object comes back, it has to stay alive.
            if (!ReferenceEquals(raster, decoded))
            {
                decoded.Dispose();
            }

            return raster;
        }
        catch (Exception)
        {
            // Any exception while reading or decoding becomes null, which the cache keeps for this
            // key.
            return null;
        }
    }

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
