using System;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Tracks, per arriving telemetry frame, whether the player's car is moving,
/// stopped, or whether there is no usable information at all. A handler that
/// waits until "the stop ended" has to distinguish a stopped car from a
/// stopped info stream, which is exactly this tracker's classification.
///
/// The caller samples the monotonic clock (e.g. TimeProvider.GetTimestamp())
/// and passes the tick count with each frame and when classifying; the
/// tracker keeps no timers of its own, stays free of threading concerns, and
/// is deterministic under a test clock.
/// </summary>
public sealed class CarStationaryTracker
{
    /// <summary>Longest gap between frames that still counts as a fresh read.</summary>
    public const int FreshMilliseconds = 500;

    /// <summary>
    /// Monotonic ticks per second, for example Stopwatch.Frequency; it must be above zero.
    /// </summary>
    private readonly long _ticksPerSecond;
    private bool _hasFrame;
    private bool _isNull;
    private float _speed;
    private long _frameTicks;

    public CarStationaryTracker(long ticksPerSecond)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticksPerSecond);
        _ticksPerSecond = ticksPerSecond;
    }

    /// <summary>
    /// Record one arriving frame: whether it carried no usable car, the
    /// ground speed reported with it, and when it arrived. The caller is
    /// responsible for only feeding frames that carry a player's car.
    /// </summary>
    public void OnFrame(bool isNull, float speed, long frameTicks)
    {
        _isNull = isNull;
        _speed = speed;
        _frameTicks = frameTicks;
        _hasFrame = true;
    }

    /// <summary>
    /// Classify the player's car at <paramref name="nowTicks"/>:
    /// <see cref="CarMotion.NoSession"/> when no usable frame is present,
    /// <see cref="CarMotion.Stale"/> when the last frame is older
    /// than <see cref="FreshMilliseconds"/>, and otherwise <see cref="CarMotion.Moving"/>
    /// (speed not zero) or <see cref="CarMotion.Stopped"/> (speed exactly zero).
    /// </summary>
    public CarMotion Classify(long nowTicks)
    {
        // A null frame counts as no session even when it is recent.
        if (!_hasFrame || _isNull)
        {
            return CarMotion.NoSession;
        }

        // Compared by cross-multiplying instead of dividing, so no precision is lost. Example: at
        // 10,000,000 ticks per second, a gap of 6,000,000 ticks is 600 ms, which is stale.
        if ((nowTicks - _frameTicks) * 1000L > FreshMilliseconds * _ticksPerSecond)
        {
            return CarMotion.Stale;
        }

        // Any non-zero speed, including a tiny or negative one, counts as moving; NaN also counts
        // as moving.
        return _speed != 0f ? CarMotion.Moving : CarMotion.Stopped;
    }
}
