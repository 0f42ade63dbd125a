using System.Windows;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Axis along which snap points are compared.
/// </summary>
public enum SnapAxis
{
    /// <summary>
    /// X compares horizontal positions and Y compares vertical positions.
    /// </summary>
    X,
    Y,
}

/// <summary>
/// Semantic category of a snap point. Affects priority and visual rendering.
/// </summary>
public enum SnapPointKind
{
    /// <summary>Normalized origin (0, 0).</summary>
    Origin,

    /// <summary>Left edge of an item.</summary>
    LeftEdge,

    /// <summary>Right edge of an item.</summary>
    RightEdge,

    /// <summary>Top edge of an item.</summary>
    TopEdge,

    /// <summary>Bottom edge of an item.</summary>
    BottomEdge,

    /// <summary>Horizontal center of an item.</summary>
    CenterH,

    /// <summary>Vertical center of an item.</summary>
    CenterV,

    /// <summary>Grid cell boundary.</summary>
    GridLine,

    /// <summary>User-placed spot guide.</summary>
    GuideLine,

    /// <summary>Left edge of canvas (0).</summary>
    CanvasLeft,

    /// <summary>Right edge of canvas (1).</summary>
    CanvasRight,

    /// <summary>Top edge of canvas (0).</summary>
    CanvasTop,

    /// <summary>Bottom edge of canvas (1).</summary>
    CanvasBottom,

    /// <summary>Canvas horizontal center.</summary>
    CanvasCenterH,

    /// <summary>Canvas vertical center.</summary>
    CanvasCenterV,
}

/// <summary>
/// Priority ordering for snap points. Used when multiple candidates are competitive.
/// Lower value = higher priority. ExactPoint (Origin) wins over GridLine at that index.
/// </summary>
public enum SnapPriority
{
    /// <summary>Origin and exact marked points (highest precision).</summary>
    ExactPoint = 1,

    /// <summary>User-placed spot guides.</summary>
    Guide = 2,

    /// <summary>Canvas boundaries (0 and 1 normalized edges).</summary>
    CanvasBoundary = 3,

    /// <summary>Item left/right/top/bottom edges.</summary>
    Edge = 4,

    /// <summary>Equal-gap spacing between items.</summary>
    EqualSpacing = 5,

    /// <summary>Item center-to-center alignment.</summary>
    Center = 6,

    /// <summary>Grid cell lines (lowest priority).</summary>
    Grid = 7,
}
