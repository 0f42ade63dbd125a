using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Resources.Strings;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace SimOs.ViewModels.Led.Effects;

/// <summary>
/// The editable ordered list of the gradient's stops — the right-hand
/// column of the effect editor's Gradient tab: a current-stops strip, the
/// stop rows with their percent fields, and the Add stop action. Row Label,
/// CanRemove, and the strip track the shared stop collection as stops are
/// added, removed, and dragged; CountText and the commands re-evaluate on
/// every collection change.
/// </summary>
public sealed partial class GradientStopListViewModel : ObservableObject
{
    /// <summary>
    /// Remove is refused at or below this count, so the gradient always keeps at least two stops.
    /// </summary>
    private const int MinimumStops = 2;

    /// <summary>Smallest position gap at which Add stop inserts between both stops.</summary>
    private const double MinimumInsertGap = 0.02;

    private readonly ObservableCollection<GradientStopViewModel> _stops;
    private readonly Action<GradientStopViewModel> _select;

    public ObservableCollection<GradientStopRowViewModel> Rows { get; } = [];

    /// <summary>Live preview strip: the current stops in position order.</summary>
    public Brush StripBrush { get; private set; } = Brushes.Transparent;

    public GradientStopListViewModel(
        ObservableCollection<GradientStopViewModel> stops,
        Action<GradientStopViewModel> select)
    {
        ArgumentNullException.ThrowIfNull(stops);
        ArgumentNullException.ThrowIfNull(select);
        _stops = stops;
        _select = select;
        // The list subscribes to the shared collection for its lifetime; Sync runs once here so
        // rows exist before the first change arrives.
        _stops.CollectionChanged += OnStopsCollectionChanged;
        Sync();
    }

    public string CountText => string.Format(CultureInfo.CurrentCulture, LedEffectEditorStrings.StopList_CountFormat, _stops.Count);

    /// <summary>Selects the stop the row controls.</summary>
    public void Select(GradientStopRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        _select(row.Stop);
    }

