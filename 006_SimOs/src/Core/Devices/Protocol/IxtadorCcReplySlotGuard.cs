namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// Serialises guarded sends: each send waits until the previous send's reply has been consumed,
/// or until that reply's window has elapsed, before it goes out.
/// Usage: hold the lease across the send; call <see cref="NotifyReplyConsumed"/> once the reply is read.
/// </summary>
public sealed class IxtadorCcReplySlotGuard : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeSpan _replyTimeout;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeProvider _timeProvider;
    private TaskCompletionSource? _outstandingReply;
    private long _outstandingSince;
    private bool _disposed;

    public IxtadorCcReplySlotGuard() : this(IxtadorCcTransport.ReplySlotTimeout, DelayAsync, TimeProvider.System)
    {
    }

    internal IxtadorCcReplySlotGuard(TimeSpan replyTimeout, Func<TimeSpan, CancellationToken, Task> delay,
        TimeProvider timeProvider)
    {
        _replyTimeout = replyTimeout;
        _delay = delay;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Whether a send has left its reply unconsumed.
    /// </summary>
    public bool HasOutstandingReply => Volatile.Read(ref _outstandingReply) is not null;

    /// <summary>Runs <paramref name="send"/> once the previous reply is consumed or its window has passed,
    /// and marks a new reply as outstanding.</summary>
    public async Task<T> RunGuardedAsync<T>(Func<Task<T>> send, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(send);

        // The gate lets only one send at a time check the slot and mark a new reply, so two sends
        // cannot both see the slot free.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Waiting ends on either consumption or the window, so a reply that never arrives
            // delays the next send by at most the timeout.
            await WaitForReplySlotAsync(cancellationToken).ConfigureAwait(false);

            // Marked before the send so that a reply consumed during the send finds the slot
            // already set.
            ExpectReply();
            return await send().ConfigureAwait(false);
        }
        finally
        {
            try
            {
                // Dispose may have freed the semaphore while a send was in flight; releasing it
                // then throws and is ignored.
                _gate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Ends the outstanding reply's window.
    /// </summary>
    public void NotifyReplyConsumed()
    {
        // Idempotent: a second notification finds nothing outstanding.
        Interlocked.Exchange(ref _outstandingReply, null)?.TrySetResult();
    }

    private static Task DelayAsync(TimeSpan duration, CancellationToken cancellationToken) =>
        Task.Delay(duration, cancellationToken);

    private async Task WaitForReplySlotAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource? outstanding = Volatile.Read(ref _outstandingReply);

        if (outstanding is null)
        {
            return;
        }

        // The window of the reply already waited on, not a fresh one.
        TimeSpan remaining = RemainingReplyWindow();

        // Once the window has fully passed the next send goes out at once without waiting on the
        // reply.
        if (remaining <= TimeSpan.Zero)
        {
            return;
        }

        Task elapsed = _delay(remaining, cancellationToken);
        // A cancelled delay completes the WhenAny without throwing, so the token is checked
        // afterwards and cancellation during this wait stops the send.
        await Task.WhenAny(outstanding.Task, elapsed).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
    }

    private void ExpectReply()
    {
        // The timestamp is written before the reply source, so a reader that sees the new source
        // also sees its start time.
        Volatile.Write(ref _outstandingSince, _timeProvider.GetTimestamp());
        // Continuations run asynchronously so that a consumer calling NotifyReplyConsumed does not
        // run the waiting send inline.
        Volatile.Write(ref _outstandingReply, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    }

    /// <summary>
    /// What is left of the window that started with the outstanding reply.
    /// </summary>
    private TimeSpan RemainingReplyWindow()
    {
        TimeSpan waited = _timeProvider.GetElapsedTime(Volatile.Read(ref _outstandingSince));

        // Clamped at zero; example: a 500 ms timeout after 200 ms waited leaves 300 ms.
        return waited >= _replyTimeout ? TimeSpan.Zero : _replyTimeout - waited;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Completing the outstanding reply releases any send waiting on it before the gate goes
        // away.
        NotifyReplyConsumed();

        try
        {
            _gate.Dispose();
        }
        catch
        {
        }
    }
}
