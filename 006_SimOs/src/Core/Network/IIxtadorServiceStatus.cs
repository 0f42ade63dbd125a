/*
 * Declares cancellable async queries for a remote service's overall, backup and catalog
 * availability and its feature switches, each answered with its own enum or switch set.
 */
namespace SimOs.Core.Network;

public enum IxtadorServiceAvailability
{
    Unavailable,
    Open,
    Closed
}

public enum IxtadorCatalogAvailability
{
    Unavailable,
    Available,
    Closed
}

/// <summary>
/// Available is declared first here, so the zero default of this enum means Available, while the
/// other two availability enums default to Unavailable.
/// </summary>
public enum IxtadorBackupAvailability
{
    Available,
    Unavailable
}

public interface IIxtadorServiceStatus
{
    Task<IxtadorServiceAvailability> GetAsync(CancellationToken cancellationToken);

    Task<IxtadorBackupAvailability> GetBackupAsync(CancellationToken cancellationToken);

    Task<IxtadorCatalogAvailability> GetCatalogAsync(CancellationToken cancellationToken);

    Task<IxtadorFeatureSwitches> GetFeaturesAsync(CancellationToken cancellationToken);
}

public enum IxtadorFeature
{
    Library,
    Sharing,
    Catalog,
    Publish,
    Account,
    Backup
}
