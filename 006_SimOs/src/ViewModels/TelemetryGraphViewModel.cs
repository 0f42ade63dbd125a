#region TelemetryGraphViewModel.cs

// ReSharper disable LoopCanBeConvertedToQuery
// ReSharper disable RedundantCast

using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Appearance;
using ApplicationTheme = Wpf.Ui.Appearance.ApplicationTheme;

// ReSharper disable once HollowTypeName

namespace SimOs.ViewModels;

#region TelemetryGraphViewModel

public sealed partial class TelemetryGraphViewModel : ViewModelBase, IDisposable
{
    #region Constants

    // Right y-axis order matters: Gear is drawn first so RPM draws on top.
    //   - max points cap prevents unbounded memory growth.
    private const int MaxPoints = 20000;

    /// <summary>
    /// Averaging window for incoming frames, so each series gets at most about four points per
    /// second. With the 20000-point cap, that keeps roughly 5000 seconds (about 83 minutes) of
    /// history per series.
    /// </summary>
    private const double BucketLengthSeconds = 0.25;

    /// <summary>
    /// Averaged speeds smaller than this in magnitude are plotted as exactly zero. For example, a
    /// bucket average of 0.004 becomes 0.
    /// </summary>
    private const double SpeedZeroClamp = 0.01;

    /// <summary>
    /// Series and axis instances are kept so the ShowX handlers can toggle visibility and
    /// RefreshTheme can repaint them. The hidden gear axis is not stored, so it keeps its null
    /// paints after a theme change.
    /// </summary>
    private readonly LineSeries<ObservablePoint> _gearSeries;
    private readonly LineSeries<ObservablePoint> _rpmSeries;
    private readonly LineSeries<ObservablePoint> _speedSeries;
    private readonly Axis _timeAxis;
    private readonly Axis _speedAxis;
    private readonly Axis _rpmAxis;

    #endregion
    /// <summary>
    /// Running sums and counts for the bucket currently being filled. They are only meaningful
    /// while _hasBucket is true and are zeroed by ResetBucket.
    /// </summary>
    private double _bucketStartTime;

    private int _gearCount = 0;

    private double _gearSum = 0;

    private bool _hasBucket = false;

    private int _rpmCount = 0;

    private double _rpmSum = 0;

    private int _speedCount = 0;

    private double _speedSum = 0;

    #region Observable Properties

    [ObservableProperty] private ObservableCollection<ISeries>? _series;

    [ObservableProperty] private ObservableCollection<ICartesianAxis>? _xAxes;

    [ObservableProperty] private ObservableCollection<ICartesianAxis>? _yAxes;

    [ObservableProperty] private TimeSpan? _windowLength;

    [ObservableProperty] private bool _isLiveRecordingMode;

    #endregion

    #region _Fields

    private readonly ObservableCollection<ObservablePoint> _gearPoints = new();

    private readonly ObservableCollection<ObservablePoint> _rpmPoints = new();

    private readonly ObservableCollection<ObservablePoint> _speedPoints = new();

    #endregion

    /// <summary>
    /// While true, every processed frame slides the time axis to end at that frame. SetViewport
    /// turns it off and JumpToLive turns it back on.
    /// </summary>
    [ObservableProperty] private bool _isFollowMode = true;

    #region Observable Property Generators

    [ObservableProperty] private bool _showSpeed = true;

    [ObservableProperty] private bool _showGear = true;

    [ObservableProperty] private bool _showRpm = true;

    #endregion

    /// <summary>
    /// Captured during field initialization, so it records whichever thread constructed the
    /// instance. ShouldDispatchToOwner compares against it.
    /// </summary>
    private readonly int _ownerThreadId = Thread.CurrentThread.ManagedThreadId;

    #region Constructor / Disposable / ThemeChange

    #region TelemetryGraphViewModel (Constructor)

