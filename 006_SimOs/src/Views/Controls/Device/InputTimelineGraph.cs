/*
 * Draws a live input test graph against a time axis whose right edge is now. It has a percentage
 * plot with up to two traces and an optional dashed bite line, an optional band of hall lanes with
 * readings, thresholds and held spans, and three event lanes for buttons, encoder detents and
 * hats. OnRender draws the static frame, such as grid, labels and lane backgrounds, and then
 * invalidates three child MovingLayer visuals; each of them calls DrawMoving to rebuild one part
 * from the view model at its current time. While the timeline runs, CompositionTarget.Rendering
 * drives AdvanceFrame, which slides a clean layer leftward with its TranslateTransform and
 * rebuilds a layer only when it is dirty, older than LookaheadSeconds or not scrollable, at most
 * once per frame interval. View model events mark layers dirty by part, and themable brushes and
 * fonts arrive through resource references into a cached GraphAppearance that is discarded when
 * any of them, or the DPI, changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using Strings = SimOs.Resources.Strings;
using SimOs.ViewModels;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace SimOs.Views.Controls.Device;

/// <summary>Renders live input event lanes and percentage series.</summary>
public sealed class InputTimelineGraph : FrameworkElement
{
    /// <summary>
    /// Changing the timeline moves the Changed and PropertyChanged subscriptions to the new view
    /// model in OnTimelineChanged; measure is affected because the total height grows with the hall
    /// lane count.
    /// </summary>
    public static readonly DependencyProperty TimelineProperty =
        DependencyProperty.Register(nameof(Timeline), typeof(InputTimelineViewModel), typeof(InputTimelineGraph),
            new FrameworkPropertyMetadata(default(InputTimelineViewModel),
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnTimelineChanged));

    /// <summary>
    /// Each signal button copies the command when it is created, so a new command rebuilds the
    /// buttons rather than updating them.
    /// </summary>
    public static readonly DependencyProperty SignalCommandProperty =
        DependencyProperty.Register(
            nameof(SignalCommand),
            typeof(ICommand),
            typeof(InputTimelineGraph),
            new FrameworkPropertyMetadata(
                null,
                (d, _) => ((InputTimelineGraph)d).OnSignalChanged()));

    /// <summary>
    /// Together with SignalCommand this decides whether buttons exist at all and which caption the
    /// hall header uses, so a change rebuilds the buttons and redraws the frame.
    /// </summary>
    public static readonly DependencyProperty IsSignalAvailableProperty =
        DependencyProperty.Register(
            nameof(IsSignalAvailable),
            typeof(bool),
            typeof(InputTimelineGraph),
            new FrameworkPropertyMetadata(
                false,
                (d, _) => ((InputTimelineGraph)d).OnSignalChanged()));

    /// <summary>
    /// 1000 / 30 is integer division, giving 33 ms, so layers are rebuilt at most about 30 times a
    /// second, while scrolling between rebuilds is still applied on every rendering tick.
    /// </summary>
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(1000 / 30);

    /// <summary>
    /// Private appearance properties: the constructor binds each to a resource key through
    /// SetResourceReference, the given fallback applies when no resource resolves, and any change
    /// discards the cached GraphAppearance.
    /// </summary>
    private static readonly DependencyProperty MutedBrushProperty = RegisterAppearance<Brush>("MutedBrush", Brushes.Gray);
    private static readonly DependencyProperty GridBrushProperty = RegisterAppearance<Brush>("GridBrush", Brushes.DimGray);
    private static readonly DependencyProperty AmberBrushProperty = RegisterAppearance<Brush>("AmberBrush", Brushes.Orange);
    private static readonly DependencyProperty PrimaryBrushProperty = RegisterAppearance<Brush>("PrimaryBrush", Brushes.White);
    private static readonly DependencyProperty RaisedBrushProperty = RegisterAppearance<Brush>("RaisedBrush", Brushes.Black);
    private static readonly DependencyProperty AccentBrushProperty = RegisterAppearance<Brush>("AccentBrush", Brushes.Cyan);
    private static readonly DependencyProperty RightSeriesBrushProperty = RegisterAppearance<Brush>("RightSeriesBrush", Brushes.HotPink);
    private static readonly DependencyProperty EncoderBrushProperty = RegisterAppearance<Brush>("EncoderBrush", Brushes.Cyan);
    private static readonly DependencyProperty HatBrushProperty = RegisterAppearance<Brush>("HatBrush", Brushes.Cyan);
    private static readonly DependencyProperty AccentSoftBrushProperty = RegisterAppearance<Brush>("AccentSoftBrush", Brushes.DarkCyan);
    private static readonly DependencyProperty AccentSoftBorderBrushProperty = RegisterAppearance<Brush>("AccentSoftBorderBrush", Brushes.Teal);
    private static readonly DependencyProperty CautionBrushProperty = RegisterAppearance<Brush>("CautionBrush", Brushes.Gold);
    private static readonly DependencyProperty DataFontProperty = RegisterAppearance<FontFamily>("DataFont", new FontFamily("Consolas"));
    private static readonly DependencyProperty UiFontProperty = RegisterAppearance<FontFamily>("UiFont", SystemFonts.MessageFontFamily);

    /// <summary>
    /// Pairs each appearance property with the resource key it follows; the constructor walks this
    /// table once.
    /// </summary>
    private static readonly (DependencyProperty Property, string Key)[] AppearanceResources =
    [
        (MutedBrushProperty, "MutedTextBrush"),
        (GridBrushProperty, "SeparatorOverlayBrush"),
        (AmberBrushProperty, "AmberBrush"),
        (PrimaryBrushProperty, "TextPrimaryBrush"),
        (RaisedBrushProperty, "RaisedBrush"),
        (AccentBrushProperty, "AccentBrush"),
        (RightSeriesBrushProperty, "LedGuidePinkBrush"),
        (EncoderBrushProperty, "TealBrush"),
        (HatBrushProperty, "AtlasVioletBorderBrush"),
        (AccentSoftBrushProperty, "AccentSoftBrush"),
        (AccentSoftBorderBrushProperty, "AccentSoftBorderBrush"),
        (CautionBrushProperty, "SystemFillColorCautionBrush"),
        (DataFontProperty, "DataFontFamily"),
        (UiFontProperty, "UiFontFamily")
    ];

    /// <summary>
    /// Event lanes from top to bottom; this order fixes both their positions and their clip indices
    /// 1 to 3 in MovingClips.
    /// </summary>
    private static readonly InputTestLane[] Lanes = [InputTestLane.Buttons, InputTestLane.Encoders, InputTestLane.Hats];
    /// <summary>
    /// Percentage grid lines and their labels on the travel axis.
    /// </summary>
    private static readonly int[] PercentTicks = [0, 25, 50, 75, 100];

    /// <summary>
    /// Layout metrics in device-independent pixels; the left gutter holds labels and widens to
    /// HallGutterWidth while the hall band shows, leaving room for lane names and signal buttons.
    /// </summary>
    private const double GutterWidth = 52;
    private const double SignalButtonSize = 24;
    private const double SignalButtonInset = 4;
    private const double HallGutterWidth = 104;
    private const double PlotTop = 8;
    private const double PlotHeight = 150;
    private const double AxisLabelHeight = 20;
    private const double LaneTop = 6;
    private const double LaneHeight = 20;
    private const double EncoderLaneHeight = 30;
    private const double LaneSpacing = 4;
    private const double HallHeaderHeight = 18;
    private const double HallLaneHeight = 34;
    private const double HallLaneSpacing = 4;
    // The band's clearance below its last lane.
    private const double HallBandBottom = 6;
    private const double ReadingBoxWidth = 58;
    /// <summary>
    /// The reading box's left edge sits this far from the right edge, leaving a 6 pixel margin
    /// after the 58 pixel box.
    /// </summary>
    private const double ReadingBoxInset = ReadingBoxWidth + 6;
    // Threshold lines stop short of the reading box column.
    private const double ThresholdLineInset = 70;
    /// <summary>
    /// Upper bound on cached dashed-line brushes before the whole cache is dropped.
    /// </summary>
    private const int DashedLineCacheLimit = 64;
    private const double TimeLabelHeight = 20;
    private const double LabelSize = 10;
    private const double TitleSize = 10.5;
    private const double SmallSize = 9;
    private const double ReadingSize = 11;
    /// <summary>
    /// Number of time intervals; the axis carries XTickCount + 1 labels, oldest to now.
    /// </summary>
    private const int XTickCount = 5;

    // How long a built layer may scroll before it must be rebuilt.
    private const double LookaheadSeconds = 2;

    /// <summary>
    /// The three moving parts; each draws into its own child visual, so one can scroll or rebuild
    /// without touching the others or the frame.
    /// </summary>
    private readonly MovingLayer _series;
    private readonly MovingLayer _hall;
    private readonly MovingLayer _lanes;
    /// <summary>
    /// Visual child order: series, hall, lanes, followed by the signal buttons in GetVisualChild.
    /// </summary>
    private readonly MovingLayer[] _layers;
    private readonly List<Button> _signalButtons = new();
    /// <summary>
    /// Null until the next Appearance call builds it; ResetAppearance sets it back to null.
    /// </summary>
    private GraphAppearance? _appearance;
    private bool _loaded;
    /// <summary>
    /// Rendering time of the last tick that actually invalidated a layer; the frame budget is
    /// measured from it.
    /// </summary>
    private TimeSpan _lastFrame;
    /// <summary>
    /// True while OnRendering is subscribed to CompositionTarget.Rendering; HookRendering keeps
    /// this flag and the subscription in step.
    /// </summary>
    private bool _renderingHooked;

    // Working memory for the layer renders below, kept between frames so a
    // redraw does not allocate. Lists are cleared, arrays are not.
    private readonly List<Point> _leftSeries = [];
    private readonly List<Point> _rightSeries = [];
    private readonly List<Point> _polylineTail = [];
    /// <summary>
    /// Markers drawn by the last lanes build with their x positions, feeding RenderedMarkers.
    /// </summary>
    private readonly List<(InputTestLane Lane, MarkerText Text, double X)> _drawnMarkers = [];
    /// <summary>
    /// Marker label drawings cached per marker across builds, evicted in DrawMoving and cleared
    /// when the timeline or the appearance changes.
    /// </summary>
    private readonly Dictionary<InputTimelineMarker, MarkerText> _markerTexts = new();
    /// <summary>
    /// Outputs of the last hall and detent builds, exposed for tests through the Rendered
    /// properties.
    /// </summary>
    private readonly List<InputTimelineRenderedHallLane> _drawnHallLanes = [];
    private readonly List<InputTimelineRenderedDetent> _drawnDetents = [];
    private readonly List<InputTimelineRenderedBurst> _drawnBursts = [];
    // One pooled trace and set of drawn spans per hall lane, so a redraw does
    // not allocate.
    private readonly List<List<Point>> _hallTraces = [];
    private readonly List<List<Rect>> _hallSpans = [];
    /// <summary>
    /// Dashed-line brushes keyed by pen and the line's start and height, since each brush's tile is
    /// anchored at that point; the right end is not part of the key.
    /// </summary>
    private readonly Dictionary<(Pen Pen, double Left, double Y), Brush> _dashedLines = new();
    /// <summary>
    /// Frozen clips from MovingClips and the width, gutter and hall lane count they were built for;
    /// a NaN width never compares equal, so the first call always builds.
    /// </summary>
    private RectangleGeometry[] _movingClips = [];
    private (double Width, double Gutter, int Hall) _movingClipKey = (double.NaN, 0, 0);

    /// <summary>
    /// Registers the three layers as visual children, binds the appearance properties to resources
    /// and keeps the rendering hook in line with load state and visibility.
    /// </summary>
    public InputTimelineGraph()
    {
        _series = new MovingLayer(this, InputTimelineParts.Series);
        _hall = new MovingLayer(this, InputTimelineParts.Hall);
        _lanes = new MovingLayer(this, InputTimelineParts.Lanes);
        _layers = [_series, _hall, _lanes];
        foreach (var layer in _layers)
        {
            // AddVisualChild alone does not show a child; VisualChildrenCount and GetVisualChild
            // below must report it too.
            AddVisualChild(layer);
        }

        foreach (var (property, key) in AppearanceResources)
        {
            // Resource references follow theme changes; each change fires the property's callback
            // and resets the appearance.
            SetResourceReference(property, key);
        }

        // Load state is one of the three conditions for the per-frame loop, so an element off the
        // tree does not stay subscribed.
        Loaded += (_, _) =>
        {
            _loaded = true;
            UpdateRenderingHook();
        };
        Unloaded += (_, _) =>
        {
            _loaded = false;
            UpdateRenderingHook();
        };
        // Hiding the element unhooks it; showing it again rehooks when it is loaded and the
        // timeline runs.
        IsVisibleChanged += (_, _) => UpdateRenderingHook();
    }

    /// <summary>Current trigger-timeline input events.</summary>
    public InputTimelineViewModel? Timeline
    {
        get => (InputTimelineViewModel?)GetValue(TimelineProperty);
        set => SetValue(TimelineProperty, value);
    }

    /// <summary>Runs for a hall lane's signal button, with that lane as its parameter.</summary>
    public ICommand? SignalCommand
    {
        get => (ICommand?)GetValue(SignalCommandProperty);
        set => SetValue(SignalCommandProperty, value);
    }

    /// <summary>Whether the hall lane signal button can be used right now.</summary>
    public bool IsSignalAvailable
    {
        get => (bool)GetValue(IsSignalAvailableProperty);
        set => SetValue(IsSignalAvailableProperty, value);
    }

    /// <summary>The hall gutter's signal buttons, one per hall lane.</summary>
    internal IReadOnlyList<Button> SignalButtons => _signalButtons;

    /// <summary>Rendered lane markers and their on-screen horizontal positions.</summary>
    internal IReadOnlyList<InputTimelineRenderedMarker> RenderedMarkers =>
        _drawnMarkers
            .Select(marker => new InputTimelineRenderedMarker(marker.Lane, marker.Text.Label, marker.X))
            .ToArray();

    /// <summary>Rendered time axis labels from oldest to newest.</summary>
    internal IReadOnlyList<string> RenderedTimeLabels { get; private set; } = [];

    /// <summary>Rendered primary percentage trace points from oldest to newest.</summary>
    internal IReadOnlyList<Point> RenderedLeftSeries => _leftSeries;

    /// <summary>Rendered secondary percentage trace points from oldest to newest.</summary>
    internal IReadOnlyList<Point> RenderedRightSeries => _rightSeries;

    /// <summary>Rendered bite threshold y-position when visible.</summary>
    internal double? RenderedBiteY { get; private set; }

    /// <summary>
    /// The left edge of the plot area, which moves with whether the hall band shows.
    /// </summary>
    internal double PlotLeft => Gutter(Timeline);

    /// <summary>Rendered hall lanes with their current reading and span geometry.</summary>
    internal IReadOnlyList<InputTimelineRenderedHallLane> RenderedHallLanes => _drawnHallLanes;

    /// <summary>Rendered encoder detent ticks.</summary>
    internal IReadOnlyList<InputTimelineRenderedDetent> RenderedDetents => _drawnDetents;

    /// <summary>Rendered detent bursts with their labels.</summary>
    internal IReadOnlyList<InputTimelineRenderedBurst> RenderedBursts => _drawnBursts;

    /// <summary>Rendered hall band header: its title and reading caption, when shown.</summary>
    internal (string Title, string Caption)? RenderedHallHeader { get; private set; }

    internal bool IsRenderingHooked => _renderingHooked;

    // Frames the layers were rendered on, for tests. A scrolled layer must not
    // count a frame: it moved by a transform instead.
    internal int MovingBuilds => _series.Builds;
    internal int HallBuilds => _hall.Builds;
    internal int LaneBuilds => _lanes.Builds;

    // How far the series has scrolled, in device-independent pixels.
    internal double ScrollOffset => _series.Scroll.X;

    /// <summary>
    /// Layers first, then one button per hall lane while signal buttons are shown.
    /// </summary>
    protected override int VisualChildrenCount => _layers.Length + _signalButtons.Count;

    /// <summary>
    /// Indices below the layer count address layers; the rest address buttons in lane order.
    /// </summary>
    protected override Visual GetVisualChild(int index) =>
        index < _layers.Length ? _layers[index] : _signalButtons[index - _layers.Length];

    /// <summary>Advances a scrolling layer between rebuilds; exposed for tests. A
    /// layer too old to cover the new edge rebuilds instead.</summary>
    internal void AdvanceFrame(TimeSpan renderingTime)
    {
        // Nothing scrolls while hidden or without a timeline; UpdateRenderingHook also unhooks the
        // loop in those cases.
        if (!IsVisible || Timeline is not { } timeline)
        {
            return;
        }

        // One redraw per frame budget, shared by every layer; a layer that can
        // still scroll only moves its transform.
        var animate = renderingTime - _lastFrame >= FrameInterval;
        // Set when any layer was invalidated this tick, so _lastFrame only advances on ticks that
        // spent the budget.
        var animated = false;
        foreach (var layer in _layers)
        {
            // A clean, scrollable layer still holds correct content, only shifted, so it moves by
            // its age instead of redrawing.
            if (layer.IsScrollable && !layer.IsDirty)
            {
                // The layer's age in seconds since DrawMoving stamped BuiltAt.
                var age = timeline.SecondsBefore(layer.BuiltAt, timeline.Now);
                if (age < LookaheadSeconds)
                {
                    // Pixels per second is plotWidth / WindowSeconds: for a 600 pixel plot and a
                    // 10 second window, a layer built 0.5 s ago moves to x = -30. Within the two
                    // seconds of LookaheadSeconds it shifts at most 120 pixels, the same distance
                    // DrawMoving extends open traces and spans past the right edge.
                    var plotWidth = ActualWidth - Gutter(timeline);
                    layer.Scroll.SetCurrentValue(
                        TranslateTransform.XProperty,
                        -age * plotWidth / timeline.WindowSeconds);
                    continue;
                }
            }

            // A dirty, unscrollable or too old layer waits for a tick on which the 33 ms budget
            // has elapsed; on other ticks it keeps its last content and position.
            if (animate)
            {
                layer.InvalidateVisual();
                animated = true;
            }
        }

        if (animated)
        {
            _lastFrame = renderingTime;
        }
    }

    /// <summary>
    /// Each layer measures against the full space; each button gets a fixed 24 pixel square.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var layer in _layers)
        {
            layer.Measure(availableSize);
        }

        foreach (var button in _signalButtons)
        {
            button.Measure(new Size(SignalButtonSize, SignalButtonSize));
        }

        // With unbounded width the graph asks for none and takes what arrange gives; its height is
        // always the fixed layout height for the current hall lane count.
        var width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        return new Size(width, TotalHeight(Timeline));
    }

    /// <summary>
    /// Layers cover the whole element; each signal button sits at the right of the gutter, 4 pixels
    /// from the plot, centred on its hall lane. With the 104 pixel hall gutter a button spans x 76
    /// to 100 and starts 5 pixels below its lane's top.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var layer in _layers)
        {
            layer.Arrange(new Rect(finalSize));
        }

        var center = Gutter(Timeline) - SignalButtonSize - SignalButtonInset;
        for (var i = 0; i < _signalButtons.Count; i++)
        {
            _signalButtons[i].Arrange(new Rect(center, HallLaneY(i) + (HallLaneHeight - SignalButtonSize) / 2, SignalButtonSize, SignalButtonSize));
        }

        return finalSize;
    }

    /// <summary>
    /// Cached formatted texts carry the old pixels-per-dip value, so a DPI change rebuilds the
    /// appearance.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ResetAppearance();
    }

    /// <summary>
    /// Draws only the parts that do not move with time; the layers draw the moving content over it.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        var timeline = Timeline;
        var gutter = Gutter(timeline);
        // Too narrow for a plot, or nothing bound: the header is cleared and the layers are still
        // invalidated, so each clears its outputs and draws nothing.
        if (width <= gutter || timeline is null)
        {
            RenderedHallHeader = null;
            InvalidateMoving();
            return;
        }

        var look = Appearance();
        var plotWidth = width - gutter;
        var window = timeline.WindowSeconds;
        // Maps seconds ago to x: 0 s lies at the right edge and a full window at the gutter. With
        // a 52 pixel gutter, a 600 pixel plot and a 10 second window, 5 s ago maps to 52 + 0.5 ×
        // 600 = 352.
        double X(double secondsAgo) => gutter + (1 - secondsAgo / window) * plotWidth;

        // Each tick draws a horizontal grid line and a label right-aligned 6 pixels left of the
        // gutter, vertically centred on the line.
        foreach (var tick in PercentTicks)
        {
            drawingContext.DrawLine(look.GridPen, new Point(gutter, Y(tick)), new Point(width, Y(tick)));
            var label = look.Text(tick.ToString(CultureInfo.CurrentCulture), look.Data, look.Muted, LabelSize);
            drawingContext.DrawText(label, new Point(gutter - 6 - label.Width, Y(tick) - label.Height / 2));
        }

        var timeLabels = new List<string>();
        // XTickCount + 1 vertical lines, oldest first. A 10 second window gives labels -10, -8,
        // -6, -4, -2 and the localized now text; the first label is left-aligned and the last
        // right-aligned so neither spills past the plot, and the rest are centred.
        for (var i = 0; i <= XTickCount; i++)
        {
            var secondsAgo = window * (XTickCount - i) / XTickCount;
            var x = X(secondsAgo);
            drawingContext.DrawLine(look.GridPen, new Point(x, PlotTop), new Point(x, PlotTop + PlotHeight));
            var text = i == XTickCount ? Strings.DeviceInputTestStrings.Graph_Now : (-secondsAgo).ToString("0", CultureInfo.CurrentCulture);
            timeLabels.Add(text);
            var label = look.Text(text, look.Data, look.Muted, LabelSize);
            var labelX = i == XTickCount ? x - label.Width : i == 0 ? x : x - label.Width / 2;
            drawingContext.DrawText(label, new Point(labelX, PlotTop + PlotHeight + 2));
        }

        // A fresh list each render, so the exposed labels never change under a reader.
        RenderedTimeLabels = timeLabels;

        // The travel axis reads down the side, rotated to sit beside the plot.
        var axis = look.Text(Strings.DeviceInputTestStrings.Graph_TravelAxis, look.Ui, look.Muted, TitleSize);
        // Rotates about the point (8, plot middle), so text centred on that point ends up reading
        // upward beside the plot.
        drawingContext.PushTransform(new RotateTransform(-90, 8, PlotTop + PlotHeight / 2));
        drawingContext.DrawText(axis, new Point(8 - axis.Width / 2, PlotTop + PlotHeight / 2 - axis.Height / 2));
        drawingContext.Pop();

        // Reset first so the exposed value is null whenever the bite line is hidden.
        RenderedBiteY = null;
        if (timeline.ShowBite)
        {
            var y = Y(timeline.BitePercent);
            RenderedBiteY = y;
            // The clip keeps the bite line and its badge from drawing over the hall band or lanes
            // below the plot; the badge sits just above the line at the gutter.
            drawingContext.PushClip(new RectangleGeometry(PlotClipRect(gutter, plotWidth)));
            DrawDashedLine(drawingContext, look.BitePen, gutter, width, y);
            var badge = look.Text(timeline.BiteText, look.Ui, look.Amber, TitleSize);
            drawingContext.DrawText(badge, new Point(gutter + 6, y - badge.Height - 1));
            drawingContext.Pop();
        }

        // Reset here and set again by DrawHallFrame only while the hall band shows.
        RenderedHallHeader = null;
        if (timeline.ShowHall)
        {
            DrawHallFrame(drawingContext, timeline, look, gutter, plotWidth);
        }

        // Event lanes start below the hall band, so their top moves as hall lanes come and go.
        var laneY = LanesTop(timeline);
        foreach (var lane in Lanes)
        {
            // 20 pixels per lane, 30 for the encoder lane.
            var laneHeight = HeightOf(lane);

            var label = look.Text(LaneName(lane), look.Ui, look.Muted, TitleSize);
            // Each lane's name is vertically centred in the gutter, with a rounded background
            // across the plot width.
            drawingContext.DrawText(label, new Point(0, laneY + (laneHeight - label.Height) / 2));
            drawingContext.DrawRoundedRectangle(look.Raised, null, new Rect(gutter, laneY, plotWidth, laneHeight), 4, 4);
            laneY += laneHeight + LaneSpacing;
        }

        // Sits after the last lane, where laneY already includes the trailing spacing.
        var timeAxis = look.Text(Strings.DeviceInputTestStrings.Graph_TimeAxis, look.Ui, look.Muted, TitleSize);
        drawingContext.DrawText(timeAxis, new Point(gutter + (plotWidth - timeAxis.Width) / 2, laneY));

        // The frame changed; rebuild the moving layers over it.
        InvalidateMoving();
    }

    /// <summary>
    /// A missing timeline counts as no hall band.
    /// </summary>
    private static double Gutter(InputTimelineViewModel? timeline) => timeline?.ShowHall == true ? HallGutterWidth : GutterWidth;

    /// <summary>
    /// 8 + 150 + 20 + 6 = 184: the hall band starts below the plot, its time labels and a small
    /// gap.
    /// </summary>
    private static double HallTop => PlotTop + PlotHeight + AxisLabelHeight + LaneTop;

    // The band's height is its header plus one indicator box per lane, so it
    // grows as lanes appear.
    private static double HallBandHeight(InputTimelineViewModel? timeline) =>
        timeline?.ShowHall == true ? HallHeaderHeight + timeline.HallLanes.Count * (HallLaneHeight + HallLaneSpacing) + HallBandBottom : 0;

    /// <summary>
    /// Without a hall band this is 184; with two hall lanes it is 184 + 18 + 2 × 38 + 6 = 284.
    /// </summary>
    private static double LanesTop(InputTimelineViewModel? timeline) => HallTop + HallBandHeight(timeline);

    /// <summary>
    /// Lane 1 starts at 184 + 18 + 38 = 240; callers only ask for lanes that exist.
    /// </summary>
    private static double HallLaneY(int index) => HallTop + HallHeaderHeight + index * (HallLaneHeight + HallLaneSpacing);

    /// <summary>
    /// The three lanes take (20 + 4) + (30 + 4) + (20 + 4) = 82, so without a hall band the graph
    /// is 184 + 82 + 20 = 286 pixels tall; the last 20 hold the time axis title.
    /// </summary>
    private static double TotalHeight(InputTimelineViewModel? timeline) =>
        LanesTop(timeline) + Lanes.Sum(lane => HeightOf(lane) + LaneSpacing) + AxisLabelHeight;

    private static double HeightOf(InputTestLane lane) =>
        lane == InputTestLane.Encoders ? EncoderLaneHeight : LaneHeight;

    /// <summary>
    /// 100 maps to the plot top at 8, 0 to its bottom at 158 and 50 to 83; values beyond 0 to 100
    /// are not clamped.
    /// </summary>
    private static double Y(double percent) => PlotTop + (1 - percent / 100) * PlotHeight;

    /// <summary>Clips the moving layers to the plot area.</summary>
    private static Rect PlotClipRect(double gutter, double plotWidth) =>
        new(gutter, 0, plotWidth, PlotTop + PlotHeight + 1);

    /// <summary>Registers a themable appearance property whose change rebuilds the cached appearance.</summary>
    private static DependencyProperty RegisterAppearance<T>(string name, T fallback) =>
        DependencyProperty.Register(name, typeof(T), typeof(InputTimelineGraph), new FrameworkPropertyMetadata(fallback,
            (d, _) => ((InputTimelineGraph)d).ResetAppearance()));

    /// <summary>
    /// Old handlers are removed before new ones are added, so a replaced view model no longer
    /// drives this graph.
    /// </summary>
    private static void OnTimelineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var graph = (InputTimelineGraph)d;
        if (e.OldValue is InputTimelineViewModel oldTimeline)
        {
            oldTimeline.Changed -= graph.OnTimelineRecordingChanged;
            oldTimeline.PropertyChanged -= graph.OnTimelinePropertyChanged;
        }

        if (e.NewValue is InputTimelineViewModel newTimeline)
        {
            newTimeline.Changed += graph.OnTimelineRecordingChanged;
            newTimeline.PropertyChanged += graph.OnTimelinePropertyChanged;
        }

        // Cached marker texts are keyed by the old timeline's markers, so they go with it.
        graph._markerTexts.Clear();
        graph.MarkDirty(InputTimelineParts.All);
        graph.RebuildSignalButtons();
        graph.UpdateRenderingHook();
    }

    /// <summary>
    /// Fills points with one trace across the window; the binary search below relies on samples
    /// being ordered oldest first.
    /// </summary>
    private static void FillSeries(InputTimelineViewModel timeline, long now,
        IReadOnlyList<InputTimelineSample> samples, List<Point> points, Func<double, double> x)
    {
        // With no samples the list stays empty, and DrawPolyline later draws nothing.
        points.Clear();
        if (samples.Count == 0)
        {
            return;
        }

        var window = timeline.WindowSeconds;
        // Everything older than the window is off the plot; the sample that
        // carries the level in at its left edge sits just before what shows.
        var first = 1;
        var last = samples.Count;
        // Searches indices 1 to Count - 1 for the first sample younger than the window. With a 10
        // second window and samples 15, 12, 8 and 3 s old, it finds index 2, so start is index 1:
        // the 12 s sample is drawn at the gutter, followed by 8 s, 3 s and a pin at 0 s, each at
        // its sample's percent.
        while (first < last)
        {
            var mid = first + (last - first) / 2;
            if (timeline.SecondsBefore(samples[mid].Timestamp, now) >= window)
            {
                first = mid + 1;
            }
            else
            {
                last = mid;
            }
        }

        // Starting one before the first visible sample carries the level in from the left; index 0
        // is used when every sample is inside the window.
        var start = first - 1;
        var percent = samples[start].Percent;
        for (var i = start; i < samples.Count; i++)
        {
            var secondsAgo = timeline.SecondsBefore(samples[i].Timestamp, now);
            // Samples stamped after now are not drawn, and the pinned level stays at the last one
            // before them. If even the start sample lies after now, only the pinned point remains,
            // and a single point is not drawn.
            if (secondsAgo < 0)
            {
                break;
            }

            percent = samples[i].Percent;
            // Clamping to the window places the carried-in sample at the gutter.
            points.Add(new Point(x(Math.Min(secondsAgo, window)), Y(percent)));
        }

        // Pin the level to the right edge so it carries on up to now.
        points.Add(new Point(x(0), Y(percent)));

        // Flatten samples taken faster than the plot has columns, keeping each
        // column's range, so we never render more points than there are columns.
        InputTimelineColumns.Reduce(points);
    }

    // A pooled list, ensured and cleared, so a redraw keeps its capacity.
    private static List<T> Pooled<T>(List<List<T>> pool, int index)
    {
        // Grows the pool with empty lists until the index exists; each lane index reuses its own
        // list.
        while (pool.Count <= index)
        {
            pool.Add([]);
        }

        var list = pool[index];
        list.Clear();
        return list;
    }

    // A lane's reading as a bounded polyline across the window.
    private static List<Point> HallTrace(InputTimelineViewModel timeline, InputTestHallLaneViewModel lane,
        long now, double top, Func<double, double> x, List<Point> points)
    {
        // Maps a reading to y inside the lane with a 3 pixel margin, then clamps to 2 pixels from
        // either edge: fraction 0 lands at top + 31, 1 at top + 3, and any fraction beyond those
        // stays inside the box.
        double LaneY(int counts) => Math.Clamp(
            top + HallLaneHeight - 3 - lane.FractionOf(counts) * (HallLaneHeight - 6),
            top + 2, top + HallLaneHeight - 2);

        var samples = lane.Samples;
        var window = timeline.WindowSeconds;
        // Stays null when no sample is drawn, so an empty lane gets no carried point.
        double? level = null;

        var first = 0;
        // Skips forward to the last sample at or before the window's left edge, as the binary
        // search in FillSeries does, but in linear steps.
        while (first + 1 < samples.Count
               && timeline.SecondsBefore(samples[first + 1].Timestamp, now) >= window)
        {
            first++;
        }

        for (var i = first; i < samples.Count; i++)
        {
            var secondsAgo = timeline.SecondsBefore(samples[i].Timestamp, now);
            if (secondsAgo < 0)
            {
                break;
            }

            level = LaneY(samples[i].Counts);
            points.Add(new Point(x(Math.Min(secondsAgo, window)), level.Value));
        }

        // The last drawn level is carried to the right edge.
        if (level is { } carried)
        {
            points.Add(new Point(x(0), carried));
        }

        // Thins the points to the plot's columns like the series traces.
        InputTimelineColumns.Reduce(points);
        return points;
    }

    /// <summary>
    /// Any lane other than encoders and hats is named as buttons.
    /// </summary>
    private static string LaneName(InputTestLane lane) => lane switch
    {
        InputTestLane.Encoders => Strings.DeviceInputTestStrings.Lane_Encoders,
        InputTestLane.Hats => Strings.DeviceInputTestStrings.Lane_Hats,
        _ => Strings.DeviceInputTestStrings.Lane_Buttons,
    };

    /// <summary>Marker text with the run length appended once a press repeats.</summary>
    private static string MarkerLabel(InputTimelineMarker marker) =>
        marker.Count <= 1 ? marker.Label :
        string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Marker_RepeatFormat,
            marker.Label, marker.Count);

    /// <summary>The held-for badge text at the lane's left margin.</summary>
    private static string StuckText(InputTimelineViewModel timeline, InputTestHallLaneViewModel lane, long now)
    {
        // Reads the newest held span, so the lane must hold at least one; the badge counts from
        // that span's start.
        var seconds = timeline.SecondsBefore(lane.HeldSpans[^1].Start, now);
        if (lane.WheelDistance is { } wheelDistance)
        {
            // While the held run began inside the window, the badge shows its age, floored at zero
            // for a start after now; once older than the window it shows the window length with
            // the "all" format. The wheel variant adds the wheel distance.
            return seconds < timeline.WindowSeconds
                ? string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Hall_StuckWheelFormat,
                    Math.Max(0, seconds), lane.Travel, wheelDistance)
                : string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Hall_StuckAllWheelFormat,
                    timeline.WindowSeconds, lane.Travel, wheelDistance);
        }

        return seconds < timeline.WindowSeconds
            ? string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Hall_StuckFormat,
                Math.Max(0, seconds), lane.Travel)
            : string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Hall_StuckAllFormat,
                timeline.WindowSeconds, lane.Travel);
    }

    /// <summary>
    /// Draws the static part of the hall band with the frame: section title, caption and one named
    /// background box per lane; traces, spans and readings come later from the hall layer.
    /// </summary>
    private void DrawHallFrame(DrawingContext drawingContext, InputTimelineViewModel timeline, GraphAppearance look,
        double gutter, double plotWidth)
    {
        // The title at x 0 and the caption at the gutter share the band's top line.
        var title = look.Text(Strings.DeviceInputTestStrings.Hall_SectionTitle, look.DataMedium, look.Muted, LabelSize);
        drawingContext.DrawText(title, new Point(0, HallTop));

        // The caption names the wheel neutral when there is one, and the signal
        // action when the signal buttons show.
        var caption = string.Join(' ', [
                timeline.HasWheelNeutral ? Strings.DeviceInputTestStrings.Hall_SectionCaptionWheel : Strings.DeviceInputTestStrings.Hall_SectionCaption,
                ShowsSignalButtons() ? Strings.DeviceInputTestStrings.Hall_RateSignal : Strings.DeviceInputTestStrings.Hall_Rate,
                ]);
        var subtitle = look.Text(caption, look.Ui, look.Muted, TitleSize);
        drawingContext.DrawText(subtitle, new Point(gutter, HallTop));
        // Exposed as drawn, so tests see the caption the current signal state produced.
        RenderedHallHeader = (Strings.DeviceInputTestStrings.Hall_SectionTitle, caption);

        // Each lane's name sits 2 pixels below its top and its source text 17 pixels below, inside
        // the gutter.
        for (var i = 0; i < timeline.HallLanes.Count; i++)
        {
            var lane = timeline.HallLanes[i];
            var laneY = HallLaneY(i);
            drawingContext.DrawText(look.Text(lane.Name, look.Ui, look.Primary, TitleSize), new Point(0, laneY + 2));
            drawingContext.DrawText(look.Text(lane.SourceText, look.Data, look.Muted, SmallSize), new Point(0, laneY + 17));
            drawingContext.DrawRoundedRectangle(look.Raised, null, new Rect(gutter, laneY, plotWidth, HallLaneHeight), 4, 4);
        }
    }

    // The hall lanes; the newest sample rests at the right edge and older
    // samples run leftward. A held lane shows a span per held run.
    private void DrawHallLanes(DrawingContext drawingContext, InputTimelineViewModel timeline, GraphAppearance look,
        RectangleGeometry[] clips, long now, Func<double, double> x, double extension, Transform scroll)
    {
        // Draws the moving part of every hall lane, each clipped to its own box. The scroll
        // transform applies to spans and traces only; thresholds, readings and badges are drawn
        // without it and stay in place.
        var width = ActualWidth;
        var gutter = Gutter(timeline);
        var plotWidth = width - gutter;
        var window = timeline.WindowSeconds;

        for (var i = 0; i < timeline.HallLanes.Count; i++)
        {
            var lane = timeline.HallLanes[i];
            var laneY = HallLaneY(i);
            double LaneY(double fraction) => laneY + HallLaneHeight - 3 - fraction * (HallLaneHeight - 6);

            // Hall lane clips follow the plot clip and the three event lane clips; this clip is
            // popped at the end of the lane.
            drawingContext.PushClip(clips[1 + Lanes.Length + i]);
            var stuck = lane.IsStuck;

            // A stuck lane is held across the whole window.
            var spans = Pooled(_hallSpans, i);
            // These stay null unless the matching line is drawn, and go into the rendered lane
            // record.
            double? referenceY = null;
            double? releaseY = null;
            double? wheelNeutralY = null;
            var stuckText = string.Empty;
            // A stuck lane fills its whole box with one span-styled rectangle and records no
            // spans.
            if (stuck)
            {
                drawingContext.DrawRoundedRectangle(look.AccentSoft, look.SpanPen,
                    new Rect(gutter, laneY, plotWidth, HallLaneHeight), 4, 4);
            }
            else
            {
                // Held spans move with the scroll.
                drawingContext.PushTransform(scroll);
                // Each held run becomes one rectangle from its start to its end, or to the right
                // edge while open.
                foreach (var span in lane.HeldSpans)
                {
                    // A start older than the window is clamped, so the span begins at the gutter.
                    var startAgo = Math.Min(timeline.SecondsBefore(span.Start, now), window);

                    // An open span is still held: it carries to the edge.
                    var endAgo = span.End is { } end ? timeline.SecondsBefore(end, now) : 0;

                    // Its entire run aged off the window.
                    if (endAgo >= window)
                    {
                        continue;
                    }

                    // Rect built from two corners orders them itself; an end after now is clamped
                    // to the right edge.
                    var spanRect = new Rect(new Point(x(startAgo), laneY), new Point(x(Math.Max(0, endAgo)), laneY + HallLaneHeight));
                    // Rect is a value type, so the recorded copy keeps the on-screen width and the
                    // extension below changes only the drawn rectangle.
                    spans.Add(spanRect);
                    // An open span reaches past the edge while the layer scrolls.
                    if (span.End is null && extension > 0)
                    {
                        spanRect.Width += extension;
                    }

                    drawingContext.DrawRectangle(look.AccentSoft, look.SpanPen, spanRect);
                }

                drawingContext.Pop();
            }

            // The wheel neutral is a solid line that stops 70 pixels short of the right edge,
            // before the reading box.
            if (lane.NeutralFraction is { } neutralFraction)
            {
                var referenceLevelY = LaneY(neutralFraction);
                wheelNeutralY = referenceLevelY;
                drawingContext.DrawLine(look.NeutralPen, new Point(gutter, referenceLevelY),
                    new Point(width - ThresholdLineInset, referenceLevelY));
            }

            // Press and release are drawn as dashed lines; referenceY records whether they were,
            // which later decides whether the stuck badge gets a backing box.
            if (lane.HasPressLines)
            {
                // A stuck lane without a wheel neutral drops its threshold lines.
                if (!stuck || lane.HasWheelNeutral)
                {
                    // The press line uses the bite pen, and the release line a half-opacity copy
                    // of the same brush.
                    var pressY = LaneY(lane.ThresholdFraction(lane.Layout.PressPercent));
                    var releaseLevelY = LaneY(lane.ThresholdFraction(lane.Layout.ReleasePercent));
                    referenceY = pressY;
                    releaseY = releaseLevelY;
                    DrawDashedLine(drawingContext, look.PressPen, gutter, width - ThresholdLineInset, pressY);
                    DrawDashedLine(drawingContext, look.ReleasePen, gutter, width - ThresholdLineInset, releaseLevelY);
                }
            }

            // The trace list is pooled per lane, drawn under the scroll transform and extended
            // past the edge like the series.
            var trace = HallTrace(timeline, lane, now, laneY, x, Pooled(_hallTraces, i));
            drawingContext.PushTransform(scroll);
            DrawPolyline(drawingContext, trace, look.HallPen, extension);
            drawingContext.Pop();

            // The reading stays at the lane's right edge; a stuck lane gets a badge.
            string? reading = null;
            // A lane with a current reading gets a fixed box 58 pixels wide at width - 64, 8
            // pixels below the lane top, with the text right-aligned 4 pixels inside it.
            if (lane.Current is { } current)
            {
                reading = current.ToString(CultureInfo.CurrentCulture);
                var readingX = width - ReadingBoxInset;
                var readingText = look.Text(reading, look.DataSemiBold, look.Primary, ReadingSize);
                var readingBox = new Rect(readingX, laneY + 8, ReadingBoxWidth, readingText.Height + 2);
                drawingContext.DrawRoundedRectangle(look.Raised, null, readingBox, 4, 4);
                look.Draw(drawingContext, reading, look.DataSemiBold, look.Primary, ReadingSize,
                    new Point(readingBox.Right - 4 - readingText.Width, readingBox.Top + 1));
            }

            // The badge is vertically centred, with a caution dot at gutter + 13 and text from
            // gutter + 23; the backing box, 23 pixels wider than the text, is drawn only over
            // threshold lines.
            if (stuck)
            {
                stuckText = StuckText(timeline, lane, now);
                var badge = look.Text(stuckText, look.Ui, look.Primary, ReadingSize);
                var badgeY = laneY + (HallLaneHeight - badge.Height) / 2;
                if (referenceY is not null)
                {
                    drawingContext.DrawRoundedRectangle(look.Raised, null,
                        new Rect(gutter + 6, badgeY - 1, badge.Width + 23, badge.Height + 2), 4, 4);
                }

                drawingContext.DrawEllipse(look.Caution, null,
                    new Point(gutter + 13, badgeY + badge.Height / 2), 3, 3);
                drawingContext.DrawText(badge, new Point(gutter + 23, badgeY));
            }
            else if (lane.Current is not null)
            {
                stuckText = lane.SeenText;
                look.Draw(drawingContext, stuckText, look.Data, look.Muted, SmallSize,
                    new Point(gutter + 6, laneY + 1));
            }

            // Pops the lane clip pushed at the top of the loop.
            drawingContext.Pop();
            // Records what was drawn, including the unextended spans and the pooled trace list
            // itself.
            _drawnHallLanes.Add(new InputTimelineRenderedHallLane(lane.Name, lane.SourceText, reading, trace, referenceY, releaseY, wheelNeutralY, spans, stuckText, stuck));
        }
    }

    // Detent ticks in the encoder lane. An accelerated burst's ticks are
    // bottom-pinned and sized by their band.
    private void DrawDetents(DrawingContext drawingContext, InputTimelineViewModel timeline, GraphAppearance look,
        double laneY, long now, Func<double, double> x)
    {
        // Draws encoder detents inside the lanes layer's scroll transform and clip, then one label
        // pair per burst.
        var window = timeline.WindowSeconds;

        // Bursts in order of first visible detent; Contains uses the burst type's equality, so
        // each burst is labelled once.
        var bursts = new List<InputTimelineBurst>();
        foreach (var detent in timeline.Detents)
        {
            var secondsAgo = timeline.SecondsBefore(detent.Timestamp, now);
            // Detents outside the window or after now are skipped, and a burst is labelled only
            // when at least one of its detents is drawn.
            if (secondsAgo > window || secondsAgo < 0)
            {
                continue;
            }

            var left = x(secondsAgo);
            // A reversal is a 3 by 26 amber bar shifted 4 pixels right, filling the 30 pixel lane
            // with 2 pixels to spare above and below.
            if (detent.IsReversal)
            {
                var rect = new Rect(left + 4, laneY + 2, 3, 26);
                drawingContext.DrawRoundedRectangle(look.Amber, null, rect, 1.5, 1.5);
                _drawnDetents.Add(new InputTimelineRenderedDetent(rect, true));
            }
            else
            {
                // Accelerated ticks grow with their band: band 1 is 8 pixels, band 2 is 15 and any
                // other band 26. Plain ticks are 22 pixels tall, starting 4 below the lane top.
                var height = detent.Burst.IsAccelerated
                    ? detent.Band switch { 1 => 8, 2 => 15, _ => 26 }
                    : 22;
                // Bottom-pinned: a band 1 tick starts at laneY + 30 - 2 - 8 = laneY + 20 and ends
                // 2 pixels above the lane bottom.
                var y = detent.Burst.IsAccelerated ? laneY + EncoderLaneHeight - 2 - height : laneY + 4;
                var rect = new Rect(left, y, 3, height);
                drawingContext.DrawRoundedRectangle(look.Encoder, null, rect, 1.5, 1.5);
                _drawnDetents.Add(new InputTimelineRenderedDetent(rect, false));
            }

            if (!bursts.Contains(detent.Burst))
            {
                bursts.Add(detent.Burst);
            }
        }

        // Each burst's labels sit just past its latest tick.
        foreach (var burst in bursts)
        {
            // Labels start 8 pixels past the burst's latest detent, or 12 when it has reversals,
            // clearing the shifted reversal bar; the title is 2 pixels and the subtitle 15 pixels
            // below the lane top.
            var latestX = x(Math.Max(0, timeline.SecondsBefore(burst.LastTimestamp, now)))
                          + (burst.ReversalCount > 0 ? 8 + 4 : 8);
            look.Draw(drawingContext, burst.Title, look.Data, look.Primary, LabelSize, new Point(latestX, laneY + 2));
            // An empty subtitle draws nothing, and a warning subtitle uses amber instead of muted.
            if (burst.Subtitle.Length > 0)
            {
                look.Draw(drawingContext, burst.Subtitle, look.Data, burst.IsSubtitleWarning ? look.Amber : look.Muted,
                    SmallSize, new Point(latestX, laneY + 15));
            }

            _drawnBursts.Add(new InputTimelineRenderedBurst(burst.Title, burst.Subtitle, burst.IsSubtitleWarning));
        }
    }

    // The first point leads the figure; the rest are added to it with one call.
    private void DrawPolyline(DrawingContext drawingContext, List<Point> points, Pen pen, double extension)
    {
        // A single point has no segment, so an empty or one-point trace draws nothing.
        if (points.Count < 2)
        {
            return;
        }

        // The tail list is reused between calls; PolyLineTo takes every point after the first.
        _polylineTail.Clear();
        for (var index = 1; index < points.Count; index++)
        {
            _polylineTail.Add(points[index]);
        }

        // Carry the last level past the right edge so a scrolled layer shows no gap.
        if (extension > 0)
        {
            // Extension is two seconds of travel from DrawMoving, or 0 for a layer that does not
            // scroll.
            _polylineTail.Add(new Point(points[^1].X + extension, points[^1].Y));
        }

        // Build the figure per frame; the geometry and its segments are small.
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], isFilled: false, isClosed: false);
            context.PolyLineTo(_polylineTail, isStroked: true, isSmoothJoin: true);
        }

        // Freezing before drawing lets the renderer use the geometry without tracking changes.
        geometry.Freeze();
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    // A threshold line drawn as a rectangle filled with a brush tiled one dash
    // period wide, cached per line. Each dash is widened by its caps, round caps
    // round its corners, and odd dash patterns are doubled to a full period.
    internal static Brush DashedLineBrush(Pen pen, double fromX, double y)
    {
        // Worked example: a 1 pixel pen with dashes 4, 3 gives count 2 and period 7, so the tile
        // holds one 4 pixel dash; with square or round caps each dash grows by half the thickness
        // at both ends, to 5 pixels starting at -0.5. A single-entry pattern 2 is doubled to 2, 2,
        // with period 4.
        var width = pen.Thickness;
        var intervals = pen.DashStyle.Dashes;
        var period = 0.0;
        var geometry = new GeometryGroup();
        // Dash patterns alternate ink and gap, so an odd count only repeats after two passes.
        var count = intervals.Count * (intervals.Count % 2 == 0 ? 1 : 2);
        for (var i = 0; i < count; i++)
        {
            period += intervals[i % intervals.Count] * width;
        }

        // Square and round caps extend each dash by half the thickness at both ends; round caps
        // also round the corners with that radius.
        var lead = pen.DashCap == PenLineCap.Flat ? 0 : width / 2;
        var radius = pen.DashCap == PenLineCap.Round ? width / 2 : 0;
        var pen0 = 0.0;
        for (var i = 0; i < count; i++)
        {
            var ink = intervals[i % intervals.Count] * width;
            if (i % 2 == 0)
            {
                // Each dash is also placed one period left and right, so cap overhang cut off at
                // one tile edge reappears at the other.
                foreach (var shift in new[] { -period, 0, period })
                {
                    geometry.Children.Add(new RectangleGeometry(
                        new Rect(pen0 - lead + shift, 0, ink + 2 * lead, width), radius, radius));
                }
            }

            pen0 += ink;
        }

        // The viewbox is one period wide and as tall as the pen; the viewport anchors the tile at
        // the line's start, moved back by the dash offset scaled to the thickness, and repeats it
        // along the line.
        var brush = new DrawingBrush(new GeometryDrawing(pen.Brush, null, geometry))
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
            Viewbox = new Rect(0, 0, period, width),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(fromX - pen.DashStyle.Offset * width, y - width / 2, period, width),
            ViewportUnits = BrushMappingMode.Absolute
        };

        // The cache hint lets the tile render once and be reused; freezing keeps the brush
        // unchanged once it is cached.
        RenderOptions.SetCachingHint(brush, CachingHint.Cache);
        brush.Freeze();
        return brush;
    }

    private void DrawDashedLine(DrawingContext drawingContext, Pen pen, double fromX, double toX, double y)
    {
        // An empty or reversed range draws nothing and creates no brush.
        if (toX <= fromX)
        {
            return;
        }

        if (!_dashedLines.TryGetValue((pen, fromX, y), out var brush))
        {
            // Thresholds move only when the user edits the layout, but a
            // pathological stream should not grow the cache forever.
            if (_dashedLines.Count >= DashedLineCacheLimit)
            {
                // At the limit the cache is dropped entirely rather than entry by entry.
                _dashedLines.Clear();
            }

            brush = DashedLineBrush(pen, fromX, y);
            _dashedLines[(pen, fromX, y)] = brush;
        }

        // The line is a rectangle one pen thickness tall centred on y, filled by the tiled brush
        // from fromX to toX.
        drawingContext.DrawRectangle(brush, null, new Rect(fromX, y - pen.Thickness / 2, toX - fromX, pen.Thickness));
    }

    // Every layer fresh on the next render pass.
    private void InvalidateMoving()
    {
        // Marks every layer dirty as well as invalidating it, so AdvanceFrame will not merely
        // scroll old content.
        foreach (var layer in _layers)
        {
            layer.IsDirty = true;
            layer.InvalidateVisual();
        }
    }

    // Rebuilds one moving layer from the timeline at its current time: the
    // series, the hall lanes, or the event lanes.
    private void DrawMoving(DrawingContext drawingContext, MovingLayer layer)
    {
        // Resets the layer first: clean, scroll at 0, not scrollable, and this part's outputs
        // cleared. An early return thus leaves empty outputs and a layer that AdvanceFrame
        // rebuilds on a budgeted tick.
        layer.IsDirty = false;
        // Builds also stamps the marker texts drawn in this build for eviction.
        layer.Builds++;
        layer.Scroll.SetCurrentValue(TranslateTransform.XProperty, 0.0);
        layer.IsScrollable = false;
        switch (layer.Part)
        {
            // Only this layer's own outputs are cleared; the others belong to layers that may not
            // rebuild now.
            case InputTimelineParts.Series: _leftSeries.Clear(); _rightSeries.Clear(); break;
            case InputTimelineParts.Hall: _drawnHallLanes.Clear(); break;
            default: _drawnMarkers.Clear(); _drawnDetents.Clear(); _drawnBursts.Clear(); break;
        }

        var width = ActualWidth;
        var timeline = Timeline;
        var gutter = Gutter(timeline);
        if (width <= gutter || timeline is null)
        {
            return;
        }

        var look = Appearance();
        var clips = MovingClips(width, timeline);
        var plotWidth = width - gutter;
        var window = timeline.WindowSeconds;
        var now = timeline.Now;
        // AdvanceFrame measures the layer's age from this moment.
        layer.BuiltAt = now;

        // A stuck hall lane spans the whole window, so the hall layer does not scroll.
        layer.IsScrollable = layer.Part != InputTimelineParts.Hall || !timeline.ShowHall
            || !timeline.HallLanes.Any(lane => lane.IsStuck);
        // Two seconds of travel: a 600 pixel plot over a 10 second window extends by 120 pixels.
        var extension = layer.IsScrollable ? 2 * plotWidth / window : 0;

        double X(double secondsAgo) => gutter + (1 - secondsAgo / window) * plotWidth;

        // The series is clipped to the plot, and both traces scroll together. Without
        // ShowRightSeries the right list stays empty from the reset above, and DrawPolyline draws
        // nothing for it.
        if (layer.Part == InputTimelineParts.Series)
        {
            drawingContext.PushClip(clips[0]);
            FillSeries(timeline, now, timeline.LeftSeries, _leftSeries, X);
            if (timeline.ShowRightSeries)
            {
                FillSeries(timeline, now, timeline.RightSeries, _rightSeries, X);
            }

            drawingContext.PushTransform(layer.Scroll);
            DrawPolyline(drawingContext, _leftSeries, look.LeftPen, extension);
            DrawPolyline(drawingContext, _rightSeries, look.RightPen, extension);
            drawingContext.Pop();
            // Pops the transform, then the clip, in reverse order of their pushes.
            drawingContext.Pop();
            return;
        }

        if (layer.Part == InputTimelineParts.Hall)
        {
            // Without the hall band the hall layer draws nothing; its outputs were already
            // cleared.
            if (timeline.ShowHall)
            {
                DrawHallLanes(drawingContext, timeline, look, clips, now, X, extension, layer.Scroll);
            }

            return;
        }

        // Each event lane gets its clip and the scroll transform; encoders draw their detents
        // first, then every marker of the lane within the window.
        var markers = timeline.Markers;
        var laneY = LanesTop(timeline);
        for (var i = 0; i < Lanes.Length; i++)
        {
            var lane = Lanes[i];
            var laneHeight = HeightOf(lane);
            drawingContext.PushClip(clips[i + 1]);
            var markerBrush = look.MarkerBrush(lane);

            drawingContext.PushTransform(layer.Scroll);
            if (lane == InputTestLane.Encoders)
            {
                DrawDetents(drawingContext, timeline, look, laneY, now, X);
            }

            foreach (var marker in markers)
            {
                if (marker.Lane != lane)
                {
                    continue;
                }

                var secondsAgo = timeline.SecondsBefore(marker.Timestamp, now);
                if (secondsAgo > window || secondsAgo < 0)
                {
                    continue;
                }

                // A marker is a 3 pixel bar with 2 pixels clear above and below; its label starts
                // 6 pixels to the right, vertically centred.
                var x = X(secondsAgo);
                // Stamps the cached text with this build for the eviction below.
                var text = MarkerTextOf(marker, look, layer.Builds);
                drawingContext.DrawRoundedRectangle(markerBrush, null, new Rect(x, laneY + 2, 3, laneHeight - 4), 1.5, 1.5);
                drawingContext.PushTransform(new TranslateTransform(x + 6, laneY + (laneHeight - text.Height) / 2));
                drawingContext.DrawDrawing(text.Drawing);
                drawingContext.Pop();
                _drawnMarkers.Add((lane, text, x));
            }

            // Pops the scroll transform and then the lane clip.
            drawingContext.Pop();
            drawingContext.Pop();
            // Advances by the lane's height plus spacing, matching OnRender and MovingClips.
            laneY += laneHeight + LaneSpacing;
        }

        // Texts no longer drawn linger past the cap; age them out eagerly.
        if (_markerTexts.Count > 2 * _drawnMarkers.Count + 32)
        {
            // Removes every cached text not drawn in this build once the cache exceeds twice the
            // drawn count plus 32; with 10 markers drawn, eviction starts at 53 entries. The keys
            // are copied to an array before any removal.
            foreach (var marker in _markerTexts.Where(entry => entry.Value.Frame != layer.Builds)
                         .Select(entry => entry.Key).ToArray())
            {
                _markerTexts.Remove(marker);
            }
        }
    }

    // A marker's text is cached across rebuilds and rebuilt only when its
    // repeat count changes.
    private MarkerText MarkerTextOf(InputTimelineMarker marker, GraphAppearance look, int frame)
    {
        // A miss or a changed repeat count builds a new drawing; the dictionary finds the marker
        // by its own equality.
        if (!_markerTexts.TryGetValue(marker, out var text) || text.Count != marker.Count)
        {
            var label = MarkerLabel(marker);
            text = new MarkerText(marker.Count, label,
                look.Text(label, look.Data, look.Primary, LabelSize));
            _markerTexts[marker] = text;
        }

        // Stamped on hits as well, so a text still drawn is never evicted by the check in
        // DrawMoving.
        text.Frame = frame;
        return text;
    }

    // One frozen clip for the series, one per event lane and one per hall lane,
    // kept until the width, gutter or hall lane count changes.
    private RectangleGeometry[] MovingClips(double width, InputTimelineViewModel timeline)
    {
        // Layout: index 0 is the plot, 1 to 3 the event lanes and 4 on the hall lanes. Hidden hall
        // lanes count as zero, so toggling the band changes the key.
        var gutter = Gutter(timeline);
        var hallLanes = timeline.ShowHall ? timeline.HallLanes.Count : 0;
        // The key covers everything the rectangles depend on, since the event lane tops follow the
        // hall lane count.
        if (_movingClipKey == (width, gutter, hallLanes))
        {
            return _movingClips;
        }

        var plotWidth = width - gutter;
        var clips = new RectangleGeometry[1 + Lanes.Length + hallLanes];
        clips[0] = new RectangleGeometry(PlotClipRect(gutter, plotWidth));
        var laneY = LanesTop(timeline);
        for (var i = 0; i < Lanes.Length; i++)
        {
            var laneHeight = HeightOf(Lanes[i]);
            clips[i + 1] = new RectangleGeometry(new Rect(gutter, laneY, plotWidth, laneHeight));
            laneY += laneHeight + LaneSpacing;
        }

        for (var i = 0; i < hallLanes; i++)
        {
            clips[1 + Lanes.Length + i] = new RectangleGeometry(new Rect(gutter, HallLaneY(i), plotWidth, HallLaneHeight));
        }

        // Frozen clips can be pushed on every build without change tracking.
        foreach (var clip in clips)
        {
            clip.Freeze();
        }

        _movingClips = clips;
        _movingClipKey = (width, gutter, hallLanes);
        return clips;
    }

    /// <summary>
    /// Built on first use after a reset from the current resource values or fallbacks and the
    /// current DPI; the text caches live inside it.
    /// </summary>
    private GraphAppearance Appearance() =>
        _appearance ??= new GraphAppearance(
            new GraphBrushes(
                (Brush)GetValue(MutedBrushProperty),
                (Brush)GetValue(GridBrushProperty),
                (Brush)GetValue(AmberBrushProperty),
                (Brush)GetValue(PrimaryBrushProperty),
                (Brush)GetValue(RaisedBrushProperty),
                (Brush)GetValue(AccentBrushProperty),
                (Brush)GetValue(RightSeriesBrushProperty),
                (Brush)GetValue(EncoderBrushProperty),
                (Brush)GetValue(HatBrushProperty),
                (Brush)GetValue(AccentSoftBrushProperty),
                (Brush)GetValue(AccentSoftBorderBrushProperty),
                (Brush)GetValue(CautionBrushProperty)),
            (FontFamily)GetValue(DataFontProperty),
            new Typeface((FontFamily)GetValue(UiFontProperty), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Marker texts hold drawings in the old brushes and fonts, so they go too; the frame redraw
    /// then invalidates every layer.
    /// </summary>
    private void ResetAppearance()
    {
        _appearance = null;
        _markerTexts.Clear();
        MarkDirty(InputTimelineParts.All);
        InvalidateVisual();
    }

    /// <summary>
    /// Only ever sets dirtiness; a layer stays dirty until DrawMoving clears it. Parts combine
    /// bitwise, so All reaches every layer.
    /// </summary>
    private void MarkDirty(InputTimelineParts parts)
    {
        foreach (var layer in _layers)
        {
            layer.IsDirty |= (parts & layer.Part) != 0;
        }
    }

    private void OnTimelineRecordingChanged(object? sender, EventArgs e)
    {
        // Events without part information dirty every layer.
        MarkDirty(e is InputTimelineChangedEventArgs changed ? changed.Parts : InputTimelineParts.All);
        // While hooked, the next rendering tick rebuilds the dirty layers within the frame budget;
        // otherwise the frame is redrawn, which invalidates all three layers.
        if (!_renderingHooked)
        {
            InvalidateVisual();
        }
    }

    private void OnTimelinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Pausing stops the per-frame loop and resuming starts it.
        if (e.PropertyName == nameof(InputTimelineViewModel.IsPaused))
        {
            UpdateRenderingHook();
            return;
        }

        // The gutter, the band height and the button count follow these, so both layout and frame
        // change.
        if (e.PropertyName is nameof(InputTimelineViewModel.ShowHall) or nameof(InputTimelineViewModel.HallLanes))
        {
            RebuildSignalButtons();
            InvalidateMeasure();
            InvalidateVisual();
            return;
        }

        // These alter the frame: grid labels, bite line and hall caption. The frame redraw also
        // rebuilds every layer.
        if (e.PropertyName is nameof(InputTimelineViewModel.WindowSeconds)
            or nameof(InputTimelineViewModel.ShowBite)
            or nameof(InputTimelineViewModel.BitePercent)
            or nameof(InputTimelineViewModel.BiteText)
            or nameof(InputTimelineViewModel.HasWheelNeutral))
        {
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The hall caption changes with signal availability, so the frame is redrawn too.
    /// </summary>
    private void OnSignalChanged()
    {
        RebuildSignalButtons();
        InvalidateVisual();
    }

    private void RebuildSignalButtons()
    {
        // Every old button is detached from the visual tree before the new set is created.
        foreach (var button in _signalButtons)
        {
            RemoveVisualChild(button);
        }

        _signalButtons.Clear();
        // Buttons exist only with an available command and a visible hall band, one per lane in
        // lane order, which ArrangeOverride relies on for placement.
        if (ShowsSignalButtons() && Timeline is { ShowHall: true } timeline)
        {
            foreach (var lane in timeline.HallLanes)
            {
                // The same localized name serves as tooltip and automation name.
                var name = string.Format(CultureInfo.CurrentCulture, Strings.DeviceInputTestStrings.Signal_ShowFormat, lane.Name);
                var button = new Button
                {
                    Width = SignalButtonSize,
                    Height = SignalButtonSize,
                    MinWidth = SignalButtonSize,
                    MinHeight = SignalButtonSize,
                    Padding = default,
                    Appearance = ControlAppearance.Transparent,
                    Icon = new SymbolIcon((SymbolRegular)0xE9DC, 14, false),
                    Command = SignalCommand,
                    CommandParameter = lane,
                    ToolTip = name,
                };
                AutomationProperties.SetName(button, name);
                // The style follows the resource, so a theme change restyles the buttons.
                button.SetResourceReference(StyleProperty, "AtlasButtonSmallStyle");
                _signalButtons.Add(button);
                AddVisualChild(button);
            }
        }

        // The button count feeds both measure and arrange.
        InvalidateMeasure();
    }

    private bool ShowsSignalButtons() => IsSignalAvailable && SignalCommand is not null;

    /// <summary>
    /// The per-frame loop runs only while loaded, visible and bound to a running timeline.
    /// </summary>
    private void UpdateRenderingHook() =>
        HookRendering(_loaded && IsVisible && Timeline is { IsPaused: false });

    private void HookRendering(bool hook)
    {
        // Repeated calls with the same state do nothing, so the handler is added at most once and
        // removed only after it was added.
        if (hook == _renderingHooked)
        {
            return;
        }

        _renderingHooked = hook;
        // Any change of mode dirties all layers, so they rebuild on the next tick or render rather
        // than scrolling old content.
        MarkDirty(InputTimelineParts.All);
        if (hook)
        {
            CompositionTarget.Rendering += OnRendering;
            return;
        }

        CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Only RenderingEventArgs carries the rendering time; other arguments are ignored.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs rendering)
        {
            AdvanceFrame(rendering.RenderingTime);
        }
    }

    // A layer the graph draws into, which scrolls by a transform between rebuilds.
    private sealed class MovingLayer(InputTimelineGraph graph, InputTimelineParts part) : FrameworkElement
    {
        /// <summary>
        /// Which part of the timeline the layer draws; MarkDirty tests it against the changed
        /// parts.
        /// </summary>
        public InputTimelineParts Part { get; } = part;
        /// <summary>
        /// Pushed while building and left unfrozen, so changing its X later moves the retained
        /// drawing without rerunning OnRender.
        /// </summary>
        public TranslateTransform Scroll { get; } = new();

        // When the layer was last built, and whether it may scroll until its
        // next build.
        public long BuiltAt { get; set; }
        /// <summary>
        /// False after a reset until DrawMoving decides, and for a hall layer holding a stuck lane.
        /// </summary>
        public bool IsScrollable { get; set; }

        // Set by anything that changes the layer's content itself, not just its
        // edge: a dirty layer goes straight to its next build instead of
        // scrolling the content it still holds.
        public bool IsDirty { get; set; } = true;
        /// <summary>
        /// Counts builds; also the stamp for marker text eviction.
        /// </summary>
        public int Builds { get; set; }

        /// <summary>
        /// Every draw goes back to the graph, which shares its caches and appearance across all
        /// three layers.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext) => graph.DrawMoving(drawingContext, this);
    }

    // A marker's label rendered once into a frozen drawing, so rebuilds reuse
    // it. Frame records the last build that drew it, for eviction.
    private sealed class MarkerText
    {
        /// <summary>
        /// Draws the text once at the origin into a frozen group; callers position it with a
        /// transform.
        /// </summary>
        public MarkerText(int count, string label, FormattedText text)
        {
            Count = count;
            Label = label;
            Height = text.Height;
            var drawing = new DrawingGroup();
            using (var context = drawing.Open())
            {
                context.DrawText(text, default);
            }

            drawing.Freeze();
            Drawing = drawing;
        }

        public int Count { get; }
        public string Label { get; }
        public double Height { get; }
        public Drawing Drawing { get; }
        /// <summary>
        /// Last build that drew this text; DrawMoving evicts those with older stamps.
        /// </summary>
        public int Frame { get; set; }
    }

    /// <summary>
    /// The brushes read from the appearance properties, handed to GraphAppearance as one value.
    /// </summary>
    private sealed record GraphBrushes(Brush Muted, Brush Grid, Brush Amber, Brush Primary, Brush Raised,
        Brush Accent, Brush RightSeries, Brush Encoder, Brush Hat, Brush AccentSoft, Brush AccentSoftBorder, Brush Caution);

    // Pens, brushes and typefaces resolved from the graph's resources, with cached texts.
    private sealed class GraphAppearance
    {
        /// <summary>
        /// Both text caches are cleared wholesale when they reach this size.
        /// </summary>
        private const int MaximumCachedTexts = 256;
        private readonly double _pixelsPerDip;

        private readonly Brush _accent;
        private readonly Brush _hat;

        /// <summary>
        /// Keys include typeface, brush and size, so the same string in another style is a separate
        /// entry.
        /// </summary>
        private readonly Dictionary<(string Text, Typeface Typeface, Brush Brush, double Size), FormattedText> _texts = new();
        private readonly Dictionary<(string Text, Typeface Typeface, Brush Brush, double Size), Drawing> _drawings = new();

        public GraphAppearance(GraphBrushes brushes, FontFamily data, Typeface ui, double pixelsPerDip)
        {
            Muted = brushes.Muted;
            Amber = brushes.Amber;
            Primary = brushes.Primary;
            Raised = brushes.Raised;
            Encoder = brushes.Encoder;
            AccentSoft = brushes.AccentSoft;
            Caution = brushes.Caution;
            Data = new Typeface(data, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            DataMedium = new Typeface(data, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
            DataSemiBold = new Typeface(data, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            Ui = ui;
            _accent = brushes.Accent;
            _hat = brushes.Hat;
            _pixelsPerDip = pixelsPerDip;
            // Pens are frozen where possible, so drawing does not track them.
            GridPen = Frozen(new Pen(brushes.Grid, 1));
            // The bite line dashes 4 on, 3 off, in units of its 1 pixel thickness.
            BitePen = Frozen(new Pen(brushes.Amber, 1) { DashStyle = Frozen(new DashStyle([4, 3], 0)) });

            // Press lines reuse the bite pen object, so they also share its cached dashed-line
            // brushes.
            PressPen = BitePen;

            // Keep the same amber hue and halve its alpha for the release line.
            var muted = brushes.Amber.CloneCurrentValue();
            // Opacity is halved on a copy, leaving the shared resource brush untouched; the
            // release dashes are 2 on, 3 off.
            muted.Opacity *= 0.5;
            ReleasePen = Frozen(new Pen(Frozen(muted), 1) { DashStyle = Frozen(new DashStyle([2, 3], 0)) });
            LeftPen = Frozen(new Pen(brushes.Accent, 2));
            RightPen = Frozen(new Pen(brushes.RightSeries, 2));

            // Round joins smooth the hall trace's corners.
            HallPen = Frozen(new Pen(brushes.Accent, 1.5) { LineJoin = PenLineJoin.Round });
            NeutralPen = Frozen(new Pen(brushes.Muted, 1));

            // Outlines held spans and stuck lanes.
            SpanPen = Frozen(new Pen(brushes.AccentSoftBorder, 1));
        }

        public Brush Muted { get; }

        public Brush Amber { get; }

        public Typeface Data { get; }
        public Typeface DataMedium { get; }

        public Typeface DataSemiBold { get; }

        public Typeface Ui { get; }

        public Brush Primary { get; }

        public Brush Raised { get; }

        public Pen GridPen { get; }
        public Pen BitePen { get; }
        public Pen PressPen { get; }
        public Pen ReleasePen { get; }

        public Pen LeftPen { get; }
        public Pen RightPen { get; }
        public Pen HallPen { get; }

        public Pen NeutralPen { get; }
        public Pen SpanPen { get; }

        public Brush Encoder { get; }

        public Brush AccentSoft { get; }

        public Brush Caution { get; }

        /// <summary>
        /// Buttons and any other lane use the accent brush.
        /// </summary>
        public Brush MarkerBrush(InputTestLane lane) => lane switch
        {
            InputTestLane.Encoders => Encoder,
            InputTestLane.Hats => _hat,
            _ => _accent,
        };

        /// <summary>
        /// Returns a cached FormattedText for the string and style; at 256 entries the cache starts
        /// over.
        /// </summary>
        public FormattedText Text(string value, Typeface typeface, Brush brush, double size = LabelSize)
        {
            var key = (value, typeface, brush, size);
            if (!_texts.TryGetValue(key, out var text))
            {
                if (_texts.Count >= MaximumCachedTexts)
                {
                    _texts.Clear();
                }

                // Shaped with the current culture, left to right, at the DPI the appearance was
                // built for.
                text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, size, brush, _pixelsPerDip);
                _texts[key] = text;
            }

            return text;
        }

        // Cached likewise: a drawing draws itself anywhere, so the moving
        // layers reuse one drawing per text at every position.
        public void Draw(DrawingContext drawingContext, string value, Typeface typeface, Brush brush, double size, Point origin)
        {
            // A second cache of frozen drawings, built through the Text cache, so a label drawn on
            // every build is shaped once.
            var key = (value, typeface, brush, size);
            if (!_drawings.TryGetValue(key, out var drawing))
            {
                if (_drawings.Count >= MaximumCachedTexts)
                {
                    _drawings.Clear();
                }

                var group = new DrawingGroup();
                using (var context = group.Open())
                {
                    context.DrawText(Text(value, typeface, brush, size), default);
                }

                group.Freeze();
                drawing = group;
                _drawings[key] = drawing;
            }

            // The shared drawing is positioned by a transform rather than copied to each position.
            drawingContext.PushTransform(new TranslateTransform(origin.X, origin.Y));
            drawingContext.DrawDrawing(drawing);
            drawingContext.Pop();
        }

        /// <summary>
        /// Freezes when CanFreeze allows and returns the object either way.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable
        {
            // A resource that cannot be frozen is used as it is.
            if (freezable.CanFreeze)
            {
                freezable.Freeze();
            }

            return freezable;
        }
    }
}
