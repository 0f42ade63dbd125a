using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Base class for retained/picture-cached pod renderers. Subclasses produce a fingerprint
/// of render-affecting state via ComputeRenderHash(); when the hash matches the cached
/// SKPicture, Render() replays the picture without re-rasterizing.
/// 
/// Pods that animate continuously cannot be cached. These pods override
/// IsAnimating to return true, which bypasses the cache and forces full re-render each frame.
/// </summary>
public abstract class SkiaRetainedPodRendererBase : SkiaPodRendererBase
{
    private SKPicture? _cachedPicture;
    private int _cachedHash;
    private SKRect _cachedBounds;

    /// <summary>
    /// Set after each Render() call to indicate whether the rendered output
    /// was re-recorded (cache miss). Animating pods always set this to true.
    /// </summary>
    public bool DidChange { get; private set; }

    public sealed override void Render(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        // The hash is computed even when animating, so the stored hash stays current when
        // animation stops.
        var hash = ComputeRenderHash(bounds, config, telemetry, context);

        // Fast path: replay cached picture if hash matches AND the pod is not animating.
        if (_cachedPicture != null && hash == _cachedHash && bounds == _cachedBounds && !IsAnimating)
        {
            DidChange = false;
            canvas.DrawPicture(_cachedPicture);
            return;
        }

        // A re-record counts as a change even if the new picture draws the same pixels.
        DidChange = true;

        // Re-render into the recorder
        using var recorder = new SKPictureRecorder();
        var recordingCanvas = recorder.BeginRecording(bounds);
        RenderPodContent(recordingCanvas, bounds, config, telemetry, context);

        // Dispose the old cached picture before replacing it
        _cachedPicture?.Dispose();
        _cachedPicture = recorder.EndRecording();
        _cachedHash = hash;
        _cachedBounds = bounds;

        canvas.DrawPicture(_cachedPicture);
    }

    /// <summary>
    /// External cache variant.
    /// Uses the provided <see cref="SkiaPodRenderCache"/> instead of the renderer's own _cachedPicture.
    /// </summary>
    internal void RenderWithExternalCache(SKCanvas canvas, SKRect bounds,
        PodConfiguration config, TelemetryData telemetry,
        SkiaDashboardRenderContext context, SkiaPodRenderCache cache)
    {
        var hash = ComputeRenderHash(bounds, config, telemetry, context);

        // Propagate a subclass-requested cache invalidation to the external cache.
        if (IsCacheInvalidated)
        {
            IsCacheInvalidated = false;
            cache.Invalidate();
        }

        // Fast path: replay cached picture if hash matches AND the pod is not animating.
        if (cache.CachedPicture != null && hash == cache.CachedHash && bounds == cache.CachedBounds && !IsAnimating)
        {
            cache.DidChange = false;
            canvas.DrawPicture(cache.CachedPicture);
            return;
        }

        cache.DidChange = true;

        using var recorder = new SKPictureRecorder();
        var recordingCanvas = recorder.BeginRecording(bounds);
        RenderPodContent(recordingCanvas, bounds, config, telemetry, context);
        cache.SetPicture(recorder.EndRecording(), hash, bounds);

        // SetPicture has just stored a picture, so the value is non-null here.
        canvas.DrawPicture(cache.CachedPicture!);
    }

    /// <summary>
    /// Compute a hash representing all render-affecting state for this pod.
    /// Included by default: the config's active binding and the theme identity.
    /// Subclasses should override this method to add pod-specific state.
    ///
    /// IMPORTANT: Any state that affects rendering MUST be included in this hash.
    /// If the hash doesn't change when rendered output changes, stale pictures will be replayed.
    /// </summary>
    protected virtual int ComputeRenderHash(SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(GetActiveBinding(config, context));
        // The theme is hashed by reference identity, so a theme mutated in place does not change
        // the hash; only swapping in another instance does.
        hash.Add(RuntimeHelpers.GetHashCode(context.Theme));
        return hash.ToHashCode();
    }

    /// <summary>
    /// Invalidate the cached picture, forcing a re-render on the next Render() call.
    /// Call this when external state changes that isn't captured in ComputeRenderHash().
    /// </summary>
    protected void InvalidateCache()
    {
        // The flag is also set so that external caches, which this picture field does not cover,
        // are invalidated on their next render.
        _cachedPicture?.Dispose();
        _cachedPicture = null;
        IsCacheInvalidated = true;
    }

    /// <summary>
    /// Subclasses override this to render their content into the cached SKPicture.
    /// </summary>
    protected abstract void RenderPodContent(SKCanvas canvas, SKRect bounds,
        PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context);

    /// <summary>
    /// Set to true when InvalidateCache() is called,
    /// cleared by RenderWithExternalCache after propagating to the external cache.
    /// </summary>
    internal bool IsCacheInvalidated { get; private set; }
}
