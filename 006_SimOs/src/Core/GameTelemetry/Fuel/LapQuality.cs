using System;

namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// The driver-validity evidence recorded for a single lap.
/// </summary>
public readonly record struct LapEvidence(
    LapInvalidReason Reasons,
    float KeptFraction,
    float WorstTimeLost,
    bool Spin,
    bool Stop,
    float PeakImpactG,
    int LargestIncidentJump,
    float PeakCollisionForce,
    float RepairTimeGained,
    bool LapTimeMeasurable)
{
    /// <summary>
    /// Lap with nothing wrong detected.
    /// </summary>
    public static LapEvidence Clean { get; } = new(
        LapInvalidReason.None, KeptFraction: 1f, WorstTimeLost: 0f, Spin: false, Stop: false,
        PeakImpactG: 0f, LargestIncidentJump: 0, PeakCollisionForce: 0f,
        RepairTimeGained: 0f, LapTimeMeasurable: true);
}

/// <summary>
/// Whether a completed lap can be trusted for fuel and lap-time decisions,
/// carrying the quantitative signals behind that answer.
/// </summary>
public readonly struct LapQualityInfo
{
    /// <summary>
    /// Weights and kept fraction are clamped to 0–1 here, so values out of range are never stored.
    /// </summary>
    public LapQualityInfo(LapInvalidReason reasons, float fuelWeight, float lapTimeWeight, int incidentsDuringLap, uint droppedSections = 0, float keptFraction = 1f, float equivalentLapTime = 0f, float equivalentFuelUsed = 0f)
    {
        Reasons = reasons;
        FuelWeight = Math.Clamp(fuelWeight, 0f, 1f);
        LapTimeWeight = Math.Clamp(lapTimeWeight, 0f, 1f);
        IncidentsDuringLap = incidentsDuringLap;
        DroppedSections = droppedSections;
        KeptFraction = Math.Clamp(keptFraction, 0f, 1f);
        EquivalentLapTime = equivalentLapTime;
        EquivalentFuelUsed = equivalentFuelUsed;
    }

    /// <summary>
    /// Why the lap cannot be used, as flag values.
    /// </summary>
    public LapInvalidReason Reasons { get; }

    /// <summary>
    /// Confidence in the fuel-per-lap figure, from 0 (disregard) to 1 (fully
    /// trusted).
    /// </summary>
    public float FuelWeight { get; }

    /// <summary>
    /// Confidence in the lap-time figure, from 0 (disregard) to 1 (fully
    /// trusted).
    /// <para>
    /// Kept separate from <see cref="FuelWeight"/>: a lap can be unusable as a
    /// reference time while still telling us how much fuel it used.
    /// </para>
    /// </summary>
    public float LapTimeWeight { get; }

    /// <summary>
    /// Incidents recorded during this lap.
    /// </summary>
    public int IncidentsDuringLap { get; }

    /// <summary>
    /// Bitmask of the lap sections that were dropped.
    /// </summary>
    public uint DroppedSections { get; }

    /// <summary>
    /// Fraction of the lap that was kept, from 0 to 1.
    /// </summary>
    public float KeptFraction { get; }

    /// <summary>
    /// The estimated time the lap would have taken had it been driven in full.
    /// </summary>
    public float EquivalentLapTime { get; }

    /// <summary>
    /// The estimated fuel the lap would have used had it been driven in full.
    /// </summary>
    public float EquivalentFuelUsed { get; }

    /// <summary>
    /// Depends only on the reasons; weights and incident count play no part.
    /// </summary>
    public bool IsEffectivelyClean => Reasons == LapInvalidReason.None;

    /// <summary>
    /// Whether the lap may inform fuel-per-lap in some form (possibly
    /// tempered).
    /// </summary>
    public bool IsUsableForFuel => FuelWeight >= 0.3f;

    /// <summary>
    /// Whether the lap may inform how long a clean lap takes.
    /// <para>
    /// Deliberately stricter than <see cref="IsUsableForFuel"/>.
    /// </para>
    /// </summary>
    public bool IsUsableForLapTime => LapTimeWeight >= 0.5f;

    /// <summary>
    /// A lap with nothing contradicting it being clean, so it keeps full weight
    /// rather than being tempered or discarded.
    /// </summary>
    /// <param name="incidentsDelta">Incidents recorded during the lap, for
    /// context; never a reason to reject.</param>
    public static LapQualityInfo Clean(int incidentsDelta = 0)
        => new(LapInvalidReason.None, 1f, 1f, incidentsDelta);
}
