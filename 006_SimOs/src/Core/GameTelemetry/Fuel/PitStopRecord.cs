namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Immutable record of a single completed pit stop, captured by
/// <see cref="PitStopTracker"/> from telemetry session-time boundaries.
/// </summary>
public readonly struct PitStopRecord
{
    /// <summary>
    /// Initializes a new instance with the specified timing values and performed services.
    /// </summary>
    public PitStopRecord(
        int stopNumber, int lapNumber,
        float sessionTimeAtEntry, float sessionTimeAtBoxEntry,
        float sessionTimeAtBoxExit, float sessionTimeAtExit,
        float fuelAtEntry, float fuelAtExit,
        TireSnapshot tiresAtEntry, TireSnapshot tiresAtExit,
        float requiredRepairTime, float optionalRepairTime,
        PitServiceFlags servicesPerformed, bool isAbnormal)
    {
        // The struct only stores values; every duration is derived, so a bad timestamp carries
        // into all of them.
        StopNumber = stopNumber;
        LapNumber = lapNumber;
        SessionTimeAtEntry = sessionTimeAtEntry;
        SessionTimeAtBoxEntry = sessionTimeAtBoxEntry;
        SessionTimeAtBoxExit = sessionTimeAtBoxExit;
        SessionTimeAtExit = sessionTimeAtExit;
        FuelAtEntry = fuelAtEntry;
        FuelAtExit = fuelAtExit;
        TiresAtEntry = tiresAtEntry;
        TiresAtExit = tiresAtExit;
        RequiredRepairTime = requiredRepairTime;
        OptionalRepairTime = optionalRepairTime;
        ServicesPerformed = servicesPerformed;
        IsAbnormal = isAbnormal;
    }

    /// <summary>Sequential stop counter for the current stint (1-based).</summary>
    public int StopNumber { get; }

    /// <summary>Lap on which the stop was recorded.</summary>
    public int LapNumber { get; }

    /// <summary>Session time (seconds) when entering the pit lane zone.</summary>
    public float SessionTimeAtEntry { get; }

    /// <summary>Session time (seconds) when entering the pit service bay.</summary>
    public float SessionTimeAtBoxEntry { get; }

    /// <summary>Session time (seconds) when exiting the pit service bay.</summary>
    public float SessionTimeAtBoxExit { get; }

    /// <summary>Session time (seconds) when exiting the pit lane zone.</summary>
    public float SessionTimeAtExit { get; }

    /// <summary>Fuel level (liters) when entering the pit lane.</summary>
    public float FuelAtEntry { get; }

    /// <summary>Fuel level (liters) when exiting the pit lane.</summary>
    public float FuelAtExit { get; }

    /// <summary>Fuel added during this stop (never negative).</summary>
    public float FuelAdded => MathF.Max(0f, FuelAtExit - FuelAtEntry);

    /// <summary>Per-wheel tire wear at pit entry.</summary>
    public TireSnapshot TiresAtEntry { get; }

    /// <summary>Per-wheel tire wear at pit exit.</summary>
    public TireSnapshot TiresAtExit { get; }

    /// <summary>Required repair time booked by the sim (seconds).</summary>
    public float RequiredRepairTime { get; }

    /// <summary>Optional repair time booked by the sim (seconds).</summary>
    public float OptionalRepairTime { get; }

    /// <summary>Bitmask of services actually performed during the stop.</summary>
    public PitServiceFlags ServicesPerformed { get; }

    /// <summary>True when the stop involved a tow-in or a penalty.</summary>
    public bool IsAbnormal { get; }

    /// <summary>Total time in the pit lane zone (entry to exit).</summary>
    public float TotalPitTime => SessionTimeAtExit - SessionTimeAtEntry;

    /// <summary>Travel time from pit lane entry to pit box stop.</summary>
    public float PitLaneEntryTravelTime => SessionTimeAtBoxEntry - SessionTimeAtEntry;

    /// <summary>Actual service time in the pit box.</summary>
    public float ServiceTime => SessionTimeAtBoxExit - SessionTimeAtBoxEntry;

    /// <summary>Travel time from pit box exit to pit lane exit.</summary>
    public float PitLaneExitTravelTime => SessionTimeAtExit - SessionTimeAtBoxExit;

    /// <summary>Combined pit-lane travel time (entry + exit).</summary>
    public float PitLaneTravelTime => PitLaneEntryTravelTime + PitLaneExitTravelTime;

    /// <summary>Number of tires that were changed (fresh at exit, worn at entry).</summary>
    public int TiresChangedCount
    {
        get
        {
            // This counts flags set by the tracker's wear heuristic, not confirmed tire changes.
            int count = 0;
            if (ServicesPerformed.HasFlag(PitServiceFlags.TireFrontLeft)) count++;
            if (ServicesPerformed.HasFlag(PitServiceFlags.TireFrontRight)) count++;
            if (ServicesPerformed.HasFlag(PitServiceFlags.TireRearLeft)) count++;
            if (ServicesPerformed.HasFlag(PitServiceFlags.TireRearRight)) count++;
            return count;
        }
    }
}
