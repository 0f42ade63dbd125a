using SimOs.Models;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Converts rule thresholds between their canonical stored value and the
/// operator's chosen display units via <see cref="MeasurementUnitConverter"/>.
///
/// The conversion dimension comes from <see cref="PropertyMetadata.Dimension"/>
/// (derived from the property's unit label). A
/// <see cref="PropertyMetadata.IsDisplayScaled"/> property is shown unconverted
/// and without a unit label. Uses plain doubles + strings so no
/// CyleVex.Display.* reference is needed.
/// </summary>
public static class RuleThresholdDisplay
{
    /// <summary>
    /// Canonical threshold for a property, in its display unit, plus that unit's
    /// label. A missing dimension/property yields the value unchanged with the
    /// property's own unit label, if any.
    /// </summary>
    public static (double? DisplayThreshold, string? UnitLabel) ToDisplay(
        PropertyMetadata? property, double? canonicalThreshold, MeasurementPreferences preferences)
    {
        // A scaled property skips unit conversion and returns no label, even if its Unit maps to a
        // dimension.
        if (property is not null && property.IsDisplayScaled)
            return (canonicalThreshold, null);

        // An unknown unit label or a null property returns the value as stored, together with the
        // property's own label.
        if (property?.Dimension is not { } dimension)
            return (canonicalThreshold, property?.Unit);

        // A null threshold still returns the display unit label, so an empty field can show its
        // unit.
        double? display = canonicalThreshold is { } canonical
            ? MeasurementUnitConverter.ToDisplay(dimension, canonical, preferences)
            : null;
        string? label = MeasurementUnitConverter.Label(
            MeasurementUnitConverter.DisplayUnit(dimension, preferences));
        return (display, label);
    }

    /// <summary>
    /// Inverse: a threshold the operator authored in the property's current display
    /// unit converted back to canonical. A missing value/dimension/property yields
    /// the value unchanged.
    /// </summary>
    public static double? ToCanonical(
        PropertyMetadata? property, double? displayThreshold, MeasurementPreferences preferences)
    {
        // As in ToDisplay, a scaled property is returned unconverted, even if its Unit maps to a
        // dimension.
        if (displayThreshold is not { } display)
            return displayThreshold;
        if (property is not null && property.IsDisplayScaled)
            return displayThreshold;
        if (property?.Dimension is not { } dimension)
            return displayThreshold;
        return MeasurementUnitConverter.ToCanonical(dimension, display, preferences);
    }
}
