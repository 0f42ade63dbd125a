/*
 * Describes one named group of LED indices with optional per-LED positions and identities, a role,
 * a direction and a logical start offset. The shorter constructors forward to the full one without
 * positions. Missing arrays are replaced by empty or null-filled ones, and position lookup returns
 * null rather than throwing.
 */
using SimOs.Core.Led.Profiles.Defaults;
 
namespace SimOs.Core.Led;
 
/// <summary>
/// A name-group composed by LED indices.
/// </summary>
public readonly struct LedGroup
{
    private static readonly LedPositionData[] EmptyPositions = [];
 
    public LedGroup(string name, int[] indices)
        : this(name, indices, (LedPositionData[]?)null, 0) { }
 
    public LedGroup(string name, int[] indices, int logicalStart)
        : this(name, indices, (LedPositionData[]?)null, logicalStart) { }
 
    public LedGroup(
        string name,
        int[] indices,
        LedPositionData[]? positions,
        int logicalStart = 0,
        LedGroupRole? role = null,
        string? id = null,
        string?[]? ledIds = null,
        LedGroupDirection direction = LedGroupDirection.Forward)
    {
        ArgumentNullException.ThrowIfNull(indices);
        Name = name;
        Indices = indices;
        Positions = positions ?? EmptyPositions;
        LogicalStart = logicalStart;
        Role = role;
        Id = id;
        // Defaulting to a null-filled array as long as the indices keeps the per-LED identities
        // index-aligned.
        LedIds = ledIds ?? new string?[indices.Length];
        Direction = direction;
    }
 
    public string Name { get; }
    /// <summary>Stable identity (spec: doc/layout.md §3) — survives a rename.</summary>
    public string? Id { get; }
    /// <summary>Stable per-LED identities, index-aligned to <see cref="Indices"/>; null beyond optional.</summary>
    public string?[] LedIds { get; }
    public int[] Indices { get; }
    public LedPositionData[] Positions { get; }
    /// <summary>
    /// Positions count only when there is exactly one per index; for example, 3 indices with 2
    /// positions gives false, so GetPosition returns null for every offset.
    /// </summary>
    public bool HasPositions => this.Positions.Length == Indices.Length && Positions.Length > 0;
    public int LogicalStart { get; }
    public LedGroupRole? Role { get; }
    public LedGroupDirection Direction { get; }
    /// <summary>
    /// Inclusive end; for example, start 10 with 4 indices gives 13, while an empty group gives
    /// start minus one.
    /// </summary>
    public int LogicalEnd => LogicalStart + Indices.Length - 1;
    public int GroupLedCount => Indices.Length;
 
    public LedPositionData? GetPosition(int groupOffset)
    {
        if (!HasPositions || groupOffset < 0 || groupOffset >= Positions.Length)
            return null;
        return Positions[groupOffset];
    }
 
    public override string ToString()
    {
        return $"{Name}: [{string.Join(", ", Indices)}]";
    }
}
