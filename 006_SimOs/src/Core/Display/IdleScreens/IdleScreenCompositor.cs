/*
 * Renders an idle-screen document offscreen into one snapshot image, then copies that snapshot
 * onto the target canvas on each Draw. Composition first fills the background colour, then draws
 * the optional background image, then draws each layer in order. Text layers are handed to
 * IdleScreenTextLayout. Decoded images are cached by file name, ignoring case, and are loaded
 * through the path-resolver callback. After each composition, cached images the document no longer
 * names are disposed, and Dispose releases the frame and every cached image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimOs.Core.Logging;
using SkiaSharp;

namespace SimOs.Core.Display.IdleScreens;

/// <summary>
/// Paints an <see cref="IdleScreenDocument"/> as one static frame into the display.
/// The frame is composed once per document and canvas size, then reused for every
/// following draw.
/// </summary>
public sealed class IdleScreenCompositor : IDisposable
{
    /// <summary>
    /// Cubic sampling is used when background and layer images are scaled; the finished frame is
    /// copied at 1:1 with default sampling.
    /// </summary>
    private static readonly SKSamplingOptions Sampling = new(SKCubicResampler.Mitchell);

    private readonly Func<string, string> _resolveImagePath;
    private readonly ILoggerAdapter? _logger;
    /// <summary>
    /// A failed load is stored as null, so it is not retried while the document still names that
    /// file.
    /// </summary>
    private readonly Dictionary<string, SKImage> _images = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compared by reference, so an edited document must be a new instance, such as one made with a
    /// record `with` expression, to be recomposed.
    /// </summary>
    private IdleScreenDocument? _composedDocument;
    private SKImage? _composedFrame;

    public IdleScreenCompositor(Func<string, string> resolveImagePath, ILoggerAdapter? logger = null)
    {
        _resolveImagePath = resolveImagePath ?? throw new ArgumentNullException(nameof(resolveImagePath));
        _logger = logger;
    }

    /// <summary>How many times this instance has composed a frame.</summary>
    internal int CompositionCount { get; private set; }

    public void Draw(SKCanvas canvas, IdleScreenDocument document, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(document);

        // While width or height is not positive, no frame is kept, so every Draw runs Recompose
        // again.
        if (!ReferenceEquals(document, _composedDocument) ||
            _composedFrame == null ||
            _composedFrame.Width != width ||
            _composedFrame.Height != height)
        {
            Recompose(document, width, height);
        }

        if (_composedFrame != null)
        {
            canvas.DrawImage(_composedFrame, 0, 0, SKSamplingOptions.Default);
        }
    }

    /// <summary>Pixel size of an image, so placement can be calculated before composing.</summary>
    public SKSizeI? GetImageSize(string fileName)
    {
        SKImage? image = GetImage(fileName);
        return image == null ? null : new SKSizeI(image.Width, image.Height);
    }

    public void Dispose()
    {
        _composedFrame?.Dispose();
        _composedFrame = null;
        _composedDocument = null;

        foreach (SKImage image in _images.Values)
        {
            image?.Dispose();
        }

        _images.Clear();
    }

    /// <summary>Where a background image is drawn on a canvas of the given size.</summary>
    internal static SKRect CalculateBackgroundDestination(IdleScreenImageFit fit, float imageWidth, float imageHeight, float width, float height)
    {
        // For example, a 1000x500 image on an 800x480 canvas gives scaleX 0.8 and scaleY 0.96. Fit
        // uses 0.8, giving 800x400 at (0,40); other fits use 0.96, giving 960x480 at (-80,0),
        // cropped by the canvas edges.
        switch (fit)
        {
            case IdleScreenImageFit.Stretch:
                return new SKRect(0, 0, width, height);
            case IdleScreenImageFit.Center:
                // The image is drawn at its own size; when it is larger than the canvas the
                // offsets go negative and it is cropped evenly on both sides.
                return SKRect.Create((width - imageWidth) / 2f, (height - imageHeight) / 2f, imageWidth, imageHeight);
            default:
                float scaleX = width / imageWidth;
                float scaleY = height / imageHeight;
                float scale = fit == IdleScreenImageFit.Fit ? Math.Min(scaleX, scaleY) : Math.Max(scaleX, scaleY);
                float drawWidth = imageWidth * scale;
                float drawHeight = imageHeight * scale;
                return SKRect.Create((width - drawWidth) / 2f, (height - drawHeight) / 2f, drawWidth, drawHeight);
        }
    }

    /// <summary>Where a layer is drawn on a canvas of the given size.</summary>
    internal static SKRect CalculateLayerDestination(IdleScreenLayer layer, float imageWidth, float imageHeight, float width, float height)
    {
        // Layer position and size are fractions of the canvas, so X 0.25 on an 800-pixel width
        // starts at 200.
        SKRect destination = SKRect.Create((float)(layer.X * width), (float)(layer.Y * height),
            (float)(layer.Width * width), (float)(layer.Height * height));

        // Empty or inverted boxes, and unlocked layers, fill the box exactly.
        if (!layer.AspectLocked || destination.Width <= 0 || destination.Height <= 0)
        {
            return destination;
        }

        // For example, a 400x100 box and a 200x200 image give scale min(2, 0.5) = 0.5, so the
        // image is drawn 100x100 at the box centre.
        float scale = Math.Min(destination.Width / imageWidth, destination.Height / imageHeight);
        float drawWidth = imageWidth * scale;
        float drawHeight = imageHeight * scale;
        return SKRect.Create(destination.MidX - drawWidth / 2f, destination.MidY - drawHeight / 2f, drawWidth, drawHeight);
    }

    private static SKColor ParseColor(string color)
    {
        // Alpha is forced to opaque so the clear covers the whole surface; a colour that cannot be
        // parsed becomes black.
        return SKColor.TryParse(color, out SKColor parsed) ? parsed.WithAlpha(255) : SKColors.Black;
    }

    private void Recompose(IdleScreenDocument document, int width, int height)
    {
        _composedFrame?.Dispose();
        _composedFrame = null;
        // The document is recorded even when composition stops early, so the reference check in
        // Draw matches it next time.
        _composedDocument = document;

        if (width <= 0 || height <= 0)
        {
            return;
        }

        using SKSurface surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // SKSurface.Create returns null when the surface cannot be allocated; the frame then stays
        // null and nothing is drawn.
        if (surface == null)
        {
            return;
        }

        SKCanvas canvas = surface.Canvas;
        canvas.Clear(ParseColor(document.Background.Color));

        // The colour was cleared first, so it shows through transparent pixels and around a Fit or
        // Center image.
        if (document.Background.Kind == IdleScreenBackgroundKind.Image && !string.IsNullOrEmpty(document.Background.ImageFile))
        {
            SKImage? background = GetImage(document.Background.ImageFile);
            if (background != null)
            {
                SKRect destination = CalculateBackgroundDestination(document.Background.Fit, background.Width, background.Height, width, height);
                canvas.DrawImage(background, destination, Sampling);
            }
        }

        foreach (IdleScreenLayer layer in document.Layers)
        {
            if (layer.IsText)
            {
                IdleScreenTextLayout.Draw(canvas, layer, width, height);
                continue;
            }

            // A layer with no file, or whose image failed to load, is skipped and the remaining
            // layers are still drawn.
            SKImage? image = string.IsNullOrEmpty(layer.ImageFile) ? null : GetImage(layer.ImageFile);
            if (image == null)
            {
                continue;
            }

            // Opacity is clamped to 0..1 and becomes the paint alpha; 0.5 gives Math.Round(127.5)
            // = 128.
            SKRect destination = CalculateLayerDestination(layer, image.Width, image.Height, width, height);
            using SKPaint paint = new()
            {
                IsAntialias = true,
                Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(layer.Opacity, 0, 1) * 255))
            };
            canvas.DrawImage(image, destination, Sampling, paint);
        }

        // The snapshot is taken before the surface is disposed at the end of the method.
        _composedFrame = surface.Snapshot();
        CompositionCount++;
        // Runs after composing, so images shared by the old and new document stay in the cache.
        ReleaseImagesNotUsedBy(document);
    }

    private SKImage? GetImage(string fileName)
    {
        if (!_images.TryGetValue(fileName, out SKImage? image))
        {
            image = LoadImage(fileName);
            _images[fileName] = image;
        }

        return image;
    }

    private void ReleaseImagesNotUsedBy(IdleScreenDocument document)
    {
        // Layers without an image file are dropped by OfType; the set ignores case to match the
        // cache keys.
        HashSet<string> used = new(document.Layers.Select(layer => layer.ImageFile).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(document.Background.ImageFile))
        {
            used.Add(document.Background.ImageFile);
        }

        // The keys are copied with ToList because removing entries while enumerating the
        // dictionary would throw.
        foreach (string fileName in _images.Keys.Where(fileName => !used.Contains(fileName)).ToList())
        {
            _images[fileName]?.Dispose();
            _images.Remove(fileName);
        }
    }

    private SKImage? LoadImage(string fileName)
    {
        string path = _resolveImagePath(fileName);
        try
        {
            // A missing file or undecodable data falls through to the final warning; exceptions
            // other than IO and access errors propagate to the caller.
            if (File.Exists(path))
            {
                using SKBitmap? bitmap = SKBitmap.Decode(path);
                if (bitmap != null)
                {
                    return SKImage.FromBitmap(bitmap);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning($"Idle screen image {fileName} could not be read: {ex.Message}");
            return null;
        }

        _logger?.LogWarning($"Idle screen image {fileName} is missing or not a readable image.");
        return null;
    }
}
