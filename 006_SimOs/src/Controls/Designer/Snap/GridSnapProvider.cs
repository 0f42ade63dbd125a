/*
 * Turns the scene grid into snap candidates. The grid must be shown and its spacing must be at
 * least MinSpacing. Each tracked point of the dragged item is then rounded to the nearest grid
 * line on its own axis and reported with its screen-pixel distance. An item with zero width and
 * zero height contributes only its anchor per axis; otherwise the center is tested, plus both
 * edges when the profile enables edge snapping. Candidates are yielded lazily, X before Y, and
 * TryGridCandidate drops any line outside the normalized [0, 1] canvas, so one call yields between
 * zero and six candidates.
 */
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Emits grid-line snap candidates for the current drag frame.
/// </summary>
public sealed class GridSnapProvider : ISnapProvider
{
    /// <summary>
    /// Minimum grid spacing below which no grid candidates are emitted.
    /// </summary>
    private const double MinSpacing = 0.01;

    public IEnumerable<SnapCandidate> GatherCandidates(SnapContext context)
    {
        var scene = context.Scene;
        // The spacing check also rejects zero and negative spacing, so the division in
        // TryGridCandidate never divides by zero.
        if (!scene.ShowGrid || scene.GridSpacing < MinSpacing)
        {
            yield break;
        }

        var spacing = scene.GridSpacing;
        // Only an item with both dimensions zero counts as a point; a zero-width but
        // nonzero-height item still takes the edge and center path, where its left, right and
        // center coincide.
        var isPointItem = context.DraggedWidth == 0 && context.DraggedHeight == 0;
        var useEdgeSnap = context.Profile.UseEdgeSnap;

        // X axis candidates.
        var dragLeft = context.DraggedX - context.OriginX * context.DraggedWidth;
        // The left edge backs off from DraggedX by OriginX times the width: DraggedX 0.5, OriginX
        // 0.5 and width 0.2 give left 0.4, right 0.6 and center 0.5.
        var dragRight = dragLeft + context.DraggedWidth;
        var dragCenterX = dragLeft + context.DraggedWidth / 2.0;

        if (isPointItem)
        {
            // A point item snaps its anchor directly and reports it as Origin.
            var xCandidate = TryGridCandidate(context.DraggedX, spacing, SnapAxis.X, context, SnapPointKind.Origin);
            if (xCandidate is not null)
            {
                yield return xCandidate;
            }
        }
        else
        {
            if (useEdgeSnap)
            {
                var leftCandidate = TryGridCandidate(dragLeft, spacing, SnapAxis.X, context, SnapPointKind.LeftEdge);
                if (leftCandidate is not null)
                {
                    yield return leftCandidate;
                }

                var rightCandidate = TryGridCandidate(dragRight, spacing, SnapAxis.X, context, SnapPointKind.RightEdge);
                if (rightCandidate is not null)
                {
                    yield return rightCandidate;
                }
            }

            var centerCandidate = TryGridCandidate(dragCenterX, spacing, SnapAxis.X, context, SnapPointKind.CenterH);
            if (centerCandidate is not null)
            {
                yield return centerCandidate;
            }
        }

        // Y axis candidates.
        var dragTop = context.DraggedY - context.OriginY * context.DraggedHeight;
        var dragBottom = dragTop + context.DraggedHeight;
        var dragCenterY = dragTop + context.DraggedHeight / 2.0;

        if (isPointItem)
        {
            var yCandidate = TryGridCandidate(context.DraggedY, spacing, SnapAxis.Y, context, SnapPointKind.Origin);
            if (yCandidate is not null)
            {
                yield return yCandidate;
            }
        }
        else
        {
            if (useEdgeSnap)
            {
                var topCandidate = TryGridCandidate(dragTop, spacing, SnapAxis.Y, context, SnapPointKind.TopEdge);
                if (topCandidate is not null)
                {
                    yield return topCandidate;
                }

                var bottomCandidate = TryGridCandidate(dragBottom, spacing, SnapAxis.Y, context, SnapPointKind.BottomEdge);
                if (bottomCandidate is not null)
                {
                    yield return bottomCandidate;
                }
            }

            var centerCandidate = TryGridCandidate(dragCenterY, spacing, SnapAxis.Y, context, SnapPointKind.CenterV);
            if (centerCandidate is not null)
            {
                yield return centerCandidate;
            }
        }
    }

    /// <summary>
    /// Snaps <paramref name="dragPoint"/> to the nearest grid line on <paramref name="axis"/>
    /// and returns a candidate, or <c>null</c> if the snapped position falls outside [0, 1]
    /// (grid lines outside the canvas are out-of-scope).
    /// </summary>
    private static SnapCandidate? TryGridCandidate(
        double dragPoint,
        double spacing,
        SnapAxis axis,
        SnapContext context,
        SnapPointKind fromKind)
    {
        // Rounds to the nearest multiple of spacing: with spacing 0.1, a drag point of 0.234
        // becomes 0.2. Math.Round's default midpoint handling sends exact halves to the even
        // multiple.
        var snapped = System.Math.Round(dragPoint / spacing) * spacing;

        // Grid lines past either canvas edge are rejected: with spacing 0.1, a point at 1.08
        // rounds to 1.1, so that axis gets no candidate.
        if (snapped is < 0.0 or > 1.0)
        {
            return null;
        }

        var axisPixels = axis == SnapAxis.X ? context.CanvasWidth : context.CanvasHeight;
        // The normalized gap is scaled to on-screen pixels by the axis's canvas size and the zoom,
        // so the 0.234 to 0.2 case on a 1000-pixel-wide canvas at zoom 1 is 34 pixels.
        var distance = System.Math.Abs(dragPoint - snapped) * axisPixels * context.Zoom;

        // Grid candidates carry an empty target id, Grid priority and GridLine as the target kind.
        return new SnapCandidate(snapped, axis, SnapPriority.Grid, distance, string.Empty, fromKind, SnapPointKind.GridLine);
    }
}
