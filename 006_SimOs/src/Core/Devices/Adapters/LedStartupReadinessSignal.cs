/*
 * Tracks whether LED startup has become ready, one generation at a time. Begin opens a new
 * generation and returns its number, and reports carry that number back. A report is ignored when
 * its number is not the current one, when the generation is closed, or after disposal. Each waiter
 * gets a task that settles to Ready, Unavailable, TimedOut or Canceled. Moving to a new generation
 * or disposing completes the old pending task with Canceled, so no waiter is left hanging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Core;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Bounded latch over LED startup readiness. Each Begin or Invalidate advances the generation;
/// reports for older generations are ignored, and pending waiters are released as canceled
/// when the generation advances or the signal is disposed.
/// </summary>
internal sealed class LedStartupReadinessSignal(TimeProvider? timeProvider = null) : IDisposable
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly object _sync = new();
    private TaskCompletionSource<LedStartupReadinessOutcome> _pending = CreatePending();
    /// <summary>
    /// Read without the lock as a fast exit for repeated writes; the locked checks still decide.
    /// </summary>
    private volatile bool _satisfied;
    private int _generation;
    private bool _open, _ready, _disposed;
    /// <summary>
    /// Null means the open generation is still undecided; Begin sets null, and closing or disposing
    /// sets Canceled.
    /// </summary>
    private LedStartupReadinessOutcome? _resolved = LedStartupReadinessOutcome.Canceled;

    public int Generation => Volatile.Read(ref _generation);

    public LedStartupReadinessOutcome? Observed
    {
        get
        {
            lock (_sync)
                return _ready ? LedStartupReadinessOutcome.Ready : _resolved;
        }
    }

    public int Begin() => Advance(open: true);
    public void Invalidate() => _ = Advance(open: false);

    public bool NoteQualifyingWrite(int generation)
    {
        if (_satisfied)
            return false;
        TaskCompletionSource<LedStartupReadinessOutcome> pending;
        lock (_sync)
        {
            // Because _resolved is not checked here, a write after Unavailable still marks Ready.
            // Waiters already released with Unavailable keep that result, and later calls to
            // WaitAsync see Ready.
            if (_disposed || !_open || generation != _generation || _ready)
                return false;
            _ready = _satisfied = true;
            _resolved = LedStartupReadinessOutcome.Ready;
            pending = _pending;
        }
        // The task is completed after the lock is released, and its continuations run
        // asynchronously.
        _ = pending.TrySetResult(LedStartupReadinessOutcome.Ready);
        return true;
    }

    public void NoteProducerExhausted(int generation)
    {
        TaskCompletionSource<LedStartupReadinessOutcome> pending;
        lock (_sync)
        {
            // Only the first outcome counts, so exhaustion after Ready or an earlier Unavailable
            // does nothing.
            if (_disposed || !_open || generation != _generation || _ready || _resolved.HasValue)
                return;
            _resolved = LedStartupReadinessOutcome.Unavailable;
            pending = _pending;
        }
        _ = pending.TrySetResult(LedStartupReadinessOutcome.Unavailable);
    }

    public Task<LedStartupReadinessOutcome> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        Task<LedStartupReadinessOutcome> pending;
        lock (_sync)
        {
            // A closed or disposed signal answers Canceled before the token or the timeout is
            // looked at.
            if (_disposed || !_open)
                return Task.FromResult(LedStartupReadinessOutcome.Canceled);
            if (_ready)
                return Task.FromResult(LedStartupReadinessOutcome.Ready);
            if (_resolved is { } resolved)
                return Task.FromResult(resolved);
            pending = _pending.Task;
        }
        if (cancellationToken.IsCancellationRequested)
            return Task.FromResult(LedStartupReadinessOutcome.Canceled);
        // A zero or negative timeout gives TimedOut at once for an undecided generation and never
        // waits.
        return timeout <= TimeSpan.Zero
            ? Task.FromResult(LedStartupReadinessOutcome.TimedOut)
            : BoundAsync(pending, timeout, _timeProvider, cancellationToken);
    }

    public void Dispose()
    {
        TaskCompletionSource<LedStartupReadinessOutcome> pending;
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _open = _ready = _satisfied = false;
            _resolved = LedStartupReadinessOutcome.Canceled;
            pending = _pending;
        }
        _ = pending.TrySetResult(LedStartupReadinessOutcome.Canceled);
    }

    private static TaskCompletionSource<LedStartupReadinessOutcome> CreatePending() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static async Task<LedStartupReadinessOutcome> BoundAsync(
        Task<LedStartupReadinessOutcome> pending,
        TimeSpan timeout,
        TimeProvider timeProvider,
        CancellationToken cancellationToken)
    {
        try
        {
            // The pending task is only ever completed with a result, so the only exceptions here
            // come from the timeout or the token.
            return await pending.WaitAsync(timeout, timeProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return LedStartupReadinessOutcome.TimedOut;
        }
        catch (OperationCanceledException)
        {
            return LedStartupReadinessOutcome.Canceled;
        }
    }

    private int Advance(bool open)
    {
        TaskCompletionSource<LedStartupReadinessOutcome> retired;
        int generation;
        lock (_sync)
        {
            // After disposal the generation stops advancing, and the last number is returned
            // unchanged.
            if (_disposed)
                return _generation;
            retired = _pending;
            _pending = CreatePending();
            // For example, moving from generation 3 to 4 means later reports tagged 3 fail the
            // generation check.
            generation = ++_generation;
            _open = open;
            _ready = _satisfied = false;
            _resolved = open ? null : LedStartupReadinessOutcome.Canceled;
        }
        _ = retired.TrySetResult(LedStartupReadinessOutcome.Canceled);
        return generation;
    }
}
