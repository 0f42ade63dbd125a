using System.Text.Json;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models.Enums;

namespace SimOs.Core.Led.Profiles;

/// <summary>
/// Reconciles a loaded default profile against the shipped default profile for that wheel (7c).
///
/// 7c-era builds persisted the shipped default with its driving alerts as whole-device rules.
/// When a profile still looks like a shipped default, its non-alert rules and base state match
/// the freshly built shipped default, and its alerts are exactly the untouched legacy
/// whole-device set, the shipped rules and base state are written back over it. Any other
/// difference is treated as user content and the profile is left alone.
/// </summary>
public static class DefaultProfileReconciler
{
    /// <summary>Driving alerts 7c-era builds persisted as whole-device rules. Load-time migration
    /// only — this set is final; new alert default rules must not be added here, or a user-graft
    /// default could then be wiped.</summary>
    private static readonly HashSet<string> LegacyDrivingAlertIds = new(StringComparer.Ordinal)
    {
        "driving-alert-spotter",
        "driving-alert-yellow-flag",
        "driving-alert-blue-flag",
        "driving-alert-pit-limiter",
        "driving-alert-abs",
        "driving-alert-traction-control",
        "driving-alert-low-fuel",
        "driving-alert-drs",
    };

    /// <param name="profile">Profile loaded from disk, or freshly derived.</param>
    /// <param name="builder">Builder for the shipped profile of the currently configured wheel.</param>
    /// <param name="ledMaps">Registry to resolve the wheel's LED map (missing map → no reconcile).</param>
    /// <returns>The input when reconciliation does not apply; otherwise the input carrying the
    /// shipped rules and base state, keeping its own sections when present.</returns>
    public static LedProfile Reconcile(LedProfile profile, IDefaultProfileBuilder builder, LedMapRegistry ledMaps)
    {
        // This cheap identity check comes first, so user-created profiles never reach the map
        // lookup or the builder.
        if (!LooksLikeShippedDefault(profile))
        {
            return profile;
        }

        if (ledMaps.TryGetLedMap(profile.WheelKey) is not { } map)
        {
            return profile;
        }

        // Rebuilding the shipped default for the same wheel and map gives the reference shape that
        // the stored profile is compared against.
        var fresh = builder.Build(profile.WheelKey, map);

        // Any difference outside the alert rules, base state included, counts as user content and
        // ends reconciliation here.
        if (!Canonical(NonAlertRules(profile), profile.BaseState)
                .Equals(Canonical(NonAlertRules(fresh), fresh.BaseState), StringComparison.Ordinal))
        {
            return profile; // user authored beyond the driving-alert set (incl. base state)
        }

        // Alerts are compared without base state because base state was already matched above.
        if (Canonical(AlertRules(profile), baseState: null)
                .Equals(Canonical(AlertRules(fresh), baseState: null), StringComparison.Ordinal))
        {
            return profile; // already in the shipped shape
        }

        // 7c migration only: whole-device driving alerts graft onto the shipped default shape.
        // Every alert must be one 7c builds shipped; anything else — including a user graft
        // alongside migrated alerts — is left alone.
        if (IsUntouchedLegacyWholeDeviceShape(profile))
        {
            // Existing sections are kept when present; the fresh sections are used only when the
            // stored profile has none.
            return profile with { Rules = fresh.Rules, BaseState = fresh.BaseState, Sections = profile.Sections ?? fresh.Sections };
        }
        return profile;
    }

    /// <summary>
    /// Broad shipped-default match by install identity (author + name prefix).
    /// </summary>
    internal static bool LooksLikeShippedDefault(LedProfile profile) =>
        string.Equals(profile.Author, "Talneria Sim Industries", StringComparison.Ordinal) &&
        profile.Name.StartsWith("Default", StringComparison.Ordinal);

    /// <summary>
    /// A driving default in the 7c whole-device shape: as many alert rules as the 7c shipped set,
    /// every id one 7c shipped, every one targeting the whole device. A by-kind alert check would
    /// forgive a single grafted alert alongside the legacy whole-device alerts and the migration
    /// would silently drop it.
    /// </summary>
    private static bool IsUntouchedLegacyWholeDeviceShape(LedProfile profile)
    {
        // The count must equal the legacy set size and every id must belong to the set. Since the
        // ids are unique in the set, a profile with one alert missing and one foreign alert added
        // still fails.
        var alerts = AlertRules(profile).ToArray();
        if (alerts.Length != LegacyDrivingAlertIds.Count ||
            alerts.Any(rule => !LegacyDrivingAlertIds.Contains(rule.Id)))
        {
            return false;
        }

        // A single legacy alert retargeted to a group marks the profile as edited, so it is left
        // alone.
        return alerts.All(rule => rule.Target.Kind == RuleTargetKind.WholeDevice);
    }

    private static IEnumerable<ConditionalRule<ILedEffect>> NonAlertRules(LedProfile profile) =>
        profile.Rules.Where(r => r.Source != RuleSource.DrivingAlert).OrderBy(r => r.Id, StringComparer.Ordinal);

    private static IEnumerable<ConditionalRule<ILedEffect>> AlertRules(LedProfile profile) =>
        profile.Rules.Where(r => r.Source == RuleSource.DrivingAlert).OrderBy(r => r.Id, StringComparer.Ordinal);

    /// <summary>
    /// Order-insensitive fully-canonical form: rules plus base state (base state included so
    /// baseline/rest edits count as user content), sectionIds stripped before comparison.
    /// </summary>
    private static string Canonical(IEnumerable<ConditionalRule<ILedEffect>> rules, IReadOnlyDictionary<string, LedGroupState>? baseState)
    {
        // SectionId is cleared so that only moving a rule between sections does not count as a
        // user edit.
        var normalized = rules.Select(rule => rule with { SectionId = null }).ToArray();
        var rulesText = JsonSerializer.Serialize(normalized, LedProfileSerializerOptions.Default);
        if (baseState is null)
        {
            return rulesText;
        }

        // Base state keys are sorted so that dictionary ordering cannot make two equal states
        // serialize differently.
        var sortedState = baseState
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The separator keeps the rules text and the state text apart within the single compared
        // string.
        return rulesText + "|" + JsonSerializer.Serialize(sortedState, LedProfileSerializerOptions.Default);
    }
}
