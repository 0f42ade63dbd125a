/*
 * Keeps a rolling input history for a live timeline: left and right percentage series, lane
 * markers, detents and hall lane samples, each pruned by age against MaximumWindowSeconds as new
 * data arrives. Mutations raise Changed, with shared args naming the part that moved (Series, Hall
 * or Lanes), or EventArgs.Empty when no single part is named. Times are raw TimeProvider
 * timestamps. Pausing freezes Now for age calculations while recording keeps going.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SimOs.ViewModels;

public sealed partial class InputTimelineViewModel : ObservableObject
{
	public event EventHandler? Changed;

	public const int MaximumWindowSeconds = 60;

	/// <summary>
	/// A mark with the same lane and label arriving within this gap of the previous repeat extends
	/// that marker instead of adding a new one.
	/// </summary>
	private static readonly TimeSpan RepeatFoldWindow = TimeSpan.FromSeconds(1);

	private readonly TimeProvider _timeProvider;
	private readonly List<InputTimelineSample> _left = [];
	private readonly List<InputTimelineSample> _right = [];
	private readonly List<InputTimelineMarker> _markers = [];
	private readonly List<InputTimelineDetent> _detents = [];
	/// <summary>
	/// Set on each pause toggle and read only through Now while IsPaused is true.
	/// </summary>
	private long _pausedAt;

	public InputTimelineViewModel(TimeProvider timeProvider)
	{
		_timeProvider = timeProvider;
	}

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowHall))]
	private IReadOnlyList<InputTestHallLaneViewModel> hallLanes = [];

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowHall))]
	private bool isHallEnabled = true;

	/// <summary>
	/// Both source properties notify this one, so it updates when either the toggle or the lane
	/// list changes.
	/// </summary>
	public bool ShowHall => IsHallEnabled && HallLanes.Count > 0;

	public IReadOnlyList<InputTimelineSample> LeftSeries => _left;
	public IReadOnlyList<InputTimelineSample> RightSeries => _right;
	public IReadOnlyList<InputTimelineMarker> Markers => _markers;
	public IReadOnlyList<InputTimelineDetent> Detents => _detents;

	[ObservableProperty]
	public partial bool HasWheelNeutral { get; set; }


	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsTenSeconds))]
	[NotifyPropertyChangedFor(nameof(IsThirtySeconds))]
	[NotifyPropertyChangedFor(nameof(IsSixtySeconds))]
	public partial int WindowSeconds { get; set; } = 10;

	public bool IsTenSeconds { get => WindowSeconds == 10; set => SelectWindow(value, 10); }
	public bool IsThirtySeconds { get => WindowSeconds == 30; set => SelectWindow(value, 30); }
	public bool IsSixtySeconds { get => WindowSeconds == MaximumWindowSeconds; set => SelectWindow(value, MaximumWindowSeconds); }

	[ObservableProperty]
	public partial bool IsPaused { get; private set; }

	[ObservableProperty]
	public partial bool ShowRightSeries { get; set; }

	[ObservableProperty]
	public partial bool ShowBite { get; set; }

	[ObservableProperty]
	public partial double BitePercent { get; set; }

	[ObservableProperty]
	public partial string BiteText { get; set; } = string.Empty;

	/// <summary>
	/// Frozen at the pause instant, so ages from SecondsBeforeNow stop growing while paused even
	/// though Record and Mark keep using the live clock.
	/// </summary>
	public long Now => IsPaused ? _pausedAt : _timeProvider.GetTimestamp();

	public double SecondsBeforeNow(long timestamp) => SecondsBefore(timestamp, Now);

	public double SecondsBefore(long timestamp, long now)
		=> _timeProvider.GetElapsedTime(timestamp, now).TotalSeconds;

	/// <summary>
	/// A late timestamp is raised to the series' last one, so a series never goes backwards: last
	/// 500, arrived 480 stores 500. Percent is clamped to 0–100. The sample is always appended, but
	/// Changed fires only when the clamped value differs from the previous sample.
	/// </summary>
	public void Record(bool isRight, double percent, long? arrived = null)
	{
		List<InputTimelineSample> series = isRight ? _right : _left;
		long timestamp = arrived ?? _timeProvider.GetTimestamp();

		if (series.Count > 0)
			timestamp = Math.Max(timestamp, series[^1].Timestamp);

		double clamped = Math.Clamp(percent, 0, 100);
		bool changed = series.Count == 0 || series[^1].Percent != clamped;
		series.Add(new InputTimelineSample(timestamp, clamped));
		Prune(series);
		if (changed)
			Changed?.Invoke(this, InputTimelineChangedEventArgs.Series);
	}

	/// <summary>
	/// Only the lane's newest marker can absorb a repeat, so a different label in between starts a
	/// new run. The gap is measured from LastTimestamp, so marks every 0.8 s keep extending one
	/// marker. Markers whose last repeat is over 60 s old are dropped.
	/// </summary>
	public InputTimelineMarker Mark(InputTestLane lane, string label)
	{
		long now = _timeProvider.GetTimestamp();
		InputTimelineMarker? marker = _markers.FindLast(marker => marker.Lane == lane);

		if (marker is not null
			&& marker.Label == label
			&& _timeProvider.GetElapsedTime(marker.LastTimestamp, now) <= RepeatFoldWindow)
		{
			marker.Count++;
			marker.LastTimestamp = now;
		}
		else
		{
			marker = new InputTimelineMarker(now, lane, label);
			_markers.Add(marker);
		}

		_markers.RemoveAll(marker => _timeProvider
			.GetElapsedTime(marker.LastTimestamp, now).TotalSeconds > MaximumWindowSeconds);

		Changed?.Invoke(this, InputTimelineChangedEventArgs.Lanes);
		return marker;
	}

	/// <summary>
	/// Arrival is clamped to the lane's last sample as in Record, but staleness is judged against
	/// the current clock, not the sample time.
	/// </summary>
	public void RecordHall(InputTestHallLaneViewModel lane, int counts, long? arrived = null)
	{
		long now = _timeProvider.GetTimestamp();
		long timestamp = arrived ?? now;
		if (lane.Samples.Count > 0)
			timestamp = Math.Max(timestamp, lane.Samples[^1].Timestamp);

		lane.Record(timestamp, counts);
		lane.Prune(timestamp => IsStale(timestamp, now));
		Changed?.Invoke(this, InputTimelineChangedEventArgs.Hall);
	}

	public void RecordHeld(InputTestHallLaneViewModel lane, bool isHeld)
	{
		lane.SetHeld(isHeld, _timeProvider.GetTimestamp());
		Changed?.Invoke(this, InputTimelineChangedEventArgs.Hall);
	}

	/// <summary>
	/// Detents are appended unsorted and pruned by their own timestamps, so a detent older than 60
	/// s is removed in the same call that adds it.
	/// </summary>
	public void AddDetent(InputTimelineDetent detent)
	{
		_detents.Add(detent);
		long now = _timeProvider.GetTimestamp();
		_detents.RemoveAll(entry => IsStale(entry.Timestamp, now));
		Changed?.Invoke(this, InputTimelineChangedEventArgs.Lanes);
	}

	/// <summary>
	/// Hall lanes keep their samples here. Only the series, markers and detents are reset.
	/// </summary>
	public void Clear()
	{
		_left.Clear();
		_right.Clear();
		_markers.Clear();
		_detents.Clear();
		Changed?.Invoke(this, EventArgs.Empty);
	}

	[RelayCommand]
	private void TogglePause()
	{
		// Captured before the flag flips, so pausing freezes Now at exactly this instant. On
		// resume, Now returns to the live clock.
		_pausedAt = _timeProvider.GetTimestamp();
		IsPaused = !IsPaused;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private bool IsStale(long timestamp, long now)
		=> _timeProvider.GetElapsedTime(timestamp, now).TotalSeconds > MaximumWindowSeconds;

	/// <summary>
	/// Only a true assignment changes WindowSeconds. Unchecking an option is ignored, so it never
	/// leaves WindowSeconds unset.
	/// </summary>
	private void SelectWindow(bool selected, int seconds)
	{
		if (selected)
			WindowSeconds = seconds;
	}

	/// <summary>
	/// Leading samples are removed only while the next one is also older than 60 s, keeping the
	/// value in effect at the window edge. Example: ages 70, 65, 40 leave 65 and 40. The last
	/// sample is never removed.
	/// </summary>
	private void Prune(List<InputTimelineSample> series)
	{
		long now = _timeProvider.GetTimestamp();
		int removeFrom = 0;
		while (removeFrom < series.Count - 1)
		{
			double age = _timeProvider.GetElapsedTime(series[removeFrom + 1].Timestamp, now).TotalSeconds;
			if (age <= MaximumWindowSeconds)
				break;
			removeFrom++;
		}

		series.RemoveRange(0, removeFrom);
	}

	/// <summary>
	/// Display setting changes raise Changed with no specific part named.
	/// </summary>
	partial void OnHallLanesChanged(IReadOnlyList<InputTestHallLaneViewModel> value) => Changed?.Invoke(this, EventArgs.Empty);
	partial void OnIsHallEnabledChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);
	partial void OnWindowSecondsChanged(int value) => Changed?.Invoke(this, EventArgs.Empty);
	partial void OnShowRightSeriesChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);
	partial void OnShowBiteChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);
	partial void OnBitePercentChanged(double value) => Changed?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The constructor is private, so the three shared instances below are the only values; listeners
/// can read Parts to see what changed.
/// </summary>
public sealed class InputTimelineChangedEventArgs : EventArgs
{
	public static InputTimelineChangedEventArgs Series { get; } = new(InputTimelineParts.Series);
	public static InputTimelineChangedEventArgs Hall { get; } = new(InputTimelineParts.Hall);
	public static InputTimelineChangedEventArgs Lanes { get; } = new(InputTimelineParts.Lanes);

	private InputTimelineChangedEventArgs(InputTimelineParts parts)
	{
		Parts = parts;
	}

	public InputTimelineParts Parts { get; }
}
