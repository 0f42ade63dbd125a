using System.Text.Json;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Components;

/// <summary>
/// Describes a single component on the dashboard: its layout, bindings, styling and rules.
/// </summary>
public sealed record ComponentDefinition
{
    /// <summary>Gets the component id.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the component type.</summary>
    public required ComponentType Type { get; init; }

    /// <summary>Gets the original type string when the type is not recognized.</summary>
    public string? UnrecognizedType { get; init; }

    /// <summary>Gets the column position.</summary>
    public int Column { get; init; }

    /// <summary>Gets the row position.</summary>
    public int Row { get; init; }

    /// <summary>Gets the column span.</summary>
    public int ColumnSpan { get; init; } = 1;

    /// <summary>Gets the row span.</summary>
    public int RowSpan { get; init; } = 1;

    /// <summary>Gets the freeform x position.</summary>
    public double? FreeformX { get; init; }

    /// <summary>Gets the freeform y position.</summary>
    public double? FreeformY { get; init; }

    /// <summary>Gets the freeform width.</summary>
    public double? FreeformWidth { get; init; }

    /// <summary>Gets the freeform height.</summary>
    public double? FreeformHeight { get; init; }

    /// <summary>Gets the width.</summary>
    public double? Width { get; init; }

    /// <summary>Gets the height.</summary>
    public double? Height { get; init; }

    /// <summary>Gets the display data binding.</summary>
    public string? DataBinding { get; init; }

    /// <summary>Gets the cycle bindings.</summary>
    public IReadOnlyList<string>? CycleBindings { get; init; }

    /// <summary>Gets the format template.</summary>
    public string? FormatTemplate { get; init; }

    /// <summary>Gets the format string.</summary>
    public string? FormatString { get; init; }

    /// <summary>Gets the static text content.</summary>
    public string? StaticText { get; init; }

    /// <summary>Gets the minimum display value binding.</summary>
    public string? MinBinding { get; init; }

    /// <summary>Gets the maximum display value binding.</summary>
    public string? MaxBinding { get; init; }

    /// <summary>Gets the absolute value binding.</summary>
    public string? ValueBinding { get; init; }

    /// <summary>Gets the history sample count.</summary>
    public int? HistorySamples { get; init; }

    /// <summary>Gets the history span in seconds.</summary>
    public double? HistorySeconds { get; init; }

    /// <summary>Gets the marker binding.</summary>
    public string? MarkerBinding { get; init; }

    /// <summary>Gets a value indicating whether the marker label is displayed.</summary>
    public bool ShowMarkerLabel { get; init; }

    /// <summary>Gets the start angle for radial indicators.</summary>
    public double? StartAngle { get; init; }

    /// <summary>Gets the sweep angle for radial indicators.</summary>
    public double? SweepAngle { get; init; }

    /// <summary>Gets the arc stroke thickness.</summary>
    public double? Thickness { get; init; }

    /// <summary>Gets the icon path.</summary>
    public string? IconPath { get; init; }

    /// <summary>Gets the icon binding.</summary>
    public string? IconBinding { get; init; }

    /// <summary>Gets the image key.</summary>
    public string? ImageKey { get; init; }

    /// <summary>Gets a value indicating whether the orientation is vertical.</summary>
    public bool IsVertical { get; init; }

    /// <summary>Gets the button action.</summary>
    public ButtonAction? ButtonAction { get; init; }

    /// <summary>Gets the target binding.</summary>
    public string? TargetBinding { get; init; }

    /// <summary>Gets the step value.</summary>
    public double? StepValue { get; init; }

    /// <summary>Gets the button label.</summary>
    public string? ButtonLabel { get; init; }

    /// <summary>Gets the slider step.</summary>
    public double? SliderStep { get; init; }

    /// <summary>Gets a value indicating whether the slider orientation is vertical.</summary>
    public bool IsSliderVertical { get; init; }

    /// <summary>Gets the grid definition.</summary>
    public DashboardGridDefinition Grid { get; init; }

    /// <summary>Gets the children components.</summary>
    public IReadOnlyList<ComponentDefinition>? Children { get; set; }

    /// <summary>Gets the style overrides.</summary>
    public ComponentStyleOverrides? Style { get; init; }

    /// <summary>Gets the style reference.</summary>
    public string? StyleRef { get; init; }

    /// <summary>Gets the conditional rules.</summary>
    public IReadOnlyList<ConditionalRule>? Rules { get; init; }

    /// <summary>Gets the conditional rule bands.</summary>
    public IReadOnlyList<ConditionalRuleBand>? Bands { get; init; }

    /// <summary>Gets the zone markers.</summary>
    public IReadOnlyList<ZoneMarkerDefinition>? ZoneMarkers { get; set; }

    /// <summary>Gets the triggers.</summary>
    public IReadOnlyList<EventTrigger>? Triggers { get; init; }

    /// <summary>Gets the origin x.</summary>
    public double OriginX { get; init; } = 0.5;

    /// <summary>Gets the origin y.</summary>
    public double OriginY { get; init; } = 0.5;

    /// <summary>Gets the visibility binding.</summary>
    public string? VisibilityBinding { get; init; }

    /// <summary>Gets the visibility condition.</summary>
    public ConditionExpression? VisibilityCondition { get; init; }

    /// <summary>Gets the z index.</summary>
    public int ZIndex { get; init; }

    /// <summary>Gets a value indicating whether the component is locked.</summary>
    public bool IsLocked { get; init; }

    /// <summary>Gets the extension data.</summary>
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
