/*
 * Offers snap targets that would center the dragged item in the gap between two neighboring static
 * items, leaving equal space on both sides. It runs only with edge snap on, for a dragged item
 * that has size, and needs at least two sized, non-dragged scene items. For each axis it keeps up
 * to MaxNearestItems items whose centers are closest to the drag center, sorts them by center and
 * tests each consecutive pair whose gap contains the drag center. Each fitting pair yields a
 * center target and its pixel distance, tagged with both items' ids.
 */
namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Snap candidates where the dragged item finishes equidistant between
/// two neighboring items along an axis.
/// </summary>
public sealed class EqualSpacingSnapProvider : ISnapProvider
{
    /// <summary>
    /// Caps the items examined per axis, so at most nine adjacent pairs are tested on each axis.
    /// </summary>
    private const int MaxNearestItems = 10;

    public IEnumerable<SnapCandidate> GatherCandidates(SnapContext context)
    {
        if (!context.Profile.UseEdgeSnap)
        {
            yield break;
        }

        // A zero-size dragged item is skipped because a point has no extent to space.
        if (context.DraggedWidth == 0 && context.DraggedHeight == 0)
        {
            yield break; // point items can't have spacing measured
        }

        double dragLeft    = context.DraggedX - context.OriginX * context.DraggedWidth;
        double dragCenterX = dragLeft + context.DraggedWidth / 2.0;

        double dragTop      = context.DraggedY - context.OriginY * context.DraggedHeight;
        double dragCenterY  = dragTop + context.DraggedHeight / 2.0;

        // Gather all static items once
        var statics = CollectStaticItems(context);

        if (statics.Count < 2)
        {
            yield break; // need at least 2 items for a meaningful spacing gap
        }

        // X axis: take the items nearest to the drag center and check each
        //          adjacent pair (sorted by center) that surrounds the drag center
        var nearestByX = GetNearestByAxis(statics, dragCenterX, horizontal: true);
        // Sorting by center makes consecutive entries neighbors along the axis; only these
        // adjacent pairs are considered.
        nearestByX.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));

        for (int i = 0; i < nearestByX.Count - 1; i++)
        {
            var left  = nearestByX[i];
            var right = nearestByX[i + 1];

            // The drag center must lie strictly inside the gap between the left item's right edge
            // and the right item's left edge.
            if (dragCenterX <= left.Right || dragCenterX >= right.Left)
            {
                continue; // drag center is not between these items
            }

            double gap = right.Left - left.Right;
            double halfDragWidth = context.DraggedWidth / 2.0;
            // Space left over once the dragged item fits in the gap; zero or less means it cannot
            // fit with spacing on both sides.
            double targetTotalWidth = gap - context.DraggedWidth;

            if (targetTotalWidth <= 0)
            {
                continue; // items overlap or are too close
            }

            double spacing = targetTotalWidth / 2.0;
            // E.g. left.Right 0.2, right.Left 0.6, width 0.1: gap 0.4, leftover 0.3, spacing 0.15,
            // target center 0.2 + 0.15 + 0.05 = 0.4, the middle of the gap.
            double targetCenterX = left.Right + spacing + halfDragWidth;
            double distancePixels = Math.Abs(dragCenterX - targetCenterX) * context.CanvasWidth * context.Zoom;

            yield return new SnapCandidate(
                targetCenterX,
                SnapAxis.X,
                SnapPriority.EqualSpacing,
                distancePixels,
                $"{left.Id}+{right.Id}",
                SnapPointKind.CenterH,
                SnapPointKind.CenterH);
        }

        // Y axis
        var nearestByY = GetNearestByAxis(statics, dragCenterY, horizontal: false);
        // The Y pass repeats the X logic with tops, bottoms and heights, using above and below
        // items.
        nearestByY.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));

        for (int i = 0; i < nearestByY.Count - 1; i++)
        {
            var above = nearestByY[i];
            var below = nearestByY[i + 1];

            if (dragCenterY <= above.Bottom || dragCenterY >= below.Top)
            {
                continue;
            }

            double gap = below.Top - above.Bottom;
            double halfDragHeight = context.DraggedHeight / 2.0;
            double targetTotalHeight = gap - context.DraggedHeight;

            if (targetTotalHeight <= 0)
            {
                continue;
            }

            double spacing = targetTotalHeight / 2.0;
            double targetCenterY = above.Bottom + spacing + halfDragHeight;
            double distancePixels = Math.Abs(dragCenterY - targetCenterY) * context.CanvasHeight * context.Zoom;

            yield return new SnapCandidate(
                targetCenterY,
                SnapAxis.Y,
                SnapPriority.EqualSpacing,
                distancePixels,
                $"{above.Id}+{below.Id}",
                SnapPointKind.CenterV,
                SnapPointKind.CenterV);
        }
    }

    /// <summary>
    /// Collects every non-dragged item with nonzero size, precomputing edges and centers so both
    /// axis passes reuse them.
    /// </summary>
    private static List<StaticItemEdges> CollectStaticItems(SnapContext context)
    {
        var result = new List<StaticItemEdges>();

        foreach (var item in context.Scene.Items)
        {
            if (context.DraggedIds.Contains(item.Id))
            {
                continue;
            }

            double width  = DesignerItemGeometry.Width(item);
            double height = DesignerItemGeometry.Height(item);

            if (width == 0 && height == 0)
            {
                continue; // skip point-only items for spacing
            }

            double left   = DesignerItemGeometry.Left(item);
            double top    = DesignerItemGeometry.Top(item);
            double right  = left + width;
            double bottom = top + height;

            result.Add(new StaticItemEdges(
                item.Id,
                left,
                right,
                top,
                bottom,
                left + width / 2.0,
                top + height / 2.0));
        }

        return result;
    }

    /// <summary>
    /// Selects items by center distance along one axis only, so items far away on the other axis
    /// can still be paired.
    /// </summary>
    private static List<StaticItemEdges> GetNearestByAxis(
        List<StaticItemEdges> items, double draggedAxisCenter, bool horizontal)
    {
        // If very few items, just return all
        if (items.Count <= MaxNearestItems)
        {
            // A new list is returned so the caller's sort does not reorder the shared statics list
            // used by the other axis.
            return new List<StaticItemEdges>(items);
        }

        // Compute distance from each item's center to the drag's center,
        // pick the closest MaxNearestItems
        var withDistance = new List<(double Distance, StaticItemEdges Item)>(items.Count);

        foreach (var item in items)
        {
            double itemCenter = horizontal ? item.CenterX : item.CenterY;
            double dist = Math.Abs(itemCenter - draggedAxisCenter);
            withDistance.Add((dist, item));
        }

        withDistance.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        var result = new List<StaticItemEdges>(MaxNearestItems);
        // Safe to take exactly MaxNearestItems entries because this branch runs only when the list
        // holds more than that.
        for (int i = 0; i < MaxNearestItems; i++)
        {
            result.Add(withDistance[i].Item);
        }

        return result;
    }

    /// <summary>Pre-computed edges for a static item.</summary>
    private readonly record struct StaticItemEdges(
        string Id,
        double Left,
        double Right,
        double Top,
        double Bottom,
        double CenterX,
        double CenterY);
}
