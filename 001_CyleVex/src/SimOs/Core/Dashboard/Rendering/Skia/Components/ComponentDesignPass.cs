using SimOs.Core.Dashboard.Design;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Immutable per-pod design context for one Skia component-render pass.
/// Owns element-id construction and geometry-override lookup.
/// </summary>
public readonly record struct ComponentDesignPass
{
    public required string PodId { get; init; }
    public required DesignRenderOptions Options { get; init; }
    public required SKSize DisplaySize { get; init; }

    /// <summary>
    /// Pod's design-frame envelope. Default when the pod declares none.
    /// </summary>
    public DesignFrameGeometry Geometry { get; init; }

    /// <summary>
    /// Element ids are built from this pass's pod id, so the same component id gives a distinct id
    /// in each pod.
    /// </summary>
    public string ElementId(string componentId)
        => DesignElementId.ForPodComponent(PodId, componentId);

    /// <summary>
    /// Resolves a per-component design geometry override against the
    /// component's natural cell bounds.
    /// </summary>
    public SKRect ResolveBounds(string elementId, SKRect cellBounds)
        => Options.ResolveBounds(elementId, cellBounds, DisplaySize);
}
