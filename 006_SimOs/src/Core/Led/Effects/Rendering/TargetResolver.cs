namespace SimOs.Core.Led.Effects.Rendering;

using SimOs.Core.Conditions;

/// <summary>
/// Turns a rule target into the logical LED ranges of a map. Group ids name a group by its
/// qualified "Cluster.Group" name, its bare name or its stable id; cluster ids by name or id.
/// </summary>
public static class TargetResolver
{
    public static IEnumerable<LedRenderRange> Resolve(LedMap map, RuleTarget target)
    {
        foreach (var (_, _, start, end, direction) in ResolveGroups(map, target))
        {
            yield return new LedRenderRange(start, end, direction);
        }
    }

    /// <summary>
    /// The target's groups in map order, each once. A placement light narrows its group to one
    /// LED; a group too short for its light gives nothing.
    /// </summary>
    public static IEnumerable<(string Cluster, string Group, int Start, int End, LedGroupDirection Direction)> ResolveGroups(
        LedMap map,
        RuleTarget target)
    {
        foreach (var cluster in map.Clusters ?? [])
        {
            foreach (var group in cluster.Groups)
            {
                if (group.GroupLedCount == 0 || !Matches(cluster, group, target, out var light))
                {
                    continue;
                }

                var offset = light switch
                {
                    PlacementLight.FirstLed => 0,
                    PlacementLight.SecondLed => 1,
                    PlacementLight.LastLed => group.GroupLedCount - 1,
                    _ => -1,
                };
                if (offset < 0)
                {
                    yield return (cluster.Name, group.Name, group.LogicalStart, group.LogicalEnd, group.Direction);
                }
                else if (offset < group.GroupLedCount)
                {
                    var index = group.LogicalStart + offset;
                    yield return (cluster.Name, group.Name, index, index, group.Direction);
                }
            }
        }
    }

    /// <summary>
    /// The ranges a renderer walks: the target's, plus, while authoring is set, every group
    /// holding an LED the authoring includes.
    /// </summary>
    public static IEnumerable<LedRenderRange> ResolveRenderRanges(EffectRenderContext ctx)
    {
        foreach (var (_, _, start, end, direction) in ResolveRenderGroups(ctx))
        {
            yield return new LedRenderRange(start, end, direction);
        }
    }

    public static IEnumerable<(string Cluster, string Group, int Start, int End, LedGroupDirection Direction)> ResolveRenderGroups(
        EffectRenderContext ctx)
    {
        var targetGroups = ResolveGroups(ctx.Map, ctx.Target).ToArray();
        foreach (var group in targetGroups)
        {
            yield return group;
        }

        if (ctx.Authoring is not { } authoring)
        {
            yield break;
        }

        foreach (var cluster in ctx.Map.Clusters ?? [])
        {
            foreach (var group in cluster.Groups)
            {
                if (targetGroups.Any(t => t.Cluster == cluster.Name && t.Group == group.Name))
                {
                    continue;
                }

                for (var i = group.LogicalStart; i <= group.LogicalEnd; i++)
                {
                    if (authoring.Includes(i))
                    {
                        yield return (cluster.Name, group.Name, group.LogicalStart, group.LogicalEnd, group.Direction);
                        break;
                    }
                }
            }
        }
    }

    private static bool Matches(LedCluster cluster, LedGroup group, RuleTarget target, out PlacementLight? light)
    {
        light = null;
        switch (target.Kind)
        {
            case RuleTargetKind.WholeDevice:
                return true;
            case RuleTargetKind.Cluster:
                return target.Ids.Any(id => id == cluster.Name || (cluster.Id is not null && id == cluster.Id));
            case RuleTargetKind.ByRole:
                return target.Role is not null && group.Role == target.Role;
            case RuleTargetKind.Group:
            case RuleTargetKind.Id:
            case RuleTargetKind.SectionLeds:
                foreach (var id in target.Ids)
                {
                    if (id == $"{cluster.Name}.{group.Name}" || id == group.Name || (group.Id is not null && id == group.Id))
                    {
                        if (target.Lights is not null && target.Lights.TryGetValue(id, out var placement))
                        {
                            light = placement;
                        }
                        return true;
                    }
                }
                return false;
            default:
                // A selection names no groups; its LEDs come from the authoring.
                return false;
        }
    }
}
