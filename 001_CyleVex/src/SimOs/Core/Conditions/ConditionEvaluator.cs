/*
 * Evaluates condition trees of simple comparisons, AND/OR compounds and negations to true or false
 * against property values. Values come either from caller-supplied lookup delegates with optional
 * previous-value dictionaries, or from a PropertyBag addressed through PropertyRegistry slots. In
 * the bag route, history comes from the bag's previous frame or from dictionaries. Both routes
 * turn a simple condition into a ResolvedValue for the current reading and a PreviousValue for
 * history, then share EvaluateResolved. Unknown expression types, unknown logic operators, empty
 * compounds and unmatched operators evaluate false, and nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Dashboard.Data;

namespace SimOs.Core.Conditions;

public static class ConditionEvaluator
{
    /// <summary>
    /// Used by numeric Equals, NotEquals and Changed: 1.00005 against 1.0 differs by 0.00005, so
    /// Equals is true and Changed is false.
    /// </summary>
    private const double Epsilon = 0.0001;

    /// <summary>
    /// Used only by Approx, with an inclusive bound: 5.004 against a threshold of 5.0 differs by
    /// about 0.004, so Approx passes where Equals fails.
    /// </summary>
    private const double ApproximateEqualTolerance = 0.01;

    /// <summary>
    /// Unknown marks a property that neither lookup nor the registry could resolve, so no history
    /// dictionary is tied to it.
    /// </summary>
    private enum ValueKind
    {
        Unknown,
        Numeric,
        String
    }

    /// <summary>
    /// IsAvailable says a reading exists; a Text value can be available yet null, which
    /// EvaluateResolved still counts as missing for IsNull and IsNotNull.
    /// </summary>
    private readonly record struct ResolvedValue(
        ValueKind Kind,
        bool IsAvailable,
        double NumericValue,
        string? StringValue)
    {
        /// <summary>
        /// Kind is kept even though the value is unavailable; EvaluateResolved rejects unavailable
        /// values before it looks at Kind.
        /// </summary>
        public static ResolvedValue Missing(ValueKind kind)
        {
            return new ResolvedValue(kind, false, 0, null);
        }

        public static ResolvedValue Numeric(double value)
        {
            return new ResolvedValue(ValueKind.Numeric, true, value, null);
        }

        public static ResolvedValue Text(string? value)
        {
            return new ResolvedValue(ValueKind.String, true, 0, value);
        }
    }

    /// <summary>
    /// HistoryAvailable says a prior snapshot exists at all, ValueAvailable that the property had a
    /// value in it; Changed treats these two cases differently.
    /// </summary>
    private readonly record struct PreviousValue(
        bool HistoryAvailable,
        bool ValueAvailable,
        ResolvedValue Value)
    {
        /// <summary>
        /// Used for properties with no registry slot; with both flags false, Changed evaluates
        /// false.
        /// </summary>
        public static PreviousValue None
        {
            get { return new PreviousValue(false, false, ResolvedValue.Missing(ValueKind.Unknown)); }
        }
    }

    /// <summary>
    /// Picks the history source for bag evaluation: the bag's own previous frame when
    /// UsesPropertyBag is set, otherwise the two dictionaries.
    /// </summary>
    private readonly record struct BagHistory(
        bool UsesPropertyBag,
        IReadOnlyDictionary<string, double>? PreviousNumericValues,
        IReadOnlyDictionary<string, string>? PreviousStringValues)
    {
        public static BagHistory PropertyBag
        {
            get { return new BagHistory(true, null, null); }
        }

        /// <summary>
        /// A null dictionary means no history of that kind, so Changed on such a property evaluates
        /// false.
        /// </summary>
        public static BagHistory FromDictionaries(
            IReadOnlyDictionary<string, double>? previousNumericValues,
            IReadOnlyDictionary<string, string>? previousStringValues)
        {
            return new BagHistory(
                false,
                previousNumericValues,
                previousStringValues);
        }
    }

    /// <summary>
    /// Without history dictionaries, ResolvePrevious reports no history, so Changed and
    /// ChangedByMoreThan always evaluate false here.
    /// </summary>
    public static bool Evaluate(
        ConditionExpression expression,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup)
    {
        return Evaluate(expression, numericLookup, stringLookup, null, null);
    }

    public static bool Evaluate(
        ConditionExpression expression,
        PropertyBag bag,
        PropertyRegistry registry)
    {
        return EvaluateFromBag(
            expression,
            bag,
            registry,
            BagHistory.PropertyBag);
    }

    /// <summary>
    /// Current values come from the bag, while history comes from dictionaries keyed by property
    /// name; the value kind follows registry metadata, not the dictionary contents.
    /// </summary>
    internal static bool Evaluate(
        ConditionExpression expression,
        PropertyBag bag,
        PropertyRegistry registry,
        IReadOnlyDictionary<string, double>? previousNumericValues,
        IReadOnlyDictionary<string, string>? previousStringValues)
    {
        return EvaluateFromBag(
            expression,
            bag,
            registry,
            BagHistory.FromDictionaries(
                previousNumericValues,
                previousStringValues));
    }

    /// <summary>
    /// Builds the numeric delegate for the lookup-based Evaluate: unknown names, string-typed
    /// properties and absent properties give null, which hands the name on to the string lookup.
    /// </summary>
    public static Func<string, double?> CreateNumericLookup(
        PropertyBag bag,
        PropertyRegistry registry)
    {
        return property =>
        {
            int slot = registry.GetSlot(property);
            if (slot < 0)
            {
                return null;
            }

            var metadata = registry.GetMetadata(slot);
            // && binds tighter than ||, so this is null for non-numeric metadata, or when a
            // presence slot exists and its value is zero or below.
            if (!metadata.IsNumeric ||
                metadata.PresenceSlot >= 0 &&
                bag.GetNumeric(metadata.PresenceSlot) <= 0.0)
            {
                return null;
            }

            return bag.GetNumeric(slot);
        };
    }

    /// <summary>
    /// Mirror of CreateNumericLookup that returns null for numeric properties, so each known name
    /// resolves through at most one of the pair.
    /// </summary>
    public static Func<string, string?> CreateStringLookup(
        PropertyBag bag,
        PropertyRegistry registry)
    {
        return property =>
        {
            int slot = registry.GetSlot(property);
            if (slot < 0)
            {
                return null;
            }

            var metadata = registry.GetMetadata(slot);
            if (metadata.IsNumeric ||
                metadata.PresenceSlot >= 0 &&
                bag.GetNumeric(metadata.PresenceSlot) <= 0.0)
            {
                return null;
            }

            return bag.GetString(slot);
        };
    }

    /// <summary>
    /// Dispatches on the runtime type of the expression. Because Not inverts the inner result,
    /// Not(GreaterThan 5) on a missing property returns true.
    /// </summary>
    public static bool Evaluate(
        ConditionExpression expression,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup,
        IReadOnlyDictionary<string, double>? previousNumericValues,
        IReadOnlyDictionary<string, string>? previousStringValues = null)
    {
        if (expression is SimpleCondition simple)
        {
            return EvaluateSimple(
                simple,
                numericLookup,
                stringLookup,
                previousNumericValues,
                previousStringValues);
        }

        if (expression is CompoundCondition compound)
        {
            return EvaluateCompound(
                compound,
                numericLookup,
                stringLookup,
                previousNumericValues,
                previousStringValues);
        }

        if (expression is NotCondition negation)
        {
            return !Evaluate(
                negation.Inner,
                numericLookup,
                stringLookup,
                previousNumericValues,
                previousStringValues);
        }

        // Other expression types evaluate false, so their negation evaluates true.
        return false;
    }

    private static bool EvaluateSimple(
        SimpleCondition condition,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup,
        IReadOnlyDictionary<string, double>? previousNumericValues,
        IReadOnlyDictionary<string, string>? previousStringValues)
    {
        // The numeric lookup wins; the string lookup is only called when it returns null.
        double? numeric = numericLookup(condition.Property);
        string? text = numeric == null ? stringLookup(condition.Property) : null;
        // A missing string still resolves as an available String with null text when the condition
        // has a string threshold or the string history holds the key. As a result, "x" followed by
        // absence counts as Changed, since null differs from "x".
        bool hasString = numeric == null && (
            text != null ||
            condition.StringThreshold != null ||
            previousStringValues != null &&
            previousStringValues.ContainsKey(condition.Property));

        // The kind chosen here decides which history dictionary ResolvePrevious reads.
        var currentValue = numeric.HasValue
            ? ResolvedValue.Numeric(numeric.Value)
            : hasString
                ? ResolvedValue.Text(text)
                : ResolvedValue.Missing(ValueKind.Unknown);

        var previous = ResolvePrevious(
            condition.Property,
            currentValue.Kind,
            previousNumericValues,
            previousStringValues);

        return EvaluateResolved(condition, currentValue, previous);
    }

    /// <summary>
    /// Same dispatch as the lookup-based Evaluate, with values read by registry slot instead of
    /// through delegates.
    /// </summary>
    private static bool EvaluateFromBag(
        ConditionExpression expression,
        PropertyBag bag,
        PropertyRegistry registry,
        BagHistory history)
    {
        if (expression is SimpleCondition simple)
        {
            return EvaluateSimpleFromBag(simple, bag, registry, history);
        }

        if (expression is CompoundCondition compound)
        {
            return EvaluateCompoundFromBag(compound, bag, registry, history);
        }

        if (expression is NotCondition negation)
        {
            return !EvaluateFromBag(
                negation.Inner,
                bag,
                registry,
                history);
        }

        return false;
    }

    private static bool EvaluateCompoundFromBag(
        CompoundCondition compound,
        PropertyBag bag,
        PropertyRegistry registry,
        BagHistory history)
    {
        IReadOnlyList<ConditionExpression> conditions =
            compound.Conditions;
        // An empty compound is false for both And and Or, so a Not wrapped around it is true.
        if (conditions.Count == 0)
        {
            return false;
        }

        // Both loops short-circuit: And stops at the first false child and Or at the first true
        // one, so later children are never evaluated.
        switch (compound.Logic)
        {
            case LogicOp.And:
                for (int i = 0; i < conditions.Count; i++)
                {
                    if (!EvaluateFromBag(
                        conditions[i],
                        bag,
                        registry,
                        history))
                    {
                        return false;
                    }
                }

                return true;

            case LogicOp.Or:
                for (int i = 0; i < conditions.Count; i++)
                {
                    if (EvaluateFromBag(
                        conditions[i],
                        bag,
                        registry,
                        history))
                    {
                        return true;
                    }
                }

                return false;

            default:
                return false;
        }
    }

    private static bool EvaluateSimpleFromBag(
        SimpleCondition condition,
        PropertyBag bag,
        PropertyRegistry registry,
        BagHistory history)
    {
        // An unregistered property is treated as missing with no history: IsNull and Always are
        // true, and every other operator is false.
        int slot = registry.GetSlot(condition.Property);
        if (slot < 0)
        {
            return EvaluateResolved(
                condition,
                ResolvedValue.Missing(ValueKind.Unknown),
                PreviousValue.None);
        }

        PropertyMetadata metadata = registry.GetMetadata(slot);
        // Presence is checked in the current frame; an absent property resolves to Missing with
        // the kind taken from metadata.
        bool present = IsPresent(metadata, bag, false);
        ResolvedValue currentValue = ResolveBagValue(
            metadata,
            slot,
            bag,
            present,
            false);

        PreviousValue previous = history.UsesPropertyBag
            ? ResolveBagPrevious(metadata, slot, bag)
            : ResolvePrevious(
                condition.Property,
                metadata.IsNumeric ? ValueKind.Numeric : ValueKind.String,
                history.PreviousNumericValues,
                history.PreviousStringValues);

        return EvaluateResolved(condition, currentValue, previous);
    }

    /// <summary>
    /// Both flags take valueAvailable, so a property absent in the previous frame reports no
    /// history at all. Numeric Changed is then false when it appears, whereas the dictionary route
    /// with a missing key reports true.
    /// </summary>
    private static PreviousValue ResolveBagPrevious(
        PropertyMetadata metadata,
        int slot,
        PropertyBag bag)
    {
        bool historyAvailable = bag.HasPreviousFrame;
        bool valueAvailable = historyAvailable &&
            IsPresent(metadata, bag, true);

        ResolvedValue value = ResolveBagValue(
            metadata,
            slot,
            bag,
            valueAvailable,
            true);

        return new PreviousValue(
            valueAvailable,
            valueAvailable,
            value);
    }

    /// <summary>
    /// Order matters here. Always and Never ignore the value, IsNull and IsNotNull run before the
    /// availability check, and then unavailable values fail every remaining operator.
    /// </summary>
    private static bool EvaluateResolved(
        SimpleCondition condition,
        ResolvedValue current,
        PreviousValue previous)
    {
        if (condition.Operator == ComparisonOp.Always)
        {
            return true;
        }

        if (condition.Operator == ComparisonOp.Never)
        {
            return false;
        }

        // An available String whose text is null also counts as missing.
        bool missing = !current.IsAvailable ||
            current.Kind == ValueKind.String &&
            current.StringValue == null;

        if (condition.Operator == ComparisonOp.IsNull)
        {
            return missing;
        }

        if (condition.Operator == ComparisonOp.IsNotNull)
        {
            return !missing;
        }

        if (!current.IsAvailable)
        {
            return false;
        }

        // An available null string reaches EvaluateString, where only Changed can be true.
        if (current.Kind == ValueKind.String)
        {
            return EvaluateString(
                condition,
                current.StringValue,
                previous);
        }

        if (current.Kind != ValueKind.Numeric)
        {
            return false;
        }

        return EvaluateNumeric(condition, current.NumericValue, previous);
    }

    /// <summary>
    /// All string comparisons use ordinal, case-insensitive rules.
    /// </summary>
    private static bool EvaluateString(
        SimpleCondition condition,
        string? value,
        PreviousValue previous)
    {
        // No history gives false, and history without the key gives true when the current text is
        // non-null. Otherwise the values are compared ignoring case, so "ON" becoming "on" is not
        // a change.
        if (condition.Operator == ComparisonOp.Changed)
        {
            if (!previous.HistoryAvailable)
            {
                return false;
            }

            if (!previous.ValueAvailable)
            {
                return value != null;
            }

            return !string.Equals(
                value,
                previous.Value.StringValue,
                StringComparison.OrdinalIgnoreCase);
        }

        // The remaining operators need both a value and a string threshold; numeric-only operators
        // such as GreaterThan fall to the default and return false.
        if (value == null || condition.StringThreshold == null)
        {
            return false;
        }

        switch (condition.Operator)
        {
            case ComparisonOp.Equals:
                return string.Equals(
                    value,
                    condition.StringThreshold,
                    StringComparison.OrdinalIgnoreCase);

            case ComparisonOp.NotEquals:
                return !string.Equals(
                    value,
                    condition.StringThreshold,
                    StringComparison.OrdinalIgnoreCase);

            case ComparisonOp.Contains:
                return value.Contains(
                    condition.StringThreshold,
                    StringComparison.OrdinalIgnoreCase);

            case ComparisonOp.StartsWith:
                return value.StartsWith(
                    condition.StringThreshold,
                    StringComparison.OrdinalIgnoreCase);

            case ComparisonOp.EndsWith:
                return value.EndsWith(
                    condition.StringThreshold,
                    StringComparison.OrdinalIgnoreCase);

            default:
                return false;
        }
    }

    private static bool EvaluateNumeric(
        SimpleCondition condition,
        double value,
        PreviousValue previous)
    {
        // Values above zero count as true: 0.5 passes IsTrue, while 0 and -1 pass IsFalse.
        if (condition.Operator == ComparisonOp.IsTrue)
        {
            return value > 0.0;
        }

        if (condition.Operator == ComparisonOp.IsFalse)
        {
            return value <= 0.0;
        }

        // No history gives false, and history without a value gives true. Otherwise the change
        // must exceed Epsilon, so moving from 3.0 to 3.00005 is not a change.
        if (condition.Operator == ComparisonOp.Changed)
        {
            if (!previous.HistoryAvailable)
            {
                return false;
            }

            return !previous.ValueAvailable ||
                Math.Abs(value - previous.Value.NumericValue) >
                Epsilon;
        }

        // The change must be strictly greater than the threshold: moving from 10 to 12.5 passes a
        // threshold of 2 but fails a threshold of 2.5. With no previous value or no threshold, the
        // result is false.
        if (condition.Operator == ComparisonOp.ChangedByMoreThan)
        {
            return previous.ValueAvailable &&
                condition.NumericThreshold.HasValue &&
                Math.Abs(value - previous.Value.NumericValue) >
                condition.NumericThreshold.Value;
        }

        if (!condition.NumericThreshold.HasValue)
        {
            return false;
        }

        double threshold = condition.NumericThreshold.Value;

        switch (condition.Operator)
        {
            case ComparisonOp.LessThan:
                return value < threshold;

            case ComparisonOp.GreaterThan:
                return value > threshold;

            // Equals holds when the value is within Epsilon of the threshold, and NotEquals is its
            // exact complement.
            case ComparisonOp.Equals:
                return Math.Abs(value - threshold) <
                    Epsilon;

            case ComparisonOp.NotEquals:
                return Math.Abs(value - threshold) >=
                    Epsilon;

            case ComparisonOp.LessOrEqual:
                return value <= threshold;

            case ComparisonOp.GreaterOrEqual:
                return value >= threshold;

            // Between is inclusive at both ends and Outside is strict, and both need an end
            // threshold. With 10 to 20, the value 10 is Between and not Outside, while 25 is
            // Outside. If the end is below the start, Between is never true.
            case ComparisonOp.Between:
                return condition.NumericThresholdEnd.HasValue &&
                    value >= threshold &&
                    value <= condition.NumericThresholdEnd.Value;

            case ComparisonOp.Outside:
                return condition.NumericThresholdEnd.HasValue &&
                    (value < threshold ||
                     value > condition.NumericThresholdEnd.Value);

            case ComparisonOp.Approx:
                return Math.Abs(value - threshold) <=
                    ApproximateEqualTolerance;

            default:
                return false;
        }
    }

    /// <summary>
    /// A String kind reads the string dictionary, while Numeric and Unknown kinds read the numeric
    /// one. HistoryAvailable means the dictionary is non-null, and ValueAvailable means it holds
    /// the key.
    /// </summary>
    private static PreviousValue ResolvePrevious(
        string property,
        ValueKind kind,
        IReadOnlyDictionary<string, double>? previousNumericValues,
        IReadOnlyDictionary<string, string>? previousStringValues)
    {
        if (kind == ValueKind.String)
        {
            string? previousString = null;
            bool historyAvailable = previousStringValues != null;
            bool found = previousStringValues != null &&
                previousStringValues.TryGetValue(
                    property,
                    out previousString);

            return new PreviousValue(
                historyAvailable,
                found,
                found
                    ? ResolvedValue.Text(previousString)
                    : ResolvedValue.Missing(ValueKind.String));
        }

        double previousNumeric = 0.0;
        bool historyAvailableNumeric = previousNumericValues != null;
        bool foundNumeric = previousNumericValues != null &&
            previousNumericValues.TryGetValue(
                property,
                out previousNumeric);

        return new PreviousValue(
            historyAvailableNumeric,
            foundNumeric,
            foundNumeric
                ? ResolvedValue.Numeric(previousNumeric)
                : ResolvedValue.Missing(ValueKind.Numeric));
    }

    /// <summary>
    /// A negative PresenceSlot means the property has no presence flag and is always present;
    /// otherwise the flag in the chosen frame must be above zero.
    /// </summary>
    private static bool IsPresent(
        PropertyMetadata metadata,
        PropertyBag bag,
        bool previous)
    {
        if (metadata.PresenceSlot < 0)
        {
            return true;
        }

        double presence = previous
            ? bag.GetPreviousNumeric(metadata.PresenceSlot)
            : bag.GetNumeric(metadata.PresenceSlot);
        return presence > 0.0;
    }

    /// <summary>
    /// Absent properties give Missing with the metadata kind; present ones are read by slot from
    /// the current or previous frame, depending on the previous argument.
    /// </summary>
    private static ResolvedValue ResolveBagValue(
        PropertyMetadata metadata,
        int slot,
        PropertyBag bag,
        bool isPresent,
        bool previous)
    {
        ValueKind kind = metadata.IsNumeric
            ? ValueKind.Numeric
            : ValueKind.String;

        if (!isPresent)
        {
            return ResolvedValue.Missing(kind);
        }

        if (metadata.IsNumeric)
        {
            double numeric = previous
                ? bag.GetPreviousNumeric(slot)
                : bag.GetNumeric(slot);
            return ResolvedValue.Numeric(numeric);
        }

        string? text = previous
            ? bag.GetPreviousString(slot)
            : bag.GetString(slot);
        return ResolvedValue.Text(text);
    }

    /// <summary>
    /// Same empty-list and short-circuit rules as EvaluateCompoundFromBag; each child recurses
    /// through Evaluate with the same lookups and history.
    /// </summary>
    private static bool EvaluateCompound(
        CompoundCondition condition,
        Func<string, double?> numericLookup,
        Func<string, string?> stringLookup,
        IReadOnlyDictionary<string, double>? previousNumericValues,
        IReadOnlyDictionary<string, string>? previousStringValues)
    {
        if (condition.Conditions.Count == 0)
        {
            return false;
        }

        IReadOnlyList<ConditionExpression> children = condition.Conditions;

        switch (condition.Logic)
        {
            case LogicOp.And:
                for (int i = 0; i < children.Count; i++)
                {
                    if (!Evaluate(
                        children[i],
                        numericLookup,
                        stringLookup,
                        previousNumericValues,
                        previousStringValues))
                    {
                        return false;
                    }
                }

                return true;

            case LogicOp.Or:
                for (int i = 0; i < children.Count; i++)
                {
                    if (Evaluate(
                        children[i],
                        numericLookup,
                        stringLookup,
                        previousNumericValues,
                        previousStringValues))
                    {
                        return true;
                    }
                }

                return false;

            default:
                return false;
        }
    }
}
