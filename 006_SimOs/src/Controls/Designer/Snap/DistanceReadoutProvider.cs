/*
 * Measures the gap between the dragged selection and the nearest non-dragged scene item on each of
 * its four sides, for on-canvas distance readouts. Dragged bounds come from the anchor and origin
 * fraction; scene item bounds come from DesignerItemGeometry, with zero-size items collapsed to
 * their position. One pass over the scene keeps, for each side, the item whose facing edge is
 * closest, requiring overlap on the perpendicular axis unless either side is a point. At most four
 * readouts are then yielded, each dropped if its gap is over half the canvas. ComputePerpendicular
 * decides where across the gap each readout line is placed.
 */
namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Immutable gap measurement between two items along an axis.
/// </summary>
public record DistanceReadout(
    double StartNormalized,
    double EndNormalized,
    SnapAxis Axis,
    double DistancePixels,
    string TargetId,
    double PerpNormalized);

/// <summary>
/// Computes distance readouts to the nearest neighbors on each side.
/// </summary>
public sealed class DistanceReadoutProvider : IDistanceReadoutProvider
{
    /// <summary>
    /// Gaps wider than half the canvas in normalized units are not reported; e.g. a 0.6 gap yields
    /// nothing for that side.
    /// </summary>
    private const double MaxDistanceNormalized = 0.5;

