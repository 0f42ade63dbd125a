using System.Windows;
using System.Windows.Controls;

namespace SimOs.Controls.Designer;

/// <summary>
/// Designer canvas layer used by <see cref="VisualDesignerControl"/>.
/// Backed by a WPF <see cref="Canvas"/>; clipping is applied unless the layer is explicitly unclipped.
/// </summary>
public sealed class DesignerLayer
{
    internal DesignerLayer(string name, int zOrder, bool clippedToCanvas = true)
    {
        Name = name;
        ZOrder = zOrder;
        ClippedToCanvas = clippedToCanvas;
        // ClipToBounds is fixed at construction, so a layer's clipping cannot be changed later.
        Canvas = new Canvas
        {
            IsHitTestVisible = true,
            ClipToBounds = clippedToCanvas
        };
        // Z-order only matters among siblings under the same panel parent.
        Panel.SetZIndex(Canvas, zOrder);
    }

    /// <summary>
    /// Gets the layer name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the rendering order for this layer.
    /// </summary>
    public int ZOrder { get; }

    /// <summary>
    /// Gets whether this layer is clipped to the canvas bounds.
    /// </summary>
    public bool ClippedToCanvas { get; }

    /// <summary>
    /// Gets the backing WPF <see cref="Canvas"/> for this layer.
    /// </summary>
    public Canvas Canvas { get; }

    /// <summary>
    /// Gets or sets whether this layer participates in hit testing.
    /// </summary>
    public bool IsHitTestVisible
    {
        get => Canvas.IsHitTestVisible;
        // SetValue sets a local value, which overrides any style or binding on the canvas.
        set => Canvas.SetValue(UIElement.IsHitTestVisibleProperty, value);
    }

    /// <summary>
    /// Gets or sets whether this layer is visible.
    /// </summary>
    public bool IsVisible
    {
        get => Canvas.Visibility == Visibility.Visible;
        // Hiding uses Collapsed rather than Hidden, so a hidden layer takes no layout space and
        // does no hit testing.
        set => Canvas.SetValue(UIElement.VisibilityProperty, value ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Set by the input layer to indicate that this layer captures mouse input for its own items.
    /// </summary>
    public bool HandlesOwnInput { get; set; }
}
