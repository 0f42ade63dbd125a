/*
 * Tracks per-key readings to judge whether a control is held still. ObserveActive opens or closes
 * an active window, and ObserveValue records values and, while the key is active, their range.
 * Read reports how long the window has lasted and how far the values moved within it.
 * StillnessReading.IsHeldStill then applies a minimum duration and a movement limit to that
 * reading.
 */
namespace SimOs.Core.Diagnostics.Devices;

public sealed record StillnessReading(
    TimeSpan? ActiveFor,
    double? Movement,
    double? LatestValue,
    IReadOnlyList<double> History)
{
    public bool IsHeldStill(TimeSpan minimumDuration, double maximumMovement)
    {
        // False when the key is not active or fewer than two values were seen while active;
        // duration must reach the minimum and movement must be strictly below the limit.
        return ActiveFor is { } duration
               && duration >= minimumDuration
               && Movement is { } movement
               && movement < maximumMovement;
    }
}

public sealed class StillnessTracker
{
    private readonly int _historyLength;
    private readonly Dictionary<int, State> _states = [];

    public StillnessTracker(int historyLength)
    {
        // Zero or negative lengths throw ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(historyLength);
        _historyLength = historyLength;
    }

    public void ObserveActive(int key, bool active, TimeSpan now)
    {
        State state = GetState(key);

        // Going inactive drops the window and its range, while staying active keeps the start
        // time, so only the inactive-to-active edge restarts timing.
        if (!active)
        {
            state.ActiveSince = null;
            state.Minimum = null;
            state.Maximum = null;
            state.ActiveValueCount = 0;
        }
        else if (state.ActiveSince is null)
        {
            state.ActiveSince = now;
            state.Minimum = null;
            state.Maximum = null;
            state.ActiveValueCount = 0;
        }
    }

    public void ObserveValue(int key, double value)
    {
        State state = GetState(key);
        // Latest and history update whether or not the key is active; only the min/max range is
        // limited to the active window.
        state.Latest = value;
        state.History.Enqueue(value);

        while (state.History.Count > _historyLength)
        {
            state.History.Dequeue();
        }

        if (state.ActiveSince is null)
        {
            return;
        }

        state.Minimum = state.Minimum is { } minimum
            ? Math.Min(minimum, value)
            : value;
        state.Maximum = state.Maximum is { } maximum
            ? Math.Max(maximum, value)
            : value;
        state.ActiveValueCount++;
    }

    public StillnessReading Read(int key, TimeSpan now)
    {
        if (!_states.TryGetValue(key, out State? state))
        {
            // An unseen key reads as all nulls with an empty history, and Read creates no state
            // for it.
            return new StillnessReading(null, null, null, []);
        }

        TimeSpan? activeFor = state.ActiveSince is { } activeSince
            ? now - activeSince
            : null;
        // Movement is the spread of values seen while active; for example, 1.0, 1.3 and 1.1 give
        // 0.3, and fewer than two values give null.
        double? movement = state.ActiveValueCount >= 2
            && state.Maximum is { } maximum
            && state.Minimum is { } minimum
            ? maximum - minimum
            : null;

        return new StillnessReading(activeFor, movement, state.Latest, [.. state.History]);
    }

    private State GetState(int key)
    {
        if (!_states.TryGetValue(key, out State? state))
        {
            state = new State();
            _states.Add(key, state);
        }

        return state;
    }

    private sealed class State
    {
        public TimeSpan? ActiveSince { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public int ActiveValueCount { get; set; }
        public double? Latest { get; set; }
        public Queue<double> History { get; } = new();
    }
}
