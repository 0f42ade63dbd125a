using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Persistence;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Diagnostics;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Services;

/// <summary>
/// Provides access to the currently active dashboard layout.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDashboardManager))]
public sealed partial class DashboardManager : ObservableObject, IDashboardManager, IDisposable
{
	private readonly IDashboardJsonService? _jsonService;
	private readonly ILogger<DashboardManager> _logger;
	private readonly IDashboardLayoutPersistence? _persistence;
	private readonly IServiceProvider _serviceProvider;
	private readonly SafeModeState? _safeMode;
	private readonly DashboardAssetStore? _assetStore;
	private readonly List<DashboardLayout> _layouts = new();
	private readonly object _lock = new();
	private readonly Dictionary<string, int> _podCycleStates = new(StringComparer.Ordinal);
	private bool _cycleStatesDirty;
	private bool _disposed;
	private string? _watchedLayoutId;
	private CancellationTokenSource? _saveCts;

	public DashboardManager(
		IServiceProvider serviceProvider,
		ILogger<DashboardManager> logger,
		IDashboardLayoutPersistence? persistence,
		IDashboardJsonService? jsonService = null,
		SafeModeState? safeMode = null,
		DashboardAssetStore? assetStore = null)
	{
		_serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
		_logger = logger;
		_persistence = persistence;
		_jsonService = jsonService;
		_safeMode = safeMode;
		_assetStore = assetStore;

		// Initialize with built-in layouts
		_layouts.AddRange(BuiltInDashboardLayouts.All);
		CurrentLayout = BuiltInDashboardLayouts.SimOsDash ?? BuiltInDashboardLayouts.Fallback;

		// Subscribe to JSON service events for hot-reload
		if (_jsonService != null)
		{
			_jsonService.LayoutReloaded += OnLayoutReloaded;
			_jsonService.LoadError += OnJsonLoadError;
		}
	}

	/// <summary>
	/// Gets whether the manager has been initialized.
	/// </summary>
	public bool IsInitialized { get; private set; }

	private bool IsSafeMode => _safeMode?.IsActive == true;

	/// <summary>
	/// Gets the currently active layout.
	/// </summary>
	public DashboardLayout CurrentLayout { get; private set; }

	/// <summary>
	/// Gets all available layouts in the manager's in-memory catalogue.
	/// </summary>
	public IReadOnlyList<DashboardLayout> AvailableLayouts
	{
		get
		{
			lock (_lock)
			{
				return _layouts.ToList();
			}
		}
	}

	/// <summary>
	/// Occurs when the layout changes.
	/// </summary>
	public event Action<DashboardLayout>? LayoutChanged;

	/// <summary>
	/// Occurs when the stored layout list changes.
	/// </summary>
	public event Action? LayoutCatalogChanged;

	/// <summary>
	/// Initializes the manager from persistence and built-in layouts.
	/// </summary>
	public async Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		if (IsInitialized)
		{
			return;
		}

