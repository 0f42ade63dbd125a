using System;
using System.Windows;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Coordinate spaces for the designer pipeline.
/// </summary>
public enum CoordinateSpace
{
    /// <summary>0–1 normalized canvas coordinates.</summary>
    Normalized,
    /// <summary>ScrollViewer-local pixels (after zoom and pan).</summary>
    Canvas,
    /// <summary>Window/screen-space pixels.</summary>
    Screen
}

/// <summary>
/// Abstraction for coordinate transforms across the designer pipeline.
///
/// Coordinate spaces:
/// - Normalized: 0–1 designer-model coordinate
/// - Canvas: DesignerCanvas ActualWidth/ActualHeight pixels (after zoom)
/// - Screen: Window-relative pixels (for hit-testing and adorners)
/// </summary>
public interface IDesignerCoordinateService
{
    /// <summary>
    /// Transform a point from one coordinate space to another.
    /// </summary>
    Point Transform(Point p, CoordinateSpace from, CoordinateSpace to);

    /// <summary>
    /// Transform a rect from one coordinate space to another.
    /// </summary>
    Rect Transform(Rect r, CoordinateSpace from, CoordinateSpace to);

    /// <summary>
    /// Current zoom level.
    /// </summary>
    double ZoomLevel { get; }

    /// <summary>
    /// Current pan offset.
    /// </summary>
    Vector PanOffset { get; }

    /// <summary>
    /// Register a custom coordinate space with custom transform functions.
    /// </summary>
    void RegisterSpace(string name, Func<Point, Point> toNormalized, Func<Point, Point> fromNormalized);

    /// <summary>
    /// Convert between a custom space and normalized.
    /// </summary>
    Point TransformCustom(Point p, string fromSpace, string toSpace);
}
