namespace SimOs.Services.Sharing;

/// <summary>
/// Where an imported package came from, such as "file" or "catalog".
/// </summary>
public sealed record ShareImportOrigin(string Source)
{
    /// <summary>The catalog item, for a "catalog" origin.</summary>
    public Guid? CatalogItemId { get; init; }

    public int? CatalogVersion { get; init; }

    public string? License { get; init; }

    public string? Handle { get; init; }
}
