using System.Diagnostics;

namespace SimOs.Core
{
    /// <summary>
    /// Reads the newest queued item on a steady cadence from a dedicated background thread. The
    /// last seen item is replayed when nothing new has arrived, and the default factory is used
    /// when no item has been seen yet.
    /// </summary>
    public sealed class TelemetryPoller<T> : IDisposable
    {
        private readonly Func<T> _defaultFactory;
        private readonly TimeSpan _frameInterval;
        private readonly IAsyncFrameAwareQueue<T> _queue;
        private readonly Func<bool>? _isActive;
        private readonly HighResolutionWaitTimer _waitTimer;

        // Bumped by ClearCache. Read by the poll loop to notice a reset that happened while it was
        // parked in a wait and, crucially, by callers to detect one that happened during a callback.
        private volatile int _resetGeneration;

        public TelemetryPoller(IAsyncFrameAwareQueue<T> queue, TimeSpan frameInterval, Func<T> defaultFactory, Func<bool>? isActive = null)
        {
            _queue = queue;
            _frameInterval = frameInterval;
            _defaultFactory = defaultFactory;
            _isActive = isActive;
            _waitTimer = new HighResolutionWaitTimer();
        }

        /// <summary>
        /// Drops both the polling-side cached frame and the queue, so the next examined frame falls
        /// back to the default factory rather than a stale one.
        /// </summary>
        public void ClearCache()
        {
            // Bump the generation before clearing the queue, so a poll that sees the empty queue
            // also sees the new generation and drops its cached frame.
            Interlocked.Increment(ref _resetGeneration);
            _queue.Clear();
        }

        internal int CurrentGeneration => Volatile.Read(ref _resetGeneration);

        public Task StartAsync(Func<T, Task> onFrame, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(onFrame);
            return StartAsync((frame, _) => onFrame(frame), ct);
        }

        /// <summary>
        /// onFrame gets the generation the frame was read under. A caller can compare it with
        /// CurrentGeneration to throw away work if ClearCache ran during the callback.
        /// </summary>
        internal Task StartAsync(Func<T, int, Task> onFrame, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(onFrame);

            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled(ct);
            }

            // Continuations are run asynchronously so awaiters do not resume on the poller thread
            // and hold up the next tick.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    Run(onFrame, ct);
                    completion.TrySetResult();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    completion.TrySetCanceled(ct);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            })
            {
                IsBackground = true,
                Name = "Telemetry poller",
            };
            thread.Start();

            return completion.Task;
        }

        public void Dispose()
        {
            _waitTimer.Dispose();
        }

        private void Run(Func<T, int, Task> onFrame, CancellationToken ct)
        {
            // One frame in Stopwatch ticks, derived from the frame interval rather than carried as
            // its own setting. Computed in Stopwatch space so the schedule uses the same clock as
            // the timestamps it is compared to.
            var frameTicks = (long)(Stopwatch.Frequency * _frameInterval.TotalSeconds);
            // A zero or very small interval rounds to 0 ticks. It is raised to 1 so the deadline
            // still moves forward each tick.
            if (frameTicks <= 0)
            {
                frameTicks = 1;
            }

            // Remember the last observed frame so it can be replayed when no new item arrives.
            var lastFrame = default(T);
            var hasLastFrame = false;
            var observedGeneration = _resetGeneration;

            var deadline = Stopwatch.GetTimestamp();

            // Even while inactive, the loop wakes at this cadence to notice when it becomes active
            // again.
            var inactivePollInterval = TimeSpan.FromMilliseconds(250);

            while (!ct.IsCancellationRequested)
            {
                // While inactive, nothing is read and onFrame is not called. Items that arrive
                // meanwhile stay in the queue.
                if (_isActive is not null && !_isActive())
                {
                    // Wait returns false on cancellation, and the loop then exits normally.
                    if (!_waitTimer.Wait(inactivePollInterval, ct))
                    {
                        return;
                    }

                    // Restart the schedule from now, so coming back from an inactive period does
                    // not count the idle time as missed ticks.
                    deadline = Stopwatch.GetTimestamp();
                    continue;
                }

                var currentGeneration = _resetGeneration;
                if (currentGeneration != observedGeneration)
                {
                    // A reset seen here drops the replay cache, so the default factory is used
                    // until a new item arrives.
                    lastFrame = default;
                    hasLastFrame = false;
                    observedGeneration = currentGeneration;
                }

                if (_queue.TryGetLatest(out var item) && item is not null)
                {
                    lastFrame = item;
                    hasLastFrame = true;
                }

                // The default factory runs on every tick until the first item arrives, so it
                // should be cheap. Each call may return a new instance.
                var frame = hasLastFrame ? lastFrame : _defaultFactory();
                // Blocks the poller thread until the callback's task finishes, so the next tick
                // never overlaps the current callback.
                onFrame(frame, observedGeneration).GetAwaiter().GetResult();

                // Deadline stepping: schedule relative to the previous deadline instead of "now +
                // interval". Sleep overshoot then never accumulates across ticks. If one tick runs
                // long, the deadline is reset to now; the missed ticks are skipped rather than
                // replayed back to back, because a catch-up burst would only re-feed the UI with
                // stale samples.
                deadline += frameTicks;
                var now = Stopwatch.GetTimestamp();
                var remainingTicks = deadline - now;
                if (remainingTicks > 0)
                {
                    // Converts Stopwatch ticks to TimeSpan ticks. For example, with a 10 MHz
                    // Stopwatch, 50,000 ticks times 10,000,000 divided by 10,000,000 gives 50,000
                    // TimeSpan ticks, which is 5 ms.
                    var remainingTimespan = TimeSpan.FromTicks(remainingTicks * TimeSpan.TicksPerSecond / Stopwatch.Frequency);
                    if (!_waitTimer.Wait(remainingTimespan, ct))
                    {
                        return;
                    }
                }
                else
                {
                    deadline = now;
                }
            }
        }
    }
}
