using System.Globalization;
using System.Runtime.CompilerServices;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Display.Contracts;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Walks the component tree, resolving styles and bindings, then dispatching
/// to the appropriate component renderer from the registry.
/// Implements slot-indexed content hashing and self-caching of component subtrees.
/// </summary>
public sealed class ComponentTreeWalker : IDisposable
{
    private readonly ComponentRendererRegistry _rendererRegistry;
    private readonly ComponentRenderTree _renderTree;
    private readonly PropertyRegistry? _propertyRegistry;
    private readonly ComponentAnimationManager? _animationManager;
    private IReadOnlyDictionary<string, ComponentStyleOverrides>? _styles;
    private string? _primaryBinding;
    private IReadOnlyList<string>? _bindings;
    private static readonly ConditionalWeakTable<ComponentStyleOverrides,
        ComponentStyleOverrides> SurfaceProjections = [];
    private MeasurementPreferences _measurementPreferences;
    private TelemetryData? _frameTelemetry;
    private int _frameAvailabilityKey;

    // Maximum composite-nesting depth. A container hosting a carousel hosting
    // a trace (or any deeper chain) is legitimate; a child cycling back to an
    // ancestor is not, and renders nothing. The bound keeps the recursion — and
    // the resulting native pictures — from growing without limit.
    public const int MaxNestingDepth = 16;
    private const string UnresolvedValue = "--";
    private int _nestingDepth;
    private string? _nestingOwnerId;
    private ConditionFrameHistory _visibilityConditionHistory = new();
    private DashboardTheme _theme = DashboardTheme.Default;
    private int _drawnSignature;
    private bool _hasDrawnSignature;
    private readonly Dictionary<ComponentDefinition, bool> _interactiveSubtrees =
        new(ReferenceEqualityComparer.Instance);

    internal void ResetVisibilityConditionHistory() =>
        _visibilityConditionHistory.Reset();

    internal void SetNesting(int depth, string? ownerComponentId)
    {
        _nestingDepth = depth;
        _nestingOwnerId = ownerComponentId;
    }

    internal void SetVisibilityConditionHistory(ConditionFrameHistory history) =>
        _visibilityConditionHistory = history;

    public void SetFrameTelemetry(TelemetryData? frame)
    {
        _frameTelemetry = frame;
        // A null frame gives key 0. Otherwise the key changes when the frame's null state or SimId
        // changes, which invalidates slot hashes.
        _frameAvailabilityKey = frame is null
            ? 0
            : HashCode.Combine(frame.IsNull, frame.SimId);
    }

    public ComponentTreeWalker(
        ComponentRendererRegistry rendererRegistry,
        ComponentRenderTree renderTree,
        PropertyRegistry? propertyRegistry = null,
        ComponentAnimationManager? animationManager = null)
    {
        _rendererRegistry = rendererRegistry;
        _renderTree = renderTree;
        _propertyRegistry = propertyRegistry;
        _animationManager = animationManager;
    }

    /// <summary>
    /// Sink that every recognized sensitive component's bounds are recorded
    /// into during an overlay pass; null outside a content-capture pass.
    /// Set by the overlay renderer.
    /// </summary>
    public IComponentHitRegionSink? HitRegionSink { get; set; }

    /// <summary>
    /// Id of the component whose <see cref="HitRegionSink"/> registration
    /// names the cycle pod currently being drawn, so a tapped cycle container
    /// can report which pod was showing. Set by the overlay renderer per
    /// walker, mirroring <see cref="HitRegionSink"/>.
    /// </summary>
    public string? CyclePodId { get; set; }

    internal bool HasTraceContentChanged { get; private set; }
    internal bool HasNonTraceContentChanged { get; private set; }

    public bool ContentChanged { get; private set; }

    /// <summary>
    /// Clears all three change flags together. The walker itself only ever sets them.
    /// </summary>
    public void ClearContentChanged() =>
        ContentChanged = HasTraceContentChanged = HasNonTraceContentChanged = false;

    /// <summary>
    /// This only raises the flag, and a false argument leaves any earlier change in place.
    /// </summary>
    internal void MarkContentChanged(bool contentChanged)
    {
        if (contentChanged)
        {
            ContentChanged = true;
        }
    }

