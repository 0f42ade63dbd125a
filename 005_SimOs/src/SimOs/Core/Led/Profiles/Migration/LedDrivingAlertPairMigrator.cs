/*
 * Collapses separate driving-alert rules for the parts of one alert, such as left, right and car
 * icon, into a single rule per alert family, but only when those rules are interchangeable apart
 * from where they light. Merge tries each entry of a fixed family table on a copied rule list. For
 * each family, TryMergeFamily collects the member rules that exist, checks that they target plain
 * groups, and uses TryReadShape to confirm their effects reduce to one colour and flash period. It
 * then requires equal display settings and conditions before building one rule over the union of
 * their groups. The merged rule copies the first member found and takes its place in the list.
 */
using System.Text.Json;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Migration;

public static class LedDrivingAlertPairMigrator
{
    /// <summary>
    /// Each family's Id becomes the merged rule's id, and MemberIds are looked up in this listed
    /// order, so the first member present acts as the reference.
    /// </summary>
    private static readonly AlertFamily[] Families =
    [
        new(
            "driving-alert-abs-active",
            "ABS active",
            [
                "driving-alert-abs-left",
                "driving-alert-abs-right",
                "driving-alert-abs-car-icon",
            ]),
        new(
            "driving-alert-traction-control-active",
            "Traction control active",
            [
                "driving-alert-traction-control-left",
                "driving-alert-traction-control-right",
                "driving-alert-traction-control-car-icon",
            ]),
        new(
            "driving-alert-drs-available",
            "DRS available",
            [
                "driving-alert-drs-available-left",
                "driving-alert-drs-available-right",
            ]),
        new(
            "driving-alert-drs-active",
            "DRS active",
            [
                "driving-alert-drs-active-left",
                "driving-alert-drs-active-right",
            ]),
    ];

    public static LedProfile Merge(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Edits go to a copy so the caller's list is never mutated; a null rule list is treated as
        // empty.
        var rules = (profile.Rules ?? []).ToList();
        var changed = false;

        foreach (var family in Families)
        {
            // The |= keeps looping, so every family is attempted even after an earlier one merged.
            changed |= TryMergeFamily(profile, rules, family);
        }

        // When no family merged, the same instance comes back, letting callers detect "no change"
        // by reference.
        return changed ? profile with { Rules = rules } : profile;
    }

