/*
 * Immutable record of one finished render, pairing its pixel bounds with the options, versions and
 * canvas transform in force at that moment.
 */
using SimOs.Core.Dashboard.Rendering.Skia;
using SkiaSharp;
using System.Collections.Generic;
using System.Windows;

namespace SimOs.Core.Dashboard.Design;

/// <summary>Immutable result of one design render generation.</summary>
public sealed record DesignFrameSnapshot
{
    public required long FrameNumber { get; init; }

    public required long ModelVersion { get; init; }

    public required DesignRenderOptions Options { get; init; }

    public required DesignCanvasTransform CanvasTransform { get; init; }

    /// <summary>Device pixel bounds keyed by stable element id.</summary>
    public required IReadOnlyDictionary<string, SKRect> ElementBounds { get; init; }

    /// <summary>
    /// Returns null for an unknown id; otherwise it scales with this frame's transform, so bounds
    /// (100,50,200,40) at scale 0.5 give Rect(50,25,100,20).
    /// </summary>
    public Rect? GetCanvasBounds(string elementId)
    {
        if (!ElementBounds.TryGetValue(elementId, out SKRect bounds))
        {
            return null;
        }

        return CanvasTransform.ToCanvas(bounds);
    }
}
