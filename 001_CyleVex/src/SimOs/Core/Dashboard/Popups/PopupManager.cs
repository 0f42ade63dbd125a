/*
 * Keeps a locked list of popups keyed by Id: showing one replaces any with the same Id, and the
 * dismiss methods remove by Id, definition, type or all. Each change fires PopupsChanged with the
 * visible set. Expiry has no timer, so callers must call Update periodically.
 */
namespace SimOs.Core.Dashboard.Popups;

public sealed class PopupManager : IPopupManager
{
	private readonly int _maxVisiblePopups;
	private readonly object _lock = new object();
	private readonly List<ActivePopup> _popups = new List<ActivePopup>();

	public IReadOnlyList<ActivePopup> ActivePopups
	{
		get
		{
			lock (_lock)
			{
				// Highest priority first, oldest first among equals, capped at _maxVisiblePopups;
				// e.g. with the default 3 and five popups, the last two in that order stay queued
				// until others leave.
				return _popups.OrderByDescending((ActivePopup p) => p.Priority).ThenBy((ActivePopup p) => p.CreatedAt).Take(_maxVisiblePopups)
					.ToList();
			}
		}
	}

	public bool HasActivePopups
	{
		get
		{
			lock (_lock)
			{
				return _popups.Count > 0;
			}
		}
	}

	public event Action<IReadOnlyList<ActivePopup>>? PopupsChanged;

	public PopupManager(int maxVisiblePopups = 3)
	{
		_maxVisiblePopups = maxVisiblePopups;
	}

	public void ShowPopup(ActivePopup popup)
	{
		ArgumentNullException.ThrowIfNull(popup, "popup");
		lock (_lock)
		{
			_popups.RemoveAll((ActivePopup p) => p.Id == popup.Id);
			_popups.Add(popup);
		}
		NotifyChanged();
	}

	public void DismissPopup(string popupId)
	{
		bool flag;
		lock (_lock)
		{
			flag = _popups.RemoveAll((ActivePopup p) => p.Id == popupId) > 0;
		}
		if (flag)
		{
			NotifyChanged();
		}
	}

	public void DismissPopupsByDefinitionId(string definitionId)
	{
		bool flag;
		lock (_lock)
		{
			flag = _popups.RemoveAll((ActivePopup popup) => popup.DefinitionId == definitionId) > 0;
		}
		if (flag)
		{
			NotifyChanged();
		}
	}

	public void DismissPopupsByType(PopupType type)
	{
		bool flag;
		lock (_lock)
		{
			flag = _popups.RemoveAll((ActivePopup p) => p.Type == type) > 0;
		}
		if (flag)
		{
			NotifyChanged();
		}
	}

	public void DismissAll()
	{
		bool flag;
		lock (_lock)
		{
			flag = _popups.Count > 0;
			_popups.Clear();
		}
		if (flag)
		{
			NotifyChanged();
		}
	}

	public void Update()
	{
		DateTimeOffset now = DateTimeOffset.UtcNow;
		bool flag;
		lock (_lock)
		{
			// Null DurationMs never expires; DurationMs 2000 created at t=0 goes on the first
			// Update at or after t=2s.
			flag = _popups.RemoveAll((ActivePopup p) => p.DurationMs.HasValue && (now - p.CreatedAt).TotalMilliseconds >= (double)p.DurationMs.Value) > 0;
		}
		if (flag)
		{
			NotifyChanged();
		}
	}

	private void NotifyChanged()
	{
		this.PopupsChanged?.Invoke(ActivePopups);
	}
}
