using System;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Calculates actual sector times by tracking when the player crosses sector boundaries.
/// 
/// iRacing's LapDeltaToSessionBestLap_DD1 provides theoretical deltas, not actual sector times.
/// This calculator tracks the player's position and timestamps sector crossings to compute
/// actual sector times accurately.
/// 
/// Sector boundaries are defined as LapDistPct thresholds (0.0 to 1.0).
/// For example, boundaries [0.33, 0.66, 1.0] create 3 sectors:
///   - Sector 1: 0.0 to 0.33
///   - Sector 2: 0.33 to 0.66
///   - Sector 3: 0.66 to 1.0
/// </summary>
public sealed class SectorTimeCalculator
{
    /// <summary>
    /// A wrap to a new lap is only recognised when the new position lands below 0.1, so a backwards
    /// jump from late in the lap to mid-lap is treated as a reposition, not a lap completion.
    /// </summary>
    private const float LapWrapThresholdLow = 0.1f;
    /// <summary>
    /// Session time may jitter backwards slightly between frames; only a drop of more than one
    /// second is taken as a new session and triggers Reset.
    /// </summary>
    private const double SessionResetTolerance = 1.0;

    private float[] _boundaries = [];
    private TimeSpan[] _currentSectorTimes = [];
    private TimeSpan[] _bestSectorTimes = [];
    private int _currentSectorIndex;
    private double _sectorStartSessionTime;
    private float _prevLapDistPct;
    private double _prevSessionTime;
    private bool _hasFirstPosition;
    /// <summary>
    /// -1 means no sector index has been seen yet; UpdateFromSectorIndex uses it to skip timing the
    /// first observed sector.
    /// </summary>
    private int _prevSectorIndex;

    /// <summary>
    /// Number of sectors based on boundaries.
    /// </summary>
    public int SectorCount => _boundaries.Length;

    /// <summary>
    /// Gets the current sector times (actual recorded times for completed sectors).
    /// </summary>
    public ReadOnlySpan<TimeSpan> CurrentSectorTimes => _currentSectorTimes;

    /// <summary>
    /// Gets the best (fastest) sector times recorded this session.
    /// </summary>
    public ReadOnlySpan<TimeSpan> BestSectorTimes => _bestSectorTimes;

    /// <summary>
    /// Gets the current sector number (1-based).
    /// </summary>
    public int CurrentSector => _currentSectorIndex + 1;

    /// <summary>
    /// Initialize the calculator with sector boundaries.
    /// </summary>
    /// <param name="sectorBoundaries">
    /// Array of LapDistPct values where sectors end.
    /// Example: [0.33, 0.66, 1.0] creates 3 sectors.
    /// </param>
    public void Initialize(ReadOnlySpan<float> sectorBoundaries)
    {
        // The span is copied, so later changes by the caller do not move the boundaries.
        _boundaries = sectorBoundaries.ToArray();
        _currentSectorTimes = new TimeSpan[sectorBoundaries.Length];
        _bestSectorTimes = new TimeSpan[sectorBoundaries.Length];
        _currentSectorIndex = 0;
        _sectorStartSessionTime = 0;
        _prevLapDistPct = 0;
        _prevSessionTime = 0;
        _hasFirstPosition = false;
        _prevSectorIndex = -1;
    }