    public TelemetryGraphViewModel()
    {
        var paints = ChartThemeBridge.FromAppTheme();
        var axisText = paints.AxisText;
        var gridPaint = paints.Gridline;

        _speedSeries = new LineSeries<ObservablePoint>
        {
            Name = "Speed",
            GeometryStroke = null,
            GeometryFill = null,
            DataLabelsPaint = null,
            Fill = null,
            Stroke = new SolidColorPaint(_speedPaint),
            Values = _speedPoints,
            LineSmoothness = 0.2,
            ScalesYAt = 0 // left axis
        };


        _rpmSeries = new LineSeries<ObservablePoint>
        {
            Name = "RPM",
            DataLabelsPaint = null,
            GeometryStroke = null,
            GeometryFill = null,
            Fill = null,
            Stroke = new SolidColorPaint(_rpmPaint),
            Values = _rpmPoints,
            LineSmoothness = 0.4,
            ScalesYAt = 2 // right axis
        };

        _gearSeries = new LineSeries<ObservablePoint>
        {
            Name = "Gear",
            Stroke = new SolidColorPaint(_gearPaint),
            GeometryStroke = null, // no dots
            GeometryFill = null,
            Fill = null,
            DataLabelsPaint = null,
            Values = _gearPoints,
            LineSmoothness = 0,
            ScalesYAt = 1 // gear axis
        };

        Series =
        [
            _speedSeries,
            _gearSeries,
            _rpmSeries
        ];
        _timeAxis = new Axis
        {
            Name = "Time (s)",
            LabelsRotation = 0,
            MinStep = 1,
            TextSize = 14,
            NamePaint = axisText,
            LabelsPaint = axisText,
            SeparatorsPaint = gridPaint,

            Labeler = value =>
            {
                var ts = TimeSpan.FromSeconds(value);
                // Labels switch to an hours format once the value reaches 3600 seconds. For
                // example, 75 shows as 01:15 and 3700 as 01:01:40.
                return ts.ToString(value >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss");
            }
        };

        XAxes = new ObservableCollection<ICartesianAxis> { _timeAxis };
        _speedAxis = new Axis
        {
            Name = "Speed",
            Position = AxisPosition.Start,
            TextSize = 14,
            MinStep = 1,
            NamePaint = axisText,
            LabelsPaint = axisText,
            SeparatorsPaint = gridPaint
        };

        _rpmAxis = new Axis
        {
            Name = "RPM",
            Position = AxisPosition.End,
            TextSize = 14,
            MinStep = 1,
            NamePaint = axisText,
            LabelsPaint = axisText,
            SeparatorsPaint = gridPaint
        };
        YAxes =
        [
            _speedAxis,
            new Axis
            {
                Name = "Gear",
                Position = AxisPosition.End,
                TextSize = 14,
                MinStep = 1,
                ForceStepToMin = true,
                NamePaint = null, // invisible header
                LabelsPaint = null, // invisible gear labels
                SeparatorsPaint = null
            },
            _rpmAxis
        ];

        // The handler is subscribed to a static event, which keeps this instance reachable until
        // Dispose removes it.
        ApplicationThemeManager.Changed += OnAppThemeChanged;
    }

    #endregion
    /// <summary>
    /// Repaints only the three stored axes with paints for the current theme. Series stroke colors
    /// are not changed.
    /// </summary>
    public void RefreshTheme()
    {
        var p = ChartThemeBridge.FromAppTheme();
        SolidColorPaint axisText = p.AxisText;
        SolidColorPaint gridline = p.Gridline;

        ApplyChrome(_timeAxis, axisText, gridline);
        ApplyChrome(_speedAxis, axisText, gridline);
        ApplyChrome(_rpmAxis, axisText, gridline);
    }

    /// <summary>
    ///     Hot-swaps chart chrome to new paint instances. Geometry and series
    ///     paints are deliberately left untouched: data-point colors are fixed
    ///     semantic brands and must survive a theme change.
    /// </summary>
    private static void ApplyChrome(Axis axis, SolidColorPaint textPaint, SolidColorPaint gridPaint)
    {
        axis.NamePaint = textPaint;
        axis.LabelsPaint = textPaint;
        axis.SeparatorsPaint = gridPaint;
    }

    #region Dispose / OnAppThemeChange

    public void Dispose()
    {
        ApplicationThemeManager.Changed -= OnAppThemeChanged;
    }

    private void OnAppThemeChanged(ApplicationTheme currentApplicationTheme, Color systemAccent)
    {
        RefreshTheme();
    }

    #endregion
    #endregion
    public double LatestFrameSeconds { get; private set; }

    /// <summary>
    /// Accumulates one frame into the current time bucket. Each time the bucket spans
    /// BucketLengthSeconds, its averages become one point per series. Frames arriving off the owner
    /// thread are re-posted asynchronously, so the caller does not wait for processing.
    /// </summary>
    public void AddFrame(TelemetryData data)
    {
        if (data.IsNull)
            return;

        if (ShouldDispatchToOwner(out var dispatcher))
        {
            // BeginInvoke re-enters AddFrame on the owner thread at Background priority, and the
            // frame is processed there instead.
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => AddFrame(data)));
            return;
        }

