using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Serialization;
using System.Text.Json;
namespace SimOs.Core.Led.Profiles.Defaults
{
    /// <summary>
    /// Classifies the shipped LED rules while leaving loaded-profile persistence untouched.
    /// User-defined rules keep their present save/delete behavior; the shipped registry only
    /// drives shipped-row restrictions and reset-to-default restoration.
    /// </summary>
    public static class BuiltInLedRules
    {
        /// <summary>
        /// Only user rules are always deletable; shipped system defaults and driving alerts never
        /// are, and any other source is deletable unless its effect is a matrix glyph.
        /// </summary>
        public static bool CanDelete(RuleSource source, ILedEffect effect)
            => source switch
            {
                RuleSource.User => true,
                RuleSource.SystemDefault => false,
                RuleSource.DrivingAlert => false,
                _ => effect is not MatrixGlyphEffect
            };

        /// <summary>
        /// Maps each shipped rule id to its rule, using ordinal (case-sensitive) ids. When the
        /// builder emits the same id twice, the first rule wins instead of ToDictionary throwing.
        /// </summary>
        public static IReadOnlyDictionary<string, ConditionalRule<ILedEffect>> BuildShippedRules(
            IDefaultProfileBuilder builder,
            LedMap map)
        {
            ArgumentNullException.ThrowIfNull(builder);

            // A map with a null Id is built under an empty key; the map itself is not null-checked
            // here.
            return builder.Build(map.Id ?? string.Empty, map)
                .Rules
                .GroupBy(rule => rule.Id, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.Ordinal);
        }

        /// <summary>
        /// Compares the JSON form of both rules after normalizing section and enabled state, so
        /// moving or toggling a shipped rule does not count as an edit.
        /// </summary>
        public static bool IsEdited(ConditionalRule<ILedEffect> rule, ConditionalRule<ILedEffect> shipped)
        {
            ArgumentNullException.ThrowIfNull(rule);
            ArgumentNullException.ThrowIfNull(shipped);
            return !string.Equals(
                Comparable(rule),
                Comparable(shipped),
                StringComparison.Ordinal);
        }

        public static ConditionalRule<ILedEffect> ResetToDefault(
            ConditionalRule<ILedEffect> rule,
            ConditionalRule<ILedEffect> shipped)
        {
            ArgumentNullException.ThrowIfNull(rule);
            ArgumentNullException.ThrowIfNull(shipped);
            // Restores the shipped content but keeps the user's section and enabled flag, matching
            // what IsEdited ignores.
            return shipped with { SectionId = rule.SectionId, IsEnabled = rule.IsEnabled };
        }

        /// <summary>
        /// Both sides must go through the same serializer options, or identical rules could
        /// serialize differently and read as edited.
        /// </summary>
        private static string Comparable(ConditionalRule<ILedEffect> rule)
            => JsonSerializer.Serialize(
                rule with { SectionId = null, IsEnabled = true },
                LedProfileSerializerOptions.Default);
    }
}
