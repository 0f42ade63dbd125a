// Stand-in for LiveChartsCore.SkiaSharpView.WPF's CartesianChart: the Series, XAxes and YAxes the app's
// XAML binds, drawn by the in-memory SKCartesianChart into an image on each render.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    // Points are added to the series continuously, so the chart is redrawn on a timer while loaded.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly SKCartesianChart _chart = new();

    public CartesianChart()
    {
        _timer.Tick += (_, _) => InvalidateVisual();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0 || Series is null)
            return;

        _chart.Width = width;
        _chart.Height = height;
        _chart.Series = Series;
        if (XAxes is not null) _chart.XAxes = XAxes;
        if (YAxes is not null) _chart.YAxes = YAxes;

        using var image = _chart.GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = png.AsStream();
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        drawingContext.DrawImage(frame, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
