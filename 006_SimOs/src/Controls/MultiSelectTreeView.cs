/*
 * Extends the WPF TreeView with a multi-selection kept in a MultiSelectState that is separate from
 * the built-in single selection. Item containers report clicks to the owning tree, and the tree
 * turns them into selection changes using a flattened list of visible items. When the selection
 * changes, every realized container's IsMultiSelected flag is brought up to date. When the items
 * at any level change, items that were removed are taken out of the selection without raising the
 * public MultiSelectionChanged event. RevealItem walks the path from the root and creates
 * virtualized containers so that an item can be scrolled into view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SimOs.Controls;

public class TreeItemContextMenuEventArgs : EventArgs
{
    /// <summary>
    /// selectedItems is a copy taken when the menu is requested, so handlers get a list that later
    /// selection changes do not affect.
    /// </summary>
    public TreeItemContextMenuEventArgs(object item, IReadOnlyList<object> selectedItems)
    {
        Item = item;
        SelectedItems = selectedItems;
    }

    public object Item { get; }
    public IReadOnlyList<object> SelectedItems { get; }
    public bool Handled { get; set; }
}

public class TreeItemDoubleClickedEventArgs : EventArgs
{
    public TreeItemDoubleClickedEventArgs(object item) =>
        Item = item;

    public object Item { get; }
}

public class MultiSelectTreeView : TreeView
{
    /// <summary>
    /// This is a re-entrancy guard, so a sync that triggers another selection change does not start
    /// a nested walk of the containers.
    /// </summary>
    private bool _syncingContainers;
    /// <summary>
    /// This is above zero while removed items are being pruned, so that MultiSelectionChanged is
    /// held back for changes the user did not make.
    /// </summary>
    private int _pruningDepth;

    public MultiSelectState SelectionState { get; } = new();

    public event EventHandler<TreeItemContextMenuEventArgs>? ItemContextMenuRequested;

    public event EventHandler<TreeItemDoubleClickedEventArgs>? ItemDoubleClicked;

    public event EventHandler? MultiSelectionChanged;

    public ObservableCollection<object> SelectedTreeItems => SelectionState.SelectedItems;

    /// <summary>
    /// GetChildren supplies each item's children for flattening, pruning and path finding. Without
    /// it, only the top level is visible to those operations.
    /// </summary>
    public Func<object, IEnumerable?>? GetChildren { get; set; }

    public Func<object, bool>? IsItemExpanded { get; set; }

    public Func<object, bool>? IsItemVisible { get; set; }

    /// <summary>
    /// An empty ItemsSource falls back to the Items collection, so both bound and directly filled
    /// trees can be searched.
    /// </summary>
    private IEnumerable? SourceItems => ItemsSource ?? Items;

    public MultiSelectTreeView() =>
        SelectionState.SelectionChanged += OnSelectionStateChanged;

    public void SetSelectedTreeItems(IEnumerable<object> items) =>
        SelectionState.SetSelection(items);

    /// <summary>
    /// This returns true only when the item's container exists and has been brought into view.
    /// Collapsed ancestors are not expanded, so a collapsed one makes the method return false.
    /// </summary>
    public bool RevealItem(object item)
    {
        var path = FindPath(SourceItems, item);
        if (path == null)
        {
            return false;
        }

        ItemsControl parent = this;
        for (var depth = 0; depth < path.Count; depth++)
        {
            // Updating the layout first gives the generator a chance to create the child
            // containers before the lookup.
            parent.UpdateLayout();
            var container = RealizeContainer(parent, path[depth]);
            if (container == null)
            {
                return false;
            }

            if (depth == path.Count - 1)
            {
                container.UpdateLayout();
                container.BringIntoView();
                return true;
            }

            if (!container.IsExpanded)
            {
                return false;
            }

            parent = container;
        }

        return false;
    }

    /// <summary>
    /// The existing container is returned if there is one. Otherwise the virtualizing panel scrolls
    /// the index into view and the layout is updated, so that the generator creates the container
    /// before the second lookup.
    /// </summary>
    private static TreeViewItem? RealizeContainer(ItemsControl parent, object item)
    {
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
        {
            return container;
        }

        var index = parent.Items.IndexOf(item);
        if (index < 0)
        {
            return null;
        }

        // If no virtualizing panel is found, the scroll step is skipped and the method relies on
        // the layout update alone.
        FindItemsPanel(parent)?.BringIndexIntoViewPublic(index);
        parent.UpdateLayout();
        return parent.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
    }

    private static VirtualizingPanel? FindItemsPanel(ItemsControl owner)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(owner); index++)
        {
            var panel = FindItemsPanelBelow(VisualTreeHelper.GetChild(owner, index), owner);
            if (panel != null)
            {
                return panel;
            }
        }

        return null;
    }

    /// <summary>
    /// The search stops at nested TreeViewItems, whose panels belong to deeper levels, and accepts
    /// only a panel whose items owner is the given control.
    /// </summary>
    private static VirtualizingPanel? FindItemsPanelBelow(DependencyObject node, ItemsControl owner)
    {
        if (node is VirtualizingPanel panel && ItemsControl.GetItemsOwner(panel) == owner)
        {
            return panel;
        }

        if (node is TreeViewItem)
        {
            return null;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
        {
            var found = FindItemsPanelBelow(VisualTreeHelper.GetChild(node, index), owner);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// This is a depth-first search using reference equality. It returns the chain from a root item
    /// down to the target, with the target last, or null if the target is not found.
    /// </summary>
    private List<object>? FindPath(IEnumerable? items, object target)
    {
        if (items == null)
        {
            return null;
        }

        foreach (var candidate in items)
        {
            if (candidate == target)
            {
                return new List<object> { candidate };
            }

            var subtree = FindPath(GetChildren?.Invoke(candidate), target);
            if (subtree != null)
            {
                subtree.Insert(0, candidate);
                return subtree;
            }
        }

        return null;
    }

    public IDisposable DeferSelectionNotifications() =>
        SelectionState.BeginUpdate();

    public void ClearTreeSelection() =>
        SelectionState.Clear();

    /// <summary>
    /// The range is built from what is visible now, so a Shift click covers only rows on screen and
    /// in display order.
    /// </summary>
    internal void OnItemClicked(object item, bool ctrl, bool shift)
    {
        var flatItems = MultiSelectState.FlattenVisibleItems(SourceItems, GetChildren, IsItemExpanded, IsItemVisible);
        SelectionState.HandleSelection(item, ctrl, shift, flatItems);
    }

    /// <summary>
    /// Right-clicking an unselected item selects only that item. Right-clicking an item that is
    /// already selected keeps the current multi-selection for the context menu.
    /// </summary>
    internal void OnItemRightClicked(object item)
    {
        if (!SelectionState.SelectedItems.Contains(item))
        {
            SelectionState.HandleSelection(item, ctrl: false, shift: false);
        }

        var args = new TreeItemContextMenuEventArgs(item, new List<object>(SelectionState.SelectedItems));
        ItemContextMenuRequested?.Invoke(this, args);
    }

    internal void OnItemDoubleClicked(object item) =>
        ItemDoubleClicked?.Invoke(this, new TreeItemDoubleClickedEventArgs(item));

    /// <summary>
    /// A newly realized container starts with the state that matches the selection. The release
    /// method resets the flag, so a recycled container does not carry over an old highlight.
    /// </summary>
    internal void ApplyContainerSelection(MultiSelectTreeViewItem container, object item) =>
        container.IsMultiSelected = SelectionState.SelectedItems.Contains(item);

    internal void ReleaseContainerSelection(MultiSelectTreeViewItem container) =>
        container.IsMultiSelected = false;

    /// <summary>
    /// This is called by the tree and by every nested item. Removed or replaced items and their
    /// descendants leave the selection, while adds and moves leave it as it is.
    /// </summary>
    internal void HandleItemsChanged(NotifyCollectionChangedEventArgs e, bool isRoot)
    {
        // While the depth is raised, pruning still updates the containers but raises no
        // MultiSelectionChanged. The finally block restores the depth even if pruning throws.
        _pruningDepth++;
        try
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove when e.OldItems != null:
                case NotifyCollectionChangedAction.Replace when e.OldItems != null:
                    SelectionState.RemoveFromSelection(e.OldItems, GetChildren);
                    break;

                // A Reset carries no old items, so the selection is re-checked against the whole
                // current tree.
                case NotifyCollectionChangedAction.Reset:
                    SelectionState.RetainSelection(MultiSelectState.FlattenItems(SourceItems, GetChildren));
                    break;
            }
        }
        finally
        {
            _pruningDepth--;
        }
    }

    /// <summary>
    /// Containers are created with this tree as their owner, and they pass it on to their own
    /// children, so clicks at every level reach this one tree.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() =>
        new MultiSelectTreeViewItem(this);

    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is MultiSelectTreeViewItem;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is MultiSelectTreeViewItem container)
        {
            ApplyContainerSelection(container, item);
        }
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        if (element is MultiSelectTreeViewItem container)
        {
            ReleaseContainerSelection(container);
        }

        base.ClearContainerForItemOverride(element, item);
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        HandleItemsChanged(e, isRoot: true);
    }

    /// <summary>
    /// Containers are always updated. The public event is left out only during pruning.
    /// </summary>
    private void OnSelectionStateChanged(object? sender, EventArgs e)
    {
        SyncContainerSelection();
        if (_pruningDepth == 0)
        {
            MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SyncContainerSelection()
    {
        if (_syncingContainers)
        {
            return;
        }

        _syncingContainers = true;
        try
        {
            SyncContainerSelectionRecursive(this);
        }
        finally
        {
            _syncingContainers = false;
        }
    }

    /// <summary>
    /// Only realized containers are visited, and each is compared using its DataContext. Children
    /// whose containers are virtualized away get their state in PrepareContainerForItemOverride
    /// when they are realized.
    /// </summary>
    private void SyncContainerSelectionRecursive(ItemsControl parent)
    {
        for (var index = 0; index < parent.Items.Count; index++)
        {
            if (parent.ItemContainerGenerator.ContainerFromIndex(index) is MultiSelectTreeViewItem container)
            {
                container.IsMultiSelected = SelectionState.SelectedItems.Contains(container.DataContext);
                SyncContainerSelectionRecursive(container);
            }
        }
    }
}

/// <summary>
/// A tree node that shows multi-selection through IsMultiSelected and passes its mouse input and
/// item changes to the owning MultiSelectTreeView.
/// </summary>
public class MultiSelectTreeViewItem : TreeViewItem
{
    public static readonly DependencyProperty IsMultiSelectedProperty =
        DependencyProperty.Register(
            nameof(IsMultiSelected),
            typeof(bool),
            typeof(MultiSelectTreeViewItem),
            new PropertyMetadata(false));

    private readonly MultiSelectTreeView _owner;

    public MultiSelectTreeViewItem(MultiSelectTreeView owner) =>
        _owner = owner;

    public bool IsMultiSelected
    {
        get => (bool)GetValue(IsMultiSelectedProperty);
        set => SetValue(IsMultiSelectedProperty, value);
    }

    /// <summary>
    /// Without a data item there is nothing to select, so the event is passed on to the base
    /// handling.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (DataContext == null)
        {
            return;
        }

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // On a double click the click is processed first and then ItemDoubleClicked is raised. A
        // double click therefore also applies click selection.
        _owner.OnItemClicked(DataContext, ctrl, shift);

        if (e.ClickCount == 2)
        {
            _owner.OnItemDoubleClicked(DataContext);
        }

        // The base handler is not called, so the built-in TreeView selection stays unused. Marking
        // the event handled stops ancestor items, which receive the same bubbling event, from
        // treating it as their own click.
        e.Handled = true;
        Focus();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (DataContext == null)
        {
            return;
        }

        // Focus is taken after the selection update, so the item under the pointer has keyboard
        // focus when the menu opens.
        _owner.OnItemRightClicked(DataContext);
        Focus();
        e.Handled = true;
    }

    protected override DependencyObject GetContainerForItemOverride() =>
        new MultiSelectTreeViewItem(_owner);

    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is MultiSelectTreeViewItem;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is MultiSelectTreeViewItem container)
        {
            _owner.ApplyContainerSelection(container, item);
        }
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        if (element is MultiSelectTreeViewItem container)
        {
            _owner.ReleaseContainerSelection(container);
        }

        base.ClearContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Changes to this item's children go to the owner, so removals at any depth are pruned from
    /// the shared selection.
    /// </summary>
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        _owner.HandleItemsChanged(e, isRoot: false);
    }
}
