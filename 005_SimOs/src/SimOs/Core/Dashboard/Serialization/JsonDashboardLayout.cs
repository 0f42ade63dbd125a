/*
 * Declares the serializable shape of a dashboard layout document and its colorways, mapping each
 * property to a camel-case JSON name with System.Text.Json attributes. A few sections are created
 * with defaults; most are nullable, so an absent section stays distinguishable from an empty one.
 */
using System.Text.Json.Serialization;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Serialization;

/// <summary>
/// Root v2 dashboard document. Unknown properties are kept as extension data so they
/// survive a round trip.
/// </summary>
public sealed class JsonDashboardLayout
{
    /// <summary>
    /// The layout version is stored separately and also defaults to 2, so the two fields can differ
    /// within one document.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 2;

    [JsonPropertyName("id")]
    public string Id { get; set; } = "custom";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Custom Layout";

    [JsonPropertyName("version")]
    public int Version { get; set; } = 2;

    [JsonPropertyName("theme")]
    public JsonDashboardTheme Theme { get; set; } = new();

    [JsonPropertyName("grid")]
    public JsonGridDefinition Grid { get; set; } = new();

    /// <summary>
    /// Pods always has a list, so when the JSON omits the pods property this is an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("pods")]
    public List<JsonPodPlacement> Pods { get; set; } = [];

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("styles")]
    public Dictionary<string, JsonComponentStyleOverrides>? Styles { get; set; }

    [JsonPropertyName("overlays")]
    public List<JsonOverlayLayoutDefinition>? Overlays { get; set; }

    [JsonPropertyName("overlayDefinitions")]
    public List<JsonOverlayDefinition>? OverlayDefinitions { get; set; }

    [JsonPropertyName("freeformComponents")]
    public List<JsonComponentDefinition>? FreeformComponents { get; set; }

    [JsonPropertyName("resizeMode")]
    public string? ResizeMode { get; set; }

    [JsonPropertyName("guides")]
    public List<JsonGuideDefinition>? Guides { get; set; }

    /// <summary>
    /// Maps a string key to that key's own list of guides, alongside the document-wide Guides list.
    /// </summary>
    [JsonPropertyName("podGuides")]
    public Dictionary<string, List<JsonGuideDefinition>>? PodGuides { get; set; }

    /// <summary>
    /// This is the same JSON name the template resolver reads, and the resolver leaves the array in
    /// its output.
    /// </summary>
    [JsonPropertyName("customTemplates")]
    public List<JsonComponentTemplate>? CustomTemplates { get; set; }

    [JsonPropertyName("colorways")]
    public List<JsonDashboardColorway>? Colorways { get; set; }

    [JsonPropertyName("screens")]
    public List<JsonDashboardScreen>? Screens { get; set; }

    [JsonPropertyName("popupDefinitions")]
    public List<JsonPopupDefinition>? PopupDefinitions { get; set; }

    [JsonPropertyName("screenCycleConfig")]
    public JsonScreenCycleConfig? ScreenCycleConfig { get; set; }

    [JsonPropertyName("targetWidth")]
    public int? TargetWidth { get; set; }

    [JsonPropertyName("targetHeight")]
    public int? TargetHeight { get; set; }

    /// <summary>
    /// These flags are non-nullable, so a document that omits them reads as false.
    /// </summary>
    [JsonPropertyName("isBuiltIn")]
    public bool IsBuiltIn { get; set; }

    [JsonPropertyName("hidden")]
    public bool Hidden { get; set; }

    [JsonPropertyName("author")]
    public string? Author { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("modifiedAt")]
    public DateTimeOffset? ModifiedAt { get; set; }

    /// <summary>
    /// Only the root collects unknown properties; the nested types here, such as the colorway, have
    /// no extension data, so under default options their unknown properties are dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// Id and Name default to an empty string, so a colorway missing either one deserializes with an
/// empty value rather than null.
/// </summary>
public sealed class JsonDashboardColorway
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("colors")]
    public Dictionary<string, ArgbColor>? Colors { get; set; }

    [JsonPropertyName("componentStyles")]
    public Dictionary<string, JsonComponentStyleOverrides>? ComponentStyles { get; set; }
}
