/*
 * Renders a container component: its background, its border and an optional header bar. It then
 * lays out its child components in a padded grid and hands their drawing to a ComponentTreeWalker
 * kept per container id. Render and ComputeContentHash take the same route: a nesting-depth guard,
 * then content bounds, cell bounds, slot and walker. Walkers and slot numbers are cached by
 * container id for the life of this renderer. _walkingContainers records which ids are mid-walk,
 * so a container reached again during its own walk gets a fresh walker instead of the shared one.
 * After drawing, the walker's change flags are reported back through optional sinks on the
 * context.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

public sealed class ContainerComponentRenderer : IComponentRenderer
{
    /// <summary>
    /// These four dependencies are used only to construct new ComponentTreeWalker instances in
    /// GetOrCreateWalker.
    /// </summary>
    private readonly ComponentRendererRegistry _rendererRegistry;
    private readonly ComponentRenderTree _renderTree;
    private readonly PropertyRegistry _propertyRegistry;
    private readonly ComponentAnimationManager? _animationManager;
    // Per-container walker keeps layered surfaces warm-cached independently (see GetOrCreateWalker).
    private readonly Dictionary<string, ComponentTreeWalker> _walkers = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a container id to the slot number passed to its walker. Entries are added on first
    /// request and nothing here removes them.
    /// </summary>
    private readonly Dictionary<string, int> _slots = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the ids whose walk, for render or hash, is currently on the call stack. Each id is
    /// removed in a finally block, so an exception during a walk does not leave it marked.
    /// </summary>
    private readonly HashSet<string> _walkingContainers = new(StringComparer.Ordinal);

    public ContainerComponentRenderer(
        ComponentRendererRegistry rendererRegistry,
        ComponentRenderTree renderTree,
        PropertyRegistry propertyRegistry,
        ComponentAnimationManager? animationManager = null)
    {
        _rendererRegistry = rendererRegistry;
        _renderTree = renderTree;
        _propertyRegistry = propertyRegistry;
        _animationManager = animationManager;
    }

    public bool SupportsSlotHashCaching => false;

    public void Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        // The container sits one level deeper than its context. Past 16 levels it reports the
        // problem and draws nothing at all, not even its own background, which cuts off unbounded
        // nesting.
        var nestingDepth = ctx.NestingDepth + 1;
        if (nestingDepth > 16)
        {
            ComponentRenderDiagnostics.ReportNestingLimitExceeded(ctx.Definition.Id, nestingDepth, 16);
            return;
        }

        ComponentStylePainter.DrawBackground(canvas, bounds, in style, style.Background);
        ComponentStylePainter.DrawBorder(canvas, bounds, in style, style.Border);

        // childBounds starts as the full rect and is moved below the header when a header bar is
        // shown.
        var childBounds = bounds;
        if (style.ShowHeaderBar)
        {
            // Without an explicit height, the header takes a quarter of the container height
            // capped at 24. A 60-high container gets 15, and a 200-high one gets 24.
            var headerH = style.HeaderHeight > 0
                ? style.HeaderHeight
                : Math.Min(bounds.Height * 0.25f, 24f);
            childBounds = new SKRect(
                bounds.Left, bounds.Top + headerH,
                bounds.Right, bounds.Bottom);

            // Header bar (top portion of surface)
            var headerBgColor = style.HeaderBackground != SKColor.Empty ? style.HeaderBackground : style.Accent;
            var headerRect = new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Top + headerH);
            var headerPaint = SkiaRenderCache.GetFillPaint(ComponentStylePainter.ApplyOpacity(headerBgColor, style.Opacity));
            // Only the top two corners are rounded, using the container's own top radii, so the
            // header's bottom edge meets the content area square.
            DashRenderKit.DrawRoundedRect(
                canvas,
                headerRect,
                style.CornerRadiusTopLeft,
                style.CornerRadiusTopRight,
                0f,
                0f,
                headerPaint);

            // The resolved text serves as the header title. Its size is capped at 70% of the
            // header height, so a 24-high header allows at most 16.8.
            if (!string.IsNullOrEmpty(ctx.ResolvedText))
            {
                var headerFg = style.HeaderForeground != SKColor.Empty ? style.HeaderForeground : style.Foreground;
                DashRenderKit.DrawCenteredText(
                    canvas,
                    ctx.ResolvedText,
                    headerRect,
                    Math.Min(style.FontSize, headerH * 0.7f),
                    ctx.Theme,
                    ComponentStylePainter.ApplyOpacity(headerFg, style.Opacity));
            }
        }

        var children = ctx.Definition.Children;
        var grid = ctx.Definition.Grid;
        // With no children or no grid there is nothing to lay out; the background, border and
        // header are already drawn.
        if (children is null || children.Count == 0 || grid is null)
        {
            return;
        }

        // Compute content bounds after header
        childBounds = GetContentBounds(childBounds, grid);
        // Grid padding has just been removed inside the area below the header. If the padding
        // consumes all of the width or height, no children are drawn.
        if (childBounds.Width <= 0 || childBounds.Height <= 0)
        {
            return;
        }

        var cellBounds = OverlayGridCalculator.ComputeCellBounds(childBounds, grid);
        var containerId = ctx.Definition.Id;
        // Slot and walker are looked up by the definition's id. Two containers with the same id
        // therefore share a slot and, unless one is mid-walk, a walker.
        var slot = GetSlot(containerId);
        var walker = GetOrCreateWalker(containerId, nestingDepth, ctx.VisibilityConditionHistory);
        // The change flags are cleared so the values read after the walk describe only this pass.
        // Telemetry and the hit-region sink are set on every call because the walker outlives a
        // single frame.
        walker.ClearContentChanged();
        walker.SetFrameTelemetry(ctx.FrameTelemetry);
        walker.HitRegionSink = ctx.HitRegionSink;
        // Propagate pod identity into nested containers so their renderers can
        // derive stable slot keys and their walkers can record hit regions under
        // the right key. Null for non-pod paths.
        walker.CyclePodId = ctx.CyclePodId;
        // Marking the id before the walk means a nested render of the same id reaches the re-entry
        // branch in GetOrCreateWalker.
        _walkingContainers.Add(containerId);
        try
        {
            walker.RenderComponents(
                canvas,
                children,
                cellBounds,
                in style,
                bag,
                ctx.CurrentTime,
                ctx.FrameDelta,
                ctx.PrimaryBinding,
                ctx.Bindings,
                slot,
                ctx.MeasurementPreferences,
                theme: ctx.Theme,
                styles: ctx.Styles,
                inheritedSurfaceStyle: ctx.AuthoredSurfaceStyle,
                contentChangedBounds: ctx.ContentChangedBounds,
                cycleState: ctx.CycleState);
        }
        finally
        {
            _walkingContainers.Remove(containerId);
        }

        // Both sinks are optional. They receive the walker's trace and non-trace change flags and
        // its overall ContentChanged flag.
        ctx.NestedContentChangedSink?.Invoke(walker.HasTraceContentChanged, walker.HasNonTraceContentChanged);
        ctx.ContentChangeSink?.MarkContentChanged(walker.ContentChanged);
    }

    public int ComputeContentHash(
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        var hash = new HashCode();
        // The style, bounds and text are hashed first, so every early return below still yields a
        // hash that changes with appearance and size.
        hash.Add(style);
        hash.Add(ctx.Bounds);
        hash.Add(ctx.ResolvedText);

        var nestingDepth = ctx.NestingDepth + 1;
        // This is the same depth guard as in Render, so hashing stops at the same depth where
        // drawing stops.
        if (nestingDepth > 16)
        {
            ComponentRenderDiagnostics.ReportNestingLimitExceeded(ctx.Definition.Id, nestingDepth, 16);
            return hash.ToHashCode();
        }

        var children = ctx.Definition.Children;
        var grid = ctx.Definition.Grid;

        if (children is null || children.Count == 0 || grid is null)
        {
            return hash.ToHashCode();
        }

        // The grid layout is hashed only when there are children, because without children Render
        // draws nothing that depends on the grid.
        HashGrid(ref hash, grid);

        var childBounds = GetContentBounds(ctx.Bounds, grid);
        hash.Add(childBounds);

        if (childBounds.Width <= 0 || childBounds.Height <= 0)
        {
            return hash.ToHashCode();
        }

        var cellBounds = OverlayGridCalculator.ComputeCellBounds(childBounds, grid);
        var containerId = ctx.Definition.Id;
        var slot = GetSlot(containerId);
        var walker = GetOrCreateWalker(containerId, nestingDepth, ctx.VisibilityConditionHistory);
        // Hashing sets only telemetry on the walker; the change flags and the hit-region sink are
        // handled in Render.
        walker.SetFrameTelemetry(ctx.FrameTelemetry);
        _walkingContainers.Add(containerId);
        try
        {
            // The children are hashed through the same walker, slot and cell bounds that Render
            // passes, so their hash is taken against the layout they are drawn in.
            hash.Add(walker.ComputeContentHash(
                children,
                cellBounds,
                in style,
                bag,
                ctx.CurrentTime,
                ctx.FrameDelta,
                ctx.PrimaryBinding,
                ctx.Bindings,
                slot,
                ctx.MeasurementPreferences,
                theme: ctx.Theme,
                styles: ctx.Styles,
                inheritedSurfaceStyle: ctx.AuthoredSurfaceStyle,
                cycleState: ctx.CycleState));
        }
        finally
        {
            _walkingContainers.Remove(containerId);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Slots are numbered from 1 in first-request order: the first new id gets 1 and the next gets
    /// 2. An id already seen returns its existing slot.
    /// </summary>
    internal int GetSlot(string containerId)
    {
        if (!_slots.TryGetValue(containerId, out var slot))
        {
            slot = _slots.Count + 1;
            _slots[containerId] = slot;
        }

        return slot;
    }

    private ComponentTreeWalker GetOrCreateWalker(string containerId, int depth, ConditionFrameHistory? visibilityConditionHistory)
    {
        // A container's walker is a single shared instance, so a container re-entered during its own
        // render (already walking, on the stack) is reported and given a throwaway walker instead of
        // reusing the shared one mid-pass.
        ComponentTreeWalker walker;
        if (_walkingContainers.Contains(containerId))
        {
            ComponentRenderDiagnostics.ReportWalkerReentered(containerId, depth);
            // The throwaway walker is not stored, so the cached walker for this id is left
            // untouched.
            walker = new ComponentTreeWalker(_rendererRegistry, _renderTree, _propertyRegistry, _animationManager);
        }
        else if (!_walkers.TryGetValue(containerId, out walker))
        {
            walker = new ComponentTreeWalker(_rendererRegistry, _renderTree, _propertyRegistry, _animationManager);
            _walkers[containerId] = walker;
        }

        // Depth and id are reset on every fetch so they match the current call. A null history
        // keeps whatever history the walker already holds.
        walker.SetNesting(depth, containerId);
        if (visibilityConditionHistory != null)
        {
            walker.SetVisibilityConditionHistory(visibilityConditionHistory);
        }

        return walker;
    }

    /// <summary>
    /// Each side's specific padding overrides the shared Padding. With Padding 8 and PaddingTop 0,
    /// a rect from (0,0) to (100,100) becomes (8,0,92,92). Width or height can come out zero or
    /// negative, and both callers check for that.
    /// </summary>
    private static SKRect GetContentBounds(SKRect bounds, DashboardGridDefinition grid)
    {
        var padTop = grid.PaddingTop ?? grid.Padding;
        var padBottom = grid.PaddingBottom ?? grid.Padding;
        var padLeft = grid.PaddingLeft ?? grid.Padding;
        var padRight = grid.PaddingRight ?? grid.Padding;

        return new SKRect(
            bounds.Left + padLeft,
            bounds.Top + padTop,
            bounds.Right - padRight,
            bounds.Bottom - padBottom);
    }

    /// <summary>
    /// Hashes the counts, padding, gap, explicit size lists and track definitions of the grid, so a
    /// change to any of them changes the container hash.
    /// </summary>
    private static void HashGrid(ref HashCode hash, DashboardGridDefinition grid)
    {
        hash.Add(grid.Columns);
        hash.Add(grid.Rows);
        hash.Add(grid.Padding);
        hash.Add(grid.PaddingTop);
        hash.Add(grid.PaddingBottom);
        hash.Add(grid.PaddingLeft);
        hash.Add(grid.PaddingRight);
        hash.Add(grid.CellGap);
        HashValues(ref hash, grid.ColumnWidths);
        HashValues(ref hash, grid.RowHeights);
        HashTracks(ref hash, grid.ColumnDefinitions);
        HashTracks(ref hash, grid.RowDefinitions);
    }

    /// <summary>
    /// The count is hashed before the items, so [1,2] followed by [] hashes differently from [1]
    /// followed by [2]. A null list and an empty list hash the same.
    /// </summary>
    private static void HashValues(ref HashCode hash, IReadOnlyList<double>? values)
    {
        hash.Add(values?.Count ?? 0);
        if (values is null)
        {
            return;
        }

        foreach (var value in values)
        {
            hash.Add(value);
        }
    }

    /// <summary>
    /// Each track contributes its mode and value in order. As in HashValues, the count comes first,
    /// and a null list hashes the same as an empty one.
    /// </summary>
    private static void HashTracks(ref HashCode hash, IReadOnlyList<GridTrackDefinition>? tracks)
    {
        hash.Add(tracks?.Count ?? 0);
        if (tracks is null)
        {
            return;
        }

        foreach (var track in tracks)
        {
            hash.Add(track.Mode);
            hash.Add(track.Value);
        }
    }

    /// <summary>
    /// Both interface members forward to the public methods so that all callers share one
    /// implementation.
    /// </summary>
    void IComponentRenderer.Render(
        SKCanvas canvas,
        SKRect bounds,
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        Render(canvas, bounds, in style, bag, in ctx);
    }

    int IComponentRenderer.ComputeContentHash(
        in ResolvedComponentStyle style,
        PropertyBag bag,
        in ComponentRenderContext ctx)
    {
        return ComputeContentHash(in style, bag, in ctx);
    }
}
