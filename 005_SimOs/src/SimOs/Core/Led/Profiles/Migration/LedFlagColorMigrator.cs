/*
 * Adds default colours for racing flags that a profile's driving-alert flag rule does not yet
 * configure. It finds the rule with id driving-alert-flags whose effect is a flag colour map,
 * copies that map's colour and presentation dictionaries, and fills any catalog flag missing from
 * both from the built-in defaults. When nothing is added, the same profile instance is returned.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led.Profiles.Migration;

public static class LedFlagColorMigrator
{
    public static LedProfile FillMissingFlags(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var rules = (profile.Rules ?? []).ToList();
        var index = rules.FindIndex(rule =>
            rule.Source == RuleSource.DrivingAlert &&
            string.Equals(rule.Id, "driving-alert-flags", StringComparison.Ordinal) &&
            rule.Then is FlagColorMapEffect);
        if (index < 0)
        {
            return profile;
        }

        // The cast cannot fail because the FindIndex predicate already required a
        // FlagColorMapEffect.
        var configured = (FlagColorMapEffect)rules[index].Then;
        var defaults = EssentialDrivingAlertRules.BuildFlagColorMap();
        var colors = new Dictionary<string, SimOs.Models.Data.Commands.Led.RgbColor>(
            configured.FlagColors,
            StringComparer.Ordinal);
        var presentations = configured.FlagPresentations is null
            ? null
            : new Dictionary<string, FlagPresentation>(
                configured.FlagPresentations,
                StringComparer.Ordinal);
        var changed = false;

        foreach (var flag in FlagVisualCatalog.All)
        {
            // A flag counts as configured if it appears in either map, and flags with no default
            // colour are skipped even if a default presentation exists.
            if (!HasKey(configured.FlagColors, flag.Name) &&
                !HasKey(configured.FlagPresentations, flag.Name) &&
                defaults.FlagColors.TryGetValue(flag.Name, out var color))
            {
                colors[flag.Name] = color;
                if (defaults.FlagPresentations?.TryGetValue(flag.Name, out var presentation) == true)
                {
                    // The dictionary is created only when a default presentation is added, so an
                    // absent presentation map otherwise stays null.
                    presentations ??= new Dictionary<string, FlagPresentation>(StringComparer.Ordinal);
                    presentations[flag.Name] = presentation;
                }

                changed = true;
            }
        }

        if (!changed)
        {
            return profile;
        }

        rules[index] = rules[index] with
        {
            Then = configured with { FlagColors = colors, FlagPresentations = presentations },
        };
        return profile with { Rules = rules };
    }

    /// <summary>
    /// Keys are matched case-insensitively, so a configured "Yellow" also blocks adding "yellow".
    /// </summary>
    private static bool HasKey<T>(IReadOnlyDictionary<string, T>? map, string name) =>
        map?.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) == true;
}
