using SimOs.Models.Ffb;


namespace SimOs.Core;

/// <summary>
/// Queue of FFB frames that can return the latest frame.
/// </summary>
public interface IFfbFrameQueue
{
    /// Number of frames currently queued.
    int Count { get; }

    /// Adds a frame to the queue.
    void Enqueue(FfbFrame frame);

    /// Reads the latest frame, if any.
    bool TryGetLatest(out FfbFrame frame);

    /// Removes all queued frames.
    void Clear();
}
