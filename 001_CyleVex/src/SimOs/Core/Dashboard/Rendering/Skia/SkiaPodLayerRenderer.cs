/*
 * Draws one frame of dashboard pods onto a Skia canvas, choosing for each pod between a legacy pod
 * renderer and a component-tree walk, then draws an optional freeform component overlay. Render
 * first resolves the active pod list from screen layers sorted by z-order, conditional layer rules
 * and design-mode artboard, ghost and dim treatments. It then prunes per-pod cache slots, fills a
 * shared property bag from telemetry and feed providers, fires and ticks component animations, and
 * draws. Caches, walkers and renderer registries live in dictionaries keyed by pod id.
 * DirtyRegions, HasAnimatingPods and ActivePodsChanged describe the last frame and are reset at
 * the start of each Render.
 */
using System.Globalization;
using MessagePack;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Conditions;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Keeps retained state across frames, so one instance should serve one dashboard surface; Render
/// holds a lock for its whole body, so concurrent Render calls run one after another.
/// </summary>
public sealed class SkiaPodLayerRenderer
{
    // System designer ghost and dim policy. Not user theme configuration.
    private const byte DimmedAlpha = 89;
    /// <summary>
    /// Used as the alpha of the paint passed to SaveLayer, so a ghosted pod composites at 64/255,
    /// about 25% opacity, and a dimmed one at 89/255, about 35%.
    /// </summary>
    private const byte GhostedAlpha = 64;
    /// <summary>
    /// Outline drawn around ghosted pods after the faded layer is restored; its alpha 0x8C is
    /// 140/255, about 55%.
    /// </summary>
    private static readonly SKColor GhostOutlineColor = new(0xFF, 0xFF, 0xFF, 0x8C);
    private const float GhostOutlineStrokeWidth = 1;
    /// <summary>
    /// Deepest child list CollectEventNames still walks: lists at depth 0 through 16 are scanned,
    /// and a list at depth 17 is reported and skipped.
    /// </summary>
    private const int MaxNestingDepth = 16;

    /// <summary>
    /// Retained-tree cache slot for the freeform overlay, keyed outside
    /// the pod namespace: pod ids have no control characters, so they
    /// cannot collide.
    /// </summary>
    private const string FreeformCacheId = "\x01freeform";

    /// <summary>
    /// Supplies legacy pod renderers by pod configuration type.
    /// </summary>
    private readonly SkiaPodRendererRegistry _registry;
    /// <summary>
    /// Optional; passed to CarPropertyProvider.Create when the property registry is first built.
    /// </summary>
    private readonly ICarProfileResolver? _carProfiles;
    /// <summary>
    /// Creates the controller, device and UltraLink property providers;
    /// AbsentDevicePropertyFeed.Instance is used when the constructor gets null.
    /// </summary>
    private readonly IDashboardPropertyFeed _propertyFeed;
    private readonly Lock _renderLock = new();
    /// <summary>
    /// Legacy retained-render caches keyed by pod id; evicted entries are invalidated.
    /// </summary>
    private readonly Dictionary<string, SkiaPodRenderCache> _cacheSlots = new();
    /// <summary>
    /// Component render trees keyed by pod id or FreeformCacheId; evicted trees are disposed.
    /// </summary>
    private readonly Dictionary<string, ComponentRenderTree> _componentCacheSlots = new();
    /// <summary>
    /// One tree walker per pod id, bound to that pod's renderer registry and render tree when
    /// created; evicted walkers are disposed.
    /// </summary>
    private readonly Dictionary<string, ComponentTreeWalker> _walkerCacheSlots = new();
    private readonly Dictionary<string, ComponentRendererRegistry> _componentRegistrySlots = new();
    /// <summary>
    /// Content hash of each pod whose padded content area had no width or height last frame; an
    /// entry means the pod was degenerate on its previous render.
    /// </summary>
    private readonly Dictionary<string, int> _degenerateComponentContentHashes = new();
    /// <summary>
    /// Rectangles touched this frame, cleared at the start of each Render; a rect may appear more
    /// than once.
    /// </summary>
    private readonly List<SKRect> _dirtyRegions = [];
    /// <summary>
    /// Condition history shared by all freeform components; tracked before the freeform loop and
    /// advanced once after it.
    /// </summary>
    private readonly ConditionFrameHistory _freeformVisibilityConditionHistory = new();
    /// <summary>
    /// Counts pods that report animation this frame; reset to zero at the start of Render.
    /// </summary>
    private int _animatingPodCount;
    /// <summary>
    /// Signature of the previous frame's active pod list; only meaningful once
    /// _hasActivePodSignature is true.
    /// </summary>
    private int _activePodSignature;
    private bool _hasActivePodSignature;

    // System screen rendering policy for design mode; null means runtime render.
    private Dictionary<string, DesignPodTreatment>? _designTreatments;

    /// <summary>
    /// Receives per-frame HMI input regions recorded while rendering
    /// component trees. The hosting runtime
    /// assigns this to the hit-region registry it samples at touch time;
    /// null (the default) keeps rendering allocation-identical to
    /// pre-HMI frames for hosts that do not route touch.
    /// </summary>
    public IComponentHitRegionSink? HitRegionSink { get; set; }

    // Retained dashboard tree state. Tracks layout changes, caches, component slots.
    private DashboardLayout? _lastLayout;
    /// <summary>
    /// Built once, lazily, by EnsurePropertyBag; every provider and the bag below are created from
    /// it at the same time.
    /// </summary>
    private PropertyRegistry? _propertyRegistry;
    private PropertyBag? _propertyBag;
    private TelemetryPropertyProvider? _telemetryProvider;
    private IPropertyProvider? _controllerProvider;
    private IPropertyProvider? _deviceProvider;
    private CarPropertyProvider? _carProvider;
    private IPropertyProvider? _ultraLinkProvider;
    private ComponentEventDetector? _componentEventDetector;
    private ComponentAnimationManager? _componentAnimationManager;
    /// <summary>
    /// Memo for GetActivePods in runtime mode: reused only while the layout reference and screen
    /// index match and the screen has no conditional layers.
    /// </summary>
    private DashboardLayout? _cachedActivePodsLayout;
    private IReadOnlyList<PodPlacement>? _cachedActivePods;
    private int _cachedActivePodsScreenIndex = -1;
    /// <summary>
    /// Screen whose layers are currently in _sortedLayers; the sort reruns only when a different
    /// screen object is shown.
    /// </summary>
    private DashboardScreen? _lastSortedScreen;
    private readonly List<ScreenLayer> _sortedLayers = [];
    /// <summary>
    /// Single reused list returned by GetActivePods, GetArtboardPod and GetActiveTopLevelPods; each
    /// call clears and refills it.
    /// </summary>
    private readonly List<PodPlacement> _activePodsWorkList = new(32);
    /// <summary>
    /// Trigger event names collected from active components each frame, compared
    /// case-insensitively.
    /// </summary>
    private readonly HashSet<string> _componentEventNames = new(StringComparer.OrdinalIgnoreCase);

