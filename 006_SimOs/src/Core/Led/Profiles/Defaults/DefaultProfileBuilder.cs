/*
 * Builds the shipped default LED profile for a wheel's LedMap. It walks the clusters, adding
 * RPM-bar and flag rules for clusters whose name contains "SLI" and a gear-matrix rule for any
 * cluster with matrix groups. It then adds one idle-white rule for button and encoder groups and
 * appends the essential driving alerts. Every group starts in a base state that is white, or black
 * when SliProtectedGroups marks it protected. The assembled profile goes through
 * ShippedLedRuleSections.Apply before it is returned.
 */
using SimOs;
using SimOs.Core;
using SimOs.Core.Conditions;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Profiles;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;

namespace SimOs.Core.Led.Profiles.Defaults;

/// <summary>
/// Only static members and a constant hold data, so a single shared instance carries no per-call
/// state.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDefaultProfileBuilder))]
public sealed class DefaultProfileBuilder : IDefaultProfileBuilder
{
    /// <summary>
    /// Stamped as the Author of every profile this builder produces.
    /// </summary>
    public const string ShippedAuthor = "Northwind Racing Labs";
    /// <summary>
    /// Shared When condition for every default rule here: the Always operator with an empty
    /// property, so the rule does not depend on any telemetry value.
    /// </summary>
    private static readonly ConditionExpression AlwaysTrue = new SimpleCondition
    {
        Property = string.Empty,
        Operator = ComparisonOp.Always,
    };

    /// <summary>
    /// Rule order is: per cluster, SLI rules then matrix rules; then the button rule; then the
    /// driving alerts. wheelType affects only the profile name.
    /// </summary>
    public LedProfile Build(string ledMapKey, LedMap map, WheelType? wheelType = null)
    {
        var rules = new List<ConditionalRule<ILedEffect>>();

        foreach (var cluster in map.Clusters)
        {
            // Unnamed clusters get no rules, because every target id is built as "Cluster.Group".
            if (cluster.Name is null)
            {
                continue;
            }

            // Case-insensitive substring match, so a cluster named "Front sli panel" also
            // qualifies.
            if (cluster.Name.Contains("SLI", StringComparison.OrdinalIgnoreCase))
            {
                AddSliRules(cluster, rules);
            }

            AddMatrixRules(cluster, rules);
        }

        AddSolidButtonRule(map, rules);
        // Driving-alert rules are appended last, with targets resolved from the same map.
        rules.AddRange(EssentialDrivingAlertRules.Build(AlertTargetResolver.Resolve(map)));

        // Game is fixed to "All Games", and WheelKey keeps the caller's map key.
        return ShippedLedRuleSections.Apply(new LedProfile
        {
            Name = BuildProfileName(ledMapKey, wheelType),
            Author = ShippedAuthor,
            Game = "All Games",
            WheelKey = ledMapKey,
            BaseState = BuildDefaultBaseState(map),
            Rules = rules,
        });
    }

    /// <summary>
    /// Uses the wheel's display text with parentheses stripped, falling back to ledMapKey when no
    /// wheel type is given. Example: display "Wheel (Pro)" becomes "Default (Wheel Pro)". A blank
    /// name yields plain "Default".
    /// </summary>
    private static string BuildProfileName(string ledMapKey, WheelType? wheelType)
    {
        var wheelName = wheelType.HasValue
            ? wheelType.Value.ToDisplay().Replace("(", string.Empty).Replace(")", string.Empty).Trim()
            : ledMapKey;

        return string.IsNullOrWhiteSpace(wheelName) ? "Default" : $"Default ({wheelName})";
    }

    private static Dictionary<string, LedGroupState> BuildDefaultBaseState(LedMap map)
    {
        // Keys are "Cluster.Group" and compared ignoring case, so duplicate names differing only
        // in case overwrite each other.
        var baseState = new Dictionary<string, LedGroupState>(StringComparer.OrdinalIgnoreCase);

        foreach (var cluster in map.Clusters)
        {
            if (cluster.Name is null)
            {
                continue;
            }

            foreach (var group in cluster.Groups)
            {
                if (group.Name is null)
                {
                    continue;
                }

                var key = $"{cluster.Name}.{group.Name}";
                // Protected groups (an SLI cluster or a telemetry-driven role) start black, and
                // all others start white. Every group starts enabled.
                var color = SliProtectedGroups.IsProtected(cluster.Name, group.Role)
                    ? new RgbColor(0, 0, 0)
                    : new RgbColor(255, 255, 255);

                baseState[key] = new LedGroupState
                {
                    Color = color,
                    IsEnabled = true,
                };
            }
        }

        return baseState;
    }

