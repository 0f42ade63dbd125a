/*
 * Collects changed axes as bits of one int and hands the whole set out at most once per interval,
 * or at once through TakeAll; each take clears the set with an atomic exchange.
 */
using System.Diagnostics;
using System.Threading;

namespace SimOs.Core.Devices.Joysticks;

internal sealed class AxisChangeBatch
{
    private readonly long _intervalTicks;
    private int _pending;
    private long _lastFlushTimestamp;

    public AxisChangeBatch(TimeSpan interval)
    {
        // Converts the interval to Stopwatch ticks; for example, 16 ms at a 10 MHz frequency gives
        // 160000 ticks.
        _intervalTicks = (long)(interval.TotalSeconds * Stopwatch.Frequency);
    }

    public bool HasPending => Volatile.Read(ref _pending) != 0;

    public void Mark(int axis)
    {
        Interlocked.Or(ref _pending, 1 << axis);
    }

    public bool TryTake(long timestamp, out int axes)
    {
        if (!HasPending || timestamp - _lastFlushTimestamp < _intervalTicks)
        {
            axes = 0;
            return false;
        }

        axes = Interlocked.Exchange(ref _pending, 0);
        _lastFlushTimestamp = timestamp;
        return axes != 0;
    }

    public bool TakeAll(out int axes)
    {
        axes = Interlocked.Exchange(ref _pending, 0);
        return axes != 0;
    }
}
