/*
 * Draws a dashboard frame with Skia into a BGRA surface, converts its pixels into a caller's
 * framebuffer format, and reports which rectangles changed. Initialize must run first: it creates
 * the surface and fixes Width, Height, PixelFormat and FrameBytes. Render runs Compose, where the
 * compositor draws through a reused render context, and then ConvertAndTrack, which flushes,
 * copies pixels through FramePixelConverter and rebuilds the dirty-region list. The
 * _fullFrameRequired flag is set by Initialize and RequireFullFrame and is cleared after each
 * conversion.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Display.Contracts;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Frames;

/// <summary>
/// A default value, with all three flags false, means nothing was drawn. FullFrame is true whenever
/// no dirty rectangles were recorded.
/// </summary>
public readonly record struct DashboardFrameResult(
    bool Rendered,
    bool FullFrame,
    bool HasActiveAnimations);

/// <summary>
/// Converts Skia BGRA output to target framebuffer formats.
/// </summary>
public static partial class FramePixelConverter
{
    /// <summary>
    /// Multiplies width, height and the format's bytes per pixel, with no overflow check.
    /// </summary>
    public static int FrameBytes(int width, int height, SharedFramePixelFormat format) =>
        width * height * format.GetBytesPerPixel();

    public static void Convert(SKPixmap source, SharedFramePixelFormat format, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        var srcPtr = source.GetPixels();
        var width = source.Width;
        var height = source.Height;
        // RowBytes can be larger than width * 4 when rows are padded, so each helper takes it as
        // the source stride.
        var srcRowBytes = source.RowBytes;

        // A format not listed here falls through and leaves destination unwritten.
        switch (format)
        {
            case SharedFramePixelFormat.Bgra32:
                CopyBgra32(srcPtr, srcRowBytes, width, height, destination);
                break;

            case SharedFramePixelFormat.Bgr24:
                ConvertBgra32ToBgr24(srcPtr, srcRowBytes, width, height, destination);
                break;

            case SharedFramePixelFormat.Rgb565:
                ConvertBgra32ToRgb565(srcPtr, srcRowBytes, width, height, destination);
                break;
        }
    }

    /// <summary>
    /// Does the reverse conversion, from a tightly packed source with no row padding. destination
    /// must hold width * height * 4 bytes, and an unlisted format leaves it untouched.
    /// </summary>
    public static void ToBgra32(
        ReadOnlySpan<byte> source,
        int width,
        int height,
        SharedFramePixelFormat format,
        Span<byte> destination)
    {
        var pixelCount = width * height;
        switch (format)
        {
            case SharedFramePixelFormat.Bgra32:
                source.Slice(0, pixelCount * 4).CopyTo(destination);
                break;

            case SharedFramePixelFormat.Bgr24:
                for (var i = 0; i < pixelCount; i++)
                {
                    var s = i * 3;
                    var d = i * 4;
                    destination[d] = source[s];
                    destination[d + 1] = source[s + 1];
                    destination[d + 2] = source[s + 2];
                    // 24-bit pixels carry no alpha, so every expanded pixel is made fully opaque.
                    destination[d + 3] = 255;
                }
                break;

            case SharedFramePixelFormat.Rgb565:
                for (var i = 0; i < pixelCount; i++)
                {
                    // Reads the 16-bit pixel low byte first.
                    var pixel = source[i * 2] | (source[i * 2 + 1] << 8);
                    var r5 = (pixel >> 11) & 0x1F;
                    var g6 = (pixel >> 5) & 0x3F;
                    var b5 = pixel & 0x1F;
                    var d = i * 4;
                    // Copies the top bits into the low bits so the full channel range fills 0 to
                    // 255: r5 = 31 gives (31 << 3) | (31 >> 2) = 248 | 7 = 255, and 0 stays 0.
                    destination[d] = (byte)((b5 << 3) | (b5 >> 2));
                    destination[d + 1] = (byte)((g6 << 2) | (g6 >> 4));
                    destination[d + 2] = (byte)((r5 << 3) | (r5 >> 2));
                    destination[d + 3] = 255;
                }
                break;
        }
    }

    private static unsafe void CopyBgra32(nint srcPtr, int srcStride, int width, int height, Span<byte> destination)
    {
        var srcRowBytes = width * 4;
        var src = (byte*)srcPtr;
        // When the stride equals the packed row width, the rows are contiguous and one copy moves
        // the whole image.
        if (srcStride == srcRowBytes)
        {
            new ReadOnlySpan<byte>(src, srcRowBytes * height).CopyTo(destination);
            return;
        }

        // Otherwise each row is copied on its own so the padding bytes at the end of each source
        // row are skipped.
        for (var y = 0; y < height; y++)
        {
            new ReadOnlySpan<byte>(src + (y * srcStride), srcRowBytes)
                .CopyTo(destination.Slice(y * srcRowBytes, srcRowBytes));
        }
    }

    private static unsafe void ConvertBgra32ToRgb565(nint srcPtr, int srcStride, int width, int height, Span<byte> destination)
    {
        var src = (byte*)srcPtr;
        var dstStride = width * 2;
        for (var y = 0; y < height; y++)
        {
            var row = src + (y * srcStride);
            var dstOffset = y * dstStride;
            for (var x = 0; x < width; x++)
            {
                var s = x * 4;
                var b = row[s];
                var g = row[s + 1];
                var r = row[s + 2];
                // Packs red into the top 5 bits, green into the middle 6 and blue into the low 5.
                // For example, r=255, g=128, b=64 gives 0xF800 | 0x0400 | 0x08 = 0xFC08.
                var pixel = (ushort)(((r & 0xF8) << 8) | ((g & 0xFC) << 3) | (b >> 3));
                // Writes the 16-bit value in the host's byte order at an offset that may not be
                // 2-byte aligned.
                System.Runtime.CompilerServices.Unsafe.WriteUnaligned(ref destination[dstOffset], pixel);
                dstOffset += 2;
            }
        }
    }

    /// <summary>Drops the alpha byte of each pixel, keeping B, G, R order.</summary>
    private static unsafe void ConvertBgra32ToBgr24(nint srcPtr, int srcStride, int width, int height, Span<byte> destination)
    {
        var src = (byte*)srcPtr;
        var dstStride = width * 3;
        for (var y = 0; y < height; y++)
        {
            var row = src + (y * srcStride);
            // Each destination row is a packed run of width * 3 bytes, and the fourth source byte
            // of each pixel is left behind.
            var dst = destination.Slice(y * dstStride, dstStride);
            for (var x = 0; x < width; x++)
            {
                dst[x * 3] = row[x * 4];
                dst[x * 3 + 1] = row[x * 4 + 1];
                dst[x * 3 + 2] = row[x * 4 + 2];
            }
        }
    }
}

/// <summary>
/// Full-resolution Skia dashboard frame renderer.
/// </summary>
public sealed class DashboardFrameRenderer : IDisposable
{
    /// <summary>
    /// Rebuilt from scratch on every ConvertAndTrack call and exposed through DirtyRegions.
    /// </summary>
    private readonly List<DirtyRegion> _dirtyRegions = new();
    private readonly SkiaDashboardRenderContext _context = new();
    private readonly SKPixmap _pixmap = new();

    private bool _disposed;
    /// <summary>
    /// Starts as true so the first converted frame is reported as full.
    /// </summary>
    private bool _fullFrameRequired = true;

    public DashboardFrameRenderer(SkiaDashboardLayerCompositor compositor)
    {
        Compositor = compositor ?? throw new ArgumentNullException(nameof(compositor));
    }

    public int Width { get; private set; }

    public int Height { get; private set; }

    public SharedFramePixelFormat PixelFormat { get; private set; }

    public int FrameBytes { get; private set; }

    public SKSurface? Surface { get; private set; }

    public IReadOnlyList<DirtyRegion> DirtyRegions => _dirtyRegions;

    public SkiaDashboardLayerCompositor Compositor { get; }

    /// <summary>
    /// Clears the dirty regions and flags a full frame even when surface creation fails. Then
    /// Surface is null, so Compose returns false and ConvertAndTrack returns default until a later
    /// call succeeds.
    /// </summary>
    public bool Initialize(int width, int height, SharedFramePixelFormat format)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        Surface?.Dispose();
        // The surface is always premultiplied BGRA, which is the layout
        // FramePixelConverter.Convert reads from.
        Surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        _dirtyRegions.Clear();
        _fullFrameRequired = true;
        if (Surface == null)
        {
            return false;
        }

        Width = width;
        Height = height;
        PixelFormat = format;
        FrameBytes = FramePixelConverter.FrameBytes(width, height, format);
        return true;
    }

    public void RequireFullFrame()
    {
        _fullFrameRequired = true;
    }

    public DashboardFrameResult Render(
        TelemetryData? telemetry,
        DashboardFrameInputs inputs,
        ReadOnlySpan<double> numeric,
        ReadOnlySpan<string> strings,
        Span<byte> destination)
    {
        // On a false result nothing is converted, the destination is untouched and the full-frame
        // flag stays set.
        if (!Compose(telemetry, inputs, numeric, strings))
        {
            return default;
        }

        return ConvertAndTrack(destination);
    }

    public bool Compose(
        TelemetryData? telemetry,
        DashboardFrameInputs inputs,
        ReadOnlySpan<double> numeric,
        ReadOnlySpan<string> strings)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Drawing needs both an initialized surface and a layout in the inputs.
        if (Surface is not { } surface || inputs.Layout is not { } layout)
        {
            return false;
        }

        var contentSize = new SKSize(Width, Height);

        // The context is reused across frames, so it is reset with the current layout, size, cycle
        // states and screen index before each draw.
        _context.Reset(
            layout,
            layout.Theme,
            contentSize,
            inputs.CycleStates,
            inputs.ActiveScreenIndex,
            null,
            0,
            null,
            0);
        // The numeric and string telemetry values go into the context here so the compositor can
        // read them while drawing.
        _context.CopyTelemetrySnapshot(numeric, strings);
        _context.MeasurementPreferences = inputs.MeasurementPreferences;
        _context.HitRegions = inputs.HitRegions;
        _context.DesignOptions = inputs.DesignOptions;

        Compositor.Render(surface.Canvas, telemetry, _context);

        return true;
    }

    public DashboardFrameResult ConvertAndTrack(Span<byte> destination)
    {
        if (Surface is not { } surface)
        {
            return default;
        }

        // Flushing before PeekPixels makes pending canvas work reach pixel memory before it is
        // read.
        surface.Canvas.Flush();
        // If the pixels cannot be peeked, the destination is left as it was, but the frame is
        // still reported as rendered and the dirty regions are still updated.
        if (surface.PeekPixels(_pixmap))
        {
            FramePixelConverter.Convert(_pixmap, PixelFormat, destination);
        }

        // A full frame is reported when this renderer flagged one or when the compositor asks for
        // one.
        var fullFrame = _fullFrameRequired || Compositor.RequiresFullFrame;
        _dirtyRegions.Clear();
        if (!fullFrame)
        {
            // Pod layer dirty regions are in the compositor's coordinate space, which may be
            // downscaled from the full-resolution surface. Map each dirty rect outward through
            // the viewport into full-resolution framebuffer coordinates.
            var viewport = Compositor.Viewport;
            var regions = Compositor.PodLayerRenderer.DirtyRegions;
            for (var i = 0; i < regions.Count; i++)
            {
                var r = regions[i];
                // With an identity viewport, the compositor's rectangles are already in
                // framebuffer coordinates and are cast straight to ushort.
                if (viewport.IsIdentity)
                {
                    _dirtyRegions.Add(new DirtyRegion(
                        (ushort)r.Left, (ushort)r.Top, (ushort)r.Width, (ushort)r.Height));
                    continue;
                }

                var frameRect = viewport.MapOutward(r, new SKSize(Width, Height));
                // Mapped rectangles with zero width or height are dropped.
                if (frameRect.Width > 0 && frameRect.Height > 0)
                {
                    _dirtyRegions.Add(new DirtyRegion(
                        (ushort)frameRect.Left, (ushort)frameRect.Top,
                        (ushort)frameRect.Width, (ushort)frameRect.Height));
                }
            }
        }

        _fullFrameRequired = false;
        // FullFrame is also true on a partial frame when the compositor reported no dirty
        // rectangles, because it only checks whether the list is empty.
        return new DashboardFrameResult(true, _dirtyRegions.Count == 0, Compositor.HasActiveAnimations);
    }

    /// <summary>
    /// After disposal Initialize throws. Compose and ConvertAndTrack return early because Surface
    /// is null.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Surface?.Dispose();
        Surface = null;
        _pixmap.Dispose();
    }
}
