/*
 * Groups rule entries that share one Property, optional PropertyThreshold and TargetStyleProperty,
 * so each entry carries only its own operator, threshold and target value.
 */
using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Components;

public sealed record ConditionalRuleBandEntry
{
    public required ComparisonOp Operator { get; init; }
    public double? NumericThreshold { get; init; }
    public double? NumericThresholdEnd { get; init; }
    public ThresholdNotation? NumericThresholdNotation { get; init; }
    public string? StringThreshold { get; init; }
    /// <summary>
    /// Nullable with no default, unlike in ConditionalRule, so an unset value stays distinct from
    /// 1.0; Priority works likewise against 0.
    /// </summary>
    public double? ThresholdMultiplier { get; init; }
    public required string TargetValue { get; init; }
    public int? Priority { get; init; }
}

public sealed record ConditionalRuleBand
{
    public required string Property { get; init; }
    public string? PropertyThreshold { get; init; }
    public required string TargetStyleProperty { get; init; }
    public required IReadOnlyList<ConditionalRuleBandEntry> Entries { get; init; }
}
