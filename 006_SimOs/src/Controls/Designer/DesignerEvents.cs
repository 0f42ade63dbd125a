using System.Windows;

namespace SimOs.Controls.Designer;

/// <summary>Fires when the canvas right-click / context-menu trigger occurs.</summary>
public sealed class DesignerContextMenuEventArgs : RoutedEventArgs
{
    public DesignerContextMenuEventArgs(
        RoutedEvent routedEvent,
        object source,
        Point canvasPosition,
        IDesignerItem? hitItem,
        bool isKeyboardInvoked = false)
        : base(routedEvent, source)
    {
        CanvasPosition  = canvasPosition;
        HitItem         = hitItem;
        IsKeyboardInvoked = isKeyboardInvoked;
    }

    /// <summary>Canvas-relative position in display units where the menu was requested.</summary>
    public Point CanvasPosition { get; }

    /// <summary>The item under the pointer at the time, or null if empty space.</summary>
    public IDesignerItem? HitItem { get; }

    /// <summary>True when the menu was triggered via keyboard.</summary>
    public bool IsKeyboardInvoked { get; }
}

/// <summary>
/// Context snapshot captured at drag start.
/// Stores original normalized positions so deltas can be computed on every move.
/// </summary>
public sealed class DesignerDragContext
{
    /// <summary>
    /// Positions are keyed by item Id, so two items with the same Id keep only the later snapshot.
    /// With no primary item given, the first dragged item is used, which throws on an empty list.
    /// </summary>
    public DesignerDragContext(
        IReadOnlyList<IDesignerItem> draggedItems,
        Point dragStartCanvas,
        IDesignerItem? primaryItem = null)
    {
        DraggedItems       = draggedItems;
        DragStartCanvas    = dragStartCanvas;
        OriginalPositions  = new Dictionary<string, Point>(draggedItems.Count);
        foreach (var item in draggedItems)
            OriginalPositions[item.Id] = new Point(item.NormalizedX, item.NormalizedY);
        // Assigned after the snapshot loop, so the primary item's starting position is already
        // recorded.
        PrimaryItem = primaryItem ?? draggedItems[0];
    }

    /// <summary>All items being dragged (multi-select group).</summary>
    public IReadOnlyList<IDesignerItem> DraggedItems { get; }

    /// <summary>The item the pointer was over when the drag began.</summary>
    public IDesignerItem PrimaryItem { get; }

    /// <summary>Snapshot of each dragged item's normalized position when the drag started.</summary>
    public Dictionary<string, Point> OriginalPositions { get; }

    /// <summary>Canvas position of the pointer when the drag started.</summary>
    public Point DragStartCanvas { get; }

    /// <summary>True when the drag copies the items instead of moving them.</summary>
    public bool IsCopyDrag { get; set; }

    /// <summary>Items the clones were copied from; populated only when <see cref="IsCopyDrag"/> is true.</summary>
    public IReadOnlyList<IDesignerItem>? Originals { get; set; }

    /// <summary>Cloned items; populated only when <see cref="IsCopyDrag"/> is true.</summary>
    public IReadOnlyList<IDesignerItem>? Clones { get; set; }

    /// <summary>True when snapping applies during the drag.</summary>
    public bool SnapEnabled { get; set; } = true;
}

/// <summary>
/// Captures the state of an in-progress draw gesture.
/// </summary>
public sealed class DesignerDrawContext
{
    /// <summary>Canvas position where the drag began (display units).</summary>
    public Point StartCanvas { get; }

    /// <summary>Active drawing tool.</summary>
    public DesignerDrawingTool Tool { get; }

    /// <summary>Caller-supplied state bag.</summary>
    public object? Context { get; }

    public DesignerDrawContext(Point startCanvas, DesignerDrawingTool tool, object? context)
    {
        StartCanvas = startCanvas;
        Tool        = tool;
        Context     = context;
    }
}

