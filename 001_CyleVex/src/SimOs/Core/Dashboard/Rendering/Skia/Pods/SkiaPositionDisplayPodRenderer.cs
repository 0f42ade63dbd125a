/*
 * Shows race position as large centred text, optionally with the field size, plus a small label
 * band at the top of the pod. RenderPodContent builds the text from the showTotal and format
 * options, picks a colour from the style override or the position, then draws the value and label.
 * ComputeRenderHash adds position and car count so the retained image changes when either does.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-based renderer for position display pod.
/// </summary>
public sealed class SkiaPositionDisplayPodRenderer : SkiaRetainedPodRendererBase
{
    /// <inheritdoc/>
    public override PodType SupportedType => PodType.PositionDisplay;

    /// <inheritdoc/>
    protected override void RenderPodContent(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;
        var contentBounds = SkiaPodRendererBase.DrawPodBackground(canvas, bounds, theme, style);

        int position = telemetry.Position;
        int totalCars = telemetry.TotalCars;

        // Options: showTotal (default true), format (long | compact)
        bool showTotal = true;
        // showTotal is turned off only by a case-insensitive "false"; any other value keeps it on,
        // and only "compact" selects the compact format.
        if (config.Options?.TryGetValue("showTotal", out var showTotalStr) == true)
            showTotal = !showTotalStr.Equals("false", System.StringComparison.OrdinalIgnoreCase);
        bool compactFormat = config.Options?.TryGetValue("format", out var fmtStr) == true
            && fmtStr.Equals("compact", System.StringComparison.OrdinalIgnoreCase);

        // Build display string
        string displayText;
        // A position of zero or below shows "--". Position 5 of 12 gives "05/12" in compact form
        // and "P5/12" otherwise; a car count of zero or below drops the total.
        if (position <= 0)
        {
            displayText = "--";
        }
        else if (compactFormat)
        {
            // "05/12" or "05"
            displayText = showTotal && totalCars > 0 ? $"{position:00}/{totalCars:00}" : $"{position:00}";
        }
        else
        {
            displayText = showTotal && totalCars > 0 ? $"P{position}/{totalCars}" : $"P{position}";
        }

        SKColor? valueColor = null;
        // A style foreground colour wins outright; otherwise first place is gold, positions up to
        // 3 use the theme's positive colour, and null leaves the theme default.
        if (style?.ForegroundColor != null)
            valueColor = style.ForegroundColor.Value.ToSkColor();
        else if (position == 1)
            valueColor = SKColors.Gold;
        else if (position <= 3)
            valueColor = theme.PositiveColor.ToSkColor();

        // Label only shown when ShowLabel != false; default label is "POS"
        bool showLabel = style?.ShowLabel ?? true;
        string label = style?.CustomLabel ?? "POS";

        // Per-element font sizes
        float labelMult = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float valueMult = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float labelFontSize = (float)theme.LabelFontSize * labelMult;
        float valueFontSize = (float)theme.BaseFontSize * valueMult;

        // The value is drawn before the label, so the label band, 1.5 times the label font tall,
        // is painted over the top of the value area.
        DashRenderKit.DrawCenteredText(
            canvas,
            displayText,
            contentBounds,
            valueFontSize,
            theme: theme,
            colorOverride: valueColor);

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

    /// <inheritdoc/>
    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.Position);
        hash.Add(telemetry.TotalCars);
        return hash.ToHashCode();
    }
}
