using System.Timers;

namespace SimOs.Core.Dashboard.Overlays;

/// <summary>
/// Holds at most one overlay per OverlayType, each with its own one-shot dismiss timer.
/// </summary>
public sealed class OverlayManager : IOverlayManager, IDisposable
{
    /// <summary>
    /// Releases resources used by the overlay manager.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        // Only timers are released; overlays stay in the list.
        ClearDismissTimers();
        _disposed = true;
    }


	private readonly object _lock = new object();
	private readonly List<IOverlayState> _activeOverlays = new List<IOverlayState>();
	private readonly Dictionary<OverlayType, System.Timers.Timer> _dismissTimers = new Dictionary<OverlayType, System.Timers.Timer>();
	private bool _disposed;

	/// <summary>
	/// Gets the winning overlay: highest priority first, then most recently activated.
	/// </summary>
	public IOverlayState? ActiveOverlay
	{
		get
		{
			lock (_lock)
			{
				return GetActiveOverlaySnapshot();
			}
		}
	}

	/// <summary>
	/// Gets all active overlays ordered by priority, then most recent activation.
	/// </summary>
	public IReadOnlyList<IOverlayState> ActiveOverlays
	{
		get
		{
			lock (_lock)
			{
				return GetActiveOverlaySnapshots();
			}
		}
	}

	/// <summary>
	/// Indicates whether any overlay is active.
	/// </summary>
	public bool IsOverlayVisible => ActiveOverlay != null;

	public event Action<IOverlayState?>? OverlayChanged;


	/// <summary>
	/// Activates an overlay by replacing an existing overlay of the same type.
	/// </summary>
	public void ShowOverlay(IOverlayState state)
	{
		ArgumentNullException.ThrowIfNull(state, "state");
		IOverlayState? currentOverlay;
		System.Timers.Timer? temporaryTimer;
		lock (_lock)
		{
			// Removes any overlay of the same type and its timer first, so the new state's timer
			// is the only one for that type.
			RemoveOverlayLocked(state.Type, out temporaryTimer);
			_activeOverlays.Add(state);
			StartDismissTimerLocked(state);
			currentOverlay = GetActiveOverlaySnapshot();
		}
		// Disposed outside the lock so disposal never runs while other threads wait on it.
		temporaryTimer?.Dispose();
		// Listeners get the winner after the change, which may not be the overlay just shown.
		this.OverlayChanged?.Invoke(currentOverlay);
	}

	/// <summary>
	/// Replaces an active overlay of the same type without restarting its timer.
	/// </summary>
	public void UpdateOverlay(IOverlayState state)
	{
		ArgumentNullException.ThrowIfNull(state, "state");
		bool flag;
		IOverlayState? currentOverlay = null;
		lock (_lock)
		{
			// Does nothing when no overlay of this type is active; the old timer keeps running
			// with its original interval.
			int num = _activeOverlays.FindIndex((IOverlayState o) => o.Type == state.Type);
			flag = num >= 0;
			if (num >= 0)
			{
				_activeOverlays[num] = state;
				currentOverlay = GetActiveOverlaySnapshot();
			}
		}
		if (flag)
		{
			this.OverlayChanged?.Invoke(currentOverlay);
		}
	}

	/// <summary>
	/// Releases every overlay and timer.
	/// </summary>
	public void DismissOverlay()
	{
		List<System.Timers.Timer> timersToStop;
		lock (_lock)
		{
			_activeOverlays.Clear();
			// Timers are copied and the dictionary cleared under the lock, then stopped outside
			// it.
			timersToStop = _dismissTimers.Values.ToList();
			_dismissTimers.Clear();
		}
		foreach (System.Timers.Timer item in timersToStop)
		{
			item.Stop();
			item.Dispose();
		}
		// Raised even if nothing was active.
		this.OverlayChanged?.Invoke(null);
	}

	/// <summary>
	/// Releases one overlay type without affecting other overlays.
	/// </summary>
	public void DismissOverlay(OverlayType type)
	{
		System.Timers.Timer? temporaryTimer;
		IOverlayState? currentOverlay;
		bool flag;
		lock (_lock)
		{
			flag = RemoveOverlayLocked(type, out temporaryTimer);
			currentOverlay = GetActiveOverlaySnapshot();
		}
		temporaryTimer?.Dispose();
		if (flag)
		{
			this.OverlayChanged?.Invoke(currentOverlay);
		}
	}

	/// <summary>
	/// Restarts the active overlay's timer
	/// </summary>
	public void ResetTimer()
	{
		lock (_lock)
		{
			IOverlayState? activeOverlayLocked = GetActiveOverlaySnapshot();
			// Only the winning overlay's timer restarts, and only if it has AutoDismissMs and a
			// live timer; interval taken from the current state.
			if (activeOverlayLocked is { AutoDismissMs: var autoDismissMs } && autoDismissMs.HasValue && _dismissTimers.TryGetValue(activeOverlayLocked.Type, out System.Timers.Timer? value))
			{
				value.Stop();
				value.Interval = autoDismissMs.Value;
				value.Start();
			}
		}
	}

	private IOverlayState? GetActiveOverlaySnapshot()
	{
		return GetActiveOverlaySnapshots().FirstOrDefault();
	}

	private IReadOnlyList<IOverlayState> GetActiveOverlaySnapshots()
	{
		// Later activation wins among equal priorities, the reverse of pop-up ordering.
		return _activeOverlays.OrderByDescending((IOverlayState o) => o.Priority).ThenByDescending((IOverlayState o) => o.ActivatedAt).ToList();
	}

	private void StartDismissTimerLocked(IOverlayState state)
	{
		if (!state.AutoDismissMs.HasValue)
		{
			return;
		}
		SimOs.Core.Dashboard.Overlays.OverlayType stateType = state.Type;
		// AutoReset false makes it fire once; the Elapsed handler runs on a thread-pool thread and
		// takes the lock through DismissOverlay.
		var timer = new System.Timers.Timer(state.AutoDismissMs.Value)
		{
			AutoReset = false
		};
		timer.Elapsed += delegate
		{
			DismissOverlay(stateType);
		};
		_dismissTimers[stateType] = timer;
		timer.Start();
	}

	private bool RemoveOverlayLocked(OverlayType type, out System.Timers.Timer? timer)
	{
		timer = null;
		int num = _activeOverlays.FindIndex((IOverlayState o) => o.Type == type);
		if (num < 0)
		{
			return false;
		}
		_activeOverlays.RemoveAt(num);
		// An overlay without AutoDismissMs has no timer, yet removal still counts as success.
		if (!_dismissTimers.Remove(type, out timer))
		{
			return true;
		}
		// Stopped here but left for the caller to dispose outside the lock.
		timer.Stop();
		return true;
	}

	private void ClearDismissTimers()
	{
		List<System.Timers.Timer> list;
		lock (_lock)
		{
			list = _dismissTimers.Values.ToList();
			_dismissTimers.Clear();
		}
		foreach (System.Timers.Timer item in list)
		{
			item.Stop();
			item.Dispose();
		}
	}
}