    /// <summary>Sets the row's stop from a 0–1 strip fraction, stepped to 0.01 and clamped to the ends.</summary>
    public void MoveStop(GradientStopRowViewModel row, double fraction)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (double.IsNaN(fraction))
        {
            return;
        }
        // Rounds to whole percents after clamping, e.g. 0.4567 becomes 0.46 and 1.3 becomes 1.0;
        // NaN is ignored above because Clamp and Round would pass it through.
        row.Stop.Position = Math.Round(Math.Clamp(fraction, 0, 1) * 100) / 100;
    }

    /// <summary>
    /// Inserts a stop midway between the selected stop and its successor when
    /// their gap is wide enough, with the color the gradient shows at that
    /// position — so adding a stop never changes the preview. Failing that gap,
    /// the widest gap anywhere is used.
    /// </summary>
    [RelayCommand]
    public void AddStop()
    {
        // Sorted by position so neighbours and gaps follow the strip, not insertion order.
        var ordered = _stops.OrderBy(stop => stop.Position).ToArray();
        var position = InsertPosition(ordered);
        var stop = new GradientStopViewModel(position, ColorAt(ordered, position));
        // Adding raises CollectionChanged, so Sync has already built and placed the new row before
        // it is selected.
        _stops.Add(stop);
        _select(stop);
    }

    /// <summary>Removes the row's stop; reselects a neighbour when the removed stop was selected.</summary>
    [RelayCommand(CanExecute = nameof(CanRemoveStop))]
    public void RemoveStop(GradientStopRowViewModel? row)
    {
        if (row is null || !CanRemoveStop(row))
        {
            return;
        }
        // Read before removal because Sync reorders and trims Rows during Remove.
        var wasSelected = row.Stop.IsSelected;
        var index = Rows.IndexOf(row);
        _stops.Remove(row.Stop);
        if (wasSelected && Rows.Count > 0)
        {
            // Clamping the old index picks the row that slid into its place, or the new last row
            // when the end stop was removed.
            _select(Rows[Math.Clamp(index, 0, Rows.Count - 1)].Stop);
        }
    }

    /// <summary>Midpoint of the selected stop and its successor, or of the widest gap when that pair's is too narrow.</summary>
    private static double InsertPosition(GradientStopViewModel[] ordered)
    {
        if (ordered.Length == 0)
        {
            return 0.5;
        }
        var selected = Array.FindIndex(ordered, stop => stop.IsSelected);
        // A selected last stop has no successor, so it falls through to the widest-gap search.
        if (selected >= 0 && selected < ordered.Length - 1
            && ordered[selected + 1].Position - ordered[selected].Position >= MinimumInsertGap)
        {
            return Snap((ordered[selected].Position + ordered[selected + 1].Position) / 2);
        }
        // The starting gap is 0 to the first stop; the loop also weighs each inner gap and the gap
        // from the last stop to 1. Example: stops at 0.1 and 0.4 give gaps 0.1, 0.3, 0.6, so the
        // stop goes at 0.7.
        var fromPosition = 0.0;
        var toPosition = ordered[0].Position;
        for (var index = 0; index <= ordered.Length; index++)
        {
            var from = index == 0 ? 0.0 : ordered[index - 1].Position;
            var to = index == ordered.Length ? 1.0 : ordered[index].Position;
            // Strictly greater, so on ties the earliest gap wins.
            if (to - from > toPosition - fromPosition)
            {
                fromPosition = from;
                toPosition = to;
            }
        }
        return Snap((fromPosition + toPosition) / 2);
    }

    private static double Snap(double position) => Math.Round(position * 100) / 100;

    /// <summary>Linear blend of the two stops surrounding <paramref name="position"/>, at the gradient's 8-bit RGB.</summary>
    private static Color ColorAt(GradientStopViewModel[] ordered, double position)
    {
        if (ordered.Length == 0)
        {
            return Colors.White;
        }
        // Both neighbours may be the same stop when the position lands exactly on one or lies
        // beyond the ends; span is then 0 and t is 0, so that stop's colour is copied.
        var lower = ordered.LastOrDefault(stop => stop.Position <= position) ?? ordered[0];
        var upper = ordered.FirstOrDefault(stop => stop.Position >= position) ?? ordered[ordered.Length - 1];
        static byte Lerp(byte from, byte to, double t) => (byte)Math.Round(from + (to - from) * t);
        var span = upper.Position - lower.Position;
        // Example: red at 0.2 and blue at 0.6, position 0.4 gives t = 0.5 and each channel the
        // rounded midpoint.
        var t = span <= 0 ? 0.0 : (position - lower.Position) / span;
        return Color.FromRgb(Lerp(lower.Color.R, upper.Color.R, t), Lerp(lower.Color.G, upper.Color.G, t), Lerp(lower.Color.B, upper.Color.B, t));
    }

    private bool CanRemoveStop(GradientStopRowViewModel? row) => row is not null && _stops.Count > MinimumStops;

    private void OnStopsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Sync();

    /// <summary>Reconciles the rows with the stop collection, then re-evaluates Label, CanRemove, and the strip.</summary>
    private void Sync()
    {
        // Snapshot with ToList because rows are removed while iterating; unsubscribing and Detach
        // stop the dropped row still reacting to its stop.
        foreach (var row in Rows.Where(row => !_stops.Contains(row.Stop)).ToList())
        {
            row.PropertyChanged -= OnRowPropertyChanged;
            row.Detach();
            Rows.Remove(row);
        }
        // Compared by reference, so each stop instance gets exactly one row even if two stops
        // compare equal.
        foreach (var stop in _stops.Where(stop => Rows.All(row => !ReferenceEquals(row.Stop, stop))).ToList())
        {
            var row = new GradientStopRowViewModel(stop);
            row.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(row);
        }
        Arrange();
        OnPropertyChanged(nameof(CountText));
        RemoveStopCommand.NotifyCanExecuteChanged();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A position change can reorder rows and change which is Start or End, so the full Arrange
        // runs; a colour change only needs the strip.
        if (e.PropertyName == nameof(GradientStopRowViewModel.Position))
        {
            Arrange();
            return;
        }
        if (e.PropertyName == nameof(GradientStopRowViewModel.Color))
        {
            RefreshStrip();
        }
    }

    private void Arrange()
    {
        var ordered = Rows.OrderBy(row => row.Position).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            // Moves rather than re-adding so bound row views keep their state while dragging.
            var current = Rows.IndexOf(ordered[index]);
            if (current != index)
            {
                Rows.Move(current, index);
            }
            ordered[index].Label = index == 0
                ? LedEffectEditorStrings.StopList_Start_Label
                : index == ordered.Length - 1
                    ? LedEffectEditorStrings.StopList_End_Label
                    : string.Format(CultureInfo.CurrentCulture, LedEffectEditorStrings.StopList_StopFormat, index + 1);
            ordered[index].CanRemove = ordered.Length > MinimumStops;
        }
        RefreshStrip();
    }

    /// <summary>Rebuilds the horizontal strip from the current stops, in position order.</summary>
    private void RefreshStrip()
    {
        var stops = new GradientStopCollection();
        foreach (var row in Rows)
        {
            stops.Add(new System.Windows.Media.GradientStop(row.Color, row.Position));
        }
        var brush = new LinearGradientBrush(stops, new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));
        // Frozen so the brush cannot change after it is published and can be shared with the view.
        brush.Freeze();
        StripBrush = brush;
        OnPropertyChanged(nameof(StripBrush));
    }
}
