/*
 * Holds the data models that System.Text.Json reads and writes for a dashboard definition: guide
 * lines, pod placements, a theme, a pod's component grid with its track definitions, and zone
 * markers. The serializer sets a property only when its key is present, so each property
 * initializer is the value used when the key is missing. Every theme color passes through
 * ColorJsonConverter on both read and write. A pod placement can nest a JsonGridDefinition, which
 * in turn can list JsonGridTrackDefinition entries. No type here validates ranges or cross-checks
 * its fields, so a value that deserializes is stored exactly as written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Serialization
{
    /// <summary>
    /// A guide line stored as an id, an orientation and a position. Orientation stays a plain
    /// string with no enum conversion, so any text deserializes and the reader must interpret it; a
    /// missing key gives "Horizontal".
    /// </summary>
    public sealed class JsonGuideDefinition
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("orientation")]
        public string Orientation { get; set; } = "Horizontal";

        /// <summary>
        /// A missing position key gives 0.
        /// </summary>
        [JsonPropertyName("position")]
        public double Position { get; set; }
    }

    // A pod placement entry. Unknown JSON keys are captured into ExtensionData
    // so that pod definitions can introduce new layout keys without requiring
    // a change to this serialization model.
    public sealed class JsonPodPlacement
    {
        /// <summary>
        /// A placement with no podId key gets "pod", so several such entries end up sharing the
        /// same id; nothing here enforces that ids are unique.
        /// </summary>
        [JsonPropertyName("podId")]
        public string PodId { get; set; } = "pod";

        /// <summary>
        /// Nullable, so a missing key stays null and can be told apart from an explicit empty
        /// string.
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Column and Row default to 0 and the two span pairs default to 1, so an entry that gives
        /// only a position fills one cell. Negative positions or zero spans are not rejected here.
        /// </summary>
        [JsonPropertyName("column")]
        public int Column { get; set; }

        [JsonPropertyName("row")]
        public int Row { get; set; }

        [JsonPropertyName("columnSpan")]
        public int ColumnSpan { get; set; } = 1;

        [JsonPropertyName("rowSpan")]
        public int RowSpan { get; set; } = 1;

        /// <summary>
        /// The designed spans are separate properties from ColumnSpan and RowSpan, and each
        /// defaults to 1 independently. Nothing in this class keeps the two pairs in step.
        /// </summary>
        [JsonPropertyName("designedColumnSpan")]
        public int DesignedColumnSpan { get; set; } = 1;

        [JsonPropertyName("designedRowSpan")]
        public int DesignedRowSpan { get; set; } = 1;

        /// <summary>
        /// Type and DataBinding are free strings. A placement that names neither key comes out as
        /// "SingleValue" bound to "Speed".
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "SingleValue";

        [JsonPropertyName("dataBinding")]
        public string DataBinding { get; set; } = "Speed";

        /// <summary>
        /// The list-valued keys are nullable with no initializer. A missing key leaves null rather
        /// than an empty list, so any code that reads these lists has to null-check them.
        /// </summary>
        [JsonPropertyName("secondaryBindings")]
        public List<string>? SecondaryBindings { get; set; }

        [JsonPropertyName("cycleBindings")]
        public List<string>? CycleBindings { get; set; }

        /// <summary>
        /// Three states are possible here: a missing key gives null, and an explicit true or false
        /// comes through as written. By contrast, IsVisible falls back to true and IsLocked to
        /// false when their keys are missing.
        /// </summary>
        [JsonPropertyName("isTouchEnabled")]
        public bool? IsTouchEnabled { get; set; }

        /// <summary>
        /// A missing key gives 0, so every placement without a zIndex key shares the same layer
        /// value.
        /// </summary>
        [JsonPropertyName("zIndex")]
        public int ZIndex { get; set; }

        [JsonPropertyName("isVisible")]
        public bool IsVisible { get; set; } = true;

        [JsonPropertyName("isLocked")]
        public bool IsLocked { get; set; }

        /// <summary>
        /// Each value is mapped to a string, so the JSON values under options are expected to be
        /// strings.
        /// </summary>
        [JsonPropertyName("options")]
        public Dictionary<string, string>? Options { get; set; }

        [JsonPropertyName("styleOverrides")]
        public JsonPodStyleOverrides? StyleOverrides { get; set; }

        /// <summary>
        /// Nullable and separate from DataBinding, which always has a default. A missing
        /// primaryBinding therefore stays null while DataBinding still reads "Speed".
        /// </summary>
        [JsonPropertyName("primaryBinding")]
        public string? PrimaryBinding { get; set; }

        /// <summary>
        /// Stays null when the pod does not author its own component grid. When the key is present
        /// but only partly filled, the missing fields take JsonGridDefinition's defaults.
        /// </summary>
        [JsonPropertyName("componentGrid")]
        public JsonGridDefinition? ComponentGrid { get; set; }

        [JsonPropertyName("components")]
        public List<JsonComponentDefinition>? Components { get; set; }

        [JsonPropertyName("componentStyle")]
        public JsonComponentStyleOverrides? ComponentStyle { get; set; }

        /// <summary>
        /// Rules, bands and triggers are all nullable lists of nested models, and each stays null
        /// when its key is missing.
        /// </summary>
        [JsonPropertyName("rules")]
        public List<JsonConditionalRule>? Rules { get; set; }

        [JsonPropertyName("bands")]
        public List<JsonConditionalRuleBand>? Bands { get; set; }

        [JsonPropertyName("triggers")]
        public List<JsonEventTrigger>? Triggers { get; set; }

        /// <summary>
        /// Kept as its own key, apart from secondaryBindings and cycleBindings. All three stay null
        /// when absent.
        /// </summary>
        [JsonPropertyName("bindings")]
        public List<string>? Bindings { get; set; }

        // Captures any additional pod-specific keys that are not mapped above.
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    // Compact JSON representation of a dashboard theme.
    public sealed class JsonDashboardTheme
    {
        /// <summary>
        /// A theme with no id or name key reads as "custom" and "Custom Theme".
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = "custom";

        [JsonPropertyName("name")]
        public string Name { get; set; } = "Custom Theme";

        /// <summary>
        /// The ColorJsonConverter attribute controls how this color is read from and written to
        /// JSON, and the same attribute is repeated on every color property of the theme. A missing
        /// key leaves the initializer color in place.
        /// </summary>
        [JsonPropertyName("backgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor BackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(0, 0, 0);

        [JsonPropertyName("podBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PodBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(30, 30, 30);

        [JsonPropertyName("panelBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PanelBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(20, 20, 20);

        [JsonPropertyName("raisedBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor RaisedBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(40, 40, 40);

        [JsonPropertyName("hoverBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor HoverBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(50, 50, 50);

        /// <summary>
        /// The four overlay colors are built with FromArgb and the base background colors with
        /// FromRgb.
        /// </summary>
        [JsonPropertyName("surfaceOverlayColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor SurfaceOverlayColor { get; set; } = Led.Gradient.ArgbColor.FromArgb(10, 255, 255, 255);

        [JsonPropertyName("pillOverlayColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PillOverlayColor { get; set; } = Led.Gradient.ArgbColor.FromArgb(13, 255, 255, 255);

        [JsonPropertyName("hairlineOverlayColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor HairlineOverlayColor { get; set; } = Led.Gradient.ArgbColor.FromArgb(23, 255, 255, 255);

        [JsonPropertyName("separatorOverlayColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor SeparatorOverlayColor { get; set; } = Led.Gradient.ArgbColor.FromArgb(13, 255, 255, 255);

        [JsonPropertyName("foregroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor ForegroundColor { get; set; } = Led.Gradient.ArgbColors.White;

        [JsonPropertyName("accentColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor AccentColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(0, 255, 128);

        [JsonPropertyName("labelColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor LabelColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(128, 128, 128);

        [JsonPropertyName("positiveColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PositiveColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(0, 255, 0);

        [JsonPropertyName("negativeColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor NegativeColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(255, 0, 0);

        [JsonPropertyName("warningColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor WarningColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(255, 165, 0);

        [JsonPropertyName("dangerColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor DangerColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(255, 0, 0);

        [JsonPropertyName("throttleColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor ThrottleColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(0, 255, 0);

        [JsonPropertyName("brakeColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor BrakeColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(255, 0, 0);

        [JsonPropertyName("clutchColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor ClutchColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(0, 128, 255);

        /// <summary>
        /// Font families are stored as plain names. A missing key falls back to the name in the
        /// initializer, and nothing here checks that the font exists.
        /// </summary>
        [JsonPropertyName("primaryFontFamily")]
        public string PrimaryFontFamily { get; set; } = "Consolas";

        [JsonPropertyName("secondaryFontFamily")]
        public string SecondaryFontFamily { get; set; } = "Segoe UI";

        /// <summary>
        /// Font sizes are doubles with no unit or range check, and default to 24 for base text and
        /// 12 for labels.
        /// </summary>
        [JsonPropertyName("baseFontSize")]
        public double BaseFontSize { get; set; } = 24.0;

        [JsonPropertyName("labelFontSize")]
        public double LabelFontSize { get; set; } = 12.0;

        [JsonPropertyName("podCornerRadius")]
        public double PodCornerRadius { get; set; } = 4.0;

        [JsonPropertyName("podBorderColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PodBorderColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(60, 60, 60);

        /// <summary>
        /// Defaults to 0 even though PodBorderColor has a default, so a theme gets a visible pod
        /// border only when it sets this key.
        /// </summary>
        [JsonPropertyName("podBorderThickness")]
        public double PodBorderThickness { get; set; } = 0.0;

        [JsonPropertyName("podPadding")]
        public double PodPadding { get; set; } = 8.0;

        [JsonPropertyName("gridLineColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor GridLineColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(50, 50, 50);

        /// <summary>
        /// Grid lines default to 2 thick with an inset of 8, but ShowGridLines defaults to false,
        /// so they stay off unless the theme turns them on.
        /// </summary>
        [JsonPropertyName("gridLineThickness")]
        public double GridLineThickness { get; set; } = 2.0;

        [JsonPropertyName("gridLineInset")]
        public double GridLineInset { get; set; } = 8.0;

        [JsonPropertyName("showGridLines")]
        public bool ShowGridLines { get; set; } = false;

        /// <summary>
        /// These arrays are nullable. A missing key leaves null rather than an empty array.
        /// </summary>
        [JsonPropertyName("gridHorizontalLines")]
        public int[]? GridHorizontalLines { get; set; }

        [JsonPropertyName("gridVerticalLines")]
        public int[]? GridVerticalLines { get; set; }

        /// <summary>
        /// These nullable insets sit alongside the non-nullable GridLineInset. Null marks a missing
        /// key, which a reader can tell apart from an explicit 0.
        /// </summary>
        [JsonPropertyName("gridLineInsetHorizontal")]
        public double? GridLineInsetHorizontal { get; set; }

        [JsonPropertyName("gridLineInsetVertical")]
        public double? GridLineInsetVertical { get; set; }

        [JsonPropertyName("showGridIntersections")]
        public bool ShowGridIntersections { get; set; }

        [JsonPropertyName("backgroundImagePath")]
        public string? BackgroundImagePath { get; set; }

        /// <summary>
        /// The stretch mode is a free string defaulting to "UniformToFill". Opacity defaults to 1.0
        /// and is not clamped here.
        /// </summary>
        [JsonPropertyName("backgroundImageStretch")]
        public string BackgroundImageStretch { get; set; } = "UniformToFill";

        [JsonPropertyName("backgroundImageOpacity")]
        public double BackgroundImageOpacity { get; set; } = 1.0;

        /// <summary>
        /// Popup colors use the same converter as the other theme colors. The popup background
        /// default is built with FromArgb.
        /// </summary>
        [JsonPropertyName("popupBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PopupBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromArgb(230, 30, 30, 35);

        [JsonPropertyName("popupTextColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor PopupTextColor { get; set; } = Led.Gradient.ArgbColors.White;

        /// <summary>
        /// Popup width, height and spacing default to 260, 54 and 6.
        /// </summary>
        [JsonPropertyName("popupWidth")]
        public double PopupWidth { get; set; } = 260.0;

        [JsonPropertyName("popupHeight")]
        public double PopupHeight { get; set; } = 54.0;

        [JsonPropertyName("popupSpacing")]
        public double PopupSpacing { get; set; } = 6.0;

        /// <summary>
        /// PopupPadding and the four per-side paddings all default to 0 and are not nullable. A
        /// missing key and an explicit 0 therefore look the same, unlike the nullable per-side
        /// paddings of JsonGridDefinition.
        /// </summary>
        [JsonPropertyName("popupPadding")]
        public double PopupPadding { get; set; } = 0.0;

        [JsonPropertyName("popupPaddingTop")]
        public double PopupPaddingTop { get; set; }

        [JsonPropertyName("popupPaddingBottom")]
        public double PopupPaddingBottom { get; set; }

        [JsonPropertyName("popupPaddingLeft")]
        public double PopupPaddingLeft { get; set; }

        [JsonPropertyName("popupPaddingRight")]
        public double PopupPaddingRight { get; set; }

        /// <summary>
        /// The popup corner radius defaults to 6 and the border thickness to 2.
        /// </summary>
        [JsonPropertyName("popupCornerRadius")]
        public double PopupCornerRadius { get; set; } = 6.0;

        [JsonPropertyName("popupBorderThickness")]
        public double PopupBorderThickness { get; set; } = 2.0;

        [JsonPropertyName("popupFontFamily")]
        public string PopupFontFamily { get; set; } = "Segoe UI";

        /// <summary>
        /// Title and subtitle sizes default to 20 and 14 and share PopupFontFamily.
        /// </summary>
        [JsonPropertyName("popupTitleFontSize")]
        public double PopupTitleFontSize { get; set; } = 20.0;

        [JsonPropertyName("popupSubtitleFontSize")]
        public double PopupSubtitleFontSize { get; set; } = 14.0;

        /// <summary>
        /// The top, left and right margins each default to 10. There is no bottom margin property
        /// in this class.
        /// </summary>
        [JsonPropertyName("popupMarginTop")]
        public double PopupMarginTop { get; set; } = 10.0;

        [JsonPropertyName("popupMarginLeft")]
        public double PopupMarginLeft { get; set; } = 10.0;

        [JsonPropertyName("popupMarginRight")]
        public double PopupMarginRight { get; set; } = 10.0;

        [JsonPropertyName("popupAccentBarWidth")]
        public double PopupAccentBarWidth { get; set; } = 4.0;

        /// <summary>
        /// Alert banner sizes: height 70, font and icon size 32, corner radius 12, border 3.
        /// </summary>
        [JsonPropertyName("alertBannerHeight")]
        public double AlertBannerHeight { get; set; } = 70.0;

        [JsonPropertyName("alertBannerFontSize")]
        public double AlertBannerFontSize { get; set; } = 32.0;

        [JsonPropertyName("alertBannerIconSize")]
        public double AlertBannerIconSize { get; set; } = 32.0;

        [JsonPropertyName("alertBannerCornerRadius")]
        public double AlertBannerCornerRadius { get; set; } = 12.0;

        [JsonPropertyName("alertBannerBorderThickness")]
        public double AlertBannerBorderThickness { get; set; } = 3.0;

        /// <summary>
        /// The overlay background default is built with FromArgb. The overlay border color defaults
        /// to an opaque FromRgb value with a thickness of 2.
        /// </summary>
        [JsonPropertyName("overlayBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor OverlayBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromArgb(240, 20, 20, 25);

        [JsonPropertyName("overlayBorderColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor OverlayBorderColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(0, 191, 219);

        [JsonPropertyName("overlayBorderThickness")]
        public double OverlayBorderThickness { get; set; } = 2.0;

        [JsonPropertyName("overlayCornerRadius")]
        public double OverlayCornerRadius { get; set; } = 8.0;

        [JsonPropertyName("overlayFontFamily")]
        public string OverlayFontFamily { get; set; } = "Segoe UI";

        /// <summary>
        /// The bar background and bar fill colors default to two nearby grey FromRgb values.
        /// </summary>
        [JsonPropertyName("overlayBarBackgroundColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor OverlayBarBackgroundColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(60, 60, 65);

        [JsonPropertyName("overlayBarFillColor")]
        [JsonConverter(typeof(ColorJsonConverter))]
        public Led.Gradient.ArgbColor OverlayBarFillColor { get; set; } = Led.Gradient.ArgbColor.FromRgb(80, 80, 85);

        /// <summary>
        /// The flag indicator size defaults to 40.
        /// </summary>
        [JsonPropertyName("flagIndicatorSize")]
        public double FlagIndicatorSize { get; set; } = 40.0;

        /// <summary>
        /// The single offset and the separate X and Y offsets all default to 0 and are independent
        /// fields, so this class does not say how they combine.
        /// </summary>
        [JsonPropertyName("flagIndicatorOffset")]
        public double FlagIndicatorOffset { get; set; }

        [JsonPropertyName("flagIndicatorOffsetX")]
        public double FlagIndicatorOffsetX { get; set; }

        [JsonPropertyName("flagIndicatorOffsetY")]
        public double FlagIndicatorOffsetY { get; set; }

        [JsonPropertyName("flagIndicatorFlash")]
        public bool FlagIndicatorFlash { get; set; } = true;

        /// <summary>
        /// The flash interval is a double in milliseconds, defaulting to 400 with flashing on. Zero
        /// or negative values are not rejected here.
        /// </summary>
        [JsonPropertyName("flagIndicatorFlashIntervalMs")]
        public double FlagIndicatorFlashIntervalMs { get; set; } = 400.0;

        /// <summary>
        /// Stays null when no path is given.
        /// </summary>
        [JsonPropertyName("flagIndicatorPath")]
        public string? FlagIndicatorPath { get; set; }
    }

    // A single track definition in a pod's component grid.
    public sealed class JsonGridTrackDefinition
    {
        /// <summary>
        /// A missing key gives Mode "Star" with Value 1.0. Mode is a free string, so any text
        /// deserializes.
        /// </summary>
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "Star";

        [JsonPropertyName("value")]
        public double Value { get; set; } = 1.0;
    }

    // The authored component grid definition for a pod. Defines a virtual grid
    // that components span within, with its own columns, rows, padding, and gaps.
    public sealed class JsonGridDefinition
    {
        /// <summary>
        /// A missing key gives an 8 by 5 grid with uniform padding 4 and a cell gap of 2.
        /// </summary>
        [JsonPropertyName("columns")]
        public int Columns { get; set; } = 8;

        [JsonPropertyName("rows")]
        public int Rows { get; set; } = 5;

        [JsonPropertyName("padding")]
        public int Padding { get; set; } = 4;

        /// <summary>
        /// The per-side paddings are nullable, so null marks a missing key and can be told apart
        /// from an explicit 0 next to the uniform Padding.
        /// </summary>
        [JsonPropertyName("paddingTop")]
        public int? PaddingTop { get; set; }

        [JsonPropertyName("paddingBottom")]
        public int? PaddingBottom { get; set; }

        [JsonPropertyName("paddingLeft")]
        public int? PaddingLeft { get; set; }

        [JsonPropertyName("paddingRight")]
        public int? PaddingRight { get; set; }

        /// <summary>
        /// The cell gap is an int like the paddings, and negative values are not rejected here.
        /// </summary>
        [JsonPropertyName("cellGap")]
        public int CellGap { get; set; } = 2;

        /// <summary>
        /// Plain width and height lists sit alongside the richer track definition lists. Each pair
        /// deserializes independently, and this class does not say which one takes precedence.
        /// </summary>
        [JsonPropertyName("columnWidths")]
        public List<double>? ColumnWidths { get; set; }

        [JsonPropertyName("rowHeights")]
        public List<double>? RowHeights { get; set; }

        [JsonPropertyName("columnDefinitions")]
        public List<JsonGridTrackDefinition>? ColumnDefinitions { get; set; }

        [JsonPropertyName("rowDefinitions")]
        public List<JsonGridTrackDefinition>? RowDefinitions { get; set; }
    }

    /// <summary>
    /// A marker tied to an edge of a zone, given as a free string that defaults to "Top". It
    /// carries an optional themed color, a thickness that defaults to 1, an optional marker path
    /// with nullable size, a placement string that defaults to "Start", and optional conditional
    /// rules.
    /// </summary>
    public sealed class JsonZoneMarkerDefinition
    {
        [JsonPropertyName("edge")]
        public string Edge { get; set; } = "Top";

        /// <summary>
        /// This property carries no JsonConverter attribute, so how ThemeColorValue reads and
        /// writes depends on that type itself. A missing key leaves null.
        /// </summary>
        [JsonPropertyName("color")]
        public ThemeColorValue? Color { get; set; }

        [JsonPropertyName("thickness")]
        public double Thickness { get; set; } = 1.0;

        [JsonPropertyName("markerPath")]
        public string? MarkerPath { get; set; }

        /// <summary>
        /// The marker width and height are nullable, so a missing key stays null and can be told
        /// apart from an explicit 0.
        /// </summary>
        [JsonPropertyName("markerWidth")]
        public double? MarkerWidth { get; set; }

        [JsonPropertyName("markerHeight")]
        public double? MarkerHeight { get; set; }

        [JsonPropertyName("markerPlacement")]
        public string MarkerPlacement { get; set; } = "Start";

        [JsonPropertyName("rules")]
        public List<JsonConditionalRule>? Rules { get; set; }
    }
}
