using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;
using GridSizeMode = SimOs.Core.Dashboard.Models.GridSizeMode;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableComponentGrid : TrackableObject
{
    /// <summary>
    /// The Changing hooks near the end of the class run before the generated setter stores a new
    /// value, so they can still read the old one.
    /// </summary>
    [ObservableProperty]
    private int padding = 0;

    [ObservableProperty]
    private int cellGap = 0;

    [ObservableProperty]
    private ObservableCollection<double>? columnWidths;

    [ObservableProperty]
    private ObservableCollection<double>? rowHeights;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasColumnDefinitions))]
    private ObservableCollection<EditableGridTrackDefinition>? columnDefinitions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRowDefinitions))]
    private ObservableCollection<EditableGridTrackDefinition>? rowDefinitions;

    /// <summary>
    /// Number of columns; a new grid starts with one.
    /// </summary>
    [ObservableProperty]
    private int columns = 1;

    /// <summary>
    /// Number of rows; a new grid starts with one.
    /// </summary>
    [ObservableProperty]
    private int rows = 1;

    public bool HasColumnDefinitions => ColumnDefinitions != null && ColumnDefinitions.Count > 0;
    public bool HasRowDefinitions => RowDefinitions != null && RowDefinitions.Count > 0;

    /// <summary>
    /// Does nothing if definitions already exist. Otherwise it creates one default definition for
    /// each current column, with Index values from 0 to Columns - 1.
    /// </summary>
    public void EnableColumnDefinitions()
    {
        if (ColumnDefinitions != null) return;
        ColumnDefinitions = new ObservableCollection<EditableGridTrackDefinition>(
            Enumerable.Range(0, Columns).Select(i => new EditableGridTrackDefinition { Index = i }));
        OnPropertyChanged(nameof(HasColumnDefinitions));
    }

    public void EnableRowDefinitions()
    {
        if (RowDefinitions != null) return;
        RowDefinitions = new ObservableCollection<EditableGridTrackDefinition>(
            Enumerable.Range(0, Rows).Select(i => new EditableGridTrackDefinition { Index = i }));
        OnPropertyChanged(nameof(HasRowDefinitions));
    }

    public void DisableColumnDefinitions()
    {
        ColumnDefinitions = null;
        OnPropertyChanged(nameof(HasColumnDefinitions));
    }

    public void DisableRowDefinitions()
    {
        RowDefinitions = null;
        OnPropertyChanged(nameof(HasRowDefinitions));
    }

    /// <summary>
    /// Enabling first guarantees that the collection exists. The increment then goes through
    /// OnColumnsChanged, where SyncTrackDefinitions appends the new track. For example, with 3
    /// columns and no definitions, it creates indices 0 to 2, and the increment adds index 3.
    /// </summary>
    public void AddColumnTrack()
    {
        EnableColumnDefinitions();
        Columns++;
    }

    /// <summary>
    /// Ignored if this is the last column, if definitions are disabled, or if the index is out of
    /// range. Decrementing after RemoveAt leaves the count equal to the collection size, so the
    /// sync only renumbers. For example, removing index 1 from indices 0 to 3 leaves 0, 2, 3, which
    /// become 0, 1, 2.
    /// </summary>
    public void RemoveColumnTrack(int index)
    {
        if (Columns <= 1 || ColumnDefinitions == null || index < 0 || index >= ColumnDefinitions.Count) return;
        ColumnDefinitions.RemoveAt(index);
        Columns--;
        // Re-index remaining definitions
        for (int i = 0; i < ColumnDefinitions.Count; i++)
            ColumnDefinitions[i].Index = i;
    }

    public void AddRowTrack()
    {
        EnableRowDefinitions();
        Rows++;
    }

    public void RemoveRowTrack(int index)
    {
        if (Rows <= 1 || RowDefinitions == null || index < 0 || index >= RowDefinitions.Count) return;
        RowDefinitions.RemoveAt(index);
        Rows--;
        for (int i = 0; i < RowDefinitions.Count; i++)
            RowDefinitions[i].Index = i;
    }

    /// <summary>
    /// The initializer sets the counts while no definitions exist yet, so no sync runs. Explicit
    /// definitions win. If there are none, each stored width or height becomes a Fixed definition
    /// whose Value is that size. The raw width and height lists are kept as well.
    /// </summary>
    public static EditableComponentGrid FromDomain(DashboardGridDefinition domain)
    {
        var editable = new EditableComponentGrid
        {
            Columns = domain.Columns,
            Rows = domain.Rows,
            Padding = domain.Padding,
            CellGap = domain.CellGap,
        };
        if (domain.ColumnWidths is { Count: > 0 })
            editable.ColumnWidths = new(domain.ColumnWidths);

        if (domain.RowHeights is { Count: > 0 })
            editable.RowHeights = new(domain.RowHeights);

        if (domain.ColumnDefinitions is { Count: > 0 })
            editable.ColumnDefinitions = new(
                domain.ColumnDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)));
        else if (domain.ColumnWidths is { Count: > 0 })
        {
            editable.ColumnDefinitions = new(domain.ColumnWidths.Select((w, i) =>
                new EditableGridTrackDefinition { Index = i, Mode = GridSizeMode.Fixed, Value = w }));
        }

        if (domain.RowDefinitions is { Count: > 0 })
            editable.RowDefinitions = new(
                domain.RowDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)));
        else if (domain.RowHeights is { Count: > 0 })
        {
            editable.RowDefinitions = new(domain.RowHeights.Select((w, i) =>
                new EditableGridTrackDefinition { Index = i, Mode = GridSizeMode.Fixed, Value = w }));
        }

        return editable;
    }

    /// <summary>
    /// Collections that are null stay null. Non-null ones are copied into new lists, so the
    /// returned definition does not share them with this object.
    /// </summary>
    public DashboardGridDefinition ToDomain()
    {
        var domain = new DashboardGridDefinition
        {
            Columns = Columns,
            Rows = Rows,
            ColumnWidths = ColumnWidths?.ToList(),
            RowHeights = RowHeights?.ToList(),
            ColumnDefinitions = ColumnDefinitions?.Select(d => d.ToDomain()).ToList(),
            RowDefinitions = RowDefinitions?.Select(d => d.ToDomain()).ToList(),
            Padding = Padding,
            CellGap = CellGap,
        };
        return domain;
    }

    /// <summary>
    /// Definitions are assigned before the counts, so a change of Columns or Rows syncs the new
    /// collections to the domain counts. Unlike FromDomain, this does not build definitions from
    /// widths or heights. An empty or missing list leaves null.
    /// </summary>
    public void ApplyFrom(DashboardGridDefinition domain)
    {
        ColumnDefinitions = domain.ColumnDefinitions is { Count: > 0 }
            ? new(domain.ColumnDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)))
            : null;

        RowDefinitions = domain.RowDefinitions is { Count: > 0 }
            ? new(domain.RowDefinitions.Select((d, i) => EditableGridTrackDefinition.FromDomain(d, i)))
            : null;

        // The setter skips an equal value, so the sync runs only when the count actually changes.
        Columns = domain.Columns;
        Rows = domain.Rows;
        Padding = domain.Padding;
        CellGap = domain.CellGap;
        ColumnWidths = domain.ColumnWidths is { Count: > 0 } ? new ObservableCollection<double>(domain.ColumnWidths) : null;
        RowHeights = domain.RowHeights is { Count: > 0 } ? new ObservableCollection<double>(domain.RowHeights) : null;
    }

    /// <summary>
    /// Trims from the end, then appends entries whose Index is the current size, then renumbers
    /// every entry. For example, a size of 2 with a target of 4 appends indices 2 and 3. A target
    /// of zero or below empties the collection.
    /// </summary>
    private static void SyncTrackDefinitions(ObservableCollection<EditableGridTrackDefinition> collection, int targetCount)
    {
        while (collection.Count > targetCount)
            collection.RemoveAt(collection.Count - 1);
        while (collection.Count < targetCount)
            collection.Add(new EditableGridTrackDefinition { Index = collection.Count });
        for (int i = 0; i < collection.Count; i++)
            collection[i].Index = i;
    }

    partial void OnColumnsChanging(int value)
    {
        RaisePropertyChangeForHistory(nameof(Columns), Columns, value);
    }

    /// <summary>
    /// Runs after the new count is stored. It does nothing while definitions are disabled, so
    /// counts can change freely without a collection.
    /// </summary>
    partial void OnColumnsChanged(int value)
    {
        if (ColumnDefinitions != null)
        {
            SyncTrackDefinitions(ColumnDefinitions, value);
            OnPropertyChanged(nameof(HasColumnDefinitions));
        }
    }

    partial void OnRowsChanging(int value)
    {
        RaisePropertyChangeForHistory(nameof(Rows), Rows, value);
    }

    /// <summary>
    /// Same as OnColumnsChanged, but for rows: the sync runs only when row definitions exist.
    /// </summary>
    partial void OnRowsChanged(int value)
    {
        if (RowDefinitions != null)
        {
            SyncTrackDefinitions(RowDefinitions, value);
            OnPropertyChanged(nameof(HasRowDefinitions));
        }
    }

    partial void OnPaddingChanging(int value)
    {
        RaisePropertyChangeForHistory(nameof(Padding), Padding, value);
    }

    partial void OnCellGapChanging(int value)
    {
        RaisePropertyChangeForHistory(nameof(CellGap), CellGap, value);
    }

    partial void OnColumnWidthsChanging(ObservableCollection<double>? value)
    {
        RaisePropertyChangeForHistory(nameof(ColumnWidths), ColumnWidths, value);
    }

    partial void OnRowHeightsChanging(ObservableCollection<double>? value)
    {
        RaisePropertyChangeForHistory(nameof(RowHeights), RowHeights, value);
    }

    /// <summary>
    /// Replacing or clearing a whole collection is reported as one change, with the old and new
    /// collection references.
    /// </summary>
    partial void OnColumnDefinitionsChanging(ObservableCollection<EditableGridTrackDefinition>? value)
    {
        RaisePropertyChangeForHistory(nameof(ColumnDefinitions), ColumnDefinitions, value);
    }

    partial void OnRowDefinitionsChanging(ObservableCollection<EditableGridTrackDefinition>? value)
    {
        RaisePropertyChangeForHistory(nameof(RowDefinitions), RowDefinitions, value);
    }
}
