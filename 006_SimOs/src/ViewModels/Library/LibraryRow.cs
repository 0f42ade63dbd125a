using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Services.Library;

namespace SimOs.ViewModels.Library;

public sealed partial class LibraryRow : ObservableObject {
    private bool? _isChecked = false;

    /// <param name="categoryOrder">Position of the category within its software list; keeps the tree
    /// in authored order instead of sorting categories alphabetically.</param>
    public LibraryRow(
        LibraryGroupKey group,
        string category,
        int categoryOrder,
        string title,
        LibraryStatus status,
        object payload)
        : this(LibraryRowKind.Item, 2, title, group, category, categoryOrder, payload) {
        Status = status;
        // CannotImport items start uncheckable; OnStatusChanged keeps this in step when the status
        // later changes.
        CanCheck = status != LibraryStatus.CannotImport;
    }

    internal List<LibraryRow> Children { get; } = [];

    private LibraryRow(
        LibraryRowKind kind,
        int depth,
        string title,
        LibraryGroupKey group,
        string category,
        int categoryOrder,
        object payload) {
        Kind = kind;
        Depth = depth;
        // A group row passes an empty category and a category row passes its own name, so neither
        // is null here.
        Group = group ?? throw new ArgumentNullException(nameof(group));
        Category = category ?? throw new ArgumentNullException(nameof(category));
        CategoryOrder = categoryOrder;
        Title = title ?? throw new ArgumentNullException(nameof(title));
        Payload = payload;
    }

    public LibraryRowKind Kind { get; }

    public int Depth { get; }

    public LibraryGroupKey Group { get; }

    /// <remarks>
    /// Empty for a group row, which sits above every category.
    /// </remarks>
    public string Category { get; }

    /// <remarks>
    /// Zero for a group row.
    /// </remarks>
    public int CategoryOrder { get; }

    /// <remarks>
    /// <see langword="null"/> is the partial state of a group or category whose checkable descendants
    /// are only partly checked.
    /// </remarks>
    public bool? IsChecked {
        get => _isChecked;
        // Only the tree sets this, so the counters on ancestors stay consistent with the ticks.
        internal set => SetProperty(ref _isChecked, value);
    }

    [ObservableProperty]
    private string _title;

    /// <remarks>
    /// Changing the status of an item re-derives <see cref="CanCheck"/> via
    /// <see cref="OnStatusChanged"/>; CannotImport rows cannot be checked.
    /// </remarks>
    [ObservableProperty]
    private LibraryStatus _status;

    [ObservableProperty]
    private object _payload;

    [ObservableProperty]
    private string _choice;

    /// <remarks>
    /// Expanded by default.
    /// </remarks>
    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    public partial bool CanCheck { get; internal set; }

    /// <summary>
    /// The filtered total of matching items beneath a group or category row.
    /// </summary>
    [ObservableProperty]
    public partial int Count { get; internal set; }

    internal LibraryRow Parent { get; set; }

    /// <summary>
    /// Matching, Checkable and CheckedCount are running totals over matching items beneath a group
    /// or category row. They stay zero on item rows.
    /// </summary>
    internal int Matching { get; set; }

    internal int Checkable { get; set; }

    internal int CheckedCount { get; set; }

    /// <summary>
    /// The Counted values record what this item last added to its ancestors, so the same amount can
    /// be subtracted before recounting.
    /// </summary>
    internal bool CountedMatch { get; set; }

    internal bool CountedCheckable { get; set; }

    internal bool CountedChecked { get; set; }

    /// <summary>
    /// The status last tallied in the tree's status counts, so a later status change can move the
    /// count from the old bucket to the new one.
    /// </summary>
    internal LibraryStatus CountedStatus { get; set; }

    internal static LibraryRow CreateGroup(LibraryGroupKey group)
        => new(LibraryRowKind.Group, 0, group.DisplayName, group, string.Empty, categoryOrder: 0, payload: group);

    internal static LibraryRow CreateCategory(LibraryGroupKey group, string category, int categoryOrder)
        => new(LibraryRowKind.Category, 1, category, group, category, categoryOrder, payload: null);

    partial void OnStatusChanged(LibraryStatus value) {
        // Group and category rows derive CanCheck from their descendants, so a status change must
        // not overwrite it.
        if (Kind == LibraryRowKind.Item) {
            CanCheck = value != LibraryStatus.CannotImport;
        }
    }
}
