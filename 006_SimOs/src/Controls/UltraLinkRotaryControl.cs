/*
 * Draws a circular selector: a ring of SegmentCount segments around a hub, an optional number in
 * the centre, and an accent marker that points at the selected segment. All drawing uses a fixed
 * coordinate space centred on the origin, which OnRender scales to fit the smaller side of the
 * control, and SegmentIndexAt reverses that scaling to map mouse points to segments. A click sets
 * SelectedIndex, and each change to SelectedIndex or SegmentCount animates MarkerAngle the
 * shortest way to that segment's angle. The hub outline and the marker are both drawn rotated by
 * the animated angle. Mouse movement tracks a hovered segment that only changes its fill. With
 * exactly eight segments the ring uses predefined UltraLinkRotaryArtwork geometry; other counts
 * build each segment while rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using SimOs.Core.Fonts;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SimOs.Controls;

public class UltraLinkRotaryControl : FrameworkElement
{
    /// <summary>
    /// A change here runs OnGeometryInputChanged, so the marker re-targets when the number of
    /// segments changes.
    /// </summary>
    public static readonly DependencyProperty SegmentCountProperty = DependencyProperty.Register(
        nameof(SegmentCount), typeof(int), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnGeometryInputChanged));

    /// <summary>
    /// Marks the segments with index below this value (clamped to 0..SegmentCount) as active, which
    /// draws them with a brighter stroke, a faint fill and brighter labels.
    /// </summary>
    public static readonly DependencyProperty ActiveCountProperty = DependencyProperty.Register(
        nameof(ActiveCount), typeof(int), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Binds two-way by default, so a click that sets this value flows back to a bound source. A
    /// change also moves the marker. Negative values mean no position.
    /// </summary>
    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
        nameof(SelectedIndex), typeof(int), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(0,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnGeometryInputChanged));

    public static readonly DependencyProperty SegmentLabelsProperty = DependencyProperty.Register(
        nameof(SegmentLabels), typeof(IReadOnlyList<string>), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SegmentColorsProperty = DependencyProperty.Register(
        nameof(SegmentColors), typeof(IReadOnlyList<Color>), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MarkerAngleProperty = DependencyProperty.Register(
        nameof(MarkerAngle), typeof(double), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CenterNumberProperty = DependencyProperty.Register(
        nameof(CenterNumber), typeof(int?), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsLitProperty = DependencyProperty.Register(
        nameof(IsLit), typeof(bool), typeof(UltraLinkRotaryControl),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Length of the marker's eased turn toward a new target angle.
    /// </summary>
    private static readonly Duration MarkerDuration = new(TimeSpan.FromMilliseconds(180));
    public const int MaxLabelLength = 4;
    /// <summary>
    /// Shared frozen offset applied to the predefined eight-segment geometry, matching the offset
    /// that DrawHub and DrawMarker push for their artwork.
    /// </summary>
    private static readonly Transform ArtworkOffset = CreateArtworkOffset();
    /// <summary>
    /// Also limits label height to this fraction of the ring's thickness in DrawLabel.
    /// </summary>
    private const double CenterNumberFitFraction = 0.62;

    /// <summary>
    /// Segment under the mouse, or -1 for none. It is only read by DrawSegments for the hover fill.
    /// </summary>
    private int _hoverIndex = -1;

    public UltraLinkRotaryControl()
    {
        Focusable = true;
    }

    public int SegmentCount
    {
        get => (int)GetValue(SegmentCountProperty);
        set => SetValue(SegmentCountProperty, value);
    }

    public int ActiveCount
    {
        get => (int)GetValue(ActiveCountProperty);
        set => SetValue(ActiveCountProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public IReadOnlyList<string>? SegmentLabels
    {
        get => (IReadOnlyList<string>?)GetValue(SegmentLabelsProperty);
        set => SetValue(SegmentLabelsProperty, value);
    }

    public IReadOnlyList<Color>? SegmentColors
    {
        get => (IReadOnlyList<Color>?)GetValue(SegmentColorsProperty);
        set => SetValue(SegmentColorsProperty, value);
    }

    public double MarkerAngle
    {
        get => (double)GetValue(MarkerAngleProperty);
        set => SetValue(MarkerAngleProperty, value);
    }

    public int? CenterNumber
    {
        get => (int?)GetValue(CenterNumberProperty);
        set => SetValue(CenterNumberProperty, value);
    }

    public bool IsLit
    {
        get => (bool)GetValue(IsLitProperty);
        set => SetValue(IsLitProperty, value);
    }

    /// <summary>
    /// Negative SelectedIndex or a zero count hides the marker and the selected styling. Callers
    /// rely on this before calling NormalizeIndex with SegmentCount as the divisor.
    /// </summary>
    public bool HasPosition => SegmentCount > 0 && SelectedIndex >= 0;

    /// <summary>
    /// Segment 0 is at the top, and angles grow clockwise. For example, index 3 of 8 gives 3 * 45 =
    /// 135 degrees. Out-of-range indices wrap, so index 9 of 8 also gives 45.
    /// </summary>
    public double TargetMarkerAngle =>
        !HasPosition
            ? 0
            : NormalizeIndex(SelectedIndex, SegmentCount) * (360.0 / SegmentCount);

    /// <summary>
    /// Returns -1 unless the point lies in the ring band, measured in the same scaled space as
    /// OnRender. The band is wider than the drawn segments, reaching past their outer edge of
    /// 773.7.
    /// </summary>
    public int SegmentIndexAt(Point point)
    {
        var count = SegmentCount;
        var diameter = Math.Min(RenderSize.Width, RenderSize.Height);
        if (count <= 0 || diameter <= 0) return -1;

        var scale = diameter / 1547.4;
        var dx = point.X - (RenderSize.Width / 2.0);
        var dy = point.Y - (RenderSize.Height / 2.0);
        var radius = Math.Sqrt(dx * dx + dy * dy) / scale;
        const double outerRadius = 622.5190200000001;
        if (radius < outerRadius - 25 || radius > 798.7) return -1;

        // Atan2(dx, -dy) measures the angle clockwise from straight up, in -180..180. Adding 360
        // makes it positive before the division. For example, a point to the right with count 8
        // gives 90 + 360 = 450, then 450 / 45 = 10, and 10 % 8 = 2, the segment centred at 90
        // degrees.
        var clockwise = Math.Atan2(dx, -dy) * 180.0 / Math.PI + 360.0;
        var width = 360.0 / count;
        // Rounding snaps to the nearest segment centre, because segments are centred on index *
        // width rather than starting there.
        return (int)Math.Round(clockwise / width) % count;
    }

    /// <summary>
    /// Gives a square of the smaller available side. An infinite side counts as zero, so an
    /// unconstrained control measures as 0 by 0 unless it is sized from outside.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;
        var size = Math.Min(width, height);
        return new Size(size, size);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var count = SegmentCount;
        var diameter = Math.Min(RenderSize.Width, RenderSize.Height);
        if (count <= 0 || diameter <= 0) return;

        // Cheap hit-target fill for WPF.
        drawingContext.DrawRectangle(
            Brushes.Transparent,
            null,
            new Rect(RenderSize));

        var scale = diameter / 1547.4;
        // The stroke is given in scaled units. It is kept at 1.2 device pixels or more after
        // scaling. For example, diameter 200 gives a scale of about 0.129 and a stroke of about
        // 9.3 units, which is about 1.2 px.
        var stroke = Math.Max(4.6, 1.2 / scale);

        drawingContext.PushTransform(new TranslateTransform(
            RenderSize.Width / 2.0,
            RenderSize.Height / 2.0));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));

        // Later draws paint over earlier ones: hub, then segments and labels, then the centre
        // number, then the marker on top.
        DrawHub(drawingContext, stroke);
        DrawSegments(drawingContext, count, stroke);
        DrawCenterNumber(drawingContext);
        if (HasPosition && IsLit) DrawMarker(drawingContext);

        drawingContext.Pop();
        drawingContext.Pop();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);

        var index = SegmentIndexAt(e.GetPosition(this));
        if (index < 0) return;

        // SetCurrentValue keeps any binding on SelectedIndex in place. The property change
        // callback then starts the marker animation.
        SetCurrentValue(SelectedIndexProperty, index);
        Focus();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hover = SegmentIndexAt(e.GetPosition(this));
        // Repaints only when the hovered segment actually changes, not on every mouse move.
        if (hover == _hoverIndex) return;

        _hoverIndex = hover;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverIndex < 0) return;
        _hoverIndex = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// Shared callback for SegmentCount and SelectedIndex, the two inputs to TargetMarkerAngle.
    /// </summary>
    private static void OnGeometryInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UltraLinkRotaryControl c)
            c.MoveMarker();
    }

    /// <summary>
    /// Wraps any integer into 0..count-1. For example, -1 with count 8 gives (-1 + 8) % 8 = 7. The
    /// count must not be zero.
    /// </summary>
    private static int NormalizeIndex(int index, int count)
    {
        return ((index % count) + count) % count;
    }

    private static Transform CreateArtworkOffset()
    {
        var transform = new TranslateTransform(-775.78, -775.78);
        transform.Freeze();
        return transform;
    }

    /// <summary>
    /// Builds a closed outline between the inner and outer radius, centred on index * width. The
    /// outer edge spans 70% of the segment's angle and the inner edge about 51%, which leaves gaps
    /// between neighbours. For example, count 6 gives half-spans of 21 and about 15.3 degrees.
    /// </summary>
    private static Geometry BuildSegment(int index, int count)
    {
        var width = 360.0 / count;
        var centreAngle = index * width;
        const double outerRadius = 773.7;
        const double innerRadius = 622.5190200000001;
        var outerLean = width * 0.35;
        var innerLean = width * 0.2556;

        Point OuterAt(double offset, double radiusOffset) =>
            PolarPoint(centreAngle + offset, outerRadius + radiusOffset);
        Point InnerAt(double offset, double radiusOffset) =>
            PolarPoint(centreAngle + offset, innerRadius + radiusOffset);

        const double concaveOuterCornerRadius = 25;
        // Converts the 25-unit corner size from arc length to degrees at each radius. At the outer
        // edge that is 25 / 773.7 rad, about 1.85 degrees.
        var concaveOuterCornerAngle =
            (concaveOuterCornerRadius / outerRadius) * 180.0 / Math.PI;
        var concaveInnerCornerAngle =
            (concaveOuterCornerRadius / innerRadius) * 180.0 / Math.PI;

        var figure = new StreamGeometry();
        using (var context = figure.Open())
        {
            // The path runs clockwise along the outer arc, then inward along one side,
            // counterclockwise along the inner arc, and back outward. Each quadratic curve uses
            // the exact corner point as its control, which rounds the four corners.
            context.BeginFigure(OuterAt(-outerLean + concaveOuterCornerAngle, 0), true, true);
            context.ArcTo(OuterAt(outerLean - concaveOuterCornerAngle, 0),
                new Size(outerRadius, outerRadius), 0, false, SweepDirection.Clockwise, true, false);
            context.QuadraticBezierTo(OuterAt(outerLean, 0), OuterAt(outerLean, -concaveOuterCornerRadius), true, false);
            context.LineTo(InnerAt(innerLean, concaveOuterCornerRadius), true, false);
            context.QuadraticBezierTo(InnerAt(innerLean, 0), InnerAt(innerLean - concaveInnerCornerAngle, 0), true, false);
            context.ArcTo(InnerAt(-innerLean + concaveInnerCornerAngle, 0),
                new Size(innerRadius, innerRadius), 0, false, SweepDirection.Counterclockwise, true, false);
            context.QuadraticBezierTo(InnerAt(-innerLean, 0), InnerAt(-innerLean, concaveOuterCornerRadius), true, false);
            context.LineTo(OuterAt(-outerLean, -concaveOuterCornerRadius), true, false);
            context.QuadraticBezierTo(OuterAt(-outerLean, 0), OuterAt(-outerLean + concaveOuterCornerAngle, 0), true, false);
        }

        figure.Freeze();
        return figure;
    }

    /// <summary>
    /// Zero degrees points up, and because WPF's y axis points down, positive angles turn
    /// clockwise. For example, 90 degrees with radius r gives (r, 0).
    /// </summary>
    private static Point PolarPoint(double degrees, double radius)
    {
        var radians = degrees * Math.PI / 180.0;
        return new Point(Math.Sin(radians) * radius, -Math.Cos(radians) * radius);
    }

    /// <summary>
    /// Looks the resource up on every call and copies only its colour into a new frozen brush. The
    /// fallback alpha applies only when the key does not resolve to a SolidColorBrush.
    /// </summary>
    private static Brush ThemeBrush(string key, byte fallbackAlpha, Color fallbackColor)
    {
        if (Application.Current?.TryFindResource(key) is SolidColorBrush brush)
        {
            var frozen = new SolidColorBrush(brush.Color);
            frozen.Freeze();
            return frozen;
        }

        var fallback = new SolidColorBrush(
            Color.FromArgb(fallbackAlpha, fallbackColor.R, fallbackColor.G, fallbackColor.B));
        fallback.Freeze();
        return fallback;
    }

    /// <summary>
    /// Scales only the alpha, truncating toward zero. For example, 255 * 0.55 gives 140. Non-solid
    /// brushes come back unchanged.
    /// </summary>
    private static Brush Tinted(Brush source, double opacity)
    {
        if (source is not SolidColorBrush colour) return source;
        var alpha = colour.Color;
        var tinted = new SolidColorBrush(Color.FromArgb(
            (byte)(alpha.A * opacity), alpha.R, alpha.G, alpha.B));
        tinted.Freeze();
        return tinted;
    }

    private static Brush SegmentBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void MoveMarker()
    {
        var target = TargetMarkerAngle;
        // Before load there is nothing to animate, so any running animation is cleared and the
        // target is set at once.
        if (!IsLoaded)
        {
            BeginAnimation(MarkerAngleProperty, null);
            SetCurrentValue(MarkerAngleProperty, target);
            return;
        }

        var current = MarkerAngle;
        // Picks the shortest turn, from -180 up to but not including 180. For example, current 315
        // and target 0 give (-315 + 540) % 360 - 180 = 45, so the marker animates to 360 rather
        // than back down to 0. As a result, MarkerAngle can drift outside 0..360.
        var delta = (((target - current) % 360.0 + 540.0) % 360.0) - 180.0;
        var animation = new DoubleAnimation(current + delta, MarkerDuration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd,
        };
        BeginAnimation(MarkerAngleProperty, animation);
    }

    private void DrawHub(DrawingContext drawingContext, double strokeThickness)
    {
        var outline = new Pen(
            Tinted(ThemeBrush("TextPrimaryBrush", 255, Colors.White), 0.55),
            strokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        outline.Freeze();

        // The hub outline turns with the marker, following the animated MarkerAngle.
        drawingContext.PushTransform(new RotateTransform(MarkerAngle));
        drawingContext.PushTransform(new TranslateTransform(-775.78, -775.78));
        drawingContext.DrawGeometry(null, outline, UltraLinkRotaryArtwork.Hub);
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private void DrawSegments(DrawingContext drawingContext, int count, double strokeThickness)
    {
        var accent = ThemeBrush("AccentBrush", 255, Color.FromRgb(160, 241, 248));
        var text = ThemeBrush("TextPrimaryBrush", 255, Colors.White);
        var onAccent = ThemeBrush("TextOnAccentBrush", 255, Colors.Black);
        var activeCount = Math.Clamp(ActiveCount, 0, count);
        // Selected styling needs both a position and the lit state, so an unlit control shows no
        // selection.
        var selectedIndex = HasPosition && IsLit
            ? NormalizeIndex(SelectedIndex, count)
            : -1;
        // Only a count of eight uses the predefined geometry and its offset. Other counts use
        // BuildSegment's outlines, which are already centred on the origin.
        var artworkSegments = count == 8;
        var transform = artworkSegments ? ArtworkOffset : Transform.Identity;

        for (var i = 0; i < count; i++)
        {
            var selected = i == selectedIndex;
            var active = i < activeCount;
            var hovered = i == _hoverIndex;
            // A custom colour applies only while lit and only to indices the list covers. It
            // overrides the selected, hover and active fills. With no custom colour, a selected
            // segment takes the accent, then hover, then active, and otherwise the segment has no
            // fill.
            var custom = IsLit && SegmentColors is { } colors && i < colors.Count
                ? (Color?)colors[i]
                : null;
            var fill = custom is { } color
                ? SegmentBrush(color)
                : selected ? accent
                : hovered ? Tinted(text, 0.12)
                : active ? Tinted(text, 0.05)
                : null;
            var stroke = new Pen(
                selected ? accent : Tinted(text, active ? 0.75 : 0.22),
                strokeThickness * (selected ? 1.6 : 1.0))
            {
                LineJoin = PenLineJoin.Round
            };
            stroke.Freeze();
            var geometry = artworkSegments
                ? UltraLinkRotaryArtwork.Segments[i]
                : BuildSegment(i, count);

            drawingContext.PushTransform(transform);
            drawingContext.DrawGeometry(fill, stroke, geometry);
            drawingContext.Pop();

            // Custom-coloured segments get their label brush from LedDotContrast for that colour.
            // Others follow the selected state and then the active state.
            var labelBrush = custom is { } effectiveColor
                ? SimOs.Views.Controls.Led.LedDotContrast.ForegroundBrushFor(effectiveColor)
                : selected ? onAccent
                : Tinted(text, active ? 0.90 : 0.35);

            DrawLabel(drawingContext, i, count, labelBrush);
        }
    }

    private void DrawLabel(
        DrawingContext drawingContext,
        int index,
        int count,
        Brush brush)
    {
        var raw = SegmentLabels is { } labels && index < labels.Count
            ? labels[index] ?? string.Empty
            : string.Empty;

        // Blank or missing labels draw nothing. Longer labels are cut to the first MaxLabelLength
        // characters after trimming.
        var text = raw.Trim();
        if (text.Length == 0) return;
        if (text.Length > MaxLabelLength) text = text[..MaxLabelLength];

        var width = 360.0 / count;
        const double outerRadius = 773.7;
        const double innerRadius = 622.5190200000001;
        var labelRadius = (outerRadius + innerRadius) / 2;
        var tabHalf = width * 0.2556;
        // The width limit is 82% of the inner edge's arc length, with the degrees converted to
        // radians. For example, count 8 gives 23.004 degrees times 622.5 units, about 250, times
        // 0.82, about 205 units. The height limit is about 151.2 * 0.62, or 93.7 units.
        var maxWidth = 2 * tabHalf * 0.017453292519943295 * innerRadius * 0.82;
        var maxHeight = (outerRadius - innerRadius) * CenterNumberFitFraction;
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(LabelFontFamily(), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            100,
            brush,
            96);

        // The text is measured at size 100 and then rescaled so that both limits hold, never going
        // below size 1.
        var fit = Math.Min(maxWidth / formatted.Width, maxHeight / formatted.Height);
        formatted.SetFontSize(Math.Max(1, 100 * fit));

        var angle = index * width;
        var normalized = ((angle % 360.0) + 360.0) % 360.0;
        // Labels strictly between 90 and 270 degrees are turned an extra half turn so they do not
        // read upside down. Each label stays tangent to the ring and centred on the mid-radius.
        var upsideDown = normalized > 90 && normalized < 270;
        var point = PolarPoint(angle, labelRadius);

        drawingContext.PushTransform(new TranslateTransform(point.X, point.Y));
        drawingContext.PushTransform(new RotateTransform(upsideDown ? angle + 180 : angle));
        drawingContext.DrawText(
            formatted,
            new Point(-formatted.Width / 2, -formatted.Height / 2));
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private void DrawCenterNumber(DrawingContext drawingContext)
    {
        if (CenterNumber is not { } number) return;

        // The number dims to 60% opacity when unlit. It is fitted into a square of the given size
        // and centred on the origin, which is the control's centre.
        var brush = Tinted(ThemeBrush("TextPrimaryBrush", 255, Colors.White), IsLit ? 1.0 : 0.6);
        const double maxDiameter = 479.694;
        var formatted = new FormattedText(
            number.ToString(CultureInfo.CurrentCulture),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(LabelFontFamily(), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            100,
            brush,
            96);
        var fit = Math.Min(maxDiameter / formatted.Width, maxDiameter / formatted.Height);
        formatted.SetFontSize(Math.Max(1, 100 * fit));
        drawingContext.DrawText(
            formatted,
            new Point(-formatted.Width / 2, -formatted.Height / 2));
    }

    /// <summary>
    /// Runs only with a position and while lit. Rotating before the artwork offset turns the marker
    /// about the control's centre.
    /// </summary>
    private void DrawMarker(DrawingContext drawingContext)
    {
        var accent = ThemeBrush("AccentBrush", 255, Color.FromRgb(160, 241, 248));
        drawingContext.PushTransform(new RotateTransform(MarkerAngle));
        drawingContext.PushTransform(new TranslateTransform(-775.78, -775.78));
        drawingContext.DrawGeometry(accent, null, UltraLinkRotaryArtwork.Marker);
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private System.Windows.Media.FontFamily LabelFontFamily() => AppFontFamilies.Brand;
}
