using System;

namespace SimOs.Core.Led;

/// <summary>
/// Send eligibility for one retained LED presentation tick.
/// </summary>
internal readonly record struct LedSendDecision(bool Send, bool ForceFull);

/// <summary>
/// Rate limiting and heartbeat policy for the retained LED sender.
/// The caller owns the last-send timestamp and passes it in.
/// </summary>
internal sealed class LedSendClock
{
    /// <summary>Maximum send rate in Hz. Settable per instance.</summary>
    public double MaximumRateHz { get; set; } = DefaultMaximumRateHz;

    public const double DefaultMaximumRateHz = 120.0;

    /// <summary>Heartbeat interval, 1s by default. Settable per instance.</summary>
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _timeProvider;

    public LedSendClock(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// A rate of zero, negative or NaN gives zero, so any change may send at once; the negated test
    /// sends NaN to the zero branch. At 120 Hz the interval is 10,000,000 / 120 = 83,333 ticks,
    /// about 8.3 ms.
    /// </summary>
    public long MinimumIntervalTicks => !(MaximumRateHz <= 0)
        ? (long)(TimeSpan.TicksPerSecond / MaximumRateHz)
        : 0;

    /// <summary>
    /// Decide whether the frame should go out this tick.
    /// </summary>
    /// <param name="changed">Colour-affecting state differs from last tick.</param>
    /// <param name="lastSendTicks">
    /// When the previous frame was sent, in <see cref="DateTimeOffset.UtcTicks"/>.
    /// The caller stores this.
    /// </param>
    /// <remarks>
    /// Together <see cref="MaximumRateHz"/> and <see cref="HeartbeatInterval"/> define all
    /// send cadence: the heartbeat fires a ForceFull whenever it has elapsed
    /// since the last send, even when <paramref name="changed"/> is false.
    /// </remarks>
    public LedSendDecision Decide(bool changed, long lastSendTicks)
    {
        // Ticks come from the injected provider, so a fake provider can drive the clock in tests.
        var now = _timeProvider.GetUtcNow().UtcTicks;
        var elapsedTicks = now - lastSendTicks;

        // The heartbeat is checked first so a due resend is always full, even when a change would
        // also qualify for a normal send.
        if (elapsedTicks >= HeartbeatInterval.Ticks)
            return new LedSendDecision(Send: true, ForceFull: true);

        if (changed && elapsedTicks >= MinimumIntervalTicks)
            return new LedSendDecision(Send: true, ForceFull: false);

        // Default means no send and no forced full frame.
        return default;
    }
}
