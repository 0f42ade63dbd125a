/*
 * Keeps the prior-frame values of properties used by change operators, so that a condition can
 * tell whether a value moved since the last frame. Track walks a condition tree and records which
 * properties use Changed or ChangedByMoreThan. Evaluate first seeds any such property that has no
 * prior value yet, then passes both prior-value maps to ConditionEvaluator. AdvanceFrame
 * overwrites the maps with the current values of tracked properties, and these become the prior
 * values for the next Evaluate. Reset empties all three collections, so AdvanceFrame records
 * nothing until Track runs again.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Conditions;

/// <summary>
/// Per-boundary-occurrence history for change-operator conditions.
/// Each boundary occurrence owns one instance, so every boundary that uses
/// change operators tracks prior values independently of other boundaries.
/// </summary>
internal sealed class ConditionFrameHistory
{
    /// <summary>
    /// Keys ignore case, so "Speed" and "speed" share one prior value; numeric and string
    /// properties are kept in separate maps.
    /// </summary>
    private readonly Dictionary<string, double> _previousNumericValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _previousStringValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only properties in this set are refreshed by AdvanceFrame; seeding during Evaluate does not
    /// add to it.
    /// </summary>
    private readonly HashSet<string> _trackedProperties = new(StringComparer.OrdinalIgnoreCase);

    public void Track(ConditionExpression expression)
    {
        switch (expression)
        {
            // Other operators and expression kinds fall through the switch untouched, because only
            // change operators need a prior value.
            case SimpleCondition simple when simple.Operator is ComparisonOp.Changed or ComparisonOp.ChangedByMoreThan:
                _trackedProperties.Add(simple.Property);
                break;
            case CompoundCondition compound:
                for (var i = 0; i < compound.Conditions.Count; i++)
                    Track(compound.Conditions[i]);
                break;
            case NotCondition not:
                Track(not.Inner);
                break;
        }
    }

    public bool Evaluate(ConditionExpression expression, PropertyBag bag, PropertyRegistry registry)
    {
        SeedFirstSamples(expression, bag, registry);
        return ConditionEvaluator.Evaluate(expression, bag, registry, _previousNumericValues, _previousStringValues);
    }

    public void AdvanceFrame(PropertyBag bag, PropertyRegistry registry)
    {
        // With nothing tracked, the early return also skips building the two lookups.
        if (_trackedProperties.Count == 0)
            return;

        var numericLookup = ConditionEvaluator.CreateNumericLookup(bag, registry);
        var stringLookup = ConditionEvaluator.CreateStringLookup(bag, registry);

        foreach (var property in _trackedProperties)
        {
            var slot = registry.GetSlot(property);
            // A name the registry does not know (negative slot) is skipped, and any value already
            // stored for it stays as it was.
            if (slot < 0)
                continue;

            var metadata = registry.GetMetadata(slot);
            if (metadata.IsNumeric)
            {
                var value = numericLookup(property);
                // A null lookup result leaves the earlier sample in place rather than erasing it.
                if (value is not null)
                    _previousNumericValues[property] = value.Value;
            }
            else
            {
                var value = stringLookup(property);
                if (value is not null)
                    _previousStringValues[property] = value;
            }
        }
    }

    public void Reset()
    {
        _previousNumericValues.Clear();
        _previousStringValues.Clear();
        _trackedProperties.Clear();
    }

    private void SeedFirstSamples(ConditionExpression expression, PropertyBag bag, PropertyRegistry registry)
    {
        switch (expression)
        {
            case SimpleCondition simple when simple.Operator is ComparisonOp.Changed or ComparisonOp.ChangedByMoreThan:
                SeedFirstSample(simple.Property, bag, registry);
                break;
            case CompoundCondition compound:
                for (var i = 0; i < compound.Conditions.Count; i++)
                    SeedFirstSamples(compound.Conditions[i], bag, registry);
                break;
            case NotCondition not:
                SeedFirstSamples(not.Inner, bag, registry);
                break;
        }
    }

    private void SeedFirstSample(string property, PropertyBag bag, PropertyRegistry registry)
    {
        var slot = registry.GetSlot(property);
        if (slot < 0)
            return;

        var metadata = registry.GetMetadata(slot);
        if (metadata.IsNumeric)
        {
            // An existing prior value is never overwritten here, so seeding cannot replace a value
            // that AdvanceFrame recorded; on first use the seeded prior equals the current value.
            if (_previousNumericValues.ContainsKey(property))
                return;

            // A fresh lookup is built for each seeded property, and only on the first sample for
            // that property.
            var value = ConditionEvaluator.CreateNumericLookup(bag, registry)(property);
            if (value is not null)
                _previousNumericValues[property] = value.Value;
        }
        else
        {
            if (_previousStringValues.ContainsKey(property))
                return;

            var value = ConditionEvaluator.CreateStringLookup(bag, registry)(property);
            if (value is not null)
                _previousStringValues[property] = value;
        }
    }
}
