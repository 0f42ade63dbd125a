using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Popups;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Orchestrates all dashboard layer renderers in the correct order.
/// Render order: Background → GridLines → Pods → Popup → Overlay → Flags.
/// </summary>
/// <remarks>
/// <para>
/// Static layers (Background + GridLines) are cached in an <see cref="SKPicture"/> and only
/// re-recorded when the layout, theme, display size, or active screen index changes.
/// All other layers render every frame.
/// </para>
/// </remarks>
public sealed class SkiaDashboardLayerCompositor
{
    private readonly SkiaPodLayerRenderer _podRenderer;
    private readonly SkiaFlagIndicatorRenderer? _flagRenderer;
    private readonly SkiaPopupLayerRenderer? _popupRenderer;
    private readonly SkiaOverlayLayerRenderer? _overlayRenderer;

    private readonly Lock _renderLock = new();
    private SKPicture? _staticLayerCache;
    private DashboardLayout? _cachedLayout;
    private DashboardTheme? _cachedTheme;
    private SKSize _cachedDisplaySize;
    private readonly ViewportHitRegionFrame _viewportHitRegions = new();
    private DesignFrameGeometry? _designGeometry;
    private bool _staticLayersRedrawn;
    private bool _transientSurfacesDrawn;
    private bool _transientSurfacesCleared;
    private int _cachedActiveScreenIndex = -1;

    /// <summary>
    /// The viewport computed for the most recent frame. Input dispatch maps
    /// pixel coordinates back through this before hit-testing.
    /// </summary>
    public DashboardViewport Viewport { get; private set; } = DashboardViewport.Identity(SKSize.Empty);

    /// <summary>
    /// Initializes the layer compositor with dependencies.
    /// </summary>
    /// <param name="podRegistry">Registry of pod renderers.</param>
    /// <param name="flagManager">Optional flag indicator manager.</param>
    /// <param name="popupManager">Optional popup manager.</param>
    /// <param name="overlayManager">Optional overlay manager.</param>
    /// <param name="timeProvider">Optional time provider for animation timing. When null, uses <see cref="TimeProvider.System"/>.</param>
    /// <param name="carProfiles">
    /// Optional car profile resolver. When present, each pod's telemetry snapshot is resolved
    /// through its car-class override profile before binding. When <see langword="null"/>, pods
    /// always see the raw shared snapshot.
    /// </param>
    /// <param name="propertyFeed">
    /// Optional property feed. When provided, every binding-driven telemetry read made during
    /// layer rendering (pods, popups, overlays) is observed and fed to cache invalidation.
    /// </param>
    public SkiaDashboardLayerCompositor(
        SkiaPodRendererRegistry podRegistry,
        IFlagIndicatorManager? flagManager = null,
        IPopupManager? popupManager = null,
        IOverlayManager? overlayManager = null,
        System.TimeProvider? timeProvider = null,
        ICarProfileResolver? carProfiles = null,
        IDashboardPropertyFeed? propertyFeed = null)
    {
        _podRenderer = new SkiaPodLayerRenderer(
            podRegistry,
            carProfiles,
            propertyFeed);
        _flagRenderer = flagManager != null ? new SkiaFlagIndicatorRenderer(flagManager, timeProvider ?? System.TimeProvider.System) : null;
        _popupRenderer = popupManager != null ? new SkiaPopupLayerRenderer(popupManager, timeProvider ?? System.TimeProvider.System, carProfiles, propertyFeed) : null;
        _overlayRenderer = overlayManager != null ? new SkiaOverlayLayerRenderer(overlayManager, carProfiles, propertyFeed) : null;
    }

    /// <summary>
    /// Gets the pod layer renderer for accessing pod state.
    /// </summary>
    public SkiaPodLayerRenderer PodLayerRenderer => _podRenderer;

    /// <summary>
    /// Gets a value indicating whether any layer has active animations.
    /// </summary>
    public bool HasActiveAnimations => _podRenderer.HasAnimatingPods || (_flagRenderer?.IsAnimating ?? false) || (_popupRenderer?.HasActivePopups ?? false);

    /// <summary>
    /// Gets a value indicating whether the upcoming frame needs a full clear.
    /// </summary>
    /// <remarks>
    /// Static layer rerecords and transient overlay/flag/popup animations replace nearly every
    /// pixel, so the application sets the frame's dirty bounds to the full surface for those
    /// frames. Steady data frames leave this <see langword="false"/> and retain only the union of
    /// pod-local redraw regions, letting the host compose the rest of the display unchanged.
    /// </remarks>
    public bool RequiresFullFrame =>
        _staticLayersRedrawn
        || _transientSurfacesCleared
        || _podRenderer.ActivePodsChanged
        || HasActiveAnimations
        || (_overlayRenderer?.HasActiveOverlay ?? false);

