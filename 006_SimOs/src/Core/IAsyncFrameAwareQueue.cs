using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core;

/// <summary>
/// Conflating async queue: a newly added item may replace a pending one, so consumers see the
/// latest data.
/// </summary>
public interface IAsyncFrameAwareQueue<T>
{
    /// Adds a new item (or conflates it). Does not block.
    void AddOrUpdate(T newItem);

    /// Waits asynchronously until a frame is available, then dequeues it.
    Task<T> DequeueAsync(CancellationToken cancellationToken = default);

    /// Synchronously reads the latest frame (useful for FFB device handling).
    bool TryGetLatest(out T item);

    /// Tells the queue it can move to the next frame.
    void CompleteProcessing();

    /// Cancels any active DequeueAsync wait.
    void CancelPendingWait();

    /// Wipes all pending data regardless of sequence.
    void Clear();
}
