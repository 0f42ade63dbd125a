using System.Collections.Generic;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Flattens a component's rules and bands into one rule list: the rules as they are, then one rule
/// per band entry carrying the band's property, comparison variable and style target.
/// </summary>
internal static class ConditionalRuleBandCompiler
{
    public static IReadOnlyList<ConditionalRule> Compile(
        IReadOnlyList<ConditionalRule>? rules,
        IReadOnlyList<ConditionalRuleBand>? bands)
    {
        if (bands is null || bands.Count == 0)
            return rules ?? [];

        var compiled = new List<ConditionalRule>(rules ?? []);
        foreach (var band in bands)
        {
            foreach (var entry in band.Entries)
            {
                compiled.Add(new ConditionalRule
                {
                    Property = band.Property,
                    PropertyThreshold = band.PropertyThreshold,
                    TargetStyleProperty = band.TargetStyleProperty,
                    Operator = entry.Operator,
                    NumericThreshold = entry.NumericThreshold,
                    NumericThresholdEnd = entry.NumericThresholdEnd,
                    NumericThresholdNotation = entry.NumericThresholdNotation,
                    StringThreshold = entry.StringThreshold,
                    ThresholdMultiplier = entry.ThresholdMultiplier ?? 1.0,
                    TargetValue = entry.TargetValue,
                    Priority = entry.Priority ?? 0,
                });
            }
        }

        return compiled;
    }
}
