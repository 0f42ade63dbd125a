using SimOs.Content.Led.Maps;

namespace SimOs.Core.Led;

/// <summary>
/// Converts a production <see cref="LedMap"/> and its <see cref="LedCluster"/> groups into
/// the content-side <see cref="LedMapDescriptor"/>.
/// </summary>
/// <remarks>
/// The production <see cref="LedMap.Id"/> is a string; only GUID-parseable maps are
/// converted into descriptors. The per-group LED counts and roles are projected from the
/// production <see cref="LedCluster"/> groups.
/// </remarks>
public static class LedMapDescriptorFactory
{
    /// <summary>
    /// Project a production <see cref="LedMap"/> equipped to <paramref name="key"/> into
    /// a content <see cref="LedMapDescriptor"/>.
    /// </summary>
    public static LedMapDescriptor? Create(LedMap map, string key)
    {
        // Maps whose Id is not a GUID have no descriptor; callers get null rather than an
        // exception.
        if (!Guid.TryParse(map.Id, out var id))
        {
            return null;
        }

        var groups = new Dictionary<string, LedGroupDescriptor>(StringComparer.Ordinal);

        foreach (var cluster in map.Clusters)
        {
            foreach (var group in cluster.Groups)
            {
                // Keys combine cluster and group names; a repeated pair overwrites the earlier
                // group, so the last one wins.
                var absoluteKey = $"{cluster.Name}.{group.Name}";
                // The count is the number of indices listed, duplicates included, not the span
                // they cover.
                groups[absoluteKey] = new LedGroupDescriptor(
                    QualifiedName: absoluteKey,
                    LedCount: group.Indices.Length,
                    Role: group.Role);
            }
        }

        return new LedMapDescriptor(
            Id: id,
            Version: map.Version,
            Key: key,
            Groups: groups);
    }
}
