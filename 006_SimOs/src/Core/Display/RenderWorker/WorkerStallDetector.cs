namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Watches the owner's own publish counter against the worker's completed counter and calls a repeated breach past the
/// grace period a stall. The policy -- which frames count -- stays with the caller: this owns the clock and the breach
/// and recovery bookkeeping.
/// </summary>
internal sealed class WorkerStallDetector
{
    private const int MissesToStall = 2;
    private const int OnTimeToRecover = 2;

    private readonly TimeProvider _time;
    private int _misses;
    private int _onTime;

    public WorkerStallDetector(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>Whether the worker is currently considered stalled.</summary>
    public bool IsStalled { get; private set; }

    public static TimeSpan GracePeriod { get; } = TimeSpan.FromSeconds(1);

    public WorkerStallVerdict Check(long lastPublishedFrame, long lastCompletedFrame, long lastRenderedFrame, long liveSinceTimestamp, bool canRecover)
    {
        // Zero published means nothing has been asked for yet, so nothing can be late.
        if (lastPublishedFrame > 0 && lastCompletedFrame < lastPublishedFrame)
        {
            _onTime = 0;
            // Misses are counted only after the worker has been live for the grace period; a miss
            // inside it also clears the count.
            if (_time.GetElapsedTime(liveSinceTimestamp) < GracePeriod)
            {
                _misses = 0;
                return WorkerStallVerdict.Miss;
            }
            _misses++;
            // Stalled is returned once, on the transition; later misses while stalled stay Miss.
            if (!IsStalled && _misses >= MissesToStall)
            {
                IsStalled = true;
                return WorkerStallVerdict.Stalled;
            }
            return WorkerStallVerdict.Miss;
        }
        _misses = 0;
        if (!IsStalled)
        {
            return WorkerStallVerdict.OnTime;
        }
        // A frame published after the worker last rendered is what a stall shows as well (its forgotten request reached
        // it later): completing those is caught up, not proof the worker renders again.
        if (!canRecover || lastRenderedFrame < lastPublishedFrame)
        {
            _onTime = 0;
            return WorkerStallVerdict.OnTime;
        }
        if (++_onTime < OnTimeToRecover)
        {
            return WorkerStallVerdict.OnTime;
        }
        IsStalled = false;
        _onTime = 0;
        return WorkerStallVerdict.Recovered;
    }

    /// <summary>Marks the worker as stalled.</summary>
    public void MarkStalled()
    {
        IsStalled = true;
        _onTime = 0;
    }

    public void Reset()
    {
        IsStalled = false;
        _misses = 0;
        _onTime = 0;
    }
}
