/*
 * Generates alignment candidates between the dragged item and each scene item whose id is not
 * among the dragged ids. For each static item and each axis, pairings depend on whether each side
 * is a point, meaning both dimensions are zero. Point to point yields one ExactPoint candidate. A
 * point and a box pair the point with the box's center, and also with its two edges when edge
 * snapping is on. Box to box pairs the centers plus all four edge combinations. MakeCandidate
 * keeps the static feature as the snap position and measures the gap in screen pixels. Dragged
 * bounds are computed once per call, static bounds once per item.
 */
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Emits candidates for alignment between the dragged item's edges/center
/// and the matching edges/center of every static (non-dragged) item in the scene.
/// </summary>
public sealed class ItemSnapProvider : ISnapProvider
{
    public IEnumerable<SnapCandidate> GatherCandidates(SnapContext context)
    {
        // Point detection needs both dimensions at zero; it selects which branch of
        // EmitXCandidates and EmitYCandidates runs.
        var isPointItem = context.DraggedWidth == 0 && context.DraggedHeight == 0;
        var useEdgeSnap = context.Profile.UseEdgeSnap;

        // Left is the anchor minus the origin share of the width: DraggedX 0.4, OriginX 0.25 and
        // width 0.2 give left 0.35, right 0.55 and center 0.45.
        var dragLeft = context.DraggedX - context.OriginX * context.DraggedWidth;
        var dragRight = dragLeft + context.DraggedWidth;
        var dragCenterX = dragLeft + context.DraggedWidth / 2.0;

        var dragTop = context.DraggedY - context.OriginY * context.DraggedHeight;
        var dragBottom = dragTop + context.DraggedHeight;
        var dragCenterY = dragTop + context.DraggedHeight / 2.0;

        foreach (var staticItem in context.Scene.Items)
        {
            // Skipping every dragged id keeps a multi-item drag from snapping to itself or to the
            // items moving with it.
            if (context.DraggedIds.Contains(staticItem.Id))
            {
                continue;
            }

            // Static bounds are read through DesignerItemGeometry and then extended like the
            // dragged bounds: right is left plus width, and center is left plus half the width.
            var sWidth = DesignerItemGeometry.Width(staticItem);
            var sHeight = DesignerItemGeometry.Height(staticItem);
            var sLeft = DesignerItemGeometry.Left(staticItem);
            var sRight = sLeft + sWidth;
            var sCenterX = sLeft + sWidth / 2.0;
            var sTop = DesignerItemGeometry.Top(staticItem);
            var sBottom = sTop + sHeight;
            var sCenterY = sTop + sHeight / 2.0;
            // A static point is matched at its NormalizedX and NormalizedY rather than at the
            // bounds computed here.
            var isStaticPoint = sWidth == 0 && sHeight == 0;

            // X-axis candidates
            foreach (var candidate in EmitXCandidates(
                context, staticItem,
                isPointItem, isStaticPoint, useEdgeSnap,
                dragLeft, dragRight, dragCenterX,
                sLeft, sRight, sCenterX))
            {
                yield return candidate;
            }

            // Y-axis candidates
            foreach (var candidate in EmitYCandidates(
                context, staticItem,
                isPointItem, isStaticPoint, useEdgeSnap,
                dragTop, dragBottom, dragCenterY,
                sTop, sBottom, sCenterY))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// The two point flags pick the branch. Every branch emits a center pairing, and edge pairings
    /// appear only with useEdgeSnap. Per static item on this axis, box to box gives five or one
    /// candidates, a mixed pair three or one, and point to point one.
    /// </summary>
    private static IEnumerable<SnapCandidate> EmitXCandidates(
        SnapContext context,
        IDesignerItem staticItem,
        bool isPointItem,
        bool isStaticPoint,
        bool useEdgeSnap,
        double dragLeft,
        double dragRight,
        double dragCenterX,
        double sLeft,
        double sRight,
        double sCenterX)
    {
        if (isPointItem)
        {
            var dragOriginX = context.DraggedX;

            if (isStaticPoint)
            {
                // Two points can only coincide, so this pairing gets ExactPoint priority and
                // ignores the edge setting.
                yield return MakeCandidate(dragOriginX, staticItem.NormalizedX, SnapAxis.X, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.Origin, SnapPriority.ExactPoint);
            }
            else
            {
                if (useEdgeSnap)
                {
                    // A dragged point may land on either edge of a box; this is reported as Origin
                    // to edge with Edge priority.
                    yield return MakeCandidate(dragOriginX, sLeft, SnapAxis.X, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.LeftEdge, SnapPriority.Edge);
                    yield return MakeCandidate(dragOriginX, sRight, SnapAxis.X, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.RightEdge, SnapPriority.Edge);
                }
                yield return MakeCandidate(dragOriginX, sCenterX, SnapAxis.X, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.CenterH, SnapPriority.Center);
            }
        }
        else if (isStaticPoint)
        {
            if (useEdgeSnap)
            {
                // The static point is the target for both dragged edges and the dragged center, so
                // a box can line up its left or right edge with it.
                yield return MakeCandidate(dragLeft, staticItem.NormalizedX, SnapAxis.X, context, staticItem.Id, SnapPointKind.LeftEdge, SnapPointKind.Origin, SnapPriority.Edge);
                yield return MakeCandidate(dragRight, staticItem.NormalizedX, SnapAxis.X, context, staticItem.Id, SnapPointKind.RightEdge, SnapPointKind.Origin, SnapPriority.Edge);
            }
            yield return MakeCandidate(dragCenterX, staticItem.NormalizedX, SnapAxis.X, context, staticItem.Id, SnapPointKind.CenterH, SnapPointKind.Origin, SnapPriority.Center);
        }
        else
        {
            if (useEdgeSnap)
            {
                // The four edge pairings include the crossed ones, left against right and right
                // against left, which let the dragged item sit flush beside the static one and not
                // only aligned with it.
                yield return MakeCandidate(dragLeft, sLeft, SnapAxis.X, context, staticItem.Id, SnapPointKind.LeftEdge, SnapPointKind.LeftEdge, SnapPriority.Edge);
                yield return MakeCandidate(dragLeft, sRight, SnapAxis.X, context, staticItem.Id, SnapPointKind.LeftEdge, SnapPointKind.RightEdge, SnapPriority.Edge);
                yield return MakeCandidate(dragRight, sLeft, SnapAxis.X, context, staticItem.Id, SnapPointKind.RightEdge, SnapPointKind.LeftEdge, SnapPriority.Edge);
                yield return MakeCandidate(dragRight, sRight, SnapAxis.X, context, staticItem.Id, SnapPointKind.RightEdge, SnapPointKind.RightEdge, SnapPriority.Edge);
            }
            // Centers pair only with centers, at Center priority.
            yield return MakeCandidate(dragCenterX, sCenterX, SnapAxis.X, context, staticItem.Id, SnapPointKind.CenterH, SnapPointKind.CenterH, SnapPriority.Center);
        }
    }

    /// <summary>
    /// Mirror of EmitXCandidates on the vertical axis: top, bottom and CenterV take the places of
    /// left, right and CenterH, with the same branches, priorities and counts.
    /// </summary>
    private static IEnumerable<SnapCandidate> EmitYCandidates(
        SnapContext context,
        IDesignerItem staticItem,
        bool isPointItem,
        bool isStaticPoint,
        bool useEdgeSnap,
        double dragTop,
        double dragBottom,
        double dragCenterY,
        double sTop,
        double sBottom,
        double sCenterY)
    {
        if (isPointItem)
        {
            var dragOriginY = context.DraggedY;

            if (isStaticPoint)
            {
                yield return MakeCandidate(dragOriginY, staticItem.NormalizedY, SnapAxis.Y, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.Origin, SnapPriority.ExactPoint);
            }
            else
            {
                if (useEdgeSnap)
                {
                    yield return MakeCandidate(dragOriginY, sTop, SnapAxis.Y, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.TopEdge, SnapPriority.Edge);
                    yield return MakeCandidate(dragOriginY, sBottom, SnapAxis.Y, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.BottomEdge, SnapPriority.Edge);
                }
                yield return MakeCandidate(dragOriginY, sCenterY, SnapAxis.Y, context, staticItem.Id, SnapPointKind.Origin, SnapPointKind.CenterV, SnapPriority.Center);
            }
        }
        else if (isStaticPoint)
        {
            if (useEdgeSnap)
            {
                yield return MakeCandidate(dragTop, staticItem.NormalizedY, SnapAxis.Y, context, staticItem.Id, SnapPointKind.TopEdge, SnapPointKind.Origin, SnapPriority.Edge);
                yield return MakeCandidate(dragBottom, staticItem.NormalizedY, SnapAxis.Y, context, staticItem.Id, SnapPointKind.BottomEdge, SnapPointKind.Origin, SnapPriority.Edge);
            }
            yield return MakeCandidate(dragCenterY, staticItem.NormalizedY, SnapAxis.Y, context, staticItem.Id, SnapPointKind.CenterV, SnapPointKind.Origin, SnapPriority.Center);
        }
        else
        {
            if (useEdgeSnap)
            {
                // The crossed top-to-bottom and bottom-to-top pairings let the dragged item stack
                // directly above or below the static one.
                yield return MakeCandidate(dragTop, sTop, SnapAxis.Y, context, staticItem.Id, SnapPointKind.TopEdge, SnapPointKind.TopEdge, SnapPriority.Edge);
                yield return MakeCandidate(dragTop, sBottom, SnapAxis.Y, context, staticItem.Id, SnapPointKind.TopEdge, SnapPointKind.BottomEdge, SnapPriority.Edge);
                yield return MakeCandidate(dragBottom, sTop, SnapAxis.Y, context, staticItem.Id, SnapPointKind.BottomEdge, SnapPointKind.TopEdge, SnapPriority.Edge);
                yield return MakeCandidate(dragBottom, sBottom, SnapAxis.Y, context, staticItem.Id, SnapPointKind.BottomEdge, SnapPointKind.BottomEdge, SnapPriority.Edge);
            }
            yield return MakeCandidate(dragCenterY, sCenterY, SnapAxis.Y, context, staticItem.Id, SnapPointKind.CenterV, SnapPointKind.CenterV, SnapPriority.Center);
        }
    }

    private static SnapCandidate MakeCandidate(
        double dragPoint,
        double targetPoint,
        SnapAxis axis,
        SnapContext context,
        string targetId,
        SnapPointKind fromKind,
        SnapPointKind toKind,
        SnapPriority priority)
    {
        var axisPixels = axis == SnapAxis.X ? context.CanvasWidth : context.CanvasHeight;
        // The normalized gap is scaled by the axis's canvas size and zoom: a dragged left edge at
        // 0.35 against a static right edge at 0.36, on a 1000-pixel canvas at zoom 2, is 20
        // pixels.
        var distance = System.Math.Abs(dragPoint - targetPoint) * axisPixels * context.Zoom;

        // The recorded position is the static feature's, not the dragged one's, and the priority
        // and both point kinds are passed through unchanged.
        return new SnapCandidate(targetPoint, axis, priority, distance, targetId, fromKind, toKind);
    }
}
