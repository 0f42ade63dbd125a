/*
 * Draws design-mode annotations over a finished frame, and does nothing unless the render context
 * carries design options. Render runs four passes in fixed order: selection outlines, grid-cell
 * outlines, changed-element bounds, and pod-layer dirty regions. Each later pass paints over the
 * earlier ones. Element and changed-element bounds come from the DesignGeometry the layers filled
 * in during the frame. Grid cells come from the context's own cell arithmetic, so this must run
 * after the layers have drawn. The compositor calls it after restoring the canvas, so no viewport
 * transform applies here.
 */
namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Renders Resolution Studio's decoupled selection, grid, and dirty annotations.
/// </summary>
public static class SkiaDesignOverlayRenderer
{
    /// <summary>
    /// Fixed annotation colours, picked from the paint cache by colour and stroke width, so no
    /// paint is allocated per frame.
    /// </summary>
    private static readonly SKColor SelectionColor = new(76, 194, 255);
    private static readonly SKColor GridColor = new(255, 255, 255, 64);
    private static readonly SKColor UserDirtyColor = new(61, 213, 140);
    private static readonly SKColor RealDirtyColor = new(255, 138, 61);
    private const float SelectionStrokeWidth = 2f;
    private const float GridStrokeWidth = 1f;
    private const float DirtyStrokeWidth = 1f;

    /// <summary>
    /// Draws dashboard-surface annotations after every layer for the same frame.
    /// </summary>
    /// <param name="canvas">Destination surface.</param>
    /// <param name="context">Dimensions and geometry for this frame.</param>
    /// <param name="dirtyRegions">Actual pod changes reported by the pod layer cache.</param>
    public static void Render(SKCanvas canvas, SkiaDashboardRenderContext context, IReadOnlyList<SKRect>? dirtyRegions = null)
    {
        DesignRenderOptions? options = context.DesignOptions;
        if (options == null)
        {
            return;
        }

        // Order matters only for overlap: real-dirty strokes are drawn last and sit on top of the
        // selection and grid outlines.
        RenderSelectionHighlight(canvas, context, options);
        RenderGridOverlay(canvas, context, options);
        RenderUserDirtyOverlay(canvas, context, options);
        RenderRealDirtyOverlay(canvas, context, options, dirtyRegions);
    }

    private static void RenderSelectionHighlight(
        SKCanvas canvas,
        SkiaDashboardRenderContext context,
        DesignRenderOptions options)
    {
        StrokeSelectedElements(
            canvas,
            context,
            options,
            SkiaRenderCache.GetStrokePaint(SelectionColor, SelectionStrokeWidth),
            inset: false);
    }

    private static void RenderGridOverlay(
        SKCanvas canvas,
        SkiaDashboardRenderContext context,
        DesignRenderOptions options)
    {
        StrokeGridCells(canvas, context, options, SkiaRenderCache.GetStrokePaint(GridColor, GridStrokeWidth), inset: false);
    }

    private static void RenderUserDirtyOverlay(
        SKCanvas canvas,
        SkiaDashboardRenderContext context,
        DesignRenderOptions options)
    {
        // User and Real are separate enum values, so at most one of the two dirty passes draws in
        // a frame. User mode needs geometry captured this frame; without it the pass draws
        // nothing.
        if (options.DirtyOverlay != DirtyOverlayMode.User || context.DesignGeometry is not { } geometry)
        {
            return;
        }

        SKPaint paint = SkiaRenderCache.GetStrokePaint(UserDirtyColor, DirtyStrokeWidth);
        // ChangedElementBounds is what elements reported as changed. It can differ from the pod
        // cache's dirty rectangles drawn by the Real pass.
        foreach (SKRect changedBounds in geometry.ChangedElementBounds)
        {
            canvas.DrawRect(ToAnnotationBox(changedBounds), paint);
        }
    }

    private static void RenderRealDirtyOverlay(
        SKCanvas canvas,
        SkiaDashboardRenderContext context,
        DesignRenderOptions options,
        IReadOnlyList<SKRect>? dirtyRegions)
    {
        if (options.DirtyOverlay != DirtyOverlayMode.Real)
        {
            return;
        }

        SKPaint paint = SkiaRenderCache.GetStrokePaint(RealDirtyColor, DirtyStrokeWidth);
        // A null list draws no dirty boxes, but the selection and grid strokes below still run.
        if (dirtyRegions != null)
        {
            foreach (SKRect rect in dirtyRegions)
            {
                canvas.DrawRect(ToAnnotationBox(rect), paint);
            }
        }

        // In Real mode the selection and grid are stroked again in the dirty colour, inset half a
        // pixel, inside the outer strokes drawn by the earlier passes.
        StrokeSelectedElements(canvas, context, options, paint, inset: true);
        StrokeGridCells(canvas, context, options, paint, inset: true);
    }

    private static void StrokeSelectedElements(
        SKCanvas canvas,
        SkiaDashboardRenderContext context,
        DesignRenderOptions options,
        SKPaint paint,
        bool inset)
    {
        var selectedIds = options.SelectedElementIds;
        if (selectedIds is not { Count: > 0 } || context.DesignGeometry is not { } geometry)
        {
            return;
        }

        // Walks the recorded bounds rather than the selected ids, so a selected id with no bounds
        // this frame is silently skipped.
        foreach (var entry in geometry.ElementBounds)
        {
            if (selectedIds.Contains(entry.Key))
            {
                canvas.DrawRect(inset ? ToAnnotationBox(entry.Value) : entry.Value, paint);
            }
        }
    }

    private static void StrokeGridCells(SKCanvas canvas, SkiaDashboardRenderContext context, DesignRenderOptions options, SKPaint paint, bool inset)
    {
        if (!options.ShowGrid || context.Layout == null)
        {
            return;
        }

        var grid = context.ActiveGrid;
        // Strokes every cell of the active screen's grid, one rectangle per cell. A 3×4 grid draws
        // 12 rectangles, and shared edges are drawn twice.
        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                SKRect bounds = context.CalculateCellBounds(row, column);
                canvas.DrawRect(inset ? ToAnnotationBox(bounds) : bounds, paint);
            }
        }
    }

    /// <summary>
    /// Centers the stroke inside the logical box. At every supported scale the viewport origin is
    /// integral, so the half-pixel offset editor HitBox places a one-pixel module edge exactly on a
    /// device-pixel boundary; insetting by half a logical pixel keeps its ink inside the module.
    /// </summary>
    private static SKRect ToAnnotationBox(SKRect bounds)
    {
        // Negative inflation shrinks each side: (10, 10, 50, 30) becomes (10.5, 10.5, 49.5, 29.5).
        return SKRect.Inflate(bounds, -0.5f, -0.5f);
    }
}
