namespace SimOs.Controls.Designer;

/// <summary>
/// Typed state machine for the designer canvas interaction lifecycle.
/// </summary>
public enum DesignerInteractionState
{
    /// <summary>No active gesture.</summary>
    Idle,

    /// <summary>Mouse down on an item, but drag threshold not yet exceeded.</summary>
    DragPending,

    /// <summary>Actively dragging one or more items.</summary>
    Dragging,

    /// <summary>Mouse down on empty canvas, but drag threshold not yet exceeded.</summary>
    MarqueePending,

    /// <summary>Actively drawing a selection rectangle.</summary>
    MarqueeSelecting,

    /// <summary>Mouse down on a resize handle, but drag threshold not yet exceeded.</summary>
    ResizePending,

    /// <summary>Actively resizing a single item.</summary>
    Resizing,

    /// <summary>Actively drawing a shape or polygon.</summary>
    Drawing,
}

/// <summary>
/// Identifies which kind of shape the designer can create.
/// </summary>
public enum DesignerShapeHint
{
    /// <summary>
    /// Unlike DesignerDrawingTool, this set has no None member and names an ellipse rather than a
    /// circle.
    /// </summary>
    Rectangle,
    Ellipse,
    Polygon,
}
