/*
 * Lays out the primary binding and any secondary bindings as a grid of cells, each with a small
 * label band at the top and a large value centred in the cell. RenderPodContent gathers the
 * bindings, per-cell label and format overrides, padding and gaps, computes cell rectangles in
 * row-major order and hands each to RenderCell, which reads, unit-converts and formats the
 * telemetry value. ComputeRenderHash adds the sim, every bound value and the measurement
 * preferences so the retained image is redrawn when a displayed value or unit choice changes.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;
using System.Collections.Generic;
using System.Globalization;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-based renderer for multi-value grid pod (2-6 bindings in a grid).
/// </summary>
public sealed class SkiaMultiValueGridPodRenderer : SkiaRetainedPodRendererBase
{
    /// <inheritdoc/>
    public override PodType SupportedType => PodType.MultiValueGrid;

    /// <inheritdoc/>
    protected override void RenderPodContent(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;
        var contentBounds = SkiaPodRendererBase.DrawPodBackground(canvas, bounds, theme, style);

        // Collect up to 6 bindings
        var bindings = new List<string> { config.DataBinding };
        // The primary binding is always first, so the list has at least one entry and the column
        // count below is never zero; secondaries follow in their configured order.
        if (config.SecondaryBindings != null)
        {
            bindings.AddRange(config.SecondaryBindings);
        }

        // Per-cell custom labels and formats (comma-separated, aligned to primary+secondary order)
        string[]? customLabels = null;
        // Labels are split on commas and matched to bindings by index, so "SPD,,GEAR" gives the
        // second cell an empty label rather than its default; a list shorter than the bindings
        // leaves later cells on their defaults.
        if (config.Options?.TryGetValue("labels", out var labelsStr) == true && !string.IsNullOrEmpty(labelsStr))
            customLabels = labelsStr.Split(',');

        string[]? customFormats = null;
        // Formats are split the same way, so a single format cannot contain a comma; an empty
        // entry falls back to the binding's standard format in RenderCell.
        if (config.Options?.TryGetValue("formats", out var formatsStr) == true && !string.IsNullOrEmpty(formatsStr))
            customFormats = formatsStr.Split(',');

        int count = bindings.Count;

        // Determine grid dimensions
        int columns = count <= 2 ? count : (count <= 4 ? 2 : 3);
        // One or two bindings sit in a single row, three or four use two columns, five or more use
        // three; e.g. five bindings give 3 columns and ceil(5/3) = 2 rows, the last row one cell
        // short.
        int rows = (int)Math.Ceiling((double)count / columns);

        // Calculate cell size with configurable padding
        float padding = (float)(style?.Padding ?? 2);
        // Each side's padding falls back to the shared Padding, which falls back to 2.
        float paddingTop = (float)(style?.PaddingTop ?? padding);
        float paddingBottom = (float)(style?.PaddingBottom ?? padding);
        float paddingLeft = (float)(style?.PaddingLeft ?? padding);
        float paddingRight = (float)(style?.PaddingRight ?? padding);

        // Row/column gaps (from options, default to 0)
        float columnGap = 0;
        float rowGap = 0;
        if (config.Options != null)
        {
            // float.TryParse here uses the invariant culture, so the decimal separator is always a
            // dot; unparseable values keep the 0 gap.
            if (config.Options.TryGetValue("columnGap", out var cg) && float.TryParse(cg, NumberStyles.Float, CultureInfo.InvariantCulture, out var cgVal)) columnGap = cgVal;
            if (config.Options.TryGetValue("rowGap", out var rg) && float.TryParse(rg, NumberStyles.Float, CultureInfo.InvariantCulture, out var rgVal)) rowGap = rgVal;
        }

        var effectiveBounds = new SKRect(
            contentBounds.Left + paddingLeft,
            contentBounds.Top + paddingTop,
            contentBounds.Right - paddingRight,
            contentBounds.Bottom - paddingBottom);

        // Gaps sit only between cells; e.g. 3 columns with a 4-pixel gap remove 8 pixels before
        // dividing, so a 200-wide area gives (200 - 8) / 3 = 64-pixel cells.
        float totalColumnGap = (columns - 1) * columnGap;
        float totalRowGap = (rows - 1) * rowGap;
        float cellWidth = (effectiveBounds.Width - totalColumnGap) / columns;
        float cellHeight = (effectiveBounds.Height - totalRowGap) / rows;

        // Font sizing: LabelFontSizeMultiplier/ValueFontSizeMultiplier with fallback to FontSizeMultiplier
        float labelMult = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float valueMult = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        float labelFontSize = (float)theme.LabelFontSize * labelMult;
        float valueFontSize = (float)theme.BaseFontSize * valueMult;

        // Calculate grid cell positions
        for (int i = 0; i < bindings.Count; i++)
        {
            var binding = bindings[i];
            // Cells fill row by row: index 4 in a 3-column grid lands at column 1 of row 1.
            int col = i % columns;
            int row = i / columns;

            float x = effectiveBounds.Left + col * (cellWidth + columnGap);
            float y = effectiveBounds.Top + row * (cellHeight + rowGap);

            var cellBounds = new SKRect(x, y, x + cellWidth, y + cellHeight);
            // Per-index overrides
            string? cellLabel = customLabels != null && i < customLabels.Length ? customLabels[i].Trim() : null;
            string? cellFormat = customFormats != null && i < customFormats.Length ? customFormats[i].Trim() : null;
            RenderCell(canvas: canvas, 
                bounds: cellBounds, 
                binding: binding, 
                telemetry: telemetry, 
                theme: theme, 
                preferences: context.MeasurementPreferences, 
                labelFontSize: labelFontSize, 
                valueFontSize: valueFontSize, 
                customLabel: cellLabel, 
                customFormat: cellFormat);
        }
    }

    /// <summary>
    /// The value is read only when the telemetry reports the field as provided; otherwise null goes
    /// on to formatting.
    /// </summary>
    private static void RenderCell(
        SKCanvas canvas,
        SKRect bounds,
        string binding,
        TelemetryData telemetry,
        DashboardTheme theme,
        MeasurementPreferences preferences,
        float labelFontSize,
        float valueFontSize,
        string? customLabel = null,
        string? customFormat = null)
    {
        // Per-index label overrides the default short label
        string label = customLabel ?? GetShortLabel(binding);
        object? rawValue = SkiaPodRendererBase.IsFieldProvided(telemetry, binding)
            ? SkiaPodRendererBase.GetTelemetryValue(telemetry, binding)
            : null;

        // Only float and double values go through PodUnitDisplay.Resolve, which converts by
        // binding and measurement preferences; the first item of its result is the displayed
        // number, and other value types are formatted as read.
        object? convertedValue = (rawValue is float or double)
            ? SimOs.Core.Dashboard.Rendering.Pods.PodUnitDisplay.Resolve(
                binding, Convert.ToDouble(rawValue), preferences).Item1
            : rawValue!;

        // Per-index format overrides the standard format string
        string formatString = !string.IsNullOrEmpty(customFormat) ? customFormat : SkiaPodRendererBase.GetFormatString(binding);
        // A non-empty per-cell format replaces the binding's standard format string.
        string valueText = SkiaPodRendererBase.FormatValue(convertedValue, formatString);

        // Label (top, small)
        var labelBounds = new SKRect(
            bounds.Left,
            bounds.Top,
            bounds.Right,
            bounds.Top + labelFontSize * 1.5f);

        // The label band is 1.5 times the label font size tall at the top of the cell, while the
        // value is centred in the full cell rectangle, not just the area below the band.
        DashRenderKit.DrawCenteredText(
            canvas,
            label,
            labelBounds,
            labelFontSize,
            theme: theme,
            colorOverride: null,
            isLabel: true);

        // Value (center, large)
        DashRenderKit.DrawCenteredText(
            canvas,
            valueText,
            bounds,
            valueFontSize,
            theme: theme,
            colorOverride: null);
    }

    private static string GetShortLabel(string binding)
    {
        // Registry entries supply the short label; unknown bindings use their first six characters
        // upper-cased, e.g. "BrakeBias" becomes "BRAKEB".
        if (DataBindingInfo.Registry.TryGetValue(binding, out var info))
        {
            return info.ShortLabel;
        }

        // Fallback: use first 6 chars of binding
        return binding.Length <= 6 ? binding.ToUpperInvariant() : binding.Substring(0, 6).ToUpperInvariant();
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

        // Include all binding values in hash
        hash.Add(SkiaPodRendererBase.GetTelemetryValue(telemetry, config.DataBinding));

        // The hash takes the raw telemetry values, before unit conversion and without the
        // IsFieldProvided check, for the primary and each secondary binding.
        if (config.SecondaryBindings != null)
        {
            foreach (var binding in config.SecondaryBindings)
            {
                hash.Add(SkiaPodRendererBase.GetTelemetryValue(telemetry, binding));
            }
        }

        hash.Add(context.MeasurementPreferences); // Invalidate cache on unit change
        return hash.ToHashCode();
    }
}
