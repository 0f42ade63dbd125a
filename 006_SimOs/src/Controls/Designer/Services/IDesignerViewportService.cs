using System;
using System.Windows;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Viewport service for zoom, pan, and navigation.
///
/// Tracks the visible rectangle within the scrollable canvas,
/// enables zoom-to-fit, and supports zooming to a target point.
/// </summary>
public interface IDesignerViewportService
{
    /// <summary>
    /// The current visible rectangle in normalized coordinates (0–1).
    /// Translates the scroll offset and zoom level into model coordinates.
    /// </summary>
    Rect VisibleNormalizedRect { get; }

    /// <summary>
    /// Current zoom level (1.0 = 100%).
    /// </summary>
    double ZoomLevel { get; }

    /// <summary>
    /// Minimum allowable zoom level.
    /// </summary>
    double MinZoom { get; set; }

    /// <summary>
    /// Maximum allowable zoom level.
    /// </summary>
    double MaxZoom { get; set; }

    /// <summary>
    /// Fires when the visible rectangle or zoom level changes.
    /// </summary>
    event EventHandler ViewportChanged;

    /// <summary>
    /// Zoom to fit all items on the canvas.
    /// </summary>
    void ZoomToFit(bool animate = true);

    /// <summary>
    /// Zoom to the bounding rectangle of the currently selected items.
    /// </summary>
    void ZoomToSelection(bool animate = true);

    /// <summary>
    /// Zoom to a specific normalized rectangle.
    /// </summary>
    void ZoomToRect(Rect normalizedRect, bool animate = true);

    /// <summary>
    /// Zoom to a specific target zoom level centered on a normalized point.
    /// </summary>
    void ZoomToPoint(Point normalized, double targetZoom, bool animate = true);
}