/// <summary>Fired when the selection set changes.</summary>
public sealed class DesignerSelectionChangedEventArgs : EventArgs
{
    public DesignerSelectionChangedEventArgs(
        IReadOnlyList<IDesignerItem> addedItems,
        IReadOnlyList<IDesignerItem> removedItems)
    {
        AddedItems   = addedItems;
        RemovedItems = removedItems;
    }

    public IReadOnlyList<IDesignerItem> AddedItems   { get; }
    public IReadOnlyList<IDesignerItem> RemovedItems { get; }
}

/// <summary>Fired when one or more items are dragged to a new position.</summary>
public sealed class DesignerItemDragEventArgs : EventArgs
{
    public DesignerItemDragEventArgs(IReadOnlyList<IDesignerItem> items) => Items = items;

    public IReadOnlyList<IDesignerItem> Items { get; }
}

public sealed class DesignerItemResizeEventArgs : EventArgs
{
    /// <summary>
    /// A null isClamped takes the item's IsResizeClamped value at the moment of construction. Later
    /// changes to the item do not update it.
    /// </summary>
    public DesignerItemResizeEventArgs(IResizableDesignerItem item, ResizeDirection direction, bool? isClamped = null)
    {
        Item     = item;
        Direction = direction;
        IsClamped = isClamped ?? item.IsResizeClamped;
    }

    public IResizableDesignerItem Item      { get; }
    public ResizeDirection        Direction  { get; }
    public bool                   IsClamped  { get; }
}

/// <summary>
/// Fired when the user drops a payload onto the canvas.
/// Set <see cref="Handled"/> = true if you created and added the item.
/// </summary>
public sealed class DesignerDropEventArgs : EventArgs
{
    /// <summary>
    /// The normalized and canvas positions are stored exactly as given, and nothing checks that
    /// they describe the same point.
    /// </summary>
    public DesignerDropEventArgs(
        Point normalizedPosition,
        Point canvasPosition,
        DragEventArgs dragEventArgs)
    {
        NormalizedPosition = normalizedPosition;
        CanvasPosition     = canvasPosition;
        OriginalArgs       = dragEventArgs;
    }

    /// <summary>Drop point expressed as 0..1 coordinates (ready to store on an IDesignerItem).</summary>
    public Point NormalizedPosition { get; }

    /// <summary>Raw drop point in display-unit coordinates.</summary>
    public Point CanvasPosition { get; }

    /// <summary>Original DragEventArgs — payload can be retrieved via OriginalArgs.Data.GetData(...)</summary>
    public DragEventArgs OriginalArgs { get; }

    /// <summary>
    /// Set to true after you've successfully created and added the item.
    /// </summary>
    public bool Handled { get; set; }
}

/// <summary>Fired when the user double-clicks an item.</summary>
public sealed class DesignerItemDoubleClickedEventArgs : EventArgs
{
    public DesignerItemDoubleClickedEventArgs(IDesignerItem item) => Item = item;

    public IDesignerItem Item { get; }
}

/// <summary>Fired when a copy-drag has been committed.</summary>
public sealed class DesignerCopyDragCompletedEventArgs : EventArgs
{
    public DesignerCopyDragCompletedEventArgs(
        IReadOnlyList<IDesignerItem> clones,
        IReadOnlyList<IDesignerItem> originals)
    {
        Clones      = clones;
        Originals   = originals;
    }

    /// <summary>The new clones.</summary>
    public IReadOnlyList<IDesignerItem> Clones { get; }

    /// <summary>The items the clones were copied from.</summary>
    public IReadOnlyList<IDesignerItem> Originals { get; }
}

/// <summary>
/// Fired when a designer action is activated.
/// </summary>
public sealed class GuideActionEventArgs : EventArgs
{
    public GuideActionEventArgs(SimOs.Controls.Designer.Services.IDesignerAction action)
        => Action = action;

    /// <summary>The action that was activated.</summary>
    public SimOs.Controls.Designer.Services.IDesignerAction Action { get; }
}
