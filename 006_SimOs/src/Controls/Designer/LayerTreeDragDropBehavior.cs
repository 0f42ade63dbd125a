/*
 * Lets a TreeView reorder layers and move pods between layers by dragging, driven by attached
 * properties set on the tree. Turning IsEnabled on hooks five tree events. A left press records
 * the press point and the item under it in a per-tree DragState, and once the mouse travels past
 * the system drag distance a move drag starts carrying that item. DragOver and Drop unwrap tree
 * items to editor objects and ask LayerTreeDragDropHelper.GetDropAction which action applies
 * against the Layers collection; Drop then runs ReorderLayerCommand or MovePodToLayerCommand. One
 * static field holds the highlighted drop-target item for all trees.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer;

/// <summary>
/// Provides attached properties to enable drag-drop on a TreeView (e.g., Structure panel Layer Tree).
/// </summary>
public static class LayerTreeDragDropBehavior
{
    /// <summary>
    /// Gets or sets whether drag-drop is enabled on the TreeView.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(LayerTreeDragDropBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// Gets or sets the Layers collection to operate on.
    /// </summary>
    public static readonly DependencyProperty LayersProperty =
        DependencyProperty.RegisterAttached(
            "Layers",
            typeof(ObservableCollection<EditableScreenLayer>),
            typeof(LayerTreeDragDropBehavior),
            new PropertyMetadata(null));

    public static ObservableCollection<EditableScreenLayer>? GetLayers(DependencyObject obj)
    {
        return (ObservableCollection<EditableScreenLayer>?)obj.GetValue(LayersProperty);
    }

    public static void SetLayers(DependencyObject obj, ObservableCollection<EditableScreenLayer>? value)
    {
        obj.SetValue(LayersProperty, value);
    }

    /// <summary>
    /// Gets or sets the ReorderLayerCommand for layer reordering.
    /// </summary>
    public static readonly DependencyProperty ReorderLayerCommandProperty =
        DependencyProperty.RegisterAttached(
            "ReorderLayerCommand",
            typeof(ICommand),
            typeof(LayerTreeDragDropBehavior),
            new PropertyMetadata(null));

    public static ICommand? GetReorderLayerCommand(DependencyObject obj)
    {
        return (ICommand?)obj.GetValue(ReorderLayerCommandProperty);
    }

    public static void SetReorderLayerCommand(DependencyObject obj, ICommand? value)
    {
        obj.SetValue(ReorderLayerCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the MovePodToLayerCommand for cross-layer pod movement.
    /// </summary>
    public static readonly DependencyProperty MovePodToLayerCommandProperty =
        DependencyProperty.RegisterAttached(
            "MovePodToLayerCommand",
            typeof(ICommand),
            typeof(LayerTreeDragDropBehavior),
            new PropertyMetadata(null));

    public static ICommand? GetMovePodToLayerCommand(DependencyObject obj)
    {
        return (ICommand?)obj.GetValue(MovePodToLayerCommandProperty);
    }

    public static void SetMovePodToLayerCommand(DependencyObject obj, ICommand? value)
    {
        obj.SetValue(MovePodToLayerCommandProperty, value);
    }

    /// <summary>
    /// Only TreeView targets are wired; other elements ignore the property. The change callback
    /// fires only when the value actually changes, so handlers are added once per enable and
    /// removed on disable, and toggling does not stack subscriptions.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TreeView treeView)
        {
            return;
        }

        if (e.NewValue is bool isEnabled && isEnabled)
        {
            treeView.AllowDrop = true;
            treeView.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            treeView.PreviewMouseMove += OnPreviewMouseMove;
            treeView.DragOver += OnDragOver;
            treeView.Drop += OnDrop;
            treeView.DragLeave += OnDragLeave;
        }
        else
        {
            treeView.AllowDrop = false;
            treeView.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            treeView.PreviewMouseMove -= OnPreviewMouseMove;
            treeView.DragOver -= OnDragOver;
            treeView.Drop -= OnDrop;
            treeView.DragLeave -= OnDragLeave;
        }
    }

    /// <summary>
    /// Per-tree press snapshot: the point in tree coordinates and the data context of the item
    /// pressed, or null when the press missed every item.
    /// </summary>
    private sealed record DragState(Point Origin, object? DraggedItem);

    /// <summary>
    /// Private attached property, so each TreeView keeps its own DragState without a dictionary
    /// keyed by tree.
    /// </summary>
    private static readonly DependencyProperty DragStateProperty =
        DependencyProperty.RegisterAttached(
            "DragState",
            typeof(DragState),
            typeof(LayerTreeDragDropBehavior),
            new PropertyMetadata(null));

    private static readonly object _dragOriginKey = new();

    /// <summary>
    /// Runs on every left press, including clicks that only select. The event is left unhandled, so
    /// normal selection still happens. A press on empty space stores a null item, which stops
    /// PreviewMouseMove from starting a drag.
    /// </summary>
    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeView treeView)
        {
            return;
        }

        var origin = e.GetPosition(treeView);
        var draggedItem = GetItemUnderCursor(treeView, e);
        treeView.SetValue(DragStateProperty, new DragState(Origin: origin, DraggedItem: draggedItem));
    }

    private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not TreeView treeView || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var dragState = treeView.GetValue(DragStateProperty) as DragState;
        if (dragState?.DraggedItem == null)
        {
            return;
        }

        // Check if we've moved far enough to start a drag
        var currentPosition = e.GetPosition(treeView);
        // The drag starts once either axis reaches its system minimum. With both minimums at 4, an
        // offset of (3, 2) is ignored, while (5, 0) or (0, -4) starts the drag.
        var offset = currentPosition - dragState.Origin;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Start drag with the dragged item as data
        var data = new DataObject(typeof(object), dragState.DraggedItem);
        // DoDragDrop blocks until the drop completes or is cancelled, so the clear below runs only
        // afterwards. Clearing keeps a stale item from being dragged again by a later move.
        DragDrop.DoDragDrop(treeView, data, DragDropEffects.Move);

        // Clear drag state after drop completes
        treeView.SetValue(DragStateProperty, null);
    }

    /// <summary>
    /// Repeats the decision Drop makes, so the cursor shows Move only where Drop would act. The
    /// highlight is applied to the raw tree item, possibly a StructureItem wrapper, because
    /// FindTreeViewItem matches containers by their DataContext rather than by the unwrapped layer.
    /// </summary>
    private static void OnDragOver(object sender, DragEventArgs e)
    {
        if (sender is not TreeView treeView)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var targetItem = GetItemUnderCursor(treeView, e);
        // OnPreviewMouseMove stores the payload under typeof(object). A drag from another source
        // with no such entry yields null, and the helper then returns None.
        var draggedItem = UnwrapStructureItem(GetDraggedItem(e));
        var directTarget = UnwrapStructureItem(targetItem);

        var layers = GetLayers(treeView);

        var result = LayerTreeDragDropHelper.GetDropAction(
            draggedItem: draggedItem,
            targetItem: directTarget,
            layers: layers);

        if (result.Action == LayerTreeDragDropHelper.DropAction.None)
        {
            e.Effects = DragDropEffects.None;
        }
        else
        {
            e.Effects = DragDropEffects.Move;
            HighlightDropTarget(treeView, targetItem);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Recomputes the action at the drop point rather than reusing the last DragOver result. The
    /// highlight is cleared first, so it is removed even when no command runs.
    /// </summary>
    private static void OnDrop(object sender, DragEventArgs e)
    {
        if (sender is not TreeView treeView)
        {
            return;
        }

        // Clear any highlight
        ClearDropHighlight(treeView);

        var targetItem = GetItemUnderCursor(treeView, e);

        var draggedItem = UnwrapStructureItem(GetDraggedItem(e));
        var directTarget = UnwrapStructureItem(targetItem);

        var layers = GetLayers(treeView);

        var result = LayerTreeDragDropHelper.GetDropAction(
            draggedItem: draggedItem,
            targetItem: directTarget,
            layers: layers);

        switch (result.Action)
        {
            case LayerTreeDragDropHelper.DropAction.ReorderLayer:
                // The command receives a value tuple of the two indices in Layers; dragging the
                // layer at index 3 onto the one at index 1 sends (3, 1). A missing command or a
                // false CanExecute makes the drop do nothing, though the event is still marked
                // handled.
                if (GetReorderLayerCommand(treeView) is { } reorderCommand
                    && reorderCommand.CanExecute((result.SourceIndex, result.TargetIndex)))
                {
                    reorderCommand.Execute((result.SourceIndex, result.TargetIndex));
                }

                break;

            case LayerTreeDragDropHelper.DropAction.MovePodToLayer:
                // The helper returns no objects for this action, so the pod and layer are
                // recovered from the unwrapped items by type and passed as a (pod, layer) tuple.
                if (GetMovePodToLayerCommand(treeView) is { } moveCommand
                    && draggedItem is EditablePodPlacement pod
                    && directTarget is EditableScreenLayer targetLayer
                    && moveCommand.CanExecute((pod, targetLayer)))
                {
                    moveCommand.Execute((pod, targetLayer));
                }

                break;
        }

        e.Handled = true;
    }

    private static void OnDragLeave(object sender, DragEventArgs e)
    {
        if (sender is TreeView treeView)
        {
            ClearDropHighlight(treeView);
        }
    }

    private static object? GetDraggedItem(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(object)))
        {
            return null;
        }

        return e.Data.GetData(typeof(object));
    }

    /// <summary>
    /// Unwraps StructureItem wrappers so the drag-drop helper sees the underlying editor objects.
    /// </summary>
    internal static object UnwrapStructureItem(object? item)
    {
        // Layer takes precedence over Pod. A wrapper with neither set is returned unchanged, and
        // the helper treats it as no action. A null item comes back as null.
        if (item is StructureItem structureItem)
        {
            return (object?)structureItem.Layer
                ?? (object?)structureItem.Pod
                ?? item;
        }

        return item!;
    }

    /// <summary>
    /// There are two overloads because MouseEventArgs and DragEventArgs each expose GetPosition
    /// without sharing a type; both measure the position relative to the tree.
    /// </summary>
    private static object? GetItemUnderCursor(TreeView treeView, MouseEventArgs e) =>
        GetItemUnderPoint(treeView, e.GetPosition(treeView));

    private static object? GetItemUnderCursor(TreeView treeView, DragEventArgs e) =>
        GetItemUnderPoint(treeView, e.GetPosition(treeView));

    private static object? GetItemUnderPoint(TreeView treeView, Point point)
    {
        // The hit is usually an element inside an item template, such as a text block or border,
        // so the walk below climbs to its container.
        var hitTest = VisualTreeHelper.HitTest(treeView, point);
        if (hitTest?.VisualHit == null)
        {
            return null;
        }

        return FindTreeViewItemDataContext(hitTest.VisualHit);
    }

    /// <summary>
    /// Climbs visual parents to the nearest TreeViewItem, so with nested items the innermost one
    /// under the point wins. Returns null if the walk runs out of parents first.
    /// </summary>
    private static object? FindTreeViewItemDataContext(DependencyObject element)
    {
        while (element != null)
        {
            if (element is TreeViewItem treeViewItem)
            {
                return treeViewItem.DataContext;
            }

            element = VisualTreeHelper.GetParent(element);
        }

        return null;
    }

    /// <summary>
    /// Only one item is highlighted at a time: the previous one is cleared before the new one gets
    /// a 1-unit border using the AccentBorderBrush resource.
    /// </summary>
    private static void HighlightDropTarget(TreeView treeView, object? targetDataContext)
    {
        ClearDropHighlight(treeView);

        if (targetDataContext == null)
        {
            return;
        }

        var treeViewItem = FindTreeViewItem(treeView, targetDataContext);
        if (treeViewItem != null)
        {
            treeViewItem.BorderThickness = new Thickness(1);
            treeViewItem.SetResourceReference(Control.BorderBrushProperty, "AccentBorderBrush");
            _highlightedItem = treeViewItem;
        }
    }

    private static void ClearDropHighlight(TreeView treeView)
    {
        _ = treeView;
        if (_highlightedItem != null)
        {
            // Resets the border to zero thickness and removes the local brush, so the brush falls
            // back to its style or default value.
            _highlightedItem.SetCurrentValue(Control.BorderThicknessProperty, new Thickness(0));
            _highlightedItem.ClearValue(Control.BorderBrushProperty);
            _highlightedItem = null;
        }
    }

    /// <summary>
    /// Shared by every tree that uses this behavior, so the next highlight or clear call from any
    /// tree removes the current highlight.
    /// </summary>
    private static TreeViewItem? _highlightedItem;

    /// <summary>
    /// Depth-first search over generated containers that matches DataContext by reference. Items
    /// with no generated container are skipped along with their subtrees.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(ItemsControl parent, object dataContext)
    {
        foreach (var item in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
            {
                if (container.DataContext == dataContext)
                {
                    return container;
                }

                var childResult = FindTreeViewItem(container, dataContext);
                if (childResult != null)
                {
                    return childResult;
                }
            }
        }

        return null;
    }
}
