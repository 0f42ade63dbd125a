using System;
using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Conditions;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Decides whether a name-addressed condition can ever fire against a given
/// live telemetry source. Some sources never write particular telemetry
/// fields, so a condition over such a binding can never become true.
///
/// Sources that declare no unwritten fields are never filtered. The full
/// binding set of a condition is collected, including
/// <see cref="NotCondition"/> inners and every child of a
/// <see cref="CompoundCondition"/>.
/// </summary>
public static class ConditionFieldAvailability
{
    /// <summary>
    /// True when every binding of <paramref name="expression"/> is provided
    /// by the simulator's live source.
    /// </summary>
    public static bool IsProvided(ConditionExpression? expression, string? simId)
    {
        // A null expression counts as provided, and so does every expression for a source with no
        // unwritten fields.
        if (expression is null || !TelemetryFieldAvailability.DeclaresUnwrittenFields(simId))
        {
            return true;
        }

        return AllProvided(expression, simId);
    }

    /// <summary>
    /// The bindings of <paramref name="expression"/> that
    /// <paramref name="simId"/> never writes, deduplicated by telemetry field
    /// name in traversal order. Empty when the source declares no unwritten
    /// fields.
    /// </summary>
    public static IReadOnlyList<string> FindUnprovidedFields(
        ConditionExpression? expression, string? simId)
    {
        if (expression is null || !TelemetryFieldAvailability.DeclaresUnwrittenFields(simId))
        {
            return Array.Empty<string>();
        }

        // Allocated only on the first missing field, so the common all-provided case allocates
        // nothing.
        List<string>? found = null;
        Collect(expression, simId, ref found);
        return found ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    private static bool AllProvided(ConditionExpression expression, string? simId) => expression switch
    {
        SimpleCondition simple =>
            TelemetryFieldAvailability.IsBindingProvided(simId, simple.Property),
        NotCondition not => AllProvided(not.Inner, simId),
        CompoundCondition compound =>
            compound.Conditions is null || compound.Conditions.All(child => AllProvided(child, simId)),
        _ => true,
    };

    private static void Collect(
        ConditionExpression expression, string? simId, ref List<string>? found)
    {
        switch (expression)
        {
            case SimpleCondition simple:
                if (!TelemetryFieldAvailability.IsBindingProvided(simId, simple.Property))
                {
                    var fieldName = TelemetryFieldAvailability.GetTelemetryFieldName(
                        simple.Property).ToString();
                    found ??= new List<string>();
                    // A linear search keeps the first-seen order; the lists stay short.
                    if (!found.Contains(fieldName))
                    {
                        found.Add(fieldName);
                    }
                }
                break;

            case NotCondition not:
                Collect(not.Inner, simId, ref found);
                break;

            // A compound with a null child list adds nothing.
            case CompoundCondition compound when compound.Conditions is not null:
                foreach (var child in compound.Conditions)
                {
                    Collect(child, simId, ref found);
                }
                break;
        }
    }
}
