/*
 * Models a condition as a tree: SimpleCondition tests one property against a threshold,
 * CompoundCondition joins child conditions with a LogicOp, and NotCondition wraps a single inner
 * condition.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace SimOs.Core.Conditions;

public sealed record SimpleCondition : ConditionExpression
{
    public required string Property { get; init; }

    public required ComparisonOp Operator { get; init; }

    public double? NumericThreshold { get; init; }

    public double? NumericThresholdEnd { get; init; }

    public ThresholdNotation? NumericThresholdNotation { get; init; }

    public string? StringThreshold { get; init; }
}

public sealed record CompoundCondition : ConditionExpression
{
    public required LogicOp Logic { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two conditions holding equal but
    /// separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<ConditionExpression> Conditions { get; init; }
}

public sealed record NotCondition : ConditionExpression
{
    public required ConditionExpression Inner { get; init; }
}
