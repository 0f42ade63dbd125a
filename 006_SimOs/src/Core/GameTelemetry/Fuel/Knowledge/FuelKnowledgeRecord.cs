namespace SimOs.Core.GameTelemetry.Fuel.Knowledge;

/// <summary>
/// One learned fuel figure for a given <see cref="FuelKnowledgeKey"/>.
/// Immutable between saves — MergeSession returns a new instance rather than mutating,
/// so a caller can never observe a half-updated mean.
/// </summary>
public sealed record FuelKnowledgeRecord
{
    /// <summary>
    /// New records get 2; the value read from a file is kept as stored.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    public string Sim { get; init; } = string.Empty;
    public string TrackId { get; init; } = string.Empty;
    public string CarId { get; init; } = string.Empty;
    public int FuelMult { get; init; } = 1;
    public string Bop { get; init; } = string.Empty;
    public float FuelPerLapMean { get; init; }
    public float FuelPerLapStdDev { get; init; }
    public int SampleCount { get; init; }
    public DateTime FirstSeenUtc { get; init; }
    public DateTime LastSeenUtc { get; init; }

    /// <summary>Sim patch/build hash, for invalidating entries when a game update changes physics.</summary>
    public string? SimBuild { get; init; }

    /// <summary>
    /// Weighted running merge, cumulative since the first ever session for this key:
    /// combined = (SampleCount*Mean + n*sessionMean) / (SampleCount + n).
    /// Ignores the variance term (law of total variance); the standard deviation is left unchanged.
    /// </summary>
    public FuelKnowledgeRecord MergeSession(float sessionMean, int sessionSamples, DateTime nowUtc)
    {
        // Both checks also guard the division below: totalSamples is at least 1.
        if (sessionSamples <= 0 || sessionMean <= 0f)
        {
            // Nothing trustworthy captured this session; still refresh recency so a record
            // that keeps getting launched doesn't look stale purely due to empty runs.
            return this with { LastSeenUtc = nowUtc };
        }

        var totalSamples = SampleCount + sessionSamples;
        // Example: 10 laps at 2.0 L merged with 5 laps at 2.3 L gives (20 + 11.5) / 15 = 2.1 L.
        var mergedMean = (FuelPerLapMean * SampleCount + sessionMean * sessionSamples) / totalSamples;

        return this with
        {
            FuelPerLapMean = mergedMean,
            SampleCount = totalSamples,
            FirstSeenUtc = FirstSeenUtc == default ? nowUtc : FirstSeenUtc,
            LastSeenUtc = nowUtc,
        };
    }
}
