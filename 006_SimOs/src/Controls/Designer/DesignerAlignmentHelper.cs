/*
 * Computes new normalized positions for aligning or evenly spacing designer items and returns them
 * for the caller to apply. Alignment takes the first item's pixel bounds as the reference and
 * converts each other item's target edge back to its anchor using its origin fraction.
 * Distribution works on normalized positions alone.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Controls.Designer;

public static class DesignerAlignmentHelper
{
    public enum AlignmentEdge
    {
        Left,
        CenterH,
        Right,
        Top,
        CenterV,
        Bottom
    }

    /// <summary>
    /// Results are divided by the canvas size, and a null coordinate means that axis is left
    /// unchanged. Example for Left: a reference left edge of 100 and another item 50 wide with
    /// originX 0.5, on a 1000-wide canvas, gives (100 + 25) / 1000 = 0.125, which puts that item's
    /// left edge at 100.
    /// </summary>
    public static List<(IDesignerItem Item, double? NewX, double? NewY)> ComputeAlignment(
        IReadOnlyList<IDesignerItem> items, 
        AlignmentEdge edge, 
        double canvasWidth, 
        double canvasHeight)
    {
        var result = new List<(IDesignerItem, double?, double?)>();
        // The first item is the reference and gets no entry, so a single item has nothing to align
        // to.
        if (items.Count < 2) return result;
        Rect primaryBounds = items[0].GetBounds(canvasWidth, canvasHeight);

        for (int i = 1; i < items.Count; i++)
        {
            var item = items[i];
            var otherBounds = item.GetBounds(canvasWidth, canvasHeight);
            double originX = DesignerItemGeometry.OriginX(item);
            double originY = DesignerItemGeometry.OriginY(item);

            switch (edge)
            {
                case AlignmentEdge.Left: result.Add((item, (primaryBounds.Left + originX * otherBounds.Width) / canvasWidth, null)); break;
                case AlignmentEdge.CenterH:
                    double targetCenterX = primaryBounds.Left + primaryBounds.Width / 2;
                    // Example: a reference with left edge 100 and width 200 has its center at 200.
                    // A 50-wide item with originX 0 then gets (200 - 25) / 1000 = 0.175, so its
                    // center lands at 200.
                    result.Add((item, (targetCenterX - (0.5 - originX) * otherBounds.Width) / canvasWidth, null));
                    break;
                case AlignmentEdge.Right: result.Add((item, (primaryBounds.Right - (1.0 - originX) * otherBounds.Width) / canvasWidth, null)); break;
                case AlignmentEdge.Top: result.Add((item, null, (primaryBounds.Top + originY * otherBounds.Height) / canvasHeight)); break;
                case AlignmentEdge.CenterV:
                    double targetCenterY = primaryBounds.Top + primaryBounds.Height / 2;
                    result.Add((item, null, (targetCenterY - (0.5 - originY) * otherBounds.Height) / canvasHeight));
                    break;
                case AlignmentEdge.Bottom: result.Add((item, null, (primaryBounds.Bottom - (1.0 - originY) * otherBounds.Height) / canvasHeight)); break;
            }
        }
        return result;
    }

    public static List<(IDesignerItem Item, double NewPosition)> ComputeDistribution(
        IReadOnlyList<IDesignerItem> items,
        bool isHorizontal)
    {
        var result = new List<(IDesignerItem, double)>();
        // The outer items are the fixed ends, so spacing needs at least one item between them.
        if (items.Count < 3) return result;

        // Sort items by their current normalized position on the distribution axis.
        var sorted = isHorizontal 
            ? items.OrderBy(i => i.NormalizedX).ToList() 
            : items.OrderBy(i => i.NormalizedY).ToList();

        // Establish outer boundaries from first and last items
        double startVal = isHorizontal ? sorted[0].NormalizedX : sorted[0].NormalizedY;
        double endVal = isHorizontal ? sorted[^1].NormalizedX : sorted[^1].NormalizedY;

        // Inner items get evenly spaced anchors and their sizes are ignored. For example,
        // positions 0.1, 0.2 and 0.7 give a step of 0.3, so the middle item moves to 0.4.
        double step = (endVal - startVal) / (sorted.Count - 1);

        for (int i = 1; i < sorted.Count - 1; i++)
        {
            // Linear interpolation for equidistant spacing
            result.Add((sorted[i], startVal + step * i));
        }

        return result;
    }
}
