/*
 * Draws a live WPF graph of analog input samples held in an AnalogSampleHistory: a value plot with
 * threshold or stop lines, a lower strip, gap and edge markers, a trigger line, a legend, a value
 * grid and a time axis. While live, the history's Changed event only sets a dirty flag, and a
 * CompositionTarget.Rendering handler turns that flag into at most one InvalidateVisual per 33 ms.
 * Pausing freezes the window end in _frozenEnd; after that the mouse wheel zooms around the cursor
 * and a left drag pans, both clamped to the recorded span. Each OnRender copies the visible span
 * into one reused buffer, derives a value range from it, and draws through caches of frozen pens
 * and formatted text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Protocol;
using SimOs.Resources.Strings;
using Strings = SimOs.Resources.Strings;

namespace SimOs.Views.Controls.Device
{
    public sealed partial class AnalogSignalGraph : FrameworkElement
    {
        /// <summary>
        /// Swapping the history moves the Changed subscription to the new instance in
        /// OnHistoryChanged, re-anchors a paused view and re-evaluates the rendering hook.
        /// </summary>
        public static readonly DependencyProperty HistoryProperty =
            DependencyProperty.Register(nameof(History), typeof(AnalogSampleHistory), typeof(AnalogSignalGraph),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnHistoryChanged));

        /// <summary>
        /// Binds two-way by default, so wheel zoom applied through SetCurrentValue flows back to a
        /// bound source.
        /// </summary>
        public static readonly DependencyProperty WindowSecondsProperty =
            DependencyProperty.Register(nameof(WindowSeconds), typeof(double), typeof(AnalogSignalGraph),
                new FrameworkPropertyMetadata(5d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Toggling this snapshots or clears the frozen window end and adds or removes the
        /// per-frame rendering hook.
        /// </summary>
        public static readonly DependencyProperty IsPausedProperty =
            DependencyProperty.Register(nameof(IsPaused), typeof(bool), typeof(AnalogSignalGraph),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsPausedChanged));

        /// <summary>
        /// Wheel zoom clamps the window to this 20 ms to 60 s range.
        /// </summary>
        public const double MinimumWindowSeconds = 0.02;
        public const double MaximumWindowSeconds = 60;

        /// <summary>
        /// Vertical layout in device-independent units: legend 0–22, plot 28–188, strip 196–230,
        /// time labels from 234 within the 268 total height.
        /// </summary>
        private const double GraphHeight = 268;
        private const double LegendHeight = 22;
        /// <summary>
        /// Gutter holds the right-aligned value labels left of the plot; RightMargin is the space
        /// kept on the right.
        /// </summary>
        private const double Gutter = 58;
        private const double RightMargin = 10;
        private const double PlotTop = 28;
        private const double PlotHeight = 160;
        private const double StripGap = 8;
        private const double StripHeight = 34;
        /// <summary>
        /// 28 + 160 + 8 = 196.
        /// </summary>
        private const double StripTop = PlotTop + PlotHeight + StripGap;
        /// <summary>
        /// 196 + 34 + 4 = 234, just below the strip.
        /// </summary>
        private const double AxisTop = StripTop + StripHeight + 4;
        private const double LabelSize = 10;
        private const double DotSpacing = 6;
        /// <summary>
        /// Each wheel notch divides or multiplies the window by 1.25, so 5 s zooms in to 4 s or out
        /// to 6.25 s.
        /// </summary>
        private const double ZoomStep = 1.25;
        /// <summary>
        /// The pen, bevel pen and text caches are emptied wholesale once they reach this many
        /// entries, which bounds memory when brushes or labels keep changing.
        /// </summary>
        private const int CacheLimit = 256;
        // Every brush the panel draws with, bound as a dependency property so that a theme switch also re-renders a paused graph.
        private static readonly DependencyProperty MutedBrushProperty = RegisterBrush("MutedBrush", Brushes.Gray);
        private static readonly DependencyProperty GridBrushProperty = RegisterBrush("GridBrush", Brushes.DimGray);
        private static readonly DependencyProperty AccentBrushProperty = RegisterBrush("AccentBrush", Brushes.Cyan);
        private static readonly DependencyProperty AccentSoftBrushProperty = RegisterBrush("AccentSoftBrush", Brushes.DarkCyan);
        private static readonly DependencyProperty AmberBrushProperty = RegisterBrush("AmberBrush", Brushes.Orange);
        private static readonly DependencyProperty TealBrushProperty = RegisterBrush("TealBrush", Brushes.Teal);
        private static readonly DependencyProperty PinkBrushProperty = RegisterBrush("PinkBrush", Brushes.HotPink);
        private static readonly DependencyProperty CriticalBrushProperty = RegisterBrush("CriticalBrush", Brushes.Red);
        private static readonly DependencyProperty PrimaryBrushProperty = RegisterBrush("PrimaryBrush", Brushes.White);
        /// <summary>
        /// Changing the font replaces the instance that Text compares by reference, which drops
        /// every cached FormattedText.
        /// </summary>
        private static readonly DependencyProperty UiFontProperty =
            DependencyProperty.Register(nameof(UiFont), typeof(FontFamily), typeof(AnalogSignalGraph),
                new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Pairs each private property with the resource key the constructor binds it to through
        /// SetResourceReference; while a key does not resolve, the registered fallback value stays
        /// in effect.
        /// </summary>
        private static readonly (DependencyProperty Property, string Resource)[] BrushResources =
        [
            (MutedBrushProperty, "MutedTextBrush"),
            (GridBrushProperty, "SeparatorOverlayBrush"),
            (AccentBrushProperty, "AccentBrush"),
            (AccentSoftBrushProperty, "AccentSoftBrush"),
            (AmberBrushProperty, "AmberBrush"),
            (TealBrushProperty, "TealBrush"),
            (PinkBrushProperty, "LedGuidePinkBrush"),
            (CriticalBrushProperty, "SystemFillColorCriticalBrush"),
            (PrimaryBrushProperty, "TextPrimaryBrush"),
            (UiFontProperty, "UiFontFamily")
        ];
        /// <summary>
        /// Caps live redraws at roughly 30 per second.
        /// </summary>
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(33);

        /// <summary>
        /// Rebuilt by DrawEdges on every render and exposed through RenderedEdges as each mark's x
        /// position and double flag.
        /// </summary>
        private readonly List<AnalogRenderedEdge> _edges = [];
        /// <summary>
        /// The same buffer instance is passed to CopyWindow on every render.
        /// </summary>
        private readonly AnalogWindowBuffer _window = new();
        /// <summary>
        /// End of the visible window in microseconds while paused; null while live. Set on pause,
        /// history change, wheel zoom, drag and ShowSpanEndingAt.
        /// </summary>
        private long? _frozenEnd;
        /// <summary>
        /// Points of the figure opened by StartFigure; they are written to the geometry only in
        /// EndFigure.
        /// </summary>
        private readonly List<Point> _points = [];
        /// <summary>
        /// Font and DPI scale that the entries in _texts were laid out for.
        /// </summary>
        private FontFamily? _textFont;
        private double _textPixelsPerDip;
        /// <summary>
        /// Maps a source pen to its frozen bevel-joined clone.
        /// </summary>
        private readonly Dictionary<Pen, Pen> _bevelPens = [];
        /// <summary>
        /// Keyed by brush reference, so a theme change that yields new brushes creates new entries,
        /// while the stale ones remain until the limit clears the cache.
        /// </summary>
        private readonly Dictionary<(Brush Brush, double Thickness, bool Dashed, double Opacity), Pen> _pens = [];
        private readonly Dictionary<(string Text, Brush Brush, double Size), FormattedText> _texts = [];
        private Point _figureStart;
        private bool _figureOpen;
        /// <summary>
        /// Hooks load, unload and visibility changes so per-frame rendering only runs while the
        /// graph can be seen.
        /// </summary>
        public AnalogSignalGraph()
        {
            foreach (var (property, resource) in BrushResources)
            {
                SetResourceReference(property, resource);
            }
            // Also cuts off legend text that runs past the right edge.
            ClipToBounds = true;
            Focusable = false;
            Loaded += (_, _) => UpdateRenderingHook();
            Unloaded += (_, _) => UpdateRenderingHook();
            IsVisibleChanged += (_, _) => UpdateRenderingHook();
        }
        public AnalogSampleHistory? History { get => (AnalogSampleHistory?)GetValue(HistoryProperty); set => SetValue(HistoryProperty, value); }
        public double WindowSeconds { get => (double)GetValue(WindowSecondsProperty); set => SetValue(WindowSecondsProperty, value); }
        public bool IsPaused { get => (bool)GetValue(IsPausedProperty); set => SetValue(IsPausedProperty, value); }
        /// <summary>
        /// These diagnostics are reset at the start of every OnRender and describe only the last
        /// frame drawn.
        /// </summary>
        internal int RenderedSampleCount { get; private set; }
        internal int RenderedSpanSampleCount { get; private set; }
        internal bool IsDecimated { get; private set; }
        internal IReadOnlyList<AnalogRenderedEdge> RenderedEdges => _edges;
        internal int RenderedGapCount { get; private set; }
        /// <summary>
        /// Sets the frozen end without clamping; OnRender reads it only while IsPaused is true, and
        /// a later pause overwrites it with the history's latest time.
        /// </summary>
        internal void ShowSpanEndingAt(long endMicroseconds)
        {
            _frozenEnd = endMicroseconds;
            InvalidateVisual();
        }
        /// <summary>
        /// Height is always 268; an unconstrained width yields a desired width of 0 instead of
        /// infinity.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, GraphHeight);
        /// <summary>
        /// Wheel zoom works only once the history holds at least one sample.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (History?.LatestTime is not { } latest)
            {
                return;
            }
            var current = WindowSeconds;
            // A positive delta zooms in; for example 0.02 s divided by 1.25 is clamped back to
            // 0.02 s.
            var next = Math.Clamp(e.Delta > 0 ? current / ZoomStep : current * ZoomStep, MinimumWindowSeconds, MaximumWindowSeconds);
            if (IsPaused)
            {
                // While paused, the time under the cursor stays in place when zooming.
                var anchor = _frozenEnd ?? latest;
                // Fraction of the plot width under the cursor, 0 at the left edge and 1 at the
                // right.
                var position = Math.Clamp((e.GetPosition(this).X - Gutter) / PlotWidth(), 0, 1);
                // The cursor's time is anchor − (1 − p)·current, and the new end puts that time at
                // the same fraction. With anchor 10,000,000 µs, p = 0.5, current 5 s and next 4 s,
                // the cursor time is 7,500,000 and the new end 9,500,000.
                var time = anchor - (1 - position) * current * 1_000_000 + ((1 - position) * next * 1_000_000);
                _frozenEnd = ClampEnd((long)time, next);
            }
            // While live, only the width changes and the window stays pinned to the latest sample.
            SetCurrentValue(WindowSecondsProperty, next);
            e.Handled = true;
        }
        /// <summary>
        /// Dragging starts only while paused with a frozen end; the press position and that end are
        /// kept as the reference for the whole drag.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!IsPaused || _frozenEnd is not { } frozen)
            {
                return;
            }
            _dragFrom = e.GetPosition(this);
            _dragEnd = frozen;
            // Capture keeps move and release events coming when the pointer leaves the control.
            CaptureMouse();
            e.Handled = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragFrom is not { } from)
            {
                return;
            }
            // Pixel movement becomes microseconds: with a 500 px plot and a 5 s window, a 50 px
            // drag is 500,000 µs.
            var delta = (e.GetPosition(this).X - from.X) / PlotWidth() * WindowSeconds * 1_000_000;
            // Dragging right moves the end earlier, toward older samples; measuring from _dragEnd
            // rather than the last position avoids accumulated rounding.
            _frozenEnd = ClampEnd(_dragEnd - (long)delta, WindowSeconds);
            InvalidateVisual();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragFrom is not null)
            {
                _dragFrom = null;
                ReleaseMouseCapture();
            }
        }
        /// <summary>
        /// Draws in layers: backdrop, legend and grid, then the clipped gaps, traces, edges and
        /// trigger, then the unclipped time axis.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            _edges.Clear();
            RenderedSampleCount = 0;
            RenderedSpanSampleCount = 0;
            RenderedGapCount = 0;
            IsDecimated = false;
            var plotWidth = PlotWidth();
            var history = History;
            // The transparent fill makes the whole area hit-testable, so wheel and drag input
            // arrive even over blank parts.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, GraphHeight));
            // Nothing is drawn when the plot has no width; with width but no samples, a centered
            // empty message is shown.
            if (plotWidth <= 0 || history?.LatestTime is not { } latest)
            {
                if (plotWidth > 0)
                {
                    var empty = Text(Strings.DeviceInputTestStrings.Analog_Empty, Brush(MutedBrushProperty), 12);
                    drawingContext.DrawText(empty, new Point(Gutter + ((plotWidth - empty.Width) / 2), PlotTop + ((PlotHeight - empty.Height) / 2)));
                }
                return;
            }
            // At least 1 µs, so the x mapping never divides by zero.
            var windowUs = Math.Max(1, WindowSeconds * 1_000_000);
            // A paused view with no frozen end yet falls back to the latest sample.
            var end = IsPaused ? _frozenEnd ?? latest : latest;
            var start = end - (long)windowUs;
            var window = _window;
            history.CopyWindow(start, end, window);
            var clutch = history.IsClutch;
            var plot = new Rect(Gutter, PlotTop, plotWidth, PlotHeight);
            var strip = new Rect(Gutter, StripTop, plotWidth, StripHeight);
            var range = Range(window, start, end, clutch);
            double low = range.Low;
            double high = range.High;
            // Same mapping as TimeScale: with start 0, a 5,000,000 µs window and a 500 px plot,
            // time 2,500,000 lands at 58 + 250 = 308.
            double x(long at) => Gutter + ((at - start) / windowUs * plotWidth);
            // Higher values are drawn nearer the top; Range always returns high > low, so the
            // division is defined.
            double y(double level) => PlotTop + ((1 - ((level - low) / (high - low))) * PlotHeight);
            var time = new TimeScale(start, windowUs, plotWidth);
            // The scales are handed to the generic DrawStep and DrawTrace calls, whose type
            // argument picks the slot field to read.
            var value = new ValueScale(low, high, false);
            DrawLegend(drawingContext, clutch);
            DrawGrid(drawingContext, plot, strip, low, high, y);
            // Clip gap shapes, signal traces and edge marks to the plot area.
            drawingContext.PushClip(new RectangleGeometry(new Rect(Gutter, LegendHeight, plotWidth, AxisTop - LegendHeight)));
            // Each gap becomes a translucent band over plot and strip, at least 3 px wide, with a
            // caption box just to its right.
            foreach (var gap in window.Gaps)
            {
                var from = x(gap.From);
                var to = Math.Max(x(gap.To), from + 3);
                var gapBrush = Brush(CriticalBrushProperty);
                drawingContext.PushOpacity(0.22);
                // Height 230 − 28 = 202 covers both the plot and the strip.
                drawingContext.DrawRectangle(gapBrush, null, new Rect(from, PlotTop, to - from, StripTop + StripHeight - PlotTop));
                drawingContext.Pop();
                // Shows the dropped-sample count when one is known, otherwise a plain gap caption.
                var caption = gap.DroppedSamples > 0
                    ? string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Analog_DroppedFormat, gap.DroppedSamples)
                    : Strings.DeviceInputTestStrings.Analog_Gap;
                var gapText = Text(caption, Brushes.White, 10.5);
                var box = new Rect(to + 3, PlotTop + 2, gapText.Width + 8, gapText.Height + 2);
                drawingContext.DrawRoundedRectangle(gapBrush, null, box, 3, 3);
                drawingContext.DrawText(gapText, new Point(box.X + 4, box.Y + 1));
                RenderedGapCount++;
            }
            // Clutch mode draws the stop lines, the raw trace with dots, the filtered trace and
            // the output in the strip; later calls paint over earlier ones.
            if (clutch)
            {
                DrawStep<ReleasedStopValue>(drawingContext, window, time, value, Pen(TealBrushProperty, 1, true));
                DrawStep<PressedStopValue>(drawingContext, window, time, value, Pen(TealBrushProperty, 1, true));
                DrawTrace<RawValue>(drawingContext, window, start, end, time, value, Pen(AccentBrushProperty, 1.4), plotWidth, dots: true);
                DrawTrace<FilteredValue>(drawingContext, window, start, end, time, value, Pen(PinkBrushProperty, 1.4), plotWidth, dots: false);
                // The copy with IsStrip set maps Output onto the strip's fixed 0–65535 scale
                // instead of the plot's range.
                var outputValue = value with { IsStrip = true };
                DrawTrace<OutputValue>(drawingContext, window, start, end, time, outputValue, Pen(AmberBrushProperty, 1.2), plotWidth, dots: false);
            }
            else
            {
                // Non-clutch mode draws the pressed band first so the reference lines, the raw
                // trace and the edge marks paint over it.
                DrawPressedBand(drawingContext, window, x);
                DrawStep<NeutralValue>(drawingContext, window, time, value, Pen(MutedBrushProperty, 1));
                DrawStep<RearmPointValue>(drawingContext, window, time, value, Pen(TealBrushProperty, 1, true));
                DrawStep<ReleasePointValue>(drawingContext, window, time, value, Pen(AmberBrushProperty, 1, true, 0.6));
                DrawStep<PressPointValue>(drawingContext, window, time, value, Pen(AmberBrushProperty, 1.2, true));
                DrawTrace<RawValue>(drawingContext, window, start, end, time, value, Pen(AccentBrushProperty, 1.5), plotWidth, dots: true);
                DrawEdges(drawingContext, window, x);
            }
            // The trigger marker appears only when its time falls inside the visible window.
            if (window.TriggerTime is { } trigger && trigger >= start && trigger <= end)
            {
                var triggerX = x(trigger);
                drawingContext.DrawLine(Pen(PrimaryBrushProperty, 1, true, 0.7), new Point(triggerX, PlotTop), new Point(triggerX, StripTop + StripHeight));
                var label = Text(Strings.DeviceInputTestStrings.Analog_Trigger, Brush(PrimaryBrushProperty), 10);
                drawingContext.DrawText(label, new Point(triggerX + 3, PlotTop + PlotHeight - label.Height - 2));
            }
            // Pops the clip pushed above.
            drawingContext.Pop();
            // Drawn after the clip is popped so labels below the strip stay visible.
            DrawTimeAxis(drawingContext, start, windowUs, plotWidth);
        }
        private static DependencyProperty RegisterBrush(string name, Brush fallback)
            => DependencyProperty.Register(name, typeof(Brush), typeof(AnalogSignalGraph), new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Runs on the UI thread as a property callback; a paused graph re-anchors at the new
        /// history's latest sample, and a null history also unhooks rendering.
        /// </summary>
        private static void OnHistoryChanged(DependencyObject dependency, DependencyPropertyChangedEventArgs e)
        {
            var graph = (AnalogSignalGraph)dependency;
            if (e.OldValue is AnalogSampleHistory previous)
            {
                previous.Changed -= graph.OnHistoryAppended;
            }
            if (e.NewValue is AnalogSampleHistory next)
            {
                next.Changed += graph.OnHistoryAppended;
            }
            graph._frozenEnd = graph.IsPaused ? (e.NewValue as AnalogSampleHistory)?.LatestTime : null;
            graph.UpdateRenderingHook();
        }
        /// <summary>
        /// Pausing snapshots the latest sample time as the frozen end; resuming clears it so the
        /// window follows new samples again.
        /// </summary>
        private static void OnIsPausedChanged(DependencyObject dependency, DependencyPropertyChangedEventArgs e)
        {
            var graph = (AnalogSignalGraph)dependency;
            graph._frozenEnd = (bool)e.NewValue ? graph.History?.LatestTime : null;
            graph.UpdateRenderingHook();
        }
        private readonly record struct TimeScale(long Start, double WindowUs, double PlotWidth)
        {
            public double Map(long time) => Gutter + ((time - Start) / WindowUs * PlotWidth);
        }
        /// <summary>
        /// The strip ignores Low and High: 65535 maps to 196, 0 to 230, and 32767.5 to about 213.
        /// </summary>
        private readonly record struct ValueScale(double Low, double High, bool IsStrip)
        {
            public double Map(double value) => IsStrip
                ? ((StripTop + StripHeight) - (value / 65535 * StripHeight))
                : (PlotTop + ((1 - ((value - Low) / (High - Low))) * PlotHeight));
        }
        /// <summary>
        /// Takes the minimum and maximum over samples inside [start, end], covering only the series
        /// the current mode draws on the plot; Output is excluded because it sits in the strip.
        /// </summary>
        private static (double Low, double High) Range(AnalogWindowBuffer window, long start, long end, bool clutch)
        {
            var times = window.Times;
            var slots = window.Slots;
            var low = double.MaxValue;
            var high = double.MinValue;
            void Take(double value)
            {
                low = Math.Min(low, (double)value);
                high = Math.Max(high, (double)value);
            }
            for (var i = 0; i < times.Length; i++)
            {
                if (times[i] >= start && times[i] <= end)
                {
                    var slot = slots[i];
                    Take(slot.Raw);
                    if (clutch)
                    {
                        Take(slot.Filtered);
                        Take(slot.ReleasedStop);
                        Take(slot.PressedStop);
                    }
                    else
                    {
                        Take(slot.Neutral);
                        // Threshold values join the range only for slots that carry them.
                        if (slot.HasThresholds)
                        {
                            Take(slot.PressPoint);
                            Take(slot.ReleasePoint);
                            Take(slot.RearmPoint);
                        }
                    }
                }
            }
            // No samples in the window leaves low above high, so the full 0–65535 range is used.
            if (low > high)
            {
                return (0, 65535);
            }
            // Pads by 8% of the span, but at least 100: 1000–3000 becomes 840–3160, and a flat 500
            // becomes 400–600, which keeps high above low.
            var padding = Math.Max(100, (high - low) * 0.08);
            return (low - padding, high + padding);
        }
        /// <summary>
        /// Collapses all samples in one pixel column into at most four points at the column center:
        /// first, both extremes and last. The first call of a run starts a new figure at the first
        /// value and sets open.
        /// </summary>
        private void FlushColumn(StreamGeometryContext g, int column, double first, double low, double high, double last, ref bool open)
        {
            var x = (double)column + 0.5;
            if (open)
            {
                _points.Add(new Point(x, first));
            }
            else
            {
                StartFigure(g, new Point(x, first));
                open = true;
            }
            // The extreme farther from last is visited first so the vertical stroke ends near
            // last; with low 10, high 50 and last 45 the order is low, high, last.
            if (last - low >= high - last)
            {
                _points.Add(new Point(x, low));
                _points.Add(new Point(x, high));
            }
            else
            {
                _points.Add(new Point(x, high));
                _points.Add(new Point(x, low));
            }
            _points.Add(new Point(x, last));
        }
        /// <summary>
        /// Returns a frozen bevel-joined clone per source pen, so sharp reversals in dense
        /// polylines do not produce the long points a miter join draws.
        /// </summary>
        private Pen BevelOf(Pen pen)
        {
            if (!_bevelPens.TryGetValue(pen, out var bevel))
            {
                bevel = pen.Clone();
                bevel.LineJoin = PenLineJoin.Bevel;
                bevel.Freeze();
                if (_bevelPens.Count >= CacheLimit)
                {
                    _bevelPens.Clear();
                }
                _bevelPens[pen] = bevel;
            }
            return bevel;
        }
        /// <summary>
        /// Closes any open figure before starting the next; callers must call EndFigure after the
        /// last column or the final figure is never written.
        /// </summary>
        private void StartFigure(StreamGeometryContext g, Point start)
        {
            EndFigure(g);
            _figureStart = start;
            _figureOpen = true;
        }
        /// <summary>
        /// Writes an unfilled, open figure whose points are stroked; a figure without points emits
        /// only its start.
        /// </summary>
        private void EndFigure(StreamGeometryContext g)
        {
            if (!_figureOpen)
            {
                return;
            }
            g.BeginFigure(_figureStart, false, false);
            if (_points.Count > 0)
            {
                g.PolyLineTo(_points, true, false);
            }
            _points.Clear();
            _figureOpen = false;
        }
        /// <summary>
        /// Draws one full-height mark per edge, 2 px in the critical brush for double edges. Labels
        /// number edges from 1 in window order, and a label whose left would overlap the previous
        /// label's right edge is moved down by its height plus 6; otherwise it returns to y 50.
        /// </summary>
        private void DrawEdges(DrawingContext context, AnalogWindowBuffer window, Func<long, double> x)
        {
            var lastRight = double.NegativeInfinity;
            var labelY = PlotTop + 22;
            foreach (var (index, edge) in window.Edges.Index())
            {
                var markX = x(edge.Time);
                var edgeBrush = Brush(edge.IsDouble ? CriticalBrushProperty : AccentBrushProperty);
                context.DrawLine(PenFor(edgeBrush, edge.IsDouble ? 2 : 1), new Point(markX, PlotTop), new Point(markX, StripTop + StripHeight));
                var label = edge.IsDouble ? Strings.DeviceInputTestStrings.Analog_Double : (index + 1).ToString(CultureInfo.CurrentCulture);
                var layout = Text(label, edgeBrush, 10.5);
                labelY = (markX + 3) < lastRight ? labelY + layout.Height + 6 : PlotTop + 22;
                var rect = new Rect(markX + 3, labelY, layout.Width + 8, layout.Height + 2);
                lastRight = rect.Right + 2;
                context.DrawRoundedRectangle(Brush(edge.IsDouble ? CriticalBrushProperty : AccentSoftBrushProperty), null, rect, 3, 3);
                // Double edges get white text on a critical box; other edges reuse the
                // accent-coloured layout on the soft accent box.
                context.DrawText(edge.IsDouble ? Text(label, Brushes.White, 10.5) : layout, new Point(rect.X + 4, rect.Y + 1));
                _edges.Add(new AnalogRenderedEdge(markX, edge.IsDouble));
            }
        }
        /// <summary>
        /// Draws five gridlines at quarters of the range, e.g. 840, 1420, 2000, 2580 and 3160, with
        /// rounded labels right-aligned 6 px left of the plot, then outlines the strip.
        /// </summary>
        private void DrawGrid(DrawingContext context, Rect plot, Rect strip, double low, double high, Func<double, double> y)
        {
            var grid = Pen(GridBrushProperty, 1);
            var muted = Brush(MutedBrushProperty);
            for (var i = 0; i <= 4; i++)
            {
                var value = low + ((high - low) * i / 4);
                var lineY = y(value);
                context.DrawLine(grid, new Point(plot.Left, lineY), new Point(plot.Right, lineY));
                var layout = Text(Math.Round(value).ToString("N0", CultureInfo.CurrentCulture), muted);
                context.DrawText(layout, new Point(Gutter - layout.Width - 6, lineY - (layout.Height / 2)));
            }
            context.DrawRectangle(null, grid, strip);
        }
        /// <summary>
        /// Lays items out left to right from the gutter: an 18 px sample line at y 11, its label 24
        /// px from the line start, then a 16 px gap before the next item.
        /// </summary>
        private void DrawLegend(DrawingContext context, bool clutch)
        {
            var items = clutch
                ? new[] { (Strings.DeviceInputTestStrings.Analog_LegendRaw, Pen(AccentBrushProperty, 2)), (Strings.DeviceInputTestStrings.Analog_LegendFiltered, Pen(PinkBrushProperty, 2)), (Strings.DeviceInputTestStrings.Analog_LegendStops, Pen(TealBrushProperty, 1, true)), (Strings.DeviceInputTestStrings.Analog_LegendOutput, Pen(AmberBrushProperty, 2)) }
                : new[] { (Strings.DeviceInputTestStrings.Analog_LegendRaw, Pen(AccentBrushProperty, 2)), (Strings.DeviceInputTestStrings.Analog_LegendPress, Pen(AmberBrushProperty, 1.2, true)), (Strings.DeviceInputTestStrings.Analog_LegendRelease, Pen(AmberBrushProperty, 1, true, 0.6)), (Strings.DeviceInputTestStrings.Analog_LegendRearm, Pen(TealBrushProperty, 1, true)), (Strings.DeviceInputTestStrings.Analog_LegendNeutral, Pen(MutedBrushProperty, 1)), (Strings.DeviceInputTestStrings.Analog_LegendPressed, Pen(AccentSoftBrushProperty, 8)) };
            var caption = Gutter;
            var muted = Brush(MutedBrushProperty);
            foreach (var (name, pen) in items)
            {
                context.DrawLine(pen, new Point(caption, 11), new Point(caption + 18, 11));
                var label = Text(name, muted, 11);
                context.DrawText(label, new Point(caption + 24, (LegendHeight - label.Height) / 2));
                caption += 24 + label.Width + 16;
            }
        }
        /// <summary>
        /// Labels five evenly spaced ticks with times relative to the window end. Below 2 s they
        /// are in milliseconds, below 200 ms with one decimal: a 0.1 s window reads −100.0, −75.0,
        /// −50.0, −25.0 and 0.0 ms, while a 5 s window reads −5, −3.75, −2.5, −1.25 and 0 s.
        /// </summary>
        private void DrawTimeAxis(DrawingContext context, long start, double windowUs, double plotWidth)
        {
            var muted = Brush(MutedBrushProperty);
            var millis = windowUs < 2_000_000;
            for (var i = 0; i <= 4; i++)
            {
                // The last tick is set to 0 directly; the formula would give negative zero.
                var offsetSeconds = i == 4 ? 0 : -(windowUs * (4 - i) / 4 / 1_000_000);
                var layout = Text(millis ? string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Analog_MillisecondsFormat, Math.Round(offsetSeconds * 1000, windowUs < 200_000 ? 1 : 0)) : string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Analog_SecondsFormat, Math.Round(offsetSeconds, 2)), muted);
                var lineX = Gutter + (plotWidth * i / 4);
                // The first label is left-aligned and the last right-aligned so both stay inside
                // the plot; the others are centered on their tick.
                var left = i == 4 ? lineX - layout.Width : i == 0 ? lineX : lineX - (layout.Width / 2);
                context.DrawText(layout, new Point(left, AxisTop));
            }
        }
        /// <summary>
        /// Non-positive when ActualWidth is 68 or less, which OnRender treats as nothing to draw.
        /// </summary>
        private double PlotWidth() => ActualWidth - Gutter - RightMargin;
        /// <summary>
        /// Keeps the end between min(latest, oldest + window) and latest. With oldest 0, latest
        /// 3,000,000 and a 5 s window, the lower bound is 3,000,000, so the end is pinned to the
        /// latest sample.
        /// </summary>
        private long ClampEnd(long end, double windowSeconds) =>
            History?.LatestTime is { } latest && History.OldestTime is { } oldest ? Math.Clamp(end, Math.Min(latest, oldest + (long)(windowSeconds * 1_000_000)), latest) : end;
        private Brush Brush(DependencyProperty property) => (Brush)GetValue(property);
        private Pen Pen(DependencyProperty brush, double thickness, bool dashed = false, double opacity = 1) => PenFor(Brush(brush), thickness, dashed, opacity);
        /// <summary>
        /// Frozen pens are cached per brush, thickness, dash and opacity. Opacity below 1 is
        /// applied to a clone, so the shared resource brush is left unchanged; dash lengths 4 and 3
        /// are multiples of the pen thickness.
        /// </summary>
        private Pen PenFor(Brush brush, double thickness, bool dashed = false, double opacity = 1)
        {
            var key = (brush, thickness, dashed, opacity);
            if (_pens.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var paint = brush;
            if (opacity < 1)
            {
                paint = paint.Clone();
                paint.Opacity = opacity;
            }
            var pen = new Pen(paint, thickness);
            if (dashed)
            {
                pen.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
            }
            pen.Freeze();
            if (_pens.Count >= CacheLimit)
            {
                _pens.Clear();
            }
            _pens[key] = pen;
            return pen;
        }
        /// <summary>
        /// The whole text cache is dropped when the font instance or the DPI scale changes, or when
        /// it holds 256 entries; entries are keyed by string, brush and size.
        /// </summary>
        private FormattedText Text(string value, Brush brush, double size = 10)
        {
            var font = (FontFamily)GetValue(UiFontProperty);
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            if (!ReferenceEquals(font, _textFont) || pixelsPerDip != _textPixelsPerDip || _texts.Count >= CacheLimit)
            {
                _texts.Clear();
                _textFont = font;
                _textPixelsPerDip = pixelsPerDip;
            }
            if (!_texts.TryGetValue((value, brush, size), out var text))
            {
                text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, brush, pixelsPerDip);
                _texts[(value, brush, size)] = text;
            }
            return text;
        }
        // Appends only mark the graph dirty; it is redrawn on the rendering tick, throttled to FrameInterval, while loaded, visible and live.
        private int _dirty;
        /// <summary>
        /// Tracks whether OnRendering is subscribed, so the handler is added and removed only on
        /// transitions and never twice.
        /// </summary>
        private bool _renderingHooked;
        /// <summary>
        /// Rendering time of the last frame that was invalidated.
        /// </summary>
        private TimeSpan _lastFrame;
        /// <summary>
        /// Non-null only between a paused left press and its release.
        /// </summary>
        private Point? _dragFrom;
        private long _dragEnd;
        /// <summary>
        /// Interlocked lets the flag be set from whichever thread raises Changed and consumed by
        /// OnRendering without a lock.
        /// </summary>
        private void OnHistoryAppended(object? sender, EventArgs e) => Interlocked.Exchange(ref _dirty, 1);
        private void UpdateRenderingHook()
        {
            // Per-frame rendering runs only when the graph is loaded, visible, has a history and
            // is live.
            var required = IsLoaded && IsVisible && History is not null && !IsPaused;
            if (required == _renderingHooked)
            {
                return;
            }
            _renderingHooked = required;
            if (required)
            {
                CompositionTarget.Rendering += OnRendering;
                return;
            }
            CompositionTarget.Rendering -= OnRendering;
        }
        /// <summary>
        /// The interval check comes first and short-circuits, so an append that arrives inside the
        /// 33 ms window keeps its dirty flag and is drawn on a later tick.
        /// </summary>
        private void OnRendering(object? sender, EventArgs e)
        {
            var now = e is RenderingEventArgs args ? args.RenderingTime : TimeSpan.Zero;
            if (now - _lastFrame < FrameInterval || Interlocked.Exchange(ref _dirty, 0) is 0)
            {
                return;
            }
            _lastFrame = now;
            InvalidateVisual();
        }
        /// <summary>
        /// A static abstract Read lets generic drawing code select a slot field by type argument;
        /// the threshold readers return −1 for slots without thresholds.
        /// </summary>
        private interface ISlotValue { static abstract int Read(in AnalogSlot slot); }
        private readonly struct RawValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.Raw; }
        private readonly struct FilteredValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.Filtered; }
        private readonly struct OutputValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.Output; }
        private readonly struct ReleasedStopValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.ReleasedStop; }
        private readonly struct PressedStopValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.PressedStop; }
        private readonly struct NeutralValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.Neutral; }
        private readonly struct PressPointValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.HasThresholds ? slot.PressPoint : -1; }
        private readonly struct ReleasePointValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.HasThresholds ? slot.ReleasePoint : -1; }
        private readonly struct RearmPointValue : ISlotValue { public static int Read(in AnalogSlot slot) => slot.HasThresholds ? slot.RearmPoint : -1; }
    }
}