    /// <summary>
    /// Renders components into the specified grid regions.
    /// Caches each component's draw subtree as an SKPicture keyed by content hash,
    /// and replays the cached picture when content is unchanged.
    /// </summary>
    /// <param name="canvas">Target canvas.</param>
    /// <param name="components">Components to render.</param>
    /// <param name="cells">Pre-computed grid cell rectangles.</param>
    /// <param name="baseStyle">Inherited base style.</param>
    /// <param name="bag">Property bag with current numeric values.</param>
    /// <param name="currentTime">Current frame time.</param>
    /// <param name="frameDelta">Frame delta.</param>
    /// <param name="primaryBinding">The overlay's primary binding identifier, used to resolve the <c>$PrimaryValue</c> alias.</param>
    /// <param name="bindings">All ordered bindings for resolving <c>$Binding1</c>…<c>$Bindn</c> aliases.</param>
    public void RenderComponents(
        SKCanvas canvas,
        IReadOnlyList<ComponentDefinition> components,
        SKRect[,] cells,
        in ResolvedComponentStyle baseStyle,
        PropertyBag bag,
        TimeSpan currentTime,
        TimeSpan frameDelta,
        string? primaryBinding = null,
        IReadOnlyList<string>? bindings = null,
        int containerSlot = 0,
        MeasurementPreferences measurementPreferences = default,
        ComponentDesignPass? designPass = null,
        DashboardTheme? theme = null,
        IReadOnlyDictionary<string, ComponentStyleOverrides>? styles = null,
        ComponentStyleOverrides? inheritedSurfaceStyle = null,
        bool advanceVisibilityConditionHistory = true,
        Action<SKRect>? contentChangedBounds = null,
        int cycleState = 0)
    {
        // Bound composite recursion: this walker renders one level of children,
        // and any nested composite (carousel, cycle container, container) opens
        // its own walker one level deeper. A legitimate hierarchy stays within
        // MaxNestingDepth; a cyclic or hostile one does not.
        if (_nestingDepth > MaxNestingDepth)
        {
            ComponentRenderDiagnostics.ReportNestingLimitExceeded(_nestingOwnerId, _nestingDepth, MaxNestingDepth);
            return;
        }

        _theme = theme ?? DashboardTheme.Default;
        _primaryBinding = primaryBinding;
        _bindings = bindings;
        _measurementPreferences = measurementPreferences;
        _styles = styles;
        // Conditions are registered for the whole subtree before any component is evaluated, so
        // the frame history knows every owner before edges are analysed.
        TrackVisibilityConditions(components);

        var geometry = designPass?.Geometry;
        var drawn = components.Count;
        for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
        {
            // The cycle state is resolved first, because it changes the bindings that every later
            // hash and value depends on.
            var component = ResolveCycleBinding(components[componentIndex], cycleState);
            var cellBounds = GetElementBounds(cells, component.Column, component.Row, component.ColumnSpan, component.RowSpan);
            if (cellBounds.IsEmpty || cellBounds.Width <= 0 || cellBounds.Height <= 0)
            {
                continue;
            }

            // A component type the parser did not recognize has no renderer.
            // Draw its visible placeholder rather than leaving the cells blank
            // or failing the whole config. A live operator configuration can
            // legitimately predate a deployed type.
            if (component.UnrecognizedType is { } unrecognizedType)
            {
                // An unrecognized type draws its placeholder only in a design pass. Otherwise its
                // cells stay empty.
                if (designPass is { } unrecognizedPass)
                {
                    var elementId = unrecognizedPass.ElementId(component.Id);
                    var unrecognizedBounds = unrecognizedPass.ResolveBounds(elementId, cellBounds);
                    geometry?.Record(elementId, unrecognizedBounds);
                    UnrecognizedComponentPlaceholder.Draw(canvas, unrecognizedBounds, unrecognizedType, _theme);
                }
                continue;
            }

            var renderer = _rendererRegistry.GetRenderer(component.Type);
            if (renderer is null)
            {
                continue; // Unknown component — skip
            }

            // Resolve inherited and local styles into a concrete style
            string? elementIdForGeometry = null;
            var baseBounds = default(SKRect);
            if (designPass is { } pass)
            {
                elementIdForGeometry = pass.ElementId(component.Id);
                // A design pass may replace the grid bounds. The replaced bounds are what later
                // margin and alignment work from.
                cellBounds = pass.ResolveBounds(elementIdForGeometry, cellBounds);
                baseBounds = cellBounds;
            }

            var style = ResolveComponentStyle(component, baseStyle, bag, out var ruleOverrides);

            // Resolve font size in DU to device pixels
            style = ResolveFontSize(style, cellBounds);
            var surfaceStyle = ResolveAuthoredSurfaceStyle(
                inheritedSurfaceStyle,
                ThemeResolvedStyles.Resolve(GetStyleClass(component), _theme),
                ThemeResolvedStyles.Resolve(component.Style, _theme),
                ruleOverrides);
            var hasAuthoredSurfaceStyle = HasAuthoredSurfaceStyle(surfaceStyle);
            var hasAuthoredBackgroundSurface =
                HasAuthoredBackgroundSurface(surfaceStyle);

            // Apply margin to component bounds before alignment
            // Margin reduces available space; alignment positions within remaining space
            cellBounds = ApplyMargin(cellBounds, GetStyleClass(component), component.Style);
            // Margins that exceed the cell skip the component entirely.
            if (cellBounds.Width <= 0 || cellBounds.Height <= 0)
            {
                continue;
            }

            // Resolve visibility before any drawing
            if (!IsComponentVisible(component, ruleOverrides, bag))
            {
                continue; // PropertyBag value decides visibility
            }

            if (elementIdForGeometry is not null)
            {
                // Geometry is recorded only for visible components, using the bounds before margin
                // and alignment.
                geometry?.Record(elementIdForGeometry, baseBounds);
            }

            // Apply overlay alignment to position element bounds within cell
            // Only when alignment is non-default; Stretch is default for all alignments (139244.7.1)
            cellBounds = ApplyAlignment(cellBounds, style, component.Width, component.Height);
            if (cellBounds.Width <= 0 || cellBounds.Height <= 0)
            {
                continue;
            }

            // Only components that survive the bounds, margin, visibility and alignment checks
            // join the drawn signature, so a hidden component changes it just as a removed one
            // does.
            drawn = HashCode.Combine(drawn, componentIndex);
            var surfaceBounds = cellBounds;
            var contentBounds = ApplyPadding(surfaceBounds, GetStyleClass(component), component.Style);
            if (contentBounds.Width <= 0 || contentBounds.Height <= 0)
            {
                contentBounds = surfaceBounds;
            }

            // Capture animation progress for content-hash participation before
            // applying the transient multipliers to the resolved style (139244.9.6.14).
            var animation = _animationManager?.GetAnimation(component.Id);
            // Animation runs after padding, so scale changes the content bounds while the surface
            // and cache bounds stay fixed.
            ApplyAnimation(animation, ref style, ref contentBounds);
            // Hit regions use the animated content bounds, so a scaled button is tappable where it
            // is drawn.
            var recordHitRegion = RecordHitRegion(component, contentBounds);

            // Resolve type-specific render details that must influence the
            // render tree node's hashes (so changes cause re-render).
            string? resolvedUnit = null;
            if (style.ShowUnit && component.DataBinding is not null)
            {
                resolvedUnit = ResolveUnit(component.DataBinding);
            }
            string? resolvedIconPath = component.Type == ComponentType.Icon
                ? ResolveIconPath(component, style, bag)
                : null;

            // Retrieve or create the render node for this component slot
            var node = _renderTree.GetOrCreateNode(containerSlot, componentIndex);
            node.IsAnimating = animation is not null && animation.IsActive;

            var numericValue = ResolveNumeric(component.ValueBinding, bag);
            var traceHistory = ObserveTrace(node, component, numericValue, currentTime);
            var nestedTraceContentChanged = false;
            var nestedNonTraceContentChanged = false;
            var zoneMarkerHash = ZoneMarkerRenderer.ComputeHash(
                component.ZoneMarkers, bag, _propertyRegistry, _frameTelemetry, _theme);
            var slotBasedHash = HashCode.Combine(
                ComputeSlotBasedHash(component, style, bag, contentBounds,
                    hasAuthoredSurfaceStyle, hasAuthoredBackgroundSurface),
                zoneMarkerHash);

            // Slot-based caching fast path: skip renderer.ComputeContentHash
            // when the slot-based composite hash matches the cached value.
            // Only for renderers that opt in — SupportsSlotHashCaching.
            if (renderer.SupportsSlotHashCaching
                && !recordHitRegion
                && node.CachedPicture is not null
                && slotBasedHash == node.CachedSlotHash
                && surfaceBounds == node.CachedBounds
                && !node.IsAnimating)
            {
                // A non-normal blend is applied through a layer, so effects and picture blend
                // together against what is already drawn.
                var slotFastPathNeedsLayer = style.BlendMode != BlendMode.Normal;
                if (slotFastPathNeedsLayer)
                {
                    using var blendPaint = new SKPaint
                    {
                        BlendMode = MapBlendMode(style.BlendMode),
                    };
                    canvas.SaveLayer(blendPaint);
                }
                ComponentEffectRenderer.DrawEffects(canvas, node, component, style, contentBounds);
                // Effects are drawn live before the picture on every path. They are never baked
                // into the cached picture.
                canvas.DrawPicture(node.CachedPicture);
                if (slotFastPathNeedsLayer)
                {
                    canvas.Restore();
                }
                continue;
            }

            // Compute the renderer-specific content hash for cache invalidation

            var context = new ComponentRenderContext
            {
                Definition = component,
                ResolvedText = ResolveTextOverride(component, style, ruleOverrides) ?? ResolveText(component, bag),
                ResolvedUnit = resolvedUnit,
                NumericValue = numericValue,
                MinValue = ResolveMinimum(component, bag),
                MaxValue = ResolveMaximum(component, bag),
                MarkerValue = ResolveNumeric(component.MarkerBinding, bag),
                HasMarker = component.MarkerBinding is not null,
                CurrentTime = currentTime,
                FrameDelta = frameDelta,
                Bounds = contentBounds,
                SurfaceBounds = surfaceBounds,
                HasAuthoredSurfaceStyle = hasAuthoredSurfaceStyle,
                HasAuthoredBackgroundSurface = hasAuthoredBackgroundSurface,
                AuthoredSurfaceStyle = surfaceStyle,
                ResolvedIconPath = resolvedIconPath,
                PrimaryBinding = _primaryBinding,
                Bindings = _bindings,
                CycleState = cycleState,
                CyclePodId = CyclePodId,
                NestingDepth = _nestingDepth,
                MeasurementPreferences = _measurementPreferences,
                FrameTelemetry = _frameTelemetry,
                Theme = _theme,
                Styles = _styles,
                ContentChangeSink = this,
                ContentChangedBounds = contentChangedBounds,
                NestedContentChangedSink = component.Type == ComponentType.CycleContainer
                    ? (traceChanged, nonTraceChanged) =>
                    {
                        nestedTraceContentChanged |= traceChanged;
                        nestedNonTraceContentChanged |= nonTraceChanged;
                    }
                    : null,
                VisibilityConditionHistory = _visibilityConditionHistory,
                TraceHistory = traceHistory,
                HitRegionSink = HitRegionSink,
            };
            var contentHash = HashCode.Combine(
                renderer.ComputeContentHash(style, bag, context),
                zoneMarkerHash);

            // Slow path: compare both hash and bounds before reusing
            if (!recordHitRegion
                && node.CachedPicture is not null
                && contentHash == node.CachedHash
                && surfaceBounds == node.CachedBounds
                && !node.IsAnimating)
            {
                // A slow-path hit refreshes the slot hash, so the next frame with the same slot
                // state can take the fast path.
                node.CachedSlotHash = slotBasedHash;
                var pictureCacheHitNeedsLayer = style.BlendMode != BlendMode.Normal;
                if (pictureCacheHitNeedsLayer)
                {
                    using var blendPaint = new SKPaint
                    {
                        BlendMode = MapBlendMode(style.BlendMode),
                    };
                    canvas.SaveLayer(blendPaint);
                }
                ComponentEffectRenderer.DrawEffects(canvas, node, component, style, contentBounds);
                canvas.DrawPicture(node.CachedPicture);
                if (pictureCacheHitNeedsLayer)
                {
                    canvas.Restore();
                }
                continue;
            }

            // Recording is culled to the surface bounds, and the cache is keyed on those same
            // bounds.
            using var recorder = new SKPictureRecorder();
            {
                var innerCanvas = recorder.BeginRecording(surfaceBounds);
                renderer.Render(innerCanvas, contentBounds, style, bag, context);
                // Zone markers render inside the content cache; the zone arrays are
                // part of the slot hash, so any structural or envelope change invalidates.
                ZoneMarkerRenderer.Render(
                    innerCanvas, contentBounds, component.ZoneMarkers,
                    bag, _propertyRegistry, _frameTelemetry, _theme, style.Opacity);
                // Read the old paint bounds before SetPicture replaces them. The reported area
                // must cover both the old and new trace extents so the old stroke is erased.
                var previousPaintBounds = node.CachedPaintBounds;
                // This is evaluated before SetPicture overwrites the cached picture, hash and
                // bounds, because it compares against the previous recording.
                var cycleContentRecorded = component.Type == ComponentType.CycleContainer
                    && (node.CachedPicture is null || node.CachedSlotHash != slotBasedHash
                        || node.CachedBounds != surfaceBounds);
                // A trace's stroke and shadow can spill past its surface, so its dirty area is
                // widened. Other types paint within the surface bounds.
                var paintBounds = component.Type == ComponentType.TraceHistory
                    ? GetTracePaintBounds(contentBounds, style)
                    : surfaceBounds;
                node.SetPicture(recorder.EndRecording(), contentHash, surfaceBounds, paintBounds);
                node.CachedSlotHash = slotBasedHash;
                ContentChanged = true;
                if (component.Type == ComponentType.TraceHistory)
                {
                    HasTraceContentChanged = true;
                    // On the very first pass no bounds are reported, because the drawn-signature
                    // check below already marks the whole content as changed.
                    if (_hasDrawnSignature
                        && contentChangedBounds is not null)
                    {
                        contentChangedBounds(previousPaintBounds.IsEmpty
                            ? paintBounds
                            : SKRect.Union(previousPaintBounds, paintBounds));
                    }
                }
                else if (component.Type == ComponentType.CycleContainer
                    && nestedTraceContentChanged)
                {
                    HasTraceContentChanged = true;
                    HasNonTraceContentChanged |= nestedNonTraceContentChanged
                        || cycleContentRecorded;
                }
                else
                {
                    HasNonTraceContentChanged = true;
                }

                if (elementIdForGeometry is not null)
                {
                    geometry?.Record(elementIdForGeometry, baseBounds, contentChanged: true);
                }
            }

            // Replay the cached picture now (component effects are live-only)
            var pictureNeedsLayer = style.BlendMode != BlendMode.Normal;
            if (pictureNeedsLayer)
            {
                using var blendPaint = new SKPaint
                {
                    BlendMode = MapBlendMode(style.BlendMode),
                };
                canvas.SaveLayer(blendPaint);
            }
            ComponentEffectRenderer.DrawEffects(canvas, node, component, style, contentBounds);
            canvas.DrawPicture(node.CachedPicture);
            if (pictureNeedsLayer)
            {
                canvas.Restore();
            }
        }

        // The signature folds the draw count with the index of every component that reached
        // drawing, so a component appearing or disappearing marks content changed even when no
        // picture was re-recorded. The first pass always marks it.
        if (!_hasDrawnSignature || drawn != _drawnSignature)
        {
            ContentChanged = true;
        }
        _drawnSignature = drawn;
        _hasDrawnSignature = true;

        // System condition lifecycles share frame-history registers per owner
        // component. A system walker only measures sibling changes; the overlay
        // renderer advances before drawing and restores before dirty analysis.
        if (advanceVisibilityConditionHistory && _propertyRegistry is not null)
        {
            // The history advances only after every component has evaluated against the previous
            // frame's registers.
            _visibilityConditionHistory.AdvanceFrame(bag, _propertyRegistry);
        }
    }

