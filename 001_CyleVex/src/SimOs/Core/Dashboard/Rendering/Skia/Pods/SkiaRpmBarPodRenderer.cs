/*
 * Draws a horizontal RPM bar whose fill width and colour follow the ratio of current to maximum
 * RPM, with an optional numeric readout and shift-light dot. RenderPodContent computes the ratio,
 * places the bar in the lower half or the full height, and draws the dark track, the clipped fill,
 * the dot and the text. GetRpmColor maps the ratio to a colour band, and ComputeRenderHash
 * quantises RPM into 100-RPM steps.
 */
using System;
using SkiaSharp;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

/// <summary>
/// Skia-based renderer for RPM bar pod.
/// </summary>
public sealed class SkiaRpmBarPodRenderer : SkiaRetainedPodRendererBase
{
    /// <inheritdoc/>
    public override PodType SupportedType => PodType.RpmBar;

    /// <inheritdoc/>
    protected override void RenderPodContent(SKCanvas canvas, SKRect bounds, PodConfiguration config, TelemetryData telemetry, SkiaDashboardRenderContext context)
    {
        var theme = context.Theme;
        var style = config.StyleOverrides;
        var contentBounds = SkiaPodRendererBase.DrawPodBackground(canvas, bounds, theme, style);

        float rpm = telemetry.Rpm;
        // A MaxRpm of zero or below falls back to 10000 so the division never uses zero; the clamp
        // turns negative or over-limit RPM into an empty or full bar.
        float maxRpm = telemetry.MaxRpm > 0 ? telemetry.MaxRpm : 10000f;
        float rpmPercent = Math.Clamp(rpm / maxRpm, 0f, 1f);

        // Options: showText (bool, default true), showShiftLight (bool)
        bool showText = true;
        bool showShiftLight = false;
        if (config.Options != null)
        {
            // showText stays on unless set to "false", while showShiftLight turns on only for
            // "true", both case-insensitive.
            if (config.Options.TryGetValue("showText", out var showTextStr))
                showText = !showTextStr.Equals("false", StringComparison.OrdinalIgnoreCase);
            if (config.Options.TryGetValue("showShiftLight", out var shiftStr))
                showShiftLight = shiftStr.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        float barPadding = 4f;
        // With text, the bar takes the lower half and sits barPadding above the bottom, leaving
        // the top half for the number; without text it fills the height less padding top and
        // bottom.
        float barHeight = showText ? contentBounds.Height * 0.5f : contentBounds.Height - barPadding * 2;
        float barY = showText ? contentBounds.Top + contentBounds.Height - barHeight - barPadding : contentBounds.Top + barPadding;
        float barLeft = contentBounds.Left + barPadding;
        float barWidth = contentBounds.Width - barPadding * 2;

        float barRadius = (float)(style?.CornerRadius ?? theme.PodCornerRadius);

        var barRect = new SKRect(barLeft, barY, barLeft + barWidth, barY + barHeight);
        // The dark track spans the full width first so the unfilled part stays visible behind the
        // fill.
        DashRenderKit.DrawRoundedRect(canvas, barRect, barRadius,
            SkiaRenderCache.GetFillPaint(new SKColor(40, 40, 40)));

        // Fill bar
        float fillWidth = barWidth * rpmPercent;
        if (fillWidth > 0)
        {
            var fillPaint = SkiaRenderCache.GetFillPaint(GetRpmColor(rpmPercent));

            // A rounded bar clips the fill to the track's rounded shape so a partial fill keeps
            // rounded left corners; Save and Restore limit the clip to this one draw.
            if (barRadius > 0)
            {
                canvas.Save();
                canvas.ClipRoundRect(new SKRoundRect(barRect, barRadius), SKClipOperation.Intersect, antialias: true);
                canvas.DrawRect(new SKRect(barLeft, barY, barLeft + fillWidth, barY + barHeight), fillPaint);
                canvas.Restore();
            }
            else
            {
                canvas.DrawRect(new SKRect(barLeft, barY, barLeft + fillWidth, barY + barHeight), fillPaint);
            }
        }

        // Shift light flash: draw circle on right side when above 95%
        if (showShiftLight && rpmPercent > 0.95f)
        {
            // circleR serves as the dot's diameter, since the drawn radius is half of it. E.g. a
            // 30-pixel bar gives min(24, 20) = 20, a 10-radius dot centred 14 pixels in from the
            // bar's right end.
            float circleR = Math.Min(barHeight * 0.8f, 20f);
            float circleX = barLeft + barWidth - circleR - 4f;
            float circleY = barY + (barHeight - circleR) / 2f;
            var flashPaint = SkiaRenderCache.GetFillPaint(SKColors.Red);
            canvas.DrawCircle(circleX + circleR / 2f, circleY + circleR / 2f, circleR / 2f, flashPaint);
        }

        if (showText)
        {
            float mult = (float)(style?.FontSizeMultiplier ?? 1.0);
            float rpmFontSize = mult * (float)theme.BaseFontSize;
            // RPM is rounded to a whole number with the invariant culture and centred in the top
            // half, while the "RPM" label is right-aligned at the top-right corner.
            string rpmText = rpm.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            DashRenderKit.DrawCenteredText(
                canvas, rpmText,
                new SKRect(contentBounds.Left, contentBounds.Top + barPadding,
                    contentBounds.Right, contentBounds.Top + barPadding + contentBounds.Height * 0.5f),
                rpmFontSize, theme);

            float labelFontSize = (float)theme.LabelFontSize;
            DashRenderKit.DrawText(canvas, "RPM",
                contentBounds.Right - barPadding, contentBounds.Top + barPadding,
                labelFontSize, theme, isLabel: true, alignment: SKTextAlign.Right);
        }
    }

    private static SKColor GetRpmColor(float rpmPercent)
    {
        // Bands are tested from the top down: 0.9 is above 0.85 but not 0.95, so it is orange; 0.7
        // or below is lime green.
        if (rpmPercent > 0.95f) return SKColors.Red;
        if (rpmPercent > 0.85f) return SKColors.Orange;
        if (rpmPercent > 0.7f) return SKColors.Yellow;
        return SKColors.LimeGreen;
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
        // Dividing by 100 and truncating makes 6450 and 6499 RPM hash the same, so this term
        // changes only when RPM crosses a 100 step.
        hash.Add((int)(telemetry.Rpm / 100)); // Quantize for smoothness
        hash.Add((int)(telemetry.MaxRpm / 100));
        return hash.ToHashCode();
    }
}
