namespace SimOs.Core.GameTelemetry.IRacing;

/// <summary>
/// Tracks which sector the player is in and how long each sector has taken,
/// matched to the track by its fractional lap distance. A sector is entered
/// when the player crosses its fraction boundary, and its time runs from that
/// crossing until the next one.
/// </summary>
internal sealed class IRacingSectorTimer
{
    /// <summary>
    /// A drop in lap fraction counts as a normal lap wrap only if the new value is below 0.1 and
    /// the last sector was the final one.
    /// </summary>
    private const float LapWrapThresholdLow = 0.1f;
    /// <summary>
    /// Session time falling by more than one second is taken as a new session rather than jitter.
    /// </summary>
    private const double SessionResetTolerance = 1.0;

    private readonly SectorTimeCalculator _calculator = new();
    private static readonly float[] ThirdsBoundaries = { 0.33f, 0.66f, 1.0f };

    private bool _timingFromBoundary;
    private bool _hasPrevious;
    private float _previousLapDistPct;
    private double _previousSessionTime;
    private int _previousSector;
    private TimeSpan[] _previousCurrent = Array.Empty<TimeSpan>();
    private TimeSpan[] _previousBest = Array.Empty<TimeSpan>();

    public int SectorCount => _calculator.SectorCount;
    public int CurrentSector => _calculator.CurrentSector;

    public ReadOnlySpan<TimeSpan> CurrentSectorTimes => _calculator.CurrentSectorTimes;

    public ReadOnlySpan<TimeSpan> BestSectorTimes => _calculator.BestSectorTimes;

    /// <summary>
    /// Sector start boundaries as lap distance fractions, indexed by sector number.
    /// The returned array has one entry per sector; sector numbers outside that
    /// range are ignored.
    /// </summary>
    public static float[] StartFractions(IRacingSector[] sectors)
    {
        var starts = new float[sectors.Length];
        foreach (var s in sectors)
        {
            if (s.SectorNum is int number && (uint)number < (uint)starts.Length)
            {
                // Later entries with the same sector number overwrite earlier ones; missing
                // numbers stay at 0.
                starts[number] = (float)(s.SectorStartPct ?? 0);
            }
        }

        return starts;
    }

    /// <summary>
    /// Arms the timer with the sector starts for the session just found. An
    /// empty span means the session has none, and the timer falls back to
    /// thirds so the boards still have something to show.
    /// </summary>
    public void Initialize(ReadOnlySpan<float> sectorStarts)
    {
        if (sectorStarts.Length == 0)
        {
            _calculator.Initialize(ThirdsBoundaries);
        }
        else
        {
            // The calculator needs end boundaries; a sector's end is the next
            // one's start, and the last one ends at the finish line.
            var ends = new float[sectorStarts.Length];
            // Sector i ends where sector i+1 starts, e.g. starts 0, 0.3, 0.7 give ends 0.3, 0.7,
            // 1.0.
            sectorStarts.Slice(1).CopyTo(ends);
            ends[^1] = 1.0f;
            _calculator.Initialize(ends);
        }

        ClearTracking();
    }

    /// <summary>
    /// Resets the sector times without touching the boundaries.
    /// </summary>
    public void Reset()
    {
        _calculator.Reset();
        ClearTracking();
    }

    public void Update(float lapDistPct, double sessionTime)
    {
        if (SectorCount == 0 || sessionTime <= 0)
        {
            return;
        }

        // On a session reset the calculator still sees this frame, then tracking is cleared so the
        // next frame starts fresh.
        if (_previousSessionTime > 0 && sessionTime < _previousSessionTime - SessionResetTolerance)
        {
            _calculator.Update(lapDistPct, sessionTime);
            ClearTracking();
            return;
        }

        var firstFrameForSession = !_hasPrevious;
        // Going backwards without a lap wrap, such as a tow or reset to pits, restarts boundary
        // timing as if newly joined.
        if (_hasPrevious && lapDistPct < _previousLapDistPct && !IsLapWrap(lapDistPct))
        {
            _timingFromBoundary = false;
            firstFrameForSession = true;
        }

        _calculator.Update(lapDistPct, sessionTime);

        // On the first sector change after joining mid-lap, the times kept from the previous frame
        // are restored, so the partial sector the calculator just closed is not kept.
        if (!_timingFromBoundary &&
            !firstFrameForSession &&
            _calculator.CurrentSector != _previousSector)
        {
            _calculator.SetSectorTimes(_previousCurrent, _previousBest);
            _timingFromBoundary = true;
        }

        // Copies assume both arrays are SectorCount long, which ClearTracking guarantees after
        // every Initialize or Reset.
        _calculator.CurrentSectorTimes.CopyTo(_previousCurrent);
        _calculator.BestSectorTimes.CopyTo(_previousBest);
        _previousSector = _calculator.CurrentSector;
        _previousLapDistPct = lapDistPct;
        _previousSessionTime = sessionTime;
        _hasPrevious = true;
    }

    private bool IsLapWrap(float lapDistPct) =>
        lapDistPct < LapWrapThresholdLow && _previousSector == SectorCount;

    private void ClearTracking()
    {
        _previousCurrent = new TimeSpan[SectorCount];
        _previousBest = new TimeSpan[SectorCount];
        _timingFromBoundary = false;
        _hasPrevious = false;
        _previousLapDistPct = 0;
        _previousSessionTime = 0;
        _previousSector = 0;
    }
}
