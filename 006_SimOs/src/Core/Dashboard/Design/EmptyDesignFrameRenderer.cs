/*
 * Renderer that draws nothing and reports no size or bounds.
 */
using SimOs.Core.Dashboard.Rendering.Skia;
using SkiaSharp;
using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Design;

/// <summary>No-op renderer for tests and headless editor sessions.</summary>
public sealed class EmptyDesignFrameRenderer : IDesignFrameRenderer
{
    /// <summary>
    /// One shared empty dictionary is returned for every frame.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SKRect> NoBounds =
        new Dictionary<string, SKRect>();

    public static EmptyDesignFrameRenderer Instance { get; } = new();

    public SKSize RenderSize => SKSize.Empty;

    public IReadOnlyDictionary<string, SKRect> RenderFrame(DesignRenderOptions options) => NoBounds;
}
