/*
 * Shows a session clock as large centred text with an optional label band on top. RenderPodContent
 * resolves the active binding, reads the matching time through GetTimeValue and formats it with
 * FormatSessionTime, or shows "--:--" when the telemetry does not provide that field.
 * ComputeRenderHash hashes the same time in whole seconds, so that term changes only when the
 * whole-second count does.
 */
using System;
using System.Globalization;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-based renderer for session timer pod.
/// </summary>
public sealed class SkiaSessionTimerPodRenderer : SkiaRetainedPodRendererBase
{
    /// <inheritdoc/>
    public override PodType SupportedType => PodType.SessionTimer;

    private const string SessionTimePlaceholder = "--:--";

    /// <inheritdoc/>
    protected override void RenderPodContent(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;
        var contentBounds = SkiaPodRendererBase.DrawPodBackground(canvas, bounds, theme, style);

        // The label defaults to "RACE" whatever the binding shows, unless a custom label is set.
        string label = style?.CustomLabel ?? "RACE";
        bool showLabel = style?.ShowLabel ?? true;
        string binding = SkiaPodRendererBase.GetActiveBinding(config, context);
        var sessionTime = GetTimeValue(telemetry, binding);

        // Field presence is checked on the binding itself; the value from GetTimeValue is already
        // read and is discarded when the field is absent.
        string timeStr = SkiaPodRendererBase.IsFieldProvided(telemetry, binding)
            ? FormatSessionTime(sessionTime)
            : SessionTimePlaceholder;

        // Per-element font sizes
        float labelMult = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float valueMult = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float labelFontSize = (float)theme.LabelFontSize * labelMult;
        float valueFontSize = (float)theme.BaseFontSize * valueMult;

        // Time (main)
        DashRenderKit.DrawCenteredText(
            canvas,
            timeStr,
            contentBounds,
            valueFontSize,
            theme: theme,
            colorOverride: null,
            tabularNums: true);

        if (showLabel)
        {
            var labelBounds = new SKRect(
                contentBounds.Left,
                contentBounds.Top,
                contentBounds.Right,
                contentBounds.Top + labelFontSize * 1.5f);

            DashRenderKit.DrawCenteredText(
                canvas,
                label,
                labelBounds,
                labelFontSize,
                theme: theme,
                colorOverride: null,
                isLabel: true);
        }
    }

    /// <summary>
    /// Gets the appropriate time value based on binding.
    /// </summary>
    private static TimeSpan GetTimeValue(TelemetryData telemetry, string binding)
    {
        // Matching is by case-insensitive substring, and Remaining is tested before Session, so a
        // binding containing both words, such as "SessionTimeRemaining", reads the remaining
        // seconds; bindings matching neither read ElapsedTime.
        if (binding.Contains("Remaining", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(telemetry.SessionTimeRemaining);
        }
        if (binding.Contains("Session", StringComparison.OrdinalIgnoreCase))
        {
            return telemetry.SessionTime;
        }
        return telemetry.ElapsedTime;
    }

    /// <summary>
    /// Formats session time as a string. When <paramref name="formatOverride"/>
    /// is provided it is used directly as a .NET TimeSpan custom format string
    /// (e.g. "hh':'mm':'ss" or "h'h 'mm").
    /// </summary>
    private static string FormatSessionTime(TimeSpan time, string? formatOverride = null)
    {
        // Per-instance custom format from "format" option
        if (!string.IsNullOrEmpty(formatOverride))
        {
            // A format string TimeSpan.ToString rejects throws FormatException; it is swallowed so
            // the default text is used. RenderPodContent calls this without an override.
            try { return time.ToString(formatOverride, CultureInfo.InvariantCulture); }
            catch { /* fall through to default */ }
        }

        // Default: MM:SS or HH:MM:SS
        if (time.TotalHours >= 1)
        {
            // From one hour up, hours come from TotalHours and are not wrapped at 24: 1 h 5 m 9 s
            // gives "01:05:09". Below an hour, 754 s gives "12:34" from TotalMinutes.
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
        }
        return $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";
    }

    /// <inheritdoc/>
    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.SimId);
        string binding = SkiaPodRendererBase.GetActiveBinding(config, context);
        // Truncating to whole seconds matches the displayed precision, since neither default
        // format shows fractions.
        hash.Add((int)GetTimeValue(telemetry, binding).TotalSeconds);
        return hash.ToHashCode();
    }
}
