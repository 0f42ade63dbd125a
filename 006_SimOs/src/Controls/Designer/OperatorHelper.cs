using System.Collections.Generic;
using SimOs.Core.Conditions;

namespace SimOs.Controls.Designer;

/// <summary>
/// Supplies the operator choices for the designer and converts each operator to and from its
/// display text.
/// </summary>
public static class OperatorHelper
{
    /// <summary>
    /// IsTrue, IsFalse and the text operators are absent here. Between and ChangedBy appear only in
    /// this list, not in the string list.
    /// </summary>
    private static readonly IReadOnlyList<ComparisonOp> NumericOperators =
    [
        ComparisonOp.Equal,
        ComparisonOp.NotEqual,
        ComparisonOp.LessThan,
        ComparisonOp.GreaterThan,
        ComparisonOp.LessThanOrEqual,
        ComparisonOp.GreaterThanOrEqual,
        ComparisonOp.IsNull,
        ComparisonOp.IsNotNull,
        ComparisonOp.ChangedBy,
        ComparisonOp.Between,
        ComparisonOp.Changed,
    ];

    private static readonly IReadOnlyList<ComparisonOp> StringOperators =
    [
        ComparisonOp.Equal,
        ComparisonOp.NotEqual,
        ComparisonOp.Contains,
        ComparisonOp.StartsWith,
        ComparisonOp.EndsWith,
        ComparisonOp.IsNull,
        ComparisonOp.IsNotNull,
        ComparisonOp.Changed,
    ];

    public static IReadOnlyList<ComparisonOp> GetOperatorsForType(bool isNumeric)
    {
        return isNumeric ? NumericOperators : StringOperators;
    }

    /// <summary>
    /// Each display name must match a case in ParseDisplayName exactly, or the operator will not
    /// survive a round trip through the text.
    /// </summary>
    public static string GetDisplayName(ComparisonOp op)
    {
        // An operator without a case falls back to its enum name.
        return op switch
        {
            ComparisonOp.Equal => "equals",
            ComparisonOp.NotEqual => "not equals",
            ComparisonOp.LessThan => "less than",
            ComparisonOp.GreaterThan => "greater than",
            ComparisonOp.LessThanOrEqual => "at most",
            ComparisonOp.GreaterThanOrEqual => "at least",
            ComparisonOp.Contains => "contains",
            ComparisonOp.Changed => "changed",
            ComparisonOp.ChangedBy => "changed by more than",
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
    /// Matching is exact and case-sensitive. Unknown, empty or differently cased text becomes Equal
    /// and raises no error.
    /// </summary>
    public static ComparisonOp ParseDisplayName(string name)
    {
        return name switch
        {
            "equals" => ComparisonOp.Equal,
            "not equals" => ComparisonOp.NotEqual,
            "less than" => ComparisonOp.LessThan,
            "greater than" => ComparisonOp.GreaterThan,
            "at most" => ComparisonOp.LessThanOrEqual,
            "at least" => ComparisonOp.GreaterThanOrEqual,
            "contains" => ComparisonOp.Contains,
            "changed" => ComparisonOp.Changed,
            "changed by more than" => ComparisonOp.ChangedBy,
            "between" => ComparisonOp.Between,
            "is true" => ComparisonOp.IsTrue,
            "is false" => ComparisonOp.IsFalse,
            "starts with" => ComparisonOp.StartsWith,
            "ends with" => ComparisonOp.EndsWith,
            "is null" => ComparisonOp.IsNull,
            "is not null" => ComparisonOp.IsNotNull,
            _ => ComparisonOp.Equal,
        };
    }
}
