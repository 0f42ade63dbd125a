using System.Linq;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// A <see cref="System.TimeProvider"/> whose clock is set from the host's, so
/// that anything reading <see cref="System.DateTimeOffset.UtcNow"/> or
/// <see cref="System.Diagnostics.Stopwatch"/> inside a renderer agrees with the
/// host rather than with the slot process's own clock.
///
/// This is the seam that makes out-of-process rendering indistinguishable from
/// in-process: renderers read the clock, and would otherwise read a different
/// epoch and a different tick source. Every frame refreshes both from the
/// host's values.
/// </summary>
public sealed class FrameClock : TimeProvider
{
    /// <summary>
    /// Starts at the Unix epoch until the first Set, so a read before any frame never sees year
    /// one.
    /// </summary>
    private long _utcTicks = DateTimeOffset.UnixEpoch.UtcTicks;
    private long _timestamp;

    /// <summary>
    /// Same frequency as the host's Stopwatch, so host timestamps keep their meaning here.
    /// </summary>
    public override long TimestampFrequency => global::System.Diagnostics.Stopwatch.Frequency;

    public void Set(long utcTicks, long timestamp)
    {
        // Clamped because the DateTimeOffset constructor throws outside this range; a bad host
        // value pins to the edge instead.
        _utcTicks = Math.Clamp(utcTicks, DateTimeOffset.MinValue.UtcTicks, DateTimeOffset.MaxValue.UtcTicks);
        _timestamp = timestamp;
    }

    public override DateTimeOffset GetUtcNow() => new(_utcTicks, TimeSpan.Zero);

    public override long GetTimestamp() => _timestamp;
}
