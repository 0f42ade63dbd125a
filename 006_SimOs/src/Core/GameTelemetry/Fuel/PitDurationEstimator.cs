namespace SimOs.Core.GameTelemetry.Fuel;

using SimOs.Models;

/// <summary>
/// Estimates pit stop duration using completed stop history, with graceful fallback
/// to default constants when fewer than 2 normal stops are available.
/// </summary>
public static class PitDurationEstimator
{
    /// <summary>
    /// Below two normal stops the averages still come from history when any exist, but the result
    /// carries IsEstimate = true.
    /// </summary>
    private const int MinSamplesForEstimate = 2;
    private const float FallbackPitLaneTravelTime = 30f;
    private const float FallbackFuelOnlyServiceTime = 5f;
    private const float FallbackFuel2TireServiceTime = 14f;
    private const float FallbackFuel4TireServiceTime = 22f;

    /// <summary>
    /// Estimates total pit duration for the specified service flags.
    /// The estimate is flagged as such when fewer than 2 normal stops exist.
    /// </summary>
    public static PitTimeEstimate Estimate(
        IReadOnlyList<PitStopRecord> completedStops,
        PitServiceFlags plannedServices,
        float plannedRepairSeconds = 0f)
    {
        // Abnormal stops and stops with zero or negative total time are dropped first, so tows and
        // penalties never skew the averages or the sample count.
        var normalStops = FilterNormalStops(completedStops);

        var pitLaneTravelTime = EstimatePitLaneTravelTime(normalStops);
        var serviceTime = EstimateServiceTime(normalStops, plannedServices, plannedRepairSeconds);
        // Sufficiency counts only normal stops, so five towed stops still give IsEstimate = true.
        var sufficient = normalStops.Count >= MinSamplesForEstimate;

        return new PitTimeEstimate(
            pitLaneTravelTime,
            serviceTime,
            pitLaneTravelTime + serviceTime,
            plannedServices,
            isEstimate: !sufficient,
            sampleCount: normalStops.Count);
    }

    /// <summary>
    /// Estimates all four standard pit services combos for a preview.
    /// </summary>
    public static PitScenarioEstimates EstimateAllScenarios(
        IReadOnlyList<PitStopRecord> completedStops,
        float plannedRepairSeconds = 0f)
    {
        // These overloads pass no repair seconds, so only the repair scenario gets
        // plannedRepairSeconds added.
        var fuelOnly = Estimate(completedStops, PitServiceFlags.FuelAdded);
        var fuelFront = Estimate(completedStops,
            PitServiceFlags.FuelAdded | PitServiceFlags.TireFrontLeft | PitServiceFlags.TireFrontRight);
        var fuelAll = Estimate(completedStops,
            PitServiceFlags.FuelAdded
            | PitServiceFlags.TireFrontLeft | PitServiceFlags.TireFrontRight
            | PitServiceFlags.TireRearLeft | PitServiceFlags.TireRearRight);
        // Only RequiredRepairs is planned here; the telemetry overload also plans OptionalRepairs.
        var fuelRepair = Estimate(completedStops,
            PitServiceFlags.FuelAdded
            | PitServiceFlags.TireFrontLeft | PitServiceFlags.TireFrontRight
            | PitServiceFlags.TireRearLeft | PitServiceFlags.TireRearRight
            | PitServiceFlags.RequiredRepairs,
            plannedRepairSeconds);

        return new PitScenarioEstimates(fuelOnly, fuelFront, fuelAll, fuelRepair);
    }

    /// <summary>
    /// Estimates total pit duration using live telemetry values where available.
    /// For iRacing, repair time is the larger of the remaining and the total
    /// repair time reported by the sim.
    /// </summary>
    public static PitTimeEstimate Estimate(
        IReadOnlyList<PitStopRecord> completedStops,
        PitServiceFlags plannedServices,
        TelemetryData telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        // Repair seconds come from telemetry only when the SimId is exactly "IRacing" and a repair
        // flag is planned; otherwise they are 0.
        return Estimate(completedStops, plannedServices, ResolveTelemetryRepairSeconds(plannedServices, telemetry));
    }

    /// <summary>
    /// Estimates all four standard pit services combos using live telemetry values.
    /// </summary>
    public static PitScenarioEstimates EstimateAllScenarios(
        IReadOnlyList<PitStopRecord> completedStops,
        TelemetryData telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        var fuelOnly = Estimate(completedStops, PitServiceFlags.FuelAdded, telemetry);
        var fuelFront = Estimate(completedStops,
            PitServiceFlags.FuelAdded | PitServiceFlags.TireFrontLeft | PitServiceFlags.TireFrontRight,
            telemetry);
        var fuelAll = Estimate(completedStops,
            PitServiceFlags.FuelAdded
            | PitServiceFlags.TireFrontLeft | PitServiceFlags.TireFrontRight
            | PitServiceFlags.TireRearLeft | PitServiceFlags.TireRearRight,
            telemetry);
        var fuelRepair = Estimate(completedStops,
            PitServiceFlags.FuelAdded
            | PitServiceFlags.TireFrontLeft | PitServiceFlags.TireFrontRight
            | PitServiceFlags.TireRearLeft | PitServiceFlags.TireRearRight
            | PitServiceFlags.RequiredRepairs
            | PitServiceFlags.OptionalRepairs,
            telemetry);

        return new PitScenarioEstimates(fuelOnly, fuelFront, fuelAll, fuelRepair);
    }

    // ------------------------------------------------------------------
    //  Internal estimation helpers
    // ------------------------------------------------------------------

