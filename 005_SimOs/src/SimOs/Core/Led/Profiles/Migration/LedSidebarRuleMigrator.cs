/*
 * Reads the first rule of each sidebar source and builds a case-insensitive group-to-color
 * override map from them. It also takes the gradient rule's effect and groups. All sidebar-source
 * rules are then replaced by one always-true composite rule added at the end of the list. A
 * profile with none of the three sources is returned as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Migration;

/// <summary>
/// Collapses the three sidebar authoring rules
/// (<see cref="RuleSource.SidebarColor"/>, <see cref="RuleSource.SidebarGradient"/>,
/// <see cref="RuleSource.SidebarQuick"/>) into one
/// <see cref="RuleSource.Sidebar"/> rule backed by a
/// <see cref="SidebarCompositeEffect"/>.
/// </summary>
public static class LedSidebarRuleMigrator
{
    public static LedProfile Collapse(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        IReadOnlyList<ConditionalRule<ILedEffect>> rules =
            profile.Rules ?? Array.Empty<ConditionalRule<ILedEffect>>();

        // Only the first rule of each source is read; later duplicates are still dropped by the
        // filter below.
        ConditionalRule<ILedEffect>? color = rules.FirstOrDefault(
            r => r.Source == RuleSource.SidebarColor);
        ConditionalRule<ILedEffect>? gradient = rules.FirstOrDefault(
            r => r.Source == RuleSource.SidebarGradient);
        ConditionalRule<ILedEffect>? quick = rules.FirstOrDefault(
            r => r.Source == RuleSource.SidebarQuick);

        if (color is null && gradient is null && quick is null)
            return profile;

        var overrides = new Dictionary<string, RgbColor>(StringComparer.OrdinalIgnoreCase);
        // Quick colors go in first so color-rule entries overwrite them: quick ["B"] red, then
        // solid ["b"] blue, leaves key "B" mapped to blue.
        if (quick is { Then: SolidColorEffect quickSolid })
        {
            foreach (string quickId in quick.Target.Ids)
                overrides[quickId] = quickSolid.Color;
        }
        if (color is { Then: { } colorThen })
        {
            switch (colorThen)
            {
                // A per-group map supplies its own keys and ignores the rule's target; other
                // effect types add nothing.
                case PerGroupColorMapEffect perGroup:
                    foreach ((string groupId, RgbColor groupColor) in perGroup.ColorsByGroup)
                        overrides[groupId] = groupColor;
                    break;
                case SolidColorEffect solid:
                    foreach (string colorId in color.Target.Ids)
                        overrides[colorId] = solid.Color;
                    break;
            }
        }

        // A gradient rule whose effect is not a GradientEffect contributes neither gradient nor
        // groups.
        GradientEffect? gradiantEffect = gradient?.Then as GradientEffect;
        IReadOnlyList<string> gradientGroups =
            gradiantEffect is not null ? [.. gradient!.Target.Ids] : [];
        SidebarCompositeEffect composite = new()
        {
            Gradient = gradiantEffect,
            GradientGroups = gradientGroups,
            Overrides = overrides,
        };

        // The rule targets every gradient group and override key, deduplicated without regard to
        // case.
        var compositeIds = new HashSet<string>(
            gradientGroups,
            StringComparer.OrdinalIgnoreCase);
        compositeIds.UnionWith(overrides.Keys);

        // The id is reused from the gradient, color or quick rule in that order; a new hyphen-free
        // GUID is made only if none supplies one.
        string id = gradient?.Id ?? color?.Id ?? quick?.Id ?? Guid.CreateVersion7().ToString("N");
        bool isEnabled = color?.IsEnabled == true
            || gradient?.IsEnabled == true
            || quick is not null && quick.IsEnabled;
        var sidebarRule = new ConditionalRule<ILedEffect>
        {
            Id = id,
            Name = "Sidebar",
            Source = RuleSource.Sidebar,
            When = new SimpleCondition
            {
                Property = string.Empty,
                Operator = ComparisonOp.Always,
            },
            Then = composite,
            Target = RuleTarget.Groups([.. compositeIds]),
            Priority = 0,
            IsEnabled = isEnabled,
        };

        var collapsed = rules
            .Where(r => r.Source is not (RuleSource.SidebarColor or RuleSource.SidebarGradient or RuleSource.SidebarQuick))
            .ToList();
        collapsed.Add(sidebarRule);
        return profile with { Rules = collapsed };
    }
}
