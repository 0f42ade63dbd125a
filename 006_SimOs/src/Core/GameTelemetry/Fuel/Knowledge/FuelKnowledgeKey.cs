namespace SimOs.Core.GameTelemetry.Fuel.Knowledge;

/// <summary>
/// Everything that must be held constant for a fuel figure to be meaningfully reusable.
/// Two runs share a figure only when all five coordinates match.
/// </summary>
public readonly record struct FuelKnowledgeKey(
    string Sim,
    string TrackId,
    string CarId,
    int FuelMult,
    string Bop
)
{
    /// <summary>
    /// FuelMult and Bop are not checked; an empty Bop still yields a usable path ending in
    /// "__bop.json".
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(Sim)
        && !string.IsNullOrWhiteSpace(TrackId)
        && !string.IsNullOrWhiteSpace(CarId);

    /// <summary>
    /// Where this key's figure lives, grouped per sim.
    /// </summary>
    public string RelativePath => $"{Sim}/{TrackId}__{CarId}__fm{FuelMult}__bop{Bop}.json";
}
