/*
 * Defines the data shapes that System.Text.Json reads from and writes to a dashboard layout file:
 * a nested component tree, per-component style overrides, conditional rules and rule bands,
 * event-triggered animations, shadow and glow effects, and reusable component templates. None of
 * these types holds logic; the serializer creates each one through its parameterless constructor,
 * leaves the initializer value in place for any key the JSON omits, and overwrites only the keys
 * it finds. Components nest through Children, and a template carries its own component list, so
 * one document becomes a single object graph. Font size, margins and the shadow and glow colors
 * pass through custom converters, so their JSON form is set by those converters rather than by the
 * default rules.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// One placed component, and recursively its children. Each JSON key is fixed by its
/// JsonPropertyName attribute, so renaming a C# property is harmless, but changing an attribute
/// string stops existing files from binding that key, which then lands in ExtensionData. That
/// dictionary is written back on serialization, so keys this class does not model survive a
/// load-and-save round trip.
/// </summary>
public sealed class JsonComponentDefinition
{
    /// <summary>
    /// When "id" is absent every such component gets the same "component" value; nothing in this
    /// class enforces unique ids.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "component";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "Text";

    [JsonPropertyName("column")]
    public int Column { get; set; }

    [JsonPropertyName("row")]
    public int Row { get; set; }

    /// <summary>
    /// Spans default to 1 and not 0, so a component that omits them still covers one cell; Column,
    /// Row and ZIndex default to 0.
    /// </summary>
    [JsonPropertyName("columnSpan")]
    public int ColumnSpan { get; set; } = 1;

    [JsonPropertyName("rowSpan")]
    public int RowSpan { get; set; } = 1;

    [JsonPropertyName("zIndex")]
    public int ZIndex { get; set; }

    [JsonPropertyName("isLocked")]
    public bool IsLocked { get; set; }

    /// <summary>
    /// Nullable, unlike the grid placement fields, so an omitted size stays null and is
    /// distinguishable from an explicit 0.
    /// </summary>
    [JsonPropertyName("width")]
    public double? Width { get; set; }

    [JsonPropertyName("height")]
    public double? Height { get; set; }

    [JsonPropertyName("dataBinding")]
    public string? DataBinding { get; set; }

    /// <summary>
    /// Null when the key is absent; an empty JSON array yields an empty list instead, so consumers
    /// see two different states.
    /// </summary>
    [JsonPropertyName("cycleBindings")]
    public List<string>? CycleBindings { get; set; }

    [JsonPropertyName("formatTemplate")]
    public string? FormatTemplate { get; set; }

    [JsonPropertyName("formatString")]
    public string? FormatString { get; set; }

    [JsonPropertyName("staticText")]
    public string? StaticText { get; set; }

    [JsonPropertyName("minBinding")]
    public string? MinBinding { get; set; }

    [JsonPropertyName("maxBinding")]
    public string? MaxBinding { get; set; }

    [JsonPropertyName("valueBinding")]
    public string? ValueBinding { get; set; }

    [JsonPropertyName("historySamples")]
    public int? HistorySamples { get; set; }

    [JsonPropertyName("historySeconds")]
    public double? HistorySeconds { get; set; }

    [JsonPropertyName("markerBinding")]
    public string? MarkerBinding { get; set; }

    [JsonPropertyName("showMarkerLabel")]
    public bool ShowMarkerLabel { get; set; }

    [JsonPropertyName("startAngle")]
    public double? StartAngle { get; set; }

    [JsonPropertyName("sweepAngle")]
    public double? SweepAngle { get; set; }

    [JsonPropertyName("thickness")]
    public double? Thickness { get; set; }

    [JsonPropertyName("iconPath")]
    public string? IconPath { get; set; }

    [JsonPropertyName("iconBinding")]
    public string? IconBinding { get; set; }

    [JsonPropertyName("imageKey")]
    public string? ImageKey { get; set; }

    [JsonPropertyName("isVertical")]
    public bool IsVertical { get; set; }

    [JsonPropertyName("buttonAction")]
    public string? ButtonAction { get; set; }

    [JsonPropertyName("targetBinding")]
    public string? TargetBinding { get; set; }

    [JsonPropertyName("stepValue")]
    public double? StepValue { get; set; }

    [JsonPropertyName("buttonLabel")]
    public string? ButtonLabel { get; set; }

    [JsonPropertyName("sliderStep")]
    public double? SliderStep { get; set; }

    [JsonPropertyName("isSliderVertical")]
    public bool IsSliderVertical { get; set; }

    /// <summary>
    /// A component may carry its own grid definition alongside its Children list, giving nested
    /// layouts their own placement scheme.
    /// </summary>
    [JsonPropertyName("grid")]
    public JsonGridDefinition? Grid { get; set; }

    /// <summary>
    /// Recursive: each child is another JsonComponentDefinition with the same defaults and
    /// extension-data handling, so nesting depth is limited only by the document.
    /// </summary>
    [JsonPropertyName("children")]
    public List<JsonComponentDefinition>? Children { get; set; }

    [JsonPropertyName("style")]
    public JsonComponentStyleOverrides? Style { get; set; }

    [JsonPropertyName("styleRef")]
    public string? StyleRef { get; set; }

    [JsonPropertyName("rules")]
    public List<JsonConditionalRule>? Rules { get; set; }

    [JsonPropertyName("bands")]
    public List<JsonConditionalRuleBand>? Bands { get; set; }

    [JsonPropertyName("zoneMarkers")]
    public List<JsonZoneMarkerDefinition>? ZoneMarkers { get; set; }

    [JsonPropertyName("triggers")]
    public List<JsonEventTrigger>? Triggers { get; set; }

    /// <summary>
    /// Freeform position and size are all nullable, so a component can store them alongside its
    /// grid Column and Row without either set replacing the other here.
    /// </summary>
    [JsonPropertyName("freeformX")]
    public double? FreeformX { get; set; }

    [JsonPropertyName("freeformY")]
    public double? FreeformY { get; set; }

    [JsonPropertyName("freeformWidth")]
    public double? FreeformWidth { get; set; }

    [JsonPropertyName("freeformHeight")]
    public double? FreeformHeight { get; set; }

    [JsonPropertyName("visibilityBinding")]
    public string? VisibilityBinding { get; set; }

    /// <summary>
    /// Both a binding string and a structured condition can be present; this class does not choose
    /// between them.
    /// </summary>
    [JsonPropertyName("visibilityCondition")]
    public JsonConditionExpression? VisibilityCondition { get; set; }

    /// <summary>
    /// Unlike most optional numbers in this class, the origins are non-nullable and fall back to
    /// 0.5 rather than 0 when omitted.
    /// </summary>
    [JsonPropertyName("originX")]
    public double OriginX { get; set; } = 0.5;

    [JsonPropertyName("originY")]
    public double OriginY { get; set; } = 0.5;

    // Captures unknown properties
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// Every property here is nullable and has no initializer, so an omitted key leaves null and can be
/// told apart from an explicit zero, false or empty string.
/// </summary>
public sealed class JsonComponentStyleOverrides
{
    [JsonPropertyName("backgroundColor")]
    public ThemeColorValue? BackgroundColor { get; set; }

    [JsonPropertyName("foregroundColor")]
    public ThemeColorValue? ForegroundColor { get; set; }

    [JsonPropertyName("textColor")]
    public ThemeColorValue? TextColor { get; set; }

    [JsonPropertyName("accentColor")]
    public ThemeColorValue? AccentColor { get; set; }

    [JsonPropertyName("labelColor")]
    public ThemeColorValue? LabelColor { get; set; }

    [JsonPropertyName("borderColor")]
    public ThemeColorValue? BorderColor { get; set; }

    /// <summary>
    /// The converter attribute routes this value, and the four margins below, through
    /// JsonComponentLengthConverter rather than default number handling, so their JSON form may
    /// differ from a plain number.
    /// </summary>
    [JsonPropertyName("fontSize")]
    [JsonConverter(typeof(JsonComponentLengthConverter))]
    public JsonComponentLength? FontSize { get; set; }
    [JsonPropertyName("fontSizeMode")]
    public string? FontSizeMode { get; set; }

    [JsonPropertyName("fontWeight")]
    public int? FontWeight { get; set; }

    [JsonPropertyName("isBold")]
    public bool? IsBold { get; set; }

    [JsonPropertyName("tabularNums")]
    public bool? TabularNums { get; set; }

    [JsonPropertyName("isLabel")]
    public bool? IsLabel { get; set; }

    [JsonPropertyName("fontFamily")]
    public string? FontFamily { get; set; }

    [JsonPropertyName("fontRenderMode")]
    public string? FontRenderMode { get; set; }

    [JsonPropertyName("svgFontId")]
    public string? SvgFontId { get; set; }

    [JsonPropertyName("horizontalAlignment")]
    public string? HorizontalAlignment { get; set; }

    [JsonPropertyName("verticalAlignment")]
    public string? VerticalAlignment { get; set; }

    /// <summary>
    /// Padding is a plain double?, unlike the margins, so it is read with default number handling;
    /// a uniform value and four per-side values can all be present at once.
    /// </summary>
    [JsonPropertyName("padding")]
    public double? Padding { get; set; }

    [JsonPropertyName("paddingTop")]
    public double? PaddingTop { get; set; }

    [JsonPropertyName("paddingBottom")]
    public double? PaddingBottom { get; set; }

    [JsonPropertyName("paddingLeft")]
    public double? PaddingLeft { get; set; }

    [JsonPropertyName("paddingRight")]
    public double? PaddingRight { get; set; }

    [JsonPropertyName("marginTop")]
    [JsonConverter(typeof(JsonComponentLengthConverter))]
    public JsonComponentLength? MarginTop { get; set; }

    [JsonPropertyName("marginBottom")]
    [JsonConverter(typeof(JsonComponentLengthConverter))]
    public JsonComponentLength? MarginBottom { get; set; }

    [JsonPropertyName("marginLeft")]
    [JsonConverter(typeof(JsonComponentLengthConverter))]
    public JsonComponentLength? MarginLeft { get; set; }

    [JsonPropertyName("marginRight")]
    [JsonConverter(typeof(JsonComponentLengthConverter))]
    public JsonComponentLength? MarginRight { get; set; }

    [JsonPropertyName("borderThickness")]
    public double? BorderThickness { get; set; }

    [JsonPropertyName("cornerRadius")]
    public double? CornerRadius { get; set; }

    /// <summary>
    /// Per-corner radii sit beside the uniform CornerRadius above; each is independently nullable.
    /// </summary>
    [JsonPropertyName("cornerRadiusTopLeft")]
    public double? CornerRadiusTopLeft { get; set; }

    [JsonPropertyName("cornerRadiusTopRight")]
    public double? CornerRadiusTopRight { get; set; }

    [JsonPropertyName("cornerRadiusBottomLeft")]
    public double? CornerRadiusBottomLeft { get; set; }

    [JsonPropertyName("cornerRadiusBottomRight")]
    public double? CornerRadiusBottomRight { get; set; }

    [JsonPropertyName("opacity")]
    public double? Opacity { get; set; }

    [JsonPropertyName("backgroundGradientStart")]
    public ThemeColorValue? BackgroundGradientStart { get; set; }

    [JsonPropertyName("backgroundGradientEnd")]
    public ThemeColorValue? BackgroundGradientEnd { get; set; }

    [JsonPropertyName("backgroundGradientAngle")]
    public double? BackgroundGradientAngle { get; set; }

    [JsonPropertyName("backgroundImageKey")]
    public string? BackgroundImageKey { get; set; }

    [JsonPropertyName("borderGradientStart")]
    public ThemeColorValue? BorderGradientStart { get; set; }

    [JsonPropertyName("borderGradientEnd")]
    public ThemeColorValue? BorderGradientEnd { get; set; }

    [JsonPropertyName("borderGradientAngle")]
    public double? BorderGradientAngle { get; set; }

    [JsonPropertyName("showHeaderBar")]
    public bool? ShowHeaderBar { get; set; }

    [JsonPropertyName("headerBackgroundColor")]
    public ThemeColorValue? HeaderBackgroundColor { get; set; }

    [JsonPropertyName("headerForegroundColor")]
    public ThemeColorValue? HeaderForegroundColor { get; set; }

    [JsonPropertyName("headerHeight")]
    public double? HeaderHeight { get; set; }

    [JsonPropertyName("barFillColor")]
    public ThemeColorValue? BarFillColor { get; set; }

    [JsonPropertyName("barBackgroundColor")]
    public ThemeColorValue? BarBackgroundColor { get; set; }

    [JsonPropertyName("markerColor")]
    public ThemeColorValue? MarkerColor { get; set; }

    [JsonPropertyName("barHeight")]
    public double? BarHeight { get; set; }

    [JsonPropertyName("barCornerRadius")]
    public double? BarCornerRadius { get; set; }

    [JsonPropertyName("markerThickness")]
    public double? MarkerThickness { get; set; }

    [JsonPropertyName("traceStrokeWidth")]
    public double? TraceStrokeWidth { get; set; }

    [JsonPropertyName("gaugeStartAngle")]
    public double? GaugeStartAngle { get; set; }

    [JsonPropertyName("gaugeSweepAngle")]
    public double? GaugeSweepAngle { get; set; }

    [JsonPropertyName("gaugeThickness")]
    public double? GaugeThickness { get; set; }

    [JsonPropertyName("iconSize")]
    public double? IconSize { get; set; }

    /// <summary>
    /// Maps string keys to string values; null when absent, empty when the JSON gives an empty
    /// object.
    /// </summary>
    [JsonPropertyName("iconMap")]
    public Dictionary<string, string>? IconMap { get; set; }

    [JsonPropertyName("iconPathOverride")]
    public string? IconPathOverride { get; set; }

    [JsonPropertyName("separatorThickness")]
    public double? SeparatorThickness { get; set; }

    [JsonPropertyName("buttonBorderColor")]
    public ThemeColorValue? ButtonBorderColor { get; set; }

    [JsonPropertyName("buttonCornerRadius")]
    public double? ButtonCornerRadius { get; set; }

    [JsonPropertyName("sliderThumbColor")]
    public ThemeColorValue? SliderThumbColor { get; set; }

    [JsonPropertyName("sliderThumbSize")]
    public double? SliderThumbSize { get; set; }

    [JsonPropertyName("blendMode")]
    public string? BlendMode { get; set; }

    /// <summary>
    /// Shadow and glow are nested objects with their own non-null defaults, so supplying even an
    /// empty object switches on those defaults, while omitting the key leaves null.
    /// </summary>
    [JsonPropertyName("shadow")]
    public JsonComponentShadow? Shadow { get; set; }

    [JsonPropertyName("glow")]
    public JsonComponentGlow? Glow { get; set; }

    [JsonPropertyName("gearPaths")]
    public Dictionary<string, string>? GearPaths { get; set; }

    [JsonPropertyName("showLabel")]
    public bool? ShowLabel { get; set; }

    [JsonPropertyName("customLabel")]
    public string? CustomLabel { get; set; }

    [JsonPropertyName("decimalPlaces")]
    public int? DecimalPlaces { get; set; }

    [JsonPropertyName("showUnit")]
    public bool? ShowUnit { get; set; }

}

/// <summary>
/// A single conditional styling rule. When "priority" is absent it reads as 0, because Priority is
/// a plain int, whereas Operator falls back to "Equals" and the strings fall back to empty.
/// </summary>
public sealed class JsonConditionalRule
{
    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    [JsonPropertyName("operator")]
    public string Operator { get; set; } = "Equals";

    [JsonPropertyName("targetStyleProperty")]
    public string TargetStyleProperty { get; set; } = string.Empty;

    [JsonPropertyName("targetValue")]
    public string TargetValue { get; set; } = string.Empty;

    /// <summary>
    /// The numeric, string and property thresholds are all optional; which of them matter depends
    /// on Operator, and nothing here checks that the needed ones are set.
    /// </summary>
    [JsonPropertyName("numericThreshold")]
    public double? NumericThreshold { get; set; }

    [JsonPropertyName("numericThresholdEnd")]
    public double? NumericThresholdEnd { get; set; }

    [JsonPropertyName("numericThresholdNotation")]
    public ThresholdNotation? NumericThresholdNotation { get; set; }

    [JsonPropertyName("stringThreshold")]
    public string? StringThreshold { get; set; }

    [JsonPropertyName("propertyThreshold")]
    public string? PropertyThreshold { get; set; }

    [JsonPropertyName("thresholdMultiplier")]
    public double? ThresholdMultiplier { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }
}

/// <summary>
/// Groups several entries that share one Property, TargetStyleProperty and optional
/// PropertyThreshold, so each entry carries only its own operator, threshold and value.
/// </summary>
public sealed class JsonConditionalRuleBand
{
    [JsonPropertyName("property")]
    public string Property { get; set; } = string.Empty;

    [JsonPropertyName("targetStyleProperty")]
    public string TargetStyleProperty { get; set; } = string.Empty;

    /// <summary>
    /// Initialized to an empty list, so a band whose JSON omits "entries" still has a non-null,
    /// empty Entries.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<JsonConditionalRuleBandEntry> Entries { get; set; } = [];

    [JsonPropertyName("propertyThreshold")]
    public string? PropertyThreshold { get; set; }
}

/// <summary>
/// Repeats the rule's operator and threshold fields without Property or TargetStyleProperty, which
/// come from the owning band.
/// </summary>
public sealed class JsonConditionalRuleBandEntry
{
    [JsonPropertyName("operator")]
    public string Operator { get; set; } = "Equals";

    [JsonPropertyName("targetValue")]
    public string TargetValue { get; set; } = string.Empty;

    [JsonPropertyName("numericThreshold")]
    public double? NumericThreshold { get; set; }

    [JsonPropertyName("numericThresholdEnd")]
    public double? NumericThresholdEnd { get; set; }

    [JsonPropertyName("numericThresholdNotation")]
    public ThresholdNotation? NumericThresholdNotation { get; set; }

    [JsonPropertyName("stringThreshold")]
    public string? StringThreshold { get; set; }

    [JsonPropertyName("thresholdMultiplier")]
    public double? ThresholdMultiplier { get; set; }

    /// <summary>
    /// Nullable here although JsonConditionalRule.Priority is a plain int, so an entry can tell an
    /// omitted priority apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("priority")]
    public int? Priority { get; set; }
}

/// <summary>
/// Pairs an event name with the animation to run; EventName defaults to an empty string.
/// </summary>
public sealed class JsonEventTrigger
{
    [JsonPropertyName("eventName")]
    public string EventName { get; set; } = string.Empty;

    /// <summary>
    /// Created eagerly, so a trigger whose JSON omits "animation" still holds one with Type
    /// "Flash", 500 ms, "Linear" easing and a repeat count of 1.
    /// </summary>
    [JsonPropertyName("animation")]
    public JsonAnimationDefinition Animation { get; set; } = new();
}

/// <summary>
/// Type and Easing are free-form strings, so an unrecognized name is stored as-is and not rejected
/// during deserialization.
/// </summary>
public sealed class JsonAnimationDefinition
{
    [JsonPropertyName("targetProperty")]
    public string? TargetProperty { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "Flash";

    [JsonPropertyName("fromValue")]
    public string? FromValue { get; set; }

    [JsonPropertyName("toValue")]
    public string? ToValue { get; set; }

    /// <summary>
    /// Whole milliseconds: {"durationMs": 250} yields 250, while an omitted key keeps 500.
    /// </summary>
    [JsonPropertyName("durationMs")]
    public int DurationMs { get; set; } = 500;

    [JsonPropertyName("easing")]
    public string Easing { get; set; } = "Linear";

    [JsonPropertyName("repeatCount")]
    public int RepeatCount { get; set; } = 1;
}

/// <summary>
/// Each field has a default, so {"blurRadius": 8} yields OffsetX 0, OffsetY 2, BlurRadius 8, the
/// default color string and Opacity 0.5.
/// </summary>
public sealed class JsonComponentShadow
{
    [JsonPropertyName("offsetX")]
    public double OffsetX { get; set; }

    [JsonPropertyName("offsetY")]
    public double OffsetY { get; set; } = 2;

    [JsonPropertyName("blurRadius")]
    public double BlurRadius { get; set; } = 4;

    /// <summary>
    /// Stored as a plain string, but read and written through ThemeColorTokenStringJsonConverter
    /// instead of default string handling; the initializer is kept only when "color" is omitted.
    /// </summary>
    [JsonPropertyName("color")]
    [JsonConverter(typeof(ThemeColorTokenStringJsonConverter))]
    public string Color { get; set; } = "#80000000";

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 0.5;
}

/// <summary>
/// Same pattern as the shadow: a nested object whose omitted keys keep BlurRadius 7, the default
/// color string and Opacity 0.65.
/// </summary>
public sealed class JsonComponentGlow
{
    [JsonPropertyName("blurRadius")]
    public double BlurRadius { get; set; } = 7;

    [JsonPropertyName("color")]
    [JsonConverter(typeof(ThemeColorTokenStringJsonConverter))]
    public string Color { get; set; } = "#FFFFFFFF";

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 0.65;
}

/// <summary>
/// A reusable component group with its own grid and component list. Target and Group default to
/// "Pod" and "Other", and the default spans to 1.
/// </summary>
public sealed class JsonComponentTemplate
{
    [JsonPropertyName("templateId")]
    public string TemplateId { get; set; } = "template";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Template";

    [JsonPropertyName("target")]
    public string Target { get; set; } = "Pod";

    /// <summary>
    /// Grid and Components are created eagerly, so a template with neither key still has a non-null
    /// grid and an empty list; DefaultStyle and DefaultRules stay null.
    /// </summary>
    [JsonPropertyName("grid")]
    public JsonGridDefinition Grid { get; set; } = new();

    [JsonPropertyName("components")]
    public List<JsonComponentDefinition> Components { get; set; } = [];

    /// <summary>
    /// Defaults to false when omitted; this type only stores the flag and leaves any meaning to its
    /// consumers.
    /// </summary>
    [JsonPropertyName("isSystem")]
    public bool IsSystem { get; set; }

    [JsonPropertyName("group")]
    public string Group { get; set; } = "Other";

    [JsonPropertyName("defaultColumnSpan")]
    public int DefaultColumnSpan { get; set; } = 1;

    [JsonPropertyName("defaultRowSpan")]
    public int DefaultRowSpan { get; set; } = 1;

    [JsonPropertyName("defaultStyle")]
    public JsonComponentStyleOverrides? DefaultStyle { get; set; }

    [JsonPropertyName("defaultRules")]
    public List<JsonConditionalRule>? DefaultRules { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Optional; null when the template JSON does not name one.
    /// </summary>
    [JsonPropertyName("defaultPrimaryBinding")]
    public string? DefaultPrimaryBinding { get; set; }
}
