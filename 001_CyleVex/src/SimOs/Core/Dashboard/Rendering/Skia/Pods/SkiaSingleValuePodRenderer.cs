/*
 * Draws a pod showing one telemetry value as centred text, with an optional label and unit, on top
 * of the shared pod background. RenderPodContent resolves the active binding, reads the value only
 * when the telemetry reports that field as provided, converts float or double values with
 * PodUnitDisplay and the context's measurement preferences, then formats the result. It then lays
 * out a header or inline label, the value and a unit band. ComputeRenderHash adds the raw value,
 * sim id, measurement preferences and the ShowUnit override to the base hash, so a change in any
 * of them changes the hash.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using SimOs.Core.Dashboard.Rendering.Pods;
using SimOs.Core.Dashboard.Rendering.Skia;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Renders single-value pods (e.g., Speed, FuelRemaining, Gear).
/// </summary>
public sealed class SkiaSingleValuePodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.SingleValue;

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
        // If the field is not provided, value stays null, so it skips unit conversion and gets no
        // value-based colour from GetValueColor.
        object? value = SkiaPodRendererBase.IsFieldProvided(telemetry, binding) ? SkiaPodRendererBase.GetTelemetryValue(telemetry, binding) : null;
        var format = SkiaPodRendererBase.GetFormatString(binding);
        // Only float and double values go through PodUnitDisplay.Resolve; ints, strings and null
        // reach FormatValue unchanged. The unit line below makes the same Resolve call, so value
        // and unit come from one conversion.
        var displayValue = SkiaPodRendererBase.FormatValue((value is float or double) ? SimOs.Core.Dashboard.Rendering.Pods.PodUnitDisplay.Resolve(binding, Convert.ToDouble(value), context.MeasurementPreferences).Value : value, format);
        var label = SkiaPodRendererBase.GetLabel(config, binding);
        // The label is shown unless ShowLabel is explicitly false, including when overrides is
        // null, while the header bar needs an explicit true.
        bool showLabel = overrides?.ShowLabel != false;
        bool showHeaderBar = overrides?.ShowHeaderBar == true;
        // A converted value takes the unit it was converted to; other values keep the binding's own.
        var unit = overrides?.ShowUnit == false ? "" : (value is float or double) ? SimOs.Core.Dashboard.Rendering.Pods.PodUnitDisplay.Resolve(binding, Convert.ToDouble(value), context.MeasurementPreferences).Unit : SkiaPodRendererBase.GetUnit(binding);

        // Each per-element multiplier falls back to the shared FontSizeMultiplier and then to 1;
        // for example, no ValueFontSizeMultiplier, FontSizeMultiplier 1.5 and BaseFontSize 20 give
        // a 30 value font.
        var labelMultiplier = (float)(overrides?.LabelFontSizeMultiplier ?? overrides?.FontSizeMultiplier ?? 1.0);
        var valueMultiplier = (float)(overrides?.ValueFontSizeMultiplier ?? overrides?.FontSizeMultiplier ?? 1.0);

        float labelFontSize = (float)theme.LabelFontSize * labelMultiplier;
        float valueFontSize = (float)theme.BaseFontSize * valueMultiplier;

        var valueColor = GetValueColor(value, binding, theme, overrides);

        // Header label (top of pod)
        if (showHeaderBar && showLabel)
        {
            // The header occupies the strip between the outer bounds' top and the top of the
            // content area returned by DrawPodBackground.
            var labelHeaderBounds = new SKRect(bounds.Left, bounds.Top, bounds.Right, contentBounds.Top);
            // We use default foreground if not overridden
            var headerColor = overrides?.HeaderForegroundColor?.ToSkColor();
            DashRenderKit.DrawCenteredText(canvas, label, labelHeaderBounds, labelFontSize, theme, headerColor, isLabel: true);
            // Clearing the flag stops the label from being drawn a second time inside the content
            // area.
            showLabel = false;
        }

        // Main value text in the middle
        DashRenderKit.DrawCenteredText(canvas, displayValue, contentBounds, valueFontSize, theme, valueColor);

        // Label inside the content area when no header bar is shown
        if (showLabel)
        {
            // The inline label band is 1.5 label-font heights tall from the content top, for
            // example 18 pixels at LabelFontSize 12, and overlaps the value rectangle, which spans
            // the whole content area.
            var labelBounds = new SKRect(
                contentBounds.Left,
                contentBounds.Top,
                contentBounds.Right,
                contentBounds.Top + labelFontSize * 1.5f);
            DashRenderKit.DrawCenteredText(canvas, label, labelBounds, labelFontSize, theme, null, isLabel: true);
        }

        // Unit in a label-height band at the bottom of the content area, mirroring the label.
        if (!string.IsNullOrEmpty(unit))
        {
            // The unit band mirrors the label band at the bottom, 1.5 label-font heights up from
            // contentBounds.Bottom.
            var unitBounds = new SKRect(contentBounds.Left, contentBounds.Bottom - labelFontSize * 1.5f, contentBounds.Right, contentBounds.Bottom);
            DashRenderKit.DrawCenteredText(canvas, unit, unitBounds, labelFontSize, theme, null, isLabel: true);
        }
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.SimId);

        var binding = SkiaPodRendererBase.GetActiveBinding(config, context);
        // The raw value is hashed before conversion and formatting; because MeasurementPreferences
        // is hashed as well, a preference change alters the hash even when the value is unchanged.
        var value = SkiaPodRendererBase.GetTelemetryValue(telemetry, binding);
        hash.Add(value);
        hash.Add(context.MeasurementPreferences);
        hash.Add(config.StyleOverrides?.ShowUnit);
        return hash.ToHashCode();
    }

    private static SKColor? GetValueColor(object? value, string binding, DashboardTheme theme, PodStyleOverrides? overrides)
    {
        // Custom color override first
        if (overrides != null && overrides.ForegroundColor.HasValue)
        {
            return overrides.ForegroundColor.Value.ToSkColor();
        }

        // Only a float value and the exact "FuelDelta" binding get sign-based colouring: 0.3 gives
        // PositiveColor, -0.3 NegativeColor, and 0 the theme foreground; a double or any other
        // binding falls through to null.
        if (value is float f)
        {
            // Color based on value (e.g. fuel level, fuel delta)
            if (binding.Equals("FuelDelta", StringComparison.Ordinal))
            {
                if (f > 0) return theme.PositiveColor.ToSkColor();
                if (f < 0) return theme.NegativeColor.ToSkColor();
                return theme.ForegroundColor.ToSkColor();
            }
        }

        return null; // Use default theme foreground
    }
}
