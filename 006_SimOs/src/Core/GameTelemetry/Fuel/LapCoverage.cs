namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Tracks the distance a driver actually covered during one lap using samples
/// polled from the sim.
/// <para>
/// Integrating the normalised lap-distance progress counts only what was
/// physically driven between samples, so a run that did not go nearly all the
/// way round the track is not reported as a complete lap.
/// </para>
/// </summary>
internal sealed class LapCoverage
{
    /// <summary>
    /// Samples at or below this lap-distance percent are taken to be at the
    /// start of a lap.
    /// </summary>
    private const float StartWindow = 0.05f;

    /// <summary>
    /// Fraction of a lap that must have been physically covered for the sample
    /// to count as a complete, comparable lap.
    /// </summary>
    private const float MinCoverage = 0.85f;

    /// <summary>
    /// A single observed step larger than this is treated as a discontinuity
    /// (pause, replay jump, restart) rather than progress.
    /// </summary>
    private const float MaxFrameStep = 0.5f;

    /// <summary>
    /// Set by BeginLap; while false, Advance ignores samples.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True only when the lap began near the line, so a lap joined midway never counts as complete.
    /// </summary>
    private bool _startObserved;
    private float _covered;
    private float _lastPct;

    /// <summary>
    /// Needs a begun lap, a start near the line, and at least 0.85 of a lap covered.
    /// </summary>
    public bool IsComplete => _started && _startObserved && _covered >= MinCoverage;

    /// <summary>
    /// Starts a new lap at the given lap-distance percent (0–1).
    /// </summary>
    public void BeginLap(float lapDistancePercent)
    {
        _started = true;
        // Either side of the line counts, since the first sample may land just before or just
        // after it.
        _startObserved = lapDistancePercent <= StartWindow || lapDistancePercent >= 0.95f;
        _covered = 0f;
        _lastPct = lapDistancePercent;
    }

    /// <summary>
    /// Advances coverage with a new observed lap-distance percent (0–1).
    /// <para>
    /// Progress wrapping from ~1.0 to ~0.0 is handled as a start/finish line
    /// crossing. Backward steps and jumps are ignored rather than counted.
    /// </para>
    /// </summary>
    public void Advance(float lapDistancePercent)
    {
        if (!_started)
        {
            return;
        }

        var step = lapDistancePercent - _lastPct;
        // Example: 0.97 to 0.02 gives a raw step of -0.95, plus 1 makes 0.05 of real progress.
        if (_lastPct >= 0.95f && lapDistancePercent <= StartWindow)
        {
            step += 1f; // the sim wrapped around the start/finish line
        }

        // Zero, backward and large steps add nothing, so coverage can only grow by plausible
        // movement.
        if (step is > 0f and < MaxFrameStep)
        {
            _covered += step;
        }

        // Updated even for ignored steps, so the next step is measured from where the car now is.
        _lastPct = lapDistancePercent;
    }

    public void Reset()
    {
        _started = false;
        _startObserved = false;
        _covered = 0f;
        _lastPct = 0f;
    }
}
