namespace SimOs.Core.GameTelemetry.Fuel.Knowledge;

/// <summary>
/// Resolves which fuel-per-lap figure to show during an active session: the prior record
/// (cumulative across every session for this key) or the in-progress session's own mean.
///
/// Live evidence weighs laps/3 and fully dominates from 3 laps on. Prior evidence weighs
/// at most 1, decaying exponentially with the days since the record was last seen, and is
/// penalised when the sim's build hash differs from the one the record was saved under.
///
/// Returns the live mean as-is when there is no usable record yet, and the prior mean when
/// the live mean alone isn't usable.
/// </summary>
public static class RecencyWeightedFuelBlend
{
    public const int LiveDominanceLaps = 3;
    public const float DecayTauDays = 60f;
    public const float BuildMismatchPenalty = 0.1f;

    public static float Blend(
        FuelKnowledgeRecord? prior,
        float liveMean,
        int liveSampleCount,
        DateTime nowUtc,
        string? currentSimBuild = null)
    {
        bool liveUsable = liveSampleCount > 0 && liveMean > 0f;

        // Once the session has three usable laps the prior is ignored entirely.
        if (liveSampleCount >= LiveDominanceLaps && liveUsable)
        {
            return liveMean;
        }

        // No usable prior: the live mean is returned even when it is 0 or there are no laps.
        if (prior is null || prior.FuelPerLapMean <= 0f)
        {
            return liveMean;
        }

        if (!liveUsable)
        {
            return prior.FuelPerLapMean;
        }

        var daysSinceSeen = (float)(nowUtc - prior.LastSeenUtc).TotalDays;
        // Future timestamps count as zero days, so the weight never exceeds 1. Example: 60 days
        // gives e^-1 ≈ 0.37.
        var priorEvidenceWeight = MathF.Exp(-MathF.Max(0f, daysSinceSeen) / DecayTauDays);

        // A record with no build hash is never penalised; one with a hash is penalised when the
        // current build is null.
        if (!string.IsNullOrEmpty(prior.SimBuild)
            && !string.Equals(prior.SimBuild, currentSimBuild, StringComparison.Ordinal))
        {
            priorEvidenceWeight *= BuildMismatchPenalty;
        }

        // Example: 1 lap at 2.4 L against a fresh prior of 2.1 L with weight 1 gives (0.333 × 2.4
        // + 2.1) / 1.333 ≈ 2.18 L.
        var liveEvidenceWeight = liveSampleCount / (float)LiveDominanceLaps;
        return (liveEvidenceWeight * liveMean + priorEvidenceWeight * prior.FuelPerLapMean)
            / (liveEvidenceWeight + priorEvidenceWeight);
    }
}
