using SimOs.Core.Dashboard.Data;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Contract for every dashboard component renderer.
/// One implementation per <see cref="DashboardComponentKind"/>.
/// Renderers are stateless and thread-safe — all state lives in the
/// call-site-supplied context.
/// </summary>
public interface IComponentRenderer
{
    /// <summary>
    /// Renders the component onto <paramref name="canvas"/> within
    /// <paramref name="bounds"/> using the supplied resolved style and live data.
    /// <para>
    /// Called only when <see cref="ComputeContentHash"/> differs from the last
    /// rendered hash, or when the bounds have changed.
    /// </para>
    /// </summary>
    void Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx);

    /// <summary>
    /// Returns a stable 32-bit hash of all data values that affect this
    /// component's visual output.  Two calls with the same hash imply the
    /// component content has not changed and the cached bitmap may be reused.
    /// <para>Hash collisions are accepted as non-fatal (one missed re-render).</para>
    /// </summary>
    int ComputeContentHash(
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx);

    /// <summary>
    /// True when this renderer writes component output into the active
    /// capture canvas and the <see cref="SKPictureRecorder"/> slot hash
    /// caching path is safe to apply.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Set to <see langword="true"/> for renderers that use only the
    /// canvas-facing API (draw, clip, save/restore).
    /// </para>
    /// <para>
    /// Set to <see langword="false"/> for renderers that internally
    /// create secondary surfaces (e.g. offscreen bitmaps, masked
    /// compositing layers) and draw the result back through a path
    /// that the primary canvas cannot capture into its picture.
    /// When <see langword="false"/> the caching path is bypassed and
    /// the renderer is always re-rendered directly, preserving
    /// correctness.
    /// </para>
    /// </remarks>
    bool SupportsSlotHashCaching => true;
}
