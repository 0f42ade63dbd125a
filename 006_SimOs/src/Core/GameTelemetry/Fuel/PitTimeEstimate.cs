namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Estimated pit stop duration broken into pit-lane travel time and
/// pit-box service time, with a flag indicating whether the estimate
/// is backed by enough historical data.
/// </summary>
public readonly struct PitTimeEstimate
{
    /// <summary>Initializes a new instance of the <see cref="PitTimeEstimate"/> struct.</summary>
    public PitTimeEstimate(
        float pitLaneTravelTime,
        float serviceTime,
        float totalTime,
        PitServiceFlags plannedServices,
        bool isEstimate,
        int sampleCount)
    {
        // TotalTime is stored as given and is not recomputed from its parts.
        PitLaneTravelTime = pitLaneTravelTime;
        ServiceTime = serviceTime;
        TotalTime = totalTime;
        PlannedServices = plannedServices;
        // IsEstimate can be true even when the values come from history, as long as fewer than 2
        // normal stops exist.
        IsEstimate = isEstimate;
        SampleCount = sampleCount;
    }

    /// <summary>Estimated pit-lane travel time (entry and exit combined).</summary>
    public float PitLaneTravelTime { get; }

    /// <summary>Estimated time in the pit box for the planned services.</summary>
    public float ServiceTime { get; }

    /// <summary>Sum of travel + service time.</summary>
    public float TotalTime { get; }

    /// <summary>Planned service flags used for this estimate.</summary>
    public PitServiceFlags PlannedServices { get; }

    /// <summary>True when fewer than 2 normal stops were available.</summary>
    public bool IsEstimate { get; }

    /// <summary>Number of normal (non-abnormal) stops used for the estimate.</summary>
    public int SampleCount { get; }
}
