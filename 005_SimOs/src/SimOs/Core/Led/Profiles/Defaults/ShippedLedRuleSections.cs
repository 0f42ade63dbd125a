/*
 * Adds the two default rule sections to a profile that has none, and files each rule that has no
 * section under one chosen by the rule's source.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;

namespace SimOs.Core.Led.Profiles.Defaults;

public static class ShippedLedRuleSections
{
    public const string OnTrackEffectsId = "on-track-effects";
    public const string DisplayLightingId = "display-lighting";

    public static LedProfile Apply(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Any non-null Sections, even an empty list, returns the profile untouched, so applying
        // twice changes nothing.
        if (profile.Sections is not null) { return profile; }

        // Null rules become an empty list. Rules that already have a SectionId, or whose source
        // maps to no section, are kept unchanged.
        IReadOnlyList<ConditionalRule<ILedEffect>> rules = profile.Rules ?? [];
        return profile with
        {
            Sections =
            [
                new LedRuleSection { Id = OnTrackEffectsId, Name = "On-track effects", Order = 0 },
                new LedRuleSection { Id = DisplayLightingId, Name = "Display lighting", Order = 1 }
            ],
            Rules = [.. rules.Select(rule => rule.SectionId is null && SectionFor(rule.Source) is { } sectionId
                ? rule with { SectionId = sectionId }
                : rule)]
        };
    }

    private static string? SectionFor(RuleSource source) => source switch
    {
        RuleSource.DrivingAlert => OnTrackEffectsId,
        RuleSource.SystemDefault => DisplayLightingId,
        _ => null
    };
}