    /// <summary>
    /// True when flags, popups, or overlays must render this frame. Two skip conditions are
    /// safe for the retained framebuffer:
    /// <list type="bullet">
    ///   <item><description>No flag is animating: a flag that just reached Steady paints this
    ///   frame with its terminal alpha (0 after fade-out), so its old footprint ships as dirty.</description></item>
    ///   <item><description>Popups and overlays are dismissed only by host input, which sets
    ///   <c>_staticLayersRedrawn</c> via <c>InvalidateStaticLayers</c>.</description></item>
    /// </list>
    /// Skipping these when nothing is animating removes per-frame overdraw that otherwise
    /// wipes out the partial-redraw savings.
    /// </summary>
    private bool HasTransientSurfaces => (_popupRenderer?.HasActivePopups ?? false)
        || (_overlayRenderer?.HasActiveOverlay ?? false)
        || (_flagRenderer?.IsAnimating ?? false);

    /// <summary>
    /// Renders all layers in the correct order.
    /// </summary>
    /// <param name="canvas">The target canvas.</param>
    /// <param name="telemetry">Telemetry data for value-bound elements.</param>
    /// <param name="context">Render context with timing and background state.</param>
    public void Render(SKCanvas canvas, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        using SkiaRenderCache.LayoutFontScope fontScope = SkiaRenderCache.EnterLayout(context.Layout);

        // Captured before the viewport transform and restored in the finally block, so callers
        // always see the real surface size after Render returns, even if a layer throws.
        SKSize surfaceSize = context.DisplaySize;
        // Design mode renders at identity so editor coordinates match layout units one-to-one;
        // only live rendering scales the layout to fit the surface.
        DashboardViewport viewport = context.DesignOptions == null
            ? DashboardViewport.Compute(context.Layout, surfaceSize)
            : DashboardViewport.Identity(surfaceSize);
        // The clip is in content (layout) units because it is applied after Translate and Scale,
        // not in surface pixels.
        SKRect surfaceClip = new(0, 0, viewport.ContentSize.Width, viewport.ContentSize.Height);

        // Resolution Studio's artboard pod is embedded verbatim: the compositor draws only
        // that pod into a transparent canvas and skips grid, popup, overlay, and flag layers.
        bool isEmbeddedPod = context.DesignOptions?.ArtboardPodId != null;

        using Lock.Scope _ = _renderLock.EnterScope();

        // Published under the lock so input dispatch reads the same viewport this frame was drawn
        // with.
        Viewport = viewport;
        PrepareDesignGeometry(context);
        // An embedded pod clears the whole canvas to transparent, so the frame is treated like a
        // static redraw and reported as needing a full clear.
        _staticLayersRedrawn = isEmbeddedPod;
        var hitRegions = context.HitRegions;
        // When the viewport scales or offsets content, regions reported in content units are
        // wrapped so they reach the host frame in surface pixels; at identity the caller's frame
        // is used directly.
        if (hitRegions is not null && !viewport.IsIdentity)
        {
            _viewportHitRegions.Reset(hitRegions, viewport);
            hitRegions = _viewportHitRegions;
        }

        // Every renderer gets the same sink, reassigned each frame, including null, so a frame
        // without hit regions never publishes stale ones from a previous frame.
        hitRegions?.BeginFrame();
        _podRenderer.HitRegionSink = hitRegions;
        if (_popupRenderer is not null) _popupRenderer.HitRegionSink = hitRegions;
        if (_overlayRenderer is not null) _overlayRenderer.HitRegionSink = hitRegions;

        // Remembered so RestoreToCount undoes the viewport transform and clip together with any
        // saves a layer left unbalanced.
        int initialSaveCount = canvas.Save();
        if (!viewport.IsIdentity)
        {
            // Fills the letterbox bars outside the scaled content with the theme background before
            // the clip narrows drawing to the content area.
            canvas.DrawRect(new SKRect(0, 0, surfaceSize.Width, surfaceSize.Height), SkiaRenderCache.GetFillPaint(context.Theme.BackgroundColor));
            canvas.Translate(viewport.OffsetX, viewport.OffsetY);
            canvas.Scale(viewport.ScaleX, viewport.ScaleY);
            canvas.ClipRect(surfaceClip);
            // Layers and grid maths must size against content units while the transform is active;
            // the real size is restored in finally.
            context.DisplaySize = viewport.ContentSize;
        }

        try
        {
            if (isEmbeddedPod)
            {
                // Clear ignores the clip, so the whole surface becomes transparent before the
                // single pod is drawn.
                canvas.Clear(SKColors.Transparent);
            }
            else
            {
                // Static layers (Background + GridLines) — cached / retained.
                RenderStaticLayers(canvas, context, surfaceClip);
            }

            // Pods — dirty-pod cache.
            hitRegions?.SetLayer(ComponentHitLayer.Pod);
            // Pods draw after the static layers so their dirty-region redraws sit on top of the
            // cached background picture.
            _podRenderer.Render(canvas, telemetry, context);

            // Transient overlays render after the pod layer in SimHub's z-order.
            if (!isEmbeddedPod)
            {
                // SetLayer precedes each renderer so every hit region is tagged with the z-order
                // layer that drew it.
                hitRegions?.SetLayer(ComponentHitLayer.Popup);
                _popupRenderer?.Render(canvas, surfaceClip, context.Theme, context.Layout, telemetry, context.DesignOptions);
                hitRegions?.SetLayer(ComponentHitLayer.Overlay);
                _overlayRenderer?.Render(canvas, surfaceClip, context.Theme, context.Layout, telemetry, context.DesignOptions);
                // Flags report no hit regions, so the sink layer is left as Overlay.
                _flagRenderer?.Render(canvas, surfaceClip, context.Theme);
            }
        }
        finally
        {
            // Restored before RestoreToCount and before the design overlay, which must measure
            // cells against the unscaled surface.
            context.DisplaySize = surfaceSize;
            canvas.RestoreToCount(initialSaveCount);
        }

        hitRegions?.Publish();
        // Drawn after the restore, so annotations are in surface coordinates and never clipped;
        // this matches the identity viewport used whenever design options are present.
        SkiaDesignOverlayRenderer.Render(canvas, context, _podRenderer.DirtyRegions);

        bool transientSurfacesDrawn = !isEmbeddedPod && HasTransientSurfaces;
        // True for exactly one frame after transient surfaces stop drawing, so RequiresFullFrame
        // makes the host repaint the area they last covered.
        _transientSurfacesCleared = _transientSurfacesDrawn && !transientSurfacesDrawn;
        _transientSurfacesDrawn = transientSurfacesDrawn;
    }

