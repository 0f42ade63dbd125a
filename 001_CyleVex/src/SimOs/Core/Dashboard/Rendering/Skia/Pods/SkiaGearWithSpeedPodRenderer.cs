/*
 * Draws a pod with a large gear in the upper area and a speed row along the bottom 12% of the
 * value rect. The gear is drawn by DashRenderKit.TryDrawGearPath, with centred text as the
 * fallback. The speed number and its unit label are measured and centred together as one row.
 * GetSpeedDisplay gives both the drawn speed text and the value hashed in ComputeRenderHash, so
 * the two share the same conversion and rounding.
 */
using System;
using System.Globalization;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Pods;
using SimOs.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia.Pods;

public sealed class SkiaGearWithSpeedPodRenderer : SkiaRetainedPodRendererBase
{
    public override PodType SupportedType => PodType.GearWithSpeed;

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

        var gear = telemetry.Gear;
        var gearText = GetGearText(gear);
        var (speed, speedUnit) = GetSpeedDisplay(telemetry, context.MeasurementPreferences);

        // With a value rect 200 high, the speed row is 24 and the gear gets 176, minus any
        // margins.
        var speedRowHeight = valueRect.Height * 0.12f;
        var availableHeight = valueRect.Height - speedRowHeight;

        // Gear margins use the value margins first and fall back to the label margins, then to 0.
        var gearMarginTop    = (float)(style?.ValueMarginTop    ?? style?.LabelMarginTop    ?? 0);
        var gearMarginBottom = (float)(style?.ValueMarginBottom ?? style?.LabelMarginBottom ?? 0);

        var gearColor = GetGearColor(gear, theme, style);
        var gearRect = new SKRect(valueRect.Left, valueRect.Top + gearMarginTop, valueRect.Right, valueRect.Top + availableHeight - gearMarginBottom);

        if (!DashRenderKit.TryDrawGearPath(canvas, gearRect, gearText, gearColor, style, fillRatio: 0.95f))
        {
            // The fallback font is sized from availableHeight, not from gearRect, so the top and
            // bottom margins move the gear text but do not shrink it.
            var gearFontSize = MathF.Min(availableHeight * 0.95f, valueRect.Width * 0.9f);

            if (style != null)
            {
                if (style.FontSizeMultiplier.HasValue)
                {
                    gearFontSize *= (float)style.FontSizeMultiplier.Value;
                }
            }

            DashRenderKit.DrawCenteredText(canvas, gearText, gearRect, gearFontSize, theme, gearColor);
        }

        // The number is 65% and the unit 45% of the row height; a 24 px row gives 15.6 and 10.8.
        var speedFontSize = speedRowHeight * 0.65f;
        var unitFontSize = speedRowHeight * 0.45f;

        float speedWidth = DashRenderKit.MeasureTextWidth(speed, theme.PrimaryFontFamily, speedFontSize, bold: true);
        float unitWidth = DashRenderKit.MeasureTextWidth(speedUnit, theme.SecondaryFontFamily, unitFontSize);
        float unitSpacing = 6f;
        float totalWidth = speedWidth + unitSpacing + unitWidth;

        // The start X centres the whole "speed, 6 px gap, unit" group, so the unit is drawn at
        // startX + speedWidth + 6.
        float startX = valueRect.Left + (valueRect.Width - totalWidth) / 2;
        // The baseline sits 15% of the row height below the gear area: 176 + 3.6 for the 200-high
        // example.
        float speedBaselineY = valueRect.Top + availableHeight + speedRowHeight * 0.15f;

        DashRenderKit.DrawText(
            canvas,
            speed,
            startX,
            speedBaselineY,
            speedFontSize,
            theme,
            alignment: SKTextAlign.Left);

        DashRenderKit.DrawText(
            canvas,
            speedUnit,
            startX + speedWidth + unitSpacing,
            speedBaselineY,
            unitFontSize,
            theme,
            null,
            true,
            SKTextAlign.Left);
    }

    protected override int ComputeRenderHash(
        SKRect bounds,
        PodConfiguration config,
        SimOs.Models.TelemetryData telemetry,
        SkiaDashboardRenderContext context)
    {
        var hash = new HashCode();
        hash.Add(base.ComputeRenderHash(bounds, config, telemetry, context));
        hash.Add(telemetry.Gear);
        hash.Add(IsFieldProvided(telemetry, "Speed"));
        // Speed is hashed as its displayed text, after unit conversion and the "0" format, so
        // fractional changes do not redraw.
        hash.Add(GetSpeedDisplay(telemetry, context.MeasurementPreferences).Value);
        hash.Add(telemetry.SpeedUnitOfMeasurement);
        hash.Add(context.MeasurementPreferences.Speed);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Returns the speed text and the unit label. An unprovided field gives "--" with the label of
    /// the display unit set by the preferences. Otherwise PodUnitDisplay.ResolveSpeed converts the
    /// speed from the source unit, and the result is rounded to a whole number, so 123.6 shows as
    /// "124".
    /// </summary>
    internal static (string Value, string Unit) GetSpeedDisplay(
        SimOs.Models.TelemetryData telemetry,
        MeasurementPreferences preferences)
    {
        if (!IsFieldProvided(telemetry, "Speed"))
        {
            return ("--", MeasurementUnitConverter.Label(MeasurementUnitConverter.DisplayUnit(MeasurementDimension.Speed, preferences)));
        }

        var (converted, unit) = PodUnitDisplay.ResolveSpeed(null, telemetry.Speed,
            telemetry.SpeedUnitOfMeasurement, preferences);

        return (converted.ToString("0", CultureInfo.InvariantCulture), unit);
    }
}
