namespace SimOs.ViewModels.Led;

using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles.Defaults;

/// <summary>
/// One entry in the rule-effects "Where" dropdown: either one specific group or a whole cluster.
/// </summary>
public sealed record LedRuleWhereChoice(string Label, IReadOnlyList<string> GroupIds, string? ClusterName)
{
    /// <summary>
    /// Builds the ordered "Where" dropdown choices from a loaded LED map.
    /// </summary>
    /// <param name="map">The loaded LED map; its clusters and groups drive the choices.</param>
    /// <returns>Combo choices: the per-group choices ordered by role, then one choice per remaining cluster.</returns>
    public static IReadOnlyList<LedRuleWhereChoice> FromMap(LedMap map)
    {
        // DeclarationIndex is the position in this list, so it keeps map order as the last
        // tie-break after role rank and label.
        var groupChoices = new List<(int RoleRank, int DeclarationIndex, LedRuleWhereChoice Choice)>();
        var clusterChoices = new List<LedRuleWhereChoice>();

        foreach (var cluster in map.Clusters)
        {
            // Clusters with a null or empty group array produce no choice at all, not even a
            // cluster entry.
            if (cluster.Groups is not { Length: > 0 })
            {
                continue;
            }

            // For SLI/IO clusters we bypass the multi-row Cluster branch and emit
            // per-group choices directly — the operator wants to fire effects on
            // one SLI at a time, not the whole meter as a single batch.
            var isSliCluster = SliProtectedGroups.IsSliCluster(cluster.Name);

            if (isSliCluster)
            {
                foreach (var group in cluster.Groups)
                {
                    groupChoices.Add((
                        RankOf(group.Role),
                        groupChoices.Count,
                        new LedRuleWhereChoice(group.Name, [cluster.Name + "." + group.Name], null)));
                }
            }
            else
            {
                // A cluster choice carries every group as "Cluster.Group", so a cluster with
                // groups A and B targets ["X.A", "X.B"].
                clusterChoices.Add(new LedRuleWhereChoice(
                    cluster.Name,
                    [.. cluster.Groups.Select(group => cluster.Name + "." + group.Name)],
                    ClusterName: cluster.Name));
            }
        }

        // Only the rank-0 bucket is sorted by label (ordinal); other buckets sort on an empty key,
        // so they keep declaration order within the rank.
        var orderedChoices = groupChoices
            .OrderBy(entry => entry.RoleRank)
            .ThenBy(entry => entry.RoleRank == 0 ? entry.Choice.Label : string.Empty, StringComparer.Ordinal)
            .ThenBy(entry => entry.DeclarationIndex)
            .Select(entry => entry.Choice);

        // Per-group choices always come before cluster choices, whatever the map order.
        return [.. orderedChoices, .. clusterChoices];
    }

    // Display buckets for the per-group choices; any role not listed sorts last.
    private static int RankOf(LedGroupRole? role) => role switch
    {
        _ => 3,
    };
}
