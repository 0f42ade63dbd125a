using System;

namespace SimOs.Controls.Designer;

/// <summary>
/// Selects the canvas background rendering mode for the designer.
/// </summary>
public enum CanvasBackground
{
    /// <summary>Single solid color background.</summary>
    Solid,

    /// <summary>Alternating checkerboard pattern (e.g., for layout grid preview).</summary>
    Checkerboard,

    /// <summary>Background color follows the active UI theme.</summary>
    ThemeAware,
}

/// <summary>
/// Identifies which drawing mode is currently active on the canvas.
/// </summary>
public enum DesignerDrawingTool
{
    /// <summary>
    /// None means no drawing tool is active.
    /// </summary>
    None,
    Rectangle,
    Circle,
    Polygon,
}