    internal int ComputeContentHash(
        IReadOnlyList<ComponentDefinition> components,
        SKRect[,] cells,
        in ResolvedComponentStyle baseStyle,
        PropertyBag bag,
        TimeSpan currentTime,
        TimeSpan frameDelta,
        string? primaryBinding = null,
        IReadOnlyList<string>? bindings = null,
        int containerSlot = 0,
        MeasurementPreferences measurementPreferences = default,
        DashboardTheme? theme = null,
        IReadOnlyDictionary<string, ComponentStyleOverrides>? styles = null,
        ComponentStyleOverrides? inheritedSurfaceStyle = null,
        int cycleState = 0,
        bool includeCollapsedComponents = false)
    {
        if (_nestingDepth > MaxNestingDepth)
        {
            ComponentRenderDiagnostics.ReportNestingLimitExceeded(_nestingOwnerId, _nestingDepth, MaxNestingDepth);
            return 0;
        }

        _theme = theme ?? DashboardTheme.Default;

        _primaryBinding = primaryBinding;
        _bindings = bindings;
        _measurementPreferences = measurementPreferences;
        _styles = styles;
        // Bounds are hashed before each skip check, so a component collapsing or expanding still
        // changes the hash.
        var hash = new HashCode();
        hash.Add(baseStyle);
        hash.Add(measurementPreferences);
        hash.Add(components.Count);
        for (var componentIndex = 0; componentIndex < components.Count; componentIndex++)
        {
            var component = ResolveCycleBinding(components[componentIndex], cycleState);
            hash.Add(componentIndex);
            HashComponentDefinition(ref hash, component);
            var cellBounds = GetElementBounds(cells, component.Column, component.Row, component.ColumnSpan, component.RowSpan);
            hash.Add(cellBounds);

            if (!includeCollapsedComponents
                && (cellBounds.IsEmpty || cellBounds.Width <= 0 || cellBounds.Height <= 0))
            {
                continue;
            }

            // An unrecognized type contributes only its definition and grid bounds.
            if (component.UnrecognizedType is not null)
            {
                continue;
            }

            var renderer = _rendererRegistry.GetRenderer(component.Type);
            hash.Add(renderer is not null);
            if (renderer is null)
            {
                continue;
            }

            var style = ResolveComponentStyle(component, baseStyle, bag, out var ruleOverrides);
            style = ResolveFontSize(style, cellBounds);
            var surfaceStyle = ResolveAuthoredSurfaceStyle(
                inheritedSurfaceStyle,
                ThemeResolvedStyles.Resolve(GetStyleClass(component), _theme),
                ThemeResolvedStyles.Resolve(component.Style, _theme),
                ruleOverrides);
            var hasAuthoredSurfaceStyle = HasAuthoredSurfaceStyle(surfaceStyle);
            var hasAuthoredBackgroundSurface =
                HasAuthoredBackgroundSurface(surfaceStyle);
            cellBounds = ApplyMargin(cellBounds, GetStyleClass(component), component.Style);
            hash.Add(cellBounds);
            if (!includeCollapsedComponents && (cellBounds.Width <= 0 || cellBounds.Height <= 0))
            {
                continue;
            }

            var visible = IsComponentVisible(component, ruleOverrides, bag);
            hash.Add(style);
            hash.Add(visible);
            if (!visible)
            {
                continue;
            }

            cellBounds = ApplyAlignment(cellBounds, style, component.Width, component.Height);
            hash.Add(cellBounds);
            if (!includeCollapsedComponents && (cellBounds.Width <= 0 || cellBounds.Height <= 0))
            {
                continue;
            }

            var surfaceBounds = cellBounds;
            var contentBounds = ApplyPadding(surfaceBounds, GetStyleClass(component), component.Style);
            if (contentBounds.Width <= 0 || contentBounds.Height <= 0)
            {
                contentBounds = surfaceBounds;
            }

            var animation = _animationManager?.GetAnimation(component.Id);
            var isAnimating = animation is not null && animation.IsActive;
            hash.Add(isAnimating);
            if (isAnimating)
            {
                HashAnimation(ref hash, animation!);
            }
            ApplyAnimation(animation, ref style, ref contentBounds);
            hash.Add(style);
            hash.Add(contentBounds);

            string? resolvedUnit = null;
            if (style.ShowUnit && component.DataBinding is not null)
            {
                resolvedUnit = ResolveUnit(component.DataBinding);
            }

            string? resolvedIconPath = component.Type == ComponentType.Icon
                ? ResolveIconPath(component, style, bag)
                : null;

            var node = _renderTree.GetOrCreateNode(containerSlot, componentIndex);
            var numericValue = ResolveNumeric(component.ValueBinding, bag);
            // Hashing also feeds the current sample into the trace history, just as rendering
            // does.
            var traceHistory = ObserveTrace(node, component, numericValue, currentTime);
            var context = new ComponentRenderContext
            {
                Definition = component,
                ResolvedText = ResolveTextOverride(component, style, ruleOverrides) ?? ResolveText(component, bag),
                ResolvedUnit = resolvedUnit,
                NumericValue = numericValue,
                MinValue = ResolveMinimum(component, bag),
                MaxValue = ResolveMaximum(component, bag),
                MarkerValue = ResolveNumeric(component.MarkerBinding, bag),
                HasMarker = component.MarkerBinding is not null,
                CurrentTime = currentTime,
                FrameDelta = frameDelta,
                Bounds = contentBounds,
                SurfaceBounds = surfaceBounds,
                HasAuthoredSurfaceStyle = hasAuthoredSurfaceStyle,
                HasAuthoredBackgroundSurface = hasAuthoredBackgroundSurface,
                AuthoredSurfaceStyle = surfaceStyle,
                ResolvedIconPath = resolvedIconPath,
                PrimaryBinding = _primaryBinding,
                Bindings = _bindings,
                CycleState = cycleState,
                CyclePodId = CyclePodId,
                NestingDepth = _nestingDepth,
                MeasurementPreferences = _measurementPreferences,
                FrameTelemetry = _frameTelemetry,
                Theme = _theme,
                Styles = _styles,
                ContentChangeSink = this,
                VisibilityConditionHistory = _visibilityConditionHistory,
                TraceHistory = traceHistory
            };
            hash.Add(renderer.ComputeContentHash(style, bag, context));
            hash.Add(ComputeSlotBasedHash(component, style, bag, contentBounds,
                hasAuthoredSurfaceStyle, hasAuthoredBackgroundSurface));
            hash.Add(ZoneMarkerRenderer.ComputeHash(component.ZoneMarkers, bag, _propertyRegistry, _frameTelemetry, _theme));
        }

        return hash.ToHashCode();
    }

    private bool RecordHitRegion(ComponentDefinition component, SKRect contentBounds)
    {
        var sink = HitRegionSink;
        if (sink is null)
        {
            return false;
        }

        // A cycle pod registration wins over a button action. A CyclePod action without a current
        // pod id registers nothing.
        if (component.CycleBindings is { Count: >= 2 } && CyclePodId is { } cyclePodId)
        {
            sink.Record(new ComponentHitRegion
            {
                ComponentId = component.Id,
                Bounds = new HitBounds(contentBounds.Left, contentBounds.Top,
                    contentBounds.Width, contentBounds.Height),
                Action = ButtonAction.Cycle,
                PodId = cyclePodId,
            });
        }
        else if (component.ButtonAction is { } action and not ButtonAction.Cycle)
        {
            sink.Record(new ComponentHitRegion
            {
                ComponentId = component.Id,
                Bounds = new HitBounds(contentBounds.Left, contentBounds.Top,
                    contentBounds.Width, contentBounds.Height),
                Action = action,
                TargetBinding = component.TargetBinding,
                StepValue = component.StepValue,
            });
        }

        // The return value covers descendants only. The component's own region has already been
        // recorded above.
        return component.Children is { Count: > 0 } && HasInteractiveDescendant(component);
    }

    private bool HasInteractiveDescendant(ComponentDefinition component, int depth = 0)
    {
        // The walk is bounded like the render recursion, so a cyclic child list ends as
        // non-interactive.
        if (depth > MaxNestingDepth)
        {
            ComponentRenderDiagnostics.ReportNestingLimitExceeded(component.Id, depth, MaxNestingDepth);
            return false;
        }

        // Results are memoized by definition reference, so an edited definition instance is
        // computed afresh.
        if (_interactiveSubtrees.TryGetValue(component, out var hasInteractive))
        {
            return hasInteractive;
        }

        var result = component.Children is { Count: > 0 } children && children.Any(child =>
            child.ButtonAction.HasValue
            || (child.CycleBindings is { Count: >= 2 } && CyclePodId is not null)
            || HasInteractiveDescendant(child, depth + 1));
        // A cycle-bound definition is rebuilt per frame by cycle resolution, so only its
        // stable children are memoized.
        if (depth > 0 || component.CycleBindings is not { Count: > 0 })
        {
            _interactiveSubtrees[component] = result;
        }
        return result;
    }

