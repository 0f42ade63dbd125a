namespace SimOs.ViewModels.Led;

/// <summary>Selection state for a single map review target.</summary>
/// <param name="Id">Map review target identity.</param>
/// <param name="Label">Display label.</param>
public sealed record LedMapReviewTargetChoice(string Id, string Label);