    /// <summary>
    /// Reset for new session. Clears current and best sector times and sector tracking.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_currentSectorTimes);
        Array.Clear(_bestSectorTimes);
        _currentSectorIndex = 0;
        _sectorStartSessionTime = 0;
        _prevLapDistPct = 0;
        _prevSessionTime = 0;
        _hasFirstPosition = false;
        _prevSectorIndex = -1;
    }

    /// <summary>
    /// Update with new telemetry data. Call each frame with current position and session time.
    /// </summary>
    /// <param name="lapDistPct">Current position as fraction of lap (0.0 to 1.0).</param>
    /// <param name="sessionTime">Session time in seconds (from iRacing SessionTime variable).</param>
    public void Update(float lapDistPct, double sessionTime)
    {
        // Without Initialize, or with empty boundaries, there is nothing to time and every update
        // is ignored.
        if (SectorCount == 0)
        {
            return;
        }

        // Zero or negative session time is ignored and does not overwrite the previous time, so it
        // cannot trigger the reset check on the next frame.
        if (sessionTime <= 0)
        {
            return;
        }

        if (_prevSessionTime > 0 && sessionTime < _prevSessionTime - SessionResetTolerance)
        {
            // Reset leaves _hasFirstPosition false, so the next valid frame re-seeds position and
            // sector start instead of timing from this one.
            Reset();
            return;
        }

        if (!_hasFirstPosition)
        {
            // The first frame has no previous position to compare against, so it only establishes
            // where timing starts; the sector it lands in is timed from here, not from its real
            // entry.
            _hasFirstPosition = true;
            _prevLapDistPct = lapDistPct;
            _prevSessionTime = sessionTime;
            _sectorStartSessionTime = sessionTime;
            _currentSectorIndex = DetermineSectorIndex(lapDistPct);
            return;
        }

        bool isAtLastSector = _currentSectorIndex == SectorCount - 1;

        // Lap wrap: for example, 0.98 then 0.02 while in the last sector completes that sector and
        // starts sector 1 at this session time.
        if (lapDistPct < LapWrapThresholdLow && isAtLastSector && _prevLapDistPct > lapDistPct)
        {
            CompleteSector(_currentSectorIndex, sessionTime);
            _currentSectorIndex = 0;
            _sectorStartSessionTime = sessionTime;
        }
        else if (_prevLapDistPct < lapDistPct)
        {
            // The last boundary is skipped because it is reached only by the lap wrap above.
            // Several boundaries crossed in one frame are each completed; the later ones get zero
            // elapsed time and are skipped by CompleteSector.
            for (int i = 0; i < SectorCount - 1; i++)
            {
                float boundary = _boundaries[i];
                if (_prevLapDistPct < boundary && lapDistPct >= boundary)
                {
                    CompleteSector(i, sessionTime);
                    _currentSectorIndex = i + 1;
                    _sectorStartSessionTime = sessionTime;
                }
            }
        }
        else if (lapDistPct < _prevLapDistPct)
        {
            // Moving backwards without a lap wrap (reset to pits, tow, or reverse) restarts timing
            // in whichever sector the new position falls in and discards the partial lap's times.
            _sectorStartSessionTime = sessionTime;
            _currentSectorIndex = DetermineSectorIndex(lapDistPct);
            Array.Clear(_currentSectorTimes);
        }

        _prevLapDistPct = lapDistPct;
        _prevSessionTime = sessionTime;
    }

    /// <summary>
    /// Update calculator directly from discrete CurrentLapSectorIndex.
    /// More reliable than inferring from lapDistPct when telemetry data is zeroed.
    /// </summary>
    /// <param name="sectorIndex">Current sector (0 = start/finish, 1 = first split, etc.).</param>
    /// <param name="lastSectorTimeMs">Time in ms to complete the previous sector (at sector boundary).</param>
    public void UpdateFromSectorIndex(int sectorIndex, int lastSectorTimeMs)
    {
        if (SectorCount == 0)
        {
            return;
        }

        // Only changes of index count as crossings, so repeated frames in the same sector do
        // nothing.
        if (sectorIndex == _prevSectorIndex)
        {
            return;
        }

        if (_prevSectorIndex == -1)
        {
            // The sector that was current when tracking started was not timed from its start, so
            // no time is recorded for it.
            _prevSectorIndex = sectorIndex;
            return;
        }

        int completedSectorIndex = _prevSectorIndex;
        // lastSectorTimeMs is credited to the sector just left, not to the newly entered
        // sectorIndex.
        var sectorTime = TimeSpan.FromMilliseconds((long)lastSectorTimeMs);

        // Indices from the sim outside the configured sector count are tracked but not stored.
        if (completedSectorIndex >= 0 && completedSectorIndex < SectorCount)
        {
            _currentSectorTimes[completedSectorIndex] = sectorTime;
            UpdateBestSector(completedSectorIndex, sectorTime);
        }

        _prevSectorIndex = sectorIndex;
    }

    /// <summary>
    /// Set sector times directly from external source.
    /// Used when replaying recorded data or loading saved sector times.
    /// </summary>
    public void SetSectorTimes(ReadOnlySpan<TimeSpan> current, ReadOnlySpan<TimeSpan> best)
    {
        // Copies only as many entries as all three lengths allow; extra input is ignored and
        // unmatched slots keep their old values.
        int len = Math.Min(SectorCount, Math.Min(current.Length, best.Length));
        for (int i = 0; i < len; i++)
        {
            _currentSectorTimes[i] = current[i];
            _bestSectorTimes[i] = best[i];
        }
    }

    private int DetermineSectorIndex(float lapDistPct)
    {
        for (int i = 0; i < _boundaries.Length; i++)
        {
            if (lapDistPct < _boundaries[i])
            {
                return i;
            }
        }

        // Positions at or past the last boundary, such as 1.0, map to the last sector.
        return _boundaries.Length - 1;
    }

    private void CompleteSector(int sectorIndex, double sessionTime)
    {
        if (sectorIndex < 0 || sectorIndex >= SectorCount)
        {
            return;
        }

        double elapsed = sessionTime - _sectorStartSessionTime;

        // Zero or negative elapsed time leaves the previous sector time and best untouched.
        if (elapsed <= 0)
        {
            return;
        }

        var sectorTime = TimeSpan.FromSeconds(elapsed);
        _currentSectorTimes[sectorIndex] = sectorTime;

        UpdateBestSector(sectorIndex, sectorTime);
    }

    private void UpdateBestSector(int sectorIndex, TimeSpan sectorTime)
    {
        if (sectorTime <= TimeSpan.Zero)
        {
            return;
        }

        // Zero marks an empty best slot, so the first positive time always becomes the best.
        if (_bestSectorTimes[sectorIndex] == TimeSpan.Zero || sectorTime < _bestSectorTimes[sectorIndex])
        {
            _bestSectorTimes[sectorIndex] = sectorTime;
        }
    }
}