        var x = data.ElapsedTime.TotalSeconds;
        LatestFrameSeconds = x;

        if (!_hasBucket)
        {
            _hasBucket = true;
            _bucketStartTime = x;
        }

        _speedSum += data.Speed;
        _speedCount++;

        _rpmSum += data.Rpm;
        _rpmCount++;

        _gearSum += data.Gear;
        _gearCount++;

        // Worked example: the bucket starts at 10.0 and frames arrive at 10.1, 10.2 and 10.26. At
        // 10.26 the gap is 0.26, so all three frames are averaged into a point at x = 10.26 and
        // the start moves to 10.25. The next frame then falls into that new bucket. After a long
        // gap, later iterations flush empty sums, which add no points, while the start catches up
        // in 0.25 s steps.
        while (_hasBucket && x - _bucketStartTime >= BucketLengthSeconds)
        {
            FlushBucket(x);
            ResetBucket();
            _bucketStartTime += BucketLengthSeconds;
        }

        if (_hasBucket && x - _bucketStartTime >= BucketLengthSeconds)
            _hasBucket = false;

        EnforceMemoryCap();

        if (IsFollowMode)
            UpdateWindow(x);
    }

    /// <summary>
    /// Writes the partially filled bucket out immediately, for example at the end of a recording.
    /// Off the owner thread, it blocks until the owner thread has done so.
    /// </summary>
    public void FlushCurrentBucket()
    {
        if (!_hasBucket)
        {
            return;
        }

        if (ShouldDispatchToOwner(out var dispatcher))
        {
            var flushAction = new Action(FlushCurrentBucket);
            dispatcher.Invoke(flushAction);
            return;
        }

        // The point is plotted at the bucket's start time, not at the latest frame time as
        // AddFrame does.
        FlushBucket(_bucketStartTime);
        ResetBucket();
        _hasBucket = false;
    }

    /// <summary>
    /// Averages each series' accumulated values and appends one point at x. A series whose count is
    /// zero gets no point.
    /// </summary>
    private void FlushBucket(double x)
    {
        if (_speedCount > 0)
        {
            var avgSpeed = _speedSum / _speedCount;
            if (Math.Abs(avgSpeed) < SpeedZeroClamp)
                avgSpeed = 0;
            _speedPoints.Add(new ObservablePoint(x, avgSpeed));
        }

        if (_gearCount > 0)
        {
            var avgGear = _gearSum / _gearCount;
            // Gear and RPM are rounded to whole numbers. Math.Round rounds midpoints to even, so
            // an average of 2.5 plots as 2 and 3.5 as 4.
            avgGear = Math.Round(avgGear);
            _gearPoints.Add(new ObservablePoint(x, avgGear));
        }

        if (_rpmCount > 0)
        {
            var avgRpm = _rpmSum / _rpmCount;
            avgRpm = Math.Round(avgRpm);
            _rpmPoints.Add(new ObservablePoint(x, avgRpm));
        }
    }

    private void ResetBucket()
    {
        _speedSum = 0;
        _speedCount = 0;
        _rpmSum = 0;
        _rpmCount = 0;
        _gearSum = 0;
        _gearCount = 0;
    }

    /// <summary>
    /// Returns true only when the caller is not the owner thread and the application dispatcher
    /// exists and runs on the owner thread. In every other case the caller runs the work itself.
    /// </summary>
    private bool ShouldDispatchToOwner(out Dispatcher dispatcher)
    {
        dispatcher = null!;

        if (Thread.CurrentThread.ManagedThreadId == _ownerThreadId)
            return false;

        var owner = Application.Current?.Dispatcher;
        if (owner is null)
            return false;

        if (owner.Thread.ManagedThreadId != _ownerThreadId)
            return false;

        dispatcher = owner;
        return true;
    }

    /// <summary>
    /// Drops at most one oldest point per series per call, once that series holds more than
    /// MaxPoints points.
    /// </summary>
    private void EnforceMemoryCap()
    {
        if (_speedPoints.Count > MaxPoints) _speedPoints.RemoveAt(0);
        if (_gearPoints.Count > MaxPoints) _gearPoints.RemoveAt(0);
        if (_rpmPoints.Count > MaxPoints) _rpmPoints.RemoveAt(0);
    }

    /// <summary>
    /// Shows the last WindowLength seconds ending at currentTimeSeconds, clamped at zero. For a 60
    /// s window, time 45 gives 0 to 45 and time 100 gives 40 to 100. A missing or non-positive
    /// window sets both limits to NaN.
    /// </summary>
    public void UpdateWindow(double currentTimeSeconds)
    {
        if (WindowLength is null || WindowLength <= TimeSpan.Zero)
        {
            _timeAxis.MinLimit = double.NaN;
            _timeAxis.MaxLimit = double.NaN;
            return;
        }

        var win = WindowLength.Value.TotalSeconds;
        var end = currentTimeSeconds;
        var start = Math.Max(0, end - win);

        _timeAxis.MinLimit = start;
        _timeAxis.MaxLimit = end;
    }

    public void SetViewport(double startSeconds, double endSeconds)
    {
        if (ShouldDispatchToOwner(out var dispatcher))
        {
            dispatcher.BeginInvoke(() => SetViewport(startSeconds, endSeconds));
            return;
        }

        // Empty or reversed ranges are ignored, and follow mode is left unchanged.
        if (endSeconds <= startSeconds)
        {
            return;
        }

        IsFollowMode = false;
        _timeAxis.MinLimit = startSeconds;
        _timeAxis.MaxLimit = endSeconds;
    }

    /// <summary>
    /// Re-enables follow mode and snaps the window to the most recently processed frame time.
    /// </summary>
    public void JumpToLive()
    {
        if (ShouldDispatchToOwner(out var dispatcher))
        {
            var jumpAction = new Action(JumpToLive);
            dispatcher.Invoke(jumpAction);
            return;
        }

        IsFollowMode = true;
        UpdateWindow(LatestFrameSeconds);
    }

    /// <summary>Bulk-load entry point. Live mode uses AddFrame/FlushCurrentBucket.</summary>
    public void SyncWithFrames(IEnumerable<TelemetryData> frames)
    {
        // Each frame goes through AddFrame with the same bucketing as live data. The last partial
        // bucket stays open until FlushCurrentBucket is called.
        Clear();
        foreach (var frame in frames)
            AddFrame(frame);
    }

    /// <summary>
    /// Empties all three series and discards the open bucket. The next AddFrame starts a fresh
    /// bucket at its own timestamp.
    /// </summary>
    public void Clear()
    {
        if (ShouldDispatchToOwner(out var dispatcher))
        {
            var clearAction = new Action(Clear);
            // Queued at the same priority as re-posted frames, so frames already queued run first.
            dispatcher.Invoke(DispatcherPriority.Background, clearAction);
            return;
        }

        _speedPoints.Clear();
        _gearPoints.Clear();
        _rpmPoints.Clear();
        _hasBucket = false;
        ResetBucket();

        _timeAxis.MinLimit = double.NaN;
        _timeAxis.MaxLimit = double.NaN;
    }

    /// <summary>
    /// Generated by the ObservableProperty on _showSpeed. Flipping the property hides or shows the
    /// series without removing its points; the two handlers below do the same for gear and RPM.
    /// </summary>
    partial void OnShowSpeedChanged(bool value)
    {
        _speedSeries.IsVisible = value;
    }

    partial void OnShowGearChanged(bool value)
    {
        _gearSeries.IsVisible = value;
    }

    partial void OnShowRpmChanged(bool value)
    {
        _rpmSeries.IsVisible = value;
    }

    #region Constants

    // Per-series colors.

    private static readonly SKColor _speedPaint = SKColors.CornflowerBlue;

    private static readonly SKColor _gearPaint = SKColors.Indigo;

    private static readonly SKColor _rpmPaint = SKColors.Orange;

    private static readonly SKColor _throttlePaint = SKColors.Green;

    private static readonly SKColor _brakePaint = SKColors.Red;

    private static readonly SKColor _clutchPaint = SKColors.Cyan;

    #endregion
}

#endregion

#endregion
