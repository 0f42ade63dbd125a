using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// One saved wheel-check run: who it was for, when it ran, its result, the
/// app, station and wheel under test, the frame timing and every step.
///
/// Threading: plain data after construction; nothing to synchronize.
/// </summary>
public sealed record WheelCheckRecord
{
	/// <summary>
	/// Schema version of the saved record.
	/// </summary>
	public int Schema { get; init; } = 1;

	/// <summary>
	/// Identity of this run.
	/// </summary>
	public Guid RunId { get; init; }

	public WheelCheckAudience Audience { get; init; }
	public DateTimeOffset StartedUtc { get; init; }
	public DateTimeOffset FinishedUtc { get; init; }
	public WheelCheckRunResult Result { get; init; }
	/// <summary>
	/// Defaults use empty strings and empty objects so a record read without these members never
	/// holds null parts.
	/// </summary>
	public WheelCheckRecordApp App { get; init; } = new WheelCheckRecordApp(string.Empty, string.Empty);
	public WheelCheckRecordStation Station { get; init; } = new WheelCheckRecordStation(string.Empty, false);
	public WheelCheckRecordWheel Wheel { get; init; } = new WheelCheckRecordWheel();

	/// <summary>The frame interval the patterns were built for, in ms.</summary>
	public int FrameIntervalMs { get; init; }

	/// <summary>
	/// Empty by default, so a run with no steps still has a non-null list.
	/// </summary>
	public IReadOnlyList<WheelCheckRecordStep> Steps { get; init; } =
		Array.Empty<WheelCheckRecordStep>();
}
