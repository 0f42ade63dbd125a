/*
 * Reads and writes LED rule authoring state as JSON, accepting only version 1 payloads that
 * deserialize completely and pass LedRuleAuthoringStateEditor.Validate. Any other input becomes a
 * state with an empty MapId that holds the cloned original element in RawPayload. That covers
 * other versions, a missing or non-integer version, null required collections, malformed JSON and
 * validation failures. Write emits RawPayload verbatim when it is present, so unreadable state
 * round-trips unchanged. Otherwise Write maps the state onto the private Payload shape and
 * serializes that with the caller's options.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed class LedRuleAuthoringStateJsonConverter : JsonConverter<LedRuleAuthoringState>
{
    public override LedRuleAuthoringState Read(
        ref Utf8JsonReader reader,
        System.Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The root element is cloned because the JsonDocument is disposed when Read returns, and
        // RawPayload must outlive it.
        using var document = JsonDocument.ParseValue(ref reader);
        var raw = document.RootElement.Clone();
        // Version falls back to -1 when the root is not an object or the property is missing, not
        // a number, or not an int32, so such input always takes the raw path below.
        var version = raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty("version", out var versionElement)
            && versionElement.ValueKind == JsonValueKind.Number
            && versionElement.TryGetInt32(out var parsed)
                ? parsed
                : -1;
        if (version != 1)
        {
            return new LedRuleAuthoringState
            {
                Version = version,
                MapId = string.Empty,
                RawPayload = raw
            };
        }
        try
        {
            // Deserializing into the private Payload type rather than LedRuleAuthoringState keeps
            // the root from being handled by this converter again. The same options are passed, so
            // nested types use the caller's settings.
            var payload = JsonSerializer.Deserialize<Payload>(raw.GetRawText(), options);
            // Property initializers only cover absent properties, and an explicit JSON null still
            // leaves these null, so that case is rejected here. Layering may be null and is not
            // checked.
            if (payload == null || payload.Automatic == null || payload.Custom == null
                || payload.EffectSettings == null || payload.Presentations == null)
            {
                return new LedRuleAuthoringState
                {
                    Version = version,
                    MapId = string.Empty,
                    RawPayload = raw
                };
            }
            // Version is 1 here, since only version 1 input reaches this point.
            var candidate = new LedRuleAuthoringState
            {
                Version = payload.Version,
                MapId = payload.MapId ?? string.Empty,
                ActiveEffectKey = payload.ActiveEffectKey,
                ActiveMode = payload.ActiveMode,
                Automatic = payload.Automatic,
                Custom = payload.Custom,
                EffectSettings = payload.EffectSettings,
                Layering = payload.Layering,
                Presentations = payload.Presentations,
                UnresolvedAssignments = payload.UnresolvedAssignments ?? System.Array.Empty<LedUnresolvedAssignment>(),
                EditRevision = payload.EditRevision,
                ExtensionData = payload.ExtensionData
            };
            // A candidate with any validation issue is discarded in favour of the raw form, so
            // Read never returns a parsed state that fails validation.
            return LedRuleAuthoringStateEditor.Validate(candidate).Count == 0
                ? candidate
                : new LedRuleAuthoringState
                {
                    Version = version,
                    MapId = string.Empty,
                    RawPayload = raw
                };
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; the raw element is kept, just as for other
            // rejected input.
            return new LedRuleAuthoringState
            {
                Version = version,
                MapId = string.Empty,
                RawPayload = raw
            };
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        LedRuleAuthoringState value,
        JsonSerializerOptions options)
    {
        // A raw payload kept by Read is written back untouched, and every other field of the state
        // is ignored.
        if (value.RawPayload.HasValue)
        {
            value.RawPayload.Value.WriteTo(writer);
            return;
        }
        // An empty UnresolvedAssignments list is written as null; Read turns a missing or null
        // list back into an empty array.
        var payload = new Payload
        {
            Version = value.Version,
            MapId = value.MapId,
            ActiveEffectKey = value.ActiveEffectKey,
            ActiveMode = value.ActiveMode,
            Automatic = value.Automatic,
            Custom = value.Custom,
            EffectSettings = value.EffectSettings,
            Layering = value.Layering,
            Presentations = value.Presentations,
            UnresolvedAssignments = value.UnresolvedAssignments != null && value.UnresolvedAssignments.Count > 0 ? value.UnresolvedAssignments : null,
            EditRevision = value.EditRevision,
            ExtensionData = value.ExtensionData
        };
        JsonSerializer.Serialize(writer, payload, options);
    }

    private sealed class Payload
    {
        public int Version { get; init; }
        public string? MapId { get; init; }
        public string? ActiveEffectKey { get; init; }
        public LedAuthoringMode ActiveMode { get; init; }
        public LedAuthoringBank Automatic { get; init; } = new();
        public LedAuthoringBank Custom { get; init; } = new();
        public IReadOnlyDictionary<string, LedEffectAuthoringSettings> EffectSettings { get; init; } =
            new Dictionary<string, LedEffectAuthoringSettings>();
        public LedRuleLayeringState? Layering { get; init; }
        public IReadOnlyDictionary<string, LedRuleAuthoringState> Presentations { get; init; } =
            new Dictionary<string, LedRuleAuthoringState>();
        public IReadOnlyList<LedUnresolvedAssignment>? UnresolvedAssignments { get; init; } =
            System.Array.Empty<LedUnresolvedAssignment>();
        public long EditRevision { get; init; }
        /// <summary>
        /// Collects JSON properties with no matching member on read and writes them back on
        /// serialize, so unknown fields survive a round trip.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JsonElement>? ExtensionData { get; init; }
    }
}
