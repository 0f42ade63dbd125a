/*
 * Keeps the ordered set of selected items for a multi-select list or tree and raises
 * SelectionChanged when it changes. Every public mutator runs inside an UpdateScope, so the many
 * CollectionChanged events from a Clear followed by Adds become one notification when the
 * outermost scope ends. HandleSelection applies plain, Ctrl and Shift click rules around an anchor
 * item. The static flatten helpers turn a nested hierarchy into the depth-first order that range
 * selection uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace SimOs.Controls;

public class MultiSelectState
{
    /// <summary>
    /// This is the fixed end of a Shift range. It is cleared whenever it drops out of the
    /// selection.
    /// </summary>
    private object? _anchorItem;
    /// <summary>
    /// This counts the open update scopes; notifications are held back while it is above zero.
    /// </summary>
    private int _updateDepth;
    /// <summary>
    /// This is set when the collection changed during an open scope, so EndUpdate knows whether to
    /// raise the event.
    /// </summary>
    private bool _changePending;

    public ObservableCollection<object> SelectedItems { get; } = new();

    public event EventHandler? SelectionChanged;

    public MultiSelectState() =>
        SelectedItems.CollectionChanged += OnSelectedItemsCollectionChanged;

    /// <summary>
    /// Coalesces multiple mutations into one SelectionChanged notification,
    /// raised once on the outermost scope's dispose.
    /// </summary>
    public IDisposable BeginUpdate() => new UpdateScope(this);

    /// <summary>
    /// This replaces the whole selection, skips duplicate inputs and keeps their first-seen order.
    /// The anchor survives only if it is still selected.
    /// </summary>
    public void SetSelection(IEnumerable<object> items)
    {
        using (BeginUpdate())
        {
            SelectedItems.Clear();
            foreach (var item in items)
            {
                if (!SelectedItems.Contains(item))
                {
                    SelectedItems.Add(item);
                }
            }

            ResetAnchorIfUnselected();
        }
    }

    /// <summary>
    /// Both the given items and all their descendants from getChildren are removed. Removing a
    /// parent therefore also drops any selected children.
    /// </summary>
    public void RemoveFromSelection(
        IEnumerable items,
        Func<object, IEnumerable?>? getChildren = null)
    {
        // The items are flattened before the scope opens, and it does not matter if some of them
        // were not selected.
        var flattened = FlattenItems(items, getChildren);
        using (BeginUpdate())
        {
            foreach (var flattenedItem in flattened)
            {
                SelectedItems.Remove(flattenedItem);
            }

            ResetAnchorIfUnselected();
        }
    }

    /// <summary>
    /// This removes every selected item that is not in the given collection. For example, with
    /// selection [A, B, C] and items {A, C}, only B is removed.
    /// </summary>
    public void RetainSelection(IReadOnlyCollection<object> items)
    {
        var retained = new HashSet<object>(items);
        using (BeginUpdate())
        {
            // Walking backwards means RemoveAt does not shift the indices that are still to be
            // visited.
            for (var index = SelectedItems.Count - 1; index >= 0; index--)
            {
                if (!retained.Contains(SelectedItems[index]))
                {
                    SelectedItems.RemoveAt(index);
                }
            }

            ResetAnchorIfUnselected();
        }
    }

    /// <summary>
    /// flatItems must list the items in display order for Shift ranges to work. Because returning
    /// from inside the using block still disposes the scope, each path raises at most one
    /// SelectionChanged.
    /// </summary>
    public void HandleSelection(
        object item,
        bool ctrl,
        bool shift,
        IReadOnlyList<object>? flatItems = null)
    {
        using (BeginUpdate())
        {
            // Ctrl toggles the clicked item. A removal leaves the anchor as it was, and an
            // addition moves the anchor to the new item.
            if (ctrl)
            {
                if (SelectedItems.Contains(item))
                {
                    SelectedItems.Remove(item);
                    return;
                }

                SelectedItems.Add(item);
                _anchorItem = item;
                return;
            }

            // Shift without an anchor is handled as a plain click further down.
            if (shift && _anchorItem != null)
            {
                // An existing List is reused so that IndexOf can be called on it. A null list
                // becomes empty, so both lookups return -1.
                var items = flatItems as List<object> ?? new List<object>(flatItems ?? Array.Empty<object>());
                var anchorIndex = items.IndexOf(_anchorItem);
                var targetIndex = items.IndexOf(item);

                // The range includes both ends and works in either direction, and the anchor is
                // not moved. For example, anchor at 5 and click at 2 selects indices 2 to 5.
                if (anchorIndex >= 0 && targetIndex >= 0)
                {
                    var start = Math.Min(anchorIndex, targetIndex);
                    var end = Math.Max(anchorIndex, targetIndex);

                    SelectedItems.Clear();
                    for (var index = start; index <= end; index++)
                    {
                        SelectedItems.Add(items[index]);
                    }

                    return;
                }

                // If the anchor or the target is missing from flatItems, this behaves as a plain
                // click and resets the anchor.
                SelectedItems.Clear();
                SelectedItems.Add(item);
                _anchorItem = item;
                return;
            }

            SelectedItems.Clear();
            SelectedItems.Add(item);
            _anchorItem = item;
        }
    }

    public void Clear()
    {
        using (BeginUpdate())
        {
            SelectedItems.Clear();
            _anchorItem = null;
        }
    }

    /// <summary>
    /// Flattens nested items into a single list, parent before children.
    /// </summary>
    public static List<object> FlattenItems(
        IEnumerable? items,
        Func<object, IEnumerable?>? getChildren = null)
    {
        // Items come in depth-first pre-order: each item comes before all of its descendants.
        // Without getChildren only the top level is listed.
        var result = new List<object>();
        FlattenRecursive(items, result, getChildren);
        return result;
    }

    private static void FlattenRecursive(
        IEnumerable? items,
        List<object> result,
        Func<object, IEnumerable?>? getChildren)
    {
        if (items == null)
        {
            return;
        }

        foreach (var item in items)
        {
            result.Add(item);
            if (getChildren != null)
            {
                FlattenRecursive(getChildren(item), result, getChildren);
            }
        }
    }

    /// <summary>
    /// This gives the rows a user can see. A hidden item and its whole subtree are left out. An
    /// item is added even when collapsed, but its children are only followed if isExpanded is null
    /// or returns true.
    /// </summary>
    public static List<object> FlattenVisibleItems(
        IEnumerable? items,
        Func<object, IEnumerable?>? getChildren = null,
        Func<object, bool>? isExpanded = null,
        Func<object, bool>? isVisible = null)
    {
        var result = new List<object>();
        FlattenVisibleRecursive(items, result, getChildren, isExpanded, isVisible);
        return result;
    }

    private static void FlattenVisibleRecursive(
        IEnumerable? items,
        List<object> result,
        Func<object, IEnumerable?>? getChildren,
        Func<object, bool>? isExpanded,
        Func<object, bool>? isVisible)
    {
        if (items == null)
        {
            return;
        }

        foreach (var item in items)
        {
            if (isVisible != null && !isVisible(item))
            {
                continue;
            }

            result.Add(item);

            if (getChildren != null && (isExpanded == null || isExpanded(item)))
            {
                FlattenVisibleRecursive(getChildren(item), result, getChildren, isExpanded, isVisible);
            }
        }
    }

    private void OnSelectedItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Inside a scope the change is only recorded; EndUpdate raises the event later.
        if (_updateDepth > 0)
        {
            _changePending = true;
            return;
        }

        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ResetAnchorIfUnselected()
    {
        if (_anchorItem != null && !SelectedItems.Contains(_anchorItem))
        {
            _anchorItem = null;
        }
    }

    private void EndUpdate()
    {
        _updateDepth--;
        // Only the outermost scope may raise the event, and only if something changed. Nested
        // scopes just decrease the depth.
        if (_updateDepth > 0 || !_changePending)
        {
            return;
        }

        _changePending = false;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opening the scope increases the depth. Clearing _state makes a second Dispose do nothing, so
    /// the depth cannot fall twice.
    /// </summary>
    private sealed class UpdateScope : IDisposable
    {
        private MultiSelectState? _state;

        internal UpdateScope(MultiSelectState state)
        {
            _state = state;
            state._updateDepth++;
        }

        public void Dispose()
        {
            var state = _state;
            _state = null;
            state?.EndUpdate();
        }
    }
}
