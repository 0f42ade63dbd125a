/*
 * Converts simulation values between their canonical units and the units a user prefers for
 * display. DisplayUnit picks the target unit for a dimension from MeasurementPreferences, falling
 * back to the canonical unit when a preference belongs to another dimension. ToDisplay and
 * ToCanonical then route through Convert in opposite directions, so a value round-trips under the
 * same preferences. DimensionForUnitLabel maps simulation unit labels to dimensions, and Label
 * gives display symbols. All members are stateless.
 */
using System;

namespace SimOs.Models;

/// <summary>
/// Pure unit conversion. Canonical units: Celsius, Kilometres, Litres, Kilometres per hour, Fraction.
/// </summary>
public static class MeasurementUnitConverter
{
    /// <summary>
    /// Shared by distance and speed, since the per-hour part cancels out: 100 km/h gives about
    /// 62.14 mph.
    /// </summary>
    private const double KilometresPerMile = 1.609344;
    private const double LitresPerUsGallon = 3.785411784;

    /// <summary>
    /// Any unit not in a named pair, including Fraction and Percent, maps to Ratio.
    /// </summary>
    public static MeasurementDimension DimensionOf(MeasurementUnit unit) => unit switch
    {
        MeasurementUnit.Celsius or MeasurementUnit.Fahrenheit => MeasurementDimension.Temperature,
        MeasurementUnit.Kilometres or MeasurementUnit.Miles => MeasurementDimension.Distance,
        MeasurementUnit.Litres or MeasurementUnit.UsGallons => MeasurementDimension.Volume,
        MeasurementUnit.KilometresPerHour or MeasurementUnit.MilesPerHour => MeasurementDimension.Speed,
        _ => MeasurementDimension.Ratio,
    };

    /// <summary>
    /// Resolves a dimension from a simulation unit label. Returns <c>null</c> for units without a dimension (e.g. <c>"rpm"</c>).
    /// </summary>
    public static MeasurementDimension? DimensionForUnitLabel(string unit) => unit switch
    {
        "C" => MeasurementDimension.Temperature,
        "L" => MeasurementDimension.Volume,
        "km/h" => MeasurementDimension.Speed,
        "km" => MeasurementDimension.Distance,
        _ => null,
    };

    public static MeasurementUnit CanonicalUnit(MeasurementDimension dimension) => dimension switch
    {
        MeasurementDimension.Temperature => MeasurementUnit.Celsius,
        MeasurementDimension.Distance => MeasurementUnit.Kilometres,
        MeasurementDimension.Volume => MeasurementUnit.Litres,
        MeasurementDimension.Speed => MeasurementUnit.KilometresPerHour,
        _ => MeasurementUnit.Fraction,
    };

    public static double Convert(double value, MeasurementUnit from, MeasurementUnit to)
    {
        // This identity shortcut also covers Fraction to Fraction and Percent to Percent, which
        // the pair table below does not list.
        if (from == to)
        {
            return value;
        }

        // Only same-dimension pairs are listed, so a mismatched pair such as Celsius to Miles
        // throws; for example, 100 Celsius gives 100*9/5+32 = 212 Fahrenheit.
        return (from, to) switch
        {
            (MeasurementUnit.Celsius, MeasurementUnit.Fahrenheit) => value * 9.0 / 5.0 + 32.0,
            (MeasurementUnit.Fahrenheit, MeasurementUnit.Celsius) => (value - 32.0) * 5.0 / 9.0,
            (MeasurementUnit.Kilometres, MeasurementUnit.Miles) => value / KilometresPerMile,
            (MeasurementUnit.Miles, MeasurementUnit.Kilometres) => value * KilometresPerMile,
            (MeasurementUnit.KilometresPerHour, MeasurementUnit.MilesPerHour) => value / KilometresPerMile,
            (MeasurementUnit.MilesPerHour, MeasurementUnit.KilometresPerHour) => value * KilometresPerMile,
            (MeasurementUnit.Litres, MeasurementUnit.UsGallons) => value / LitresPerUsGallon,
            (MeasurementUnit.UsGallons, MeasurementUnit.Litres) => value * LitresPerUsGallon,
            (MeasurementUnit.Fraction, MeasurementUnit.Percent) => value * 100.0,
            (MeasurementUnit.Percent, MeasurementUnit.Fraction) => value / 100.0,
            _ => throw new ArgumentException($"Cannot convert from {from} to {to}: different dimensions."),
        };
    }

    public static MeasurementUnit DisplayUnit(MeasurementDimension dimension, MeasurementPreferences preferences)
    {
        var chosen = dimension switch
        {
            MeasurementDimension.Temperature => preferences.Temperature,
            MeasurementDimension.Distance => preferences.Distance,
            MeasurementDimension.Volume => preferences.Volume,
            MeasurementDimension.Speed => preferences.Speed,
            _ => MeasurementUnit.Percent,
        };

        // Guards against a mismatched preference: a Distance preference of Celsius has dimension
        // Temperature, so Kilometres is used instead. Ratio always yields Percent.
        return DimensionOf(chosen) == dimension ? chosen : CanonicalUnit(dimension);
    }

    public static double ToDisplay(MeasurementDimension dimension, double canonicalValue, MeasurementPreferences preferences)
    {
        var canonicalUnit = CanonicalUnit(dimension);
        // Example: Temperature with a Fahrenheit preference turns canonical 20 into 68.
        return Convert(canonicalValue, canonicalUnit, DisplayUnit(dimension, preferences));
    }

    public static double ToCanonical(MeasurementDimension dimension, double displayValue, MeasurementPreferences preferences)
    {
        var canonicalUnit = CanonicalUnit(dimension);
        // Inverse of ToDisplay under the same preferences: display 68 with a Fahrenheit preference
        // returns 20 Celsius.
        return Convert(displayValue, DisplayUnit(dimension, preferences), canonicalUnit);
    }

    /// <summary>
    /// Symbols for display; units with no listed symbol, such as Fraction, fall to the default arm.
    /// </summary>
    public static string Label(MeasurementUnit unit) => unit switch
    {
        MeasurementUnit.Celsius => "°C",
        MeasurementUnit.Fahrenheit => "°F",
        MeasurementUnit.Kilometres => "km",
        MeasurementUnit.Miles => "mi",
        MeasurementUnit.Litres => "L",
        MeasurementUnit.UsGallons => "gal",
        MeasurementUnit.KilometresPerHour => "km/h",
        MeasurementUnit.MilesPerHour => "mph",
        MeasurementUnit.Percent => "%",
        _ => string.Empty,
    };
}
