namespace SimOs.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SimOs.Resources.Strings;

/// <summary>
/// One detent in a wheel or encoder burst.
/// </summary>
/// <param name="Timestamp">
/// Milliseconds at which the detent was seen.
/// </param>
/// <param name="Band">
/// The band the detent arrived in.
/// </param>
/// <param name="IsReversal">
/// True when the detent was a reversal of the burst's direction.
/// </param>
public sealed record InputTimelineDetent(
	long Timestamp,
	InputTimelineBurst Burst,
	int Band,
	bool IsReversal);

/// <summary>
/// The run of detents one press of a wheel or encoder made.
/// </summary>
public sealed class InputTimelineBurst
{
	private readonly List<double> _intervals = new();
	private readonly List<double> _reversalDelays = new();

	public InputTimelineBurst(string name, bool isClockwise, bool isAccelerated, long start)
	{
		Name = name;
		IsClockwise = isClockwise;
		IsAccelerated = isAccelerated;
		LastTimestamp = start;
	}

	public string Name { get; }

	public bool IsClockwise { get; }

	public bool IsAccelerated { get; }

	/// <summary>
	/// Starts at 1, so an unaccelerated run or one that only reports band 1 still shows band 1.
	/// </summary>
	public int HighestBand { get; private set; } = 1;

	public int DetentCount { get; private set; }

	public int ReversalCount => _reversalDelays.Count;

	/// <summary>
	/// Timestamp of the latest detent or reversal.
	/// </summary>
	public long LastTimestamp { get; private set; }

	/// <summary>
	/// True when the last thing added to the run was a reversal.
	/// </summary>
	public bool EndsWithReversal { get; private set; }

	public string Title
	{
		get
		{
			// A single detent has no interval, so it gets its own title before any average is
			// taken.
			if (DetentCount == 1)
				return Format(DeviceInputTestStrings.Burst_SingleFormat, Glyph, Name);

			// An unaccelerated run of two or more detents averages _intervals; Average throws if
			// no detent after the first brought an interval.
			return IsAccelerated
				? Format(DeviceInputTestStrings.Burst_AcceleratedFormat, Glyph, Name, DetentCount, HighestBand)
				: Format(DeviceInputTestStrings.Burst_RhythmFormat, Glyph, Name, DetentCount, _intervals.Average());
		}
	}

	public string Subtitle
	{
		get
		{
			if (ReversalCount == 0)
				return IsAccelerated ? DeviceInputTestStrings.Burst_BandCaption : string.Empty;

			// Reached only with at least one reversal, so Min and Max in DelayRange always have
			// values.
			var delays = _reversalDelays.Count == 1
				? Format(DeviceInputTestStrings.Burst_ReversalFormat, DelayRange)
				: Format(DeviceInputTestStrings.Burst_ReversalsFormat, ReversalCount, DelayRange);

			return delays;
		}
	}

	/// <summary>
	/// True only when the run reversed.
	/// </summary>
	public bool IsSubtitleWarning => ReversalCount > 0;

	public string EventText
	{
		get
		{
			var direction = IsClockwise
				? DeviceInputTestStrings.Direction_Clockwise
				: DeviceInputTestStrings.Direction_Counterclockwise;

			var detents = DetentCount == 1
				? Format(DeviceInputTestStrings.Event_DetentFormat, direction)
				: Format(DeviceInputTestStrings.Event_DetentsFormat, DetentCount, direction);

			// Quotes only the longest reversal delay, while the subtitle shows the whole range.
			return ReversalCount == 0
				? detents
				: Format(DeviceInputTestStrings.Event_ReversedFormat, detents, ReversalCount, _reversalDelays.Max());
		}
	}

	/// <summary>
	/// An exact value once the reversals were all alike, a range otherwise.
	/// </summary>
	private string DelayRange =>
		_reversalDelays.Min().Equals(_reversalDelays.Max())
			? _reversalDelays.Max().ToString("0", CultureInfo.CurrentCulture)
			: Format(DeviceInputTestStrings.Burst_DelayRangeFormat, _reversalDelays.Min(), _reversalDelays.Max());

	private string Glyph => IsClockwise
		? DeviceInputTestStrings.Burst_GlyphClockwise
		: DeviceInputTestStrings.Burst_GlyphCounterclockwise;

	/// <summary>
	/// Clears EndsWithReversal, so it holds only when no detent came after the latest reversal.
	/// </summary>
	public void AddDetent(long timestamp, int band, double? intervalMilliseconds)
	{
		DetentCount++;
		HighestBand = Math.Max(HighestBand, band);
		LastTimestamp = timestamp;
		EndsWithReversal = false;

		// A null interval adds a detent without changing the average, as for the first detent of a
		// run.
		if (intervalMilliseconds is { } interval)
			_intervals.Add(interval);
	}

	/// <summary>
	/// The delay is kept without a detent, so DetentCount counts only detents.
	/// </summary>
	public void AddReversal(long timestamp, double delayMilliseconds)
	{
		// Rounded to a whole millisecond.
		_reversalDelays.Add(Math.Round(delayMilliseconds));
		LastTimestamp = timestamp;
		EndsWithReversal = true;
	}

	private static string Format(string format, params object[] args) =>
		string.Format(CultureInfo.CurrentCulture, format, args);
}
