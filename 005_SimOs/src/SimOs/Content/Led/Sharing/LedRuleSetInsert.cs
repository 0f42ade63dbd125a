using SimOs.Content.Led.Maps;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Gradient;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Content.Led.Sharing;

/// <summary>
/// How a rule set lands on <strong>an existing target profile</strong>: one independent pass beside
/// <see cref="LedProfileShare"/> (sibling — share is untouched). The plan splits the incoming rules
/// into ones the target owns and ones held back
/// (<see cref="LedRuleSetInsertPlan.NotCompatible"/>); the apply stamps fresh ids together with parked
/// authoring state and the needed overlay sections.
/// </summary>
/// <remarks>
/// A <em>map-bound</em> rule — a per-LED look, or one addressing a LED <em>object</em>: a
/// group/cluster/id target — names a layout, so against a <em>different</em> map it is held
/// back rather than applied wrongly; against the <em>same</em> map it is the target's own look back (a
/// whole-profile export round-trip) or, for an object-selected rule, again owned unless a group or
/// cluster it names is missing there. A <strong>group role</strong> target is <em>position-free</em>
/// intent and always inserts.
/// </remarks>
public static class LedRuleSetInsert
{
    /// <summary>
    /// Plans the insert without mutating anything — the inspection behind the preview.
    /// </summary>
    public static LedRuleSetInsertPlan Plan(LedRuleSet set, LedMapDescriptor? targetMap)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Without a resolved target map (the preview's map picker is empty too), every map-bound
        // rule is held back.
        var inPlace = set.MapId != null
                      && targetMap != null
                      && set.MapId == targetMap.Id
                      && set.MapVersion == targetMap.Version;
        var compatible = new List<ConditionalRule<ILedEffect>>();
        var notCompatible = new List<ConditionalRule<ILedEffect>>();
        var retargeted = 0;
        foreach (var rule in set.Rules)
        {
            // Different map or version: any layout-bound rule is held back. Same map and version:
            // only a rule naming a group or cluster the map lacks is held back. Each rule lands in
            // exactly one of the two lists.
            var mapBound = (!inPlace && IsMapBound(rule, targetMap))
                           || (inPlace && NamesMissingTarget(rule, targetMap));
            if (mapBound)
            {
                notCompatible.Add(rule);
                continue;
            }
            compatible.Add(rule);
            // A role target whose role no group on the target map carries still lands, but the
            // plan counts it, so such round-tripped memory does not pass for precision.
            if (rule.Target.Kind == RuleTargetKind.ByRole
                && targetMap is not null
                && !targetMap.Groups.Values.Any(group => group.Role == rule.Target.Role))
            {
                retargeted++;
            }
        }
        return new LedRuleSetInsertPlan(set, compatible, notCompatible, retargeted);
    }