    private ResolvedComponentStyle ResolveComponentStyle(
        ComponentDefinition component,
        in ResolvedComponentStyle baseStyle,
        PropertyBag bag,
        out ComponentStyleOverrides? ruleOverrides)
    {
        var style = baseStyle
            .Cascade(ThemeResolvedStyles.Resolve(GetStyleClass(component), _theme))
            .Cascade(ThemeResolvedStyles.Resolve(component.Style, _theme));
        ruleOverrides = null;

        var rules = CompiledComponentRules.For(component);
        if (rules is { Count: > 0 } && _propertyRegistry is not null)
        {
            ruleOverrides = ConditionalRuleEngine.Evaluate(
                rules, bag, _propertyRegistry, _frameTelemetry, _theme);
            if (ruleOverrides is not null)
            {
                style = style.Cascade(ruleOverrides);
            }
        }
        return style;
    }

    private string? ResolveTextOverride(
        ComponentDefinition component,
        in ResolvedComponentStyle style,
        ComponentStyleOverrides? ruleOverrides)
    {
        // Precedence is rule label, then local style label, then class label. The cascaded style
        // label is used only for the "$Label" binding.
        var localOrInherited = ruleOverrides?.CustomLabel
            ?? component.Style?.CustomLabel
            ?? GetStyleClass(component)?.CustomLabel;
        if (localOrInherited is not null)
        {
            return localOrInherited;
        }

        return component.DataBinding == "$Label" ? style.CustomLabel : null;
    }

    private ComponentStyleOverrides? GetStyleClass(ComponentDefinition component) =>
        !string.IsNullOrEmpty(component.StyleRef) &&
        _styles is not null &&
        _styles.TryGetValue(component.StyleRef, out var styleClass)
            ? styleClass
            : null;

    internal static ComponentStyleOverrides? ResolveAuthoredSurfaceStyle(
        ComponentStyleOverrides? inheritedStyle,
        ComponentStyleOverrides? styleClass,
        ComponentStyleOverrides? localStyle,
        ComponentStyleOverrides? ruleOverrides)
    {
        // The order is inherited surface, then style class, then local style, then rule overrides,
        // and each later layer wins field by field.
        var result = CascadeSurfaceStyle(null, inheritedStyle);
        result = CascadeSurfaceStyle(result, styleClass);
        result = CascadeSurfaceStyle(result, localStyle);
        return CascadeSurfaceStyle(result, ruleOverrides);
    }

    internal static bool HasAuthoredSurfaceStyle(ComponentStyleOverrides? style) =>
        HasAuthoredBackgroundSurface(style) || HasAuthoredBorderSurface(style);

    internal static bool HasAuthoredBackgroundSurface(ComponentStyleOverrides? style) =>
        style?.BackgroundColor is not null ||
        HasGradient(style?.BackgroundGradientStart, style?.BackgroundGradientEnd);

    private static bool HasAuthoredBorderSurface(ComponentStyleOverrides? style) =>
        style?.BorderColor is not null ||
        HasGradient(style?.BorderGradientStart, style?.BorderGradientEnd);

    private static ComponentStyleOverrides? CascadeSurfaceStyle(
        ComponentStyleOverrides? baseStyle,
        ComponentStyleOverrides? overrides)
    {
        // Overrides without any surface field leave the base unchanged, which may be null.
        if (overrides is null || !HasAnySurfaceField(overrides))
        {
            return baseStyle;
        }

        // When the base supplies a surface field the overrides leave unset, the result mixes both,
        // so it is built fresh each time and not cached.
        if (baseStyle is not null && !CoversSurfaceFields(overrides, baseStyle))
        {
            return CascadeSurfaceStyleUncached(baseStyle, overrides);
        }

        // Projections are cached per overrides instance only when that instance alone decides
        // every surface field, so the cached result never depends on the base. An entry lives as
        // long as its overrides object.
        return SurfaceProjections.GetValue(
            overrides,
            style => CascadeSurfaceStyleUncached(null, style));
    }

    private static bool HasAnySurfaceField(ComponentStyleOverrides style) =>
        style.BackgroundColor.HasValue || style.BorderColor.HasValue ||
        style.BackgroundGradientStart.HasValue ||
        style.BackgroundGradientEnd.HasValue ||
        style.BorderGradientStart.HasValue || style.BorderGradientEnd.HasValue;

    /// <summary>
    /// True when, for every surface field, either the overrides set it or the base leaves it unset.
    /// In that case the base contributes nothing.
    /// </summary>
    private static bool CoversSurfaceFields(
        ComponentStyleOverrides overrides,
        ComponentStyleOverrides baseStyle) =>
        (overrides.BackgroundColor.HasValue || !baseStyle.BackgroundColor.HasValue) &&
        (overrides.BorderColor.HasValue || !baseStyle.BorderColor.HasValue) &&
        (overrides.BackgroundGradientStart.HasValue ||
            !baseStyle.BackgroundGradientStart.HasValue) &&
        (overrides.BackgroundGradientEnd.HasValue ||
            !baseStyle.BackgroundGradientEnd.HasValue) &&
        (overrides.BorderGradientStart.HasValue ||
            !baseStyle.BorderGradientStart.HasValue) &&
        (overrides.BorderGradientEnd.HasValue ||
            !baseStyle.BorderGradientEnd.HasValue);

    private static ComponentStyleOverrides CascadeSurfaceStyleUncached(
        ComponentStyleOverrides? baseStyle,
        ComponentStyleOverrides overrides) =>
        new()
        {
            BackgroundColor = overrides.BackgroundColor ?? baseStyle?.BackgroundColor,
            BorderColor = overrides.BorderColor ?? baseStyle?.BorderColor,
            BackgroundGradientStart = overrides.BackgroundGradientStart ??
                baseStyle?.BackgroundGradientStart,
            BackgroundGradientEnd = overrides.BackgroundGradientEnd ??
                baseStyle?.BackgroundGradientEnd,
            BorderGradientStart = overrides.BorderGradientStart ??
                baseStyle?.BorderGradientStart,
            BorderGradientEnd = overrides.BorderGradientEnd ??
                baseStyle?.BorderGradientEnd
        };

    /// <summary>
    /// A gradient counts only when both ends are set; a lone start or end is ignored.
    /// </summary>
    private static bool HasGradient(
        Led.Gradient.ArgbColor? start,
        Led.Gradient.ArgbColor? end) =>
        start.HasValue && end.HasValue;

    private bool IsComponentVisible(
        ComponentDefinition component,
        ComponentStyleOverrides? ruleOverrides,
        PropertyBag bag)
    {
        // Precedence is rule-set visibility, then the visibility condition, then the numeric
        // visibility binding, then visible by default.
        if (ruleOverrides?.IsVisible is { } conditionalVisibility)
        {
            return conditionalVisibility;
        }

        // A condition, when present, owns visibility outright and is evaluated
        // through the per-owner edge analysis. Never AND it with the legacy flag.
        if (component.VisibilityCondition is not null && _propertyRegistry is not null)
        {
            return _visibilityConditionHistory.Evaluate(
                component.VisibilityCondition, bag, _propertyRegistry);
        }

        if (component.VisibilityBinding is null)
        {
            return true;
        }

        var alias = ResolveBindingAlias(component.VisibilityBinding);
        // An alias that does not resolve to a slot yields -1 and keeps the component visible.
        var slot = alias is not null ? _propertyRegistry?.ResolveSlot(alias) ?? -1 : -1;
        if (slot < 0)
        {
            return true; // Unknown binding — default to visible
        }

        // Any non-zero value shows the component. NaN also compares unequal to zero, so a NaN slot
        // leaves it visible.
        return bag.GetNumeric(slot) != 0.0;
    }

    /// <summary>
    /// Walks the component tree and registers every visibility condition
    /// with the frame history.
    /// </summary>
    private void TrackVisibilityConditions(IReadOnlyList<ComponentDefinition> components, int depth = 0)
    {
        foreach (var component in components)
        {
            // The depth check sits inside the loop, so exceeding the limit stops the remaining
            // siblings at that level too.
            if (depth > MaxNestingDepth)
            {
                ComponentRenderDiagnostics.ReportNestingLimitExceeded(component.Id, depth, MaxNestingDepth);
                return;
            }

            _visibilityConditionHistory.Track(component.VisibilityCondition);
            if (component.Children is { Count: > 0 } children)
            {
                TrackVisibilityConditions(children, depth + 1);
            }
        }
    }

    internal static void ApplyAnimation(
        AnimationController? anim,
        ref ResolvedComponentStyle style,
        ref SKRect contentBounds)
    {
        if (anim is null || !anim.IsActive)
        {
            return;
        }

        // The alpha multiplier only lowers opacity, and values of 1 or more leave it as is.
        if (anim.AlphaMultiplier < 1f)
        {
            style = style with { Opacity = style.Opacity * anim.AlphaMultiplier };
        }

        // Scale changes within 0.001 of 1 are ignored, so near-identity animations keep the bounds
        // exact.
        if (MathF.Abs(anim.ScaleMultiplier - 1f) > 0.001f)
        {
            var scale = anim.ScaleMultiplier;
            var cx = contentBounds.MidX;
            var cy = contentBounds.MidY;
            var newW = contentBounds.Width * scale;
            var newH = contentBounds.Height * scale;
            // Scaling keeps the centre fixed. A 100 by 40 rectangle at scale 1.2 becomes 120 by 48
            // around the same midpoint.
            contentBounds = new SKRect(
                cx - newW / 2f, cy - newH / 2f,
                cx + newW / 2f, cy + newH / 2f);
        }

        if (anim.CurrentColor is { } color)
        {
            style = anim.TargetProperty switch
            {
                "BackgroundColor" => style with { Background = color },
                "TextColor" => style with { TextColor = color },
                "AccentColor" => style with { Accent = color },
                "BorderColor" => style with { Border = color },
                _ => style
            };
        }
        if (anim.CurrentValue is { } value)
        {
            style = anim.TargetProperty switch
            {
                "Opacity" => style with { Opacity = Math.Clamp(value, 0f, 1f) },
                "FontSize" => style with { FontSize = value },
                _ => style
            };
        }
    }

