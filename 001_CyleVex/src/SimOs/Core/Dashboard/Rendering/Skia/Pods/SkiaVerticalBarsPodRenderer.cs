/*
 * Draws pedal-style vertical bars, either brake and throttle side by side or a single bar picked
 * from the active binding, each with a short label beneath. Geometry comes from the content area
 * returned by DrawPodBackground, with fixed 4-pixel spacing and a label strip one label-font tall.
 * Each bar's fill is passed to DashRenderKit.DrawVerticalBar. ComputeRenderHash adds throttle,
 * brake and clutch at hundredth resolution to the base hash.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SimOs.Core.Dashboard.Rendering.Skia;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Renders vertical progress bar pods (for pedals, arbitrary values).
/// </summary>
public sealed class SkiaVerticalBarsPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.VerticalBars;

    protected override void RenderPodContent(
        SKCanvas canvas,
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var overrides = config.StyleOverrides;

        var contentBounds = SkiaPodRendererBase.DrawPodBackground(canvas, bounds, theme, overrides);
        var binding = SkiaPodRendererBase.GetActiveBinding(config, context);

        // The duplex layout applies to the ThrottleBrake binding, or to a throttle or brake binding
        // with secondary bindings configured; any other primary binding draws a single bar for it.
        bool isDuplex = binding.Equals("ThrottleBrake", StringComparison.OrdinalIgnoreCase)
                     || (config.SecondaryBindings?.Count > 0
                         && (binding.Contains("Throttle", StringComparison.OrdinalIgnoreCase)
                             || binding.Contains("Brake", StringComparison.OrdinalIgnoreCase)));

        float spacing = 4f;
        float cornerRadius = (float)(overrides?.CornerRadius ?? theme.PodCornerRadius);
        float labelHeight = (float)theme.LabelFontSize;

        if (isDuplex)
        {
            // Render BRK and THR pedals side-by-side
            float barWidth = (contentBounds.Width - spacing * 3) / 2;
            // Height loses top and bottom spacing, the label strip and 4 more pixels, for example
            // 100 - 8 - 12 - 4 = 76 at LabelFontSize 12, leaving room for labels drawn 2 pixels
            // under the bars.
            float barHeight = contentBounds.Height - spacing * 2 - labelHeight - 4;
            float barTop = contentBounds.Top + spacing;

            // BRK pedal on left
            var brakeBarBounds = new SKRect(
                contentBounds.Left + spacing,
                barTop,
                contentBounds.Left + spacing + barWidth,
                barTop + barHeight);

            DashRenderKit.DrawVerticalBar(
                canvas,
                brakeBarBounds,
                telemetry.BrakePercentage,
                theme.BrakeColor.ToSkColor(),
                cornerRadius);

            // THR pedal on right
            var throttleBarBounds = new SKRect(
                contentBounds.Left + spacing + barWidth + spacing,
                barTop,
                contentBounds.Left + spacing + barWidth + spacing + barWidth,
                barTop + barHeight);

            DashRenderKit.DrawVerticalBar(
                canvas,
                throttleBarBounds,
                telemetry.ThrottlePercentage,
                theme.ThrottleColor.ToSkColor(),
                cornerRadius);

            // Labels
            float brkLabelX = brakeBarBounds.Left + barWidth / 2;
            float thrLabelX = throttleBarBounds.Left + barWidth / 2;
            // Both labels sit 2 pixels below the bar bottom, horizontally centred on their own
            // bar.
            float labelY = barTop + barHeight + 2;

            DashRenderKit.DrawText(canvas, "BRK", brkLabelX, labelY, labelHeight, theme, null, true, SKTextAlign.Center);
            DashRenderKit.DrawText(canvas, "THR", thrLabelX, labelY, labelHeight, theme, null, true, SKTextAlign.Center);
        }
        else
        {
            // Fallback to single vertical bar based on primary binding
            float barWidth = contentBounds.Width - spacing * 2;
            float barHeight = contentBounds.Height - spacing * 2 - labelHeight - 4;
            float barLeft = contentBounds.Left + spacing;
            float barTop = contentBounds.Top + spacing;

            float percentage = 0;
            SKColor barColor;
            string label;

            // The first matching name wins, checked in the order Throttle, Brake, Clutch, so a
            // binding containing both "Throttle" and "Brake" that is not exactly "ThrottleBrake"
            // draws the throttle bar.
            if (binding.Contains("Throttle", StringComparison.OrdinalIgnoreCase))
            {
                percentage = telemetry.ThrottlePercentage;
                barColor = theme.ThrottleColor.ToSkColor();
                label = "THR";
            }
            else if (binding.Contains("Brake", StringComparison.OrdinalIgnoreCase))
            {
                percentage = telemetry.BrakePercentage;
                barColor = theme.BrakeColor.ToSkColor();
                label = "BRK";
            }
            else if (binding.Contains("Clutch", StringComparison.OrdinalIgnoreCase))
            {
                percentage = telemetry.ClutchPercentage;
                barColor = theme.ClutchColor.ToSkColor();
                label = "CLT";
            }
            else
            {
                var value = SkiaPodRendererBase.GetTelemetryValue(telemetry, binding);
                // A float is read as 0–100 and mapped to 0–1, so 75 gives 0.75 and 150 clamps to
                // 1; null, double or other types draw an empty bar.
                percentage = (value is float f) ? Math.Clamp(f / 100f, 0f, 1f) : 0f;
                barColor = theme.AccentColor.ToSkColor();
                // Generic bindings use the configured or derived label from GetLabel rather than a
                // fixed short code.
                label = SkiaPodRendererBase.GetLabel(config, binding);
            }

            var barBounds = new SKRect(barLeft, barTop, barLeft + barWidth, barTop + barHeight);
            DashRenderKit.DrawVerticalBar(canvas, barBounds, percentage, barColor, cornerRadius);

            float labelX = barLeft + barWidth / 2;
            DashRenderKit.DrawText(canvas, label, labelX, barTop + barHeight + 2, labelHeight, theme, null, true, SKTextAlign.Center);
        }
    }

    protected override int ComputeRenderHash(SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        // Percentages are multiplied by 100 and truncated, so 0.456 hashes as 45 and changes
        // smaller than one hundredth may leave the hash unchanged.
        hash.Add((int)(telemetry.ThrottlePercentage * 100));
        hash.Add((int)(telemetry.BrakePercentage * 100));
        hash.Add((int)(telemetry.ClutchPercentage * 100));
        return hash.ToHashCode();
    }
}
