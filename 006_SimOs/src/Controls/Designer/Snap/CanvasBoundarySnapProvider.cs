/*
 * Produces snap candidates that pull a dragged item toward the canvas's left, right and top,
 * bottom edges and its two midlines, all in normalized coordinates where 0 and 1 are the canvas
 * extents. For each axis it works out the dragged item's edges and center from its anchor position
 * and origin fraction, pairs each with every target, and MakeCandidate turns each pairing's gap
 * into screen pixels. When the profile's UseEdgeSnap is off only centers are paired, and a
 * zero-size item offers its anchor position instead. Candidates are yielded lazily and the caller
 * chooses among them.
 */
namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Snap candidates for canvas boundaries and center.
/// </summary>
public sealed class CanvasBoundarySnapProvider : ISnapProvider
{
    /// <summary>
    /// Targets are fractions of the canvas width: 0 is the left edge, 0.5 the horizontal center, 1
    /// the right edge.
    /// </summary>
    private static readonly (double Target, SnapPointKind TargetKind)[] XTargets =
    {
        (0.0, SnapPointKind.CanvasLeft),
        (0.5, SnapPointKind.CanvasCenterH),
        (1.0, SnapPointKind.CanvasRight),
    };

    /// <summary>
    /// Same fractions applied to the canvas height, from top (0) through center to bottom (1).
    /// </summary>
    private static readonly (double Target, SnapPointKind TargetKind)[] YTargets =
    {
        (0.0, SnapPointKind.CanvasTop),
        (0.5, SnapPointKind.CanvasCenterV),
        (1.0, SnapPointKind.CanvasBottom),
    };

    public IEnumerable<SnapCandidate> GatherCandidates(SnapContext context)
    {
        // An item with zero width and zero height has no edges, so its anchor position is matched
        // as a single Origin point.
        bool isPointItem = context.DraggedWidth == 0 && context.DraggedHeight == 0;

        if (context.Profile.UseEdgeSnap)
        {
            // The origin fraction places the anchor inside the item; e.g. DraggedX 0.4, OriginX
            // 0.5 and width 0.2 give left 0.3, right 0.5 and center 0.4.
            double dragLeft   = context.DraggedX - context.OriginX * context.DraggedWidth;
            double dragRight  = dragLeft + context.DraggedWidth;
            double dragCenterX = dragLeft + context.DraggedWidth / 2.0;

            // With edge snap on, a sized item yields three candidates per target (nine on X), and
            // a point item yields one.
            foreach (var (target, toKind) in XTargets)
            {
                if (isPointItem)
                {
                    yield return MakeCandidate(context.DraggedX, target, SnapAxis.X, context,
                        SnapPointKind.Origin, toKind);
                }
                else
                {
                    yield return MakeCandidate(dragLeft,   target, SnapAxis.X, context, SnapPointKind.LeftEdge,  toKind);
                    yield return MakeCandidate(dragRight,  target, SnapAxis.X, context, SnapPointKind.RightEdge, toKind);
                    yield return MakeCandidate(dragCenterX, target, SnapAxis.X, context, SnapPointKind.CenterH,  toKind);
                }
            }
        }
        else
        {
            foreach (var (target, toKind) in XTargets)
            {
                if (isPointItem)
                {
                    yield return MakeCandidate(context.DraggedX, target, SnapAxis.X, context,
                        SnapPointKind.Origin, toKind);
                }
                else
                {
                    // Only the center is needed here, so the right edge is not computed; this
                    // gives three candidates on X.
                    double dragLeft    = context.DraggedX - context.OriginX * context.DraggedWidth;
                    double dragCenterX = dragLeft + context.DraggedWidth / 2.0;
                    yield return MakeCandidate(dragCenterX, target, SnapAxis.X, context, SnapPointKind.CenterH, toKind);
                }
            }
        }

        // The Y axis repeats the X logic using heights, OriginY and the vertical targets.
        if (context.Profile.UseEdgeSnap)
        {
            double dragTop    = context.DraggedY - context.OriginY * context.DraggedHeight;
            double dragBottom = dragTop + context.DraggedHeight;
            double dragCenterY = dragTop + context.DraggedHeight / 2.0;

            foreach (var (target, toKind) in YTargets)
            {
                if (isPointItem)
                {
                    yield return MakeCandidate(context.DraggedY, target, SnapAxis.Y, context,
                        SnapPointKind.Origin, toKind);
                }
                else
                {
                    yield return MakeCandidate(dragTop,     target, SnapAxis.Y, context, SnapPointKind.TopEdge,   toKind);
                    yield return MakeCandidate(dragBottom,  target, SnapAxis.Y, context, SnapPointKind.BottomEdge, toKind);
                    yield return MakeCandidate(dragCenterY, target, SnapAxis.Y, context, SnapPointKind.CenterV,   toKind);
                }
            }
        }
        else
        {
            foreach (var (target, toKind) in YTargets)
            {
                if (isPointItem)
                {
                    yield return MakeCandidate(context.DraggedY, target, SnapAxis.Y, context,
                        SnapPointKind.Origin, toKind);
                }
                else
                {
                    double dragTop     = context.DraggedY - context.OriginY * context.DraggedHeight;
                    double dragCenterY = dragTop + context.DraggedHeight / 2.0;
                    yield return MakeCandidate(dragCenterY, target, SnapAxis.Y, context, SnapPointKind.CenterV, toKind);
                }
            }
        }
    }

    /// <summary>
    /// Builds one candidate whose snap position is the canvas target itself, not the dragged point,
    /// so applying it moves the chosen point onto the edge or midline.
    /// </summary>
    private static SnapCandidate MakeCandidate(
        double dragPoint, double targetPosition,
        SnapAxis axis, SnapContext context,
        SnapPointKind fromKind, SnapPointKind toKind)
    {
        double dimension = axis == SnapAxis.X ? context.CanvasWidth : context.CanvasHeight;
        // Normalized gap scaled by canvas size and zoom; e.g. point 0.3, target 0.0, width 800,
        // zoom 1.5 gives 0.3 × 800 × 1.5 = 360 pixels.
        double distancePixels = Math.Abs(dragPoint - targetPosition) * dimension * context.Zoom;

        return new SnapCandidate(
            targetPosition,
            axis,
            SnapPriority.CanvasBoundary,
            distancePixels,
            string.Empty,
            fromKind,
            toKind);
    }
}
