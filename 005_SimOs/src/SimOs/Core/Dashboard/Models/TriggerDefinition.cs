using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// A named behavior fragment attached to a surface.
/// </summary>
public sealed record TriggerDefinition
{
    /// <summary>
    /// Required, so every trigger states its kind even when both Condition and EventName are null.
    /// </summary>
    public required TriggerType TriggerType { get; init; }

    /// <summary>
    /// The condition evaluated at runtime; may be null.
    /// </summary>
    public ConditionExpression? Condition { get; init; }

    /// <summary>
    /// The external event name, or the embedded expression text; may be null.
    /// </summary>
    public string? EventName { get; init; }
}
