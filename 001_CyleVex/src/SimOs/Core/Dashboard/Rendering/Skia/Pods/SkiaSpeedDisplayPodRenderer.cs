/*
 * Draws a pod showing the current speed as a large whole number with its unit beneath, the pair
 * centred vertically in the content area. Speed and unit come from PodUnitDisplay.ResolveSpeed,
 * given the optional "speedUnitSource" option, the telemetry speed and its unit, and the
 * measurement preferences. ComputeRenderHash repeats that call so the hashed text matches the
 * drawn text. The value font is bounded by the theme size, the content height and the text length.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SimOs.Core.Dashboard.Rendering.Pods;
using SimOs.Core.Dashboard.Rendering.Skia;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Renders speed display pods with large speed value.
/// </summary>
public sealed class SkiaSpeedDisplayPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.SpeedDisplay;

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

        string? speedUnitSource = null;
        // Options may be null or lack the key; in both cases speedUnitSource stays null and is
        // passed to ResolveSpeed as null.
        config.Options?.TryGetValue("speedUnitSource", out speedUnitSource);
        var (displaySpeed, unit) = SimOs.Core.Dashboard.Rendering.Pods.PodUnitDisplay.ResolveSpeed(
            speedUnitSource, telemetry.Speed, telemetry.SpeedUnitOfMeasurement, context.MeasurementPreferences);
        // The "0" format rounds to a whole number with invariant culture, so 87.6 is shown as
        // "88".
        var speedText = displaySpeed.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        float labelFontSize = (float)theme.LabelFontSize;
        float valueFontSize = CalculateSpeedFontSize(contentBounds, speedText, theme, overrides);

        var valueColor = overrides?.ForegroundColor?.ToSkColor();

        using var valueFont = SkiaRenderCache.CreateFont(theme.PrimaryFontFamily, valueFontSize, bold: true);
        using var unitFont = SkiaRenderCache.CreateFont(theme.SecondaryFontFamily, labelFontSize, bold: true);

        var valueMetrics = valueFont.Metrics;
        // Line height runs from ascent (negative, above the baseline) to descent, covering the
        // full glyph extent of each font.
        float valueHeight = valueMetrics.Descent - valueMetrics.Ascent;

        var unitMetrics = unitFont.Metrics;
        float unitHeight = unitMetrics.Descent - unitMetrics.Ascent;

        float gap = 2f;
        float totalHeight = valueHeight + unitHeight + gap;
        // Centres the value, gap and unit as one block; for example, MidY 50, value height 40 and
        // unit height 14 give a 56 total and startY 22, so the value spans 22–62 and the unit
        // 64–78.
        float startY = contentBounds.MidY - totalHeight / 2;

        DrawCenteredText(canvas, speedText,
            new SKRect(contentBounds.Left, startY, contentBounds.Right, startY + valueHeight),
            valueFontSize, theme, valueColor);

        DrawCenteredText(canvas, unit,
            new SKRect(contentBounds.Left, startY + valueHeight + gap, contentBounds.Right, startY + valueHeight + gap + unitHeight),
            labelFontSize, theme, null, isLabel: true);
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        // Speed is hashed as its displayed text, after unit conversion and the "0" format, so
        // changes that do not alter the text do not force a redraw.
        hash.Add(PodUnitDisplay.ResolveSpeed(
            config.Options?.GetValueOrDefault("speedUnitSource"), telemetry.Speed, telemetry.SpeedUnitOfMeasurement,
            context.MeasurementPreferences).Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        // The unit, option and preference are hashed separately from the text, so a unit change
        // alters the hash even when the displayed number stays the same.
        hash.Add(telemetry.SpeedUnitOfMeasurement);
        hash.Add(config.Options?.GetValueOrDefault("speedUnitSource"));
        hash.Add(context.MeasurementPreferences.Speed);
        return hash.ToHashCode();
    }

    private static float CalculateSpeedFontSize(SKRect bounds, string text, DashboardTheme theme, PodStyleOverrides? overrides)
    {
        float multiplier = (float)(overrides?.FontSizeMultiplier ?? 1.0);
        // The size is the smallest of twice the scaled base size, 70% of the height, and 1.5 times
        // the width per character; for example, width 120 and "188" give 60, height 80 gives 56
        // and BaseFontSize 24 gives 48, so 48 is used. Math.Max keeps an empty string from
        // dividing by zero.
        float maxByHeight = bounds.Height * 0.7f;
        float maxByWidth = bounds.Width / Math.Max(text.Length, 1) * 1.5f;
        return Math.Min((float)theme.BaseFontSize * multiplier * 2f, Math.Min(maxByHeight, maxByWidth));
    }

    private static void DrawCenteredText(
        SKCanvas canvas,
        string text,
        SKRect bounds,
        float fontSize,
        DashboardTheme theme,
        SKColor? colorOverride = null,
        bool isLabel = false)
    {
        // Forwards to the shared DashRenderKit helper with the same arguments.
        DashRenderKit.DrawCenteredText(canvas, text, bounds, fontSize, theme, colorOverride, isLabel);
    }
}
