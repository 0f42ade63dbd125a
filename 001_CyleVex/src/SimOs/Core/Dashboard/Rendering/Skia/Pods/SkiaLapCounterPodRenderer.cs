/*
 * Draws a pod showing the current lap, with the total laps after a slash when a total is known,
 * and an optional label that defaults to "LAP". GetTotalLaps prefers the reported total. In a
 * timed race with time left it builds an estimate from laps-remaining data or from a lap time
 * instead. ComputeRenderHash hashes the current lap and that derived total, so a change in the
 * estimate also changes the hash.
 */
using System;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-native renderer for Lap Counter pods.
/// Displays the current lap / total laps.
/// </summary>
public sealed class SkiaLapCounterPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.LapCounter;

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

        var currentLap = telemetry.CurrentLap;
        var totalLaps = GetTotalLaps(telemetry);

        // Determine label display
        var showLabel = style?.ShowLabel ?? true;
        var label = style?.CustomLabel ?? "LAP";

        // Format display: "X/Y" or "XX/YY" for compact
        var compactFormat = config.Options?.TryGetValue("format", out var format) == true &&
                           format.Equals("compact", StringComparison.OrdinalIgnoreCase);

        string lapText;
        // A current lap of zero or below shows "--", whatever the total.
        if (currentLap <= 0)
        {
            lapText = "--";
        }
        else if (totalLaps > 0)
        {
            if (compactFormat)
            {
                // The compact format pads each number to at least two digits: lap 3 of 20 gives
                // "03/20", and 3 of 120 gives "03/120". The plain format gives "3/20".
                lapText = $"{currentLap:00}/{totalLaps:00}";
            }
            else
            {
                lapText = $"{currentLap}/{totalLaps}";
            }
        }
        else
        {
            // Unlimited race
            if (compactFormat)
            {
                // A total of 0, from GetTotalLaps, means no known total, so only the current lap
                // is shown.
                lapText = $"{currentLap:00}";
            }
            else
            {
                lapText = $"{currentLap}";
            }
        }

        // Compute font sizes: LabelFontSizeMultiplier for label, ValueFontSizeMultiplier for value
        var lapLabelMulti = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var lapValueMulti = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var lapLabelSize = (float)theme.LabelFontSize * lapLabelMulti;
        var lapValueSize = (float)theme.BaseFontSize * lapValueMulti;

        // Draw value (centered) — sized by ValueFontSizeMultiplier
        DashRenderKit.DrawCenteredText(canvas, lapText, valueRect, lapValueSize, theme);

        // Draw label at TOP — positioned relative to value top
        if (showLabel)
        {
            // The label strip covers the top of the value rect and is 1.5 times the label size
            // tall; it is drawn after the value, so it overlaps it.
            var labelRect = new SKRect(valueRect.Left, valueRect.Top, valueRect.Right, valueRect.Top + lapLabelSize * 1.5f);
            DashRenderKit.DrawCenteredText(canvas, label, labelRect, lapLabelSize, theme);
        }
    }

    /// <summary>
    /// Returns the reported total when it is positive. Otherwise it returns an estimate only for a
    /// timed race with session time left, and 0 in every other case.
    /// </summary>
    private static int GetTotalLaps(SimOs.Models.TelemetryData telemetry)
    {
        if (telemetry.TotalLaps > 0)
        {
            return telemetry.TotalLaps;
        }

        if (telemetry.IsTimedRace && telemetry.SessionTimeRemaining > 0)
        {
            if (telemetry.EstimatedLapsRemaining > 0)
            {
                // A positive estimate of remaining laps from telemetry is used before any estimate
                // built from lap times.
                return telemetry.CurrentLap + telemetry.EstimatedLapsRemaining;
            }

            if (telemetry.BestLapTime > TimeSpan.Zero)
            {
                // SessionTimeRemaining is divided by the lap time in seconds and rounded up: 300 s
                // left with a 90 s best lap gives ceil(3.33) = 4, so on lap 7 the total is 11.
                var estimatedLapsRemaining = (int)Math.Ceiling(
                    telemetry.SessionTimeRemaining / telemetry.BestLapTime.TotalSeconds);
                return telemetry.CurrentLap + estimatedLapsRemaining;
            }

            // The last lap time is used only when there is no positive best lap time.
            if (telemetry.LastLapTime > TimeSpan.Zero)
            {
                var estimatedLapsRemaining = (int)Math.Ceiling(
                    telemetry.SessionTimeRemaining / telemetry.LastLapTime.TotalSeconds);
                return telemetry.CurrentLap + estimatedLapsRemaining;
            }
        }

        return 0;
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.CurrentLap);
        hash.Add(GetTotalLaps(telemetry));
        return hash.ToHashCode();
    }
}
