using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using SimOs.Services.Library;

namespace SimOs.ViewModels.Library;

/// <summary>
/// The library dialog's view model: group → category → row, filterable by search text and status, one
/// checkable per row, with the flat list WPF renders kept in step with the tree's expansion state.
/// </summary>
/// <remarks>
/// Filters match item rows, never group rows; a group stays when any descendant matches.
/// </remarks>
public sealed class LibraryTree {
    private readonly FlatRows _rows = new();
    private readonly List<LibraryRow> _groups = [];
    private readonly Dictionary<string, LibraryRow> _groupsById = [];
    private readonly Dictionary<(string GroupId, string Category), LibraryRow> _categories = [];
    private readonly Dictionary<LibraryStatus, int> _statusCounts = [];
    private LibraryStatus? _statusFilter;
    private string _search;
    private Func<LibraryGroupKey, bool> _groupFilter;
    private int _selected;

    public LibraryTree() {
        // Every status starts at zero so StatusCounts can be indexed and incremented without a
        // missing-key check.
        foreach (var status in Enum.GetValues<LibraryStatus>()) {
            _statusCounts[status] = 0;
        }
    }

    public ObservableCollection<LibraryRow> Rows => _rows;

    /// <remarks>
    /// Counts checked <em>items</em>; groups and categories are just ticks over items and would
    /// double-count when a whole group is filed at once.
    /// </remarks>
    public int SelectedCount => _selected;

    public IReadOnlyDictionary<LibraryStatus, int> StatusCounts => _statusCounts;

    /// <remarks>
    /// First-match placement keeps the collection grouped: a later arrival joins its existing group or
    /// category node instead of opening a second one.
    /// </remarks>
    public void AddRange(IEnumerable<LibraryRow> items) {
        ArgumentNullException.ThrowIfNull(items);
        var touched = new HashSet<LibraryRow>();

        foreach (var item in items) {
            if (item.Kind != LibraryRowKind.Item) {
                throw new ArgumentException("Only item rows can be added.", nameof(items));
            }
            if (item.Parent != null) {
                throw new ArgumentException("The row is already in a tree.", nameof(items));
            }

            var category = EnsureCategory(item);
            item.Parent = category;
            InsertSorted(category.Children, item, CompareItems);

            item.CountedStatus = item.Status;
            _statusCounts[item.Status]++;
            // The tick is set before Resync so the first counted contribution already includes it.
            item.IsChecked = item.CanCheck && IsCheckedByDefault(item.Status);
            if (item.IsChecked == true) {
                _selected++;
            }
            Resync(item, touched);
        }

        RefreshAll(touched);
        Reconcile();
    }

    /// <summary>
    /// Re-projects one item after its backing record changed (reclassified, renamed, replaced), without
    /// rebuilding the tree or losing any node identity.
    /// </summary>
    public void Update(LibraryRow item) {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Parent == null) {
            throw new ArgumentException("The row is not in the tree.", nameof(item));
        }

        var previouslyChecked = item.IsChecked == true;
        bool isChecked = previouslyChecked;
        // A status change re-counts statuses and resets the tick to the default for the new
        // status; an unchanged status keeps the user's tick.
        if (item.CountedStatus != item.Status) {
            _statusCounts[item.CountedStatus]--;
            _statusCounts[item.Status]++;
            item.CountedStatus = item.Status;
            isChecked = IsCheckedByDefault(item.Status);
        }
        // An item that can no longer be checked always loses its tick, even when its status did
        // not change.
        isChecked &= item.CanCheck;
        if (isChecked != previouslyChecked) {
            _selected += isChecked ? 1 : -1;
            item.IsChecked = isChecked;
        }

