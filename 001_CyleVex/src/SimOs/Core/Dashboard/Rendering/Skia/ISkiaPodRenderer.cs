/*
 * Draws one pod type onto a Skia canvas within given bounds, using its configuration, telemetry
 * and shared render context.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

public interface ISkiaPodRenderer
{
    PodType SupportedType { get; }
    bool IsAnimating { get; }
    void Render(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context);
}
