/*
 * Calls a frame callback at a fixed interval from an async loop. Each tick keeps the newest queued
 * item as the current frame and passes it to the callback; before any item arrives it passes the
 * default item instead.
 */
using System.Diagnostics;

namespace SimOs.Core
{
    /// <summary>
    /// Reads the newest queued item at a fixed cadence, then falls back to the supplied default
    /// item when no telemetry has arrived yet.
    /// </summary>
    public sealed class TelemetryConsumer<T>
    {
        private readonly CancellationToken _cancellationToken;
        private readonly T _defaultItem;
        private readonly TimeSpan _frameInterval;
        private readonly IAsyncFrameAwareQueue<T> _queue;

        public TelemetryConsumer(
            IAsyncFrameAwareQueue<T> queue,
            TimeSpan frameInterval,
            CancellationToken cancellationToken,
            T defaultItem = default!
        )
        {
            _queue = queue;
            _frameInterval = frameInterval;
            _cancellationToken = cancellationToken;
            _defaultItem = defaultItem;
        }

        public async Task StartAsync(Func<T, Task> onFrame)
        {
            // Yielding first lets StartAsync return a running Task to the caller before the first
            // tick runs.
            await Task.Yield();

            T? lastItem = default;
            var stopWatch = new Stopwatch();
            while (!_cancellationToken.IsCancellationRequested)
            {
                stopWatch.Restart();

                if (_queue.TryGetLatest(out var item) && item != null)
                {
                    lastItem = item;
                }

                // For a value type T, lastItem is never null, so default(T) is used instead of
                // _defaultItem. If both are null, that tick skips the callback.
                if ((lastItem ?? _defaultItem) is { } frame)
                {
                    await onFrame(frame);
                }

                var elapsed = stopWatch.Elapsed;
                // Elapsed includes the callback's time. A 16 ms interval with a 5 ms callback
                // waits 11 ms. A callback that runs longer than the interval starts the next tick
                // at once.
                var delay = _frameInterval - elapsed;
                if (delay > TimeSpan.Zero)
                {
                    // A cancellation during this wait makes Task.Delay throw, so StartAsync ends
                    // as cancelled instead of completing normally.
                    await Task.Delay(delay, _cancellationToken);
                }
            }
        }
    }
}
