namespace SimOs.Core.GameTelemetry.Fuel;

/// <summary>
/// Predicts per-lap time deltas after a pit stop based on fuel weight and tire wear changes.
/// </summary>
public static class PostPitPacePredictor
{
    private const float DefaultOutlapPenalty = 2.0f;   // seconds slower on out-lap
    private const float DefaultSecondLapPenalty = 0.5f; // seconds slower on second lap back
    private const float DefaultFuelEffectPerLiter = 0.03f; // seconds per liter
    private const float DefaultTireWearEffectPerUnit = 0.5f; // seconds per 1.0 tire wear unit

    /// <summary>
    /// Predicts time deltas (seconds added per lap) after a pit stop.
    /// </summary>
    /// <param name="stop">The completed pit stop record.</param>
    /// <param name="fuelEffectPerLiter">Seconds added per liter of fuel added. Default 0.03s/L.</param>
    /// <param name="tireWearEffectPerUnit">Seconds saved per full unit of tire wear removed. Default 0.5s.</param>
    /// <param name="lapsToPredict">Number of post-pit laps to predict (default 3).</param>
    /// <returns>Array of time deltas per lap. Negative = faster than before pit stop.</returns>
    /// <remarks>
    /// Each lap's delta is fuelAdded * fuelEffectPerLiter - wearRemoved * tireWearEffectPerUnit,
    /// plus an out-lap penalty on the first lap and a smaller penalty on the second lap
    /// when tires were changed.
    /// </remarks>
    public static float[] PredictPostPitDeltas(
        PitStopRecord stop,
        float fuelEffectPerLiter = DefaultFuelEffectPerLiter,
        float tireWearEffectPerUnit = DefaultTireWearEffectPerUnit,
        int lapsToPredict = 3)
    {
        // A zero or negative count returns an empty array, never null.
        if (lapsToPredict <= 0)
            return Array.Empty<float>();

        var deltas = new float[lapsToPredict];

        // Compute tire wear change: how much wear was removed by the stop, in seconds.
        float tireEntryWear = 1.0f - stop.TiresAtEntry.Average;
        float tireExitWear = 1.0f - stop.TiresAtExit.Average;
        // Example: average tire condition from 0.7 to 1.0 at 0.5 s per unit gives a 0.15 s gain.
        float tireWearChange = (tireEntryWear - tireExitWear) * tireWearEffectPerUnit;

        // Fuel weight effect: positive = heavier car
        float fuelEffect = stop.FuelAdded * fuelEffectPerLiter;

        // Base delta applied to every predicted lap
        float benefit = fuelEffect - tireWearChange;

        for (int i = 0; i < lapsToPredict; i++)
        {
            float penalty;
            switch (i)
            {
                case 0:
                    // Out-lap penalty: new tires need heat, drivers drive conservatively
                    penalty = stop.TiresChangedCount > 0 ? DefaultOutlapPenalty : 0f;
                    break;
                case 1:
                    // Second lap: tires still coming up to temperature
                    penalty = stop.TiresChangedCount > 0 ? DefaultSecondLapPenalty : 0f;
                    break;
                default:
                    penalty = 0f;
                    break;
            }

            deltas[i] = benefit + penalty;
        }

        return deltas;
    }

    /// <summary>
    /// Estimates whether changing tires is worth the pit stop time.
    /// Returns the per-lap tire benefit minus the extra pit time spread over
    /// the remaining laps.
    /// </summary>
    /// <param name="currentTireWear">Current average tire condition [0.0, 1.0], where 1.0 is fresh.</param>
    /// <param name="fuelToAdd">Fuel to add at this pit stop.</param>
    /// <param name="fuelEffectPerLiter">Seconds per liter.</param>
    /// <param name="tireWearEffectPerUnit">Seconds per unit of tire wear removed.</param>
    /// <param name="additionalServiceTime">Extra pit stop time from tire change vs fuel-only (seconds).</param>
    /// <param name="lapsRemaining">Laps remaining to race after this pit stop.</param>
    /// <returns>Net time delta per lap. Positive = net benefit, negative = net loss.</returns>
    public static float EstimateTireChangeBenefit(
        float currentTireWear,
        float fuelToAdd,
        float fuelEffectPerLiter,
        float tireWearEffectPerUnit,
        float additionalServiceTime,
        int lapsRemaining)
    {
        if (lapsRemaining <= 0)
            return 0f;

        // Tire benefit: wear removed by fresh tires, in seconds per lap.
        float tireBenefitPerLap = (1f - currentTireWear) * tireWearEffectPerUnit;

        // Pit time penalty: extra service time divided by remaining laps
        float pitTimePenaltyPerLap = (additionalServiceTime + DefaultOutlapPenalty + DefaultSecondLapPenalty) / lapsRemaining;

        // fuelToAdd and fuelEffectPerLiter are not used, since fuel is needed with or without new
        // tires.
        return tireBenefitPerLap - pitTimePenaltyPerLap;
    }
}