    public SkiaPodLayerRenderer(SkiaPodRendererRegistry registry, ICarProfileResolver? carProfiles = null, IDashboardPropertyFeed? propertyFeed = null)
    {
        _registry = registry;
        _carProfiles = carProfiles;
        _propertyFeed = propertyFeed ?? AbsentDevicePropertyFeed.Instance;
    }

    /// <summary>
    /// True when at least one legacy renderer reported animating or component animations were
    /// active during the last Render.
    /// </summary>
    public bool HasAnimatingPods => _animatingPodCount > 0;
    public IReadOnlyList<SKRect> DirtyRegions => _dirtyRegions;
    /// <summary>
    /// True when the last frame's active pod ids or their order differ from the frame before, and
    /// always true after the first Render.
    /// </summary>
    public bool ActivePodsChanged { get; private set; }

    public void Render(
            SKCanvas canvas,
            TelemetryData telemetry,
            SkiaDashboardRenderContext context)
    {
        // Held until Render returns, so cache dictionaries, the work list and dirty regions are
        // not touched by two frames at once.
        using var renderScope = _renderLock.EnterScope();
        _animatingPodCount = 0;
        _dirtyRegions.Clear();

        // bag is non-null only when a screen with conditional layers forced the property bag to be
        // filled while choosing pods.
        var activePods = GetActivePods(context, telemetry, out var bag);
        // The freeform overlay is skipped during an artboard render, where one pod fills the
        // display alone.
        var hasFreeform = context.Layout.FreeformComponents is { Count: > 0 }
            && context.DesignOptions?.ArtboardPodId == null;

        // Cache pruning runs before any drawing so that evicted slots are never handed to
        // renderers this frame.
        ReconcileCacheSlots(context.Layout, activePods, hasFreeform);
        TrackActivePodSet(activePods);

        // Component data is needed only when some active pod has components or the freeform
        // overlay is shown.
        var hasAnyComponents = false;
        foreach (var pod in activePods)
        {
            if (pod.HasComponents) { hasAnyComponents = true; break; }
        }
        // Fills the bag once per frame; if GetActivePods already filled it for layer rules, the
        // same bag is reused rather than updated twice.
        if (bag == null && (hasAnyComponents || hasFreeform))
        {
            bag = EnsurePropertyBag(
                telemetry,
                context.TelemetrySnapshot,
                context.TelemetrySnapshotLength,
                context.TelemetryStringSnapshot,
                context.TelemetryStringSnapshotLength);
        }

        if (hasAnyComponents || hasFreeform)
        {
            // Created lazily and kept across frames so animation progress survives between calls.
            _componentEventDetector ??= new ComponentEventDetector();
            _componentAnimationManager ??= new ComponentAnimationManager();

            // Only names actually used by triggers in the active pods and freeform components are
            // checked for property changes.
            _componentEventNames.Clear();
            foreach (var pod in activePods)
            {
                if (pod.Components != null)
                    CollectEventNames(pod.Components, _componentEventNames);
            }

            if (context.Layout.FreeformComponents != null)
                CollectEventNames(context.Layout.FreeformComponents, _componentEventNames);

            // Motion events come from the raw telemetry; AppendChangedEvents then adds events for
            // named properties whose bag values changed, using the bag filled above.
            var motionEvents = _componentEventDetector.DetectEvents(telemetry);
            _componentEventDetector.AppendChangedEvents(
                bag!,
                _propertyRegistry!,
                _componentEventNames);

            // Every event is fired at every active pod's component list and at the freeform list,
            // so a trigger anywhere that listens for it can start.
            foreach (var eventName in motionEvents)
            {
                foreach (var pod in activePods)
                {
                    if (pod.Components != null)
                        _componentAnimationManager.FireEvent(eventName, pod.Components);
                }

                if (context.Layout.FreeformComponents != null)
                    _componentAnimationManager.FireEvent(eventName, context.Layout.FreeformComponents);
            }

            {
                // Animations advance by the real frame delta in milliseconds, so a 16.7 ms frame
                // moves them by 16.7.
                var frameMs = (float)context.FrameDelta.TotalMilliseconds;
                _componentAnimationManager.Tick(frameMs);
            }
        }
        var isDesign = context.DesignOptions != null;

        foreach (var pod in activePods)
        {
            // In design mode every pod goes through RenderDesignPod, which picks component or
            // legacy drawing itself and records design geometry.
            if (isDesign)
            {
                RenderDesignPod(canvas, pod, telemetry, context, bag);
                continue;
            }

            var bounds = context.CalculatePodBounds(pod);
            // A pod with components falls back to its legacy renderer when no bag was filled this
            // frame.
            if (pod.HasComponents && bag != null)
            {
                RenderComponentPod(canvas, bounds, pod, telemetry, context, bag);
                continue;
            }

            RenderLegacyPod(canvas, bounds, pod, telemetry, context);
        }

        // Drawn after all pods so freeform components paint on top of them.
        if (hasFreeform && bag != null)
        {
            RenderFreeformComponents(canvas, context, bag, telemetry);
        }
    }

    /// <summary>
    /// Draws one pod in design mode with its ghost or dim treatment and records its final bounds
    /// and whether its content changed.
    /// </summary>
    private void RenderDesignPod(
        SKCanvas canvas,
        PodPlacement pod,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context,
        PropertyBag? bag)
    {
        var design = context.DesignOptions!;
        // The artboard pod must get exactly the declared artboard size.
        // ResolveBounds returns declared design bounds only outside an
        // aspect-ratio override; the free artboard changes the project's
        // aspect, under which the project bounds would render cropped
        // (preview↔export parity).
        var bounds = design.ArtboardPodId == pod.PodId
            ? new SKRect(0, 0, context.DisplaySize.Width, context.DisplaySize.Height)
            : design.ResolveBounds(pod.PodId, context.CalculatePodBounds(pod), context.DisplaySize);
        // Pods without an entry in _designTreatments render at full strength.
        var treatment = DesignPodTreatment.None;
        if (_designTreatments != null && _designTreatments.TryGetValue(pod.PodId, out var assigned))
            treatment = assigned;

        if (treatment != DesignPodTreatment.None)
        {
            var alpha = treatment == DesignPodTreatment.Ghosted ? GhostedAlpha : DimmedAlpha;
            // SaveLayer composites everything drawn until Restore at the paint's alpha, so the pod
            // fades as a whole instead of each shape separately.
            canvas.SaveLayer(SkiaRenderCache.GetFillPaint(SKColors.White.WithAlpha(alpha)));
        }

        // The result reports whether the pod's content changed this frame and is passed to the
        // design geometry recorder.
        var hasContent = pod.HasComponents && bag != null
            ? RenderComponentPod(canvas, bounds, pod, telemetry, context, bag)
            : RenderLegacyPod(canvas, bounds, pod, telemetry, context);

        if (treatment != DesignPodTreatment.None)
        {
            // The outline is drawn after Restore so it is not faded by the layer alpha.
            canvas.Restore();
            if (treatment == DesignPodTreatment.Ghosted)
                canvas.DrawRect(bounds, SkiaRenderCache.GetStrokePaint(GhostOutlineColor, GhostOutlineStrokeWidth));
        }

        context.DesignGeometry?.Record(pod.PodId, bounds, hasContent);
    }

