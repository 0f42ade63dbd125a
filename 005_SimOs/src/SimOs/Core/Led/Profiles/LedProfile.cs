/*
 * Defines the JSON shape of a saved LED profile and its rule sections, using fixed lower-camel
 * property names. Collections and the schema version have defaults, so a payload that omits them
 * still yields a usable record. Properties the record does not declare are gathered into
 * ExtensionData, so they survive a read followed by a write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Authoring;

namespace SimOs.Core.Led.Profiles;

public sealed record LedProfile
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// When the JSON has no "id", the initializer's newly generated version 7 GUID stays, so every
    /// such load gets a different identity.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; } = Guid.CreateVersion7();

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("author")]
    public string? Author { get; init; }

    [JsonPropertyName("game")]
    public string? Game { get; init; }

    [JsonPropertyName("wheelKey")]
    public required string WheelKey { get; init; }

    [JsonPropertyName("baseState")]
    public IReadOnlyDictionary<string, LedGroupState> BaseState { get; init; } =
        new Dictionary<string, LedGroupState>();

    [JsonPropertyName("rules")]
    public IReadOnlyList<ConditionalRule<ILedEffect>> Rules { get; init; } = [];

    [JsonPropertyName("sections")]
    public IReadOnlyList<LedRuleSection>? Sections { get; init; }

    [JsonPropertyName("ruleAuthoringStates")]
    public IReadOnlyDictionary<string, LedRuleAuthoringState> RuleAuthoringStates { get; init; } =
        new Dictionary<string, LedRuleAuthoringState>();

    [JsonPropertyName("activePaletteId")]
    public Guid? ActivePaletteId { get; init; }

    /// <summary>
    /// A profile created in code, or read from JSON without "schemaVersion", carries
    /// CurrentSchemaVersion (2).
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    [JsonPropertyName("mapId")]
    public Guid? MapId { get; init; }

    [JsonPropertyName("mapVersion")]
    public int? MapVersion { get; init; }

    /// <summary>
    /// The serializer puts every JSON property that matches no declared property here and writes
    /// them back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Order is a plain int that defaults to 0 when absent; nothing in this record checks that Id
/// values are unique.
/// </summary>
public sealed record LedRuleSection
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("order")]
    public int Order { get; init; }
}
