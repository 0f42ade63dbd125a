/*
 * Produces candidates that align the dragged item with every guide line in the scene. Each guide's
 * orientation picks the axis. A horizontal guide fixes a Y position and is matched against top,
 * bottom and vertical center; any other orientation is matched on X against left, right and
 * horizontal center. The dragged bounds are computed once per call and passed to both per-guide
 * emitters, and MakeCandidate records the guide position itself with a screen-pixel distance. No
 * guide is filtered by distance or position, so each guide yields one or three candidates, in
 * guide order.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Emits guide-line snap candidates for the current drag frame.
/// </summary>
public sealed class GuideSnapProvider : ISnapProvider
{
    public IEnumerable<SnapCandidate> GatherCandidates(SnapContext context)
    {
        var guides = context.Scene.Guides;
        // With no guides there is nothing to pair with, so the bound calculations below are
        // skipped.
        if (guides.Count == 0)
        {
            yield break;
        }

        // Same point rule as the grid: both dimensions must be zero for the anchor alone to be
        // used.
        var isPointItem = context.DraggedWidth == 0 && context.DraggedHeight == 0;
        var useEdgeSnap = context.Profile.UseEdgeSnap;

        // Bounds come from the anchor and its origin fraction: DraggedX 0.3, OriginX 1 and width
        // 0.1 put the right edge at 0.3 and the left at 0.2.
        var dragLeft = context.DraggedX - context.OriginX * context.DraggedWidth;
        var dragRight = dragLeft + context.DraggedWidth;
        var dragCenterX = dragLeft + context.DraggedWidth / 2.0;

        var dragTop = context.DraggedY - context.OriginY * context.DraggedHeight;
        var dragBottom = dragTop + context.DraggedHeight;
        var dragCenterY = dragTop + context.DraggedHeight / 2.0;

        foreach (var guide in guides)
        {
            // A horizontal guide lies at a fixed height, so it constrains the Y axis.
            if (guide.Orientation.ToOrientation() == Orientation.Horizontal)
            {
                foreach (var candidate in EmitYCandidatesForGuide(
                    context, guide, isPointItem, useEdgeSnap,
                    dragTop, dragBottom, dragCenterY))
                {
                    yield return candidate;
                }
            }
            else
            {
                foreach (var candidate in EmitXCandidatesForGuide(
                    context, guide, isPointItem, useEdgeSnap,
                    dragLeft, dragRight, dragCenterX))
                {
                    yield return candidate;
                }
            }
        }
    }

    private static IEnumerable<SnapCandidate> EmitXCandidatesForGuide(
        SnapContext context,
        GuideDefinition guide,
        bool isPointItem,
        bool useEdgeSnap,
        double dragLeft,
        double dragRight,
        double dragCenterX)
    {
        var guidePos = guide.Position;

        if (isPointItem)
        {
            // A point item offers only its anchor, giving one candidate per guide.
            yield return MakeCandidate(context.DraggedX, guidePos, SnapAxis.X, context, guide.Id, SnapPointKind.Origin);
        }
        else
        {
            if (useEdgeSnap)
            {
                // With edge snapping on, each guide contributes three X candidates in the order
                // left, right, center.
                yield return MakeCandidate(dragLeft, guidePos, SnapAxis.X, context, guide.Id, SnapPointKind.LeftEdge);
                yield return MakeCandidate(dragRight, guidePos, SnapAxis.X, context, guide.Id, SnapPointKind.RightEdge);
            }

            yield return MakeCandidate(dragCenterX, guidePos, SnapAxis.X, context, guide.Id, SnapPointKind.CenterH);
        }
    }

    private static IEnumerable<SnapCandidate> EmitYCandidatesForGuide(
        SnapContext context,
        GuideDefinition guide,
        bool isPointItem,
        bool useEdgeSnap,
        double dragTop,
        double dragBottom,
        double dragCenterY)
    {
        var guidePos = guide.Position;

        if (isPointItem)
        {
            yield return MakeCandidate(context.DraggedY, guidePos, SnapAxis.Y, context, guide.Id, SnapPointKind.Origin);
        }
        else
        {
            if (useEdgeSnap)
            {
                yield return MakeCandidate(dragTop, guidePos, SnapAxis.Y, context, guide.Id, SnapPointKind.TopEdge);
                yield return MakeCandidate(dragBottom, guidePos, SnapAxis.Y, context, guide.Id, SnapPointKind.BottomEdge);
            }

            yield return MakeCandidate(dragCenterY, guidePos, SnapAxis.Y, context, guide.Id, SnapPointKind.CenterV);
        }
    }

    private static SnapCandidate MakeCandidate(
        double dragPoint,
        double guidePosition,
        SnapAxis axis,
        SnapContext context,
        string guideId,
        SnapPointKind fromKind)
    {
        var axisPixels = axis == SnapAxis.X ? context.CanvasWidth : context.CanvasHeight;
        // The gap is scaled to screen pixels: a gap of 0.02 on an 800-pixel-high canvas at zoom
        // 1.5 is 24 pixels.
        var distance = System.Math.Abs(dragPoint - guidePosition) * axisPixels * context.Zoom;

        // The guide id goes into TargetId to identify which guide the candidate belongs to, and
        // Guide priority marks its tier.
        return new SnapCandidate(guidePosition, axis, SnapPriority.Guide, distance, guideId, fromKind, SnapPointKind.GuideLine);
    }
}
