/*
 * Tracks rotary encoder button presses to count detents and direction reversals per encoder. The
 * constructor maps each encoder's button numbers to one shared state together with the direction
 * each button stands for. OnPressed updates that state as presses arrive, and Read snapshots every
 * encoder's counts and recent intervals in constructor order.
 */
using SimOs.Shared.Devices;

namespace SimOs.Core.Diagnostics.Devices;

public sealed class EncoderBounceTracker
{
    private readonly TimeSpan _reversalWindow;
    private readonly int _historyLength;

    /// <summary>
    /// Maps each button number to its encoder's state and direction; up to two buttons per
    /// direction can point at one state.
    /// </summary>
    private readonly Dictionary<int, (State State, bool Clockwise)> _byButton = new();
    private readonly List<State> _encoders = [];

    public EncoderBounceTracker(IEnumerable<EncoderButtons> encoders, TimeSpan reversalWindow, int historyLength)
    {
        ArgumentNullException.ThrowIfNull(encoders);

        _reversalWindow = reversalWindow;
        _historyLength = historyLength;

        foreach (EncoderButtons encoder in encoders)
        {
            State state = new State(encoder);
            _encoders.Add(state);

            Map(encoder.Clockwise, state, true);
            Map(encoder.CounterClockwise, state, false);
            Map(encoder.AlsoClockwise, state, true);
            Map(encoder.AlsoCounterClockwise, state, false);
        }
    }

    public int EncoderCount => _encoders.Count;

    public void OnPressed(int button, TimeSpan now)
    {
        // Presses of buttons not mapped to any encoder are ignored.
        if (!_byButton.TryGetValue(button, out var hit))
        {
            return;
        }

        State state = hit.State;
        state.Detents++;

        // Every press counts as a detent, but an interval is recorded only when the previous
        // detent falls within EncoderTurnGap; the first press, or one after a long pause, only
        // sets the timestamp.
        if (state.LastDetentAt is { } last && now - last <= DiagnosticThresholds.EncoderTurnGap)
        {
            TimeSpan interval = now - last;
            // Example with a 40 ms window: clockwise at 100 ms then counterclockwise at 130 ms
            // gives a 30 ms interval and counts a reversal, provided 30 ms is within the turn gap.
            bool reversed = state.LastClockwise != hit.Clockwise && interval <= _reversalWindow;

            if (reversed)
            {
                state.Reversals++;
            }

            state.Intervals.Enqueue(new DiagnosticSample(interval.TotalMilliseconds, reversed));

            // Keeps only the newest _historyLength intervals.
            while (state.Intervals.Count > _historyLength)
            {
                state.Intervals.Dequeue();
            }
        }

        state.LastDetentAt = now;
        state.LastClockwise = hit.Clockwise;
    }

    public IReadOnlyList<EncoderTiming> Read()
    {
        return _encoders
            .Select(state => new EncoderTiming(state.Buttons, state.Detents, state.Reversals, [.. state.Intervals]))
            .ToList();
    }

    private void Map(int button, State state, bool clockwise)
    {
        // Numbers of zero or below are skipped; a number mapped again later overwrites the earlier
        // mapping.
        if (button > 0)
        {
            _byButton[button] = (state, clockwise);
        }
    }

    private sealed class State
    {
        public State(EncoderButtons buttons)
        {
            Buttons = buttons;
            Intervals = new Queue<DiagnosticSample>();
        }

        public EncoderButtons Buttons { get; }
        public int Detents { get; set; }
        public int Reversals { get; set; }
        public TimeSpan? LastDetentAt { get; set; }
        public bool LastClockwise { get; set; }
        public Queue<DiagnosticSample> Intervals { get; }
    }
}
