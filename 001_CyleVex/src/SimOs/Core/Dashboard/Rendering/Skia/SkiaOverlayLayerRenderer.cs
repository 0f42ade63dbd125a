/*
 * Draws dashboard overlays onto a Skia canvas: either the overlays the overlay manager reports as
 * active or, when design options list visible ids, the authored overlay definitions with those
 * ids. Each overlay takes one of three paths: an overlay definition from the layout, a system
 * component template, or an element-based layout drawn by SkiaOverlayElementRenderer. The two
 * component paths share a lazily built property registry, one property bag that is refilled from
 * every provider before each overlay is drawn, and one component tree walker created on first use
 * and then reused. A thread-static ring of reusable SKPaint objects sits alongside the renderer.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Dashboard.Templates;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Owns the component walker and render tree once they are built, which is why it is disposable.
/// </summary>
public sealed class SkiaOverlayLayerRenderer : IDisposable
{
    private readonly IOverlayManager _overlayManager;
    private readonly ICarProfileResolver? _carProfiles;
    private readonly IDashboardPropertyFeed _propertyFeed;

    /// <summary>
    /// All of these are null until the first component-based overlay is drawn, and are then built
    /// together by EnsureComponentInfrastructure; a non-null registry is the sign that every one of
    /// them is set.
    /// </summary>
    private PropertyRegistry? _propertyRegistry;
    private PropertyBag? _propertyBag;
    private TelemetryPropertyProvider? _telemetryProvider;
    private IPropertyProvider? _controllerProvider;
    private IPropertyProvider? _deviceProvider;
    private CarPropertyProvider? _carProvider;
    private OverlayPropertyProvider? _overlayProvider;

    /// <summary>
    /// The walker is not built with the other two. Each component path creates it with the
    /// null-forgiving registry and tree, so EnsurePropertyBag must run before that point.
    /// </summary>
    private ComponentRendererRegistry? _componentRendererRegistry;
    private ComponentRenderTree? _componentRenderTree;
    private ComponentTreeWalker? _componentWalker;

    public SkiaOverlayLayerRenderer(IOverlayManager overlayManager, ICarProfileResolver? carProfiles = null, IDashboardPropertyFeed? propertyFeed = null)
    {
        _overlayManager = overlayManager;
        _carProfiles = carProfiles;
        // With no feed given, the absent-device feed still supplies controller and device
        // providers, so _propertyFeed is never null.
        _propertyFeed = propertyFeed ?? AbsentDevicePropertyFeed.Instance;
    }

    /// <summary>
    /// Copied onto the walker before every component render, so a new sink takes effect on the next
    /// overlay drawn. The element-based path does not use it.
    /// </summary>
    public SimOs.Core.Dashboard.Input.IComponentHitRegionSink? HitRegionSink { get; set; }

    public bool HasActiveOverlay
    {
        get
        {
            // Uses the same test as GetActiveOverlays: a non-empty stack, or else a single active
            // overlay.
            var stack = _overlayManager.ActiveOverlays;
            return (stack is not null && stack.Count > 0)
                   || _overlayManager.ActiveOverlay is not null;
        }
    }

    public void Render(SKCanvas canvas, SKRect bounds, DashboardTheme theme, DashboardLayout? layout = null, TelemetryData? telemetry = null, DesignRenderOptions? designOptions = null)
    {
        var visibleIds = designOptions?.VisibleOverlayIds;
        // A non-null id set switches to authoring mode and ignores the overlay manager. An empty
        // set draws nothing; it does not fall back to the active overlays.
        if (visibleIds is not null)
        {
            RenderAuthoringDefinitions(canvas, bounds, theme, layout, telemetry, visibleIds);
            return;
        }

        var stack = GetActiveOverlays();
        if (stack.Count == 0) return;

        // Draws from the last entry to the first, so stack[0] is painted last and ends up on top.
        // With three overlays the order is index 2, then 1, then 0.
        for (var i = stack.Count - 1; i >= 0; i--)
        {
            RenderOverlay(canvas, bounds, theme, stack[i], layout, telemetry);
        }
    }

    /// <summary>
    /// Prefers the stack. Only when the stack is null or empty is the single overlay wrapped in a
    /// one-element array.
    /// </summary>
    private IReadOnlyList<IOverlayState> GetActiveOverlays()
    {
        var stack = _overlayManager.ActiveOverlays;
        if (stack is not null && stack.Count > 0)
        {
            return stack;
        }

        var single = _overlayManager.ActiveOverlay;
        return single is null ? Array.Empty<IOverlayState>() : new[] { single };
    }

    private void RenderOverlay(SKCanvas canvas, SKRect bounds, DashboardTheme theme,
        IOverlayState activeOverlay, DashboardLayout? layout, TelemetryData? telemetry)
    {
        // Check for overlay definitions first.
        var definition = activeOverlay.DefinitionId is { Length: > 0 } definitionId
            ? layout?.GetOverlayDefinition(definitionId) ?? layout?.GetOverlayDefinition(activeOverlay.Type)
            : layout?.GetOverlayDefinition(activeOverlay.Type);
        if (definition is not null)
        {
            // A disabled definition hides the overlay completely; it does not fall through to the
            // layout or template paths.
            if (!definition.IsEnabled) return;
            RenderOverlayWithDefinition(canvas, bounds, theme, activeOverlay, definition, telemetry, layout?.Styles);
            return;
        }

        // Fall back to overlay layout system.
        var overlayLayout = layout?.GetOverlayLayout(activeOverlay.Type) ??
                           BuiltInOverlayLayouts.GetDefault(activeOverlay.Type);
        // Only BitePoint and ClutchMode have a template. Every other type is drawn by the
        // element-based path, using the layout's overlay layout or else the built-in default.
        var template = GetOverlayTemplate(activeOverlay.Type);
        if (template is not null)
        {
            RenderOverlayWithComponents(canvas, bounds, theme, activeOverlay, overlayLayout, template, telemetry, layout?.Styles);
            return;
        }

        RenderOverlayWithLayout(canvas, bounds, theme, activeOverlay, overlayLayout);
    }

    /// <summary>
    /// Same as the full overload with no layout, telemetry or design options, so it always renders
    /// the manager's active overlays with built-in layouts.
    /// </summary>
    public void Render(SKCanvas canvas, SKRect bounds, DashboardTheme theme)
    {
        Render(canvas, bounds, theme, null);
    }

    private void RenderAuthoringDefinitions(SKCanvas canvas, SKRect bounds, DashboardTheme theme, DashboardLayout? layout, TelemetryData? telemetry, IReadOnlySet<string> visibleIds)
    {
        var definitions = layout?.OverlayDefinitions;
        if (definitions is null || visibleIds is null || visibleIds.Count == 0)
        {
            return;
        }

        foreach (var definition in definitions)
        {
            // Disabled definitions are skipped even when their id is in the visible set.
            if (!definition.IsEnabled || !visibleIds.Contains(definition.Id)) continue;
            // Stands in for a live overlay state so the definition path and the overlay property
            // provider have something to read.
            var state = new SimpleValueOverlayState
            {
                Type = definition.OverlayType,
                Title = definition.Name,
                Priority = definition.Priority,
                AutoDismissMs = null
            };
            // The null-forgiving layout is sound here, because definitions came from layout and
            // are non-null.
            RenderOverlayWithDefinition(canvas, bounds, theme, state, definition, telemetry, layout!.Styles);
        }
    }

    private void RenderOverlayWithDefinition(SKCanvas canvas, SKRect displayBounds, DashboardTheme theme,
        IOverlayState state, OverlayDefinition definition, TelemetryData? telemetry,
        IReadOnlyDictionary<string, ComponentStyleOverrides>? styles)
    {
        var overlayStyle = new ResolvedOverlayStyle(theme, definition.StyleOverrides);

        var (posX, posY) = definition.ComputePosition(displayBounds.Width, displayBounds.Height);
        // Stretch replaces the authored width with the full display width; the height always comes
        // from the definition. With posX 0 on an 800-wide display, the rect spans 0 to 800.
        var w = definition.PositionMode == OverlayPositionMode.Stretch ? displayBounds.Width : definition.Width;
        var overlayRect = new SKRect((float)posX, (float)posY, (float)(posX + w), (float)(posY + definition.Height));
        // The background is drawn before any early return, so an overlay with no components or no
        // room still shows its box.
        DrawOverlayBackground(canvas, overlayRect, overlayStyle);

        if (definition.Components is not { Count: > 0 }) return;

        var grid = definition.Grid;
        var paddingTop = grid.PaddingTop ?? grid.Padding;
        var paddingBottom = grid.PaddingBottom ?? grid.Padding;
        var paddingLeft = grid.PaddingLeft ?? grid.Padding;
        var paddingRight = grid.PaddingRight ?? grid.Padding;
        // Example: an overlay rect of (20,40,320,140) with Padding 8 and PaddingTop 4 gives grid
        // bounds of (28,44,312,132).
        var gridBounds = new SKRect(
            overlayRect.Left + paddingLeft,
            overlayRect.Top + paddingTop,
            overlayRect.Right - paddingRight,
            overlayRect.Bottom - paddingBottom);
        // When the padding meets or exceeds the overlay size, only the background is drawn.
        if (gridBounds.Width <= 0 || gridBounds.Height <= 0) return;

        // Must come before the walker is created, because it builds the registries the walker
        // constructor receives.
        var bag = EnsurePropertyBag(state, telemetry);

        // Per-cell bounds for the authored 2D child grid (columns × rows).
        var grid2d = OverlayGridCalculator.ComputeCellBounds(gridBounds, grid);

        _componentWalker ??= new ComponentTreeWalker(_componentRendererRegistry!, _componentRenderTree!, _propertyRegistry!);
        _componentWalker.SetFrameTelemetry(telemetry);
        _componentWalker.HitRegionSink = HitRegionSink;
        // Time and frame delta are both zero, so time-driven component behaviour sees no elapsed
        // time on this path.
        _componentWalker.RenderComponents(
            canvas,
            definition.Components,
            grid2d,
            CreateBaseStyle(theme, overlayStyle),
            bag,
            TimeSpan.Zero,
            TimeSpan.Zero,
            designPass: null,
            theme: theme,
            styles: styles);
    }

    /// <summary>
    /// Position, size and style come from the overlay layout, while the grid and components come
    /// from the system template. Unlike definitions, the width is never stretched.
    /// </summary>
    private void RenderOverlayWithComponents(SKCanvas canvas, SKRect displayBounds, DashboardTheme theme, IOverlayState state,
        OverlayLayoutDefinition overlayLayout, ComponentTemplate template, TelemetryData? telemetry,
        IReadOnlyDictionary<string, ComponentStyleOverrides>? styles)
    {
        var overlayStyle = new ResolvedOverlayStyle(theme, overlayLayout.StyleOverrides);

        // Compute overlay position using the configurable position mode.
        var (posX, posY) = overlayLayout.ComputePosition(displayBounds.Width, displayBounds.Height);
        var overlayRect = new SKRect(
            (float)posX,
            (float)posY,
            (float)(posX + overlayLayout.Width),
            (float)(posY + overlayLayout.Height));

        DrawOverlayBackground(canvas, overlayRect, overlayStyle);

        var grid = template.Grid;

        // Resolve padding with per-side overrides.
        var paddingTop = grid.PaddingTop ?? grid.Padding;
        var paddingBottom = grid.PaddingBottom ?? grid.Padding;
        var paddingLeft = grid.PaddingLeft ?? grid.Padding;
        var paddingRight = grid.PaddingRight ?? grid.Padding;

        var gridBounds = new SKRect(
            overlayRect.Left + paddingLeft,
            overlayRect.Top + paddingTop,
            overlayRect.Right - paddingRight,
            overlayRect.Bottom - paddingBottom);

        if (gridBounds.Width <= 0 || gridBounds.Height <= 0) return;

        var bag = EnsurePropertyBag(state, telemetry);

        // Compute per-cell bounds from column/row pixel widths for non-uniform grids.
        var cellBounds = OverlayGridCalculator.ComputeCellBounds(gridBounds, grid);

        _componentWalker ??= new ComponentTreeWalker(_componentRendererRegistry!, _componentRenderTree!, _propertyRegistry!);
        _componentWalker.SetFrameTelemetry(telemetry);
        _componentWalker.HitRegionSink = HitRegionSink;
        _componentWalker.RenderComponents(
            canvas: canvas,
            components: template.Components,
            cells: cellBounds,
            baseStyle: CreateBaseStyle(theme, overlayStyle),
            bag: bag,
            currentTime: TimeSpan.Zero,
            frameDelta: TimeSpan.Zero,
            designPass: null,
            theme: theme,
            styles: styles);
    }

    /// <summary>
    /// Static, and it never touches the property bag or telemetry: elements read directly from the
    /// overlay state and the resolved style.
    /// </summary>
    private static void RenderOverlayWithLayout(SKCanvas canvas, SKRect displayBounds, DashboardTheme theme,
        IOverlayState state, OverlayLayoutDefinition overlayLayout)
    {
        var overlayStyle = new ResolvedOverlayStyle(theme, overlayLayout.StyleOverrides);

        // Compute overlay position using the configurable position mode.
        var (posX, posY) = overlayLayout.ComputePosition(displayBounds.Width, displayBounds.Height);
        var overlayRect = new SKRect(
            (float)posX,
            (float)posY,
            (float)(posX + overlayLayout.Width),
            (float)(posY + overlayLayout.Height));

        // Draw background
        DrawOverlayBackground(canvas, overlayRect, overlayStyle);

        // Compute grid bounds using explicit cell sizes and per-side padding.
        var grid = overlayLayout.Grid;
        var paddingTop = grid.PaddingTop ?? grid.Padding;
        var paddingBottom = grid.PaddingBottom ?? grid.Padding;
        var paddingLeft = grid.PaddingLeft ?? grid.Padding;
        var paddingRight = grid.PaddingRight ?? grid.Padding;

        var gridBounds = new SKRect(
            overlayRect.Left + paddingLeft,
            overlayRect.Top + paddingTop,
            overlayRect.Right - paddingRight,
            overlayRect.Bottom - paddingBottom);

        if (gridBounds.Width <= 0 || gridBounds.Height <= 0)
        {
            return;
        }

        // Compute per-cell bounds from column/row pixel widths for non-uniform grids.
        var cellBounds = OverlayGridCalculator.ComputeCellBounds(gridBounds, grid);

        // Render each element
        foreach (var element in overlayLayout.Elements)
        {
            var elementBounds = OverlayGridCalculator.GetElementBounds(
                cellBounds,
                element.Column,
                element.Row,
                element.ColumnSpan,
                element.RowSpan);

            // An element whose span yields empty or non-positive bounds is skipped without
            // drawing.
            if (elementBounds.IsEmpty || elementBounds.Width <= 0 || elementBounds.Height <= 0)
            {
                continue;
            }

            SkiaOverlayElementRenderer.Render(canvas, element, elementBounds, state, overlayStyle);
        }
    }

    /// <summary>
    /// Runs its build only once, on the first call; later calls return right away at the registry
    /// check.
    /// </summary>
    private void EnsureComponentInfrastructure()
    {
        if (_propertyRegistry is not null)
            return;

        // Build provider
        var (providers, providerDefs) = TelemetryPropertyProvider.Create();

        // Build registry from all providers
        var allDefs = new List<PropertyMetadata>(providerDefs.Count +
            DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Controller).Count +
            DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Device).Count +
            CarPropertyProvider.GetPropertyDefinitions().Count +
            OverlayPropertyProvider.GetPropertyDefinitions().Count);
        allDefs.AddRange(providerDefs);
        allDefs.AddRange(DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Controller));
        allDefs.AddRange(DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Device));
        allDefs.AddRange(CarPropertyProvider.GetPropertyDefinitions());
        allDefs.AddRange(OverlayPropertyProvider.GetPropertyDefinitions());

        // The registry is built before any provider, because the controller, device, car and
        // overlay providers are all created against it.
        _propertyRegistry = PropertyRegistry.Build(allDefs);
        _telemetryProvider = providers;
        // Controller and device providers come from the injected feed, which may be the
        // absent-device feed.
        _controllerProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.Controller, _propertyRegistry, applyCurrentContext: true);
        _deviceProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.Device, _propertyRegistry, applyCurrentContext: true);
        _carProvider = CarPropertyProvider.Create(_propertyRegistry, _carProfiles);
        _overlayProvider = OverlayPropertyProvider.Create(_propertyRegistry);
        // Only one bag exists, so every overlay drawn in a frame reuses and refills it.
        _propertyBag = _propertyRegistry.CreateBag();

        _componentRenderTree = new ComponentRenderTree();
        _componentRendererRegistry = ComponentRendererRegistry.CreateDefault(_componentRenderTree, _propertyRegistry);
    }

    /// <summary>
    /// Refills the shared bag for one overlay: BeginFrame, then each provider in turn, then
    /// ComputeChanges. Because it runs once per overlay, stacked overlays each see the overlay
    /// provider's values for their own state.
    /// </summary>
    private PropertyBag EnsurePropertyBag(IOverlayState state, TelemetryData? telemetry)
    {
        EnsureComponentInfrastructure();

        var bag = _propertyBag!;
        bag.BeginFrame();

        // The telemetry provider is fed and updated only when telemetry is present. The car
        // provider is given the telemetry even when it is null.
        if (telemetry is not null)
        {
            _telemetryProvider!.SetTelemetry(telemetry);
            _telemetryProvider.Update(bag);
        }

        _controllerProvider!.Update(bag);
        _deviceProvider!.Update(bag);
        _carProvider!.SetTelemetry(telemetry);
        _carProvider.Update(bag);
        _overlayProvider!.Update(bag, state);
        bag.ComputeChanges();

        return bag;
    }

    /// <summary>
    /// Releases only the walker and render tree; the other providers and the paint pool are left
    /// alone.
    /// </summary>
    public void Dispose()
    {
        _componentWalker?.Dispose();
        _componentRenderTree?.Dispose();
    }

    private static ComponentTemplate? GetOverlayTemplate(OverlayType type)
    {
        // Overlay types without a system template map to an empty id. They get a null template and
        // are drawn with the element-based layout path.
        var templateId = type switch
        {
            OverlayType.BitePoint => "system:overlay-bite-point",
            OverlayType.ClutchMode => "system:overlay-clutch-mode",
            _ => string.Empty
        };

        return string.IsNullOrEmpty(templateId)
            ? null
            : SystemOverlayTemplates.GetById(templateId!);
    }

    /// <summary>
    /// The theme is discarded, so every colour and size here comes from the overlay style or a
    /// fixed value.
    /// </summary>
    private static ResolvedComponentStyle CreateBaseStyle(DashboardTheme theme, ResolvedOverlayStyle overlayStyle)
    {
        _ = theme;

        return new ResolvedComponentStyle
        {
            Background = overlayStyle.BackgroundColor,
            Foreground = overlayStyle.ForegroundColor,
            Accent = overlayStyle.AccentColor,
            Label = overlayStyle.LabelColor,
            Border = overlayStyle.BorderColor,
            BarFill = overlayStyle.BarFillColor,
            BarBackground = overlayStyle.BarBackgroundColor,
            Marker = SKColors.White,
            FontSize = overlayStyle.BaseFontSize,
            FontFamily = overlayStyle.FontFamily,
            FontWeight = 400,
            TabularNums = false,
            IsLabel = false,
            HAlign = HorizontalContentAlignment.Center,
            VAlign = VerticalContentAlignment.Center,
            CornerRadius = overlayStyle.CornerRadius,
            CornerRadiusTopLeft = overlayStyle.CornerRadius,
            CornerRadiusTopRight = overlayStyle.CornerRadius,
            CornerRadiusBottomRight = overlayStyle.CornerRadius,
            CornerRadiusBottomLeft = overlayStyle.CornerRadius,
            BorderThickness = overlayStyle.BorderThickness,
            Opacity = 1f,
            BarHeight = 12f,
            BarCornerRadius = 4f,
            MarkerThickness = 2f
        };
    }

    /// <summary>
    /// Fills first and strokes the border on top, both with the style's corner radius and with
    /// paints taken from SkiaRenderCache.
    /// </summary>
    private static void DrawOverlayBackground(SKCanvas canvas, SKRect bounds, ResolvedOverlayStyle style)
    {
        var fillColor = style.BackgroundColor;
        if (style.BackgroundOpacity < 1f)
        {
            // Scales the existing alpha rather than replacing it. Alpha 255 at opacity 0.5 gives
            // 127.5, which the byte cast truncates to 127.
            fillColor = fillColor.WithAlpha((byte)(fillColor.Alpha * style.BackgroundOpacity));
        }

        var fillPaint = SkiaRenderCache.GetFillPaint(fillColor);
        DashRenderKit.DrawRoundedRect(canvas, bounds, style.CornerRadius, fillPaint);

        // A zero or negative border thickness draws no outline.
        if (style.BorderThickness > 0)
        {
            var strokePaint = SkiaRenderCache.GetStrokePaint(style.BorderColor, style.BorderThickness);
            DashRenderKit.DrawRoundedRect(canvas, bounds, style.CornerRadius, strokePaint);
        }
    }
}

/// <summary>
/// Shared SKPaint rent/return pool for draw methods that need a temporary paint.
/// Reduces per-frame allocations by reusing paint instances.
/// </summary>
public static class SkiaPaintPool
{
    /// <summary>
    /// The number of paints that can be handed out before the first one is reused.
    /// </summary>
    private const int PoolSize = 8;
    /// <summary>
    /// Thread-static, so each rendering thread gets its own pool and cursor and no locking is
    /// needed.
    /// </summary>
    [ThreadStatic] private static SKPaint[]? _pool;
    [ThreadStatic] private static int _cursor;

    /// <summary>
    /// Hands out paints round-robin. The ninth Rent on a thread returns the first paint again,
    /// reset, so a rented paint stays valid only until eight more rents on that thread.
    /// </summary>
    public static SKPaint Rent()
    {
        // The pool is created lazily, on each thread's first Rent.
        _pool ??= CreatePool();
        var paint = _pool[_cursor];
        _cursor = (_cursor + 1) % PoolSize;
        ResetPaint(paint);
        return paint;
    }

    private static SKPaint[] CreatePool()
    {
        var pool = new SKPaint[PoolSize];
        for (var i = 0; i < PoolSize; i++)
        {
            pool[i] = new SKPaint();
        }
        return pool;
    }

    /// <summary>
    /// Clears all state left by the previous renter, then restores the defaults callers expect:
    /// anti-aliasing on and fill style.
    /// </summary>
    private static void ResetPaint(SKPaint paint)
    {
        paint.Reset();
        paint.IsAntialias = true;
        paint.Style = SKPaintStyle.Fill;
    }
}
