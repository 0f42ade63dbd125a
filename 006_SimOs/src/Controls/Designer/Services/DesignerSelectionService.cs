/*
 * Keeps the designer's selection as an ordered list of item references plus a set of their ids,
 * updating both together and setting each item's IsSelected flag as it enters or leaves. Ids are
 * turned into items by a resolver function supplied by the caller, and SelectAll walks the items
 * returned by a second supplied function. The optional SelectionFilter is applied by Select,
 * SelectRange, SelectAll and ReplaceItem. Each public method raises SelectionChanged at most once
 * per call, and only when its own work changed something; Dispose clears without raising it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Controls.Designer.Services
{
    /// <summary>
    /// Selection service backed by an ordered list of <see cref="IDesignerItem"/> references
    /// and a resolver function that maps ids to items.
    /// </summary>
    public sealed class DesignerSelectionService : IDesignerSelectionService, IDisposable
    {
        /// <summary>
        /// The list preserves selection order for SelectedItems, and the set answers membership
        /// checks. Every add and remove updates both, so they must stay in step.
        /// </summary>
        private readonly List<IDesignerItem> _selectedItems = new();
        private readonly HashSet<string> _selectedIds = new();

        private readonly Func<string, IDesignerItem?> _itemResolver;
        private readonly Func<IEnumerable<IDesignerItem>> _allItemsProvider;

        public DesignerSelectionService(
            Func<string, IDesignerItem?> itemResolver,
            Func<IEnumerable<IDesignerItem>> allItemsProvider)
        {
            _itemResolver = itemResolver;
            _allItemsProvider = allItemsProvider;
        }

        public IReadOnlyList<IDesignerItem> SelectedItems => _selectedItems.AsReadOnly();

        public event EventHandler? SelectionChanged;

        public Predicate<IDesignerItem>? SelectionFilter { get; set; }

        /// <summary>
        /// An id that does not resolve, or whose item fails the filter, changes nothing and raises
        /// nothing. For example, with {A, B} selected, Select("A") clears both and reselects A
        /// alone with one event. Select("A", true) in the same state returns without an event.
        /// </summary>
        public void Select(string id, bool addToSelection = false)
        {
            IDesignerItem? item = _itemResolver(id);
            if (item == null) return;
            if (SelectionFilter != null && !SelectionFilter(item)) return;

            if (!addToSelection)
            {
                // Skip if this item is already the sole selection
                if (_selectedIds.Count == 1 && _selectedIds.Contains(id)) return;

                ClearSelectionInternal();
            }
            else if (_selectedIds.Contains(id))
            {
                return;
            }

            _selectedIds.Add(id);
            _selectedItems.Add(item);
            item.IsSelected = true;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds to the existing selection without clearing it. Ids already selected, unresolved, or
        /// rejected by the filter are skipped, and the whole batch raises one event.
        /// </summary>
        public void SelectRange(IEnumerable<string> ids)
        {
            bool changed = false;
            foreach (string id in ids)
            {
                if (_selectedIds.Contains(id)) continue;

                IDesignerItem? item = _itemResolver(id);
                if (item != null && (SelectionFilter == null || SelectionFilter(item)))
                {
                    _selectedIds.Add(id);
                    _selectedItems.Add(item);
                    item.IsSelected = true;
                    changed = true;
                }
            }
            if (changed)
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Membership is checked by each provided item's Id. Items already selected stay where they
        /// are in the order, and new ones are appended after them.
        /// </summary>
        public void SelectAll()
        {
            bool changed = false;
            foreach (IDesignerItem item in _allItemsProvider())
            {
                if (!_selectedIds.Contains(item.Id))
                {
                    if (SelectionFilter == null || SelectionFilter(item))
                    {
                        _selectedIds.Add(item.Id);
                        _selectedItems.Add(item);
                        item.IsSelected = true;
                        changed = true;
                    }
                }
            }
            if (changed)
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Deselect(string id)
        {
            if (!_selectedIds.Remove(id)) return;

            // A linear search by Id. If no matching instance is in the list, the event is still
            // raised because the id was removed from the set.
            IDesignerItem? item = _selectedItems.FirstOrDefault(i => i.Id == id);
            if (item != null)
            {
                _selectedItems.Remove(item);
                item.IsSelected = false;
            }
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Swaps a selected item for another instance with the same Id while keeping its position
        /// in the order. Nothing happens if that Id is not selected or the instance is already the
        /// one held. The old instance always has IsSelected cleared.
        /// </summary>
        public void ReplaceItem(IDesignerItem replacement)
        {
            int index = _selectedItems.FindIndex(i => i.Id == replacement.Id);
            if (index < 0 || ReferenceEquals(_selectedItems[index], replacement)) return;
            _selectedItems[index].IsSelected = false;

            // Respect the selection filter — an item that no longer passes the
            // filter must leave the selection entirely, not linger as a deep copy.
            if (SelectionFilter != null && !SelectionFilter(replacement))
            {
                _selectedItems.RemoveAt(index);
                _selectedIds.Remove(replacement.Id);
            }
            else
            {
                _selectedItems[index] = replacement;
                replacement.IsSelected = true;
            }

            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An empty selection returns without raising the event.
        /// </summary>
        public void ClearSelection()
        {
            if (_selectedIds.Count == 0) return;
            ClearSelectionInternal();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsSelected(string id) => _selectedIds.Contains(id);

        /// <summary>
        /// The items' flags are cleared first, then the handlers are dropped.
        /// ClearSelectionInternal raises no event, so subscribers are not notified of this final
        /// clear.
        /// </summary>
        public void Dispose()
        {
            ClearSelectionInternal();
            SelectionChanged = null;
        }

        private void ClearSelectionInternal()
        {
            foreach (IDesignerItem item in _selectedItems)
                item.IsSelected = false;
            _selectedItems.Clear();
            _selectedIds.Clear();
        }
    }
}
