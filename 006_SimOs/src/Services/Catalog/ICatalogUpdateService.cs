namespace SimOs.Services.Catalog;

/// <summary>Checks installed catalogue items for newer versions and applies them.</summary>
public interface ICatalogUpdateService
{
    /// <summary>The updates the last check found.</summary>
    IReadOnlyList<CatalogAvailableUpdate> Updates { get; }

    /// <summary>The catalogue items installed here.</summary>
    IReadOnlyList<CatalogInstalledEntry> ListInstalled();

    /// <summary>Checks for updates now.</summary>
    Task<CatalogUpdateCheck> CheckAsync(CancellationToken cancellationToken);

    /// <summary>Checks for updates only when a check is due.</summary>
    Task<CatalogUpdateCheck> CheckIfDueAsync(CancellationToken cancellationToken);

    /// <summary>Downloads and installs one available update.</summary>
    Task<CatalogUpdateOutcome> UpdateAsync(CatalogAvailableUpdate update, CancellationToken cancellationToken);

    /// <summary>Raised when <see cref="Updates"/> changes.</summary>
    event EventHandler? UpdatesChanged;
}
