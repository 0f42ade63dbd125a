using System.Windows;

namespace SimOs.Controls.Designer;

/// <summary>
/// Event args carrying the normalized bounds and tool of a newly drawn designer item.
/// </summary>
public sealed class DesignerItemCreatedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// normalizedBounds is given in fractions of the canvas, matching the designer's normalized
    /// coordinates.
    /// </summary>
    public DesignerItemCreatedEventArgs(
        RoutedEvent routedEvent,
        object source,
        Rect normalizedBounds,
        DesignerDrawingTool tool,
        object? context)
        : base(routedEvent, source)
    {
        NormalizedBounds = normalizedBounds;
        Tool = tool;
        Context = context;
    }

    public Rect NormalizedBounds { get; }

    public DesignerDrawingTool Tool { get; }

    /// <summary>
    /// Context is an opaque, optional payload passed through unchanged from whoever raised the
    /// event.
    /// </summary>
    public object? Context { get; }
}