    private static float EstimatePitLaneTravelTime(List<PitStopRecord> normalStops)
    {
        // With no normal stops the fixed 30 s fallback is used; otherwise this is a plain mean,
        // e.g. 28 s and 32 s give 30 s.
        if (normalStops.Count == 0)
            return FallbackPitLaneTravelTime;

        float total = 0;
        foreach (var s in normalStops)
            total += s.PitLaneTravelTime;
        return total / normalStops.Count;
    }

    private static float EstimateServiceTime(
        List<PitStopRecord> normalStops,
        PitServiceFlags plannedServices,
        float plannedRepairSeconds)
    {
        // Try to find a matching stop from history with the same service flags.
        var bestMatch = FindBestMatchServiceTime(normalStops, plannedServices);
        // A result of 0 means no history matched, and then the per-service constants are used
        // instead.
        if (bestMatch > 0)
        {
            // When repairs are planned but no historical stop included repairs,
            // add the planned repair estimate on top of the historical avg.
            if (HasRepairService(plannedServices)
                && plannedRepairSeconds > 0
                && !normalStops.Exists(s => HasRepairService(s.ServicesPerformed)))
            {
                // Repair seconds are added only when no normal stop in history had repairs,
                // because a matched average that includes repairs already covers repair time.
                bestMatch += plannedRepairSeconds;
            }
            return bestMatch;
        }

        // Fallback: estimate from per-service constants.
        return ComputeFallbackServiceTime(plannedServices, plannedRepairSeconds);
    }

    /// <summary>
    /// Finds the average service time of historical stops that match or exceed
    /// the planned fuel and tire services. Returns 0 if no match found.
    /// </summary>
    private static float FindBestMatchServiceTime(
        List<PitStopRecord> normalStops,
        PitServiceFlags plannedServices)
    {
        if (normalStops.Count == 0)
            return 0f;

        float bestTotal = 0f;
        int matchCount = 0;

        foreach (var stop in normalStops)
        {
            // A stop matches when it covers at least the planned fuel and tire count; the tire
            // positions are not compared, so two rear tires match a planned front pair.
            bool fuelMatch = !plannedServices.HasFlag(PitServiceFlags.FuelAdded)
                             || stop.ServicesPerformed.HasFlag(PitServiceFlags.FuelAdded);
            int plannedTires = CountTiresInFlags(plannedServices);
            int stopTires = CountTiresInFlags(stop.ServicesPerformed);
            // With no tires planned, every stop with fuel passes, including four-tire stops, so a
            // fuel-only estimate can be too high.
            bool tireMatch = plannedTires == 0 || stopTires >= plannedTires;

            if (fuelMatch && tireMatch)
            {
                bestTotal += stop.ServiceTime;
                matchCount++;
            }
        }

        // Example: matching service times of 12 s and 16 s give 14 s.
        return matchCount > 0 ? bestTotal / matchCount : 0f;
    }

    /// <summary>
    /// Computes a fallback service time using hardcoded constants.
    /// Detects whether full or partial tires are planned based on flag count.
    /// </summary>
    private static float ComputeFallbackServiceTime(PitServiceFlags services, float repairSeconds)
    {
        var tireCount = CountTiresInFlags(services);

        float tireService;
        // One or two tires use the two-tire constant and three use the four-tire one; fuel is
        // assumed in every case, so the constants apply even when no fuel is planned.
        if (tireCount <= 2)
        {
            tireService = tireCount == 0 ? FallbackFuelOnlyServiceTime : FallbackFuel2TireServiceTime;
        }
        else
        {
            tireService = FallbackFuel4TireServiceTime;
        }

        // Add repair time on top of the tire servicing estimate.
        if (HasRepairService(services) && repairSeconds > 0)
            tireService += repairSeconds;

        return tireService;
    }

    private static bool HasRepairService(PitServiceFlags services) =>
        services.HasFlag(PitServiceFlags.RequiredRepairs)
        || services.HasFlag(PitServiceFlags.OptionalRepairs);

    private static float ResolveTelemetryRepairSeconds(PitServiceFlags plannedServices, TelemetryData telemetry)
    {
        // The SimId comparison is ordinal and case-sensitive.
        if (!HasRepairService(plannedServices)
            || !string.Equals(telemetry.SimId, "IRacing", StringComparison.Ordinal))
        {
            return 0f;
        }

        float remainingRepairSeconds = 0f;
        // The larger of remaining and total is taken so that a remaining time counting down during
        // a stop does not shrink the estimate; e.g. remaining 10 s and total 25 s give 25 s.
        if (plannedServices.HasFlag(PitServiceFlags.RequiredRepairs))
            remainingRepairSeconds += Math.Max(
                telemetry.RequiredRepairTimeRemaining,
                telemetry.RequiredRepairTimeTotal);

        if (plannedServices.HasFlag(PitServiceFlags.OptionalRepairs))
            remainingRepairSeconds += Math.Max(
                telemetry.OptionalRepairTimeRemaining,
                telemetry.OptionalRepairTimeTotal);

        return remainingRepairSeconds;
    }

    private static int CountTiresInFlags(PitServiceFlags flags)
    {
        int count = 0;
        if (flags.HasFlag(PitServiceFlags.TireFrontLeft)) count++;
        if (flags.HasFlag(PitServiceFlags.TireFrontRight)) count++;
        if (flags.HasFlag(PitServiceFlags.TireRearLeft)) count++;
        if (flags.HasFlag(PitServiceFlags.TireRearRight)) count++;
        return count;
    }

    private static List<PitStopRecord> FilterNormalStops(IReadOnlyList<PitStopRecord> stops)
    {
        var filtered = new List<PitStopRecord>(stops.Count);
        foreach (var stop in stops)
        {
            // A non-positive TotalPitTime means the exit time is not after the entry time, so the
            // stop is unusable.
            if (!stop.IsAbnormal && stop.TotalPitTime > 0)
                filtered.Add(stop);
        }
        return filtered;
    }
}
