using System;
using System.Collections.Generic;
using System.Threading;

using SimOs.Core.Devices.Core;

namespace SimOs.Core.Expo;

/// <summary>
/// The Expo clip rotation: a timer per developed wheel, and the rule for when its next
/// clip starts.
/// </summary>
/// <remarks>
/// Kept apart from the booth so the rule can be exercised against a fake clock.
/// </remarks>
public sealed class ExpoClipRotation
{
    private readonly TimeSpan _period;
    private readonly TimeProvider _timeProvider;
    private readonly Random _random;
    private readonly Action<Guid> _onDue;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, ITimer> _timers = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="ExpoClipRotation"/> class.
    /// </summary>
    /// <param name="period">The interval between one clip's start and the next.</param>
    /// <param name="timeProvider">The clock the timers wait on.</param>
    /// <param name="onDue">Called with the wheel's id when its clip should be rolled.</param>
    /// <param name="random">The random source for the first interval's offset; the shared
    /// instance when omitted.</param>
    public ExpoClipRotation(TimeSpan period, TimeProvider timeProvider, Action<Guid> onDue, Random? random = null)
    {
        // A zero or negative period would make the timer fire continuously or fail to start, so it
        // is refused up front.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(period, TimeSpan.Zero);

        _period = period;
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _onDue = onDue ?? throw new ArgumentNullException(nameof(onDue));
        _random = random ?? Random.Shared;
    }

    /// <summary>
    /// Arms (or restarts) the wheel's timer, spreading wheels across the first interval.
    /// </summary>
    /// <remarks>
    /// The offset stops wheels announced together from always rolling together: two clips
    /// switching at the same instant would meet on one decoder lane, and one would be
    /// stopped while the other loads on.
    /// </remarks>
    public void Arm(IUsbDeviceAdapter device)
    {
        ArgumentNullException.ThrowIfNull(device);

        var id = device.Id;
        // The first fire lands anywhere in [0, period); with a 5-minute period and NextDouble 0.4
        // the wheel first rolls after 2 minutes, then every 5.
        var offset = TimeSpan.FromTicks((long)(_period.Ticks * _random.NextDouble()));
        // The state tuple and static lambda keep the callback from capturing this instance, so the
        // timer holds only the delegate and the id.
        var timer = _timeProvider.CreateTimer(
            static state =>
            {
                var (onDue, id) = ((Action<Guid>, Guid))state!;
                onDue(id);
            },
            (_onDue, id),
            offset,
            _period);

        // The replaced timer is disposed outside the lock so a callback blocked on disposal cannot
        // deadlock against another Arm or Release.
        ITimer? previous = null;
        lock (_gate)
        {
            // Re-arming the same wheel replaces its timer, so one wheel never has two timers
            // running.
            if (_timers.Remove(id, out var replaced))
            {
                previous = replaced;
            }

            _timers[id] = timer;
        }

        previous?.Dispose();
    }

    /// <summary>
    /// Releases the wheel's timer, on eviction.
    /// </summary>
    public void Release(IUsbDeviceAdapter device)
    {
        ArgumentNullException.ThrowIfNull(device);

        ITimer? timer;
        lock (_gate)
        {
            // Releasing a wheel with no timer is a no-op.
            _timers.Remove(device.Id, out timer);
        }

        timer?.Dispose();
    }
}
