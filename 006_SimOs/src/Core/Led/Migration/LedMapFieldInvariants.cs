/*
 * Enforces field ranges on a serialised LED map. Negative LED indices become 0, and position
 * coordinates are clamped into 0 to 1. Normalize walks clusters, then groups, then positions in
 * copy-on-write fashion. Each level clones its array only at the first change and otherwise
 * returns the very same instance, so reference equality tells the caller whether anything changed.
 * Every change adds a readable line to one shared list.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Led.Serialization;

namespace SimOs.Core.Led.Migration;

/// <summary>
/// The map returned, which is the input instance when nothing changed, and one message per
/// corrected value in traversal order.
/// </summary>
public sealed record LedMapFieldInvariantResult(
    LedMapJson Map,
    IReadOnlyList<string> Normalizations);

public static class LedMapFieldInvariants
{
    /// <summary>
    /// The inclusive range for X and Y coordinates, and the smallest allowed LED index.
    /// </summary>
    public const double PositionMinimum = 0;
    public const double PositionMaximum = 1;
    public const int IndexMinimum = 0;

    public static LedMapFieldInvariantResult Normalize(LedMapJson map)
    {
        ArgumentNullException.ThrowIfNull(map);

        var normalizations = new List<string>();
        var clusters = map.Clusters;
        LedClusterJson[]? changedClusters = null;

        for (var clusterIndex = 0; clusterIndex < clusters.Length; clusterIndex++)
        {
            var normalizedCluster = NormalizeCluster(clusters[clusterIndex], normalizations);
            // Reference equality is the "unchanged" signal from NormalizeCluster. This avoids
            // comparing contents and leaves the input map untouched.
            if (ReferenceEquals(normalizedCluster, clusters[clusterIndex]))
                continue;

            // The array is cloned once, at the first changed cluster. Clusters before and after it
            // keep their original references.
            changedClusters ??= (LedClusterJson[])clusters.Clone();
            changedClusters[clusterIndex] = normalizedCluster;
        }

        // A map is rebuilt only when some cluster changed. It takes the Id, Key and DisplayName of
        // the input map plus the new cluster array.
        return changedClusters is null
            ? new(map, normalizations)
            : new(new LedMapJson
            {
                Id = map.Id,
                Key = map.Key,
                DisplayName = map.DisplayName,
                Clusters = changedClusters
            }, normalizations);
    }

    /// <summary>
    /// Applies the same lazy-clone pattern to one cluster's groups. It returns the input cluster
    /// when no group changed.
    /// </summary>
    private static LedClusterJson NormalizeCluster(LedClusterJson cluster, List<string> normalizations)
    {
        var groups = cluster.Groups;
        LedGroupJson[]? changedGroups = null;

        for (var groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            var normalizedGroup = NormalizeGroup(cluster.Name, groups[groupIndex], normalizations);
            if (ReferenceEquals(normalizedGroup, groups[groupIndex]))
                continue;

            changedGroups ??= (LedGroupJson[])groups.Clone();
            changedGroups[groupIndex] = normalizedGroup;
        }

        return changedGroups is null
            ? cluster
            : new LedClusterJson { Id = cluster.Id, Name = cluster.Name, Groups = changedGroups };
    }

    private static LedGroupJson NormalizeGroup(
        string clusterName,
        LedGroupJson group,
        List<string> normalizations)
    {
        var indices = group.Indices;
        int[]? changedIndices = null;

        for (var indexPosition = 0; indexPosition < indices.Length; indexPosition++)
        {
            // Only negative indices are touched, and there is no upper bound. For example,
            // Indices[2] = -3 becomes 0 and logs "Indices[2] -3 -> 0".
            if (indices[indexPosition] >= IndexMinimum)
                continue;

            changedIndices ??= (int[])indices.Clone();
            changedIndices[indexPosition] = IndexMinimum;
            normalizations.Add(
                $"Cluster '{clusterName}', group '{group.Name}': Indices[{indexPosition}] {indices[indexPosition]} -> {IndexMinimum}");
        }

        var positions = group.Positions;
        LedPositionJson[]? changedPositions = null;

        // A group without positions keeps its null Positions, and only its indices are checked.
        if (positions is not null)
        {
            for (var positionIndex = 0; positionIndex < positions.Length; positionIndex++)
            {
                var position = positions[positionIndex];
                // Both coordinates are clamped before the check, so a point wrong on both axes
                // adds two messages. For example, (1.5, -0.2) becomes (1, 0).
                var xChanged = NormalizeCoordinate(position.X, out var clampedX);
                var yChanged = NormalizeCoordinate(position.Y, out var clampedY);

                if (!xChanged && !yChanged)
                    continue;

                changedPositions ??= (LedPositionJson[])positions.Clone();
                // The replacement position is built from X and Y only.
                changedPositions[positionIndex] = new() { X = clampedX, Y = clampedY };

                if (xChanged)
                {
                    normalizations.Add(
                        $"Cluster '{clusterName}', group '{group.Name}': Positions[{positionIndex}].X {position.X} -> {clampedX}");
                }

                if (yChanged)
                {
                    normalizations.Add(
                        $"Cluster '{clusterName}', group '{group.Name}': Positions[{positionIndex}].Y {position.Y} -> {clampedY}");
                }
            }
        }

        // A changed group keeps Id, Name, LedIds and Role. Each of Indices and Positions is the
        // corrected copy if one was made and the original otherwise.
        return changedIndices is null && changedPositions is null
            ? group
            : new LedGroupJson
            {
                Id = group.Id,
                Name = group.Name,
                Indices = changedIndices ?? indices,
                LedIds = group.LedIds,
                Positions = changedPositions ?? positions,
                Role = group.Role
            };
    }

    /// <summary>
    /// Returns true when clamping moved the value. For example, 1.2 becomes 1 and returns true,
    /// while 0.5 stays 0.5 and returns false.
    /// </summary>
    private static bool NormalizeCoordinate(double value, out double clamped)
    {
        clamped = Math.Clamp(value, PositionMinimum, PositionMaximum);
        return clamped != value;
    }
}