		try
		{
			var bundledLayouts = BundledDashboardLayouts.Load(BundledDashboardLayouts.DefaultFolder);
			DashboardUserSettings? settings = null;
			IReadOnlyList<DashboardLayout> storedLayouts = Array.Empty<DashboardLayout>();
			if (!IsSafeMode)
			{
				settings = await _persistence!.LoadSettingsAsync(cancellationToken);
				storedLayouts = await _persistence.LoadLayoutsAsync(cancellationToken);
			}

			var addedLayout = false;

			// Merge bundled and stored dashboards
			lock (_lock)
			{
				// Bundled layouts come before stored ones, so on a duplicate Id the first one seen
				// wins and a stored layout cannot replace a built-in or bundled one. Hidden
				// layouts are never added to the catalogue.
				foreach (var layout in bundledLayouts.Concat(storedLayouts))
				{
					if (layout.IsHidden || _layouts.Any(l => l.Id.Equals(layout.Id, StringComparison.Ordinal)))
					{
						continue;
					}

					_layouts.Add(layout);
					addedLayout = true;
				}
			}

			if (addedLayout)
			{
				LayoutCatalogChanged?.Invoke();
			}

			// Restore selected layout
			if (!string.IsNullOrEmpty(settings?.SelectedLayoutId) && !SetLayout(settings.SelectedLayoutId))
			{
				_logger.LogWarning("Saved layout {LayoutId} not found, using default", settings.SelectedLayoutId);
			}

			IsInitialized = true;
			_logger.LogInformation("Dashboard manager initialized with {LayoutCount} layouts", _layouts.Count);
		}
		catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
		{
			// Data and format errors are rethrown so the caller sees them, and IsInitialized stays
			// false in that case.
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to initialize dashboard manager");
			IsInitialized = true; // Mark as initialized anyway to prevent retry loops
		}
	}

	/// <summary>
	/// Sets the current layout.
	/// </summary>
	public bool SetLayout(string layoutId)
	{
		// When the Id is not found directly and it splits into a parent and a variant, the variant
		// is built from the parent on demand.
		var (parentId, variantId) = DashboardColorways.SplitKey(layoutId);
		lock (_lock)
		{
			foreach (var layout in _layouts)
			{
				if (layout.Id.Equals(layoutId, StringComparison.Ordinal))
				{
					SetLayoutInternal(layout);
					return true;
				}
			}

			// Selectable colorway variants are synthesized from their parent without duplicating every widget in storage.
			if (variantId is not null)
			{
				foreach (var layout in _layouts)
				{
					if (layout.Id.Equals(parentId, StringComparison.Ordinal))
					{
						SetLayoutInternal(DashboardColorways.Apply(layout, variantId));
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Sets the current layout to the specified layout (used for preview).
	/// </summary>
	public void SetLayout(DashboardLayout layout)
	{
		ArgumentNullException.ThrowIfNull(layout);
		SetLayoutInternal(layout);
	}

	/// <summary>
	/// Replaces the current layout in-memory (used for hot-reload from JSON file).
	/// </summary>
	public void ReloadCurrentLayout(DashboardLayout layout)
	{
		ArgumentNullException.ThrowIfNull(layout);
		// Cycle states are cleared even when the Id is unchanged, because the pods in the reloaded
		// file may differ.
		ResetPodCycleStates();
		CurrentLayout = layout;

		// Update the layout in the list if it exists
		lock (_lock)
		{
			var index = _layouts.FindIndex(l => l.Id.Equals(layout.Id, StringComparison.Ordinal));
			if (index >= 0)
			{
				_layouts[index] = layout;
			}
			else if (!layout.IsHidden)
			{
				_layouts.Add(layout);
			}
		}

		_logger.LogInformation("Hot-reloaded layout: {LayoutId}", layout.Id);
		// Both events fire because the Id may not change, so listeners that only watch for a new
		// Id would otherwise miss the reload.
		LayoutCatalogChanged?.Invoke();
		LayoutChanged?.Invoke(layout);
	}

	/// <summary>
	/// Starts hot-reload watching for the current layout's JSON file.
	/// Marks the manager as watching the layout so successful file changes can be applied.
	/// </summary>
	/// <returns>The file path being watched, or null if JSON service is unavailable.</returns>
	public async Task<string?> StartHotReloadAsync(CancellationToken cancellationToken = default)
	{
		if (_jsonService == null)
		{
			_logger.LogWarning("JSON service not available for hot-reload");
			return null;
		}

		// No watch starts when the current layout's Id does not map to a valid file path.
		if (!DashboardLayoutFilePath.TryGet(_jsonService.DashboardsFolder, CurrentLayout.Id, out var filePath))
		{
			return null;
		}

		// Export current layout to file first
		await _jsonService.ExportBuiltInLayoutAsync(CurrentLayout, cancellationToken);

		// Start watching
		_jsonService.StartWatching(filePath);
		_logger.LogInformation("Started hot-reload for layout: {LayoutId} at {Path}", CurrentLayout.Id, filePath);

		HotReloadFilePath = filePath;
		_watchedLayoutId = CurrentLayout.Id;
		IsHotReloadActive = true;
		return filePath;
	}

	/// <summary>
	/// Stops hot-reload watching.
	/// </summary>
	public void StopHotReload()
	{
		_jsonService?.StopWatching();
		_logger.LogInformation("Stopped hot-reload");
		IsHotReloadActive = false;
		HotReloadFilePath = null;
		_watchedLayoutId = null;
	}

	/// <summary>
	/// Gets whether hot-reload is currently active.
	/// </summary>
	[ObservableProperty]
	public partial bool IsHotReloadActive { get; private set; }

	/// <summary>
	/// Gets the file path being watched for hot-reload.
	/// </summary>
	[ObservableProperty]
	public partial string? HotReloadFilePath { get; private set; }

	/// <summary>
	/// Gets the cycle state for a pod.
	/// </summary>
	public int GetPodCycleState(string podId)
	{
		lock (_lock)
		{
			return _podCycleStates.TryGetValue(podId, out var state) ? state : 0;
		}
	}

	/// <summary>
	/// Advances the cycle state for a pod.
	/// </summary>
	public int AdvancePodCycle(string podId, int maxCycles)
	{
		// With zero or one cycle there is nothing to advance, so the state stays 0 and nothing is
		// stored.
		if (maxCycles <= 1)
		{
			return 0;
		}

		int newState;
		lock (_lock)
		{
			var current = GetPodCycleState(podId);
			// Wraps around, e.g. with maxCycles 3 the states run 0, 1, 2, 0.
			newState = (current + 1) % maxCycles;
			_podCycleStates[podId] = newState;
			_cycleStatesDirty = true;
		}

		ScheduleCycleStatePersistence();
		return newState;
	}

	/// <summary>
	/// Resets all pod cycle states.
	/// </summary>
	public void ResetPodCycleStates()
	{
		bool changed;
		lock (_lock)
		{
			changed = _podCycleStates.Count > 0;
			_podCycleStates.Clear();
			// The dirty flag is only ever set here, never cleared, so a pending save still runs
			// when nothing changed in this call.
			_cycleStatesDirty = _cycleStatesDirty || changed;
		}

		if (changed)
		{
			ScheduleCycleStatePersistence();
		}
	}

	/// <summary>
	/// Saves the given layout to persistence.
	/// </summary>
	public async Task<bool> SaveLayoutAsync(DashboardLayout layout, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(layout);

		if (IsSafeMode)
		{
			_logger.LogWarning("Cannot save layout in safe mode: {LayoutId}", layout.Id);
			return false;
		}

		if (layout.IsBuiltIn)
		{
			_logger.LogWarning("Cannot save built-in layout: {LayoutId}", layout.Id);
			return false;
		}

		var validationErrors = layout.Validate();
		if (validationErrors.Count > 0)
		{
			_logger.LogWarning("Layout validation failed: {Errors}", string.Join(", ", validationErrors));
			return false;
		}

		lock (_lock)
		{
			// Checked before writing so a built-in Id never reaches persistence. The check is
			// repeated after the await because the catalogue may change while the save runs.
			if (_layouts.Any(existing => existing.IsBuiltIn && existing.Id.Equals(layout.Id, StringComparison.Ordinal)))
			{
				_logger.LogWarning("Cannot overwrite built-in layout: {LayoutId}", layout.Id);
				return false;
			}
		}

		await _persistence!.SaveLayoutAsync(layout, cancellationToken);

		lock (_lock)
		{
			var index = _layouts.FindIndex(l => l.Id.Equals(layout.Id, StringComparison.Ordinal));
			if (index >= 0)
			{
				if (_layouts[index].IsBuiltIn)
				{
					_logger.LogWarning("Cannot overwrite built-in layout: {LayoutId}", layout.Id);
					return false;
				}

				_layouts[index] = layout;
			}
			else
			{
				_layouts.Add(layout);
			}
		}

		_logger.LogInformation("Saved layout: {LayoutId}", layout.Id);
		LayoutCatalogChanged?.Invoke();

		// If this is the current layout, update it
		if (CurrentLayout.Id.Equals(layout.Id, StringComparison.Ordinal))
		{
			CurrentLayout = layout;
			LayoutChanged?.Invoke(layout);
		}

		// Asset cleanup runs only after the catalogue is updated, so images used by the saved
		// layout count as referenced.
		await RemoveUnreferencedAssetsAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Deletes a layout by ID.
	/// </summary>
	public async Task<bool> DeleteLayoutAsync(string layoutId, CancellationToken cancellationToken = default)
	{
		if (IsSafeMode)
		{
			_logger.LogWarning("Cannot delete layout in safe mode: {LayoutId}", layoutId);
			return false;
		}

		// Check if it's a built-in layout
		lock (_lock)
		{
			var layout = _layouts.FirstOrDefault(l => l.Id.Equals(layoutId, StringComparison.Ordinal));
			if (layout == null)
			{
				_logger.LogDebug("Layout not found for deletion: {LayoutId}", layoutId);
				return false;
			}

			if (layout.IsBuiltIn)
			{
				_logger.LogWarning("Cannot delete built-in layout: {LayoutId}", layoutId);
				return false;
			}
		}

		// The in-memory entry is removed only after persistence confirms the delete, so the
		// catalogue never drops a layout that is still stored.
		if (!await _persistence!.DeleteLayoutAsync(layoutId, cancellationToken))
		{
			_logger.LogDebug("Layout was not deleted from persistence: {LayoutId}", layoutId);
			return false;
		}

		lock (_lock)
		{
			_layouts.RemoveAll(layout => layout.Id.Equals(layoutId, StringComparison.Ordinal));
		}

		LayoutCatalogChanged?.Invoke();

		// Stop hot-reload if watching deleted layout
		if (_watchedLayoutId?.Equals(layoutId, StringComparison.Ordinal) == true)
		{
			StopHotReload();
		}

		// If this is the current layout, switch to default
		if (CurrentLayout.Id.Equals(layoutId, StringComparison.Ordinal))
		{
			// A deleted current layout falls back to the default built-in layout.
			SetLayout(BuiltInDashboardLayouts.SimOsDash);
		}

		_logger.LogInformation("Deleted layout: {LayoutId}", layoutId);
		await RemoveUnreferencedAssetsAsync(cancellationToken);
		return true;
	}

	private async Task RemoveUnreferencedAssetsAsync(CancellationToken cancellationToken)
	{
		if (_assetStore == null)
		{
			return;
		}

		try
		{
			await _assetStore.RemoveUnreferencedAsync(AvailableLayouts, cancellationToken);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Dashboard images could not be cleaned up");
		}
	}

	/// <inheritdoc/>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_saveCts?.Cancel();
		_saveCts?.Dispose();

		if (_jsonService != null)
		{
			_jsonService.LayoutReloaded -= OnLayoutReloaded;
			_jsonService.LoadError -= OnJsonLoadError;
		}
	}

	private void SetLayoutInternal(DashboardLayout layout)
	{
		// Selecting the layout that is already current does nothing, so cycle states and the saved
		// selection stay as they are.
		if (CurrentLayout.Id == layout.Id)
		{
			return;
		}

		CurrentLayout = layout;
		ResetPodCycleStates();
		LayoutChanged?.Invoke(layout);

		// Persist selection (fire and forget)
		if (!IsSafeMode)
		{
			_ = PersistSelectedLayoutAsync(layout.Id);
		}
	}

	private void OnLayoutReloaded(DashboardLayout layout)
	{
		// Only reloads for the layout being watched are applied. Events for other files are
		// ignored.
		if (_watchedLayoutId != null && layout.Id.Equals(_watchedLayoutId, StringComparison.Ordinal))
		{
			ReloadCurrentLayout(layout);
		}
	}

	private void OnJsonLoadError(string error)
	{
		_logger.LogWarning("Dashboard JSON load error: {Error}", error);
	}

	private async Task PersistSelectedLayoutAsync(string layoutId)
	{
		try
		{
			await _persistence!.SetSelectedLayoutAsync(layoutId);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to persist selected layout");
		}
	}

	private void ScheduleCycleStatePersistence()
	{
		if (IsSafeMode)
		{
			return;
		}

		// Debounce: every change restarts a 5-second timer, so a burst of cycle advances leads to
		// a single save 5 seconds after the last one.
		_saveCts?.Cancel();
		_saveCts = new CancellationTokenSource();
		_ = Task.Delay(TimeSpan.FromSeconds(5), _saveCts.Token)
			.ContinueWith(async _ =>
			{
				if (_cycleStatesDirty)
				{
					await PersistCycleStatesAsync();
				}
			}, TaskContinuationOptions.OnlyOnRanToCompletion);
	}

	private async Task PersistCycleStatesAsync()
	{
		try
		{
			IReadOnlyDictionary<string, int> states;
			lock (_lock)
			{
				states = new Dictionary<string, int>(_podCycleStates);
				// The dirty flag is cleared together with taking the snapshot, so a change made
				// during the save marks the state dirty again.
				_cycleStatesDirty = false;
			}

			await _persistence!.SaveCycleStatesAsync(states);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to persist cycle states");
		}
	}

	/// <summary>
	/// Gets the current pod cycle states for persistence.
	/// </summary>
	public IReadOnlyDictionary<string, int> GetCycleStates()
	{
		lock (_lock)
		{
			return new Dictionary<string, int>(_podCycleStates);
		}
	}

	/// <summary>
	/// Gets the current measurement preferences from the application core.
	/// </summary>
	public MeasurementPreferences GetMeasurementPreferences()
	{
		// Resolved on each call rather than injected. Without an ApplicationCore or configuration
		// the default preferences are returned.
		var core = _serviceProvider.GetService(typeof(ApplicationCore)) as ApplicationCore;
		return core?.AppConfiguration?.GetMeasurementPreferences() ?? default;
	}
}
