namespace SimOs.Services.Catalog;

/// <summary>
/// A catalog item installed on this machine.
/// </summary>
public sealed record CatalogInstalledEntry(
    CatalogKind Kind, Guid ProfileId, string ProfileName, Guid ItemId, int Version);

/// <summary>
/// An installed catalog item together with the catalog's current version of it.
/// </summary>
public sealed record CatalogAvailableUpdate(CatalogInstalledEntry Installed, int CurrentVersion);
