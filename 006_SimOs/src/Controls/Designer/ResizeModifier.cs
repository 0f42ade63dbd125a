using System;

namespace SimOs.Controls.Designer;

/// <summary>
/// Static helpers for modifier-key behavior during resize operations:
/// Alt+resize (center) and Shift+resize (proportional) support.
/// </summary>
internal static class ResizeModifierHelper
{
    /// <summary>
    /// When Alt is held during resize, anchor at center. The delta applied to
    /// one edge is mirrored onto the opposite edge, so corners and edges
    /// expand/contract around the center point.
    /// </summary>
    public static (double left, double top, double right, double bottom) ApplyCenterAnchor(
        double newLeft, double newTop, double newRight, double newBottom,
        double origLeft, double origTop, double origRight, double origBottom)
    {
        // Delta from original to proposed
        var dLeft = newLeft - origLeft;
        var dTop = newTop - origTop;
        var dRight = newRight - origRight;
        var dBottom = newBottom - origBottom;

        // Mirror the delta so opposite edges track the drag
        var centeredLeft = origLeft + dLeft - dRight;
        var centeredTop = origTop + dTop - dBottom;
        var centeredRight = origRight + dRight - dLeft;
        var centeredBottom = origBottom + dBottom - dTop;

        return (centeredLeft, centeredTop, centeredRight, centeredBottom);
    }

    /// <summary>
    /// Compute the resolved rect after applying modifier keys to a raw
    /// proposed rect during resize. Handles aspect ratio lock, center
    /// anchor, bounds and minimum size.
    /// </summary>
    public static ResizeSolution SolveResize(
        double proposedLeft, double proposedTop, double proposedRight, double proposedBottom,
        double origLeft, double origTop, double origRight, double origBottom,
        ResizeDirection direction,
        double aspect,
        bool fromCenter,
        double minWidth, double minHeight)
    {
        // Only the horizontal side is recorded here; the vertical sides are tested by direction
        // again below.
        var movesLow = direction is ResizeDirection.Left or ResizeDirection.TopLeft or ResizeDirection.BottomLeft;
        var movesHigh = direction is ResizeDirection.Right or ResizeDirection.TopRight or ResizeDirection.BottomRight;
        var movesX = movesLow || movesHigh;
        var movesY = direction is ResizeDirection.Top or ResizeDirection.TopLeft or ResizeDirection.TopRight ||
                     direction is ResizeDirection.Bottom or ResizeDirection.BottomLeft or ResizeDirection.BottomRight;
        var movesXAndY = movesX && movesY;

        // Step 1: center anchor (Alt pressed during resize).
        var (cLeft, cTop, cRight, cBottom) = fromCenter
            ? ApplyCenterAnchor(proposedLeft, proposedTop, proposedRight, proposedBottom,
                origLeft, origTop, origRight, origBottom)
            : (proposedLeft, proposedTop, proposedRight, proposedBottom);

        // A zero or negative aspect means no lock, so width and height resolve independently.
        if (aspect <= 0)
        {
            // Step 2 (unlocked): each axis moves independently, clamped to
            // the 0..1 bounds and the minimum shape size.
            var (left, right) = SolveFreeAxis(cLeft, cRight, origLeft, origRight,
                movesLow, movesHigh, fromCenter, minWidth);
            var (top, bottom) = SolveFreeAxis(cTop, cBottom, origTop, origBottom,
                direction is ResizeDirection.Top or ResizeDirection.TopLeft or ResizeDirection.TopRight,
                direction is ResizeDirection.Bottom or ResizeDirection.BottomLeft or ResizeDirection.BottomRight,
                fromCenter, minHeight);
            // Clamped is reported only for an axis the handle actually moves; the tolerance
            // ignores floating-point noise.
            var clampedX = movesX && (Math.Abs(left - cLeft) > 0.000000001 || Math.Abs(right - cRight) > 0.000000001);
            var clampedY = movesY && (Math.Abs(top - cTop) > 0.000000001 || Math.Abs(bottom - cBottom) > 0.000000001);
            return new ResizeSolution(left, top, right, bottom, clampedX || clampedY);
        }

        // Step 2 (locked): the original size fixes the aspect ratio; the
        // proposed rect only yields a uniform scale around a pivot.
        var originalWidth = origRight - origLeft;
        var originalHeight = origBottom - origTop;
        var proposedWidth = cRight - cLeft;
        var proposedHeight = cBottom - cTop;
        double proposedScale;
        // For a corner drag the axis that changed more drives the scale, so the rect follows the
        // dominant mouse motion.
        if (movesXAndY)
        {
            var widthChange = Math.Abs(proposedWidth - originalWidth);
            var heightChange = Math.Abs(proposedHeight - originalHeight);
            proposedScale = widthChange >= heightChange
                ? proposedWidth / originalWidth
                : proposedHeight / originalHeight;
        }
        else if (movesX)
        {
            proposedScale = proposedWidth / originalWidth;
        }
        else
        {
            proposedScale = proposedHeight / originalHeight;
        }

        // With center anchoring the pivot stays at the original center and both sides scale by
        // half each.
        var localPivotX = (origLeft + origRight) / 2.0;
        var localPivotY = (origTop + origBottom) / 2.0;
        double pivotLeftFactor = 0.5, pivotRightFactor = 0.5, pivotTopFactor = 0.5, pivotBottomFactor = 0.5;
        if (!fromCenter)
        {
            // Without center anchoring the edge opposite the dragged handle is the fixed pivot,
            // carrying the full scale on the moving side.
            if (movesHigh)
            {
                localPivotX = origLeft;
                pivotLeftFactor = 0.0;
                pivotRightFactor = 1.0;
            }
            else if (movesLow)
            {
                localPivotX = origRight;
                pivotLeftFactor = 1.0;
                pivotRightFactor = 0.0;
            }
            if (direction is ResizeDirection.Bottom or ResizeDirection.BottomLeft or ResizeDirection.BottomRight)
            {
                localPivotY = origTop;
                pivotTopFactor = 0.0;
                pivotBottomFactor = 1.0;
            }
            else if (direction is ResizeDirection.Top or ResizeDirection.TopLeft or ResizeDirection.TopRight)
            {
                localPivotY = origBottom;
                pivotTopFactor = 1.0;
                pivotBottomFactor = 0.0;
            }
        }

        // Divides by the original size, so a zero-width or zero-height original gives infinite or
        // undefined scales.
        var minScaleX = minWidth / originalWidth;
        var minScaleY = minHeight / originalHeight;
        var sizeMinimumScale = Math.Max(minScaleX, minScaleY);
        var maximumScale = double.PositiveInfinity;
        // Each side that moves limits scale so it stays within 0..1. E.g. pivot x 0.5 with factor
        // 0.5 and width 0.4 gives a max of 0.5/0.2 = 2.5.
        if (pivotRightFactor > 0) { maximumScale = Math.Min(maximumScale, (1.0 - localPivotX) / (pivotRightFactor * originalWidth)); }
        if (pivotLeftFactor > 0) { maximumScale = Math.Min(maximumScale, localPivotX / (pivotLeftFactor * originalWidth)); }
        if (pivotBottomFactor > 0) { maximumScale = Math.Min(maximumScale, (1.0 - localPivotY) / (pivotBottomFactor * originalHeight)); }
        if (pivotTopFactor > 0) { maximumScale = Math.Min(maximumScale, localPivotY / (pivotTopFactor * originalHeight)); }

        // When the minimum size cannot fit in the bounds, the original rect is kept and reported
        // as clamped.
        if (sizeMinimumScale > maximumScale)
        {
            return new ResizeSolution(origLeft, origTop, origRight, origBottom, true);
        }

        var clampedScale = Math.Clamp(proposedScale, sizeMinimumScale, maximumScale);
        var resolvedLeft = localPivotX - pivotLeftFactor * clampedScale * originalWidth;
        var resolvedRight = localPivotX + pivotRightFactor * clampedScale * originalWidth;
        var resolvedTop = localPivotY - pivotTopFactor * clampedScale * originalHeight;
        var resolvedBottom = localPivotY + pivotBottomFactor * clampedScale * originalHeight;
        return new ResizeSolution(resolvedLeft, resolvedTop, resolvedRight, resolvedBottom, Math.Abs(clampedScale - proposedScale) > 0.000000001);
    }

