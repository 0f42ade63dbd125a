using System.IO;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.Core.Led.Serialization;

public static class LedMapJsonConverter
{
    /// <summary>
    /// Validation runs before any conversion, so a map with a clashing group name never produces a
    /// partial LedMap.
    /// </summary>
    public static LedMap ToLedMap(LedMapJson json)
    {
        ValidateBareGroupNamesAreUnique(json);

        var clusters = json.Clusters.Select(c => new LedCluster(
            c.Name,
            c.Groups.Select(ToLedGroup).ToArray(),
            c.Id)).ToArray();

        return new LedMap(json.Id, clusters, json.Version);
    }

    /// <summary>
    /// Bare group names must be unique across all clusters (case-insensitive) because
    /// region maps reference them without a cluster qualifier. Fail fast at load time rather
    /// than silently masking ambiguous names.
    /// </summary>
    private static void ValidateBareGroupNamesAreUnique(LedMapJson json)
    {
        // Maps group name to the cluster it first appeared in, so the error can name both
        // clusters; "Rpm" and "rpm" collide.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cluster in json.Clusters)
        {
            foreach (var group in cluster.Groups)
            {
                if (seen.TryGetValue(group.Name, out var firstCluster))
                {
                    throw new InvalidDataException(
                        $"LED map '{json.Key}' has duplicate group name '{group.Name}' in clusters " +
                        $"'{firstCluster}' and '{cluster.Name}'. Group names must be unique " +
                        "across clusters because region maps reference them by bare id.");
                }
                // Only reached when the name is new, so this always records the first cluster.
                seen[group.Name] = cluster.Name;
            }
        }
    }

    /// <summary>
    /// Optional parts are written back as null: positions when the group has none, role when unset,
    /// and direction when Forward, so a round trip keeps the stored form sparse.
    /// </summary>
    public static LedMapJson FromLedMap(string key, LedMap map, string? displayName = null)
    {
        return new LedMapJson
        {
            Id = map.Id,
            Version = map.Version,
            Key = key,
            DisplayName = displayName,
            Clusters = map.Clusters.Select(c => new LedClusterJson
            {
                Id = c.Id,
                Name = c.Name,
                Groups = c.Groups.Select(g => new LedGroupJson
                {
                    Id = g.Id,
                    Name = g.Name,
                    Indices = g.Indices,
                    LedIds = g.LedIds,
                    Positions = g.HasPositions
                        ? g.Positions!.Select(p => new LedPositionJson { X = p.X, Y = p.Y }).ToArray()
                        : null,
                    Role = g.Role?.ToString(),
                    Direction = g.Direction == LedGroupDirection.Forward ? null : g.Direction.ToString()
                }).ToArray()
            }).ToArray()
        };
    }

    private static LedGroup ToLedGroup(LedGroupJson g)
    {
        LedPositionData[]? positions = null;
        // Positions are only kept when there is one per index; a count mismatch drops all
        // positions rather than pairing them partially.
        if (g.Positions != null && g.Positions.Length == g.Indices.Length)
        {
            positions = g.Positions.Select(p => new LedPositionData(p.X, p.Y)).ToArray();
        }

        LedGroupRole? role = null;
        // An unknown or misspelled role string is ignored and leaves the group with no role
        // instead of failing the load.
        if (!string.IsNullOrEmpty(g.Role) &&
            Enum.TryParse<LedGroupRole>(g.Role, ignoreCase: true, out var parsedRole))
        {
            role = parsedRole;
        }

        var direction = LedGroupDirection.Forward;
        // Unparseable direction text falls back to Forward, the same value used when the field is
        // absent.
        if (!string.IsNullOrEmpty(g.Direction) &&
            Enum.TryParse<LedGroupDirection>(g.Direction, ignoreCase: true, out var parsedDir))
        {
            direction = parsedDir;
        }

        return new LedGroup(g.Name, g.Indices, positions, 0, role, g.Id, g.LedIds, direction);
    }
}
