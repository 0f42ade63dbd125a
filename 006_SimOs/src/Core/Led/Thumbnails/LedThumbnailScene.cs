/*
 * Immutable thumbnail layout data: optional artwork and panel rectangles, and marks that each
 * place a run of LEDs with a shape, centre, bounds and optional points.
 */
using System.Collections.Generic;
using System.Windows;

namespace SimOs.Core.Led.Thumbnails;

internal sealed record LedThumbnailScene(
    Rect? ArtworkRect,
    Rect? PanelRect,
    IReadOnlyList<LedThumbnailMark> Marks);

internal sealed record LedThumbnailMark(
    string GroupKey,
    int FirstLed,
    int LedCount,
    LedThumbnailMarkShape Shape,
    Point Center,
    Rect Bounds,
    IReadOnlyList<Point>? Points = null);