    /// <summary>
    /// Solve a single axis when the aspect ratio is unlocked. Clamps
    /// the proposed value to the far boundary (0 or 1) and the minimum
    /// shape size. Returns adjusted (low, high) coordinates.
    /// </summary>
    private static (double low, double high) SolveFreeAxis(
        double proposedLow, double proposedHigh,
        double origLow, double origHigh,
        bool movesLow, bool movesHigh,
        bool fromCenter,
        double minSize)
    {
        if (!movesLow && !movesHigh)
        {
            return (origLow, origHigh);
        }

        if (fromCenter)
        {
            var originalCenter = (origLow + origHigh) / 2.0;
            var dilatedHalf = (proposedHigh - proposedLow) / 2.0;
            // The half-size is limited by the nearer bound so the rect stays within 0..1 around a
            // fixed center.
            var maximumHalf = Math.Min(originalCenter, 1.0 - originalCenter);
            var minimumHalf = minSize / 2.0;
            if (minimumHalf > maximumHalf)
            {
                return (origLow, origHigh);
            }

            dilatedHalf = Math.Clamp(dilatedHalf, minimumHalf, maximumHalf);
            return (originalCenter - dilatedHalf, originalCenter + dilatedHalf);
        }

        var low = proposedLow;
        var high = proposedHigh;
        if (movesLow)
        {
            var maximumLow = origHigh - minSize;
            // If even the minimum size cannot fit above 0, the original low edge is kept
            // unchanged.
            low = maximumLow < 0 ? origLow : Math.Clamp(low, 0, maximumLow);
        }
        if (movesHigh)
        {
            var minimumHigh = origLow + minSize;
            // Same rule at the top bound: when the minimum size would pass 1, the original high
            // edge stays.
            high = minimumHigh > 1 ? origHigh : Math.Clamp(high, minimumHigh, 1);
        }

        return (low, high);
    }
}

/// <summary>
/// Result of resolving a resize drag with modifier keys.
/// Left, Top, Right, and Bottom are normalized coordinates in the 0..1 range.
/// Clamped is true if the final rect was limited by the bounds or the minimum size.
/// </summary>
internal readonly record struct ResizeSolution(
    double Left, double Top, double Right, double Bottom, bool Clamped);
