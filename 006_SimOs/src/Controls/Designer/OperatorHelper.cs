/*
 * Supplies the operator choices the designer offers for a value and converts operators to and from
 * their display text. GetOperatorsForType picks the numeric or the text list, GetDisplayName turns
 * an operator into its label, and ParseDisplayName reads a label back. For each of the sixteen
 * operators named in both switches, parsing its display name returns the same operator.
 */
using System.Collections.Generic;
using SimOs.Core.Conditions;

namespace SimOs.Controls.Designer;

public static class OperatorHelper
{
    /// <summary>
    /// IsTrue, IsFalse and the text operators are absent here. Between and ChangedByMoreThan appear only in
    /// this list, not in the string list.
    /// </summary>
    private static readonly IReadOnlyList<ComparisonOp> NumericOperators =
    [
        ComparisonOp.Equals,
        ComparisonOp.NotEquals,
        ComparisonOp.LessThan,
        ComparisonOp.GreaterThan,
        ComparisonOp.LessOrEqual,
        ComparisonOp.GreaterOrEqual,
        ComparisonOp.IsNull,
        ComparisonOp.IsNotNull,
        ComparisonOp.ChangedByMoreThan,
        ComparisonOp.Between,
        ComparisonOp.Changed,
    ];

    /// <summary>
    /// Shares Equals, NotEquals, IsNull, IsNotNull and Changed with the numeric list. It adds
    /// Contains, StartsWith and EndsWith and has no ordering comparisons.
    /// </summary>
    private static readonly IReadOnlyList<ComparisonOp> StringOperators =
    [
        ComparisonOp.Equals,
        ComparisonOp.NotEquals,
        ComparisonOp.Contains,
        ComparisonOp.StartsWith,
        ComparisonOp.EndsWith,
        ComparisonOp.IsNull,
        ComparisonOp.IsNotNull,
        ComparisonOp.Changed,
    ];

    /// <summary>
    /// Returns one of the two shared list instances, the same object on every call, so callers
    /// never get a copy of their own.
    /// </summary>
    public static IReadOnlyList<ComparisonOp> GetOperatorsForType(bool isNumeric)
    {
        return isNumeric ? NumericOperators : StringOperators;
    }

    /// <summary>
    /// Some labels differ from the enum names: LessOrEqual reads "at most" and GreaterOrEqual reads
    /// "at least". A value outside the switch falls back to its enum name, which ParseDisplayName
    /// does not recognise and so turns into Equals.
    /// </summary>
    public static string GetDisplayName(ComparisonOp op)
    {
        return op switch
        {
            ComparisonOp.Equals => "equals",
            ComparisonOp.NotEquals => "not equals",
            ComparisonOp.LessThan => "less than",
            ComparisonOp.GreaterThan => "greater than",
            ComparisonOp.LessOrEqual => "at most",
            ComparisonOp.GreaterOrEqual => "at least",
            ComparisonOp.Contains => "contains",
            ComparisonOp.Changed => "changed",
            ComparisonOp.ChangedByMoreThan => "changed by more than",
            ComparisonOp.Between => "between",
            ComparisonOp.IsTrue => "is true",
            ComparisonOp.IsFalse => "is false",
            ComparisonOp.StartsWith => "starts with",
            ComparisonOp.EndsWith => "ends with",
            ComparisonOp.IsNull => "is null",
            ComparisonOp.IsNotNull => "is not null",
            _ => op.ToString(),
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Unknown, empty or differently cased text becomes Equals
    /// and raises no error.
    /// </summary>
    public static ComparisonOp ParseDisplayName(string name)
    {
        // These labels must match GetDisplayName exactly, because a label changed in only one
        // switch would parse back as Equals.
        return name switch
        {
            "equals" => ComparisonOp.Equals,
            "not equals" => ComparisonOp.NotEquals,
            "less than" => ComparisonOp.LessThan,
            "greater than" => ComparisonOp.GreaterThan,
            "at most" => ComparisonOp.LessOrEqual,
            "at least" => ComparisonOp.GreaterOrEqual,
            "contains" => ComparisonOp.Contains,
            "changed" => ComparisonOp.Changed,
            "changed by more than" => ComparisonOp.ChangedByMoreThan,
            "between" => ComparisonOp.Between,
            "is true" => ComparisonOp.IsTrue,
            "is false" => ComparisonOp.IsFalse,
            "starts with" => ComparisonOp.StartsWith,
            "ends with" => ComparisonOp.EndsWith,
            "is null" => ComparisonOp.IsNull,
            "is not null" => ComparisonOp.IsNotNull,
            _ => ComparisonOp.Equals,
        };
    }
}
