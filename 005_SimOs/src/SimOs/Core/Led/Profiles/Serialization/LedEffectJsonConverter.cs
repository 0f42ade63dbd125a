/*
 * Converts LED effects to and from JSON objects tagged with a "$effect" discriminator string. On
 * read, a known discriminator becomes its concrete type, and the raw JSON is remembered against
 * that exact instance. An unknown or missing discriminator becomes an OpaqueLedEffect holding the
 * raw JSON. On write, an opaque or remembered instance is emitted byte for byte, which keeps
 * fields the concrete types do not model. Any other instance is serialized by its runtime type and
 * gets the discriminator inserted as its first property. The static helpers do a three-way merge,
 * so edits made to a simplified copy are applied onto the full original JSON.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;

namespace SimOs.Core.Led.Profiles.Serialization;

public sealed class LedEffectJsonConverter : JsonConverter<ILedEffect>
{
    /// <summary>
    /// Ordinal comparison makes discriminators case-sensitive; Write also scans this table in
    /// reverse to find the name for a runtime type.
    /// </summary>
    private static readonly Dictionary<string, Type> EffectTypes = new(StringComparer.Ordinal)
    {
        ["Solid"] = typeof(SolidColorEffect),
        ["Flash"] = typeof(FlashEffect),
        ["Pulse"] = typeof(PulseEffect),
        ["Gradient"] = typeof(GradientEffect),
        ["PerLedColors"] = typeof(PerLedColorsEffect),
        ["FlagColorMap"] = typeof(FlagColorMapEffect),
        ["PerGroupColorMap"] = typeof(PerGroupColorMapEffect),
        ["RpmBar"] = typeof(RpmBarEffect),
        ["MatrixGlyph"] = typeof(MatrixGlyphEffect),
        ["Paletted"] = typeof(PalettedEffect),
        ["SidebarComposite"] = typeof(SidebarCompositeEffect),
        ["AlternatingPair"] = typeof(AlternatingPairEffect),
        ["SegmentedZones"] = typeof(SegmentedZonesEffect),
    };

    /// <summary>
    /// Keys are compared by reference, not by record equality. A copy made with `with` is a new
    /// instance, so it is absent here and gets serialized afresh. Entries do not keep effects
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ILedEffect, RawPayload> OriginalPayloads = [];

    public override ILedEffect Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        using var document = JsonDocument.ParseValue(ref reader);
        // Clone lets the payload outlive the JsonDocument disposed at the end of the method.
        var payload = document.RootElement.Clone();
        if (payload.ValueKind != JsonValueKind.Object)
            throw new JsonException("Expected an LED effect object.");

        // A missing or non-string "$effect" gives an empty string, which is not in the table and
        // so becomes opaque.
        var discriminator =
            payload.TryGetProperty("$effect", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;

        if (!EffectTypes.TryGetValue(discriminator, out var effectType))
        {
            return new OpaqueLedEffect { Discriminator = discriminator, Payload = payload };
        }

        var effect =
            (ILedEffect?)
                JsonSerializer.Deserialize(payload.GetRawText(), effectType, options)
            ?? throw new JsonException("LED effect payload was null.");
        OriginalPayloads.Add(effect, new RawPayload(payload));
        return effect;
    }

    public override void Write(
        Utf8JsonWriter writer,
        ILedEffect value,
        JsonSerializerOptions options
    )
    {
        if (value is OpaqueLedEffect opaque)
        {
            opaque.Payload.WriteTo(writer);
            return;
        }

        // Only the exact instance returned by Read is found here.
        if (OriginalPayloads.TryGetValue(value, out var original))
        {
            original.Payload.WriteTo(writer);
            return;
        }

        // Serializing by the concrete type bypasses this converter, which handles only ILedEffect
        // itself, so the node has no "$effect" yet.
        var node = (JsonObject)(JsonSerializer.SerializeToNode(value, value.GetType(), options)
            ?? throw new JsonException("LED effect payload was null."));
        foreach (var (discriminator, type) in EffectTypes)
        {
            if (type == value.GetType())
            {
                node.Insert(0, "$effect", discriminator);
                node.WriteTo(writer, options);
                return;
            }
        }

        // Reached for effect types absent from EffectTypes, for example an OpaqueLedEffect
        // subclass would not reach here but any unregistered concrete type does.
        throw new JsonException($"Unsupported LED effect type {value.GetType().Name}.");
    }

    /// <summary>
    /// The original is serialized as ILedEffect, so it can keep its discriminator and any
    /// remembered raw fields. Initial and edited are serialized by their runtime type and have no
    /// "$effect" key. Because the merge never removes keys that are missing from both initial and
    /// edited, the original's discriminator and extra fields survive.
    /// </summary>
    public static ILedEffect PreserveEffectChanges(
        ILedEffect original,
        ILedEffect initial,
        ILedEffect edited)
    {
        var options = LedProfileSerializerOptions.Default;
        var originalNode = JsonNode.Parse(JsonSerializer.Serialize(original, options));
        var initialNode = JsonSerializer.SerializeToNode(initial, initial.GetType(), options);
        var editedNode = JsonSerializer.SerializeToNode(edited, edited.GetType(), options);
        var merged = MergeChanges(originalNode, initialNode, editedNode);
        return JsonSerializer.Deserialize<ILedEffect>(merged!.ToJsonString(), options)!;
    }

    public static ConditionExpression ApplyConditionChanges(
        ConditionExpression original,
        ConditionExpression initial,
        ConditionExpression edited)
    {
        var options = LedProfileSerializerOptions.Default;
        var originalNode = JsonNode.Parse(JsonSerializer.Serialize(original, options));
        var initialNode = JsonNode.Parse(JsonSerializer.Serialize(initial, options));
        var editedNode = JsonNode.Parse(JsonSerializer.Serialize(edited, options));
        var merged = MergeChanges(originalNode, initialNode, editedNode);
        return JsonSerializer.Deserialize<ConditionExpression>(merged!.ToJsonString(), options)!;
    }

    /// <summary>
    /// Original {a:1,x:9}, initial {a:1}, edited {a:2} merge to {a:2,x:9}: only keys that changed
    /// between initial and edited are taken from edited.
    /// </summary>
    private static JsonNode? MergeChanges(JsonNode? original, JsonNode? initial, JsonNode? edited)
    {
        // An unchanged subtree returns the original, even if it holds more than initial does.
        if (JsonNode.DeepEquals(initial, edited))
            return original?.DeepClone();
        if (original is JsonObject originalObject
            && initial is JsonObject initialObject
            && edited is JsonObject editedObject)
        {
            var result = (JsonObject)originalObject.DeepClone();
            foreach (var (key, editedValue) in editedObject)
            {
                initialObject.TryGetPropertyValue(key, out var initialValue);
                // A key the original never had, and that the user did not change, is skipped so
                // that defaults are not written in.
                if (!originalObject.TryGetPropertyValue(key, out var originalValue)
                    && JsonNode.DeepEquals(initialValue, editedValue))
                {
                    continue;
                }
                // These arrays are replaced as a whole rather than merged element by element.
                result[key] = (key is "stops" or "conditions") && editedValue is JsonArray
                    ? editedValue.DeepClone()
                    : MergeChanges(originalValue, initialValue, editedValue);
            }
            // A key dropped between initial and edited is removed from the result.
            foreach (var (key, _) in initialObject)
            {
                if (!editedObject.ContainsKey(key)) result.Remove(key);
            }
            return result;
        }
        // Arrays are merged position by position only when all three lengths match; otherwise the
        // edited array wins.
        if (original is JsonArray originalArray
            && initial is JsonArray initialArray
            && edited is JsonArray editedArray
            && originalArray.Count == initialArray.Count
            && initialArray.Count == editedArray.Count)
        {
            var result = new JsonArray();
            for (var index = 0; index < editedArray.Count; index++)
                result.Add(MergeChanges(originalArray[index], initialArray[index], editedArray[index]));
            return result;
        }

        return edited?.DeepClone();
    }

    /// <summary>
    /// ConditionalWeakTable requires a reference-type value, so the JsonElement struct is wrapped.
    /// </summary>
    private sealed record RawPayload(JsonElement Payload);
}
