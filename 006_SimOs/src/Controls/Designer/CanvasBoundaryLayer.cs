/*
 * Draws four faint, dashed white lines that outline a canvas of a given width and height on a
 * designer layer's canvas. The constructor adds the lines to the layer's Canvas children.
 * UpdatePositions sets their endpoints from the supplied size, IsVisible shows or collapses all
 * four together, and Detach removes them. The lines share one frozen brush and one frozen dash
 * array, and they ignore hit testing so they never intercept pointer input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SimOs.Controls.Designer;

internal sealed class CanvasBoundaryLayer
{
    /// <summary>
    /// Alpha 51 of 255 makes the white 20% opaque. Freezing the brush lets every line share it.
    /// </summary>
    private static readonly Brush BoundaryBrush = CreateFrozenBrush(Color.FromArgb(51, 255, 255, 255));
    /// <summary>
    /// Each dash is 8 units drawn and 4 units blank, measured in multiples of the stroke thickness,
    /// which is 1 here.
    /// </summary>
    private static readonly DoubleCollection BoundaryDash = CreateFrozenDashArray(8.0, 4.0);

    private readonly DesignerLayer _layer;
    private readonly Line _left;
    private readonly Line _right;
    private readonly Line _top;
    private readonly Line _bottom;

    public CanvasBoundaryLayer(DesignerLayer layer)
    {
        _layer = layer;
        _left = CreateBoundaryLine();
        _right = CreateBoundaryLine();
        _top = CreateBoundaryLine();
        _bottom = CreateBoundaryLine();

        layer.Canvas.Children.Add(_left);
        layer.Canvas.Children.Add(_right);
        layer.Canvas.Children.Add(_top);
        layer.Canvas.Children.Add(_bottom);
    }

    public bool IsVisible
    {
        // Only the left line is read, because the setter keeps all four lines in step.
        get => _left.Visibility == Visibility.Visible;
        set
        {
            var visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // SetCurrentValue changes the effective value without replacing any binding or style
            // source on the property.
            _left.SetCurrentValue(UIElement.VisibilityProperty, visibility);
            _right.SetCurrentValue(UIElement.VisibilityProperty, visibility);
            _top.SetCurrentValue(UIElement.VisibilityProperty, visibility);
            _bottom.SetCurrentValue(UIElement.VisibilityProperty, visibility);
        }
    }

    public void Detach()
    {
        _layer.Canvas.Children.Remove(_left);
        _layer.Canvas.Children.Remove(_right);
        _layer.Canvas.Children.Remove(_top);
        _layer.Canvas.Children.Remove(_bottom);
    }

    /// <summary>
    /// Coordinates are canvas units from the origin 0,0. For example, width 800 and height 600 put
    /// the right line at x=800 from y=0 to 600, and the bottom line at y=600.
    /// </summary>
    public void UpdatePositions(double canvasWidth, double canvasHeight)
    {
        _left.SetCurrentValue(Line.X1Property, 0d);
        _left.SetCurrentValue(Line.Y1Property, 0d);
        _left.SetCurrentValue(Line.X2Property, 0d);
        _left.SetCurrentValue(Line.Y2Property, canvasHeight);

        _right.SetCurrentValue(Line.X1Property, canvasWidth);
        _right.SetCurrentValue(Line.Y1Property, 0d);
        _right.SetCurrentValue(Line.X2Property, canvasWidth);
        _right.SetCurrentValue(Line.Y2Property, canvasHeight);

        _top.SetCurrentValue(Line.X1Property, 0d);
        _top.SetCurrentValue(Line.Y1Property, 0d);
        _top.SetCurrentValue(Line.X2Property, canvasWidth);
        _top.SetCurrentValue(Line.Y2Property, 0d);

        _bottom.SetCurrentValue(Line.X1Property, 0d);
        _bottom.SetCurrentValue(Line.Y1Property, canvasHeight);
        _bottom.SetCurrentValue(Line.X2Property, canvasWidth);
        _bottom.SetCurrentValue(Line.Y2Property, canvasHeight);
    }

    private static Line CreateBoundaryLine()
    {
        var line = new Line
        {
            Stroke = BoundaryBrush,
            StrokeThickness = 1d,
            StrokeDashArray = BoundaryDash,
            StrokeStartLineCap = PenLineCap.Flat,
            StrokeEndLineCap = PenLineCap.Flat,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        // Aliased edges with pixel snapping keep the 1-unit dashes crisp instead of blurring them
        // across two pixels.
        RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
        return line;
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static DoubleCollection CreateFrozenDashArray(params double[] values)
    {
        var collection = new DoubleCollection(values);
        collection.Freeze();
        return collection;
    }
}
