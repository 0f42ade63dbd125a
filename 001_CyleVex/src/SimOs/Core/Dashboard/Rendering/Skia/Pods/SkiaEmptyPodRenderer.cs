/*
 * Draws only the pod background and no telemetry content, using the theme and the style overrides.
 */
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-native renderer for Empty pods (null/placeholder pods).
/// </summary>
public sealed class SkiaEmptyPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.Empty;

    protected override void RenderPodContent(
        SKCanvas canvas,
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        DrawPodBackground(canvas, bounds, context.Theme, config.StyleOverrides);
    }
}
