namespace SimOs.Services.Catalog;

/// <summary>How the check itself went, before saying anything about whether an update exists.</summary>
public enum CatalogUpdateCheckStatus
{
    /// <summary>The service answered; <c>Updates</c> on the caller holds the result.</summary>
    Checked,

    /// <summary>No check was due yet, so no call was made.</summary>
    NotDue,

    /// <summary>Nothing is installed, so there is nothing to compare against and no call was made.</summary>
    NothingInstalled,

    /// <summary>Not signed in, or the service could not be reached.</summary>
    Unavailable,

    /// <summary>SimOS is in safe mode; no automatic or manual refresh goes ahead.</summary>
    SafeMode,
}

/// <summary>Why a single update did not end in an installed copy.</summary>
public enum CatalogUpdateStatus
{
    /// <summary>The old version is gone and the new one is the entry installed.</summary>
    Replaced,

    /// <summary>The old version stayed where it was; the new one got its own installed entry beside it.</summary>
    InstalledBeside,

    /// <summary>The new version downloaded and put back on the same device in place of the old one.</summary>
    ReinsertOffered,

    /// <summary>Already on the installed version, or no longer installable at all.</summary>
    UpToDate,

    /// <summary>That SimOS does not have this copy installed any more, so there is nothing to update.</summary>
    NotInstalled,

    /// <summary>The download or installation itself failed.</summary>
    Failed,

    /// <summary>SimOS is in safe mode, so the update never started.</summary>
    SafeMode,
}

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
