using System;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-native renderer for GAP (Relative) Display pod.
/// Shows competitor name and gap time, with the name above/left and value below/right.
/// </summary>
public sealed class SkiaGapDisplayPodRenderer : SkiaRetainedPodRendererBase
{
    /// <summary>
    /// Shared by the missing-name, missing-field and zero-gap cases, so all three look the same.
    /// </summary>
    private const string GapPlaceholder = "---";

    public override PodType SupportedType => PodType.GapDisplay;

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

        // Determine layout
        var isHorizontal = config.Options?.TryGetValue("layout", out var layout) == true &&
                          layout.Equals("horizontal", StringComparison.OrdinalIgnoreCase);

        // Determine which driver to show (ahead or behind)
        var activeBinding = GetActiveBinding(config, context);
        // Direction comes from the binding name: any binding containing "Ahead" in any case reads
        // the car in front, everything else the car behind.
        var isAhead = activeBinding.Contains("Ahead", StringComparison.OrdinalIgnoreCase);

        // Get gap value based on direction
        var gap = isAhead ? telemetry.GapAhead : telemetry.GapBehind;
        var driverName = isAhead ? telemetry.AheadDriverName : telemetry.BehindDriverName;

        // Use placeholder if no driver name
        driverName = string.IsNullOrWhiteSpace(driverName) ? GapPlaceholder : driverName;

        // Format gap value:
        // - Field not provided or no gap value → "---"
        // - Gap ahead → "-X.XXX"
        // - Gap behind → "+X.XXX"
        string gapText = IsFieldProvided(telemetry, activeBinding) ? FormatGap(gap, isAhead) : GapPlaceholder;

        // Compute font sizes: LabelFontSizeMultiplier for driver name, ValueFontSizeMultiplier for gap value
        var gapLabelMulti = (float)(style?.LabelFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var gapValueMulti = (float)(style?.ValueFontSizeMultiplier ?? style?.FontSizeMultiplier ?? 1.0);
        var gapLabelSize = (float)theme.LabelFontSize * gapLabelMulti;
        var gapValueSize = (float)theme.BaseFontSize * gapValueMulti;

        // Draw driver name and gap value
        if (isHorizontal)
        {
            var gapValMarginLeft = (float)(style?.ValueMarginLeft ?? 0);
            var gapValMarginRight  = (float)(style?.ValueMarginRight  ?? 0);

            // Horizontal layout: name on left, gap on right, spread across the pod
            var centerY = valueRect.Top + (valueRect.Height - gapValueSize) / 2;

            // Measure actual text widths so name and gap fit side-by-side without overflow.
            var nameW = DashRenderKit.MeasureTextWidth(driverName, theme.PrimaryFontFamily, gapValueSize, bold: true);
            // Both texts are measured at the value size because in horizontal layout the name is
            // drawn at that size too, not at the label size.
            var gapW  = DashRenderKit.MeasureTextWidth(gapText,    theme.PrimaryFontFamily, gapValueSize, true, true);
            var totalW = nameW + gapW;

            // Split the remaining space into three equal gaps.
            var slack = (valueRect.Width - totalW) / 3f;

            // Name block — left-aligned at (left + slack)
            DashRenderKit.DrawText(
                canvas,
                driverName,
                valueRect.Left + slack + gapValMarginLeft,
                centerY,
                gapValueSize,
                theme,
                alignment: SKTextAlign.Left);

            // Gap block — anchored from the right.
            DashRenderKit.DrawText(
                canvas,
                gapText,
                valueRect.Right - slack - gapValMarginRight,
                centerY,
                gapValueSize,
                theme,
                alignment: SKTextAlign.Right);
        }
        else
        {
            // Top margin moves the block down and bottom margin moves it up, so equal margins
            // cancel out.
            var gapValMarginTop    = (float)(style?.ValueMarginTop    ?? 0);
            var gapValMarginBottom = (float)(style?.ValueMarginBottom ?? 0);

            // Vertical layout: name above gap, both centered
            using var nameFont = SkiaRenderCache.CreateFont(theme.SecondaryFontFamily, gapLabelSize, false);
            using var gapFont = SkiaRenderCache.CreateFont(theme.PrimaryFontFamily, gapValueSize, true);

            var nameMetrics = nameFont.Metrics;
            // Line height is descent minus ascent because Skia reports ascent as a negative offset
            // from the baseline.
            var nameHeight = nameMetrics.Descent - nameMetrics.Ascent;
            var gapMetrics = gapFont.Metrics;
            var gapHeight = gapMetrics.Descent - gapMetrics.Ascent;

            var totalContentHeight = nameHeight + gapHeight;
            // Name and gap are stacked as one block centred vertically in the value rect.
            var startY = valueRect.Top + (valueRect.Height - totalContentHeight) / 2 + gapValMarginTop - gapValMarginBottom;

            // Draw name rect at top, gap rect below
            var nameRect = new SKRect(valueRect.Left, startY, valueRect.Right, startY + nameHeight);
            DashRenderKit.DrawCenteredText(canvas, driverName, nameRect, gapLabelSize, theme);

            var gapRect = new SKRect(valueRect.Left, startY + nameHeight, valueRect.Right, startY + nameHeight + gapHeight);
            DashRenderKit.DrawCenteredText(canvas, gapText, gapRect, gapValueSize, theme, null, false, true);
        }
    }

    /// <summary>
    /// Format gap time as a signed value with three decimal places.
    /// </summary>
    private static string FormatGap(TimeSpan gap, bool isAhead)
    {
        // No gap value → "---"
        if (gap == TimeSpan.Zero || gap.TotalSeconds == 0)
        {
            return GapPlaceholder;
        }

        // Format: X.XXX to 3 decimal places
        var seconds = Math.Abs(gap.TotalSeconds);
        // The sign shows direction only; the magnitude is always taken absolute, so ahead gaps
        // read "-1.234" and behind gaps "+1.234".
        var sign = isAhead ? "-" : "+";
        return $"{sign}{seconds:0.000}";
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
        // Gaps are hashed in whole milliseconds, the precision of the three decimals shown.
        hash.Add((int)telemetry.GapAhead.TotalMilliseconds);
        hash.Add((int)telemetry.GapBehind.TotalMilliseconds);
        hash.Add(telemetry.AheadDriverName);
        hash.Add(telemetry.BehindDriverName);
        return hash.ToHashCode();
    }
}
