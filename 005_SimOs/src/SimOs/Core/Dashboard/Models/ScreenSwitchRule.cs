using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Rule that automatically switches the active screen when a condition is met.
/// </summary>
public sealed record ScreenSwitchRule
{
    public required string TargetScreenId { get; init; }
    public required ConditionExpression Condition { get; init; }
    /// <summary>
    /// Decides which rule wins when several conditions hold at once.
    /// </summary>
    public int Priority { get; init; }
}
