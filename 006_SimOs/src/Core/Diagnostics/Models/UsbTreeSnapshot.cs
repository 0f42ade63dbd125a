namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Full USB tree snapshot with metadata for persistence.
/// </summary>
public sealed record UsbTreeSnapshot
{
    /// <summary>Schema version for forward compatibility.</summary>
    public required string SchemaVersion { get; init; }

    /// <summary>When the snapshot was captured.</summary>
    public required DateTime CapturedAt { get; init; }

    /// <summary>Machine name where captured.</summary>
    public required string HostName { get; init; }

    /// <summary>Flattened device nodes.</summary>
    public required List<UsbTreeSnapshotNode> Nodes { get; init; }
}
