/*
 * Draws the full dashboard into swap-chain bitmaps for the designer preview and returns each
 * element's pixel bounds. Each RenderFrame pulls fresh telemetry and layout through the supplied
 * delegates, renders them inside the swap chain's drawing callback, and returns the bounds taken
 * from the render service's geometry. Output size is fixed at construction. After Dispose,
 * RenderFrame returns empty bounds without drawing.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Display;
using SimOs.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SimOs.Core.Dashboard.Design;

/// <summary>
/// Renders the full dashboard scene to a <see cref="WriteableBitmap"/> using the same pipeline
/// as the runtime LCD compositor, without DMD hardware delivery.
/// </summary>
public sealed class SkiaDesignFrameRenderer : IDesignFrameRenderer, IDisposable
{
    private static readonly IReadOnlyDictionary<string, SKRect> EmptyBounds =
        new Dictionary<string, SKRect>();

    private readonly SkiaDashboardRenderService _renderService;
    private readonly Func<TelemetryData> _telemetrySource;
    private readonly Func<DashboardLayout> _layoutSource;
    private readonly SkiaWriteableBitmapSwapChain _swapChain;
    private bool _disposed;

    public SkiaDesignFrameRenderer(
        SkiaDashboardRenderService renderService,
        Func<TelemetryData> telemetrySource,
        Func<DashboardLayout> layoutSource,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(renderService);
        ArgumentNullException.ThrowIfNull(telemetrySource);
        ArgumentNullException.ThrowIfNull(layoutSource);
        // Sizes below 1 pixel are rejected because the swap chain needs real bitmaps.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        _renderService = renderService;
        _telemetrySource = telemetrySource;
        _layoutSource = layoutSource;
        RenderSize = new SKSize(width, height);
        _swapChain = new SkiaWriteableBitmapSwapChain(width, height);
    }

    public SKSize RenderSize { get; }

    /// <summary>Front buffer: the surface most recently committed to the WPF preview.</summary>
    public WriteableBitmap? CurrentFrame => _swapChain.CurrentFrame;

    public IReadOnlyDictionary<string, SKRect> RenderFrame(DesignRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (_disposed)
        {
            return EmptyBounds;
        }

        // Assigned only inside the callback, so it stays null if the swap chain never invokes it.
        DesignFrameGeometry? geometry = null;
        WriteableBitmap? frame = _swapChain.Render(canvas =>
        {
            // Telemetry and layout are read at render time, so each frame reflects their current
            // values.
            geometry = _renderService.RenderToCanvas(
                canvas,
                RenderSize,
                _telemetrySource(),
                options,
                _layoutSource());
        });

        // The swap chain returns null when it is disposed or has no surface; no bounds are
        // reported then.
        if (frame is null)
        {
            return EmptyBounds;
        }

        // Falls back to empty bounds when the render service returned no geometry.
        return geometry?.ElementBounds ?? EmptyBounds;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so repeated Dispose calls release the swap chain only once.
        _disposed = true;
        _swapChain.Dispose();
    }
}
