/*
 * Fills blank identifiers in an LED map. Blank ids on the map, clusters and groups, and blank
 * per-LED ids, get new GUID strings in "N" form, which is 32 hex digits without hyphens. The same
 * instance comes back when nothing was blank. UpgradeFile relies on that to skip rewriting a file
 * that needed no change. Otherwise it writes a temporary file next to the original and moves it
 * over the original.
 */
using System;
using System.IO;
using System.Linq;
using SimOs.Core.Led.Serialization;

namespace SimOs.Core.Led.Migration;

public static class LedMapIdentityMigration
{
    public static LedMapJson AddMissingIdentities(LedMapJson map)
    {
        ArgumentNullException.ThrowIfNull(map);

        var changed = string.IsNullOrWhiteSpace(map.Id);
        var clusters = map.Clusters.Select(cluster =>
        {
            var clusterChanged = string.IsNullOrWhiteSpace(cluster.Id);
            // The nested lambdas set the captured flags clusterChanged and changed. The ToArray
            // calls force them to run before those flags are read below.
            var groups = cluster.Groups.Select(group =>
            {
                var groupChanged = string.IsNullOrWhiteSpace(group.Id);
                var ledIds = group.LedIds;

                // Missing LedIds become an array of nulls, one per index. The loop below then
                // fills every slot with a new id.
                if (ledIds is null)
                {
                    ledIds = new string[group.Indices.Length];
                    groupChanged = true;
                }

                // Per-LED ids are filled only when their count matches Indices. Otherwise the
                // array is kept as it is and no LED ids are added.
                if (ledIds.Length == group.Indices.Length)
                {
                    var normalized = (string[])ledIds.Clone();
                    for (var index = 0; index < normalized.Length; index++)
                    {
                        if (!string.IsNullOrWhiteSpace(normalized[index])) continue;
                        normalized[index] = NewId();
                        groupChanged = true;
                    }

                    ledIds = normalized;
                }

                // An unchanged group is returned by reference, so its cluster is not marked as
                // changed.
                if (!groupChanged) return group;
                clusterChanged = true;
                return new LedGroupJson
                {
                    Id = string.IsNullOrWhiteSpace(group.Id) ? NewId() : group.Id,
                    Name = group.Name,
                    Indices = group.Indices,
                    LedIds = ledIds,
                    Positions = group.Positions,
                    Role = group.Role
                };
            }).ToArray();

            if (!clusterChanged) return cluster;
            changed = true;
            return new LedClusterJson
            {
                Id = string.IsNullOrWhiteSpace(cluster.Id) ? NewId() : cluster.Id,
                Name = cluster.Name,
                Groups = groups
            };
        }).ToArray();

        return changed
            ? new LedMapJson
            {
                Id = string.IsNullOrWhiteSpace(map.Id) ? NewId() : map.Id,
                Key = map.Key,
                DisplayName = map.DisplayName,
                Clusters = clusters
            }
            : map;
    }

    public static LedMapJson UpgradeFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var current = LedMapRegistry.LoadFromJson(File.ReadAllText(path))
                      ?? throw new InvalidDataException("The LED map file is invalid.");
        var upgraded = AddMissingIdentities(current);
        // When nothing was added, the file is not rewritten.
        if (ReferenceEquals(current, upgraded)) return current;
        // The temporary name carries a fresh GUID, so it does not clash with other files in the
        // folder. The move overwrites the original. If writing or moving fails, the finally block
        // removes the leftover temporary file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, LedMapRegistry.SaveToJson(upgraded)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return upgraded;
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
}
