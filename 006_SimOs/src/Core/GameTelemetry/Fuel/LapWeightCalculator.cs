using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// The lap judger: turns measured evidence into two 0..1 weights.
/// CardWeight feeds the fuel card; LapTimeWeight feeds the model's lap-time point.
/// </summary>
public static class LapWeightCalculator
{
    internal const float ImpactFloorG = 6f;
    internal const float CollisionFloorNewtons = 2000f;
    internal const int HeavyIncidentJump = 4;
    private const float RepairNoiseSeconds = 0.5f;
    private const float RepairFullSeconds = 30f;
    internal const LapInvalidReason WholeLapReasons = LapInvalidReason.RedFlag | LapInvalidReason.Tow | LapInvalidReason.Formation | LapInvalidReason.FullCourseYellow | LapInvalidReason.PartialLap;

    // Severities: each ramps to full over its span; lap time and fuel shed their
    // own share, starting from the kept fraction.
    private const float TimeLostFreeSeconds = 1f;
    private const float TimeLostSpanSeconds = 12f;
    private const float TimeLostMaxSeverity = 0.8f;
    private const float SpinLapTimeSeverity = 0.5f;
    private const float SpinFuelSeverity = 0.1f;
    private const float StopLapTimeSeverity = 0.7f;
    private const float StopFuelSeverity = 0.3f;
    private const float ImpactSpanG = 12f;
    private const float ImpactLapTimeBase = 0.2f;
    private const float ImpactLapTimeSpan = 0.6f;
    private const float ImpactFuelBase = 0.1f;
    private const float ImpactFuelSpan = 0.4f;
    private const float HeavyIncidentLapTimeSeverity = 0.4f;
    private const float HeavyIncidentFuelSeverity = 0.3f;
    private const float CollisionSpanNewtons = 18000f;
    private const float RepairMinSeverity = 0.2f;
    private const float RepairMaxSeverity = 0.9f;

    public static (float CardWeight, float LapTimeWeight) CalculateWeights(in LapEvidence evidence)
    {
        if ((evidence.Reasons & WholeLapReasons) != LapInvalidReason.None)
        {
            return (0f, 0f);
        }

        float fuel;
        // Both weights start from the kept share of sections, e.g. 18 of 20 gives 0.9.
        float pace = fuel = Math.Clamp(evidence.KeptFraction, 0f, 1f);

        // Lap time sheds the time lost in the worst dropped section.
        pace *= 1f - (TimeLostMaxSeverity * Ramp(evidence.WorstTimeLost - TimeLostFreeSeconds, TimeLostSpanSeconds));

        if (evidence.Spin)
        {
            pace *= 1f - SpinLapTimeSeverity;
            fuel *= 1f - SpinFuelSeverity;
        }

        if (evidence.Stop)
        {
            pace *= 1f - StopLapTimeSeverity;
            fuel *= 1f - StopFuelSeverity;
        }

        if (evidence.PeakImpactG >= ImpactFloorG)
        {
            float ramp = Ramp(evidence.PeakImpactG - ImpactFloorG, ImpactSpanG);
            // Cut runs from 0.2 at 6 g to 0.8 at 18 g or more; collision force uses the same scale
            // from 2000 to 20000 N.
            pace *= 1f - (ImpactLapTimeBase + (ImpactLapTimeSpan * ramp));
            fuel *= 1f - (ImpactFuelBase + (ImpactFuelSpan * ramp));
        }

        if (evidence.PeakCollisionForce >= CollisionFloorNewtons)
        {
            float ramp = Ramp(evidence.PeakCollisionForce - CollisionFloorNewtons, CollisionSpanNewtons);
            pace *= 1f - (ImpactLapTimeBase + (ImpactLapTimeSpan * ramp));
            fuel *= 1f - (ImpactFuelBase + (ImpactFuelSpan * ramp));
        }

        if (evidence.LargestIncidentJump >= HeavyIncidentJump)
        {
            pace *= 1f - HeavyIncidentLapTimeSeverity;
            fuel *= 1f - HeavyIncidentFuelSeverity;
        }

        if (evidence.RepairTimeGained >= RepairNoiseSeconds)
        {
            // Severity scales with the repair time gained, between a floor and a cap.
            float severity = Math.Clamp(evidence.RepairTimeGained / RepairFullSeconds, RepairMinSeverity, RepairMaxSeverity);
            pace *= 1f - severity;
            fuel *= 1f - severity;
        }

        // A lap without a measurable time must not teach the lap-time point.
        if (!evidence.LapTimeMeasurable)
        {
            pace = 0f;
        }

        // Returned as (card, lap time): the fuel weight goes to the card.
        return (fuel, pace);
    }

    private static float Ramp(float value, float span)
        => Math.Clamp(value / span, 0f, 1f);
}
