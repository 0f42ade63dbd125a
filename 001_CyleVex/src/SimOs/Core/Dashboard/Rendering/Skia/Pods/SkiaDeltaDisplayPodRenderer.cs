/*
 * Draws a pod that shows a time delta in seconds, read from the field behind the active binding.
 * RenderPodContent draws the background and turns a TimeSpan, float or double value into seconds.
 * It formats that number with FormatDelta and colours it through GetDeltaColor, unless a
 * foreground override is set. It then draws the value centred, with an optional label strip over
 * its top. ComputeRenderHash repeats the same binding lookup and conversion, so the hash follows
 * the value at millisecond resolution.
 */
using System;
using System.Globalization;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

public sealed class SkiaDeltaDisplayPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.DeltaDisplay;

    protected override void RenderPodContent(
        SKCanvas canvas,
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;

        // Draw background
        var valueRect = DrawPodBackground(canvas, bounds, theme, style);

        // Get delta value
        var binding = GetActiveBinding(config, context);
        // When the field is not provided, the value is never read: the text becomes "--" and
        // deltaSeconds stays 0, which still goes to GetDeltaColor.
        var provided = IsFieldProvided(telemetry, binding);

        // Get delta in seconds from the selected player/leader source
        var deltaValue = provided ? GetTelemetryValue(telemetry, binding) : null;
        // A provided value of any type other than TimeSpan, float or double also leaves this at 0
        // and is shown as "0.000".
        double deltaSeconds = 0;

        if (deltaValue is TimeSpan timeSpan)
        {
            deltaSeconds = timeSpan.TotalSeconds;
        }
        else if (deltaValue is float f)
        {
            deltaSeconds = f;
        }
        else if (deltaValue is double d)
        {
            deltaSeconds = d;
        }

        // Format the delta value
        var deltaText = provided ? FormatDelta(deltaSeconds) : "--";

        // Get color based on delta
        var deltaColor = GetDeltaColor(deltaSeconds, theme);

        // Override with custom color if specified
        if (style?.ForegroundColor is { } fg)
        {
            deltaColor = fg.ToSkColor();
        }

        var showLabel = style?.ShowLabel ?? true;
        var label = GetLabel(config, binding);

        // Compute font sizes: LabelFontSizeMultiplier for label, ValueFontSizeMultiplier for value
        var valueLabelMulti = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var valueValueMulti = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var valueLabelSize = (float)theme.LabelFontSize * valueLabelMulti;
        var valueValueSize = (float)theme.BaseFontSize * valueValueMulti;

        // Draw value (centered)
        DashRenderKit.DrawCenteredText(canvas, deltaText, valueRect, valueValueSize, theme, deltaColor, false, true);

        // Draw label at TOP — positioned relative to value top
        if (showLabel)
        {
            // The label strip starts at the top of the value rect and is 1.5 times the label size
            // tall (12 gives 18 px). It is drawn after the value, so it overlaps the value's top
            // edge.
            var labelRect = new SKRect(valueRect.Left, valueRect.Top, valueRect.Right, valueRect.Top + valueLabelSize * 1.5f);
            DashRenderKit.DrawCenteredText(canvas, label, labelRect, valueLabelSize, theme);
        }
    }

    /// <summary>
    /// Format a delta time value for display.
    /// </summary>
    private static string FormatDelta(double seconds, string? formatOverride = null)
    {
        // Handle zero
        if (Math.Abs(seconds) < 0.001)
        {
            return "0.000";
        }

        // Only positive values get an explicit "+"; negative values get their "-" from the number
        // format itself, so 1.25 becomes "+1.250" and -0.5 becomes "-0.500".
        var sign = seconds > 0 ? "+" : string.Empty;

        // An override that throws a FormatException is swallowed, and the default three-decimal
        // format is used instead.
        if (!string.IsNullOrEmpty(formatOverride))
        {
            try { return sign + Math.Abs(seconds).ToString(formatOverride, CultureInfo.InvariantCulture); }
            catch { /* fall through to default */ }
        }

        // Format as seconds with 3 decimal places
        return $"{sign}{seconds:0.000}";
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        // The hash also takes the provided flag, so a field switching between missing and a zero
        // value changes the hash even though the number stays 0.
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));

        var binding = GetActiveBinding(config, context);
        var provided = IsFieldProvided(telemetry, binding);
        hash.Add(provided);
        var deltaValue = provided ? GetTelemetryValue(telemetry, binding) : null;

        if (deltaValue is TimeSpan timeSpan)
        {
            // Seconds are scaled to milliseconds and truncated toward zero, so 1.2345 s hashes as
            // 1234 and changes under 1 ms leave the hash unchanged.
            hash.Add((int)(timeSpan.TotalSeconds * 1000));
        }
        else if (deltaValue is float f)
        {
            hash.Add((int)(f * 1000));
        }
        else if (deltaValue is double d)
        {
            hash.Add((int)(d * 1000));
        }

        return hash.ToHashCode();
    }
}
