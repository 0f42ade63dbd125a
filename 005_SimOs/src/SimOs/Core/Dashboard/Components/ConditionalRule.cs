/*
 * Describes one conditional styling rule as an immutable record: a named property is tested with
 * Operator against a numeric, string or variable threshold, and paired with a TargetStyleProperty
 * and TargetValue. Nothing here checks which threshold suits the operator.
 */
using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Components;

public sealed record ConditionalRule
{
    public required string           Property               { get; init; }   // e.g. "AmbientTemperature"
    public required ComparisonOp     Operator               { get; init; }
    public double?                   NumericThreshold        { get; init; }
    public double?                   NumericThresholdEnd    { get; init; }
    public ThresholdNotation?        NumericThresholdNotation { get; init; }
    public string?                   StringThreshold        { get; init; }
    public string?                   PropertyThreshold      { get; init; }   // variable name, e.g. "&SeaLevelTemperature"
    /// <summary>
    /// Defaults to 1.0, and Priority to 0, when left unset.
    /// </summary>
    public double                    ThresholdMultiplier    { get; init; } = 1.0;
    public required string           TargetStyleProperty     { get; init; }   // e.g. "headingRotation"
    public required string           TargetValue             { get; init; }
    public int                       Priority                { get; init; } = 0;
}
