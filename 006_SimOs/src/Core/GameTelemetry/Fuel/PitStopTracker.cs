namespace SimOs.Core.GameTelemetry.Fuel;

using SimOs.Models;

/// <summary>
/// Tracks per-stop timing boundaries across pit lane, pit box, and exit
/// transitions. Uses telemetry session-time fields to derive each segment.
/// </summary>
public sealed class PitStopTracker
{
    /// <summary>
    /// Tire values are fractions in which 1.0 means fresh; the gap between 0.85 and 0.95 keeps a
    /// lightly worn tire from counting as changed.
    /// </summary>
    private const float FreshTireThreshold = 0.95f;
    private const float WornTireThreshold = 0.85f;
    private const float MinFuelAddedForRefuel = 0.5f;
    /// <summary>
    /// Both timeouts throw away the stop without recording it, so a stalled car or a paused session
    /// never yields a record.
    /// </summary>
    private const float MaxBoxTimeSeconds = 300f;
    private const float MaxPitLaneTimeSeconds = 600f;
    private const float MinServiceTimeForNormalStop = 2f;

    private const int MaxStopHistory = 20;

    private readonly object _lock = new();
    private readonly List<PitStopRecord> _completedStops = new(MaxStopHistory);

    private PitPhase _phase;
    private int _stopNumber;
    /// <summary>
    /// -1 marks a time that has not been set yet; RecordAndFinalize relies on this sentinel.
    /// </summary>
    private float _pitLaneEntryTime = -1f;
    private float _pitBoxEntryTime = -1f;
    private float _pitBoxExitTime = -1f;
    private float _fuelAtPitEntry;
    private TireSnapshot _tiresAtPitEntry;
    private float _maxRequiredRepairTime;
    private float _maxOptionalRepairTime;
    private bool _towedInThisStop;
    private bool _penaltyStopDetected;
    private bool _prevInPitLane;
    private bool _prevInPitBox;
    private bool _prevIsBeingTowed;
    private int _pitStopCountAtEntry;

    /// <summary>
    /// Fires when a pit stop completes. Carries the finalized stop record.
    /// </summary>
    public event EventHandler<PitStopRecord>? PitStopCompleted;

    /// <summary>Current phase of the pit cycle. Read-only; modified only via <see cref="Update"/>.</summary>
    public PitPhase CurrentPhase
    {
        get { lock (_lock) return _phase; }
    }

    /// <summary>All completed stops for the current stint. Oldest first.</summary>
    public IReadOnlyList<PitStopRecord> CompletedStops
    {
        // The list is copied under the lock, so callers can enumerate it while Update runs.
        get { lock (_lock) return _completedStops.ToArray(); }
    }

    /// <summary>Most recent completed stop, or null if no stops have been recorded yet.</summary>
    public PitStopRecord? LastStop
    {
        get { lock (_lock) return _completedStops.Count > 0 ? _completedStops[^1] : null; }
    }

    /// <summary>Total number of completed stops this stint.</summary>
    public int CompletedStopCount
    {
        get { lock (_lock) return _completedStops.Count; }
    }

    /// <summary>True when the car is in any active pit phase.</summary>
    public bool IsInPit
    {
        get { lock (_lock) return _phase != PitPhase.OnTrack; }
    }

    /// <summary>
    /// Feed telemetry each tick. Detects pit boundary transitions, tow-in events,
    /// and penalty stops. Raises <see cref="PitStopCompleted"/> when a stop finishes.
    /// </summary>
    public void Update(TelemetryData data)
    {
        // Every timestamp comes from ElapsedTime, so all stored times share one session clock.
        var t = (float)data.ElapsedTime.TotalSeconds;
        PitStopRecord? completed = null;

        lock (_lock)
        {
            completed = UpdateStateMachine(data, t);
            // The previous flags are saved after the state machine runs, so each handler sees the
            // last tick's values when it looks for edges.
            _prevInPitLane = data.InPitLane;
            _prevInPitBox = data.InPitBox;
            _prevIsBeingTowed = data.IsBeingTowed;
        }

        if (completed is not null)
            PitStopCompleted?.Invoke(this, completed.Value);
    }