    private static bool TryMergeFamily(
        LedProfile profile,
        List<ConditionalRule<ILedEffect>> rules,
        AlertFamily family)
    {
        // If a rule already carries the family id, the family is skipped, so running the migration
        // again adds nothing.
        if (rules.Any(rule => string.Equals(rule.Id, family.Id, StringComparison.Ordinal)))
        {
            return false;
        }

        // Ids with no matching DrivingAlert rule yield null and are dropped by OfType; e.g. if
        // only the DRS-available left rule exists, there is one member and nothing merges.
        var members = family.MemberIds
            .Select(memberId => rules.FirstOrDefault(rule =>
                rule.Source == RuleSource.DrivingAlert &&
                string.Equals(rule.Id, memberId, StringComparison.Ordinal)))
            .OfType<ConditionalRule<ILedEffect>>()
            .ToList();
        // Members that have authoring state are left untouched.
        if (members.Count < 2 || members.Any(member => profile.RuleAuthoringStates?.ContainsKey(member.Id) == true))
        {
            return false;
        }

        var shapes = new List<MemberShape>(members.Count);
        foreach (var member in members)
        {
            if (member.Target.Kind != RuleTargetKind.Group ||
                member.Target.Lights is not null ||
                !TryReadShape(member.Then, out var shape))
            {
                return false;
            }

            shapes.Add(shape);
        }

        var reference = members[0];
        // Conditions are compared through their serialized JSON text instead of object equality.
        var referenceWhen = Serialize(reference.When);
        for (var index = 1; index < members.Count; index++)
        {
            var member = members[index];
            var shape = shapes[index];
            // Any single difference from the first member in colour, flash period, priority,
            // enabled flag, co-display or timing aborts the merge and keeps the rules separate.
            if (!shape.Color.Equals(shapes[0].Color) ||
                shape.FlashPeriodMs != shapes[0].FlashPeriodMs ||
                member.Priority != reference.Priority ||
                member.IsEnabled != reference.IsEnabled ||
                member.AllowCoDisplay != reference.AllowCoDisplay ||
                member.MaxDisplayMs != reference.MaxDisplayMs ||
                member.RedisplayAfterMs != reference.RedisplayAfterMs ||
                !string.Equals(Serialize(member.When), referenceWhen, StringComparison.Ordinal))
            {
                return false;
            }
        }

        var groups = new List<string>();
        var lights = new Dictionary<string, PlacementLight>(StringComparer.Ordinal);
        // Group ids are gathered in member order; a group claimed by two members aborts, since one
        // group can hold only one placement.
        for (var index = 0; index < members.Count; index++)
        {
            foreach (var groupId in members[index].Target.Ids)
            {
                if (groups.Contains(groupId, StringComparer.Ordinal))
                {
                    return false;
                }

                groups.Add(groupId);
                // Whole-group members add no entry; e.g. left on group "a" as FirstLed plus right
                // on "b" as Whole gives lights {a: FirstLed}.
                if (shapes[index].Light != PlacementLight.Whole)
                {
                    lights[groupId] = shapes[index].Light;
                }
            }
        }

        // A positive period produces a flash with a default off colour; null or non-positive
        // produces a solid colour.
        ILedEffect replacement = shapes[0].FlashPeriodMs is > 0
            ? new FlashEffect
            {
                OnColor = shapes[0].Color,
                OffColor = default,
                PeriodMs = shapes[0].FlashPeriodMs.Value,
            }
            : new SolidColorEffect { Color = shapes[0].Color };

        var merged = reference with
        {
            Id = family.Id,
            Name = family.Name,
            Then = replacement,
            Target = RuleTarget.Groups(groups) with { Lights = lights.Count == 0 ? null : lights },
        };

        // The index is taken before removal; removing earlier members can shrink the list below
        // it, so Math.Min clamps. E.g. [L, x, R]: with reference L at 0, the result is [merged,
        // x].
        var insertionIndex = rules.IndexOf(reference);
        rules.RemoveAll(rule => members.Contains(rule));
        rules.Insert(Math.Min(insertionIndex, rules.Count), merged);
        return true;
    }

    /// <summary>
    /// A shape is the colour, the optional flash period and the LED placement that a member
    /// contributes; unsupported effects return false.
    /// </summary>
    private static bool TryReadShape(ILedEffect effect, out MemberShape shape)
    {
        switch (effect)
        {
            case SolidColorEffect solid:
                shape = new MemberShape(solid.Color, null, PlacementLight.Whole);
                return true;
            // Only flashes whose off colour is black (R, G and B all zero) qualify.
            case FlashEffect { OffColor: { R: 0, G: 0, B: 0 } } flash:
                shape = new MemberShape(flash.OnColor, flash.PeriodMs, PlacementLight.Whole);
                return true;
            // Only a single-colour per-LED effect at a recognised position qualifies; a
            // non-positive flash period becomes null so it compares equal to a solid member.
            case PerLedColorsEffect { Colors: { Count: 1 } colors } perLed
                when ToLight(perLed) is { } light:
                shape = new MemberShape(
                    colors[0],
                    perLed.FlashPeriodMs is > 0 ? perLed.FlashPeriodMs : null,
                    light);
                return true;
        }

        shape = default;
        return false;
    }

    /// <summary>
    /// Only offset 0 or 1 from the start, or offset 0 from the end, map to a placement; anything
    /// else yields null and the member is rejected.
    /// </summary>
    private static PlacementLight? ToLight(PerLedColorsEffect effect) =>
        effect.Anchor == LedAnchor.Start && effect.Offset == 0 ? PlacementLight.FirstLed :
        effect.Anchor == LedAnchor.Start && effect.Offset == 1 ? PlacementLight.SecondLed :
        effect.Anchor == LedAnchor.End && effect.Offset == 0 ? PlacementLight.LastLed :
        null;

    private static string Serialize(ConditionExpression expression) =>
        JsonSerializer.Serialize(expression, LedProfileSerializerOptions.Default);

    private sealed record AlertFamily(string Id, string Name, IReadOnlyList<string> MemberIds);

    private readonly record struct MemberShape(RgbColor Color, int? FlashPeriodMs, PlacementLight Light);
}
