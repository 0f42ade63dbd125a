using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// A single screen/page within the dashboard with its own layout and pods.
/// </summary>
public sealed record ScreenLayer
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Decides stacking among screens, with ZOrder compared across layers.
    /// </summary>
    public int ZOrder { get; init; }
    public bool IsVisible { get; init; } = true;
    /// <summary>
    /// When null, only IsVisible governs whether the screen shows.
    /// </summary>
    public ConditionExpression? VisibilityRule { get; init; }
    public required IReadOnlyList<PodPlacement> Pods { get; init; }
}
