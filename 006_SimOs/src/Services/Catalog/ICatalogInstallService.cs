using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Services.Library;

namespace SimOs.Services.Catalog;

/// <summary>
/// Signed-in download of one catalogue item's package into the user's library, never straight
/// onto a wheel.
/// </summary>
public interface ICatalogInstallService
{
    /// <summary>
    /// Installs into the library only, never straight onto a wheel. Installed is raised only when
    /// this succeeds.
    /// </summary>
    Task<CatalogInstallOutcome> InstallAsync(Guid itemId, int version, CatalogInstallTarget target, CancellationToken cancellationToken);

    /// <summary>
    /// Raised on success only, with what was just installed.
    /// </summary>
    event EventHandler<CatalogInstallOutcome>? Installed;
}
