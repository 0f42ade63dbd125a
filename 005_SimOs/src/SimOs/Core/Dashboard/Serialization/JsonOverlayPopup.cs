/*
 * Declares the JSON shapes for a dashboard screen and for the overlays and popups shown on it. A
 * screen holds layers of pod placements plus optional screen-level overlay, popup and switch-rule
 * lists. Each overlay or popup holds a grid, components, surface style overrides, an optional show
 * trigger and a dismiss configuration. Property initializers supply the defaults for absent keys,
 * so an empty overlay object becomes a 200 by 80 centered surface whose dismiss behavior is
 * "Manual".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Dashboard.Serialization;
public sealed class JsonDashboardScreen
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "screen";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Screen";

    /// <summary>
    /// Nullable here, unlike the overlay and popup grids that default to a new JsonGridDefinition,
    /// so a screen without a grid key yields null.
    /// </summary>
    [JsonPropertyName("grid")]
    public JsonGridDefinition? Grid { get; set; }

    [JsonPropertyName("layers")]
    public List<JsonScreenLayer> Layers { get; set; } = new List<JsonScreenLayer>();

    /// <summary>
    /// These three lists stay null when their keys are absent, while Layers always starts as an
    /// empty list.
    /// </summary>
    [JsonPropertyName("screenOverlays")]
    public List<JsonOverlayDefinition>? ScreenOverlays { get; set; }

    [JsonPropertyName("screenPopups")]
    public List<JsonPopupDefinition>? ScreenPopups { get; set; }

    [JsonPropertyName("switchRules")]
    public List<JsonScreenSwitchRule>? SwitchRules { get; set; }

    /// <summary>
    /// System.Text.Json collects keys this class does not declare into this dictionary and writes
    /// them back on serialization, so unknown screen properties survive a load and save round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class JsonScreenLayer
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "layer";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Layer";

    /// <summary>
    /// Visibility defaults to true, and a VisibilityRule can be stored alongside it.
    /// </summary>
    [JsonPropertyName("isVisible")]
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Defaults to 0. No uniqueness is enforced here, so several layers may share one value.
    /// </summary>
    [JsonPropertyName("zOrder")]
    public int ZOrder { get; set; } = 0;

    [JsonPropertyName("visibilityRule")]
    public JsonConditionExpression? VisibilityRule { get; set; }

    [JsonPropertyName("pods")]
    public List<JsonPodPlacement> Pods { get; set; } = new List<JsonPodPlacement>();
}

public sealed class JsonOverlayDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "overlay-def";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Overlay";

    [JsonPropertyName("overlayType")]
    public string OverlayType { get; set; } = "None";

    /// <summary>
    /// Null when the key is absent, which keeps it distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("isEnabled")]
    public bool? IsEnabled { get; set; }

    /// <summary>
    /// An integer here, whereas the popup Priority is a string defaulting to "Normal".
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; } = 0;

    [JsonPropertyName("customKey")]
    public string? CustomKey { get; set; }

    [JsonPropertyName("anchorPoint")]
    public string? AnchorPoint { get; set; }

    [JsonPropertyName("offsetX")]
    public double OffsetX { get; set; } = 0;

    [JsonPropertyName("offsetY")]
    public double OffsetY { get; set; } = 0;

    [JsonPropertyName("width")]
    public double Width { get; set; } = 200;

    [JsonPropertyName("height")]
    public double Height { get; set; } = 80;

    /// <summary>
    /// PositionMode always has a value ("Center" by default), while AnchorPoint stays null unless
    /// supplied.
    /// </summary>
    [JsonPropertyName("positionMode")]
    public string PositionMode { get; set; } = "Center";

    [JsonPropertyName("grid")]
    public JsonGridDefinition Grid { get; set; } = new JsonGridDefinition();

    [JsonPropertyName("components")]
    public List<JsonComponentDefinition> Components { get; set; } = new();

    [JsonPropertyName("styleOverrides")]
    public JsonSurfaceStyleOverrides? StyleOverrides { get; set; }

    [JsonPropertyName("showTrigger")]
    public JsonTriggerDefinition? ShowTrigger { get; set; }

    /// <summary>
    /// Starts as a fresh JsonDismissConfig, so its Behavior reads "Manual" even when the key is
    /// absent.
    /// </summary>
    [JsonPropertyName("dismissBehavior")]
    public JsonDismissConfig DismissBehavior { get; set; } = new JsonDismissConfig();

}

public sealed class JsonPopupDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "popup-def";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Popup";

    [JsonPropertyName("popupType")]
    public string PopupType { get; set; } = "Flag";

    [JsonPropertyName("isEnabled")]
    public bool? IsEnabled { get; set; }

    [JsonPropertyName("customKey")]
    public string? CustomKey { get; set; }

    [JsonPropertyName("anchorPoint")]
    public string? AnchorPoint { get; set; }

    [JsonPropertyName("offsetX")]
    public double OffsetX { get; set; } = 0;

    [JsonPropertyName("offsetY")]
    public double OffsetY { get; set; } = 0;

    [JsonPropertyName("width")]
    public double Width { get; set; } = 200;

    [JsonPropertyName("height")]
    public double Height { get; set; } = 80;

    [JsonPropertyName("positionMode")]
    public string PositionMode { get; set; } = "Center";

    /// <summary>
    /// A string, so its values are not limited to a fixed set at this layer.
    /// </summary>
    [JsonPropertyName("priority")]
    public string Priority { get; set; } = "Normal";

    [JsonPropertyName("grid")]
    public JsonGridDefinition Grid { get; set; } = new JsonGridDefinition();

    [JsonPropertyName("components")]
    public List<JsonComponentDefinition> Components { get; set; } = new();

    [JsonPropertyName("isAlertBanner")]
    public bool IsAlertBanner { get; set; } = false;

    /// <summary>
    /// Stays null unless supplied, unlike the overlay's integer Priority, which defaults to 0.
    /// </summary>
    [JsonPropertyName("zIndex")]
    public int? ZIndex { get; set; }

    [JsonPropertyName("styleOverrides")]
    public JsonSurfaceStyleOverrides? StyleOverrides { get; set; }

    [JsonPropertyName("showTrigger")]
    public JsonTriggerDefinition? ShowTrigger { get; set; }

    [JsonPropertyName("dismissBehavior")]
    public JsonDismissConfig DismissBehavior { get; set; } = new JsonDismissConfig();

}

/// <summary>
/// Defaults to "Manual". Condition and EventName are both optional, and this type requires neither
/// one for any trigger type.
/// </summary>
public sealed class JsonTriggerDefinition
{
    [JsonPropertyName("triggerType")]
    public string TriggerType { get; set; } = "Manual";

    [JsonPropertyName("condition")]
    public JsonConditionExpression? Condition { get; set; }

    [JsonPropertyName("eventName")]
    public string? EventName { get; set; }
}

public sealed class JsonDismissConfig
{
    [JsonPropertyName("behavior")]
    public string Behavior { get; set; } = "Manual";

    /// <summary>
    /// Null when absent. A non-integer number fails deserialization, and zero or negative values
    /// are not rejected here.
    /// </summary>
    [JsonPropertyName("autoDismissMs")]
    public int? AutoDismissMs { get; set; }
}
