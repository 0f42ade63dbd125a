/*
 * Layers generated UltraLink mode-LED rules onto an LED profile, using the saved lighting
 * preference for each driven encoder. Each encoder must match an Encoder-role group in the LED
 * map. Where every LED of that group resolves to its logical address, the code adds an inactive
 * rule and an active rule, each with per-LED exclusions. Otherwise it falls back to the rules from
 * UltraLinkModeLeds. The source profile is never modified: a changed copy is returned, or the same
 * instance when nothing was added, and IsCurrentlyOverridden relies on that reference identity.
 */
using System.Globalization;
using SimOs.Core.Conditions;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models;
using WheelDevice = SimOs.Models.Wheel;

namespace SimOs.Core.Led.Encoders;

/// <summary>
/// Adds generated rules that light UltraLink encoder mode LEDs from the saved
/// appearance preferences.
/// </summary>
public static class UltraLinkLightingOverlay
{
    private const string RuleName = "UltraLink mode";
    private const string RuleIdPrefix = "ultralink-lighting-encoder-";

    /// <summary>
    /// True only when the encoder passes IsMappedEncoder and each of its group's LED IDs resolves
    /// to the matching logical index.
    /// </summary>
    public static bool CanAddressSegments(LedMap map, UltraLinkDrivenEncoder encoder) =>
        TryGetSegmentIds(map, encoder, out _);

    public static bool IsCurrentlyOverridden(
        LedMap map,
        UltraLinkDrivenEncoder encoder,
        WheelDevice? wheel,
        UltraLinkLightingSnapshot preference)
    {
        // Use a private sentinel rather than relying on name/wheel contents
        // to decide whether the immutable source profile was returned.
        var baseProfile = new LedProfile { Name = string.Empty, WheelKey = string.Empty };
        return !ReferenceEquals(BuildProfile(baseProfile, map, [encoder], wheel, preference), baseProfile);
    }

    /// <summary>
    /// Lays the device's saved lighting over the profile; without a preference service the
    /// lighting counts as enabled with no saved appearances.
    /// </summary>
    public static LedProfile BuildProfile(
        LedProfile baseProfile,
        LedMap map,
        IReadOnlyList<UltraLinkDrivenEncoder> drivenEncoders,
        WheelDevice? wheel,
        Guid preferenceDeviceId,
        UltraLinkLightingPreferenceService? preferences)
    {
        // With no service, or no cached snapshot, the default is enabled with no appearances, so
        // mapped encoders get the default rules.
        var preference = preferences?.GetCachedOrDefault(preferenceDeviceId)
            ?? new UltraLinkLightingSnapshot(
                preferenceDeviceId,
                Enabled: true,
                0,
                0,
                []);
        return BuildProfile(baseProfile, map, drivenEncoders, wheel, preference);
    }

