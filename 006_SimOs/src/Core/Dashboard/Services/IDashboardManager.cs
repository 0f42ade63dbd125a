using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Services;

/// <summary>
/// Provides access to the currently active dashboard layout.
/// </summary>
public interface IDashboardManager
{
	/// <summary>
	/// Gets whether the manager has been initialized.
	/// </summary>
	bool IsInitialized { get; }

	/// <summary>
	/// Gets the currently active layout.
	/// </summary>
	DashboardLayout CurrentLayout { get; }

	/// <summary>
	/// Gets all available layouts in the manager's in-memory catalogue.
	/// </summary>
	IReadOnlyList<DashboardLayout> AvailableLayouts { get; }

	/// <summary>
	/// Gets whether hot-reload is currently active.
	/// </summary>
	bool IsHotReloadActive { get; }

	/// <summary>
	/// Gets the file path being watched for hot-reload.
	/// </summary>
	string? HotReloadFilePath { get; }

	/// <summary>
	/// Occurs when the layout changes.
	/// </summary>
	event Action<DashboardLayout>? LayoutChanged;

	/// <summary>
	/// Occurs when the manager catalogue or active dashboard is replaced without its identifier changing.
	/// </summary>
	event Action? LayoutCatalogChanged
	{
		// The default implementation has empty accessors, so implementers that do not override it
		// ignore subscriptions and never raise the event.
		add { }
		remove { }
	}

	/// <summary>
	/// Initializes the manager.
	/// </summary>
	Task InitializeAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Sets the current layout.
	/// </summary>
	/// <param name="layoutId">The layout ID to set.</param>
	/// <returns>True if layout was set; false if not found.</returns>
	bool SetLayout(string layoutId);

	/// <summary>
	/// Sets the current layout to the specified layout (used for preview without saving).
	/// </summary>
	/// <param name="layout">The layout to set as current.</param>
	void SetLayout(DashboardLayout layout);

	/// <summary>
	/// Gets the cycle state for a pod.
	/// </summary>
	int GetPodCycleState(string podId);

	/// <summary>
	/// Advances the cycle state for a pod.
	/// </summary>
	int AdvancePodCycle(string podId, int maxCycles);

	/// <summary>
	/// Saves the given layout to persistence.
	/// </summary>
	/// <param name="layout">The layout to save.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task representing the async operation.</returns>
	Task<bool> SaveLayoutAsync(DashboardLayout layout, CancellationToken cancellationToken = default);

	/// <summary>
	/// Deletes the layout with the given ID from persistence.
	/// </summary>
	/// <param name="layoutId">The layout ID to delete.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task representing the async operation.</returns>
	Task<bool> DeleteLayoutAsync(string layoutId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Replaces the current layout in-memory (used for hot-reload from JSON file).
	/// </summary>
	/// <param name="layout">The new layout to use.</param>
	void ReloadCurrentLayout(DashboardLayout layout);

	/// <summary>
	/// Starts hot-reload watching for the current layout's JSON file.
	/// Marks the manager as watching the layout so successful file changes can be applied.
	/// </summary>
	/// <returns>The file path being watched, or null if JSON service is unavailable.</returns>
	Task<string?> StartHotReloadAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Stops hot-reload watching.
	/// </summary>
	void StopHotReload();
}
