/*
 * Turns dashboard layouts into indented camelCase JSON and reads them back. Reading first
 * validates the raw document, then has the resolver expand its basedOn inheritance against the
 * other available documents. DeserializeResolved then expands template references, gathers legacy
 * pod format strings, deserializes the JSON model, converts it to the domain layout and passes
 * both to LegacyPodMigration. The shared Options carry the colour converters, case-insensitive
 * names and null omission used on both paths.
 */
using System.Collections.Generic;
using System.Text.Json;
using SimOs.Content;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Serialization;

internal static class DashboardLayoutJson
{
    /// <summary>
    /// WhenWritingNull leaves unset optional properties out of saved documents, and
    /// PropertyNameCaseInsensitive lets "PodId" or "podid" bind like "podId".
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = ContentJsonContext.Resolving(new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new ColorJsonConverter(),
            new NullableColorJsonConverter()
        }
    });

    public static string Serialize(DashboardLayout layout)
    {
        var jsonModel = DashboardModelConverter.ToJson(layout);
        return JsonSerializer.Serialize(jsonModel, ContentJsonContext.TypeInfo<JsonDashboardLayout>(Options));
    }

    public static DashboardLayout? Deserialize(string json)
    {
        // With no other documents supplied, a layout whose basedOn names another id makes the
        // resolver throw JsonException because that base is not found.
        return DeserializeValidated(json, System.Array.Empty<string>());
    }

    public static DashboardLayout? Deserialize(string json, IEnumerable<string> availableDocuments)
    {
        return DeserializeValidated(json, availableDocuments);
    }

    private static DashboardLayout? DeserializeValidated(string json, IEnumerable<string> availableDocuments)
    {
        // Only the target document goes through this schema check; base documents are only parsed
        // by the resolver as objects with a non-empty id.
        DashboardDocumentSchema.Validate(json);
        return DashboardLayoutDocumentResolver.Deserialize(json, availableDocuments);
    }

    internal static JsonDashboardLayout? DeserializeJsonModel(string expandedJson)
    {
        return JsonSerializer.Deserialize(expandedJson, ContentJsonContext.TypeInfo<JsonDashboardLayout>(Options));
    }

    internal static DashboardLayout? DeserializeResolved(string json)
    {
        string resolved = DashboardTemplateReferenceResolver.Resolve(json);
        // Format strings are read from the template-resolved JSON before deserialization, so
        // LegacyPodMigration receives them from the raw JSON alongside the converted layout.
        IReadOnlyDictionary<string, string> legacyFormatStrings = FindLegacyPodFormatStrings(resolved);
        var jsonModel = JsonSerializer.Deserialize<JsonDashboardLayout>(
            resolved,
            ContentJsonContext.TypeInfo<JsonDashboardLayout>(Options));
        // A JSON literal null deserializes to a null model, which yields null here rather than an
        // exception.
        return jsonModel != null
            ? LegacyPodMigration.MigrateLayout(DashboardModelConverter.ToDomain(jsonModel), legacyFormatStrings)
            : null;
    }

    private static IReadOnlyDictionary<string, string> FindLegacyPodFormatStrings(string json)
    {
        using var document = JsonDocument.Parse(json);
        var formatStrings = new Dictionary<string, string>(StringComparer.Ordinal);
        CollectLegacyPodFormatStrings(document.RootElement, formatStrings);
        return formatStrings;
    }

    /// <summary>
    /// Walks the whole tree. Each object's "pods" array is scanned for pod entries and every other
    /// property is recursed into, but the "pods" value is not descended into further, so pods
    /// nested inside a pod are not collected.
    /// </summary>
    private static void CollectLegacyPodFormatStrings(JsonElement element, Dictionary<string, string> formatStrings)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Dashboard documents are read case-insensitively.
            if (TryGetProperty(element, "pods", out JsonElement pods) && pods.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement pod in pods.EnumerateArray())
                {
                    CollectLegacyPodFormatString(pod, formatStrings);
                }
            }
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!string.Equals(property.Name, "pods", StringComparison.OrdinalIgnoreCase))
                {
                    CollectLegacyPodFormatStrings(property.Value, formatStrings);
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
            {
                CollectLegacyPodFormatStrings(child, formatStrings);
            }
        }
    }

    private static void CollectLegacyPodFormatString(JsonElement pod, Dictionary<string, string> formatStrings)
    {
        if (pod.ValueKind != JsonValueKind.Object ||
            !TryGetProperty(pod, "podId", out JsonElement podId) ||
            podId.ValueKind != JsonValueKind.String ||
            string.IsNullOrEmpty(podId.GetString()) ||
            !TryGetProperty(pod, "styleOverrides", out JsonElement overrides) ||
            overrides.ValueKind != JsonValueKind.Object ||
            !TryGetProperty(overrides, "formatString", out JsonElement format) ||
            format.ValueKind != JsonValueKind.String)
        {
            return;
        }
        // Keys are podIds compared ordinally, and when two pods share a podId the later one
        // overwrites the earlier format string; for example
        // {"podId":"rpm","styleOverrides":{"formatString":"0"}} maps rpm to "0".
        formatStrings[podId.GetString()!] = format.GetString()!;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
