/*
 * Draws a three-row stack of lap times inside the themed pod background, each row a coloured or
 * default label on the left and a right-aligned time. RenderPodContent reads the options, picks
 * the rows, splits the content height evenly and formats each time through FormatLapTime.
 * ComputeRenderHash folds all four lap times into the base hash, so the retained image is redrawn
 * whenever any of them changes, including the estimated or current time that is not on screen.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-based renderer for lap times stack pod (CUR, LAST, BEST).
/// </summary>
public sealed class SkiaLapTimesStackPodRenderer : SkiaRetainedPodRendererBase
{
    /// <inheritdoc/>
    public override PodType SupportedType => PodType.LapTimesStack;

    /// <inheritdoc/>
    protected override void RenderPodContent(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;
        var contentBounds = SkiaPodRendererBase.DrawPodBackground(canvas, bounds, theme, style);

        // Each flag is true only for a case-insensitive "true"; a null Options dictionary, a
        // missing key or any other text leaves it false.
        bool coloredLabels = config.Options != null
            && config.Options.TryGetValue("coloredLabels", out var clStr)
            && clStr.Equals("true", StringComparison.OrdinalIgnoreCase);

        bool showCurrent = config.Options != null
            && config.Options.TryGetValue("showCurrent", out var showCurStr)
            && showCurStr.Equals("true", StringComparison.OrdinalIgnoreCase);

        // The format option is passed on unchecked; FormatLapTime treats an empty value like no
        // value.
        string? customFormat = null;
        if (config.Options != null && config.Options.TryGetValue("format", out var formatStr))
        {
            customFormat = formatStr;
        }

        // The top row is the current lap when showCurrent is set and the estimated lap otherwise.
        // The tuple's colour is applied to the label only, and null lets DrawText use the theme
        // default.
        var laps = showCurrent
            ? new[]
            {
                ("CUR", telemetry.CurrentLapTime, coloredLabels ? theme.AccentColor.ToSkColor() : (SKColor?)null),
                ("LAST", telemetry.LastLapTime, coloredLabels ? theme.WarningColor.ToSkColor() : (SKColor?)null),
                ("BEST", telemetry.BestLapTime, coloredLabels ? theme.PositiveColor.ToSkColor() : (SKColor?)null)
            }
            : new[]
            {
                ("EST", telemetry.EstimatedLapTime, coloredLabels ? theme.AccentColor.ToSkColor() : (SKColor?)null),
                ("LAST", telemetry.LastLapTime, coloredLabels ? theme.WarningColor.ToSkColor() : (SKColor?)null),
                ("BEST", telemetry.BestLapTime, coloredLabels ? theme.PositiveColor.ToSkColor() : (SKColor?)null)
            };

        // Row layout: divide available height by row count
        float padding = 6f;
        // Example: a content height of 100 gives (100 - 12) / 3 ≈ 29.3 pixels per row, with the
        // 6-pixel padding kept above the first row and below the last.
        float rowHeight = (contentBounds.Height - padding * 2) / laps.Length;

        // A per-element multiplier wins over the shared FontSizeMultiplier, which wins over 1.0,
        // so label and value sizes scale independently of each other.
        float labelMult = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float valueMult = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float labelFontSize = (float)theme.LabelFontSize * labelMult;
        float valueFontSize = (float)theme.BaseFontSize * valueMult;
        float labelMarginLeft = (float)(style?.LabelMarginLeft ?? padding);
        float valueMarginRight = (float)(style?.ValueMarginRight ?? padding);

        for (int i = 0; i < laps.Length; i++)
        {
            var (label, time, valueColor) = laps[i];
            // Each row's text is offset by half the space its font size leaves in the row; e.g. a
            // 29.3-pixel row with 12-pixel text starts the text 8.65 below rowTop.
            float rowTop = contentBounds.Top + padding + i * rowHeight;

            // Draw label on left
            DashRenderKit.DrawText(
                canvas,
                label,
                contentBounds.Left + labelMarginLeft,
                rowTop + (rowHeight - labelFontSize) / 2,
                labelFontSize,
                theme,
                colorOverride: valueColor);

            // Draw time on right
            var timeStr = FormatLapTime(time, customFormat);

            DashRenderKit.DrawText(
                canvas,
                timeStr,
                contentBounds.Right - valueMarginRight,
                rowTop + (rowHeight - valueFontSize) / 2,
                valueFontSize,
                theme,
                colorOverride: null,
                alignment: SKTextAlign.Right,
                tabularNums: true);
        }
    }

    /// <summary>
    /// Formats a timespan as a lap time string. When <paramref name="formatOverride"/>
    /// is provided it is used directly as a .NET TimeSpan custom format string
    /// (e.g. "mm':'ss\\.fff").
    /// </summary>
    private static string FormatLapTime(TimeSpan ts, string? formatOverride = null)
    {
        // Zero or negative times show the dashed placeholder. Otherwise, without a usable
        // override, 83.456 s becomes "01.23.456": whole minutes from TotalMinutes, then the
        // Seconds and Milliseconds components.
        if (ts == TimeSpan.Zero || ts.TotalSeconds <= 0) return "--:--.---";

        // Per-instance custom format from "format" option
        if (!string.IsNullOrEmpty(formatOverride))
        {
            // A format string TimeSpan.ToString rejects throws FormatException; it is swallowed so
            // the default text is drawn instead of the render failing.
            try { return ts.ToString(formatOverride, System.Globalization.CultureInfo.InvariantCulture); }
            catch { /* fall through to default */ }
        }

        // Default: MM.SS.mmm
        return $"{(int)ts.TotalMinutes:00}.{ts.Seconds:00}.{ts.Milliseconds:000}";
    }

    /// <inheritdoc/>
    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        // Include lap times in hash for proper cache invalidation
        var baseHash = base.ComputeRenderHash(bounds, config, telemetry, context);
        // Each time is truncated to whole milliseconds, so sub-millisecond changes leave the hash
        // unchanged; CurrentLapTime and EstimatedLapTime are both hashed whichever one showCurrent
        // displays.
        return HashCode.Combine(
            baseHash,
            (int)telemetry.CurrentLapTime.TotalMilliseconds,
            (int)telemetry.EstimatedLapTime.TotalMilliseconds,
            (int)telemetry.LastLapTime.TotalMilliseconds,
            (int)telemetry.BestLapTime.TotalMilliseconds);
    }
}
