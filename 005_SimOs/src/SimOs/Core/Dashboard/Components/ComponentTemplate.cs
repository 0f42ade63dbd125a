/*
 * Holds a reusable dashboard template as an immutable record: a grid definition with the
 * components laid out in it, optional default style and conditional rules, and a placement hint.
 * Members marked required must be set in the object initializer; the others stay null or take the
 * defaults given here.
 */
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Components;

public sealed record ComponentTemplate
{
    public required string              TemplateId             { get; init; }
    public required string              Name                   { get; init; }
    public required TemplateTarget      Target                 { get; init; }
    public          bool                IsSystem               { get; init; }

    // Grid layout stored as a unit.
    public required DashboardGridDefinition                       Grid       { get; init; }

    // Components within the template.
    public required IReadOnlyList<ComponentDefinition>            Components { get; init; }

    // Style/rule defaults.
    public ComponentStyleOverrides?      DefaultStyle           { get; init; }
    public IReadOnlyList<ConditionalRule>? DefaultRules         { get; init; }

    // Descriptive metadata.
    public string?                       Description            { get; init; }
    public string?                       DefaultPrimaryBinding  { get; init; }
    /// <summary>
    /// A template with no group set falls into "Other", and both spans default to 1.
    /// </summary>
    public string                        Group                  { get; init; } = "Other";

    // Default placement hint.
    public int                           DefaultColumnSpan      { get; init; } = 1;
    public int                           DefaultRowSpan         { get; init; } = 1;
}