        var previouslyMatched = item.CountedMatch;
        var touched = new HashSet<LibraryRow>();
        Resync(item, touched);
        RefreshAll(touched);
        // Membership in the flat list can only change when the match result flips, so otherwise
        // skip the rebuild.
        if (previouslyMatched != item.CountedMatch) {
            Reconcile();
        }
    }

    /// <summary>
    /// Ticking a group or category ticks every item beneath it; ticking an item refreshes its chain
    /// of ancestors once rather than per row.
    /// </summary>
    /// <remarks>
    /// Only items the current filter shows are ticked, so importing a filtered selection takes no
    /// surprise rows.
    /// </remarks>
    public void SetChecked(LibraryRow row, bool isChecked) {
        ArgumentNullException.ThrowIfNull(row);
        var touched = new HashSet<LibraryRow>();
        if (row.Kind == LibraryRowKind.Item) {
            SetItemChecked(row, isChecked, touched);
        } else {
            foreach (var item in ItemsUnder(row)) {
                // Hidden or uncheckable items are skipped, so a filtered group tick leaves them as
                // they were.
                if (item.CountedMatch && item.CanCheck) {
                    SetItemChecked(item, isChecked, touched);
                }
            }
        }
        RefreshAll(touched);
    }

    /// <summary>
    /// Drives <see cref="LibraryRow.IsExpanded"/> and the flat list together.
    /// </summary>
    public void SetExpanded(LibraryRow row, bool isExpanded) {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind == LibraryRowKind.Item || row.IsExpanded == isExpanded) {
            return;
        }

        row.IsExpanded = isExpanded;
        int index = _rows.IndexOf(row);
        // A collapsed or filtered-out ancestor keeps this row out of the flat list, so only the
        // flag changes.
        if (index < 0) {
            return;
        }

        if (isExpanded) {
            var visible = new List<LibraryRow>();
            foreach (var child in row.Children) {
                Emit(child, visible);
            }
            _rows.InsertRange(index + 1, visible);
        } else {
            int count = 0;
            // Rows deeper than this node that follow it contiguously are its visible descendants;
            // the scan stops at the first row of equal or lesser depth.
            while (index + 1 + count < _rows.Count && _rows[index + 1 + count].Depth > row.Depth) {
                count++;
            }
            _rows.RemoveRange(index + 1, count);
        }
    }

    /// <param name="status">
    /// <see langword="null"/> shows every status.
    /// </param>
    /// <param name="groupFilter">
    /// Decides which groups stay; <see langword="null"/> keeps every group.
    /// </param>
    public void SetFilter(
        LibraryStatus? status,
        string search,
        Func<LibraryGroupKey, bool> groupFilter = null) {
        var normalizedSearch = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        // Ordinal comparison on the trimmed text; a blank or whitespace search counts as no
        // search. Delegates are compared by reference.
        if (status == _statusFilter && string.Equals(normalizedSearch, _search, StringComparison.Ordinal)
            && groupFilter == _groupFilter) {
            return;
        }

        _statusFilter = status;
        _search = normalizedSearch;
        _groupFilter = groupFilter;

        var nodes = new List<LibraryRow>();
        foreach (var group in _groups) {
            // Totals are zeroed here because every item's CountedMatch is cleared below, so its
            // old contribution is never subtracted.
            group.Matching = 0;
            group.Checkable = 0;
            group.CheckedCount = 0;
            nodes.Add(group);
            foreach (var category in group.Children) {
                category.Matching = 0;
                category.Checkable = 0;
                category.CheckedCount = 0;
                nodes.Add(category);
            }
        }
        // New run membership: every row is touched so a row that stopped matching leaves the list and
        // one that started matching joins.
        var touched = new HashSet<LibraryRow>(nodes);
        foreach (var group in _groups) {
            foreach (var item in ItemsUnder(group)) {
                // With CountedMatch false, Resync's subtraction is a no-op and only the fresh
                // contribution is added.
                item.CountedMatch = false;
                Resync(item, touched);
            }
        }
        RefreshAll(touched);
        Reconcile();
    }

    /// <remarks>
    /// Walks groups, categories, then items.
    /// </remarks>
    public IEnumerable<LibraryRow> CheckedItems() {
        foreach (var group in _groups) {
            foreach (var item in ItemsUnder(group)) {
                if (item.IsChecked == true) {
                    yield return item;
                }
            }
        }
    }

    /// <remarks>
    /// The default selection checks what is new, replaces something, or needs a choice, and leaves
    /// everything else alone.
    /// </remarks>
    private static bool IsCheckedByDefault(LibraryStatus status) => status switch {
        LibraryStatus.New or LibraryStatus.Replaces or LibraryStatus.NeedsChoice => true,
        _ => false
    };

    private static int CompareGroups(LibraryRow left, LibraryRow right) {
        // Device groups sort before other groups; within each kind, groups sort by title ignoring
        // case.
        int devices = right.Group.IsDevice.CompareTo(left.Group.IsDevice);
        return devices != 0
            ? devices
            : StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title);
    }

    private static int CompareCategories(LibraryRow left, LibraryRow right) {
        int order = left.CategoryOrder.CompareTo(right.CategoryOrder);
        return order != 0
            ? order
            : StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title);
    }

    private static int CompareItems(LibraryRow left, LibraryRow right)
        => StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title);

    /// <remarks>
    /// Binary insertion after any equal entries, so ties keep their arrival order.
    /// </remarks>
    private static void InsertSorted(List<LibraryRow> list, LibraryRow row, Comparison<LibraryRow> compare) {
        int low = 0;
        int high = list.Count;
        while (low < high) {
            // Ties move low past equal entries, so a new row lands after all rows that compare
            // equal.
            int middle = (low + high) >> 1;
            if (compare(list[middle], row) <= 0) {
                low = middle + 1;
            } else {
                high = middle;
            }
        }
        list.Insert(low, row);
    }

    private static IEnumerable<LibraryRow> ItemsUnder(LibraryRow row) {
        if (row.Kind == LibraryRowKind.Item) {
            yield return row;
            yield break;
        }
        foreach (var child in row.Children) {
            foreach (var grandchild in ItemsUnder(child)) {
                yield return grandchild;
            }
        }
    }

    private static void Emit(LibraryRow node, List<LibraryRow> output) {
        // An item shows only while it matches; a group or category shows only while at least one
        // matching item sits beneath it.
        if (node.Kind == LibraryRowKind.Item ? !node.CountedMatch : node.Matching == 0) {
            return;
        }
        output.Add(node);
        if (node.IsExpanded) {
            foreach (var child in node.Children) {
                Emit(child, output);
            }
        }
    }

    private static void RefreshAll(IEnumerable<LibraryRow> nodes) {
        foreach (var node in nodes) {
            node.Count = node.Matching;
            node.CanCheck = node.Checkable > 0;
            // Nothing checkable or nothing checked gives false, all checked gives true, and
            // anything between gives null. For example, 2 of 5 checkable items checked gives null.
            node.IsChecked = node.Checkable == 0 || node.CheckedCount == 0
                ? false
                : node.CheckedCount == node.Checkable
                    ? true
                    : null;
        }
    }

    private LibraryRow EnsureCategory(LibraryRow item) {
        // Categories are keyed by group id and category name, so equal names in different groups
        // stay separate nodes.
        if (_categories.TryGetValue((item.Group.Id, item.Category), out var existing)) {
            return existing;
        }

        if (!_groupsById.TryGetValue(item.Group.Id, out var group)) {
            group = LibraryRow.CreateGroup(item.Group);
            _groupsById[item.Group.Id] = group;
            InsertSorted(_groups, group, CompareGroups);
        }

        var category = LibraryRow.CreateCategory(item.Group, item.Category, item.CategoryOrder);
        category.Parent = group;
        InsertSorted(group.Children, category, CompareCategories);
        _categories[(item.Group.Id, item.Category)] = category;
        return category;
    }

    private bool Matches(LibraryRow item)
        => (_statusFilter == null || item.Status == _statusFilter)
            && (_groupFilter == null || _groupFilter(item.Group))
            && (_search == null || item.Title.Contains(_search, StringComparison.CurrentCultureIgnoreCase));

    private void SetItemChecked(LibraryRow item, bool isChecked, HashSet<LibraryRow> touched) {
        bool effective = isChecked && item.CanCheck;
        if (item.IsChecked == effective) {
            return;
        }
        _selected += effective ? 1 : -1;
        item.IsChecked = effective;
        Resync(item, touched);
    }

    /// <remarks>
    /// Subtracts the item's previously counted contribution, recounts it, and adds it back, so each
    /// change costs one walk up the ancestors instead of recounting the whole tree.
    /// </remarks>
    private void Resync(LibraryRow item, HashSet<LibraryRow> touched) {
        // Order matters: the old contribution must be removed using the counted flags before they
        // are overwritten, or ancestors keep stale totals.
        Contribute(item, -1, touched);
        item.CountedMatch = Matches(item);
        item.CountedCheckable = item.CanCheck;
        item.CountedChecked = item.IsChecked == true;
        Contribute(item, 1, touched);
    }

    private static void Contribute(LibraryRow item, int sign, HashSet<LibraryRow> touched) {
        // Items that did not match never added to their ancestors, so there is nothing to subtract
        // or add.
        if (!item.CountedMatch) {
            return;
        }
        for (var node = item.Parent; node != null; node = node.Parent) {
            node.Matching += sign;
            if (item.CountedCheckable) {
                node.Checkable += sign;
                if (item.CountedChecked) {
                    node.CheckedCount += sign;
                }
            }
            // Every ancestor is collected so RefreshAll recomputes Count, CanCheck and IsChecked
            // only where totals moved.
            touched.Add(node);
        }
    }

    private void Reconcile() {
        var visible = new List<LibraryRow>();
        foreach (var group in _groups) {
            Emit(group, visible);
        }
        _rows.Reconcile(visible);
    }

    /// <summary>
    /// Flat rendering over the tree, with range operations that raise a single reset instead of one
    /// event per row.
    /// </summary>
    private sealed class FlatRows : ObservableCollection<LibraryRow> {
        public void InsertRange(int index, IReadOnlyList<LibraryRow> rows) {
            if (rows.Count == 0) {
                return;
            }
            if (rows.Count == 1) {
                Insert(index, rows[0]);
                return;
            }
            CheckReentrancy();
            ((List<LibraryRow>)Items).InsertRange(index, rows);
            RaiseReset();
        }

        public void RemoveRange(int index, int count) {
            if (count == 0) {
                return;
            }
            if (count == 1) {
                RemoveAt(index);
                return;
            }
            CheckReentrancy();
            ((List<LibraryRow>)Items).RemoveRange(index, count);
            RaiseReset();
        }

        /// <remarks>
        /// A single node entering or leaving raises one event; anything else replaces the contents
        /// wholesale.
        /// </remarks>
        public void Reconcile(List<LibraryRow> desired) {
            var current = new HashSet<LibraryRow>(Items);
            var next = new HashSet<LibraryRow>(desired);
            int stale = 0;
            int entering = 0;
            foreach (var row in Items) {
                if (!next.Contains(row)) {
                    stale++;
                }
            }
            foreach (var row in desired) {
                if (!current.Contains(row)) {
                    entering++;
                }
            }
            if (stale + entering == 0) {
                return;
            }
            // Exactly one stale row and nothing entering: remove it in place so the view keeps its
            // scroll position and selection.
            if (stale + entering == 1 && stale == 1) {
                for (int index = 0; index < Count; index++) {
                    if (!next.Contains(this[index])) {
                        RemoveAt(index);
                        return;
                    }
                }
            }
            // Exactly one entering row: its index in the desired list is also its index here,
            // because every other row is already in place.
            if (stale + entering == 1) {
                for (int index = 0; index < desired.Count; index++) {
                    if (!current.Contains(desired[index])) {
                        Insert(index, desired[index]);
                        return;
                    }
                }
            }
            // Two or more changes, or a reorder, fall back to replacing everything and raising one
            // Reset.
            CheckReentrancy();
            var target = (List<LibraryRow>)Items;
            target.Clear();
            target.AddRange(desired);
            RaiseReset();
        }

        private void RaiseReset() {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
