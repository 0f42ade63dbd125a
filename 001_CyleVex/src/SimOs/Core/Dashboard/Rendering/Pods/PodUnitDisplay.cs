/*
 * Turns a raw telemetry value into the number and unit label shown on a pod. Values whose binding
 * is registered with a measurement dimension are converted to the display unit chosen by the
 * measurement preferences. Speeds go through their own path: the game's speed is normalised to
 * km/h first, then converted to an explicitly requested unit or to the preferred one.
 */
using System;
using SimOs.Core.Dashboard.Models;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Rendering.Pods;

public static class PodUnitDisplay
{
    public static (double Value, string Unit) Resolve(string binding, double canonicalValue, MeasurementPreferences preferences)
    {
        if (DataBindingInfo.Registry.TryGetValue(binding, out var info) && info.Dimension.HasValue)
        {
            var dimension = info.Dimension.Value;
            return (
                MeasurementUnitConverter.ToDisplay(dimension, canonicalValue, preferences),
                MeasurementUnitConverter.Label(MeasurementUnitConverter.DisplayUnit(dimension, preferences)));
        }

        // Reached when the binding has no registry entry or the entry has no dimension. The value
        // passes through unchanged, and the unit is null when the binding is not registered at
        // all.
        return (canonicalValue, info?.Unit);
    }

    public static (double Value, string Unit) ResolveSpeed(
        string? speedUnitSourceOption,
        double gameSpeed,
        string? gameUnitLabel,
        MeasurementPreferences preferences)
    {
        // The "game" option, matched case-insensitively, skips conversion and shows the game's own
        // value and label, with km/h as the label when the game gives none.
        if (string.Equals(speedUnitSourceOption, "game", StringComparison.OrdinalIgnoreCase))
            return (gameSpeed, gameUnitLabel ?? "km/h");

        var gameUnit = ParseSpeedUnit(gameUnitLabel);
        var canonicalKmh = MeasurementUnitConverter.Convert(gameSpeed, gameUnit, MeasurementUnit.KilometersPerHour);
        var unit = ParseExplicitSpeedUnit(speedUnitSourceOption) ?? MeasurementUnitConverter.DisplayUnit(MeasurementDimension.Speed, preferences);
        return (
            MeasurementUnitConverter.Convert(canonicalKmh, MeasurementUnit.KilometersPerHour, unit),
            MeasurementUnitConverter.Label(unit));
    }

    /// <summary>
    /// Only "mph", ignoring case and surrounding spaces, counts as miles per hour. Any other label,
    /// including null, is taken to be km/h.
    /// </summary>
    private static MeasurementUnit ParseSpeedUnit(string? label)
        => label?.Trim().ToLowerInvariant() == "mph"
            ? MeasurementUnit.MilesPerHour
            : MeasurementUnit.KilometersPerHour;

    /// <summary>
    /// A value of " KMH " maps to km/h. An unrecognised value such as "knots", or null, returns
    /// null, so the preference decides the unit instead.
    /// </summary>
    private static MeasurementUnit? ParseExplicitSpeedUnit(string? option)
        => option?.Trim().ToLowerInvariant() switch {
            "kph" or "km/h" or "kmh" => MeasurementUnit.KilometersPerHour,
            "mph" => MeasurementUnit.MilesPerHour,
            _ => null,
        };
}
