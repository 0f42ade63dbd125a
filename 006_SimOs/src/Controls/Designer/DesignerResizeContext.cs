/*
 * Snapshots an item's normalized position, size and aspect ratio at drag start, together with the
 * resize direction and canvas start point, so each drag update can be measured against the
 * original geometry rather than the item's changing values.
 */
using System.Windows;

namespace SimOs.Controls.Designer;

/// <summary>Captures the state of an active resize drag gesture, including the item's original normalized geometry for cumulative, anchor-stable resize.</summary>
public sealed class DesignerResizeContext
{
    public DesignerResizeContext(IResizableDesignerItem item, ResizeDirection direction, Point dragStartCanvas)
    {
        Item = item;
        Direction = direction;
        DragStartCanvas = dragStartCanvas;
        OriginalX = item.NormalizedX;
        OriginalY = item.NormalizedY;
        OriginalWidth = item.NormalizedWidth;
        OriginalHeight = item.NormalizedHeight;
        // The aspect ratio is width divided by height, for example 0.4 / 0.2 = 2.0; it is 0 when
        // either dimension is zero or negative, to avoid dividing by zero.
        OriginalAspect = OriginalWidth > 0 && OriginalHeight > 0 ? OriginalWidth / OriginalHeight : 0.0;
    }

    public IResizableDesignerItem Item { get; }
    public ResizeDirection Direction { get; }
    public Point DragStartCanvas { get; }
    public double OriginalX { get; }
    public double OriginalY { get; }
    public double OriginalWidth { get; }
    public double OriginalHeight { get; }
    public double OriginalAspect { get; }
}