    /// <summary>
    /// Applies the inserting part of <paramref name="plan"/> onto <paramref name="target"/> — a plain
    /// new profile (import) or an active one (the insert action; the caller has already divorced a
    /// shared one). New ids and parked authoring state per unit; each incoming section not already
    /// owned (by id or name) is added too, so rules that point at an overlay section stay grouped. Only
    /// the inserted units enter the target's order — the not-compatible ones never become visible.
    /// Reports <c>null</c> error when the grown profile stays within the complexity budget.
    /// </summary>
    public static LedRuleSetInsertResult Insert(LedProfile target, LedRuleSetInsertPlan plan)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plan);
        // An empty plan is a caller error, not a no-op. Every rule held back means nothing may be
        // inserted.
        if (plan.Compatible.Count == 0)
        {
            throw new ArgumentException("The plan has no rule to insert.", nameof(plan));
        }

        // Sections first: the overlay groups the incoming rules point at. An incoming section
        // extends the one it matches (by id, else by name); otherwise it is added under a fresh id.
        var ownedSections = (target.Sections ?? []).ToList();
        // New sections are ordered after every owned one. For example, owned orders 0 and 3 give a
        // cursor of 4, then 5 for the next.
        var orderCursor = ownedSections.Count == 0
            ? 0
            : ownedSections.Max(section => section.Order) + 1;
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var incoming in plan.RuleSet.Sections.OrderBy(section => section.Order))
        {
            // Sections are mapped once per id. A section no compatible rule points at is not
            // carried over, so held-back rules never bring sections along.
            if (mapping.ContainsKey(incoming.Id)
                || !plan.Compatible.Any(rule => string.Equals(rule.SectionId, incoming.Id, StringComparison.Ordinal)))
            {
                continue;
            }
            // Matching by id wins over matching by name. The name match ignores case, so "Shift"
            // extends an owned "shift" instead of duplicating it.
            var existing = ownedSections.FirstOrDefault(section =>
                               string.Equals(section.Id, incoming.Id, StringComparison.Ordinal))
                           ?? ownedSections.FirstOrDefault(section =>
                               string.Equals(section.Name, incoming.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // A fresh id keeps an added section from colliding with an owned id that differs
                // only by name.
                existing = new LedRuleSection { Id = Guid.CreateVersion7().ToString(), Name = incoming.Name, Order = orderCursor++ };
                ownedSections.Add(existing);
            }
            mapping[incoming.Id] = existing.Id;
        }

        // Rules and states are copied, so the target profile itself is never mutated. A failed
        // budget check leaves it as it was.
        var rules = target.Rules.ToList();
        var states = new Dictionary<string, LedRuleAuthoringState>(
            target.RuleAuthoringStates ?? new Dictionary<string, LedRuleAuthoringState>(),
            StringComparer.Ordinal);
        foreach (var unit in plan.Compatible)
        {
            // Fresh id: the incoming rule save may have just stamped its own id onto the (editor-
            // shared) source state — inserting under the source id would lose the select.
            var inserted = Guid.CreateVersion7().ToString();
            // A rule whose section was not mapped lands without a section rather than pointing at
            // an id the target does not own.
            var movedSection = unit.SectionId is not null && mapping.TryGetValue(unit.SectionId, out var owned)
                ? owned
                : null;
            // Inserted rules become user rules, whatever source they carried in the set.
            rules.Add(unit with { Id = inserted, SectionId = movedSection, Source = RuleSource.User });
            // Authoring state is looked up under the source id but stored under the new one. It is
            // cloned so the target never shares an instance with the set.
            if (plan.RuleSet.RuleAuthoringStates.TryGetValue(unit.Id, out var state) && state is not null)
            {
                states[inserted] = LedRuleAuthoringStateEditor.Clone(state);
            }
        }
        var grown = target with { Rules = rules, Sections = ownedSections, RuleAuthoringStates = states };
        // Only a *grown* profile can be the one pushed over budget: the current one may stand
        // above it already (a profile that grew past the line can exist), and re-stamping those
        // rules must still work — so the gate is the insert's own delta, not the total.
        if (LedProfileShare.ComplexityExceeded(target) is null)
        {
            var grownExceeded = LedProfileShare.ComplexityExceeded(grown);
            if (grownExceeded is not null)
            {
                // Over budget yields no profile and a count of zero. The caller keeps its current
                // profile.
                return new LedRuleSetInsertResult(null, 0, grownExceeded);
            }
        }
        // The count equals the compatible rules. Held-back rules never reach the target's rule
        // list.
        return new LedRuleSetInsertResult(grown, plan.Compatible.Count, null);
    }

    /// <summary>
    /// Map-bound: its presence alone is a layout assertion (a group-, cluster- or id-target) or its
    /// look is laid out per LED or per group. An RPM bar's per-LED palette whose length still
    /// <em>fits</em> the target's RPM groups stays position-safe.
    /// </summary>
    internal static bool IsMapBound(ConditionalRule<ILedEffect> rule, LedMapDescriptor? targetMap)
        => rule.Target.Kind is RuleTargetKind.Cluster or RuleTargetKind.Group or RuleTargetKind.Id
           || LedProfilePayloadValidator.EnumerateEffects(rule.Then).Any(
               effect => IsLaidOutPerLed(effect, targetMap));

    /// <summary>
    /// Against the rule's <em>own</em> map: also held back when a group / cluster it targets — or a
    /// group a light names — is missing there (another version of a family can drop groups); every
    /// other target is position-free intent and always inserts.
    /// </summary>
    private static bool NamesMissingTarget(ConditionalRule<ILedEffect> rule, LedMapDescriptor? map)
    {
        var groups = new HashSet<string>(StringComparer.Ordinal);
        var clusters = new HashSet<string>(StringComparer.Ordinal);
        foreach (var qualified in map?.Groups.Keys ?? Enumerable.Empty<string>())
        {
            groups.Add(qualified);
            // A qualified key registers its whole name, its tail as a group and its head as a
            // cluster. For example, "front.rpm" adds groups "front.rpm" and "rpm" and cluster
            // "front", so a target may name either form.
            var dot = qualified.IndexOf('.', StringComparison.Ordinal);
            if (dot >= 0)
            {
                clusters.Add(qualified[..dot]);
                groups.Add(qualified[(dot + 1)..]);
            }
        }
        return rule.Target.Kind switch
        {
            RuleTargetKind.Cluster => rule.Target.Ids.Any(id => !clusters.Contains(id)),
            RuleTargetKind.Group or RuleTargetKind.Id => rule.Target.Ids.Any(id => !groups.Contains(id))
                                 || LightsAnLedTheGroupLacks(rule.Target, map),
            _ => false,
        };
    }

    /// <summary>
    /// A placement light picks a group's LEDs positionally: a rule that lights an LED the group does
    /// not have on the target — the second LED of a group with <em>one</em> LED — must not land.
    /// </summary>
    private static bool LightsAnLedTheGroupLacks(RuleTarget target, LedMapDescriptor? map)
    {
        var lights = target.Lights;
        if (lights == null)
        {
            return false;
        }
        foreach (var id in target.Ids)
        {
            if (!lights.TryGetValue(id, out var light))
            {
                continue;
            }
            // FirstLed and LastLed need one LED and SecondLed needs two. Any other light needs
            // zero and can never fail here.
            var need = light switch
            {
                PlacementLight.FirstLed or PlacementLight.LastLed => 1,
                PlacementLight.SecondLed => 2,
                _ => 0,
            };
            // The null-forgiving operator holds because this is only reached in place, and in
            // place requires a non-null target map.
            var group = map!.Groups.TryGetValue(id, out var byName)
                ? byName
                : map.Groups.Values.FirstOrDefault(
                    candidate => candidate.QualifiedName.EndsWith("." + id, StringComparison.Ordinal));
            // A group that cannot be resolved is not rejected here. The id check in
            // NamesMissingTarget already holds it back.
            if (group is not null && group.LedCount < need)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Position-laid-out: a per-LED color vector, a per-group color map, a gradient that takes
    /// per-group anchors, a sidebar (its gradient groups and overrides take per-LED anchors and
    /// lighting), or an RPM <em>bar</em> carrying its own per-LED palette that does not fit the
    /// target's RPM groups.
    /// </summary>
    private static bool IsLaidOutPerLed(ILedEffect effect, LedMapDescriptor? targetMap)
        => effect is PerLedColorsEffect or PerGroupColorMapEffect
           || (effect as GradientEffect) is { GroupAnchors.Count: > 0 }
           || effect is SidebarCompositeEffect { GradientGroups.Count: > 0 } or SidebarCompositeEffect { Overrides.Count: > 0 }
           || (effect as SidebarCompositeEffect)?.Gradient is { GroupAnchors.Count: > 0 }
           || (effect as RpmBarEffect)?.PerLedColors is { } vector && !MatchesEveryRevLightGroup(vector.Count, targetMap);

    /// <summary>
    /// A vector the target believes: its RPM groups — a bar's colors bind to them positionally — all
    /// carry exactly the vector's length. Anything else is a pattern this map has no place for.
    /// </summary>
    private static bool MatchesEveryRevLightGroup(int ledCount, LedMapDescriptor? targetMap)
    {
        var rpmGroups = (targetMap?.Groups.Values.Where(
            group => group.Role.GetValueOrDefault() == LedGroupRole.Rpm)
                         ?? []).ToArray();
        // No RPM groups at all means no fit, so the bar is held back. With a vector of 8 and RPM
        // groups of 8 and 8 it fits; with groups of 8 and 6 it does not.
        return rpmGroups.Length > 0 && rpmGroups.All(group => group.LedCount == ledCount);
    }
}
