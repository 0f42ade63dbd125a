/*
 * Resolves an LED id to its logical index, hardware address, cluster and group by checking the
 * map's identity and then looking the id up in an index built from the map's clusters. Resolve
 * first checks the map ids, then builds or reuses a MapIndex for the map's Clusters list.
 * MapIndex.Build walks every cluster, group and address. It records addresses seen more than once,
 * and marks ids from groups with mismatched lengths, or ids that repeat, as terminal entries.
 * Resolve turns terminal entries, and resolved entries whose address is duplicated, into failure
 * statuses.
 */
using System.Runtime.CompilerServices;

namespace SimOs.Core.Led;

/// <summary>
/// Public outcome of resolving explicit Cled-local LED identity against a map.
/// </summary>
/// <param name="Status">The explicit resolution outcome.</param>
/// <param name="LogicalIndex">The resolved application-visible logical index when available.</param>
/// <param name="HardwareIndex">The resolved physical hardware address when available.</param>
/// <param name="ClusterName">The resolved owning cluster name when available.</param>
/// <param name="GroupName">The resolved owning group name when available.</param>
public readonly record struct LedIdentityResolution(
    LedIdentityResolutionStatus Status,
    int LogicalIndex = -1,
    int HardwareIndex = -1,
    string? ClusterName = null,
    string? GroupName = null
);

/// <summary>
/// Resolves explicit LED identity without using geometry, proximity, or z-index ordering.
/// </summary>
public static class LedMapIdentityResolver
{
    /// <summary>
    /// The index is keyed by the Clusters list reference. It is built on the first lookup for that
    /// list instance, reused on later calls without rebuilding, and released once the list is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<LedCluster>, MapIndex> Indexes = new();

    /// <summary>
    /// Resolves an LED id only when the caller's exact map identity matches the supplied map.
    /// Missing, blank, mismatched, unmatched, duplicate, or absent identity data is terminal.
    /// </summary>
    public static LedIdentityResolution Resolve(LedMap map, string? mapId, string? ledId)
    {
        // A blank id on either side returns MissingMapIdentity before any comparison, so a blank
        // id is never reported as a mismatch.
        if (string.IsNullOrWhiteSpace(map.Id) || string.IsNullOrWhiteSpace(mapId))
        {
            return new LedIdentityResolution(LedIdentityResolutionStatus.MissingMapIdentity);
        }

        // The comparison is ordinal and case-sensitive, so "Map-A" and "map-a" give
        // MapIdentityMismatch.
        if (!StringComparer.Ordinal.Equals(map.Id, mapId))
        {
            return new LedIdentityResolution(LedIdentityResolutionStatus.MapIdentityMismatch);
        }

        if (string.IsNullOrWhiteSpace(ledId))
        {
            return new LedIdentityResolution(LedIdentityResolutionStatus.MissingLedIdentity);
        }

        MapIndex index = Indexes.GetValue(
            map.Clusters,
            static clusters => MapIndex.Build(clusters)
        );

        // If any group anywhere had mismatched id and index counts, an unknown id reports
        // InvalidLedIdentityData instead of LedIdentityNotFound.
        if (!index.Entries.TryGetValue(ledId, out IdentityEntry entry))
        {
            return new LedIdentityResolution(
                index.HasInvalidIdentityData
                    ? LedIdentityResolutionStatus.InvalidLedIdentityData
                    : LedIdentityResolutionStatus.LedIdentityNotFound
            );
        }

        if (entry.Terminal is { } terminal)
        {
            return new LedIdentityResolution(terminal);
        }

        // Duplicates are checked here rather than in Build because the duplicate set is only
        // complete after every group has been walked. An id resolved in an early group may share
        // its address with a later group.
        if (index.DuplicateAddresses.Contains(entry.Resolution.HardwareIndex))
        {
            return new LedIdentityResolution(LedIdentityResolutionStatus.DuplicateHardwareAddress);
        }

        return entry.Resolution;
    }

    private sealed class MapIndex
    {
        private MapIndex(
            Dictionary<string, IdentityEntry> entries,
            HashSet<int> duplicateAddresses,
            bool hasInvalidIdentityData)
        {
            Entries = entries;
            DuplicateAddresses = duplicateAddresses;
            HasInvalidIdentityData = hasInvalidIdentityData;
        }

        public Dictionary<string, IdentityEntry> Entries { get; }
        public HashSet<int> DuplicateAddresses { get; }
        public bool HasInvalidIdentityData { get; }

        public static MapIndex Build(IReadOnlyList<LedCluster> clusters)
        {
            var entries = new Dictionary<string, IdentityEntry>(StringComparer.Ordinal);
            var seenAddresses = new HashSet<int>();
            var duplicateAddresses = new HashSet<int>();
            var hasInvalidIdentityData = false;

            foreach (LedCluster cluster in clusters)
            {
                foreach (LedGroup group in cluster.Groups)
                {
                    // Addresses are counted for every group, including groups whose ids are later
                    // rejected as invalid.
                    foreach (int address in group.Indices)
                    {
                        if (!seenAddresses.Add(address))
                        {
                            duplicateAddresses.Add(address);
                        }
                    }

                    if (group.LedIds.Length != group.Indices.Length)
                    {
                        hasInvalidIdentityData = true;
                        foreach (string? ledId in group.LedIds)
                        {
                            if (ledId is null)
                            {
                                continue;
                            }

                            // An earlier terminal status such as DuplicateLedIdentity is kept, but
                            // an earlier Resolved entry for the same id is replaced with
                            // InvalidLedIdentityData.
                            entries[ledId] = entries.TryGetValue(ledId, out IdentityEntry existing) &&
                                existing.Terminal is not null
                                ? existing
                                : new IdentityEntry(
                                    default,
                                    LedIdentityResolutionStatus.InvalidLedIdentityData
                                );
                        }

                        continue;
                    }

                    // Ids and addresses pair by position. For example, with LogicalStart 10,
                    // position 2 resolves to logical index 12 and hardware address Indices[2].
                    for (var groupIndex = 0; groupIndex < group.LedIds.Length; groupIndex++)
                    {
                        string? ledId = group.LedIds[groupIndex];
                        // Null ids leave their slot unnamed but still advance the position, so
                        // later ids keep their pairing.
                        if (ledId is null)
                        {
                            continue;
                        }

                        if (!entries.TryGetValue(ledId, out IdentityEntry existing))
                        {
                            entries[ledId] = new IdentityEntry(
                                new LedIdentityResolution(
                                    LedIdentityResolutionStatus.Resolved,
                                    group.LogicalStart + groupIndex,
                                    group.Indices[groupIndex],
                                    cluster.Name,
                                    group.Name
                                )
                            );
                            continue;
                        }

                        // A second sighting of a resolved id turns it into DuplicateLedIdentity,
                        // while an id that already has a terminal status keeps it.
                        if (existing.Terminal is null)
                        {
                            entries[ledId] = new IdentityEntry(default,
                                LedIdentityResolutionStatus.DuplicateLedIdentity);
                        }
                    }
                }
            }

            return new MapIndex(entries, duplicateAddresses, hasInvalidIdentityData);
        }
    }

    /// <summary>
    /// When Terminal is set, Resolution is left as default and Resolve never returns it.
    /// </summary>
    private readonly record struct IdentityEntry(
        LedIdentityResolution Resolution,
        LedIdentityResolutionStatus? Terminal = null
    );
}
