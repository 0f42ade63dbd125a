/*
 * Edits a gradient effect through at most three stops (start, optional middle, end) plus a
 * direction or free angle, and reports user edits through the Changed event. LoadEffect cuts an
 * incoming gradient down to these stops and fills the stop view models with Changed suppressed,
 * then raises it once; BuildEffect reads them back into a new GradientEffect. Stop colour and
 * position edits, the middle-stop toggle, the direction radios and the angle slider all end in
 * RaiseChanged. Position edits and the toggle re-run RefreshBounds so each visible stop's drag
 * range stays between its neighbours, and Direction and AngleDegrees update each other behind a
 * guard flag.
 */
namespace SimOs.ViewModels.Led;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;
using SimOs.ViewModels.Led.Effects;
using GradientStop = SimOs.Core.Led.Gradient.GradientStop;

public sealed partial class LedSidebarGradientEditorViewModel : ObservableObject, IEffectEditorViewModel
{
    /// <summary>
    /// Last free angle; kept while an axis or diagonal direction is active and written into every
    /// built effect.
    /// </summary>
    private double _customAngleDegrees;
    /// <summary>
    /// Taken from the loaded effect and passed back unchanged by BuildEffect; nothing here edits
    /// it.
    /// </summary>
    private GradientAnimationMode? _animationMode;
    /// <summary>
    /// While true, RaiseChanged does nothing, so the many property writes of a load produce a
    /// single Changed at its end.
    /// </summary>
    private bool _suppressChanged;
    /// <summary>
    /// Set while a direction change writes AngleDegrees, so OnAngleDegreesChanged does not turn
    /// that write back into a direction change.
    /// </summary>
    private bool _isSyncingAngleFromDirection;

    public LedSidebarGradientEditorViewModel()
    {
        this.Start = new LedSidebarGradientStopViewModel(LedSidebarGradientStopRole.Start, 0d, Colors.Red);
        this.Middle = new LedSidebarGradientStopViewModel(LedSidebarGradientStopRole.Middle, 0.5d, Colors.White);
        this.End = new LedSidebarGradientStopViewModel(LedSidebarGradientStopRole.End, 1d, Colors.Blue);

        // The hidden Middle stop is observed too; OnStopPropertyChanged ignores it until
        // HasMiddleStop is on.
        foreach (var stop in new[] { this.Start, this.Middle, this.End })
        {
            stop.PropertyChanged += this.OnStopPropertyChanged;
        }

        this.Start.IsSelected = true;
        this.RefreshBounds();
    }

    public event EventHandler? Changed;

    public LedSidebarGradientStopViewModel Start { get; }

    public LedSidebarGradientStopViewModel Middle { get; }

    public LedSidebarGradientStopViewModel End { get; }

