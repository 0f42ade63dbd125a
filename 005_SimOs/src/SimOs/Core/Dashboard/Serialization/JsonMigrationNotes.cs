/*
 * Declares the JSON data shapes for style overrides and for an older grid-and-element overlay
 * format, each property bound to a fixed camelCase key through JsonPropertyName so
 * System.Text.Json reads and writes documents with exactly those names. Every color property uses
 * NullableColorJsonConverter and maps to a nullable ArgbColor. Every property of the three
 * override classes is nullable, so an absent key stays distinguishable from a supplied zero, false
 * or empty value. The legacy overlay types nest: a layout holds a grid, a list of elements and
 * surface overrides, and each element holds its own element-level overrides.
 * JsonSurfaceStyleOverrides sits among the legacy types but carries no Obsolete mark, and the
 * current overlay and popup definitions also reference it.
 */
using System.Text.Json.Serialization;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// Per-pod visual style overrides. Only the properties that are
/// non-null are applied on top of the base theme. This lets designers
/// make targeted changes without replicating the entire theme.
/// </summary>
public sealed class JsonPodStyleOverrides
{
    /// <summary>
    /// An omitted key leaves this null. The attribute makes the named converter handle the value in
    /// both directions instead of default serialization, and every other color property here
    /// repeats it for the same reason.
    /// </summary>
    [JsonPropertyName("backgroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BackgroundColor { get; set; }

    [JsonPropertyName("foregroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? ForegroundColor { get; set; }

    [JsonPropertyName("accentColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? AccentColor { get; set; }

    [JsonPropertyName("labelColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? LabelColor { get; set; }

    /// <summary>
    /// The three multipliers are stored as given with no range check, so a value of 0 or -1 passes
    /// deserialization unchanged.
    /// </summary>
    [JsonPropertyName("fontSizeMultiplier")]
    public double? FontSizeMultiplier { get; set; }

    [JsonPropertyName("labelFontSizeMultiplier")]
    public double? LabelFontSizeMultiplier { get; set; }

    [JsonPropertyName("valueFontSizeMultiplier")]
    public double? ValueFontSizeMultiplier { get; set; }

    /// <summary>
    /// The single radius and the four per-corner radii are independent properties, and nothing in
    /// this class reconciles them, so a document can set all five at once.
    /// </summary>
    [JsonPropertyName("cornerRadius")]
    public double? CornerRadius { get; set; }

    [JsonPropertyName("cornerRadiusTopLeft")]
    public double? CornerRadiusTopLeft { get; set; }

    [JsonPropertyName("cornerRadiusTopRight")]
    public double? CornerRadiusTopRight { get; set; }

    [JsonPropertyName("cornerRadiusBottomLeft")]
    public double? CornerRadiusBottomLeft { get; set; }

    [JsonPropertyName("cornerRadiusBottomRight")]
    public double? CornerRadiusBottomRight { get; set; }

    /// <summary>
    /// The uniform padding and the four per-side values are kept side by side in the same way as
    /// the corner radii, with none derived from another.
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

    /// <summary>
    /// Three states: null leaves the base setting alone, while true and false are explicit choices.
    /// </summary>
    [JsonPropertyName("showLabel")]
    public bool? ShowLabel { get; set; }

    /// <summary>
    /// An empty string is a supplied value and is distinct from null, which means the key was
    /// absent.
    /// </summary>
    [JsonPropertyName("customLabel")]
    public string? CustomLabel { get; set; }

    /// <summary>
    /// Alignments are free text with no parsing at this layer, so any string, valid or not,
    /// survives a load and save unchanged.
    /// </summary>
    [JsonPropertyName("labelHorizontalAlignment")]
    public string? LabelHorizontalAlignment { get; set; }

    [JsonPropertyName("labelVerticalAlignment")]
    public string? LabelVerticalAlignment { get; set; }

    [JsonPropertyName("valueHorizontalAlignment")]
    public string? ValueHorizontalAlignment { get; set; }

    [JsonPropertyName("valueVerticalAlignment")]
    public string? ValueVerticalAlignment { get; set; }

    /// <summary>
    /// Label margins and value margins are separate sets of four, so the label and the value can be
    /// offset independently.
    /// </summary>
    [JsonPropertyName("labelMarginTop")]
    public double? LabelMarginTop { get; set; }

    [JsonPropertyName("labelMarginBottom")]
    public double? LabelMarginBottom { get; set; }

    [JsonPropertyName("labelMarginLeft")]
    public double? LabelMarginLeft { get; set; }

    [JsonPropertyName("labelMarginRight")]
    public double? LabelMarginRight { get; set; }

    [JsonPropertyName("valueMarginTop")]
    public double? ValueMarginTop { get; set; }

    [JsonPropertyName("valueMarginBottom")]
    public double? ValueMarginBottom { get; set; }

    [JsonPropertyName("valueMarginLeft")]
    public double? ValueMarginLeft { get; set; }

    [JsonPropertyName("valueMarginRight")]
    public double? ValueMarginRight { get; set; }

    /// <summary>
    /// Bound to an int, so a JSON number such as 2.5 makes System.Text.Json throw a JsonException
    /// instead of rounding.
    /// </summary>
    [JsonPropertyName("decimalPlaces")]
    public int? DecimalPlaces { get; set; }

    [JsonPropertyName("showUnit")]
    public bool? ShowUnit { get; set; }

    /// <summary>
    /// The header toggle and the header colors and height are independent, so colors can be
    /// supplied while the bar itself stays hidden.
    /// </summary>
    [JsonPropertyName("showHeaderBar")]
    public bool? ShowHeaderBar { get; set; }

    [JsonPropertyName("headerBackgroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? HeaderBackgroundColor { get; set; }

    [JsonPropertyName("headerForegroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? HeaderForegroundColor { get; set; }

    [JsonPropertyName("headerHeight")]
    public double? HeaderHeight { get; set; }

    [JsonPropertyName("borderColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BorderColor { get; set; }

    [JsonPropertyName("borderThickness")]
    public double? BorderThickness { get; set; }

    /// <summary>
    /// Start, end and angle are separately nullable, so a document can give one gradient end
    /// without the other. This class does not reject that combination.
    /// </summary>
    [JsonPropertyName("borderGradientStart")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BorderGradientStart { get; set; }

    [JsonPropertyName("borderGradientEnd")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BorderGradientEnd { get; set; }

    /// <summary>
    /// The angle is kept as written, with no wrapping or clamping here, so 450 stays 450.
    /// </summary>
    [JsonPropertyName("borderGradientAngle")]
    public double? BorderGradientAngle { get; set; }

    [JsonPropertyName("backgroundGradientStart")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BackgroundGradientStart { get; set; }

    [JsonPropertyName("backgroundGradientEnd")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BackgroundGradientEnd { get; set; }

    [JsonPropertyName("backgroundGradientAngle")]
    public double? BackgroundGradientAngle { get; set; }

    /// <summary>
    /// Only the path string is stored. Nothing here checks that it points anywhere.
    /// </summary>
    [JsonPropertyName("backgroundImagePath")]
    public string? BackgroundImagePath { get; set; }

    /// <summary>
    /// JSON object keys become dictionary keys under the default comparer, which is ordinal and
    /// case-sensitive, so "a" and "A" are separate entries.
    /// </summary>
    [JsonPropertyName("gearPaths")]
    public Dictionary<string, string>? GearPaths { get; set; }
}



#region Legacy Overlay JSON Types

/// <summary>
/// Marked obsolete without the error flag, so references to it produce warnings rather than failing
/// the build. An empty JSON object yields id "overlay", type "LedBrightness", a 200 by 80 centered
/// surface at zero offset, a fresh grid and an empty element list.
/// </summary>
[Obsolete("Use JsonOverlayDefinition with JsonComponentDefinition trees instead. This type will be removed in a future release.")]
public sealed class JsonOverlayLayoutDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "overlay";

    [JsonPropertyName("overlayType")]
    public string OverlayType { get; set; } = "LedBrightness";

    [JsonPropertyName("width")]
    public double Width { get; set; } = 200;

    [JsonPropertyName("height")]
    public double Height { get; set; } = 80;

    [JsonPropertyName("anchor")]
    public string Anchor { get; set; } = "Center";

    [JsonPropertyName("offsetX")]
    public double OffsetX { get; set; } = 0;

    [JsonPropertyName("offsetY")]
    public double OffsetY { get; set; } = 0;

    /// <summary>
    /// Grid and Elements start non-null, so an object lacking these keys still yields a usable grid
    /// and a list that can be iterated without a null check.
    /// </summary>
    [JsonPropertyName("grid")]
    public JsonGridDefinition Grid { get; set; } = new JsonGridDefinition();

    [JsonPropertyName("elements")]
    public List<JsonOverlayElementDefinition> Elements { get; set; } = new List<JsonOverlayElementDefinition>();

    /// <summary>
    /// Uses the same surface override type as the current overlay and popup definitions.
    /// </summary>
    [JsonPropertyName("styleOverrides")]
    public JsonSurfaceStyleOverrides? StyleOverrides { get; set; }
}

/// <summary>
/// An element with no keys becomes a "Text" element in cell column 0, row 0, spanning one column
/// and one row.
/// </summary>
[Obsolete("Use JsonOverlayDefinition with JsonComponentDefinition trees instead. This type will be removed in a future release.")]
public sealed class JsonOverlayElementDefinition
{
    [JsonPropertyName("elementId")]
    public string ElementId { get; set; } = "element";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "Text";

    /// <summary>
    /// Positions and spans are not checked against the grid, so out-of-range cells or a span of 0
    /// deserialize without error.
    /// </summary>
    [JsonPropertyName("column")]
    public int Column { get; set; } = 0;

    [JsonPropertyName("row")]
    public int Row { get; set; } = 0;

    [JsonPropertyName("columnSpan")]
    public int ColumnSpan { get; set; } = 1;

    [JsonPropertyName("rowSpan")]
    public int RowSpan { get; set; } = 1;

    /// <summary>
    /// Every binding, template and format is a plain string with no parsing here, so malformed text
    /// surfaces only where it is later used.
    /// </summary>
    [JsonPropertyName("dataBinding")]
    public string? DataBinding { get; set; }

    [JsonPropertyName("formatTemplate")]
    public string? FormatTemplate { get; set; }

    [JsonPropertyName("staticText")]
    public string? StaticText { get; set; }

    [JsonPropertyName("formatString")]
    public string? FormatString { get; set; }

    [JsonPropertyName("minBinding")]
    public string? MinBinding { get; set; }

    [JsonPropertyName("maxBinding")]
    public string? MaxBinding { get; set; }

    [JsonPropertyName("valueBinding")]
    public string? ValueBinding { get; set; }

    [JsonPropertyName("markerBinding")]
    public string? MarkerBinding { get; set; }

    /// <summary>
    /// Non-nullable with a false default, so an absent key and an explicit false cannot be told
    /// apart, unlike the nullable override properties.
    /// </summary>
    [JsonPropertyName("showMarkerLabel")]
    public bool ShowMarkerLabel { get; set; } = false;

    [JsonPropertyName("iconPath")]
    public string? IconPath { get; set; }

    [JsonPropertyName("isVertical")]
    public bool IsVertical { get; set; } = false;

    /// <summary>
    /// The button fields are all optional strings or numbers and are stored whatever the element
    /// Type is.
    /// </summary>
    [JsonPropertyName("buttonAction")]
    public string? ButtonAction { get; set; }

    [JsonPropertyName("targetBinding")]
    public string? TargetBinding { get; set; }

    /// <summary>
    /// StepValue and SliderStep are separate nullable numbers, and both can be present on one
    /// element.
    /// </summary>
    [JsonPropertyName("stepValue")]
    public double? StepValue { get; set; }

    [JsonPropertyName("buttonLabel")]
    public string? ButtonLabel { get; set; }

    [JsonPropertyName("customActionName")]
    public string? CustomActionName { get; set; }

    [JsonPropertyName("sliderStep")]
    public double? SliderStep { get; set; }

    /// <summary>
    /// Kept apart from IsVertical. Both default to false and are stored independently.
    /// </summary>
    [JsonPropertyName("isSliderVertical")]
    public bool IsSliderVertical { get; set; } = false;

    [JsonPropertyName("styleOverrides")]
    public JsonOverlayElementStyleOverrides? StyleOverrides { get; set; }
}

/// <summary>
/// Applies to a whole surface rather than a single pod, and is shared by the legacy layout and by
/// the current overlay and popup definitions.
/// </summary>
public sealed class JsonSurfaceStyleOverrides
{
    [JsonPropertyName("backgroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BackgroundColor { get; set; }

    /// <summary>
    /// Opacity is a separate number from BackgroundColor, so both can be supplied. No range is
    /// enforced here.
    /// </summary>
    [JsonPropertyName("backgroundOpacity")]
    public double? BackgroundOpacity { get; set; }

    [JsonPropertyName("cornerRadius")]
    public double? CornerRadius { get; set; }

    [JsonPropertyName("borderColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BorderColor { get; set; }

    [JsonPropertyName("borderThickness")]
    public double? BorderThickness { get; set; }

    [JsonPropertyName("foregroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? ForegroundColor { get; set; }

    [JsonPropertyName("accentColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? AccentColor { get; set; }

    [JsonPropertyName("labelColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? LabelColor { get; set; }

    [JsonPropertyName("barBackgroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BarBackgroundColor { get; set; }

    [JsonPropertyName("barFillColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BarFillColor { get; set; }

    [JsonPropertyName("fontFamily")]
    public string? FontFamily { get; set; }

    /// <summary>
    /// These are absolute sizes, unlike the multipliers in the pod overrides.
    /// </summary>
    [JsonPropertyName("baseFontSize")]
    public double? BaseFontSize { get; set; }

    [JsonPropertyName("labelFontSize")]
    public double? LabelFontSize { get; set; }
}

/// <summary>
/// Per-element overrides for the legacy overlay elements, obsolete along with them.
/// </summary>
[Obsolete("Use JsonOverlayDefinition with JsonComponentDefinition trees instead. This type will be removed in a future release.")]
public sealed class JsonOverlayElementStyleOverrides
{
    [JsonPropertyName("foregroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? ForegroundColor { get; set; }

    [JsonPropertyName("backgroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BackgroundColor { get; set; }

    [JsonPropertyName("accentColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? AccentColor { get; set; }

    [JsonPropertyName("fontSize")]
    public double? FontSize { get; set; }

    /// <summary>
    /// FontWeight and IsBold coexist, and this class does not define which one takes precedence
    /// when both are set.
    /// </summary>
    [JsonPropertyName("fontWeight")]
    public int? FontWeight { get; set; }

    [JsonPropertyName("isBold")]
    public bool? IsBold { get; set; }

    [JsonPropertyName("horizontalAlignment")]
    public string? HorizontalAlignment { get; set; }

    [JsonPropertyName("verticalAlignment")]
    public string? VerticalAlignment { get; set; }

    [JsonPropertyName("padding")]
    public double? Padding { get; set; }

    [JsonPropertyName("marginTop")]
    public double? MarginTop { get; set; }

    [JsonPropertyName("marginBottom")]
    public double? MarginBottom { get; set; }

    [JsonPropertyName("marginLeft")]
    public double? MarginLeft { get; set; }

    [JsonPropertyName("marginRight")]
    public double? MarginRight { get; set; }

    [JsonPropertyName("barFillColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BarFillColor { get; set; }

    [JsonPropertyName("barBackgroundColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? BarBackgroundColor { get; set; }

    /// <summary>
    /// The marker color, marker thickness and bar sizes are all optional and independent of the bar
    /// colors above.
    /// </summary>
    [JsonPropertyName("markerColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? MarkerColor { get; set; }

    [JsonPropertyName("barHeight")]
    public double? BarHeight { get; set; }

    [JsonPropertyName("barCornerRadius")]
    public double? BarCornerRadius { get; set; }

    [JsonPropertyName("markerThickness")]
    public double? MarkerThickness { get; set; }

    /// <summary>
    /// A generic thickness kept separate from MarkerThickness. Both may be present at once.
    /// </summary>
    [JsonPropertyName("thickness")]
    public double? Thickness { get; set; }

    [JsonPropertyName("iconSize")]
    public double? IconSize { get; set; }

    [JsonPropertyName("buttonBorderColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? ButtonBorderColor { get; set; }

    [JsonPropertyName("buttonCornerRadius")]
    public double? ButtonCornerRadius { get; set; }

    /// <summary>
    /// The thumb color and thumb size are independent nullable values.
    /// </summary>
    [JsonPropertyName("sliderThumbColor")]
    [JsonConverter(typeof(NullableColorJsonConverter))]
    public ArgbColor? SliderThumbColor { get; set; }

    [JsonPropertyName("sliderThumbSize")]
    public double? SliderThumbSize { get; set; }
}
#endregion
