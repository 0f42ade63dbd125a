using System;
using System.Collections.Generic;

namespace SimOs.ViewModels;

/// <summary>Flags a press that lands inside the debounce window of that input's last release, so the test table can paint it as a
/// bounce rather than a deliberate press. Timing uses the caller's report clock through the supplied time provider.</summary>
public sealed class InputDoublePressDetector
{
    /// <summary>The smallest tolerance, in milliseconds, allowed between a held time and a programmed pulse width.</summary>
    private const double MinimumToleranceMilliseconds = 5.0;
    /// <summary>
    /// Works with the 5 ms floor: a 100 ms pulse gets ±20 ms, while anything under 25 ms falls back
    /// to ±5 ms.
    /// </summary>
    private const double ToleranceFraction = 0.2;

    /// <summary>Measures elapsed time between the timestamps the caller passes in.</summary>
    /// <remarks>Tracks two things for every input: when it last became pressed, and how long its last completed press was held,
    /// measured at its release. An input flagged as a pulse input is exempt from the debounce outright.</remarks>
    private readonly System.TimeProvider _timeProvider;

    public InputDoublePressDetector(System.TimeProvider timeProvider) => _timeProvider = timeProvider;

    /// <summary>A press this soon after the previous release counts as a bounce.</summary>
    public static readonly TimeSpan BounceWindow = TimeSpan.FromMilliseconds(50);

    private readonly Dictionary<string, long> _lastPress = new();
    private readonly Dictionary<string, (long Timestamp, TimeSpan Held)> _lastRelease = new();

    /// <summary>Stamps how long a completed press was held. A release with no matching press registers nothing.</summary>
    public void RegisterRelease(string inputKey, long timestamp)
    {
        // Without a recorded press there is no held time to measure, so the release is dropped
        // rather than stored with a guessed duration.
        if (_lastPress.TryGetValue(inputKey, out var pressedAt))
        {
            _lastRelease[inputKey] = (timestamp, _timeProvider.GetElapsedTime(pressedAt, timestamp));
        }
    }

    /// <returns>True when the input is not a pulse input, this press landed within <see cref="BounceWindow"/> of that input's last
    /// release, and the previous press was not held for about its programmed pulse width. The stored release is consumed either way.</returns>
    public bool RegisterPress(string inputKey, long timestamp, bool isPulseInput, TimeSpan? pulseWidth)
    {
        // Checks run in order and short-circuit, so pulse inputs never consult or depend on a
        // stored release.
        bool doublePress = !isPulseInput
            && _lastRelease.TryGetValue(inputKey, out var lastRelease)
            && _timeProvider.GetElapsedTime(lastRelease.Timestamp, timestamp) <= BounceWindow
            && !IsPulseHold(lastRelease.Held, pulseWidth);
        _lastPress[inputKey] = timestamp;
        // Clearing the release means one release can flag at most one following press; a third
        // rapid press needs a fresh release.
        _lastRelease.Remove(inputKey);
        return doublePress;
    }

    private static bool IsPulseHold(TimeSpan held, TimeSpan? pulseWidth)
    {
        // With no programmed width, no hold counts as a pulse, so only the bounce window decides.
        if (pulseWidth is not { } expected)
        {
            return false;
        }

        // The larger of a fixed 5 ms floor and 20% of the programmed width.
        double tolerance = Math.Max(MinimumToleranceMilliseconds, expected.TotalMilliseconds * ToleranceFraction);
        // Example: a 40 ms width gives an 8 ms tolerance, so holds from 32 to 48 ms count as a
        // pulse hold.
        return Math.Abs((held - expected).TotalMilliseconds) <= tolerance;
    }
}
