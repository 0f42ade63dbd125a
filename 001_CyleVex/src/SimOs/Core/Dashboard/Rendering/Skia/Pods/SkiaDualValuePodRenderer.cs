/*
 * Draws one pod showing two telemetry values joined by a separator, such as "120 / 45". The
 * primary value comes from the active binding and the secondary from the first entry of
 * SecondaryBindings. Each is read only when its field is provided, unit-converted if it is a float
 * or double, and formatted with an option format or the binding's default. The label is a custom
 * label or the two short labels joined by "/". It goes in the header bar when one is shown, or
 * else in a strip over the top of the value. ComputeRenderHash mixes in the raw values and the
 * measurement preferences.
 */
using System;
using System.Linq;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Pods;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

public sealed class SkiaDualValuePodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.DualValue;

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

        // Get primary binding value
        var primaryBinding = GetActiveBinding(config, context);
        object? primaryValue = IsFieldProvided(telemetry, primaryBinding)
            ? GetTelemetryValue(telemetry, primaryBinding) : null;

        // Get secondary binding value from SecondaryBindings
        var secondaryBinding = config.SecondaryBindings?.FirstOrDefault();
        // A missing secondary binding and an unprovided secondary field both leave this null,
        // which later shows as "--".
        object? secondaryValue = secondaryBinding is not null && IsFieldProvided(telemetry, secondaryBinding)
            ? GetTelemetryValue(telemetry, secondaryBinding) : null;

        // Get format strings from config options
        string? primaryFormat = null;
        string? secondaryFormat = null;

        // The "formats" option is a comma list, for example "F1,F0", which gives primary "F1" and
        // secondary "F0". Split always returns at least one part, so a non-empty option always
        // sets primaryFormat.
        if (config.Options?.TryGetValue("formats", out var formats) == true && !string.IsNullOrEmpty(formats))
        {
            var formatParts = formats.Split(',');
            if (formatParts.Length > 0)
                primaryFormat = formatParts[0].Trim();
            if (formatParts.Length > 1)
                secondaryFormat = formatParts[1].Trim();
        }

        // Fall back to default formats
        if (primaryFormat == null)
            primaryFormat = GetFormatString(primaryBinding);

        // Only a null format falls back to the default. An empty part, as in ",F0", leaves
        // primaryFormat as an empty string, which is then used as is.
        if (secondaryBinding != null && secondaryFormat == null)
            secondaryFormat = GetFormatString(secondaryBinding);

        // Convert metric values through the preference-aware pipeline.
        // Only convert numeric values; pass strings through unchanged.
        object? convertedPrimary = primaryValue is float or double
            ? PodUnitDisplay.Resolve(primaryBinding, Convert.ToDouble(primaryValue), context.MeasurementPreferences).Value
            : primaryValue;

        // Values that are not float or double, such as ints or strings, skip unit conversion and
        // keep their source units.
        object? convertedSecondary = secondaryValue is float or double && secondaryBinding != null
            ? PodUnitDisplay.Resolve(secondaryBinding, Convert.ToDouble(secondaryValue), context.MeasurementPreferences).Value
            : secondaryValue;

        // Format values
        var primaryText = FormatValue(convertedPrimary, primaryFormat);
        var secondaryText = convertedSecondary != null
            ? FormatValue(convertedSecondary, secondaryFormat)
            : "--";

        // Build combined display text
        var separator = " / ";
        // The separator is replaced only by a non-empty "separator" option; otherwise it stays " /
        // ".
        if (config.Options?.TryGetValue("separator", out var sep) == true && !string.IsNullOrEmpty(sep))
        {
            separator = sep;
        }

        var combinedValue = primaryText + separator + secondaryText;

        // Label handling - can use CustomLabel or combine both binding labels
        var showLabel = style?.ShowLabel ?? true;
        var showHeaderBar = style?.ShowHeaderBar ?? false;
        // A CustomLabel wins over the combined binding labels, even when it is an empty string,
        // because only null falls through the ?? operator.
        var label = style?.CustomLabel ?? GetCombinedLabel(primaryBinding, secondaryBinding);

        // Compute font sizes: LabelFontSizeMultiplier for label, ValueFontSizeMultiplier for value
        var labelFontMultiplier = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var valueFontMultiplier = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var dualLabelSize = (float)theme.LabelFontSize * labelFontMultiplier;
        var dualValueSize = (float)theme.BaseFontSize * valueFontMultiplier;

        // If ShowHeaderBar is true and ShowLabel is true, draw label in header bar
        if (showHeaderBar && showLabel)
        {
            // The header area is the band between the top of the pod and the top of the value rect
            // that DrawPodBackground returned.
            var headerHeight = valueRect.Top - bounds.Top;
            var headerRect = new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Top + headerHeight);
            var headerFgColor = style?.HeaderForegroundColor?.ToSkColor();

            DashRenderKit.DrawCenteredText(canvas, label, headerRect, dualLabelSize, theme,
                headerFgColor);

            // Don't show label in normal position
            showLabel = false;
        }

        // The value is drawn after the header and before the fallback label strip, which then
        // overlaps its top edge.
        DashRenderKit.DrawCenteredText(canvas, combinedValue, valueRect, dualValueSize, theme, null, false, true);

        // Draw label at TOP — positioned relative to value top (fallback if no header bar)
        if (showLabel)
        {
            var labelRect = new SKRect(valueRect.Left, valueRect.Top, valueRect.Right, valueRect.Top + dualLabelSize * 1.5f);
            DashRenderKit.DrawCenteredText(canvas, label, labelRect, dualLabelSize, theme);
        }
    }

    /// <summary>
    /// Builds the label from up to two short labels; with no secondary binding it returns the
    /// primary short label alone.
    /// </summary>
    private static string GetCombinedLabel(string primaryBinding, string? secondaryBinding)
    {
        var primaryLabel = GetShortLabel(primaryBinding);

        if (secondaryBinding is null)
            return primaryLabel;

        var secondaryLabel = GetShortLabel(secondaryBinding);
        return primaryLabel + "/" + secondaryLabel;
    }

    private static string GetShortLabel(string binding)
    {
        if (DataBindingInfo.Registry.TryGetValue(binding, out var info))
            return info.ShortLabel;

        // A binding that is not in DataBindingInfo.Registry falls back to its first four
        // characters in upper case: "throttle" gives "THRO", "abc" gives "ABC".
        return binding.Length <= 4 ? binding.ToUpperInvariant() : binding[..4].ToUpperInvariant();
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.SimId);

        var primaryBinding = GetActiveBinding(config, context);
        // Values are hashed before unit conversion. A change in MeasurementPreferences is caught
        // by the separate preference entry below.
        hash.Add(GetTelemetryValue(telemetry, primaryBinding));

        var secondaryBinding = config.SecondaryBindings?.FirstOrDefault();
        if (secondaryBinding is not null)
        {
            hash.Add(GetTelemetryValue(telemetry, secondaryBinding));
        }
        hash.Add(context.MeasurementPreferences);

        return hash.ToHashCode();
    }
}
