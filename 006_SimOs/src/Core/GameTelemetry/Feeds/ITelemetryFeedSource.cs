namespace SimOs.Core.GameTelemetry.Feeds;

/// <summary>
/// Provides telemetry from a replay file or other looping source. The feed
/// wraps around when it reaches the end of the data rather than stopping.
/// </summary>
public interface ITelemetryFeedSource : IAsyncDisposable
{
    /// <summary>
    /// Current playback position within the feed.
    /// </summary>
    TimeSpan Position { get; }

    /// <summary>
    /// Length of the underlying data before the feed loops.
    /// </summary>
    TimeSpan Duration { get; }

    /// <summary>
    /// Whether the feed source is currently running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Raised when the feed wraps around to the beginning of the data.
    /// </summary>
    event EventHandler Looped;

    /// <summary>
    /// Starts playing from the given offset.
    /// </summary>
    Task StartAsync(TimeSpan startOffset, CancellationToken cancellationToken);

    /// <summary>
    /// Pauses playback without stopping or clearing the feed.
    /// </summary>
    void Pause();

    /// <summary>
    /// Resumes playback of a previously paused feed.
    /// </summary>
    void Resume();

    /// <summary>
    /// Seeks to a position in the feed.
    /// </summary>
    void Seek(TimeSpan position);
}
