using System.Collections.Generic;

namespace SimOs.Core.GameTelemetry.Playback;

/// <summary>
/// Describes how a playback recording is laid out on disk.
/// </summary>
public sealed class RecordingManifest
{
    public int SegmentCount { get; set; }

    public int TotalFrames { get; set; }

    /// <summary>
    /// Offset of each segment's first frame from the start of the stint. 
    /// </summary>
    public List<double> SegmentStartSeconds { get; set; } = new();

    public double DurationSeconds { get; set; }
}
