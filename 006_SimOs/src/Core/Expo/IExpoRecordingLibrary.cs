/*
 * Contract for a recording library that lists recordings, prepares, switches folder, and creates
 * telemetry feed sources that take a telemetry queue.
 */
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Models;

namespace SimOs.Core.Expo;

public interface IExpoRecordingLibrary
{
    IReadOnlyList<string> Recordings { get; }

    Task PrepareAsync(CancellationToken cancellationToken);

    Task UseFolderAsync(string folder, CancellationToken cancellationToken);

    /// <summary>
    /// timeProvider and exclude are optional. CreateSourceFor instead names one recording.
    /// </summary>
    ITelemetryFeedSource CreateSource(
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        TimeProvider? timeProvider = null,
        string? exclude = null);

    ITelemetryFeedSource CreateSourceFor(
        string recording,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        TimeProvider? timeProvider = null);
}
