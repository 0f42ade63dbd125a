using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Abstraction for producing rendered frames to shared memory or named pipe.
/// </summary>
public interface ISharedFrameProducer : IAsyncDisposable
{
    /// <summary>
    /// Whether the shared memory region has been initialized.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Whether a consumer is currently connected to the shared memory.
    /// </summary>
    bool IsConsumerConnected { get; }

    /// <summary>
    /// Whether the active device is VoCore 2 USB (parks the on-screen
    /// dashboard while connected). Interface-declared because the shared
    /// consumer adapters are the producer on the dashboard Isolation-OFF
    /// path, where <see cref="IsMpro"/> is the only residency signal.
    /// </summary>
    bool IsMpro { get; }

    /// <summary>
    /// Configuration for the current frame output.
    /// </summary>
    SharedFrameConfiguration Configuration { get; }

    /// <summary>
    /// Current frame statistics (written, dropped, avg write time).
    /// </summary>
    FrameProducerStats Stats { get; }

    /// <summary>
    /// Detected native panel size, if the backend reports one. VoCore reads
    /// it from the attached display (hot-plug); null when no info transaction
    /// has completed yet — callers fall back to device metadata.
    /// </summary>
    (int Width, int Height)? DetectedNativeSize => null;

    /// <summary>
    /// VoCore display features (discrete backlight, touch panel, on-device
    /// frame writer) detected from the attached screen's capabilities.
    /// Callers keep their standard fallbacks when null (info not yet read or
    /// a backend without screen info).
    /// </summary>
    VoCoreDisplayFeatures? VoCoreFeatures => null;

    /// <summary>
    /// Initialize or reinitialize the shared frame buffer.
    /// </summary>
    /// <param name="config">Frame configuration.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if initialization succeeded.</returns>
    Task<bool> InitializeAsync(SharedFrameConfiguration config, CancellationToken cancellationToken = default);

    /// <summary>
    /// Write a frame to the shared memory region. Waits for consumer acknowledgment.
    /// Drops the frame if consumer is too slow to keep up (TWS backpressure).
    /// </summary>
    /// <param name="frameData">Frame data (RGB24, RGB565, or MJPEG).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if frame was written; false if dropped due to backpressure.</returns>
    Task<bool> WriteFrameAsync(ReadOnlyMemory<byte> frameData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Non-blocking frame write for TWS-style backpressure.
    /// Returns true if consumer is ready and frame was consumed quickly.
    /// </summary>
    /// <param name="frameData">Frame data to write.</param>
    /// <returns>True if frame was consumed within ready window.</returns>
    bool TryWriteFrame(ReadOnlySpan<byte> frameData);

    /// <summary>
    /// Notify the remote consumer that the app is shutting down.
    /// Signals specific events for graceful cleanup.
    /// </summary>
    void NotifyShutdown();

    /// <summary>
    /// Set display backlight brightness (0-255).
    /// </summary>
    void SetBrightness(byte brightness);

    /// <summary>
    /// Set touch sensor enable/disable.
    /// </summary>
    void SetTouchEnabled(bool enabled);

    /// <summary>
    /// Set requested output framerate.
    /// </summary>
    void SetFps(byte fps);

    /// <summary>
    /// Set dirty regions for partial frame updates.
    /// </summary>
    /// <param name="regions">Regions to mark as dirty.</param>
    void SetDirtyRegions(IReadOnlyList<DirtyRegion> regions);
}

/// <summary>
/// Snapshot of producer counters; a new instance per read, so fields are consistent with each other
/// but not live.
/// </summary>
public sealed record FrameProducerStats
{
    /// <summary>
    /// Frames handed to the consumer. Together with FramesDropped this counts every write attempt
    /// the producer saw.
    /// </summary>
    public long FramesWritten { get; init; }
    /// <summary>
    /// Frames discarded because the consumer was not ready in time, not because of an error in the
    /// frame data.
    /// </summary>
    public long FramesDropped { get; init; }
    /// <summary>
    /// Mean time spent per write in milliseconds; drops inflate nothing here because a dropped
    /// frame is never written.
    /// </summary>
    public double AverageWriteTimeMs { get; init; }
    public bool IsConsumerConnected { get; init; }
    /// <summary>
    /// Sequence number of the most recent frame, which a consumer can compare against its own to
    /// spot gaps.
    /// </summary>
    public long CurrentFrameSequence { get; init; }
}
