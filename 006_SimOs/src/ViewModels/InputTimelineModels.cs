/*
 * Timeline data: a timestamped percentage sample, and a lane marker whose Count and LastTimestamp
 * grow as quick repeats are folded into it.
 */
namespace SimOs.ViewModels;

public readonly record struct InputTimelineSample(long Timestamp, double Percent);

public sealed class InputTimelineMarker(long timestamp, InputTestLane lane, string label)
{
	public long Timestamp { get; } = timestamp;
	public long LastTimestamp { get; set; } = timestamp;
	public InputTestLane Lane { get; } = lane;
	public string Label { get; } = label;
	public int Count { get; set; } = 1;
}