    /// <summary>
    /// Reset all tracking state. Use when the session changes or the driver
    /// restarts their stint.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _phase = PitPhase.OnTrack;
            _stopNumber = 0;
            _completedStops.Clear();
            // Reset also sets the stop counter to 0, so stop numbers start again at 1.
            ClearCurrentStopState();
            _prevInPitLane = false;
            _prevInPitBox = false;
            _prevIsBeingTowed = false;
        }
    }

    // ------------------------------------------------------------------
    //  Internal state machine
    // ------------------------------------------------------------------

    private void ClearCurrentStopState()
    {
        _pitLaneEntryTime = -1;
        _pitBoxEntryTime = -1;
        _pitBoxExitTime = -1;
        _fuelAtPitEntry = 0;
        _tiresAtPitEntry = default;
        _maxRequiredRepairTime = 0;
        _maxOptionalRepairTime = 0;
        _towedInThisStop = false;
        _penaltyStopDetected = false;
        _pitStopCountAtEntry = 0;
    }

    private PitStopRecord? UpdateStateMachine(TelemetryData data, float t)
    {
        // Towed-in detection: fires regardless of current phase.
        if (data.IsBeingTowed && !_prevIsBeingTowed)
        {
            HandleTowDetected(data, t);
            return null;
        }

        // Safety: timeout if stuck in pit too long.
        if (_phase != PitPhase.OnTrack && _phase != PitPhase.BeingTowed)
        {
            // The lane timeout starts at _pitLaneEntryTime, so it also limits the box phase; it is
            // skipped while towing.
            if (t - _pitLaneEntryTime > MaxPitLaneTimeSeconds)
            {
                ClearCurrentStopState();
                _phase = PitPhase.OnTrack;
                return null;
            }
        }

        switch (_phase)
        {
            case PitPhase.OnTrack:
                return HandleOnTrack(data, t);
            case PitPhase.InPitLane:
                return HandleInPitLane(data, t);
            case PitPhase.InPitBox:
                return HandleInPitBox(data, t);
            case PitPhase.ExitingPitLane:
                return HandleExitingPitLane(data, t);
            case PitPhase.BeingTowed:
                return HandleBeingTowed(data, t);
            case PitPhase.PenaltyStop:
                // A penalty phase is handled like exiting, finishing on the pit lane falling edge.
                return HandleExitingPitLane(data, t);
            default:
                return null;
        }
    }

    private PitStopRecord? HandleOnTrack(TelemetryData data, float t)
    {
        // Transition OnTrack → InPitLane on pit lane entry (rising edge).
        if (!_prevInPitLane && data.InPitLane)
        {
            _pitLaneEntryTime = t;
            _fuelAtPitEntry = data.FuelLevel;
            // Fuel, tires and the pit stop count are captured on entry so that the changes can be
            // measured at exit.
            _tiresAtPitEntry = TireSnapshot.FromTelemetry(data);
            _maxRequiredRepairTime = data.RequiredRepairTimeTotal;
            _maxOptionalRepairTime = data.OptionalRepairTimeTotal;
            _towedInThisStop = false;
            _penaltyStopDetected = false;
            _pitStopCountAtEntry = data.PitStopCount;
            _phase = PitPhase.InPitLane;
        }
        return null;
    }

    private PitStopRecord? HandleInPitLane(TelemetryData data, float t)
    {
        // Update max repair durations each tick while in lane.
        _maxRequiredRepairTime = MathF.Max(_maxRequiredRepairTime, data.RequiredRepairTimeTotal);
        _maxOptionalRepairTime = MathF.Max(_maxOptionalRepairTime, data.OptionalRepairTimeTotal);

        // Detect pit box entry (rising edge).
        if (!_prevInPitBox && data.InPitBox)
        {
            _pitBoxEntryTime = t;
            _phase = PitPhase.InPitBox;
        }
        // Penalty stop / aborted entry: left lane without ever reaching box.
        else if (_prevInPitLane && !data.InPitLane)
        {
            // Check if a new pit stop was registered (penalty).
            if (data.PitStopCount > _pitStopCountAtEntry)
            {
                _penaltyStopDetected = true;
                return RecordAndFinalize(data, t, isAbnormal: true);
            }

            // Aborted: left the pit lane zone without entering the box.
            ClearCurrentStopState();
            // An aborted entry leaves no record and does not advance the stop counter.
            _phase = PitPhase.OnTrack;
        }
        return null;
    }

    private PitStopRecord? HandleInPitBox(TelemetryData data, float t)
    {
        _maxRequiredRepairTime = MathF.Max(_maxRequiredRepairTime, data.RequiredRepairTimeTotal);
        _maxOptionalRepairTime = MathF.Max(_maxOptionalRepairTime, data.OptionalRepairTimeTotal);

        // Safety: auto-cancel on timeout.
        if (t - _pitBoxEntryTime > MaxBoxTimeSeconds)
        {
            ClearCurrentStopState();
            _phase = PitPhase.OnTrack;
            return null;
        }

        // Pit box exit (falling edge).
        if (_prevInPitBox && !data.InPitBox)
        {
            _pitBoxExitTime = t;

            // Ultra-short box visit = service not performed (penalty).
            var serviceTime = _pitBoxExitTime - _pitBoxEntryTime;
            // A stay in the box shorter than 2 s counts as no service, so the stop is flagged as a
            // penalty and excluded from history.
            if (serviceTime < MinServiceTimeForNormalStop)
                _penaltyStopDetected = true;

            if (data.InPitLane)
            {
                _phase = PitPhase.ExitingPitLane;
            }
            else
            {
                // Went straight out of the pit box without exiting pit lane window.
                return RecordAndFinalize(data, t,
                    isAbnormal: _towedInThisStop || _penaltyStopDetected);
            }
        }
        return null;
    }

    private PitStopRecord? HandleExitingPitLane(TelemetryData data, float t)
    {
        // Pit lane exit (falling edge).
        if (_prevInPitLane && !data.InPitLane)
        {
            return RecordAndFinalize(data, t,
                isAbnormal: _towedInThisStop || _penaltyStopDetected);
        }
        return null;
    }

    private PitStopRecord? HandleBeingTowed(TelemetryData data, float t)
    {
        // Tow complete: car is no longer being towed.
        if (!data.IsBeingTowed)
        {
            // Resume pit-lane tracking: car may still be in pit lane or box.
            if (data.InPitLane || data.InPitBox)
            {
                _phase = data.InPitBox ? PitPhase.InPitBox : PitPhase.InPitLane;
                if (data.InPitBox)
                    _pitBoxEntryTime = t;
            }
            else
            {
                // Towed back to track without pit lane: record as abnormal stop.
                return RecordAndFinalize(data, t, isAbnormal: true);
            }
        }
        return null;
    }

    private void HandleTowDetected(TelemetryData data, float t)
    {
        // If we haven't seen a pit lane entry yet, record state where we are.
        if (_phase == PitPhase.OnTrack)
        {
            // The tow start stands in for lane entry, so TotalPitTime includes the tow.
            _pitLaneEntryTime = t;
            _fuelAtPitEntry = data.FuelLevel;
            _tiresAtPitEntry = TireSnapshot.FromTelemetry(data);
            _pitStopCountAtEntry = data.PitStopCount;
        }

        _towedInThisStop = true;
        _phase = PitPhase.BeingTowed;
    }

    // ------------------------------------------------------------------
    //  Record finalization
    // ------------------------------------------------------------------

    private PitStopRecord RecordAndFinalize(TelemetryData data, float t, bool isAbnormal)
    {
        var endTime = t;

        // Ensure box timestamps are populated for abnormal stops.
        if (_pitBoxEntryTime < 0)
            _pitBoxEntryTime = endTime;
        if (_pitBoxExitTime < 0)
            _pitBoxExitTime = endTime;

        // Compute tire snapshot at exit.
        var tiresAtExit = TireSnapshot.FromTelemetry(data);

        // Detect services performed.
        var services = DetectServices(_fuelAtPitEntry, data.FuelLevel,
            _tiresAtPitEntry, tiresAtExit,
            _maxRequiredRepairTime, _maxOptionalRepairTime);


        if (_towedInThisStop)
            services |= PitServiceFlags.TowedIn;
        if (_penaltyStopDetected)
            services |= PitServiceFlags.PenaltyStop;

        // Penalties and tows also advance the stop number.
        _stopNumber++;

        var record = new PitStopRecord(
            stopNumber: _stopNumber,
            lapNumber: data.CurrentLap,
            sessionTimeAtEntry: _pitLaneEntryTime,
            sessionTimeAtBoxEntry: _pitBoxEntryTime,
            sessionTimeAtBoxExit: _pitBoxExitTime,
            sessionTimeAtExit: endTime,
            fuelAtEntry: _fuelAtPitEntry,
            fuelAtExit: data.FuelLevel,
            tiresAtEntry: _tiresAtPitEntry,
            tiresAtExit: tiresAtExit,
            requiredRepairTime: _maxRequiredRepairTime,
            optionalRepairTime: _maxOptionalRepairTime,
            servicesPerformed: services,
            isAbnormal: isAbnormal);

        // Cap history at MaxStopHistory stops, dropping oldest first.
        if (_completedStops.Count >= MaxStopHistory)
            _completedStops.RemoveAt(0);
        _completedStops.Add(record);
        ClearCurrentStopState();
        _phase = PitPhase.OnTrack;

        return record;
    }

    // ------------------------------------------------------------------
    //  Service detection helpers
    // ------------------------------------------------------------------

    private static PitServiceFlags DetectServices(
        float fuelAtEntry, float fuelAtExit,
        TireSnapshot tiresAtEntry, TireSnapshot tiresAtExit,
        float maxRequiredRepair, float maxOptionalRepair)
    {
        var flags = PitServiceFlags.None;

        // Fuel was added: fuel level rose by at least the minimum during the stop.
        if (fuelAtExit - fuelAtEntry >= MinFuelAddedForRefuel)
            flags |= PitServiceFlags.FuelAdded;

        // Tire changed: new tire is fresh (>= 95%), old tire was worn (< 85%).
        if (tiresAtExit.FrontLeft >= FreshTireThreshold && tiresAtEntry.FrontLeft < WornTireThreshold)
            flags |= PitServiceFlags.TireFrontLeft;
        if (tiresAtExit.FrontRight >= FreshTireThreshold && tiresAtEntry.FrontRight < WornTireThreshold)
            flags |= PitServiceFlags.TireFrontRight;
        if (tiresAtExit.RearLeft >= FreshTireThreshold && tiresAtEntry.RearLeft < WornTireThreshold)
            flags |= PitServiceFlags.TireRearLeft;
        if (tiresAtExit.RearRight >= FreshTireThreshold && tiresAtEntry.RearRight < WornTireThreshold)
            flags |= PitServiceFlags.TireRearRight;

        // Repairs: required or optional repair time was booked by the sim.
        if (maxRequiredRepair > 0)
            flags |= PitServiceFlags.RequiredRepairs;
        if (maxOptionalRepair > 0)
            flags |= PitServiceFlags.OptionalRepairs;

        return flags;
    }
}