    public static LedProfile BuildProfile(
        LedProfile baseProfile,
        LedMap map,
        IReadOnlyList<UltraLinkDrivenEncoder> drivenEncoders,
        WheelDevice? wheel,
        UltraLinkLightingSnapshot preference)
    {
        ArgumentNullException.ThrowIfNull(baseProfile);
        ArgumentNullException.ThrowIfNull(drivenEncoders);
        ArgumentNullException.ThrowIfNull(preference);

        // Each of these early exits hands back the caller's instance, which IsCurrentlyOverridden
        // reads as "not overridden".
        if (!preference.Enabled || !UltraLinkModeLeds.DrivesModeLeds(wheel) || drivenEncoders.Count == 0)
            return baseProfile;

        // The rules and authoring states are copied so that the base profile's collections are
        // never changed.
        var rules = new List<ConditionalRule<ILedEffect>>(baseProfile.Rules);
        var authoring = baseProfile.RuleAuthoringStates is null
            ? new Dictionary<string, LedRuleAuthoringState>(StringComparer.Ordinal)
            : baseProfile.RuleAuthoringStates.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        foreach (var encoder in drivenEncoders)
        {
            // Encoders with invalid counts or ranges, or with no matching Encoder-role group in
            // the map, get no rules at all.
            if (!IsMappedEncoder(map, encoder)) continue;
            // CurrentMode is one-based. For example, mode 3 of 4 is active at zero-based position
            // 2, and mode 0 or 5 counts as inactive with position -1.
            var modeActive = encoder.CurrentMode >= 1 && encoder.CurrentMode <= encoder.ModeCount;
            var modePosition = modeActive ? encoder.CurrentMode - 1 : -1;
            var hasSavedAppearance = modeActive && preference.Appearances.Any(appearance =>
                appearance.EncoderIndex == encoder.EncoderIndex
                && appearance.ModePosition == modePosition);
            if (!TryGetSegmentIds(map, encoder, out var ledIds))
            {
                // When the LEDs cannot be addressed one by one, a saved appearance for the current
                // mode suppresses the built-in rules instead of being applied.
                if (!hasSavedAppearance)
                    rules.AddRange(UltraLinkModeLeds.BuildRules([modeActive
                        ? encoder
                        : encoder with { CurrentMode = 0 }]));
                continue;
            }

            var appearance = modeActive
                ? preference.GetAppearance(encoder.EncoderIndex, modePosition)
                : new UltraLinkModeAppearance
                {
                    EncoderIndex = encoder.EncoderIndex,
                    ModePosition = -1,
                    Inactive = UltraLinkLightingDefaults.Inactive
                };
            // Inactive at priority 0 covers every LED except the selected one. With selected -1,
            // no LED is excluded, so the whole ring is covered.
            AddSegments(
                appearance.Inactive,
                "inactive",
                0,
                selected: modePosition,
                includeSelected: false);
            if (!modeActive) continue;
            // Active at priority 1 covers only the selected LED and outranks the inactive rule's
            // priority.
            AddSegments(
                appearance.Active,
                "active",
                1,
                selected: modePosition,
                includeSelected: true);

            void AddSegments(
                UltraLinkSegmentAppearance? segment,
                string suffix,
                int priority,
                int selected,
                bool includeSelected)
            {
                // A segment with no appearance, or with an effect it cannot supply, adds no rule.
                if (segment is null
                    || !segment.TryGetSupportedEffect(out var effect)
                    || effect is null)
                    return;
                // For example, encoder 0 gives "ultralink-lighting-encoder-0-active". The ID
                // depends only on the encoder index, not on the mode.
                var ruleId = RuleIdPrefix + encoder.EncoderIndex.ToString(CultureInfo.InvariantCulture) + "-" + suffix;
                // An existing rule or authoring entry with this ID is left untouched. A second
                // encoder entry with the same index adds nothing.
                if (authoring.ContainsKey(ruleId) || rules.Any(rule => rule.Id == ruleId)) return;
                var coverage = new Dictionary<string, LedCoverageIntent>(StringComparer.Ordinal);
                for (var position = 0; position < ledIds.Length; position++)
                {
                    // Excludes the LEDs this rule must not cover; e.g. selected 2 with
                    // includeSelected true leaves only LED 2 lit.
                    if (position == selected != includeSelected)
                        coverage.Add(ledIds[position], LedCoverageIntent.Exclude);
                }

                rules.Add(new ConditionalRule<ILedEffect>
                {
                    Id = ruleId,
                    Name = RuleName,
                    Source = RuleSource.UltraLink,
                    When = new SimpleCondition { Property = string.Empty, Operator = ComparisonOp.IsNull },
                    Then = effect,
                    Target = RuleTarget.Group(encoder.GroupId),
                    Priority = priority
                });
                // Coverage is stored in the authoring state keyed by the rule ID and tied to this
                // map. The rule itself only targets the whole group.
                authoring.Add(ruleId, new LedRuleAuthoringState
                {
                    MapId = map.Id,
                    Automatic = new LedAuthoringBank { Coverage = coverage }
                });
            }
        }

        // Comparing counts works because rules are only ever appended to the copy of the base
        // list.
        return rules.Count == baseProfile.Rules.Count
            ? baseProfile
            : baseProfile with { Rules = rules, RuleAuthoringStates = authoring };
    }

    private static bool IsMappedEncoder(LedMap map, UltraLinkDrivenEncoder encoder)
    {
        // An encoder needs at least one LED per mode. For example, 4 modes need LedCount of 4 or
        // more.
        if (encoder.EncoderIndex < 0 || encoder.ModeCount <= 0 || encoder.LedCount < encoder.ModeCount)
            return false;
        // LogicalEnd is inclusive, so it must be below the profile's LED count.
        if (encoder.LogicalStart < 0 || encoder.LogicalEnd >= map.ProfileLedCount)
            return false;
        // GroupId has the form "cluster.group", matched ordinally, and the group's range must
        // equal the encoder's range exactly.
        return map.Clusters.Any(cluster => cluster.Groups.Any(group =>
            group.Role == LedGroupRole.Encoder
            && string.Equals(cluster.Name + "." + group.Name, encoder.GroupId, StringComparison.Ordinal)
            && group.LogicalStart == encoder.LogicalStart
            && group.LogicalEnd == encoder.LogicalEnd));
    }

    private static bool TryGetSegmentIds(
        LedMap map,
        UltraLinkDrivenEncoder encoder,
        out string[] ledIds)
    {
        ledIds = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(map.Id) || !IsMappedEncoder(map, encoder)) return false;
        foreach (var cluster in map.Clusters)
        {
            foreach (var group in cluster.Groups)
            {
                // Unlike IsMappedEncoder, this search does not check the role, but it adds the
                // requirement that the LED count matches.
                if (!string.Equals(cluster.Name + "." + group.Name, encoder.GroupId, StringComparison.Ordinal)
                    || group.LogicalStart != encoder.LogicalStart
                    || group.LogicalEnd != encoder.LogicalEnd
                    || group.LedIds.Length != encoder.LedCount)
                    continue;
                var addressed = new string[encoder.LedCount];
                for (var index = 0; index < addressed.Length; index++)
                {
                    var ledId = group.LedIds[index];
                    var identity = LedMapIdentityResolver.Resolve(map, map.Id, ledId);
                    // Each LED ID must resolve to its exact logical address in the encoder's range.
                    if (identity.Status != LedIdentityResolutionStatus.Resolved
                        || identity.LogicalIndex != encoder.LogicalStart + index)
                        return false;
                    addressed[index] = ledId;
                }
                ledIds = addressed;
                return true;
            }
        }
        return false;
    }
}