    public IEnumerable<DistanceReadout> GatherReadouts(SnapContext context)
    {
        // A zero-width, zero-height dragged item is treated as a point and may measure against
        // items with no perpendicular overlap.
        bool isPointItem = context.DraggedWidth == 0 && context.DraggedHeight == 0;

        double dragLeft   = context.DraggedX - context.OriginX * context.DraggedWidth;
        double dragRight  = dragLeft + context.DraggedWidth;
        double dragTop    = context.DraggedY - context.OriginY * context.DraggedHeight;
        double dragBottom = dragTop + context.DraggedHeight;

        if (isPointItem)
        {
            // Synthesize a degenerate line spanning the same normalized value
            dragLeft   = context.DraggedX;
            // All four bounds collapse onto the anchor, so gaps are measured from the point
            // itself.
            dragRight  = context.DraggedX;
            dragTop    = context.DraggedY;
            dragBottom = context.DraggedY;
        }

        // Find the best (closest) item on each side
        double leftBestEdge   = double.NegativeInfinity;
        // Left and top bests start at negative infinity and right and bottom at positive infinity
        // so the first qualifying item always wins; the found flags record whether any item
        // qualified.
        double leftBestPerp   = 0;
        string leftBestId     = string.Empty;
        bool   foundLeft      = false;

        double rightBestEdge  = double.PositiveInfinity;
        double rightBestPerp  = 0;
        string rightBestId    = string.Empty;
        bool   foundRight     = false;

        double topBestEdge    = double.NegativeInfinity;
        double topBestPerp    = 0;
        string topBestId      = string.Empty;
        bool   foundTop       = false;

        double bottomBestEdge = double.PositiveInfinity;
        double bottomBestPerp = 0;
        string bottomBestId   = string.Empty;
        bool   foundBottom    = false;

        foreach (var item in context.Scene.Items)
        {
            // Dragged items are excluded so the selection never measures a gap to itself.
            if (context.DraggedIds.Contains(item.Id))
            {
                continue; // skip dragged items
            }

            double itemWidth = DesignerItemGeometry.Width(item);
            double itemHeight = DesignerItemGeometry.Height(item);

            double itemLeft   = DesignerItemGeometry.Left(item);
            double itemRight  = itemLeft + itemWidth;
            double itemTop    = DesignerItemGeometry.Top(item);
            double itemBottom = itemTop + itemHeight;

            // Static point items use their raw normalized position for all four bounds instead of
            // geometry-derived edges.
            bool isStaticPoint = itemWidth == 0 && itemHeight == 0;
            if (isStaticPoint)
            {
                // Point items don't have edges; use their position directly
                itemLeft   = item.NormalizedX;
                itemRight  = item.NormalizedX;
                itemTop    = item.NormalizedY;
                itemBottom = item.NormalizedY;
            }

            // --- Left side: item is entirely to the left of the dragged element ---
            if (itemRight <= dragLeft)
            {
                // Perpendicular overlap check along Y
                double overlapMin = Math.Max(itemTop, dragTop);
                // Overlap must be strictly positive; e.g. an item spanning Y 0.1 to 0.3 beside a
                // drag spanning 0.3 to 0.5 only touches and is rejected unless a point is
                // involved.
                double overlapMax = Math.Min(itemBottom, dragBottom);
                bool hasPerpOverlap = overlapMax > overlapMin;

                // Point items always qualify (no overlap restriction)
                if (hasPerpOverlap || isPointItem || isStaticPoint)
                {
                    // Among items on the left, the largest right edge is the closest; on a tie the
                    // first item scanned is kept.
                    if (itemRight > leftBestEdge)
                    {
                        leftBestEdge = itemRight;
                        // Horizontal readouts are placed along the Y axis, so the Y spans and Y
                        // overlap are passed.
                        leftBestPerp = ComputePerpendicular(dragTop, dragBottom, itemTop,
                            isPointItem, isStaticPoint, overlapMin, overlapMax);
                        leftBestId = item.Id;
                        foundLeft = true;
                    }
                }
            }

            // --- Right side: item is entirely to the right of the dragged element ---
            if (itemLeft >= dragRight)
            {
                double overlapMin = Math.Max(itemTop, dragTop);
                double overlapMax = Math.Min(itemBottom, dragBottom);
                bool hasPerpOverlap = overlapMax > overlapMin;

                if (hasPerpOverlap || isPointItem || isStaticPoint)
                {
                    // On the right the smallest left edge is the closest.
                    if (itemLeft < rightBestEdge)
                    {
                        rightBestEdge = itemLeft;
                        rightBestPerp = ComputePerpendicular(dragTop, dragBottom, itemTop,
                            isPointItem, isStaticPoint, overlapMin, overlapMax);
                        rightBestId = item.Id;
                        foundRight = true;
                    }
                }
            }

            // --- Top side: item is entirely above the dragged element ---
            if (itemBottom <= dragTop)
            {
                // Top and bottom readouts are vertical lines, so overlap is tested along X.
                double overlapMin = Math.Max(itemLeft, dragLeft);
                double overlapMax = Math.Min(itemRight, dragRight);
                bool hasPerpOverlap = overlapMax > overlapMin;

                if (hasPerpOverlap || isPointItem || isStaticPoint)
                {
                    // The largest bottom edge above the drag is the nearest one.
                    if (itemBottom > topBestEdge)
                    {
                        topBestEdge = itemBottom;
                        topBestPerp = ComputePerpendicular(dragLeft, dragRight, itemLeft,
                            isPointItem, isStaticPoint, overlapMin, overlapMax);
                        topBestId = item.Id;
                        foundTop = true;
                    }
                }
            }

            // --- Bottom side: item is entirely below the dragged element ---
            if (itemTop >= dragBottom)
            {
                double overlapMin = Math.Max(itemLeft, dragLeft);
                double overlapMax = Math.Min(itemRight, dragRight);
                bool hasPerpOverlap = overlapMax > overlapMin;

                if (hasPerpOverlap || isPointItem || isStaticPoint)
                {
                    // The smallest top edge below the drag is the nearest one.
                    if (itemTop < bottomBestEdge)
                    {
                        bottomBestEdge = itemTop;
                        bottomBestPerp = ComputePerpendicular(dragLeft, dragRight, itemLeft,
                            isPointItem, isStaticPoint, overlapMin, overlapMax);
                        bottomBestId = item.Id;
                        foundBottom = true;
                    }
                }
            }
        }

        // Build distance measurements only for the closest items

        // Left distance
        if (foundLeft)
        {
            // Never negative, because the item qualified only when its right edge is at or before
            // dragLeft; zero when touching.
            double distance = dragLeft - leftBestEdge;
            if (distance <= MaxDistanceNormalized)
            {
                yield return new DistanceReadout(
                    StartNormalized: leftBestEdge,
                    EndNormalized: dragLeft,
                    Axis: SnapAxis.X,
                    DistancePixels: distance * context.CanvasWidth * context.Zoom,
                    TargetId: leftBestId,
                    PerpNormalized: leftBestPerp);
            }
        }

        // Right distance
        if (foundRight)
        {
            // Start and end always run from lower to higher coordinate, so the dragged edge is the
            // start here and the end on the left side.
            double distance = rightBestEdge - dragRight;
            if (distance <= MaxDistanceNormalized)
            {
                yield return new DistanceReadout(
                    StartNormalized: dragRight,
                    EndNormalized: rightBestEdge,
                    Axis: SnapAxis.X,
                    DistancePixels: distance * context.CanvasWidth * context.Zoom,
                    TargetId: rightBestId,
                    PerpNormalized: rightBestPerp);
            }
        }

        // Top distance
        if (foundTop)
        {
            double distance = dragTop - topBestEdge;
            if (distance <= MaxDistanceNormalized)
            {
                yield return new DistanceReadout(
                    StartNormalized: topBestEdge,
                    EndNormalized: dragTop,
                    Axis: SnapAxis.Y,
                    DistancePixels: distance * context.CanvasHeight * context.Zoom,
                    TargetId: topBestId,
                    PerpNormalized: topBestPerp);
            }
        }

        // Bottom distance
        if (foundBottom)
        {
            double distance = bottomBestEdge - dragBottom;
            if (distance <= MaxDistanceNormalized)
            {
                yield return new DistanceReadout(
                    StartNormalized: dragBottom,
                    EndNormalized: bottomBestEdge,
                    Axis: SnapAxis.Y,
                    DistancePixels: distance * context.CanvasHeight * context.Zoom,
                    TargetId: bottomBestId,
                    PerpNormalized: bottomBestPerp);
            }
        }
    }

    /// <summary>
    /// Picks the cross-axis coordinate for a readout line. A dragged point uses the midpoint of its
    /// own span, which equals its coordinate. A static point is clamped into the dragged span; e.g.
    /// 0.8 against span 0.2 to 0.6 gives 0.6. Otherwise the midpoint of the overlap is used; e.g.
    /// overlap 0.3 to 0.5 gives 0.4.
    /// </summary>
    private static double ComputePerpendicular(
        double dragMin, double dragMax,
        double staticPoint,
        bool isPointItem, bool isStaticPoint,
        double overlapMin, double overlapMax)
    {
        // The dragged-point case is checked first, so it wins when both items are points.
        if (isPointItem)
        {
            return (dragMin + dragMax) / 2.0;
        }
        if (isStaticPoint)
        {
            return Math.Clamp(staticPoint, dragMin, dragMax);
        }
        return (overlapMin + overlapMax) / 2.0;
    }
}
