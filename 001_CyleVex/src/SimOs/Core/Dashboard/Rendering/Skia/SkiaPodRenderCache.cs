using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Per-pod caching for SkiaSharp rendering.
///
/// Uses SKPicture (immutable draw command playback) instead of
/// SKBitmap (offscreen surface pixels) because:
///   1. SKPicture is resolution-independent — no scaling blur
///   2. SKPicture has zero surface allocation overhead
/// </summary>
public sealed class SkiaPodRenderCache
{
    /// <summary>
    /// Owns the picture; it is disposed when replaced or invalidated, so callers must not dispose
    /// it or keep using it after either call.
    /// </summary>
    public SKPicture? CachedPicture { get; private set; }
    public int CachedHash { get; private set; }
    public SKRect CachedBounds { get; private set; }
    public bool DidChange { get; internal set; }

    internal void SetPicture(SKPicture picture, int hash, SKRect bounds)
    {
        CachedPicture?.Dispose();
        CachedPicture = picture;
        CachedHash = hash;
        CachedBounds = bounds;
    }

    /// <summary>
    /// Keeps CachedHash and CachedBounds, so only the null picture marks the cache as empty.
    /// </summary>
    public void Invalidate()
    {
        CachedPicture?.Dispose();
        CachedPicture = null;
    }
}
