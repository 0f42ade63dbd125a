/*
 * Defines the comparison operators and the logic joins that conditions use.
 */
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Fonts;

namespace SimOs.Core.Conditions;

public enum ComparisonOp
{
    Equals,
    NotEquals,
    LessThan,
    GreaterThan,
    LessOrEqual,
    GreaterOrEqual,
    Contains,
    Changed,
    Between,
    ChangedByMoreThan,
    IsTrue,
    IsFalse,
    StartsWith,
    EndsWith,
    IsNull,
    IsNotNull,
    Always,
    Never,
    Outside,
    Approx,
}

public enum LogicOp
{
    All,
    Any,
    /// <summary>
    /// And and Or alias All and Any, so And == All holds and code cannot tell which name was
    /// written.
    /// </summary>
    And = All,
    Or = Any,
}
