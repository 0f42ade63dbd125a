/*
 * Gathers the inputs of one snap evaluation: the dragged rectangle, drag origin, dragged item ids,
 * zoom, canvas size, profile and scene.
 */
using System.Collections.Generic;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Omitted trailing arguments default to SnapMode.Snap with Alt not held.
/// </summary>
public record SnapContext(
    double DraggedX,
    double DraggedY,
    double DraggedWidth,
    double DraggedHeight,
    double OriginX,
    double OriginY,
    string? DraggedItemId,
    IReadOnlySet<string> DraggedIds,
    double Zoom,
    double CanvasWidth,
    double CanvasHeight,
    SnapProfile Profile,
    ISnapScene Scene,
    SnapMode SnapMode = SnapMode.Snap,
    bool IsAltHeld = false);
