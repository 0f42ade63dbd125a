using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Thin ViewModel wrapper for <see cref="DashboardGridDefinition"/>.
/// </summary>
public partial class EditableGridDefinition : TrackableObject
{
    // ----------------------------------------------------------------
    // Observable properties
    // ----------------------------------------------------------------

    [ObservableProperty] private int columns = 8;
    [ObservableProperty] private int rows = 5;
    [ObservableProperty] private int padding = 4;
    [ObservableProperty] private int? paddingTop;
    [ObservableProperty] private int? paddingBottom;
    [ObservableProperty] private int? paddingLeft;
    [ObservableProperty] private int? paddingRight;
    [ObservableProperty] private int cellGap = 2;

    [ObservableProperty] private ObservableCollection<double>? columnWidths;
    [ObservableProperty] private ObservableCollection<double>? rowHeights;

    // ----------------------------------------------------------------
    // Per-track definition collections
    // Null = proportional grid (use columns/rows + column widths/row heights)
    // Non-null = per-track mode (synced 1:1 with columns/rows count)
    // ----------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasColumnDefinitions))]
    private ObservableCollection<EditableGridTrackDefinition>? columnDefinitions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRowDefinitions))]
    private ObservableCollection<EditableGridTrackDefinition>? rowDefinitions;

    /// <summary>
    /// True only for a non-null, non-empty collection, so per-track mode with zero tracks still
    /// reads false.
    /// </summary>
    public bool HasColumnDefinitions => ColumnDefinitions is { Count: > 0 };

    public bool HasRowDefinitions => RowDefinitions is { Count: > 0 };

    // ----------------------------------------------------------------
    // Auto-sync: keep track collections in lock-step with Columns / Rows
    // ----------------------------------------------------------------

    partial void OnColumnsChanged(int value)
    {
        // In proportional mode there is nothing to keep in step; the toolkit setter calls this
        // hook only after the value has actually changed.
        if (ColumnDefinitions is null) return;
        SyncTrackDefinitions(ColumnDefinitions, value);
        // Adding or removing items does not reassign ColumnDefinitions, so the attribute-driven
        // notification never fires here; it is raised by hand so bindings re-read the flag.
        OnPropertyChanged(nameof(HasColumnDefinitions));
    }

    partial void OnRowsChanged(int value)
    {
        if (RowDefinitions is null) return;
        SyncTrackDefinitions(RowDefinitions, value);
        OnPropertyChanged(nameof(HasRowDefinitions));
    }

    /// <summary>
    /// Makes the collection hold exactly targetCount tracks, e.g. 3 tracks with target 5 gains
    /// tracks with Index 3 and 4, and 5 tracks with target 2 loses the last three.
    /// </summary>
    private static void SyncTrackDefinitions(ObservableCollection<EditableGridTrackDefinition> collection, int targetCount)
    {
        // Grow
        while (collection.Count < targetCount)
        {
            // Each new default track takes the position it is appended at.
            collection.Add(new EditableGridTrackDefinition { Index = collection.Count });
        }
        // Shrink
        while (collection.Count > targetCount)
        {
            // Trims from the end, so tracks at lower positions keep their settings.
            collection.RemoveAt(collection.Count - 1);
        }
        // Re-index all
        for (var i = 0; i < collection.Count; i++)
        {
            // Rewrites every Index to its position, so indices stay correct even if the collection
            // was edited before this call.
            collection[i].Index = i;
        }
    }

    // ----------------------------------------------------------------
    // Per-track mode management
    // ----------------------------------------------------------------

    /// <summary>Switches to per-track column definitions, seeding from the current count.</summary>
    public void EnableColumnDefinitions()
    {
        // Any existing collection, even an empty one, counts as enabled, and its settings are
        // kept.
        if (ColumnDefinitions is not null) return; // Already per-track
        ColumnDefinitions = new ObservableCollection<EditableGridTrackDefinition>(
            Enumerable.Range(0, Columns).Select(i => new EditableGridTrackDefinition { Index = i }));
        OnPropertyChanged(nameof(HasColumnDefinitions));
    }

    /// <summary>Switches to per-track row definitions, seeding from the current count.</summary>
    public void EnableRowDefinitions()
    {
        if (RowDefinitions is not null) return; // Already per-track
        RowDefinitions = new ObservableCollection<EditableGridTrackDefinition>(
            Enumerable.Range(0, Rows).Select(i => new EditableGridTrackDefinition { Index = i }));
        OnPropertyChanged(nameof(HasRowDefinitions));
    }

    /// <summary>Disables per-track columns (reverts to proportional grid).</summary>
    public void DisableColumnDefinitions()
    {
        // Discards all per-track settings; enabling again seeds fresh default tracks.
        ColumnDefinitions = null;
        OnPropertyChanged(nameof(HasColumnDefinitions));
    }

    /// <summary>Disables per-track rows (reverts to proportional grid).</summary>
    public void DisableRowDefinitions()
    {
        RowDefinitions = null;
        OnPropertyChanged(nameof(HasRowDefinitions));
    }

    // ----------------------------------------------------------------
    // Track add / remove
    // ----------------------------------------------------------------

    /// <summary>Adds a new column track, ensuring per-track mode is active.</summary>
    public void AddColumnTrack()
    {
        // Ensures the collection exists, so the increment's hook appends one default track at the
        // end, e.g. Columns 8 to 9 adds a track with Index 8.
        EnableColumnDefinitions();
        Columns++;
    }

    /// <summary>
    /// Removes the column track at <paramref name="index"/> and decrements <see cref="Columns"/>.
    /// Pods that span the removed column are clamped to remain within the new grid bounds.
    /// </summary>
    public void RemoveColumnTrack(int index, IEnumerable<EditablePodPlacement>? pods = null)
    {
        // Returns silently when removal would leave no columns, when per-track mode is off, or
        // when the index is outside the collection.
        if (Columns <= 1 || ColumnDefinitions is null || index < 0 || index >= ColumnDefinitions.Count) return;
        // The track is removed before the count drops, so the decrement's hook finds the
        // collection already at the new size and only reindexes; decrementing first would let the
        // hook drop the last track and this line remove a second one.
        ColumnDefinitions.RemoveAt(index);
        Columns--;
        for (var i = 0; i < ColumnDefinitions.Count; i++) ColumnDefinitions[i].Index = i;
        // Every supplied pod is clamped, but none is shifted left to follow the removed column.
        ClampPodsToColumns(pods, Columns);
    }

    /// <summary>Adds a new row track, ensuring per-track mode is active.</summary>
    public void AddRowTrack()
    {
        EnableRowDefinitions();
        Rows++;
    }

    /// <summary>
    /// Removes the row track at <paramref name="index"/> and decrements <see cref="Rows"/>.
    /// Pods that span the removed row are clamped to remain within the new grid bounds.
    /// </summary>
    public void RemoveRowTrack(int index, IEnumerable<EditablePodPlacement>? pods = null)
    {
        // Same guards as column removal, applied to rows.
        if (Rows <= 1 || RowDefinitions is null || index < 0 || index >= RowDefinitions.Count) return;
        // Removed before the decrement for the same reason as in column removal.
        RowDefinitions.RemoveAt(index);
        Rows--;
        for (var i = 0; i < RowDefinitions.Count; i++) RowDefinitions[i].Index = i;
        ClampPodsToRows(pods, Rows);
    }

    private static void ClampPodsToColumns(IEnumerable<EditablePodPlacement>? pods, int columnCount)
    {
        // With a count of zero, the span clamp would have a minimum of 1 above its maximum, which
        // Math.Clamp rejects.
        if (pods is null || columnCount <= 0) return;
        foreach (var pod in pods)
        {
            // Span is clamped first so columnCount - ColumnSpan is never negative. Example: with 4
            // columns, a pod at Column 3 with span 2 keeps span 2 and moves to Column 2; a span of
            // 6 becomes 4 and Column becomes 0.
            pod.ColumnSpan = Math.Clamp(pod.ColumnSpan, 1, columnCount);
            pod.Column = Math.Clamp(pod.Column, 0, columnCount - pod.ColumnSpan);
        }
    }

    private static void ClampPodsToRows(IEnumerable<EditablePodPlacement>? pods, int rowCount)
    {
        if (pods is null || rowCount <= 0) return;
        foreach (var pod in pods)
        {
            pod.RowSpan = Math.Clamp(pod.RowSpan, 1, rowCount);
            pod.Row = Math.Clamp(pod.Row, 0, rowCount - pod.RowSpan);
        }
    }

    // ----------------------------------------------------------------
    // Mapping helpers
    // ----------------------------------------------------------------

    public static EditableGridDefinition FromDomain(DashboardGridDefinition domain)
    {
        // The track collections are still null during this initializer, so the Columns and Rows
        // hooks return early and the counts are copied without syncing.
        var editable = new EditableGridDefinition
        {
            Columns      = domain.Columns,
            Rows         = domain.Rows,
            Padding      = domain.Padding,
            PaddingTop   = domain.PaddingTop,
            PaddingBottom = domain.PaddingBottom,
            PaddingLeft  = domain.PaddingLeft,
            PaddingRight = domain.PaddingRight,
            CellGap      = domain.CellGap
        };

        // Empty or missing lists stay null, so they read as proportional sizing.
        if (domain.ColumnWidths is { Count: > 0 })
        {
            editable.ColumnWidths = new ObservableCollection<double>(domain.ColumnWidths);
        }

        if (domain.RowHeights is { Count: > 0 })
        {
            editable.RowHeights = new ObservableCollection<double>(domain.RowHeights);
        }

        if (domain.ColumnDefinitions is { Count: > 0 })
        {
            // The Select overload passes each definition's position, which becomes its Index.
            editable.ColumnDefinitions = new ObservableCollection<EditableGridTrackDefinition>(
                domain.ColumnDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)));
        }

        if (domain.RowDefinitions is { Count: > 0 })
        {
            editable.RowDefinitions = new ObservableCollection<EditableGridTrackDefinition>(
                domain.RowDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)));
        }

        return editable;
    }

    public DashboardGridDefinition ToDomain()
    {
        // Lists are copied into new ones and nulls pass through, so an empty list that was loaded
        // through FromDomain comes back as null.
        return new DashboardGridDefinition
        {
            Columns      = Columns,
            Rows         = Rows,
            Padding      = Padding,
            PaddingTop   = PaddingTop,
            PaddingBottom = PaddingBottom,
            PaddingLeft  = PaddingLeft,
            PaddingRight = PaddingRight,
            CellGap      = CellGap,
            ColumnWidths = ColumnWidths?.ToList(),
            RowHeights   = RowHeights?.ToList(),
            ColumnDefinitions = ColumnDefinitions?.Select(d => d.ToDomain()).ToList(),
            RowDefinitions    = RowDefinitions?.Select(d => d.ToDomain()).ToList()
        };
    }

    public void ApplyFrom(DashboardGridDefinition domain)
    {
        // Collections are assigned before the counts so the Columns and Rows hooks resize the new
        // collections to the domain counts; a hook runs only if the count differs from the current
        // one, so an unchanged count leaves the collection at the length it was given.
        ColumnDefinitions = domain.ColumnDefinitions is { Count: > 0 }
            ? new ObservableCollection<EditableGridTrackDefinition>(
                domain.ColumnDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)))
            : null;
        RowDefinitions = domain.RowDefinitions is { Count: > 0 }
            ? new ObservableCollection<EditableGridTrackDefinition>(
                domain.RowDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)))
            : null;

        Columns      = domain.Columns;
        Rows         = domain.Rows;
        Padding      = domain.Padding;
        PaddingTop   = domain.PaddingTop;
        PaddingBottom = domain.PaddingBottom;
        PaddingLeft  = domain.PaddingLeft;
        PaddingRight = domain.PaddingRight;
        CellGap      = domain.CellGap;
        // As in FromDomain, an empty list is stored as null.
        ColumnWidths = domain.ColumnWidths is { Count: > 0 }
            ? new ObservableCollection<double>(domain.ColumnWidths)
            : null;
        RowHeights = domain.RowHeights is { Count: > 0 }
            ? new ObservableCollection<double>(domain.RowHeights)
            : null;
    }
}
