using SimOs.Core.Dashboard.Data;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.Controls.Designer
{
    /// <summary>
    /// Parenthesized unit suffix rendered next to an editable alert-threshold
    /// entry. The default is the same string returned by
    /// <see cref="RuleThresholdDisplay.ToDisplay"/> for user-selected
    /// measurement preferences.
    /// </summary>
    public static class RuleThresholdUnitLabel
    {
        /// <summary>
        /// Returns the parenthesized unit suffix for a designer threshold
        /// editor. Fraction-scaled properties (0..1 data) use the
        /// fraction-scale string instead of the measurement-preference label
        /// returned by <see cref="RuleThresholdDisplay.ToDisplay"/>.
        /// </summary>
        public static string For(PropertyMetadata property, MeasurementPreferences preferences)
        {
            // A null property also takes the preference label path, so ToDisplay receives null.
            if (property is null || !property.IsDisplayScaled)
            {
                return SimOs.Core.Dashboard.Data.RuleThresholdDisplay.ToDisplay(property, null, preferences).UnitLabel;
            }

            // Fraction-scaled data is 0..1, so the measurement-preference unit does not apply.
            return CommonStrings.RuleThreshold_FractionScale;
        }
    }
}
