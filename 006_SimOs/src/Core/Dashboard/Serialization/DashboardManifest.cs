/*
 * An immutable summary of one dashboard file for listings; ListDashboardsAsync fills Id, Name,
 * FilePath, Description and ModifiedAt and leaves the rest at defaults.
 */
namespace SimOs.Core.Dashboard.Serialization;

public sealed record DashboardManifest
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string FilePath { get; init; }

    public bool IsBuiltIn { get; init; }

    public string? Author { get; init; }

    public string? Description { get; init; }

    public DateTimeOffset ModifiedAt { get; init; }

    public string? PreviewImagePath { get; init; }
}
