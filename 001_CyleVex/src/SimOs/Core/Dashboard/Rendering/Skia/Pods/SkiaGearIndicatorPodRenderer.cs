/*
 * Draws a pod showing the current gear, with text and colour from GetGearText and GetGearColor.
 * DashRenderKit.TryDrawGearPath is tried first, filling 80% of the value rect. Centred text is the
 * fallback when it returns false. The render hash adds only the gear to the base hash.
 */
using System;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

public sealed class SkiaGearIndicatorPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.GearIndicator;

    protected override void RenderPodContent(
        SKCanvas canvas,
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;

        var valueRect = DrawPodBackground(canvas, bounds, theme, style);

        var gear = telemetry.Gear;
        var gearText = GetGearText(gear);
        var gearColor = GetGearColor(gear, theme, style);

        if (DashRenderKit.TryDrawGearPath(canvas, valueRect, gearText, gearColor, style, fillRatio: 0.8f))
        {
            // Rendering handled.
            return;
        }

        // The fallback font is 80% of the smaller side of the value rect; for example, 100 wide by
        // 60 high gives 48, and a FontSizeMultiplier of 1.5 raises it to 72.
        var fontSize = MathF.Min(valueRect.Height * 0.8f, valueRect.Width * 0.8f);
        if (style != null)
        {
            if (style.FontSizeMultiplier.HasValue)
            {
                fontSize *= (float)style.FontSizeMultiplier.Value;
            }
        }

        DrawCenteredText(canvas, gearText, valueRect, fontSize, theme, gearColor);
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.Gear);
        return hash.ToHashCode();
    }
}
