using System.Windows;

namespace SimOs.Controls.Designer;

/// <summary>
/// Represents a designable item with normalized coordinates and design properties.
/// </summary>
public interface IDesignerItem
{
    /// <summary>
    /// Gets the unique identifier of the item.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Gets or sets the normalized X coordinate (0.0 to 1.0).
    /// </summary>
    double NormalizedX { get; set; }

    /// <summary>
    /// Gets or sets the normalized Y coordinate (0.0 to 1.0).
    /// </summary>
    double NormalizedY { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the item is selected.
    /// </summary>
    bool IsSelected { get; set; }

    /// <summary>
    /// Gets a value indicating whether the item can be dragged.
    /// </summary>
    bool IsDraggable { get; }

    /// <summary>
    /// Gets a value indicating whether the item can be selected.
    /// </summary>
    bool IsSelectable { get; }

    /// <summary>
    /// Gets the Z-index for layering (lower values are drawn behind higher values).
    /// </summary>
    int ZIndex { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the item is locked.
    /// </summary>
    bool IsLocked { get; set; }

    /// <summary>
    /// Gets whether this item should receive enhanced snapping behavior (rotation, edges, intersections).
    /// </summary>
    bool UseEnhancedSnap => true;

    /// <summary>
    /// Gets or sets whether this item is currently highlighted by search.
    /// </summary>
    /// <remarks>
    /// Default is false.
    /// </remarks>
    bool IsHighlighted { get => false; set { } }

    /// <summary>
    /// Gets or sets whether this item is currently hovered by search navigation.
    /// </summary>
    bool IsHovered { get => false; set { } }

    /// <summary>
    /// Gets the display name shown in taskbar tooltips.
    /// </summary>
    string DisplayName => GetType().Name;

    /// <summary>
    /// Gets the breadcrumb path showing where this item lives inside hierarchical containers.
    /// </summary>
    /// <remarks>
    /// Default returns <see langword="null"/>.
    /// </remarks>
    string? GroupPath => null;

    /// <summary>
    /// Gets the actual shape of this item for hit-testing and marquee selection.
    /// </summary>
    DesignerShapeHint ShapeHint => DesignerShapeHint.Rectangle;

    /// <summary>
    /// Gets the rectangular bounds of the item in canvas pixels.
    /// </summary>
    /// <param name="canvasWidth">The width of the canvas in pixels.</param>
    /// <param name="canvasHeight">The height of the canvas in pixels.</param>
    /// <returns>The bounds rectangle in canvas coordinates.</returns>
    Rect GetBounds(double canvasWidth, double canvasHeight);
}
