/*
 * Resizes the per-LED color list of manual RPM bar rules aimed at the RPM role so it matches the
 * wheel's RPM LED count, reporting resized and skipped rule ids. The caller's lookup by wheel key
 * runs at most once. The rule list is copied only on the first change, so an untouched profile
 * comes back as the same instance.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Migration;

public sealed record RpmBarColorListNormalizationResult(
    LedProfile Profile,
    IReadOnlyList<string> ResizedRuleIds,
    IReadOnlyList<string> UnresizedRuleIds);

public static class RpmBarColorListNormalizer
{
    public static RpmBarColorListNormalizationResult Normalize(
        LedProfile profile,
        Func<string, int?> rpmLedCountForWheelKey)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(rpmLedCountForWheelKey);

        IReadOnlyList<ConditionalRule<ILedEffect>> rules =
            profile.Rules ?? Array.Empty<ConditionalRule<ILedEffect>>();

        var resized = new List<string>();
        var unresized = new List<string>();
        int? rpmLedCount = null;
        List<ConditionalRule<ILedEffect>>? changedRules = null;
        for (var i = 0; i < rules.Count; i++)
        {
            ConditionalRule<ILedEffect> rule = rules[i];
            // Skips rules that are not manual RpmBarEffects with gear thresholds and a color list,
            // or that do not target the RPM role.
            if (rule.Then is not RpmBarEffect
                {
                    Mode: RpmBarMode.Manual,
                    GearThresholds: not null,
                    PerLedColors: { } perLedColors,
                } bar
                || rule.Target is not { Kind: RuleTargetKind.ByRole, Role: LedGroupRole.Rpm })
            {
                continue;
            }

            // A null count becomes 0, which disables resizing; rules whose count already matches
            // land in neither list.
            rpmLedCount ??= rpmLedCountForWheelKey(profile.WheelKey) ?? 0;
            if (rpmLedCount is > 0 && perLedColors.Count != rpmLedCount)
            {
                // Rules with ramp positions or a stored authoring state are only reported, not
                // rewritten.
                if (bar.ColorRampPositions is not null
                    || (profile.RuleAuthoringStates?.ContainsKey(rule.Id)
                        ?? false))
                {
                    unresized.Add(rule.Id);
                    continue;
                }

                // Colors copy by index: 3 colors into 5 slots leave slots 3 and 4 as default
                // RgbColor, and 12 into 9 keep the first 9.
                RgbColor[] normalizedColors = new RgbColor[rpmLedCount.Value];
                for (var j = 0; j < normalizedColors.Length
                    && j < perLedColors.Count; j++)
                {
                    normalizedColors[j] = perLedColors[j];
                }

                ILedEffect normalizedThen =
                    LedEffectJsonConverter.PreserveEffectChanges(
                        bar,
                        bar,
                        bar with { PerLedColors = normalizedColors });

                changedRules ??= [.. rules];
                changedRules[i] = rule with { Then = normalizedThen };
                resized.Add(rule.Id);
            }
        }

        if (changedRules is null)
            return new RpmBarColorListNormalizationResult(profile, resized, unresized);

        return new RpmBarColorListNormalizationResult(
            profile with { Rules = changedRules },
            resized,
            unresized);
    }
}
