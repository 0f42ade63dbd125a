using SimOs.Core.Logging;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Diagnostics;
using Microsoft.Extensions.Hosting;
using SimOs.Services.Sharing;
using SimOs.Resources.Strings;

namespace SimOs.Services.Catalog;

/// <summary>How a check ended.</summary>
public enum CatalogUpdateCheckStatus
{
    /// <summary>
    /// The check reached the catalog and the stored server answer was replaced.
    /// </summary>
    Checked,

    /// <summary><see cref="ICatalogUpdateService.CheckIfDueAsync"/> found the check already done today.</summary>
    NotDue,
    NothingInstalled,
    /// <summary>
    /// The catalog gave no answer, and the Failure field says why.
    /// </summary>
    Unavailable,
    /// <summary>
    /// Safe mode checks nothing.
    /// </summary>
    SafeMode,
}

/// <summary>What one update check found.</summary>
public sealed record CatalogUpdateCheck(CatalogUpdateCheckStatus Status, CatalogFailure? Failure = null);