    /// <summary>
    /// Invalidates the static layer cache. Call when external state changes
    /// that affect Background or GridLines rendering outside of
    /// the normal layout/theme/displaySize checks.
    /// </summary>
    public void InvalidateStaticLayers()
    {
        using Lock.Scope _ = _renderLock.EnterScope();
        // Resetting the theme, layout and screen keys as well as the picture makes the next cache
        // check fail, even if a caller restores the same references.
        _staticLayerCache?.Dispose();
        _staticLayerCache = null;
        _cachedTheme = null;
        _cachedLayout = null;
        // -1 never equals a clamped screen index, so the next frame always re-records.
        _cachedActiveScreenIndex = -1;
    }

    private void PrepareDesignGeometry(SkiaDashboardRenderContext context)
    {
        if (context.DesignOptions == null)
        {
            context.DesignGeometry = null;
            return;
        }

        // One geometry object is reused and reset each design frame to avoid a per-frame
        // allocation; live frames detach it by setting null.
        _designGeometry ??= new DesignFrameGeometry();
        _designGeometry.Reset();
        context.DesignGeometry = _designGeometry;
    }

    private void RenderStaticLayers(SkiaSharp.SKCanvas canvas, SkiaDashboardRenderContext context, SkiaSharp.SKRect displayBounds)
    {
        // Check if cache is still valid
        if (_staticLayerCache != null
            && ReferenceEquals(_cachedTheme, context.Theme)
            && ReferenceEquals(_cachedLayout, context.Layout)
            && _cachedDisplaySize == context.DisplaySize
            && _cachedActiveScreenIndex == context.ActiveScreenIndex)
        {
            canvas.DrawPicture(_staticLayerCache);
            return;
        }

        // Re-recording counts as a full-frame change, because the background under every pod may
        // have changed.
        _staticLayersRedrawn = true;

        // Re-record static layers
        using var recorder = new SKPictureRecorder();
        // The recording bounds are the content rect, so the picture replays in the same
        // transformed space on later frames.
        SkiaSharp.SKCanvas recordCanvas = recorder.BeginRecording(displayBounds);

        // Render background
        SkiaBackgroundRenderer.Render(recordCanvas, displayBounds, context.Theme);

        // Render grid lines
        SkiaGridLineRenderer.Render(recordCanvas, context);

        // Finalize and cache — EndRecording must be called after all record-canvas operations
        _staticLayerCache?.Dispose();
        // The old picture is disposed only after the new recording is complete; keys are updated
        // afterwards so a failed recording leaves the previous keys unmatched.
        _staticLayerCache = recorder.EndRecording();
        _cachedTheme = context.Theme;
        _cachedLayout = context.Layout;
        _cachedDisplaySize = context.DisplaySize;
        _cachedActiveScreenIndex = context.ActiveScreenIndex;

        // Draw the newly recorded picture
        canvas.DrawPicture(_staticLayerCache);
    }
}
