namespace SimOs.Controls.Designer;

/// <summary>
/// Centralized geometry helpers for designer items.
/// Handles both standard (position = top-left corner) and
/// centered (position = center point) item anchoring.
/// </summary>
internal static class DesignerItemGeometry
{
    /// <summary>
    /// Gets the X origin factor (0 = left edge, 0.5 = center, 1 = right edge).
    /// </summary>
    public static double OriginX(IDesignerItem item)
    {
        // Items that cannot be resized, and items flagged as top-left, are always anchored at
        // their top-left corner.
        if (item is not IResizableDesignerItem resizable || resizable.NormalizedPositionIsTopLeft)
        {
            return 0.0;
        }

        return resizable.OriginX;
    }

    /// <summary>
    /// Gets the Y origin factor (0 = top edge, 0.5 = center, 1 = bottom edge).
    /// </summary>
    public static double OriginY(IDesignerItem item)
    {
        if (item is not IResizableDesignerItem resizable || resizable.NormalizedPositionIsTopLeft)
        {
            return 0.0;
        }

        return resizable.OriginY;
    }

    /// <summary>
    /// Gets the fractional width of an item. Returns 0 for non-resizable items.
    /// </summary>
    public static double Width(IDesignerItem item)
    {
        // Non-resizable items have zero size, so Left equals Right and Top equals Bottom, giving a
        // single point.
        return item is IResizableDesignerItem resizable
            ? resizable.NormalizedWidth
            : 0.0;
    }

    /// <summary>
    /// Gets the fractional height of an item. Returns 0 for non-resizable items.
    /// </summary>
    public static double Height(IDesignerItem item)
    {
        return item is IResizableDesignerItem resizable
            ? resizable.NormalizedHeight
            : 0.0;
    }

    /// <summary>
    /// Gets the fractional left edge of an item's bounding box.
    /// </summary>
    public static double Left(IDesignerItem item)
    {
        // Example: with X 0.5, width 0.2 and OriginX 0.5, the left edge is 0.5 - 0.1 = 0.4 and the
        // right edge is 0.6.
        return item.NormalizedX - (OriginX(item) * Width(item));
    }

    /// <summary>
    /// Gets the fractional top edge of an item's bounding box.
    /// </summary>
    public static double Top(IDesignerItem item)
    {
        return item.NormalizedY - (OriginY(item) * Height(item));
    }

    /// <summary>
    /// Gets the fractional right edge of an item's bounding box.
    /// </summary>
    public static double Right(IDesignerItem item)
    {
        return Left(item) + Width(item);
    }

    /// <summary>
    /// Gets the fractional bottom edge of an item's bounding box.
    /// </summary>
    public static double Bottom(IDesignerItem item)
    {
        return Top(item) + Height(item);
    }
}
