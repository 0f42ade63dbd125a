using System.Windows;
using System.Windows.Media;
using SimOs.Core.Diagnostics.Devices;

namespace SimOs.Controls;

/// <summary>
/// This draws one <see cref="DiagnosticSignalKind"/> of a device's reading samples.
/// </summary>
public sealed class DiagnosticSignal : FrameworkElement
{
    /// <summary>This is the samples to draw, newest last.</summary>
    public static readonly DependencyProperty SamplesProperty = DependencyProperty.Register(nameof(Samples), typeof(IReadOnlyList<DiagnosticSample>), typeof(DiagnosticSignal), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>This is the way in which to draw the samples.</summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(DiagnosticSignalKind), typeof(DiagnosticSignal), new FrameworkPropertyMetadata(DiagnosticSignalKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>This is the value a <see cref="DiagnosticSignalKind.Bars"/> bar spans the full height of, or zero to use the greatest sample.</summary>
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(DiagnosticSignal), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>This is the smallest value range a <see cref="DiagnosticSignalKind.Line"/> trace is given, so that a near constant signal does not fill the control with its own noise.</summary>
    public static readonly DependencyProperty MinimumSpanProperty = DependencyProperty.Register(nameof(MinimumSpan), typeof(double), typeof(DiagnosticSignal), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>This is the brush with which to outline a <see cref="DiagnosticSignalKind.Line"/> trace.</summary>
    public static readonly DependencyProperty LineBrushProperty = RegisterBrush(nameof(LineBrush));

    /// <summary>This is the brush with which to shade under a <see cref="DiagnosticSignalKind.Line"/> trace.</summary>
    public static readonly DependencyProperty FillBrushProperty = RegisterBrush(nameof(FillBrush));

    /// <summary>This is the brush with which to draw a justified <see cref="DiagnosticSignalKind.Bars"/> bar or an error-free <see cref="DiagnosticSignalKind.Cells"/> cell.</summary>
    public static readonly DependencyProperty GoodBrushProperty = RegisterBrush(nameof(GoodBrush));

    /// <summary>This is the brush with which to flag a justification failure or a non-zero error <see cref="DiagnosticSignalKind.Cells"/> bar or cell.</summary>
    public static readonly DependencyProperty FlagBrushProperty = RegisterBrush(nameof(FlagBrush));

    /// <summary>This is the samples to draw, newest last.</summary>
    public IReadOnlyList<DiagnosticSample> Samples
    {
        get => (IReadOnlyList<DiagnosticSample>)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    /// <summary>This is the way in which to draw the samples.</summary>
    public DiagnosticSignalKind Kind
    {
        get => (DiagnosticSignalKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>This is the value a <see cref="DiagnosticSignalKind.Bars"/> bar spans the full height of, or zero to use the greatest sample.</summary>
    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>This is the smallest value range a <see cref="DiagnosticSignalKind.Line"/> trace is given, so that a near constant signal does not fill the control with its own noise.</summary>
    public double MinimumSpan
    {
        get => (double)GetValue(MinimumSpanProperty);
        set => SetValue(MinimumSpanProperty, value);
    }

    /// <summary>This is the brush with which to outline a <see cref="DiagnosticSignalKind.Line"/> trace.</summary>
    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>This is the brush with which to shade under a <see cref="DiagnosticSignalKind.Line"/> trace.</summary>
    public Brush FillBrush
    {
        get => (Brush)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    /// <summary>This is the brush with which to draw a justified <see cref="DiagnosticSignalKind.Bars"/> bar or an error-free <see cref="DiagnosticSignalKind.Cells"/> cell.</summary>
    public Brush GoodBrush
    {
        get => (Brush)GetValue(GoodBrushProperty);
        set => SetValue(GoodBrushProperty, value);
    }

    /// <summary>This is the brush with which to flag a justification failure or a non-zero error <see cref="DiagnosticSignalKind.Cells"/> bar or cell.</summary>
    public Brush FlagBrush
    {
        get => (Brush)GetValue(FlagBrushProperty);
        set => SetValue(FlagBrushProperty, value);
    }

    /// <inheritdoc/>
    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);

        // The dependency property values are read once so that every drawing step uses the same
        // list and size.
        IReadOnlyList<DiagnosticSample> samples = Samples;
        Size size = RenderSize;
        // An empty list, or a collapsed or unmeasured control, draws nothing, which also keeps Min
        // and Max below from throwing on an empty sequence.
        if (samples is null || samples.Count == 0 || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        // None, and any other value, falls through and draws nothing.
        switch (Kind)
        {
            case DiagnosticSignalKind.Line:
                DrawLine(drawingContext, samples, size);
                break;
            case DiagnosticSignalKind.Bars:
                DrawBars(drawingContext, samples, size, fullHeight: false);
                break;
            case DiagnosticSignalKind.Cells:
                DrawBars(drawingContext, samples, size, fullHeight: true);
                break;
        }
    }

    /// <summary>This is a brush property that repaints the control when changed.</summary>
    private static DependencyProperty RegisterBrush(string name)
    {
        return DependencyProperty.Register(name, typeof(Brush), typeof(DiagnosticSignal), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    private void DrawLine(DrawingContext drawingContext, IReadOnlyList<DiagnosticSample> samples, Size size)
    {
        double minimum = samples.Min(sample => sample.Value);
        double maximum = samples.Max(sample => sample.Value);
        // With a minimum span the range is widened evenly about its middle, for example values 10
        // to 11 with span 4 give the range 8.5 to 12.5.
        if (MinimumSpan > 0)
        {
            double middle = (minimum + maximum) / 2;
            double half = Math.Max(maximum - minimum, MinimumSpan) / 2;
            minimum = middle - half;
            maximum = middle + half;
        }
        else
        {
            // Without a minimum span the baseline drops to zero unless some sample is negative, so
            // positive traces are drawn from zero.
            minimum = Math.Min(0, minimum);
        }

        double span = maximum - minimum;
        // Points spread over the full width, so 5 samples on a width of 100 land 25 apart, and a
        // single sample gets a step of zero.
        double step = samples.Count > 1 ? size.Width / (samples.Count - 1) : 0;
        Point[] points = new Point[samples.Count];
        for (int index = 0; index < samples.Count; index++)
        {
            // A flat range with no span draws the trace at mid height instead of dividing by zero.
            double fraction = span > 0 ? (samples[index].Value - minimum) / span : 0.5;
            // The value is mapped into the height minus 2, one pixel in from top and bottom, so
            // the stroke is not clipped at either edge.
            points[index] = new Point(index * step, size.Height - 1 - fraction * (size.Height - 2));
        }

        if (samples.Count == 1)
        {
            // A single point cannot make a line, so it is stretched into a flat segment across the
            // full width.
            points = [new Point(0, points[0].Y), new Point(size.Width, points[0].Y)];
        }

        Brush? fillBrush = FillBrush;
        if (fillBrush is not null)
        {
            StreamGeometry fill = new();
            using (StreamGeometryContext context = fill.Open())
            {
                // The fill runs from the bottom left corner, up the trace and back to the bottom
                // right, closing along the bottom edge.
                context.BeginFigure(new Point(0, size.Height), isFilled: true, isClosed: true);
                context.PolyLineTo(points, isStroked: false, isSmoothJoin: false);
                context.LineTo(new Point(size.Width, size.Height), isStroked: false, isSmoothJoin: false);
            }

            fill.Freeze();
            drawingContext.DrawGeometry(fillBrush, null, fill);
        }

        Brush? lineBrush = LineBrush;
        if (lineBrush is not null)
        {
            StreamGeometry outline = new();
            using (StreamGeometryContext context = outline.Open())
            {
                context.BeginFigure(points[0], isFilled: false, isClosed: false);
                // The first point is already the figure start, so only the rest are added as
                // segments.
                context.PolyLineTo(points.Skip(1).ToArray(), isStroked: true, isSmoothJoin: true);
            }

            outline.Freeze();
            Pen pen = new(lineBrush, LineThickness) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            drawingContext.DrawGeometry(null, pen, outline);
        }
    }

    private void DrawBars(DrawingContext drawingContext, IReadOnlyList<DiagnosticSample> samples, Size size, bool fullHeight)
    {
        // A Maximum of zero or less scales to the greatest sample, and if that is also zero or
        // less the bars fall back to their minimum height.
        double maximum = Maximum > 0 ? Maximum : samples.Max(sample => sample.Value);
        // Bar width shares the width less the gaps between bars, held to at least 1 and at most
        // 16, or 4 for cells; with many samples the bars can run past the right edge.
        double width = Math.Clamp((size.Width - BarGap * (samples.Count - 1)) / samples.Count, 1, fullHeight ? Math.Min(MaximumBarWidth, MaximumCellWidth) : MaximumBarWidth);
        for (int index = 0; index < samples.Count; index++)
        {
            DiagnosticSample sample = samples[index];
            // Cells are flagged for any non-zero value, bars only by IsFlagged; && binds tighter
            // than ||.
            Brush? brush = sample.IsFlagged || fullHeight && sample.Value > 0 ? FlagBrush : GoodBrush;
            // A missing brush skips only that bar while keeping the positions of the rest.
            if (brush is null)
            {
                continue;
            }

            // Every bar keeps at least the minimum height, or the full height when that is
            // smaller, so a zero sample still shows as a visible stub.
            double height = fullHeight ? size.Height : Math.Clamp(maximum > 0 ? sample.Value / maximum * size.Height : 0, Math.Min(MinimumBarHeight, size.Height), size.Height);
            Rect bar = new(index * (width + BarGap), size.Height - height, width, height);
            drawingContext.DrawRoundedRectangle(brush, null, bar, 1, 1);
        }
    }

    private const double BarGap = 2;
    private const double MinimumBarHeight = 2;
    private const double MaximumBarWidth = 16;
    private const double MaximumCellWidth = 4;
    private const double LineThickness = 1.5;
}
