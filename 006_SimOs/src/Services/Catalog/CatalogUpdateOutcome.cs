namespace SimOs.Services.Catalog;

/// <summary>How one update attempt ended.</summary>
public enum CatalogUpdateStatus
{
    /// <summary>
    /// The server's newer version was written over the unedited profile.
    /// </summary>
    Installed,

    /// <summary>The slot has gone, or the copy is no longer the catalog's.</summary>
    NotInstalled,

    /// <summary>The server knows no version that outranks the one installed.</summary>
    UpToDate,

    /// <summary>A rule-set update is a fresh placement of the server's document, so the asset's
    /// address is offered back for the binding flow to apply when the user accepts — nothing is
    /// written here.</summary>
    ReinsertOffered,
    /// <summary>
    /// Attempt ended in conflict.
    /// </summary>
    Conflict,
    /// <summary>
    /// Item missing from the catalog.
    /// </summary>
    NotFound,
    /// <summary>
    /// Rejected by the catalog.
    /// </summary>
    Rejected,
    /// <summary>
    /// Re-reading the item from the catalog failed, and Install carries the described failure.
    /// </summary>
    Failed,
    /// <summary>
    /// Safe mode updates nothing and calls no server.
    /// </summary>
    SafeMode,
}

/// <summary>What one update attempt did, with the detail the page reports.</summary>
public sealed record CatalogUpdateOutcome(CatalogUpdateStatus Status, string Message)
{
    /// <summary>The install this update wrote, where there is one to report.</summary>
    public CatalogInstallOutcome? Install { get; init; }

    /// <summary>The version the server holds now, where the check knew it.</summary>
    public int? CurrentVersion { get; init; }
}
