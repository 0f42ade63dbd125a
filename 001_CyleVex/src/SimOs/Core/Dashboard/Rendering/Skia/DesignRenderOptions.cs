/*
 * Holds immutable per-render design options, set through init accessors, and picks the rectangle
 * each element is drawn with. An element whose id is in TransientGeometry uses that normalized
 * rectangle, scaled to the display size, instead of its model bounds.
 */
using System.Collections.Generic;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

public sealed record DesignRenderOptions
{
    public int? ActiveScreenIndex { get; init; }
    public bool DimUnselectedLayers { get; init; }
    public int? ActiveLayerIndex { get; init; }
    public IReadOnlySet<string>? SelectedElementIds { get; init; }
    public bool GhostHiddenElements { get; init; }
    public bool ShowGrid { get; init; }
    public IReadOnlyDictionary<string, NormalizedRect>? TransientGeometry { get; init; }
    public IReadOnlySet<string>? VisibleOverlayIds { get; init; }
    public IReadOnlySet<string>? VisiblePopupIds { get; init; }
    public DirtyOverlayMode DirtyOverlay { get; init; }

    public string? ArtboardPodId { get; init; }

    public SKRect ResolveBounds(
        string elementId,
        SKRect modelBounds,
        SKSize displaySize)
    {
        // A null map and a missing id both fall back to modelBounds, so options without transient
        // entries draw the model as it is.
        if (TransientGeometry is not null &&
            TransientGeometry.TryGetValue(elementId, out var normalized))
        {
            return normalized.ToSkRect(displaySize);
        }

        return modelBounds;
    }
}