    /// <summary>
    /// Draws a pod through its type's legacy renderer and returns whether its pixels changed;
    /// retained renderers report this through their cache, others always count as changed.
    /// </summary>
    private bool RenderLegacyPod(
        SKCanvas canvas,
        SKRect bounds,
        PodPlacement pod,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var renderer = _registry.GetRenderer(pod.Configuration.Type);
        if (renderer.IsAnimating)
        {
            _animatingPodCount++;
        }

        // Save and the Restore in finally keep the pod clip from leaking to later pods even if a
        // renderer throws.
        canvas.Save();
        ClipToPod(canvas, bounds);
        try
        {
            // Retained renderers draw through the per-pod cache held here, so cached content
            // survives frames and is invalidated when the pod's slot is evicted.
            var retained = renderer as SkiaRetainedPodRendererBase;
            if (retained is not null)
            {
                var cache = GetOrCreateLegacyCache(pod.PodId);
                retained.RenderWithExternalCache(canvas, bounds, pod.Configuration, telemetry, context, cache);
                // Only a pod whose retained cache changed adds its bounds to the dirty regions.
                if (cache.DidChange)
                {
                    _dirtyRegions.Add(bounds);
                }
                return cache.DidChange;
            }

            // Non-retained renderers always draw, so the whole pod is counted as dirty every
            // frame.
            renderer.Render(canvas, bounds, pod.Configuration, telemetry, context);
            _dirtyRegions.Add(bounds);
            return true;
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Clips to the pod rectangle widened outward to whole pixels; for example (10.3, 5.7, 50.2,
    /// 40.1) becomes (10, 5, 51, 41).
    /// </summary>
    private static void ClipToPod(SKCanvas canvas, SKRect bounds)
    {
        var aligned = new SKRect(
            MathF.Floor(bounds.Left),
            MathF.Floor(bounds.Top),
            MathF.Ceiling(bounds.Right),
            MathF.Ceiling(bounds.Bottom));
        // No antialiasing, so pixel edges are hard and neighbouring pods do not blend at the seam.
        canvas.ClipRect(aligned, SKClipOperation.Intersect, antialias: false);
    }

    /// <summary>
    /// Returns false without drawing when either the component list or its grid is missing;
    /// otherwise clips and delegates.
    /// </summary>
    private bool RenderComponentPod(
        SKCanvas canvas,
        SKRect bounds,
        PodPlacement pod,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context,
        PropertyBag bag)
    {
        if (pod.Components is null || pod.ComponentGrid is null)
            return false;

        canvas.Save();
        ClipToPod(canvas, bounds);
        try
        {
            return RenderComponentPodContent(
                canvas, bounds, pod, pod.Components, pod.ComponentGrid, telemetry, context, bag);
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Draws a pod's component tree inside its padded grid, records dirty rectangles, and returns
    /// whether its content changed.
    /// </summary>
    private bool RenderComponentPodContent(
        SKCanvas canvas,
        SKRect bounds,
        PodPlacement pod,
        IReadOnlyList<ComponentDefinition> components,
        DashboardGridDefinition grid,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context,
        PropertyBag bag)
    {
        // Render tree, renderer registry and walker are retrieved by pod id, so each pod keeps its
        // own retained nodes across frames.
        var renderTree = GetOrCreateComponentCache(pod.PodId);
        var rendererRegistry = GetOrCreatePodRendererRegistry(pod.PodId, renderTree);

        // Theme as the style context (runtime-config.md §3.3a): the pod
        // draws on the theme's card background and cascades theme
        // palette/typography/style onto panel authoring.
        var themeBase = ResolvedComponentStyle.FromTheme(context.Theme);
        // The theme base style is cascaded with the pod's own resolved component style and used as
        // the root style for the walk.
        var themeStyle = themeBase.Cascade(ThemeResolvedStyles.Resolve(pod.ComponentStyle, context.Theme));
        DashRenderKit.DrawPodBackground(
            canvas, bounds, context.Theme, pod.Configuration.StyleOverrides);

        // Each side uses its own padding when set and the uniform Padding otherwise; bounds 0..100
        // with Padding 4 and PaddingLeft 10 give content 10..96.
        var contentBounds = new SKRect(
            bounds.Left + (grid.PaddingLeft ?? grid.Padding),
            bounds.Top + (grid.PaddingTop ?? grid.Padding),
            bounds.Right - (grid.PaddingRight ?? grid.Padding),
            bounds.Bottom - (grid.PaddingBottom ?? grid.Padding));

        var walker = GetOrCreateWalker(pod.PodId, rendererRegistry, renderTree);
        // Change flags are cleared before the walk so ContentChanged reflects only this frame.
        walker.ClearContentChanged();
        walker.SetFrameTelemetry(telemetry);
        // Only touch-enabled pods report hit regions; other pods get a null sink.
        walker.HitRegionSink = pod.Configuration.IsTouchEnabled ? HitRegionSink : null;
        // When padding leaves no drawable area, nothing is drawn; a content hash is compared with
        // last frame's to decide whether the pod counts as changed.
        if (contentBounds.Width <= 0f || contentBounds.Height <= 0f)
        {
            // Unit-sized probe cells stand in for real cell bounds, so the hash depends on
            // component content rather than geometry; collapsed components are included.
            var degenerateHash = walker.ComputeContentHash(
                components,
                CreateDegenerateProbeCells(grid),
                in themeStyle,
                bag,
                context.CurrentTime,
                context.FrameDelta,
                pod.PrimaryBinding,
                pod.Bindings,
                containerSlot: 0,
                context.MeasurementPreferences,
                context.Theme,
                context.Layout.Styles,
                ThemeResolvedStyles.Resolve(pod.ComponentStyle, context.Theme),
                cycleState: 0,
                includeCollapsedComponents: true);
            var hadContent = _degenerateComponentContentHashes.TryGetValue(
                pod.PodId,
                out var previousHash);
            // The first degenerate frame always counts as a change, because no previous hash
            // exists.
            var changed = !hadContent || previousHash != degenerateHash;
            _degenerateComponentContentHashes[pod.PodId] = degenerateHash;
            if (changed)
            {
                _dirtyRegions.Add(bounds);
            }

            return changed;
        }

        // Remove returns true when the pod was degenerate last frame, so coming back from an empty
        // area forces a full redraw of its bounds.
        var leftDegenerate = _degenerateComponentContentHashes.Remove(pod.PodId);
        var cells = OverlayGridCalculator.ComputeCellBounds(contentBounds, grid);
        // Design pass data is passed only in design mode so the walker can record component
        // geometry.
        ComponentDesignPass? designPass = context.DesignOptions is { } design
            ? new ComponentDesignPass
            {
                PodId = pod.PodId,
                Options = design,
                DisplaySize = context.DisplaySize,
                Geometry = context.DesignGeometry,
            }
            : null;
        // Pods without a cycle state entry pass revision 0.
        var cyclePass = context.PodCycleStates.TryGetValue(pod.PodId, out var cycleRevision)
            ? cycleRevision
            : 0;
        // Set from the callback below when the walker reports component-level dirty rectangles.
        var hasComponentDirtyBounds = false;
        // Only touch-enabled pods give the walker a cycle pod id; others pass null.
        walker.CyclePodId = pod.Configuration.IsTouchEnabled ? pod.PodId : null;
        walker.RenderComponents(
            canvas,
            components,
            cells,
            in themeStyle,
            bag,
            context.CurrentTime,
            context.FrameDelta,
            pod.PrimaryBinding,
            pod.Bindings,
            containerSlot: 0,
            context.MeasurementPreferences,
            designPass,
            context.Theme,
            context.Layout.Styles,
            ThemeResolvedStyles.Resolve(pod.ComponentStyle, context.Theme),
            advanceVisibilityConditionHistory: true,
            dirtyBounds =>
            {
                _dirtyRegions.Add(dirtyBounds);
                hasComponentDirtyBounds = true;
            },
            cyclePass);

        if (_componentAnimationManager?.HasActiveAnimations == true)
        {
            _animatingPodCount++;
        }

        // Whole pod bounds are dirty after leaving the degenerate state, or when content changed
        // and either no component rects were reported or non-trace content changed; a trace-only
        // change stays covered by its own rectangles.
        if (leftDegenerate
            || walker.ContentChanged && (!hasComponentDirtyBounds || walker.HasNonTraceContentChanged))
        {
            _dirtyRegions.Add(bounds);
        }

        // Uses | so both flags are evaluated; either one means the pod changed.
        return walker.ContentChanged | leftDegenerate;
    }

    /// <summary>
    /// Builds a rows × columns grid of 1×1 rects at integer positions; in a 2×3 grid, cell [1,2] is
    /// (2, 1, 3, 2).
    /// </summary>
    private static SKRect[,] CreateDegenerateProbeCells(DashboardGridDefinition grid)
    {
        var cells = new SKRect[grid.Rows, grid.Columns];
        for (var row = 0; row < grid.Rows; row++)
        {
            for (var column = 0; column < grid.Columns; column++)
            {
                cells[row, column] = new SKRect(column, row, column + 1, row + 1);
            }
        }

        return cells;
    }

    /// <summary>
    /// Draws layout-level components positioned in fractions of the display, outside any pod grid,
    /// and records their bounds as dirty and in design geometry.
    /// </summary>
    private void RenderFreeformComponents(
        SKCanvas canvas,
        SkiaDashboardRenderContext context,
        PropertyBag bag,
        TelemetryData telemetry)
    {
        var components = context.Layout.FreeformComponents!;
        // Freeform state uses the reserved FreeformCacheId slot, so it is pruned and reset like a
        // pod's slot.
        var renderTree = GetOrCreateComponentCache(FreeformCacheId);
        var rendererRegistry = GetOrCreatePodRendererRegistry(FreeformCacheId, renderTree);
        var walker = GetOrCreateWalker(FreeformCacheId, rendererRegistry, renderTree);
        var themeBase = ResolvedComponentStyle.FromTheme(context.Theme);
        // The base background is transparent so freeform components do not paint the theme card
        // colour under themselves.
        themeBase = themeBase with { Background = SKColors.Transparent };
        var themeStyle = themeBase;
        var displayW = context.DisplaySize.Width;
        var displayH = context.DisplaySize.Height;
        var isDesign = context.DesignOptions != null;

        // Every component's condition is tracked before any is evaluated, including components
        // skipped below, so the history sees the full set each frame.
        foreach (var component in components)
        {
            _freeformVisibilityConditionHistory.Track(component.VisibilityCondition);
        }

        // The loop index doubles as the render-tree node key, so nodes stay aligned with list
        // positions.
        for (var i = 0; i < components.Count; i++)
        {
            var component = components[i];
            // Components lacking any of the four freeform coordinates are not drawn.
            if (!component.FreeformX.HasValue ||
                !component.FreeformY.HasValue ||
                !component.FreeformWidth.HasValue ||
                !component.FreeformHeight.HasValue) continue;

            var styleRef = component.StyleRef;
            // A StyleRef that is empty or not present in the layout styles resolves to no sheet
            // style.
            var sheetStyle = styleRef is { Length: > 0 } && context.Layout.Styles.TryGetValue(styleRef, out var namedStyle)
                ? namedStyle
                : null;
            var resolvedStyle = ThemeResolvedStyles.Resolve(sheetStyle, context.Theme);
            var inlineStyle = ThemeResolvedStyles.Resolve(component.Style, context.Theme);
            // Style order is theme, named sheet style, inline style, then conditional overrides;
            // later layers win.
            themeStyle = themeBase.Cascade(resolvedStyle);
            var style = themeStyle.Cascade(inlineStyle);

            ComponentStyleOverrides? conditionalStyle = null;
            var rules = CompiledComponentRules.For(component);
            // Conditional rules are evaluated only once the property registry exists.
            if (rules is { Count: > 0 } && _propertyRegistry != null)
            {
                conditionalStyle = ConditionalRuleEngine.Evaluate(
                    rules, bag, _propertyRegistry, telemetry, context.Theme);
                if (conditionalStyle is not null)
                {
                    style = style.Cascade(conditionalStyle);
                }
            }

            // Visibility is decided by the first source present: a conditional style's IsVisible,
            // then VisibilityCondition, then VisibilityBinding; with none of them the component
            // stays visible.
            var isVisible = true;
            if (conditionalStyle?.IsVisible is { } visibleByStyle)
            {
                isVisible = visibleByStyle;
            }
            else if (component.VisibilityCondition is not null && _propertyRegistry is not null)
            {
                isVisible = _freeformVisibilityConditionHistory.Evaluate(
                    component.VisibilityCondition, bag, _propertyRegistry);
            }
            else if (component.VisibilityBinding is not null && _propertyRegistry is not null)
            {
                var slot = _propertyRegistry.ResolveSlot(component.VisibilityBinding);
                if (slot >= 0)
                {
                    // A numeric binding hides the component only when its value is exactly zero;
                    // an unresolved binding leaves it visible.
                    isVisible = bag.GetNumeric(slot) != 0;
                }
            }

            if (!isVisible) continue;

            var originX = component.OriginX;
            var originY = component.OriginY;
            // Width, height and position are display fractions; the origin shifts the anchor, so X
            // 0.5, width 0.2, OriginX 0.5 on a 1000-pixel display gives width 200 and left 400.
            var width = (float)(component.FreeformWidth!.Value * displayW);
            var height = (float)(component.FreeformHeight!.Value * displayH);
            var left = (float)(component.FreeformX!.Value * displayW - originX * width);
            var top = (float)(component.FreeformY!.Value * displayH - originY * height);

            // Zero or negative sizes are skipped before any drawing or design geometry recording.
            if (width <= 0 || height <= 0) continue;

            var bounds = new SKRect(left, top, left + width, top + height);

            // Design mode can replace the computed rect by id, as it does for pods.
            if (isDesign) bounds = context.DesignOptions!.ResolveBounds(component.Id, bounds, context.DisplaySize);

            // Components of an unrecognized type draw a placeholder only in design mode and are
            // skipped at runtime.
            if (component.UnrecognizedType != null)
            {
                if (isDesign)
                {
                    UnrecognizedComponentPlaceholder.Draw(canvas, bounds, component.UnrecognizedType, context.Theme);
                    _dirtyRegions.Add(bounds);
                    context.DesignGeometry?.Record(component.Id, bounds, true);
                }
                continue;
            }

            var animation = _componentAnimationManager?.GetAnimation(component.Id);
            var surfaceContainer = component.Type == ComponentType.Container;
            // A themes Card/Section/Row/Column panel blends InlineStyles
            // over the named StyleRef the renderer resolves; probe the
            // combined style or a StyleRef-only surface is wrapped once
            // per node version.
            var surfaceProbeStyle = ComponentTreeWalker.ResolveAuthoredSurfaceStyle(
                null, resolvedStyle, inlineStyle, conditionalStyle);
            // Surface style flags apply only to Container components; other types report false.
            var hasSurfaceStyle = surfaceContainer && ComponentTreeWalker.HasAuthoredSurfaceStyle(surfaceProbeStyle);
            // A space-only panel (margin/padding) shapes its children
            // but draws no background or border (docs/screen-spec.md
            // §10.2a); its shaping style must not fill the frame rect.
            var hasBackgroundSurface = surfaceContainer
                && ComponentTreeWalker.HasAuthoredBackgroundSurface(surfaceProbeStyle);
            // Containers shrink by margin to their surface and then by padding to their content
            // area; other components use the full rect for both.
            var surfaceBounds = surfaceContainer
                ? ComponentTreeWalker.ApplyMargin(bounds, sheetStyle, component.Style)
                : bounds;
            // A container whose margins consume its whole rect is skipped.
            if (surfaceBounds.Width <= 0 || surfaceBounds.Height <= 0)
            {
                continue;
            }

            var contentBounds = surfaceContainer
                ? ComponentTreeWalker.ApplyPadding(surfaceBounds, sheetStyle, component.Style)
                : bounds;
            // Padding that leaves no area falls back to the surface rect instead of skipping the
            // container.
            if (contentBounds.Width <= 0 || contentBounds.Height <= 0)
            {
                contentBounds = surfaceBounds;
            }

            // Animation offsets move a container's content area but the component's whole rect
            // otherwise.
            if (surfaceContainer)
            {
                ComponentTreeWalker.ApplyAnimation(animation, ref style, ref contentBounds);
            }
            else
            {
                ComponentTreeWalker.ApplyAnimation(animation, ref style, ref bounds);
            }

            var renderBounds = surfaceContainer ? contentBounds : bounds;

            // Component types with no registered renderer are skipped silently.
            var renderer = rendererRegistry.GetRenderer(component.Type);
            if (renderer is null)
            {
                continue;
            }

            // Non-container components get their background drawn here, scaled by style opacity;
            // containers pass surface data to their renderer instead.
            if (!surfaceContainer)
            {
                var bgColor = style.Background;
                // Opacity scales the background alpha, so alpha 200 at opacity 0.5 becomes 100; a
                // resulting alpha of 0 draws nothing.
                if (style.Opacity < 1f)
                {
                    bgColor = bgColor.WithAlpha((byte)(bgColor.Alpha * style.Opacity));
                }
                if (bgColor.Alpha > 0)
                {
                    var bgPaint = SkiaRenderCache.GetFillPaint(bgColor);
                    DashRenderKit.DrawRoundedRect(canvas, bounds, style.CornerRadius, bgPaint);
                }
            }

            // StaticText wins, then a format template, then the walker's normal text resolution.
            var resolvedText = component.StaticText
                ?? (component.FormatTemplate is { } template
                    ? walker.ResolveTemplateText(
                        template,
                        bag,
                        context.MeasurementPreferences,
                        telemetry)
                    : walker.ResolveText(component, bag));
            var numericValue = ResolveFreeformNumeric(component.ValueBinding, bag, context.MeasurementPreferences);
            // Missing min or max bindings give 0.
            var minValue = component.MinBinding is not null
                ? ResolveFreeformNumeric(component.MinBinding, bag, context.MeasurementPreferences)
                : 0;
            var maxValue = component.MaxBinding is not null
                ? ResolveFreeformNumeric(component.MaxBinding, bag, context.MeasurementPreferences)
                : 0;
            var markerValue = ResolveFreeformNumeric(component.MarkerBinding, bag, context.MeasurementPreferences);
            // Chart components keep their sample history on this retained node across frames.
            var freeformNode = renderTree.GetOrCreateNode(containerSlot: 0, componentIndex: i);
            var traceHistory = ObserveFreeformTrace(
                freeformNode, component, numericValue, context.CurrentTime);

            var componentContext = new ComponentRenderContext
            {
                Definition = component,
                ResolvedText = resolvedText,
                ResolvedUnit = style.ShowUnit && component.DataBinding is not null ? walker.ResolveUnit(component.DataBinding) : null,
                NumericValue = numericValue,
                MinValue = minValue,
                MaxValue = maxValue,
                MarkerValue = markerValue,
                HasMarker = component.MarkerBinding is not null,
                CurrentTime = context.CurrentTime,
                FrameDelta = context.FrameDelta,
                Bounds = renderBounds,
                SurfaceBounds = surfaceBounds,
                HasAuthoredSurfaceStyle = hasSurfaceStyle,
                HasAuthoredBackgroundSurface = hasBackgroundSurface,
                AuthoredSurfaceStyle = surfaceProbeStyle,
                MeasurementPreferences = context.MeasurementPreferences,
                Theme = context.Theme,
                Styles = context.Layout.Styles,
                VisibilityConditionHistory = _freeformVisibilityConditionHistory,
                TraceHistory = traceHistory,
                HitRegionSink = HitRegionSink,
            };

            // Hit regions use the render rect, which for containers is the padded content area.
            RecordFreeformHitRegion(component, renderBounds);

            renderer.Render(canvas, renderBounds, style, bag, componentContext);
            // The dirty rect and design geometry use the unpadded bounds, covering a container's
            // margin area as well.
            _dirtyRegions.Add(bounds);
            context.DesignGeometry?.Record(component.Id, bounds, true);
        }

        // Advanced after drawing so this frame's conditions become the history the next frame
        // compares against.
        if (_propertyRegistry != null)
            _freeformVisibilityConditionHistory.AdvanceFrame(bag, _propertyRegistry);
    }

    /// <summary>
    /// Returns null for non-chart components; charts append the current value to their node's trace
    /// and get the buffer back.
    /// </summary>
    private static TraceHistoryBuffer? ObserveFreeformTrace(
        ComponentRenderNode node,
        ComponentDefinition component,
        double numericValue,
        TimeSpan currentTime)
    {
        if (component.Type != ComponentType.Chart)
            return null;

        var trace = node.GetOrCreateTraceHistory();
        trace.Observe(component.ValueBinding, numericValue, currentTime,
            component.HistorySamples, component.HistorySeconds);
        return trace;
    }

    /// <summary>
    /// Resolves a freeform binding to a number: a numeric literal is used directly, otherwise the
    /// property value is converted to display units and scaled.
    /// </summary>
    private double ResolveFreeformNumeric(
        string? binding,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        // Missing bindings, an unbuilt registry and unknown properties all yield 0.
        if (binding is null) return 0;

        // Invariant culture keeps literals such as "2.5" parsed the same on every locale.
        if (double.TryParse(binding, CultureInfo.InvariantCulture, out var literal))
            return literal;

        if (_propertyRegistry is null) return 0;

        // The scale factor that ScaledBinding.Split returns multiplies the final value.
        var (propertyName, scale) = ScaledBinding.Split(binding);
        var slot = _propertyRegistry.ResolveSlot(propertyName);
        if (slot < 0) return 0;

        var metadata = _propertyRegistry.GetMetadata(slot);
        var raw = bag.GetNumeric(slot);
        // Properties with a dimension are converted to the user's measurement preferences before
        // scaling; dimensionless ones pass through raw.
        var converted = metadata.Dimension is not null
            ? MeasurementUnitConverter.ToDisplay(
                metadata.Dimension.Value, raw, measurementPreferences)
            : raw;
        return converted * scale;
    }

    /// <summary>
    /// Design mode only: fires a component's animations immediately for
    /// the "Preview Animations" command (docs/screen-spec.md §5.1).
    /// </summary>
    public void TriggerPreviewEvent(string eventName, ComponentDefinition component)
    {
        // Creates the animation manager if no frame has rendered components yet, so previews work
        // before the first component frame.
        _componentAnimationManager ??= new ComponentAnimationManager();
        _componentAnimationManager.FireEvent(eventName, [component]);
    }

    /// <summary>
    /// Records a freeform HMI Button's bounds into the frame's hit
    /// registry. Null action — the
    /// default — records nothing.
    /// </summary>
    private void RecordFreeformHitRegion(ComponentDefinition component, SKRect bounds)
    {
        // Does nothing without a sink or when the component has no button action or the None
        // action.
        var sink = HitRegionSink;
        if (sink is null || component.ButtonAction is not { } action || action == ButtonAction.None)
            return;

        sink.Record(new ComponentHitRegion
        {
            ComponentId = component.Id,
            Bounds = new HitBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height),
            Action = action,
            TargetBinding = component.TargetBinding,
            StepValue = component.StepValue,
        });
    }

    /// <summary>
    /// Fills the shared property bag for this frame and returns it, building the registry,
    /// providers and bag on first use.
    /// </summary>
    private PropertyBag EnsurePropertyBag(
        TelemetryData telemetry,
        double[]? telemetrySnapshot = null,
        int telemetrySnapshotLength = 0,
        string[]? telemetryStringSnapshot = null,
        int telemetryStringSnapshotLength = 0)
    {
        // The registry and every provider are created together in one step, so later code uses the
        // ! on them once this has run.
        if (_propertyRegistry == null)
        {
            var (telProvider, telMetadata) = TelemetryPropertyProvider.Create();
            var controllerMeta = DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Controller);
            var deviceMeta = DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Device);
            var carMeta = CarPropertyProvider.GetPropertyDefinitions();
            var ultraLinkMeta = DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.UltraLink);

            // Metadata is concatenated in a fixed order: telemetry, controller, device, car, then
            // UltraLink.
            var allMetadata = new List<PropertyMetadata>(
                telMetadata.Count + controllerMeta.Count + deviceMeta.Count + carMeta.Count + ultraLinkMeta.Count);
            allMetadata.AddRange(telMetadata);
            allMetadata.AddRange(controllerMeta);
            allMetadata.AddRange(deviceMeta);
            allMetadata.AddRange(carMeta);
            allMetadata.AddRange(ultraLinkMeta);

            _propertyRegistry = PropertyRegistry.Build(allMetadata);
            _telemetryProvider = telProvider;
            _controllerProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.Controller, _propertyRegistry, applyCurrentContext: true);
            _deviceProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.Device, _propertyRegistry, applyCurrentContext: true);
            _carProvider = CarPropertyProvider.Create(_propertyRegistry, _carProfiles);
            _ultraLinkProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.UltraLink, _propertyRegistry, applyCurrentContext: true);
            _propertyBag = _propertyRegistry.CreateBag();
        }

        var bag = _propertyBag!;
        // BeginFrame comes first so ComputeChanges at the end compares against the previous frame.
        bag.BeginFrame();
        // A numeric snapshot replaces live telemetry; copies are capped at SlotCount, so a
        // 500-entry snapshot into 300 slots copies 300.
        if (telemetrySnapshot is not null && telemetrySnapshotLength > 0)
        {
            bag.RestoreNumericFrom(telemetrySnapshot.AsSpan(
                0,
                Math.Min(telemetrySnapshotLength, bag.SlotCount)));
            // String snapshots are restored only alongside a numeric snapshot.
            if (telemetryStringSnapshot is not null && telemetryStringSnapshotLength > 0)
            {
                bag.RestoreStringFrom(telemetryStringSnapshot.AsSpan(
                    0,
                    Math.Min(telemetryStringSnapshotLength, bag.SlotCount)));
            }
        }
        else
        {
            // Without a snapshot, the live telemetry provider writes the bag.
            _telemetryProvider!.SetTelemetry(telemetry);
            _telemetryProvider.Update(bag);
        }
        // Feed and car providers update on every call whichever telemetry path was taken, after
        // the telemetry values are in place.
        _controllerProvider!.Update(bag);
        _deviceProvider!.Update(bag);
        _carProvider!.SetTelemetry(telemetry);
        _carProvider.Update(bag);
        _ultraLinkProvider!.Update(bag);
        // Change flags are computed after all providers wrote, so events see one consistent frame.
        bag.ComputeChanges();

        return bag;
    }

    /// <summary>
    /// Adds every non-blank trigger event name in a component tree to the set, recursing through
    /// children.
    /// </summary>
    private static void CollectEventNames(
        IReadOnlyList<ComponentDefinition> components,
        global::System.Collections.Generic.ISet<string> eventNames,
        int depth = 0)
    {
        foreach (var component in components)
        {
            // The depth check runs inside the loop, so an over-deep list reports once for its
            // first component and stops.
            if (depth > MaxNestingDepth)
            {
                ComponentRenderDiagnostics.ReportNestingLimitExceeded(
                    component.Id, depth, MaxNestingDepth);
                break;
            }
            if (component.Triggers is { Count: > 0 })
            {
                foreach (var trigger in component.Triggers)
                {
                    // Blank or whitespace-only names are ignored.
                    if (!string.IsNullOrWhiteSpace(trigger.EventName))
                    {
                        eventNames.Add(trigger.EventName);
                    }
                }
            }

            if (component.Children is { Count: > 0 })
            {
                CollectEventNames(component.Children, eventNames, depth + 1);
            }
        }
    }

    /// <summary>
    /// Returns the legacy cache for a pod id, creating and storing one on first request.
    /// </summary>
    private SkiaPodRenderCache GetOrCreateLegacyCache(string podId)
    {
        if (!_cacheSlots.TryGetValue(podId, out var cache))
        {
            cache = new SkiaPodRenderCache();
            _cacheSlots[podId] = cache;
        }
        return cache;
    }

    private ComponentRenderTree GetOrCreateComponentCache(string podId)
    {
        if (!_componentCacheSlots.TryGetValue(podId, out var tree))
        {
            tree = new ComponentRenderTree();
            _componentCacheSlots[podId] = tree;
        }
        return tree;
    }

    /// <summary>
    /// The registry captures the current property registry and animation manager when first created
    /// and keeps them until the slot is evicted.
    /// </summary>
    private ComponentRendererRegistry GetOrCreatePodRendererRegistry(string podId, ComponentRenderTree renderTree)
    {
        if (!_componentRegistrySlots.TryGetValue(podId, out var registry))
        {
            registry = ComponentRendererRegistry.CreateDefault(
                renderTree,
                _propertyRegistry,
                _componentAnimationManager);
            _componentRegistrySlots[podId] = registry;
        }
        return registry;
    }

    /// <summary>
    /// Same lifetime as the registry: built once per pod id with the objects passed or current at
    /// that time.
    /// </summary>
    private ComponentTreeWalker GetOrCreateWalker(
        string podId,
        ComponentRendererRegistry rendererRegistry,
        ComponentRenderTree renderTree)
    {
        if (!_walkerCacheSlots.TryGetValue(podId, out var walker))
        {
            walker = new ComponentTreeWalker(rendererRegistry, renderTree, _propertyRegistry, _componentAnimationManager);
            _walkerCacheSlots[podId] = walker;
        }
        return walker;
    }

    /// <summary>
    /// Chooses the pods to draw this frame, marking design treatments along the way; may fill the
    /// property bag through bag when layer rules need it.
    /// </summary>
    private IReadOnlyList<PodPlacement> GetActivePods(
        SkiaDashboardRenderContext context,
        TelemetryData telemetry,
        out PropertyBag? bag)
    {
        bag = null;
        var layout = context.Layout;
        var screenIndex = context.ActiveScreenIndex;
        var design = context.DesignOptions;

        // Design mode clears treatments and drops the memo every frame, since layer selection and
        // ghosting can change without a new layout.
        if (design is not null)
        {
            (_designTreatments ??= new Dictionary<string, DesignPodTreatment>()).Clear();
            _cachedActivePods = null;
        }

        // Artboard render: a themed authored pod renders alone, wherever
        // it sits in the designer model, filling the screen.
        if (design?.ArtboardPodId is { } artboardPodId)
            return GetArtboardPod(layout, artboardPodId);

        // Layouts without screens draw their top-level pods.
        var screens = layout.Screens;
        if (screens == null || screens.Count == 0)
            return GetActiveTopLevelPods(layout, design);

        // Out-of-range indexes are clamped: index 5 with 3 screens shows screen 2, and a negative
        // index shows screen 0.
        var idx = Math.Clamp(screenIndex, 0, screens.Count - 1);
        var screen = screens[idx];

        // Conditionally-visible layers need a per-frame evaluation and a
        // fresh work list; only the unconditional case may take the shared
        // cache.
        var hasConditionalLayers = false;
        foreach (var layer in screen.Layers)
        {
            if (layer.VisibilityRule != null) { hasConditionalLayers = true; break; }
        }

        // The memo is reused only in runtime mode for the same layout object and screen index, and
        // never when any layer has a visibility rule.
        if (!hasConditionalLayers
            && design == null
            && ReferenceEquals(layout, _cachedActivePodsLayout)
            && screenIndex == _cachedActivePodsScreenIndex
            && _cachedActivePods != null)
        {
            return _cachedActivePods;
        }

        if (!ReferenceEquals(screen, _lastSortedScreen))
        {
            _sortedLayers.Clear();
            _sortedLayers.AddRange(screen.Layers);
            // Layers are drawn in ascending ZOrder, so higher values paint later and on top.
            _sortedLayers.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));
            _lastSortedScreen = screen;
        }

        Func<string, double?>? resolveNumeric = null;
        Func<string, string?>? resolveString = null;
        // Layer rules are evaluated only with non-null telemetry; otherwise no resolver exists and
        // rule-bearing layers are included.
        if (hasConditionalLayers && !telemetry.IsNull)
        {
            bag = EnsurePropertyBag(
                telemetry,
                context.TelemetrySnapshot,
                context.TelemetrySnapshotLength,
                context.TelemetryStringSnapshot,
                context.TelemetryStringSnapshotLength);
            resolveNumeric = ConditionEvaluator.CreateNumericLookup(bag, _propertyRegistry!);
            resolveString = ConditionEvaluator.CreateStringLookup(bag, _propertyRegistry!);
        }

        // The active layer is looked up by index in the screen's unsorted layer list.
        var activeLayer = ResolveActiveLayer(screen, design);

        _activePodsWorkList.Clear();
        foreach (var layer in _sortedLayers)
        {
            var hiddenInModel = !layer.IsVisible;
            // Hidden layers are skipped unless design mode asks to ghost hidden elements.
            if (hiddenInModel && design?.GhostHiddenElements != true) continue;

            // A layer is included when it is ghosted, has no rule, no resolver was built, or its
            // rule evaluates true.
            if (hiddenInModel || layer.VisibilityRule == null || resolveNumeric == null
                || ConditionEvaluator.Evaluate(layer.VisibilityRule, resolveNumeric, resolveString))
            {
                var layerTreatment = design is null
                    ? DesignPodTreatment.None
                    : GetLayerTreatment(design, layer, activeLayer, hiddenInModel);

                foreach (var pod in layer.Pods)
                {
                    // Hidden pods follow the same rule: skipped at runtime, ghosted in design
                    // mode.
                    if (!pod.IsVisible && design?.GhostHiddenElements != true) continue;
                    if (design is not null)
                        MarkPodTreatment(
                            pod,
                            pod.IsVisible ? layerTreatment : DesignPodTreatment.Ghosted);
                    _activePodsWorkList.Add(pod);
                }
            }
        }

        // Only runtime results are memoized; the memo holds the work list itself, not a copy.
        if (design == null)
        {
            _cachedActivePodsLayout = layout;
            _cachedActivePodsScreenIndex = screenIndex;
            _cachedActivePods = _activePodsWorkList;
        }

        return _activePodsWorkList;
    }

    /// <summary>
    /// Finds the artboard pod by id, searching every screen's layers first and then top-level pods;
    /// returns an empty list when no pod matches.
    /// </summary>
    private IReadOnlyList<PodPlacement> GetArtboardPod(DashboardLayout layout, string podId)
    {
        _activePodsWorkList.Clear();
        var screens = layout.Screens;
        if (screens is { Count: > 0 })
        {
            foreach (var screen in screens)
            {
                foreach (var screenLayer in screen.Layers)
                {
                    foreach (var candidate in screenLayer.Pods)
                    {
                        if (candidate.PodId == podId)
                        {
                            _activePodsWorkList.Add(candidate);
                            return _activePodsWorkList;
                        }
                    }
                }
            }
        }

        foreach (var candidate in layout.Pods)
        {
            if (candidate.PodId == podId)
            {
                _activePodsWorkList.Add(candidate);
                break;
            }
        }

        return _activePodsWorkList;
    }

    /// <summary>
    /// Returns the layout's top-level pods, including hidden ones only in design mode with
    /// ghosting, where they are marked ghosted.
    /// </summary>
    private IReadOnlyList<PodPlacement> GetActiveTopLevelPods(DashboardLayout layout, DesignRenderOptions? design)
    {
        _activePodsWorkList.Clear();
        foreach (var pod in layout.Pods)
        {
            if (!pod.IsVisible && design?.GhostHiddenElements != true) continue;
            if (design is not null && !pod.IsVisible)
                MarkPodTreatment(pod, DesignPodTreatment.Ghosted);
            _activePodsWorkList.Add(pod);
        }

        return _activePodsWorkList;
    }

    private static ScreenLayer? ResolveActiveLayer(DashboardScreen screen, DesignRenderOptions? design)
    {
        // No active layer index, or one outside the layer list, yields null and so disables
        // dimming.
        if (design?.ActiveLayerIndex is not { } index || index < 0 || index >= screen.Layers.Count)
            return null;

        return screen.Layers[index];
    }

    /// <summary>
    /// Ghosting of hidden layers takes priority over dimming; dimming applies only when enabled, an
    /// active layer exists, and this layer is a different object.
    /// </summary>
    private static DesignPodTreatment GetLayerTreatment(
        DesignRenderOptions design,
        ScreenLayer layer,
        ScreenLayer? activeLayer,
        bool hiddenInModel)
    {
        if (hiddenInModel)
            return DesignPodTreatment.Ghosted;

        if (design.DimUnselectedLayers && activeLayer is not null && !ReferenceEquals(layer, activeLayer))
            return DesignPodTreatment.Dimmed;

        return DesignPodTreatment.None;
    }

    /// <summary>
    /// Only non-None treatments are stored; RenderDesignPod treats a missing entry as None.
    /// </summary>
    private void MarkPodTreatment(PodPlacement pod, DesignPodTreatment treatment)
    {
        if (treatment != DesignPodTreatment.None)
            _designTreatments![pod.PodId] = treatment;
    }

    private void TrackActivePodSet(IReadOnlyList<PodPlacement> activePods)
    {
        // Starts from the count and folds in each id in order, so reordering pods also changes the
        // signature.
        var signature = activePods.Count;
        foreach (var pod in activePods)
        {
            signature = HashCode.Combine(signature, pod.PodId);
        }

        // The first call always reports a change.
        ActivePodsChanged = !_hasActivePodSignature || signature != _activePodSignature;
        _activePodSignature = signature;
        _hasActivePodSignature = true;
    }

    /// <summary>
    /// Drops cache entries for pods no longer active; most caches are pruned only when the layout
    /// object itself changes.
    /// </summary>
    private void ReconcileCacheSlots(
        DashboardLayout layout,
        IReadOnlyList<PodPlacement> activePods,
        bool hasFreeform)
    {
        var currentPodIds = new HashSet<string>(activePods.Count);
        foreach (var pod in activePods)
            currentPodIds.Add(pod.PodId);
        // The freeform slot counts as active only while the overlay is drawn, so it is evicted
        // otherwise.
        if (hasFreeform)
            currentPodIds.Add(FreeformCacheId);

        // Degenerate hashes are pruned every frame, so a pod that leaves and returns starts
        // without a stored hash.
        ReconcileCache(_degenerateComponentContentHashes, currentPodIds, static _ => { });

        // Same layout reference means no further pruning, so slots for pods on other screens of
        // this layout stay alive across screen switches.
        if (ReferenceEquals(layout, _lastLayout))
            return;

        // A replaced layout resets events, animations, freeform visibility history, freeform
        // traces and walker histories; the first layout skips this since nothing exists yet.
        if (_lastLayout is not null)
        {
            _componentEventDetector?.Reset();
            _componentAnimationManager?.Reset();
            _freeformVisibilityConditionHistory.Reset();
            if (_componentCacheSlots.TryGetValue(FreeformCacheId, out var freeformTree))
                freeformTree.ClearTraceHistories();
            foreach (var walker in _walkerCacheSlots.Values)
                walker.ResetVisibilityConditionHistory();
        }

        _lastLayout = layout;

        // Evicted legacy caches are invalidated, trees and walkers disposed, and registries simply
        // dropped.
        ReconcileCache(_cacheSlots, currentPodIds, cache => cache.Invalidate());
        ReconcileCache(_componentCacheSlots, currentPodIds, tree => tree.Dispose());
        ReconcileCache(_componentRegistrySlots, currentPodIds, _ => { });
        ReconcileCache(_walkerCacheSlots, currentPodIds, walker => walker.Dispose());
    }

    /// <summary>
    /// Removes every key absent from currentPodIds and passes each removed value to cleanup.
    /// </summary>
    private static void ReconcileCache<T>(
        Dictionary<string, T> cache,
        HashSet<string> currentPodIds,
        Action<T> cleanup)
    {
        // Stale keys are gathered first and removed after enumeration ends; the list is allocated
        // only when one is found.
        List<string>? staleSlots = null;
        foreach (var key in cache.Keys)
        {
            if (!currentPodIds.Contains(key))
            {
                staleSlots ??= [];
                staleSlots.Add(key);
            }
        }

        if (staleSlots is not null)
        {
            foreach (var key in staleSlots)
            {
                if (cache.Remove(key, out var evicted))
                    cleanup(evicted);
            }
        }
    }
}
