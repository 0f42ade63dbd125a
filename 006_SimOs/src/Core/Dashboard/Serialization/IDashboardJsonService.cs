using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Models = SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// Service for loading and saving dashboard JSON layout files.
/// Provides discovery, loading, saving, and live reload of dashboard layouts
/// from the local Dashboards folder.
/// </summary>
public interface IDashboardJsonService
{
    /// <summary>
    /// Gets the directory path where dashboard JSON files are stored.
    /// </summary>
    string DashboardsFolder { get; }

    /// <summary>
    /// Gets whether the service is currently watching for file changes.
    /// </summary>
    bool IsWatching { get; }

    /// <summary>
    /// Gets the path being watched, or null if not watching.
    /// </summary>
    string? WatchedFilePath { get; }

    /// <summary>
    /// Raised when the watched layout file changed externally and was reloaded.
    /// </summary>
    event Action<Models.DashboardLayout>? LayoutReloaded;

    /// <summary>
    /// Raised with an error message when reloading the watched layout file fails.
    /// </summary>
    event Action<string>? LoadError;

    /// <summary>
    /// Loads a dashboard from a file path.
    /// </summary>
    /// <param name="filePath">Path to the JSON file to load.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>The loaded DashboardLayout, or null if loading failed.</returns>
    Task<Models.DashboardLayout> LoadAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a dashboard layout to a file path.
    /// </summary>
    Task SaveAsync(Models.DashboardLayout layout, string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports an app-owned built-in layout into the user-visible dashboards folder without changing the running catalog.
    /// </summary>
    Task ExportBuiltInLayoutAsync(Models.DashboardLayout layout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts watching a layout file for external changes; a reload raises LayoutReloaded, a failed reload
    /// raises LoadError.
    /// </summary>
    void StartWatching(string filePath);

    /// <summary>
    /// Stops watching the current file.
    /// </summary>
    void StopWatching();

    /// <summary>
    /// Lists all dashboard files in the dashboards folder.
    /// </summary>
    Task<IReadOnlyList<DashboardManifest>> ListDashboardsAsync(CancellationToken cancellationToken = default);

}