    /// <summary>
    /// Middle is left out while HasMiddleStop is false, so BuildEffect and RefreshBounds see only
    /// two stops.
    /// </summary>
    public IReadOnlyList<LedSidebarGradientStopViewModel> Stops => this.HasMiddleStop
        ? [this.Start, this.Middle, this.End]
        : [this.Start, this.End];

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LedSidebarGradientEditorViewModel.Stops))]
    public partial bool HasMiddleStop { get; set; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LedSidebarGradientEditorViewModel.IsRightSelected))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LedSidebarGradientEditorViewModel.IsDownSelected))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LedSidebarGradientEditorViewModel.IsLeftSelected))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LedSidebarGradientEditorViewModel.IsUpSelected))]
    public partial GradientDirection Direction { get; set; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial double AngleDegrees { get; set; }

    public bool IsRightSelected => this.Direction == GradientDirection.LeftToRight;

    public bool IsDownSelected => this.Direction == GradientDirection.TopToBottom;

    public bool IsLeftSelected => this.Direction == GradientDirection.RightToLeft;

    public bool IsUpSelected => this.Direction == GradientDirection.BottomToTop;

    public static GradientEffect ReduceToSidebarStops(GradientEffect gradient)
    {
        ArgumentNullException.ThrowIfNull(gradient);
        // Gradients with three or fewer stops come back as they are, unsorted; only longer ones
        // are reduced and sorted.
        return gradient.Stops.Count > 3 ? gradient with { Stops = ReduceStops(gradient.Stops) } : gradient;
    }

    public void Select(LedSidebarGradientStopViewModel stop)
    {
        ArgumentNullException.ThrowIfNull(stop);

        foreach (var item in new[] { this.Start, this.Middle, this.End })
        {
            // Middle is included even when hidden, so it is deselected along with the rest.
            item.IsSelected = ReferenceEquals(item, stop);
        }
    }

    public void DragStop(LedSidebarGradientStopViewModel stop, double fraction)
    {
        ArgumentNullException.ThrowIfNull(stop);

        // The fraction becomes a whole percent and is then held inside the stop's neighbour
        // bounds: 0.234 gives 23, and with MinPercent 30 the stop lands at 30.
        var percent = Math.Round(Math.Clamp(fraction, 0d, 1d) * 100d, MidpointRounding.AwayFromZero);
        stop.Percent = Math.Clamp(percent, stop.MinPercent, stop.MaxPercent);
    }

    public ILedEffect BuildEffect()
    {
        // Holds two or three stops depending on HasMiddleStop; Distribution is always PerGroup,
        // whatever the loaded effect had.
        return new GradientEffect
        {
            Stops = this.Stops.Select(s => s.ToModel()).ToArray(),
            Direction = this.Direction,
            CustomAngleDegrees = this._customAngleDegrees,
            AnimationMode = this._animationMode,
            Distribution = GradientDistribution.PerGroup,
        };
    }

    public void LoadEffect(ILedEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);

        // An effect that is not a GradientEffect throws here.
        var gradient = (GradientEffect)effect;
        var stops = ReduceStops(gradient.Stops);

        this._suppressChanged = true;
        try
        {
            // With no stops, Start and End keep their values; with one, Start and End both take
            // it.
            if (stops.Count > 0)
            {
                Assign(this.Start, stops[0]);
                Assign(this.End, stops[stops.Count - 1]);
            }

            // Set before the middle is assigned, because turning it on places a sampled default
            // middle stop that the loaded stop must then overwrite.
            this.HasMiddleStop = stops.Count == 3;
            if (stops.Count == 3)
            {
                Assign(this.Middle, stops[1]);
            }

            // The custom angle is stored before Direction so that OnDirectionChanged syncs the
            // slider to the loaded angle.
            this._customAngleDegrees = gradient.CustomAngleDegrees;
            this._animationMode = gradient.AnimationMode;
            this.Direction = gradient.Direction;
            // Direction's change handler does not run when the loaded value equals the current
            // one, so the slider is synced here explicitly.
            this.SyncAngleDegreesFromDirection();
            this.Select(this.Start);
            this.RefreshBounds();
        }
        finally
        {
            this._suppressChanged = false;
        }

        // Raised outside the suppression, once per load, even when nothing changed.
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    private static IReadOnlyList<GradientStop> ReduceStops(IReadOnlyList<GradientStop> stops)
    {
        var ordered = stops.OrderBy(s => s.Position).ToArray();
        if (ordered.Length <= 3)
        {
            return ordered;
        }

        // Keeps the interior stop nearest 50%: positions 0, 0.2, 0.45, 0.7 and 1 reduce to 0, 0.45
        // and 1.
        var middle = ordered[1..^1].MinBy(s => Math.Abs(s.Position - 0.5d))!;
        return [ordered[0], middle, ordered[^1]];
    }

    private static void Assign(LedSidebarGradientStopViewModel target, GradientStop source)
    {
        // Each write fires OnStopPropertyChanged; during a load it only refreshes bounds, since
        // Changed is suppressed.
        target.Color = source.Color.ToMediaColor();
        target.Position = source.Position;
        target.ExtensionData = source.ExtensionData;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SelectDirection(GradientDirection direction)
    {
        this.Direction = direction;
    }

    partial void OnHasMiddleStopChanged(bool value)
    {
        if (value)
        {
            // Place a fresh middle stop at 50% (clamped between the outer stops),
            // drop any carried-over ExtensionData, and colour it by sampling the
            // two-stop gradient at that position. The operator then edits colour
            // and position freely.
            var fraction = Math.Clamp(0.5d, this.Start.Position, this.End.Position);
            // Samples just the two outer stops, wrapped as an immutable array without copying;
            // with Start at 0.6 the clamp puts the new stop at 0.6 rather than 0.5.
            var between = ImmutableCollectionsMarshal.AsImmutableArray([this.Start.ToModel(), this.End.ToModel()]);
            // The previous suppression state is restored afterwards, so a middle stop turned on
            // inside LoadEffect stays silent, while a user toggle raises Changed once at the end
            // rather than per property.
            var suppressed = this._suppressChanged;
            this._suppressChanged = true;
            try
            {
                this.Middle.ExtensionData = null;
                this.Middle.Position = fraction;
                this.Middle.Color = GradientEvaluator.Sample(between, fraction);
            }
            finally
            {
                this._suppressChanged = suppressed;
            }

            this.Select(this.Middle);
        }
        else if (this.Middle.IsSelected)
        {
            // Hiding the middle while it is selected moves the selection to Start, so a visible
            // stop stays selected.
            this.Select(this.Start);
        }

        // The visible stop list has changed, so the neighbour bounds are recomputed.
        this.RefreshBounds();
        this.RaiseChanged();
    }

    partial void OnDirectionChanged(GradientDirection value)
    {
        this.SyncAngleDegreesFromDirection();
        this.RaiseChanged();
    }

    partial void OnAngleDegreesChanged(double value)
    {
        if (this._isSyncingAngleFromDirection)
        {
            return;
        }

        // Angle slider moves onto an axis (0°, 90°, 180°, 270°, 360°) match the quick
        // direction radios exactly — the typed value is a synonym, not the source.
        if (TryMatchAxisDirection(value, out var direction))
        {
            // Setting an axis direction runs OnDirectionChanged, which raises Changed and resnaps
            // the slider, so 360 shows as 0; if Direction already is that axis, nothing is raised
            // and the custom angle stays as it was.
            this.Direction = direction;
            return;
        }

        this._customAngleDegrees = value;
        // Assigning Custom again would not fire OnDirectionChanged, so Changed is raised directly;
        // moving from LeftToRight to 30 instead stores 30 and switches to Custom, whose handler
        // raises Changed.
        if (this.Direction == GradientDirection.Custom)
        {
            this.RaiseChanged();
            return;
        }

        this.Direction = GradientDirection.Custom;
    }

    private void SyncAngleDegreesFromDirection()
    {
        this._isSyncingAngleFromDirection = true;
        try
        {
            this.AngleDegrees = AngleForDirection(this.Direction, this._customAngleDegrees);
        }
        finally
        {
            this._isSyncingAngleFromDirection = false;
        }
    }

    private static double AngleForDirection(GradientDirection direction, double customAngleDegrees)
    {
        // Each named direction has a fixed angle; only Custom uses the stored angle, and unlisted
        // values fall back to 0.
        return direction switch
        {
            GradientDirection.LeftToRight => 0d,
            GradientDirection.TopToBottom => 90d,
            GradientDirection.RightToLeft => 180d,
            GradientDirection.BottomToTop => 270d,
            GradientDirection.DiagonalTlBr => 45d,
            GradientDirection.DiagonalTrBl => 135d,
            GradientDirection.DiagonalBrTl => 225d,
            GradientDirection.DiagonalBlTr => 315d,
            GradientDirection.Custom => customAngleDegrees,
            _ => 0d,
        };
    }

    /// <summary>
    /// Maps the angle slider to a quick-direction enum only when it lands on an axis (a 90° multiple).
    /// </summary>
    private static bool TryMatchAxisDirection(double angleDegrees, out GradientDirection direction)
    {
        // Exact comparison, so 89.9 stays a custom angle; the out value on failure is not used by
        // the caller.
        switch (angleDegrees)
        {
            case 0d or 360d: direction = GradientDirection.LeftToRight; return true;
            case 90d: direction = GradientDirection.TopToBottom; return true;
            case 180d: direction = GradientDirection.RightToLeft; return true;
            case 270d: direction = GradientDirection.BottomToTop; return true;
            default:
                direction = GradientDirection.LeftToRight;
                return false;
        }
    }

    private void OnStopPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(LedSidebarGradientStopViewModel.Color) or nameof(LedSidebarGradientStopViewModel.Position)))
        {
            return;
        }

        // Edits to the hidden middle stop change nothing the built effect contains, so they are
        // ignored.
        if (ReferenceEquals(sender, this.Middle) && !this.HasMiddleStop)
        {
            return;
        }

        if (e.PropertyName == nameof(LedSidebarGradientStopViewModel.Position))
        {
            this.RefreshBounds();
        }

        this.RaiseChanged();
    }

    private void RefreshBounds()
    {
        var stops = this.Stops;
        for (var i = 0; i < stops.Count; i++)
        {
            // Bounds are the neighbours' percents to one decimal, with 0 and 100 at the ends:
            // Start 0, Middle 40 and End 100 give Start 0–40, Middle 0–100 and End 40–100; a
            // hidden middle's bounds are not touched.
            stops[i].MinPercent = i == 0 ? 0d : Math.Round(stops[i - 1].Percent, 1);
            stops[i].MaxPercent = i == stops.Count - 1 ? 100d : Math.Round(stops[i + 1].Percent, 1);
        }
    }

    private void RaiseChanged()
    {
        if (!this._suppressChanged)
        {
            this.Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
