using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Cached per-component rendering state. Each node owns its SKPicture and hash,
/// enabling GPU/CPU-side batching independent of the VM-driven cache slot system.
/// Heavy rendering (frozen tables) is encoded once into SKPicture and drawn every frame.
/// </summary>
public sealed class ComponentRenderNode : IDisposable
{
    /// <summary>
    /// Glow and shadow images sit in private fields so only the Set and Clear methods can replace
    /// them, and each replacement disposes the old image first.
    /// </summary>
    private SKImage? _cachedGlowImage;
    private SKImage? _cachedShadowImage;

    /// <summary>
    /// Cached SKPicture containing the complete component render (frozen content).
    /// Drawn with a single canvas.DrawPicture() call, enabling SkiaSharp/GPU-side batching.
    /// </summary>
    public SKPicture? CachedPicture { get; set; }

    /// <summary>Hash of the component data that was used to build CachedPicture.</summary>
    public int CachedHash { get; set; }

    /// <summary>HMI slot hash at the time of caching — invalidates on position/scale change.</summary>
    public int CachedSlotHash { get; set; }

    /// <summary>Final clipped bounds used to build CachedPicture.</summary>
    public SKRect CachedBounds { get; set; }

    /// <summary>Paint-inclusive bounding rect — expanded by shadow/glow radius for visibility tests.</summary>
    public SKRect CachedPaintBounds { get; set; }

    /// <summary>Cached composited glow mask for shader-driven glow effects.</summary>
    internal SKImage? CachedGlowImage => _cachedGlowImage;

    /// <summary>Hash of the glow inputs that produced <see cref="CachedGlowImage"/>.</summary>
    internal int CachedGlowHash { get; private set; }

    /// <summary>Padding baked into <see cref="CachedGlowImage"/>.</summary>
    internal float CachedGlowPadding { get; private set; }

    /// <summary>Cached composited shadow mask for shader-driven shadow effects.</summary>
    internal SKImage? CachedShadowImage => _cachedShadowImage;

    /// <summary>Hash of the shadow inputs that produced <see cref="CachedShadowImage"/>.</summary>
    internal int CachedShadowHash { get; private set; }

    /// <summary>Padding baked into <see cref="CachedShadowImage"/>.</summary>
    internal float CachedShadowPadding { get; private set; }

    /// <summary>Whether this node has animated effects that need per-frame repaint.</summary>
    public bool IsAnimating { get; set; }

    /// <summary>
    /// Retained history storage for frozen Trace components. Populated incrementally by
    /// the trace build block; survives picture invalidation so that history accumulates
    /// across data refreshes and hash changes.
    /// </summary>
    internal TraceHistoryBuffer? TraceHistory { get; private set; }

    /// <summary>
    /// The buffer is created lazily and kept across Invalidate, so trace history keeps growing
    /// while the picture is rebuilt.
    /// </summary>
    internal TraceHistoryBuffer GetOrCreateTraceHistory()
        => TraceHistory ??= new TraceHistoryBuffer();

    /// <summary>
    /// Only this method and Dispose drop the history; Invalidate leaves it alone on purpose.
    /// </summary>
    internal void ClearTraceHistory() => TraceHistory = null;

    /// <summary>
    /// A zero hash marks the node as unbuilt, so the next hash comparison fails and the picture is
    /// recorded again. Bounds are left as they are, because they only mean something while a
    /// picture is present.
    /// </summary>
    public void Invalidate()
    {
        CachedPicture?.Dispose();
        CachedPicture = null;
        CachedHash = 0;
        CachedSlotHash = 0;
        ClearEffects();
    }

    /// <summary>
    /// The node takes ownership of the picture and disposes any earlier one. CachedSlotHash is not
    /// set here, so the caller must keep it up to date.
    /// </summary>
    public void SetPicture(SKPicture picture, int hash, SKRect bounds, SKRect paintBounds)
    {
        CachedPicture?.Dispose();
        CachedPicture = picture;
        CachedHash = hash;
        CachedBounds = bounds;
        CachedPaintBounds = paintBounds;
    }

    /// <summary>
    /// The node owns the image from this point on. Padding is stored with it so the image can be
    /// placed back over the component bounds.
    /// </summary>
    internal void SetGlowImage(SKImage image, int hash, float padding)
    {
        _cachedGlowImage?.Dispose();
        _cachedGlowImage = image;
        CachedGlowHash = hash;
        CachedGlowPadding = padding;
    }

    internal void SetShadowImage(SKImage image, int hash, float padding)
    {
        _cachedShadowImage?.Dispose();
        _cachedShadowImage = image;
        CachedShadowHash = hash;
        CachedShadowPadding = padding;
    }

    /// <summary>
    /// Resetting the hash to zero forces the glow to be rebuilt on next use, unless the inputs
    /// themselves hash to zero.
    /// </summary>
    internal void ClearGlow()
    {
        _cachedGlowImage?.Dispose();
        _cachedGlowImage = null;
        CachedGlowHash = 0;
        CachedGlowPadding = 0f;
    }

    internal void ClearShadow()
    {
        _cachedShadowImage?.Dispose();
        _cachedShadowImage = null;
        CachedShadowHash = 0;
        CachedShadowPadding = 0f;
    }

    private void ClearEffects()
    {
        ClearGlow();
        ClearShadow();
    }

    /// <summary>
    /// Unlike Invalidate, this also drops trace history, because the node is being removed for
    /// good.
    /// </summary>
    public void Dispose()
    {
        CachedPicture?.Dispose();
        CachedPicture = null;
        ClearEffects();
        TraceHistory = null;
    }
}