    // Kept distinct from ComputeSlotBasedHash: animation state must participate in
    // content hashing, but must not alter the slot epoch so the Level-1 cache survives.
    private static void HashAnimation(ref HashCode hash, AnimationController anim)
    {
        hash.Add(anim.Progress);
        hash.Add(anim.AlphaMultiplier);
        hash.Add(anim.ScaleMultiplier);
        hash.Add(anim.TargetProperty);
        hash.Add(anim.CurrentColor);
    }

    private static void HashComponentDefinition(ref HashCode hash, ComponentDefinition component)
    {
        hash.Add(component.Id);
        hash.Add(component.Type);
        hash.Add(component.Column);
        hash.Add(component.Row);
        hash.Add(component.ColumnSpan);
        hash.Add(component.RowSpan);
        hash.Add(component.Width);
        hash.Add(component.Height);
        hash.Add(component.DataBinding);
        hash.Add(component.FormatTemplate);
        hash.Add(component.FormatString);
        hash.Add(component.StaticText);
        hash.Add(component.MinBinding);
        hash.Add(component.MaxBinding);
        hash.Add(component.ValueBinding);
        hash.Add(component.HistorySamples);
        hash.Add(component.HistorySeconds);
        hash.Add(component.MarkerBinding);
        hash.Add(component.ShowMarkerLabel);
        hash.Add(component.StartAngle);
        hash.Add(component.SweepAngle);
        hash.Add(component.Thickness);
        hash.Add(component.IconPath);
        hash.Add(component.IconBinding);
        hash.Add(component.ImageKey);
        hash.Add(component.IsVertical);
        hash.Add(component.ButtonAction);
        hash.Add(component.TargetBinding);
        hash.Add(component.StepValue);
        hash.Add(component.ButtonLabel);
        hash.Add(component.SliderStep);
        hash.Add(component.IsSliderVertical);
        hash.Add(component.VisibilityBinding);
        hash.Add(component.VisibilityCondition);
        hash.Add(component.ZIndex);
        hash.Add(component.Style);

        if (component.Style?.IconMap is { Count: > 0 } iconMap)
        {
            foreach (var kvp in iconMap)
            {
                hash.Add(kvp.Key);
                hash.Add(kvp.Value);
            }
        }
    }

    private TraceHistoryBuffer? ObserveTrace(
        ComponentRenderNode node,
        ComponentDefinition component,
        double numericValue,
        TimeSpan currentTime)
    {
        if (component.Type != ComponentType.TraceHistory)
        {
            return null;
        }

        var history = node.GetOrCreateTraceHistory();
        history.Observe(
            ResolveBindingAlias(component.ValueBinding),
            numericValue,
            currentTime,
            component.HistorySamples,
            component.HistorySeconds);
        return history;
    }

    private static SKRect GetTracePaintBounds(
        SKRect contentBounds,
        in ResolvedComponentStyle style)
    {
        var strokeWidth = ResolveTraceStrokeWidth(style.TraceStrokeWidth);
        var inflate = strokeWidth / 2f;
        var bounds = contentBounds;
        bounds.Inflate(inflate, inflate);

        var shadow = style.Shadow;
        if (shadow is null)
        {
            return bounds;
        }

        // Non-finite or non-positive blur and non-finite offsets count as zero, so the union stays
        // finite.
        var blur = double.IsFinite(shadow.BlurRadius) && shadow.BlurRadius > 0
            ? (float)shadow.BlurRadius
            : 0f;
        var offsetX = double.IsFinite(shadow.OffsetX) ? (float)shadow.OffsetX : 0f;
        var offsetY = double.IsFinite(shadow.OffsetY) ? (float)shadow.OffsetY : 0f;

        var shadowBounds = contentBounds;
        shadowBounds.Offset(offsetX, offsetY);
        // The shadow is widened by three blur radii per side. For example, blur 4 at offset (2, 0)
        // grows the shadowed rectangle by 12 on every edge after shifting it 2 to the right.
        shadowBounds.Inflate(blur * 3f, blur * 3f);
        return SKRect.Union(bounds, shadowBounds);
    }

    private static float ResolveTraceStrokeWidth(float strokeWidth)
    {
        // A non-finite, zero or negative width falls back to 2. Other widths are clamped to 0.5 to
        // 64, so 100 becomes 64.
        if (!float.IsFinite(strokeWidth) || strokeWidth <= 0f)
        {
            return 2f;
        }

        return Math.Clamp(strokeWidth, 0.5f, 64f);
    }

    /// <summary>
    /// Level 1 slot-indexed structural hash for TextReadout components.
    /// Combines resolved style, structural component fields, slot indices, slot generations,
    /// and slot values into one composite hash. Only called after resolving measurement
    /// preferences so unchanged unit conversions can reuse cached picture output.
    /// </summary>
    private int ComputeSlotBasedHash(
        ComponentDefinition component, in ResolvedComponentStyle style,
        PropertyBag bag, SKRect contentBounds, bool hasAuthoredSurfaceStyle,
        bool hasAuthoredBackgroundSurface)
    {
        // The availability key is part of the slot hash, so a switch of simulator or telemetry
        // connection re-renders even when slot values match.
        var hash = HashCode.Combine(style.GetHashCode(), _measurementPreferences, _frameAvailabilityKey, hasAuthoredSurfaceStyle, hasAuthoredBackgroundSurface);
        hash = HashCode.Combine(hash, contentBounds);

        // Include structural content that slot values don’t capture (static text, format templates)
        if (component.StaticText is not null)
        {
            hash = HashCode.Combine(hash, component.StaticText.GetHashCode());
        }
        if (component.FormatTemplate is not null)
        {
            hash = HashCode.Combine(hash, component.FormatTemplate.GetHashCode());
            HashFormatTemplatePlaceholders(ref hash, component.FormatTemplate, bag);
        }
        if (component.FormatString is not null)
        {
            hash = HashCode.Combine(hash, component.FormatString.GetHashCode());
        }

        HashBindingSlot(ref hash, component.DataBinding, bag);
        HashBindingSlot(ref hash, component.ValueBinding, bag);
        HashBindingSlot(ref hash, component.MinBinding, bag);
        HashBindingSlot(ref hash, component.MaxBinding, bag);
        HashBindingSlot(ref hash, component.MarkerBinding, bag);

        // A level bar without MaxBinding takes its maximum from the inferred
        // capacity binding, so that slot participates in the hash as well.
        if (component.Type == ComponentType.LinearLevelBar && component.MaxBinding is null)
        {
            HashBindingSlot(ref hash,
                InferCapacityBinding(ResolveBindingAlias(component.ValueBinding)), bag);
        }

        // Icon binding — slot value + decoration state determines which icon draws
        if (component.Type == ComponentType.Icon)
        {
            HashBindingSlot(ref hash, component.IconBinding, bag);
            if (component.IconPath is not null)
            {
                hash = HashCode.Combine(hash, component.IconPath.GetHashCode());
            }
            if (component.Style?.IconMap is { Count: > 0 } iconMap)
            {
                foreach (var kvp in iconMap)
                {
                    hash = HashCode.Combine(hash, kvp.Key.GetHashCode(), kvp.Value.GetHashCode());
                }
            }
        }

        return hash;
    }

    private void HashBindingSlot(ref int hash, string? binding, PropertyBag bag)
    {
        if (binding is null || _propertyRegistry is null)
        {
            return;
        }

        var alias = ResolveBindingAlias(binding);
        if (alias is null)
        {
            return;
        }

        // A literal number is hashed by its value. Otherwise the scale suffix is stripped so the
        // slot resolves, and both the numeric and string slot contents are hashed.
        if (double.TryParse(alias, CultureInfo.InvariantCulture, out var literal))
        {
            hash = HashCode.Combine(hash, literal);
        }
        else
        {
            var slot = _propertyRegistry.ResolveSlot(ScaledBinding.Split(alias).Expression);
            if (slot >= 0)
            {
                hash = HashCode.Combine(hash, bag.GetNumeric(slot));
                var str = bag.GetString(slot);
                if (str is not null)
                {
                    hash = HashCode.Combine(hash, str.GetHashCode());
                }
            }
        }
    }

    /// <summary>
    /// Hashes slot values for each {Binding} placeholder in a FormatTemplate, so
    /// value changes invalidate TextReadout picture caching and the level-1 hash.
    /// </summary>
    private void HashFormatTemplatePlaceholders(ref int hash, string template, PropertyBag bag)
    {
        if (_propertyRegistry is null)
        {
            return;
        }

        var position = 0;
        while (position < template.Length)
        {
            var openBrace = template.IndexOf('{', position);
            if (openBrace < 0)
            {
                break;
            }

            var closeBrace = template.IndexOf('}', openBrace);
            if (closeBrace < 0)
            {
                break;
            }

            // The placeholder hashing must mirror ResolveFormatTemplate's scan, or a value change
            // inside a template would replay a stale picture.
            var placeholder = template.Substring(openBrace + 1, closeBrace - openBrace - 1);
            var (binding, _) = SplitPlaceholder(placeholder);
            HashBindingSlot(ref hash, binding, bag);
            position = closeBrace + 1;
        }
    }

