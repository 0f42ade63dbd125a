namespace SimOs.Core.Led;
 
/// <summary>
/// This is the central LED layout-map for all Segments, LEDs and Groups of the device.
/// </summary>
public readonly struct LedMap
{
    private readonly LedCluster[] _clusters;
    private readonly string[] _groupIds;
 
    public LedMap(params LedCluster[] clusters)
        : this(null, clusters)
    {
    }
 
    /// <summary>
    /// Callers' LogicalStart values are discarded; groups are renumbered contiguously in cluster
    /// order, then group order, from zero.
    /// </summary>
    public LedMap(string? id, LedCluster[] clusters, int version = 1)
    {
        ArgumentNullException.ThrowIfNull(clusters);
        var adjusted = new List<LedCluster>();
        var globalLogical = 0;
 
        foreach (var cluster in clusters)
        {
            var adjustedGroups = new List<LedGroup>();
 
            foreach (var group in cluster.Groups)
            {
                // LedGroup is immutable, so a copy carries the new logical start while the
                // caller's arrays are shared, not cloned.
                var adjustedGroup = new LedGroup(
                    group.Name,
                    group.Indices,
                    group.Positions,
                    globalLogical,
                    group.Role,
                    group.Id,
                    group.LedIds,
                    group.Direction
                );
 
                // Increment counter by group size
                globalLogical += group.Indices.Length;
 
                adjustedGroups.Add(adjustedGroup);
            }
 
            // Rebuilt clusters keep name and id but hold the renumbered groups.
            adjusted.Add(new LedCluster(cluster.Name, adjustedGroups.ToArray(), cluster.Id));
        }
 
        _clusters = adjusted.ToArray();
        // Clusters and ClusterSpan both read the same backing array.
        Clusters = Array.AsReadOnly(_clusters);
 
        // Cache the set of all group names
        var groupNames = new List<string>();
        // Names are not checked for uniqueness; two groups with the same cluster and group name
        // give duplicate entries.
        foreach (var c in _clusters)
            foreach (var g in c.Groups)
                groupNames.Add($"{c.Name}.{g.Name}");
        _groupIds = groupNames.ToArray();
 
        // Equals the sum of all group sizes, e.g. clusters of 8 and 4 LEDs give 12, and one past
        // the last LogicalEnd.
        ProfileLedCount = globalLogical;
        Id = id;
        Version = version;
    }
 
    /// <summary>Stable identity of this map (spec: doc/layout.md §3).</summary>
    public string? Id { get; }
    /// <summary>Identifier of the saved layout version this map came from.</summary>
    public int Version { get; }
    /// <summary>
    /// On a default LedMap this and the spans are null or empty; only the constructors fill them.
    /// </summary>
    public IReadOnlyList<LedCluster> Clusters { get; }
 
    /// <summary>
    /// Zero-allocation view of all clusters (avoids the wrapper the interface type creates),
    /// for hot read paths such as the ApplyLedMap render path.
    /// </summary>
    public ReadOnlySpan<LedCluster> ClusterSpan => _clusters;
 
    /// <summary>
    /// Span over the dot-joined "Cluster.Group" names prepared in the ctor, for hot callers
    /// comparing or indexing group names.
    /// </summary>
    public ReadOnlySpan<string> GroupIds => _groupIds;
 
    /// <summary> Total sum of all Leds of this profile.</summary>
    public int ProfileLedCount { get; }
 
    /// <summary>
    ///  Iterator of all groups. For adapter to ApplyLedMap
    /// </summary>
    public IEnumerable<LedGroup> GetAllGroups() => Clusters.SelectMany(cluster => cluster.Groups);
}
