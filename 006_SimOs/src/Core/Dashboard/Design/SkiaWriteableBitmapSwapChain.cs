/*
 * Pair of WriteableBitmaps, each wrapped by an SKSurface that draws straight into the bitmap's
 * back-buffer memory. Render draws into the bitmap at the back index, marks the whole frame dirty,
 * publishes it as CurrentFrame, then flips the index so the next render targets the other bitmap.
 * The frame just shown is never drawn over by the following render.
 */
using SkiaSharp;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SimOs.Core.Dashboard.Design;

/// <summary>
/// Double-buffered premultiplied BGRA WriteableBitmaps backed by tracked Skia surfaces.
/// Each commit renders to the back buffer, signals <see cref="WriteableBitmap.AddDirtyRect(Int32Rect)"/>,
/// publishes <see cref="CurrentFrame"/>, then swaps buffers.
/// </summary>
internal sealed class SkiaWriteableBitmapSwapChain : IDisposable
{
    private readonly WriteableBitmap[] _bitmaps;
    private readonly SKSurface?[] _surfaces;
    private readonly Int32Rect _fullFrame;
    private int _backIndex;
    private bool _disposed;

    public SkiaWriteableBitmapSwapChain(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        Width = width;
        Height = height;
        _fullFrame = new Int32Rect(0, 0, width, height);

        // Bgra8888 with premultiplied alpha matches WPF Pbgra32, so Skia writes pixels in the
        // bitmap's own layout.
        SKImageInfo info = new(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);

        _bitmaps =
        [
            new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null),
            new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null),
        ];

        // Each surface points at its bitmap's memory using the bitmap's stride; SKSurface.Create
        // returns null if it cannot wrap the memory.
        _surfaces =
        [
            SKSurface.Create(info, _bitmaps[0].BackBuffer, _bitmaps[0].BackBufferStride),
            SKSurface.Create(info, _bitmaps[1].BackBuffer, _bitmaps[1].BackBufferStride),
        ];
    }

    public int Width { get; }

    public int Height { get; }

    public WriteableBitmap? CurrentFrame { get; private set; }

    /// <summary>Renders with <paramref name="render"/> and commits the back buffer as the current frame.</summary>
    public WriteableBitmap? Render(Action<SKCanvas> render)
    {
        ArgumentNullException.ThrowIfNull(render);

        if (_disposed)
        {
            return null;
        }

        WriteableBitmap target = _bitmaps[_backIndex];
        SKSurface? surface = _surfaces[_backIndex];
        if (surface is null)
        {
            // A missing surface means nothing can be drawn, so no frame is published and the index
            // does not flip.
            return null;
        }

        // The bitmap must be locked before its back buffer is written or AddDirtyRect is called;
        // Unlock runs in finally even if render throws.
        target.Lock();
        try
        {
            render(surface.Canvas);
            surface.Canvas.Flush();
            // The whole frame is marked dirty, since the callback may have drawn anywhere.
            target.AddDirtyRect(_fullFrame);
        }
        finally
        {
            target.Unlock();
        }

        CurrentFrame = target;
        // Alternates 0 and 1, so the next render targets the other bitmap.
        _backIndex = 1 - _backIndex;
        return target;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Surfaces are disposed and cleared; the bitmaps are left for WPF to release.
        CurrentFrame = null;

        for (int i = 0; i < _surfaces.Length; i++)
        {
            _surfaces[i]?.Dispose();
            _surfaces[i] = null;
        }
    }
}