    internal string? ResolveText(ComponentDefinition component, PropertyBag bag)
    {
        if (component.StaticText is not null)
        {
            return component.StaticText;
        }

        if (component.FormatTemplate is not null)
        {
            return ResolveFormatTemplate(component.FormatTemplate, bag);
        }

        if (component.DataBinding is not null)
        {
            var binding = component.DataBinding;

            // A sub-property alias is shown as its resolved metadata text, not looked up as a
            // property.
            if (IsSubPropertyAlias(binding))
            {
                return ResolveBindingAlias(binding) ?? UnresolvedValue;
            }

            var alias = ResolveBindingAlias(binding);
            if (alias is null)
            {
                return UnresolvedValue;
            }

            return ResolveBindingAsText(alias, component.FormatString, bag);
        }

        return null;
    }

    internal string ResolveBindingAsText(string binding, string? formatString, PropertyBag bag)
    {
        if (_propertyRegistry is null)
        {
            return binding;
        }

        var slot = _propertyRegistry.ResolveSlot(binding);
        if (slot < 0)
        {
            return binding;
        }

        var metadata = _propertyRegistry.GetMetadata(slot);

        // The format "UNIT" prints the unit label instead of the value, and an empty string when
        // there is none.
        if (string.Equals(formatString, "UNIT", StringComparison.Ordinal))
        {
            return ResolveUnit(binding) ?? string.Empty;
        }

        var format = formatString ?? metadata.FormatString;

        // Placeholder for unavailable telemetry
        if (!SimOs.Core.GameTelemetry.TelemetryFieldAvailability.IsProvided(_frameTelemetry, binding))
        {
            return DashboardValueFormatter.TryFormatUnavailable(format, out var unavailableText)
                ? unavailableText
                : UnresolvedValue;
        }

        // Duration values are second counts formatted as time spans.
        if (metadata.IsDuration)
        {
            return FormatDuration(
                ConvertToDisplay(metadata, bag.GetNumeric(slot)),
                format);
        }

        if (metadata.IsNumeric)
        {
            var displayValue = ConvertToDisplay(metadata, bag.GetNumeric(slot));
            var value = DashboardValueFormatter.ScaleForFormat(
                displayValue, metadata.DisplayScale, metadata.Unit, format);
            // NaN after scaling prints nothing.
            if (double.IsNaN(value))
            {
                return string.Empty;
            }

            // Display config promises incident-limit treatment, not just
            // formatting: the render path must turn zero into the infinity
            // glyph or a config declaring .IncidentLimit prints a false 0.
            if (binding == "Telemetry.IncidentLimit" && value == 0)
            {
                return "∞";
            }
            if (DashboardValueFormatter.TryFormatCustom(value, format, out var customText))
            {
                return customText;
            }

            // Output that does not fit in 32 characters falls back to an allocating ToString.
            Span<char> buf = stackalloc char[32];
            if (value.TryFormat(buf, out var charsWritten, format, CultureInfo.InvariantCulture))
            {
                return new string(buf[..charsWritten]);
            }

            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        // String attribute or text property — return raw string
        return bag.GetString(slot) ?? UnresolvedValue;
    }

    private static string FormatDuration(double totalSeconds, string format)
    {
        if (DashboardValueFormatter.TryFormatDuration(totalSeconds, format, out var durationText))
        {
            return durationText;
        }

        try
        {
            // TimeSpan.FromSeconds throws on NaN or overflow, and an unsupported format throws in
            // ToString. Both cases show "--".
            var span = TimeSpan.FromSeconds(totalSeconds);
            return span.ToString(format, CultureInfo.InvariantCulture);
        }
        catch
        {
            // Invalid format string (e.g. a non-TimeSpan format specifier) — show nothing
            return UnresolvedValue;
        }
    }

    internal string ResolveTemplateText(
        string template, PropertyBag bag,
        MeasurementPreferences measurementPreferences,
        TelemetryData? frame)
    {
        // This overwrites the walker's measurement preferences and frame telemetry, which later
        // renders on this walker will use.
        _measurementPreferences = measurementPreferences;
        SetFrameTelemetry(frame);
        return ResolveFormatTemplate(template, bag);
    }

    /// <summary>
    /// Expands a FormatTemplate by replacing {Binding[:format]} placeholders with
    /// live PropertyBag values, leaving literal text around them untouched.
    /// </summary>
    private string ResolveFormatTemplate(string template, PropertyBag bag)
    {
        if (_propertyRegistry is null)
        {
            return template;
        }

        var result = template;
        var position = 0;
        while (position < result.Length)
        {
            var openBrace = result.IndexOf('{', position);
            if (openBrace < 0)
            {
                break;
            }

            var closeBrace = result.IndexOf('}', openBrace);
            if (closeBrace < 0)
            {
                // An unclosed brace ends expansion, and the remaining text is kept literally.
                break;
            }

            var placeholder = result.Substring(openBrace + 1, closeBrace - openBrace - 1);
            var (binding, format) = SplitPlaceholder(placeholder);

            // A template whose placeholder holds no number (telemetry connected, the
            // field absent from the packet) holds its last-known text: render nothing
            // and let the composite term loudly instead of printing a blend of live
            // and stale parts.
            if (HoldsNoNumber(binding, bag))
            {
                // One numeric placeholder holding NaN blanks the whole template rather than just
                // that placeholder.
                return string.Empty;
            }

            var resolvedText = ResolveBindingAsText(binding, format, bag);

            result = string.Concat(
                result.AsSpan(0, openBrace),
                resolvedText,
                result.AsSpan(closeBrace + 1));

            // Scanning resumes after the inserted text, so braces inside a resolved value are
            // never expanded again. For "{A} km" with A resolving to "12", scanning restarts at
            // index 2.
            position = openBrace + (resolvedText?.Length ?? 0);
        }

        return result;
    }

    private bool HoldsNoNumber(string binding, PropertyBag bag)
    {
        if (_propertyRegistry is null)
        {
            return false;
        }
        var slot = _propertyRegistry.ResolveSlot(binding);
        return slot >= 0
            && _propertyRegistry.GetMetadata(slot).IsNumeric
            && double.IsNaN(bag.GetNumeric(slot));
    }

    internal static (string Binding, string? Format) SplitPlaceholder(string placeholder)
    {
        for (var i = 0; i < placeholder.Length; i++)
        {
            // A colon preceded by a backslash does not split, and the backslash stays in the
            // binding text. "Speed:F1" gives ("Speed", "F1"), "Speed:" gives ("Speed", null), and
            // "Speed" gives ("Speed", null).
            if (placeholder[i] == ':' && !(i > 0 && placeholder[i - 1] == '\\'))
            {
                return i + 1 < placeholder.Length
                    ? (placeholder.Substring(0, i), placeholder.Substring(i + 1))
                    : (placeholder.Substring(0, i), null);
            }
        }

        return (placeholder, null);
    }

    /// <summary>
    /// Resolves a numeric value from a binding alias and PropertyBag.
    /// </summary>
    private double ResolveNumeric(string? binding, PropertyBag bag)
    {
        if (binding is null || _propertyRegistry is null)
        {
            // An unset binding or a missing registry reads as zero.
            return 0;
        }

        return ResolveNumericOrLiteral(binding, bag);
    }

    /// <summary>
    /// Resolves a numeric value from either a literal number or a binding alias,
    /// applying any <c>*</c>/<c>/</c> conversion suffix to property bindings.
    /// </summary>
    internal double ResolveNumericOrLiteral(string binding, PropertyBag bag)
    {
        if (binding is null)
        {
            return 0;
        }

        var alias = ResolveBindingAlias(binding);
        if (alias is null)
        {
            return 0;
        }

        // Check for literal numeric binding
        if (double.TryParse(alias, CultureInfo.InvariantCulture, out var literal))
        {
            return literal;
        }

        // Look up PropertyBag slot
        if (_propertyRegistry is not null)
        {
            var (path, scale) = ScaledBinding.Split(alias);
            var slot = _propertyRegistry.ResolveSlot(path);
            if (slot >= 0)
            {
                var metadata = _propertyRegistry.GetMetadata(slot);

                // The value is converted to display units first and then multiplied by the
                // binding's scale suffix.
                return ConvertToDisplay(metadata, bag.GetNumeric(slot)) * scale;
            }
        }

        return 0;
    }

    /// <summary>
    /// Resolves the minimum value for bar components with alias resolution.
    /// </summary>
    private double ResolveMinimum(ComponentDefinition component, PropertyBag bag)
    {
        if (component.MinBinding is null)
        {
            return 0.0;
        }

        return ResolveNumericOrLiteral(component.MinBinding, bag);
    }

    /// <summary>
    /// Resolves the maximum value for bar components with alias resolution.
    /// Resolution order: explicit MaxBinding → percentage-type inference → inferred Capacity binding → default 0.
    /// </summary>
    private double ResolveMaximum(ComponentDefinition component, PropertyBag bag)
    {
        // 1. Explicit MaxBinding takes highest priority
        if (component.MaxBinding is not null)
        {
            return ResolveNumericOrLiteral(component.MaxBinding, bag);
        }

        // 2. Non-bar components don't resolve Maximum further
        if (component.Type != ComponentType.LinearLevelBar)
        {
            return 0.0;
        }

        // 3. Resolve alias to canonical path for inference checks
        var valueBindingAlias = ResolveBindingAlias(component.ValueBinding);
        if (valueBindingAlias is null || _propertyRegistry is null)
        {
            return 0.0;
        }

        var slot = _propertyRegistry.ResolveSlot(valueBindingAlias);
        if (slot < 0)
        {
            return 0.0;
        }

        var metadata = _propertyRegistry.GetMetadata(slot);

        // Percentage-type gauge: maximum is always 100%
        if (string.Equals(metadata.Unit, "%", StringComparison.Ordinal))
        {
            // Convert 100% to display units using DisplayScale (e.g., 100 / (1/100) = 10000)
            return 100.0 / metadata.DisplayScale;
        }

        // 4. Infer capacity binding from naming convention
        var capacityBinding = InferCapacityBinding(valueBindingAlias);
        if (capacityBinding is not null)
        {
            return ResolveNumericOrLiteral(capacityBinding, bag);
        }

        // 5. Default: no maximum could be derived
        return 0.0;
    }

    /// <summary>
    /// Infers the corresponding capacity binding from a level binding using naming convention.
    /// E.g., "Vehicle.Control.BrakeLevel" → "Vehicle.Control.BrakeCapacity",
    ///       "Surface.OxygenLevel" → "Surface.OxygenCapacity",
    ///       "BrakeLevel" → "BrakeCapacity"
    /// </summary>
    private static string? InferCapacityBinding(string? valueBinding)
    {
        if (valueBinding is null)
        {
            return null;
        }

        // Check for dot-separated suffix: .Level
        if (valueBinding.EndsWith(".Level", StringComparison.Ordinal))
        {
            // "Vehicle.Control.BrakeLevel" becomes "Vehicle.Control.BrakeCapacity", and "X.Level"
            // becomes "X.Capacity". Anything not ending in "Level" gives no capacity binding.
            return valueBinding[..^".Level".Length] + ".Capacity";
        }

        // Check for bare suffix: Level (without dot separator)
        if (valueBinding.EndsWith("Level", StringComparison.Ordinal))
        {
            return valueBinding[..^"Level".Length] + "Capacity";
        }

        return null;
    }

    /// <summary>
    /// When a Cycle Container carries bindings, the binding the cycle state
    /// selects replaces the component's data and value bindings; components
    /// without those bindings keep them unset.
    /// </summary>
    private static ComponentDefinition ResolveCycleBinding(
        ComponentDefinition component, int cycleState)
    {
        var bindings = component.CycleBindings;
        // An empty list or an out-of-range state leaves the component unchanged.
        if (bindings is not { Count: > 0 } || cycleState < 0 || cycleState >= bindings.Count)
        {
            return component;
        }

        var binding = bindings[cycleState];
        return component with
        {
            DataBinding = component.DataBinding is null ? null : binding,
            ValueBinding = component.ValueBinding is null ? null : binding,
        };
    }

    /// <summary>
    /// Builds an abbreviated unit label for the bound property using current user preference.
    /// Delegates to the measurement conversion module.
    /// </summary>
    internal string? ResolveUnit(string binding)
    {
        var alias = ResolveBindingAlias(binding);
        if (alias is null || _propertyRegistry is null)
        {
            return null;
        }

        var slot = _propertyRegistry.ResolveSlot(alias);
        if (slot < 0)
        {
            return null;
        }

        var metadata = _propertyRegistry.GetMetadata(slot);
        if (metadata.Dimension is not { } dimension)
        {
            // String type — no unit label
            return metadata.Unit;
        }

        // Delegate to measurement conversion module
        var displayUnit = MeasurementUnitConverter.DisplayUnit(dimension, _measurementPreferences);
        return MeasurementUnitConverter.Label(displayUnit);
    }

    /// <summary>
    /// Converts a canonical SI value to display units using current user preference.
    /// </summary>
    private double ConvertToDisplay(PropertyMetadata metadata, double canonicalValue)
    {
        if (metadata.Dimension is not { } dimension)
        {
            return canonicalValue; // String type — no conversion
        }

        // Delegate to measurement conversion module
        return MeasurementUnitConverter.ToDisplay(dimension, canonicalValue, _measurementPreferences);
    }

    /// <summary>
    /// Resolves well-known binding aliases.
    /// $PrimaryValue/$Label/$Unit/$FormatString: alias resolved against the first binding.
    /// $Binding1..$Bindn: alias resolved to the nth binding.
    /// Other binding identifiers pass through unchanged.
    /// </summary>
    internal string? ResolveBindingAlias(string? binding)
    {
        // Anything not starting with '$', and a lone "$", pass through as a literal binding.
        if (binding is null || binding.Length < 2 || binding[0] != '$')
        {
            return binding;
        }

        return binding[1] switch
        {
            'P' when binding == "$PrimaryValue" => _bindings?.Count > 0 ? _bindings[0] : _primaryBinding,
            'L' when binding == "$Label" => ResolveBinding1SubProperty("Label"),
            'U' when binding == "$Unit" => ResolveBinding1SubProperty("Unit"),
            'F' when binding == "$FormatString" =>
                ResolveBinding1SubProperty("Format"),
            'B' when binding.StartsWith("$Binding", StringComparison.Ordinal) => ResolveBindingN(binding),
            _ => binding
        };
    }

    /// <summary>
    /// Resolves $Label/$Unit/$FormatString — the first binding's sub-fields.
    /// </summary>
    private string? ResolveBinding1SubProperty(string suffix)
    {
        var propName = _bindings is { Count: > 0 } ? _bindings[0] : _primaryBinding;
        if (propName is null)
        {
            return null;
        }

        return ResolveSubProperty(propName, suffix);
    }

    /// <summary>
    /// Resolves $Binding1..$Bindn indexed property references (and their .Label, .Unit, .Format sub-properties).
    /// </summary>
    private string? ResolveBindingN(string binding)
    {
        if (_bindings is not { Count: > 0 })
        {
            return binding;
        }

        // Parse index from "Binding1", "Binding2", etc.
        var numberPart = binding.AsSpan(8); // skip "$Binding"
        var dotIndex = numberPart.IndexOf('.');
        var indexStr = dotIndex >= 0 ? numberPart[..dotIndex] : numberPart;

        // Indices are 1-based. Zero, a value above the binding count, or a non-number returns the
        // alias text unchanged.
        if (!int.TryParse(indexStr, out var index) || index < 1 || index > _bindings.Count)
        {
            return binding; // Can't resolve — return original
        }

        var resolvedProp = _bindings[index - 1];

        // Check for sub-property suffixes
        if (dotIndex < 0)
        {
            return resolvedProp;
        }

        var suffix = numberPart[(dotIndex + 1)..];
        return suffix switch
        {
            _ when suffix.SequenceEqual("Label") => ResolveSubProperty(resolvedProp, "Label"),
            _ when suffix.SequenceEqual("Unit") => ResolveSubProperty(resolvedProp, "Unit"),
            _ when suffix.SequenceEqual("Format") => ResolveSubProperty(resolvedProp, "Format"),
            _ => null
        };
    }

    /// <summary>
    /// Checks whether a binding string is a sub-property alias ($Label, $Unit,
    /// $FormatString, or an indexed $BindingN reference with a sub-property suffix).
    /// </summary>
    internal static bool IsSubPropertyAlias(string? binding)
    {
        if (binding is null || !binding.StartsWith('$'))
        {
            return false;
        }

        if (binding is "$Label" or "$Unit" or "$FormatString")
        {
            return true;
        }

        // "$Binding2" alone is a value alias, not a sub-property alias. Only a dotted suffix makes
        // it one.
        return binding.StartsWith("$Binding", StringComparison.Ordinal) &&
               binding.AsSpan(8).IndexOf('.') >= 0;
    }

    /// <summary>
    /// Resolves a sub-property (Label, Unit, Format) for a given property name.
    /// </summary>
    private string? ResolveSubProperty(string propertyName, string suffix)
    {
        if (_propertyRegistry is null)
        {
            return null;
        }

        var slot = _propertyRegistry.ResolveSlot(propertyName);
        if (slot < 0)
        {
            return null;
        }

        var metadata = _propertyRegistry.GetMetadata(slot);
        return suffix switch
        {
            "Label" => metadata.ShortLabel,
            "Unit" => metadata.Unit,
            "Format" => metadata.FormatString,
            _ => null
        };
    }

    /// <summary>
    /// Resolves the icon path for an Icon component. When IconMap is defined,
    /// formats the slot value and looks up the path; otherwise passes the literal IconPath through.
    /// </summary>
    private string? ResolveIconPath(ComponentDefinition component, in ResolvedComponentStyle style, PropertyBag bag)
    {
        // A style-level icon override beats both the binding and the literal IconPath.
        if (!string.IsNullOrEmpty(style.IconPathOverride))
        {
            return style.IconPathOverride;
        }

        if (component.IconBinding is null)
        {
            return component.IconPath;
        }

        var alias = ResolveBindingAlias(component.IconBinding);
        if (_propertyRegistry is null || alias is null)
        {
            return component.IconPath;
        }

        var slot = _propertyRegistry.ResolveSlot(alias);
        if (slot < 0)
        {
            return component.IconPath;
        }

        var iconMap = component.Style?.IconMap;
        if (iconMap is { Count: > 0 })
        {
            var numericValue = bag.GetNumeric(slot);

            // Format without allocation for the common-case lookup keys.
            Span<char> buf = stackalloc char[32];
            // An integral value is looked up as integer text first, so a slot value of 3.0 matches
            // the key "3". Values outside the int range skip this step.
            if (numericValue == Math.Floor(numericValue) &&
                numericValue >= int.MinValue && numericValue <= int.MaxValue)
            {
                var integer = (int)numericValue;
                if (integer.TryFormat(buf, out var intWritten, default, CultureInfo.InvariantCulture))
                {
                    var key = FindIconMapKey(iconMap, buf[..intWritten]);
                    if (key is not null && iconMap.TryGetValue(key, out var intMatch))
                    {
                        return intMatch;
                    }
                }
            }

            if (numericValue.TryFormat(buf, out var written, default, CultureInfo.InvariantCulture))
            {
                var key = FindIconMapKey(iconMap, buf[..written]);
                if (key is not null && iconMap.TryGetValue(key, out var match))
                {
                    return match;
                }
            }

            // Try string value lookup
            var stringValue = bag.GetString(slot);
            // A string slot value is tried only after both numeric forms fail.
            if (stringValue is not null && iconMap.TryGetValue(stringValue, out var strPath))
            {
                return strPath;
            }

            return component.IconPath;
        }

        // String-only: return the value directly if it’s a path
        var val = bag.GetString(slot);
        // Without an icon map, a non-empty string slot value is used directly as the icon path.
        return string.IsNullOrEmpty(val) ? component.IconPath : val;
    }

    /// <summary>
    /// Keys are scanned linearly so the formatted span can be compared without allocating a string.
    /// The matching key is then used for the lookup.
    /// </summary>
    private static string? FindIconMapKey(IReadOnlyDictionary<string, string> iconMap, ReadOnlySpan<char> formatted)
    {
        foreach (var key in iconMap.Keys)
        {
            if (key.AsSpan().SequenceEqual(formatted))
            {
                return key;
            }
        }
        return null;
    }

    // ─── Content Area/Width/Height/Alignment ─────────────

    /// <summary>
    /// Applies TextHAlignment and TextVAlignment to shrink the element's cell bounds
    /// to its natural content size, then position the shrunken bounds within the cell.
    /// Stretch (default) is a no-op — the element fills its entire cell.
    /// Non-default alignment uses explicit Width/Height when available, falling back
    /// to full cell dimension for components without explicit dimensions.
    /// </summary>
    private static SKRect ApplyAlignment(SKRect cellBounds, in ResolvedComponentStyle style, double? explicitWidth, double? explicitHeight)
    {
        var left = cellBounds.Left;
        var top = cellBounds.Top;
        var width = cellBounds.Width;
        var height = cellBounds.Height;

        // Horizontal alignment: use explicit Width for content sizing, or fall back to cell width
        if (style.HAlign != HorizontalContentAlignment.Stretch)
        {
            // An explicit size larger than the cell is clamped to the cell, and without one the
            // element keeps the full cell size.
            var contentWidth = explicitWidth.HasValue
                ? (float)explicitWidth.Value
                : width;

            // Clamp to cell dimension — element doesn’t exceed its cell envelope
            contentWidth = Math.Min(contentWidth, width);

            left = style.HAlign switch
            {
                HorizontalContentAlignment.Left => cellBounds.Left,
                HorizontalContentAlignment.Center => cellBounds.Left + (width - contentWidth) / 2f,
                HorizontalContentAlignment.Right => cellBounds.Right - contentWidth,
                _ => cellBounds.Left
            };
            width = contentWidth;
        }
        else if (explicitWidth.HasValue)
        {
            // Stretch alignment but explicit width — constrain to specified width, centered
            var contentWidth = Math.Min((float)explicitWidth.Value, cellBounds.Width);
            left = cellBounds.Left + (cellBounds.Width - contentWidth) / 2f;
            width = contentWidth;
        }

        // Vertical alignment: use explicit Height for content sizing, or fall back to cell height
        if (style.VAlign != VerticalContentAlignment.Stretch)
        {
            var contentHeight = explicitHeight.HasValue
                ? (float)explicitHeight.Value
                : height;

            // Clamp to cell dimension — element doesn’t exceed its cell envelope
            contentHeight = Math.Min(contentHeight, height);

            top = style.VAlign switch
            {
                VerticalContentAlignment.Top => cellBounds.Top,
                VerticalContentAlignment.Middle => cellBounds.Top + (height - contentHeight) / 2f,
                VerticalContentAlignment.Bottom => cellBounds.Bottom - contentHeight,
                _ => cellBounds.Top
            };
            height = contentHeight;
        }
        else if (explicitHeight.HasValue)
        {
            // Stretch alignment but explicit height — constrain to specified height, centered
            var contentHeight = Math.Min((float)explicitHeight.Value, cellBounds.Height);
            top = cellBounds.Top + (cellBounds.Height - contentHeight) / 2f;
            height = contentHeight;
        }

        return new SKRect(left, top, left + width, top + height);
    }

    // ─── Margin & Size Unit Resolution ───────────────────

    /// <summary>
    /// Applies MarginTop, MarginBottom, MarginLeft, MarginRight to reduce bounds.
    /// Margins are subtracted inside the cell — the element’s bounds shrink by the
    /// margin amount on each edge. Returns original bounds unchanged when all margins are zero.
    /// </summary>
    internal static SKRect ApplyMargin(SKRect bounds, ComponentStyleOverrides? styleClass, ComponentStyleOverrides? style)
    {
        if (styleClass is null && style is null)
        {
            return bounds;
        }

        // Top and bottom margins resolve against height, and left and right against width, both
        // measured before the margin is applied.
        var marginTop = ResolveLength(style?.MarginTop, style?.MarginTopUnit, styleClass?.MarginTop, styleClass?.MarginTopUnit, bounds.Height);
        var marginBottom = ResolveLength(style?.MarginBottom, style?.MarginBottomUnit, styleClass?.MarginBottom, styleClass?.MarginBottomUnit, bounds.Height);
        var marginLeft = ResolveLength(style?.MarginLeft, style?.MarginLeftUnit, styleClass?.MarginLeft, styleClass?.MarginLeftUnit, bounds.Width);
        var marginRight = ResolveLength(style?.MarginRight, style?.MarginRightUnit, styleClass?.MarginRight, styleClass?.MarginRightUnit, bounds.Width);

        if (marginTop == 0f && marginBottom == 0f && marginLeft == 0f && marginRight == 0f)
        {
            return bounds;
        }

        return new SKRect(
            bounds.Left + marginLeft,
            bounds.Top + marginTop,
            bounds.Right - marginRight,
            bounds.Bottom - marginBottom);
    }

    /// <summary>
    /// Resolves a percent font size to device pixels against the smaller cell
    /// dimension. Other units pass through unchanged.
    /// </summary>
    internal static ResolvedComponentStyle ResolveFontSize(in ResolvedComponentStyle style, SKRect cellBounds)
    {
        if (style.FontSizeUnit != ComponentLengthUnit.Percentage)
        {
            return style;
        }

        // Percent font size scales by the smaller cell side. 50 percent in a 200 by 80 cell gives
        // 40, and the unit becomes Pixels so it is not resolved twice.
        var uniformCellScale = Math.Min(cellBounds.Width, cellBounds.Height);
        var resolved = style.FontSize / 100f * uniformCellScale;

        return style with { FontSize = resolved, FontSizeUnit = ComponentLengthUnit.Pixels };
    }

    /// <summary>
    /// Resolves a size length from the cascade: local override wins, then class,
    /// then zero. Percent resolves against the supplied axis length; other units
    /// pass through unchanged.
    /// </summary>
    private static float ResolveLength(
        double? localValue, ComponentLengthUnit? localUnit,
        double? classValue, ComponentLengthUnit? classUnit,
        float axisLength)
    {
        if (localValue is not null)
        {
            return ResolveLength(localValue.Value, localUnit, axisLength);
        }

        if (classValue is not null)
        {
            return ResolveLength(classValue.Value, classUnit, axisLength);
        }

        return 0f;
    }

    /// <summary>
    /// Percent resolves against the axis length, so 10 percent of a width of 300 is 30. Any other
    /// unit is taken as-is.
    /// </summary>
    private static float ResolveLength(double value, ComponentLengthUnit? unit, float axisLength)
        => unit == ComponentLengthUnit.Percentage ? (float)(value / 100.0 * axisLength) : (float)value;

    /// <summary>
    /// Applies PaddingTop, PaddingBottom, PaddingLeft, PaddingRight to shrink bounds for content rendering.
    /// Bounds are reduced inside the element after margins are applied. Returns original bounds
    /// unchanged when all paddings are zero.
    /// </summary>
    internal static SKRect ApplyPadding(SKRect bounds, ComponentStyleOverrides? styleClass, ComponentStyleOverrides? style)
    {
        if (styleClass is null && style is null)
        {
            return bounds;
        }

        // The order for each side is local side, then local uniform, then class side, then class
        // uniform, then zero. Padding is taken as a plain length with no percent resolution.
        var paddingTop = (float)(style?.PaddingTop ?? style?.Padding ?? styleClass?.PaddingTop ?? styleClass?.Padding ?? 0);
        var paddingBottom = (float)(style?.PaddingBottom ?? style?.Padding ?? styleClass?.PaddingBottom ?? styleClass?.Padding ?? 0);
        var paddingLeft = (float)(style?.PaddingLeft ?? style?.Padding ?? styleClass?.PaddingLeft ?? styleClass?.Padding ?? 0);
        var paddingRight = (float)(style?.PaddingRight ?? style?.Padding ?? styleClass?.PaddingRight ?? styleClass?.Padding ?? 0);

        if (paddingTop == 0f && paddingBottom == 0f && paddingLeft == 0f && paddingRight == 0f)
        {
            return bounds;
        }

        return new SKRect(
            bounds.Left + paddingLeft,
            bounds.Top + paddingTop,
            bounds.Right - paddingRight,
            bounds.Bottom - paddingBottom);
    }

    private static SKRect GetElementBounds(SKRect[,] cells, int col, int row, int colSpan, int rowSpan)
    {
        return OverlayGridCalculator.GetElementBounds(cells, col, row, colSpan, rowSpan);
    }

    /// <summary>
    /// Any blend mode without a mapping draws as SrcOver.
    /// </summary>
    private static SKBlendMode MapBlendMode(BlendMode blendMode) => blendMode switch
    {
        BlendMode.Multiply => SKBlendMode.Multiply,
        BlendMode.Screen => SKBlendMode.Screen,
        BlendMode.Add => SKBlendMode.Plus,
        BlendMode.Overlay => SKBlendMode.Overlay,
        BlendMode.SoftLight => SKBlendMode.SoftLight,
        _ => SKBlendMode.SrcOver,
    };

    public void Dispose()
    {
    }
}