    private static void AddSliRules(LedCluster cluster, List<ConditionalRule<ILedEffect>> rules)
    {
        var clusterName = cluster.Name ?? string.Empty;
        if (cluster.Groups is null)
        {
            return;
        }

        // Takes the first group with the Rpm role or a name containing "Rev Light", so each SLI
        // cluster gets at most one RPM bar rule.
        var rpmGroup = cluster.Groups.FirstOrDefault(g =>
            g.Role == LedGroupRole.Rpm
            || (g.Name is not null && g.Name.Contains("Rev Light", StringComparison.OrdinalIgnoreCase)));

        if (rpmGroup.Name is not null)
        {
            rules.Add(new ConditionalRule<ILedEffect>
            {
                Id = "default-rpm-bar",
                Name = "RPM bar",
                Source = RuleSource.SystemDefault,
                When = AlwaysTrue,
                Then = new RpmBarEffect
                {
                    Mode = RpmBarMode.Auto,
                },
                Target = RuleTarget.Group($"{clusterName}.{rpmGroup.Name}"),
                Priority = 10,
            });
        }

        // Every group with the Flag role or "Flag" in its name is collected into a single rule,
        // not one rule per group.
        var flagGroups = cluster.Groups
            .Where(g => g.Name is not null
                && (g.Role == LedGroupRole.Flag
                    || g.Name.Contains("Flag", StringComparison.OrdinalIgnoreCase)))
            .Select(g => $"{clusterName}.{g.Name}")
            .ToArray();

        // No flag rule is added when the cluster has no flag groups.
        if (flagGroups.Length > 0)
        {
            rules.Add(new ConditionalRule<ILedEffect>
            {
                Id = "default-flags",
                Name = "Flag warnings",
                Source = RuleSource.SystemDefault,
                When = AlwaysTrue,
                Then = new FlagColorMapEffect
                {
                    FlagColors = DefaultFlagColors(),
                },
                Target = RuleTarget.Groups(flagGroups),
                Priority = 20,
            });
        }
    }

    private static void AddMatrixRules(LedCluster cluster, List<ConditionalRule<ILedEffect>> rules)
    {
        var clusterName = cluster.Name ?? string.Empty;
        if (cluster.Groups is null)
        {
            return;
        }

        // Matrix groups are matched by role or by name: an exact "LED Matrix" or "Matrix", or any
        // name containing "Gear Matrix".
        var matrixGroups = cluster.Groups
            .Where(g => g.Name is not null
                && (g.Role == LedGroupRole.GearMatrix
                    || g.Role == LedGroupRole.Matrix
                    || g.Name.Equals("LED Matrix", StringComparison.OrdinalIgnoreCase)
                    || g.Name.Equals("Matrix", StringComparison.OrdinalIgnoreCase)
                    || g.Name.Contains("Gear Matrix", StringComparison.OrdinalIgnoreCase)))
            .Select(g => $"{clusterName}.{g.Name}")
            .ToArray();

        if (matrixGroups.Length == 0)
        {
            return;
        }

        // One rule covers every matrix group in the cluster. The first cluster keeps the
        // "default-gear-matrix" id; later clusters add their cluster name so each id stays unique.
        var ruleId = rules.Any(r => r.Id == "default-gear-matrix")
            ? $"default-gear-matrix-{clusterName}"
            : "default-gear-matrix";
        // Example: a second matching cluster named "Rim" gets id "default-gear-matrix-Rim". The
        // glyph shows Telemetry.Gear in the Classic font, in solid white.
        rules.Add(new ConditionalRule<ILedEffect>
        {
            Id = ruleId,
            Name = "Gear display",
            Source = RuleSource.SystemDefault,
            When = AlwaysTrue,
            Then = new MatrixGlyphEffect
            {
                Font = BuiltInMatrixFonts.Classic(),
                SourceProperty = "Telemetry.Gear",
                ColorMode = MatrixColorMode.Solid,
                Color = new RgbColor(255, 255, 255),
            },
            Target = RuleTarget.Groups(matrixGroups),
            Priority = 15,
        });
    }

    /// <summary>
    /// Collects matching groups across every named cluster into one rule at the lowest priority
    /// used here (1).
    /// </summary>
    private static void AddSolidButtonRule(LedMap map, List<ConditionalRule<ILedEffect>> rules)
    {
        var groups = new List<string>();
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Name is null)
            {
                continue;
            }

            var clusterName = cluster.Name;
            foreach (var group in cluster.Groups)
            {
                var gName = group.Name;
                if (gName is null)
                {
                    continue;
                }

                // The M-prefix test is broad: any group name starting with M or m, such as "M1" or
                // "Mode", qualifies.
                if (group.Role == LedGroupRole.Button
                    || group.Role == LedGroupRole.Encoder
                    || gName.Contains("Button", StringComparison.OrdinalIgnoreCase)
                    || gName.Contains("Encoder", StringComparison.OrdinalIgnoreCase)
                    || gName.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                {
                    groups.Add($"{clusterName}.{gName}");
                }
            }
        }

        // Maps without button-like groups get no idle rule at all.
        if (groups.Count == 0)
        {
            return;
        }

        rules.Add(new ConditionalRule<ILedEffect>
        {
            Id = "default-buttons-idle",
            Name = "Idle white",
            Source = RuleSource.SystemDefault,
            When = AlwaysTrue,
            Then = new SolidColorEffect
            {
                Color = new RgbColor(255, 255, 255),
            },
            Target = RuleTarget.Groups(groups),
            Priority = 1,
        });
    }

    /// <summary>
    /// A new dictionary is made on each call, and only the "Red" flag has a color.
    /// </summary>
    private static IReadOnlyDictionary<string, RgbColor> DefaultFlagColors() =>
        new Dictionary<string, RgbColor>
        {
            ["Red"] = new RgbColor(255, 0, 0),
        };
}
