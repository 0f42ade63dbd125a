using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Dashboard.Persistence;

/// <summary>Loads and saves dashboard layouts plus their selection state.</summary>
/// <remarks>
/// The presentation layer depends on this contract instead of the application-owned dashboard layout store or
/// its configuration files.
/// </remarks>
/// <seealso cref="Serialization.IDashboardJsonService"/>
public interface IDashboardLayoutPersistence
{
    /// <summary>Loads the user settings, falling back to defaults when unreadable.</summary>
    Task<DashboardUserSettings> LoadSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>Loads the catalog of available dashboard layouts.</summary>
    Task<IReadOnlyList<Models.DashboardLayout>> LoadLayoutsAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists the user settings.</summary>
    Task SaveSettingsAsync(DashboardUserSettings settings, CancellationToken cancellationToken = default);

    /// <summary>Saves a layout to the layouts directory, overwriting any layout with the same id.</summary>
    Task SaveLayoutAsync(Models.DashboardLayout layout, CancellationToken cancellationToken = default);

    /// <summary>Deletes a user-created layout; returns whether it existed.</summary>
    Task<bool> DeleteLayoutAsync(string layoutId, CancellationToken cancellationToken = default);

    /// <summary>Records the layout selected by the user and persists the setting.</summary>
    Task SetSelectedLayoutAsync(string layoutId, CancellationToken cancellationToken = default);

    /// <summary>Persists the current mode-cycle positions.</summary>
    Task SaveCycleStatesAsync(IReadOnlyDictionary<string, int> cycleStates, CancellationToken cancellationToken = default);
}
