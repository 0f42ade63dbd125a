/*
 * Draws a stroked line glyph inside a fixed 16-unit square, which a Viewbox scales to whatever
 * size the icon is given. The inner Path is bound to the icon's own Glyph and Stroke, so changing
 * either redraws it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace SimOs.Controls;

public sealed class ContextualHelpIcon : Viewbox
{
    /// <summary>The line geometry to draw; a <c>Path.Data</c>-style parseable string.</summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(Geometry), typeof(ContextualHelpIcon), new PropertyMetadata(null));

    /// <summary>The line color. Set to a theme brush so the icon tracks the active theme.</summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(ContextualHelpIcon), new PropertyMetadata(null));

    private const double GlyphBox = 16; // device-independent units (96 dpi reference)
    private const double GlyphStrokeThickness = 1.4;

    public ContextualHelpIcon()
    {
        Width = GlyphBox;
        Height = GlyphBox;
        Stretch = Stretch.Uniform;
        // Not hit-testable, so pointer input passes through to whatever lies beneath the icon.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;

        var path = new Path
        {
            StrokeThickness = GlyphStrokeThickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        // Source is the icon itself, so the bindings work without any DataContext.
        path.SetBinding(Path.DataProperty, new Binding(nameof(Glyph)) { Source = this });
        path.SetBinding(Shape.StrokeProperty, new Binding(nameof(Stroke)) { Source = this });

        // The fixed 16 by 16 grid gives the Viewbox constant content, so the scale depends only on
        // the icon's size, not on the glyph's bounds. At Width 24 the scale is 1.5, and the 1.4
        // stroke draws 2.1 wide.
        Child = new Grid { Width = GlyphBox, Height = GlyphBox, Children = { path } };
    }

    public Geometry? Glyph
    {
        get => (Geometry?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public Brush? Stroke
    {
        get => (Brush?)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }
}
