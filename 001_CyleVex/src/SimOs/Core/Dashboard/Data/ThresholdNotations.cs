using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Data;

/// <summary>
/// Pure conversion between a threshold's stored and shown notation.
///
/// Factor: 0–100 ↔ 0–1 is ×100.
/// </summary>
public static class ThresholdNotations
{
    /// <summary>
    /// Decimal places conversions are rounded to. Scaled thresholds are
    /// percent-precision; nine places collapse binary rounding noise from the
    /// scaling factor.
    /// </summary>
    private const int FractionDigits = 9;

    /// <summary>
    /// Stored to shown multiplies by the factor, so a ZeroToOne value of 0.35 shown as
    /// ZeroToOneHundred becomes 35.
    /// </summary>
    public static double ToShown(PropertyMetadata property, double storedValue, ThresholdNotation? shownNotation) =>
        Scale(storedValue, Factor(property, shownNotation));

    /// <summary>
    /// Divides by the same factor as ToShown, so 35 entered as ZeroToOneHundred stores back as 0.35
    /// for a ZeroToOne property.
    /// </summary>
    public static double ToStored(PropertyMetadata property, double shownValue, ThresholdNotation? shownNotation) =>
        Scale(shownValue, 1 / Factor(property, shownNotation));

    /// <summary>
    /// The stored → shown factor. 1 whenever the property stores no notation, the
    /// metadata does not know the property, or the shown notation needs no conversion
    /// (unset or equal).
    /// </summary>
    private static double Factor(PropertyMetadata property, ThresholdNotation? shownNotation) =>
        (property?.StoredNotation, shownNotation) switch
        {
            (ThresholdNotation.Fraction, ThresholdNotation.Percent) => 100,
            (ThresholdNotation.Percent, ThresholdNotation.Fraction) => 0.01,
            _ => 1,
        };

    /// <summary>
    /// A factor of 1 returns the value unrounded, so unconverted thresholds keep full precision;
    /// only scaled values pass through the nine-digit rounding.
    /// </summary>
    private static double Scale(double value, double factor) =>
        factor == 1 ? value : Math.Round(value * factor, FractionDigits);
}
