using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Serialization;

internal static class DashboardLayoutDocumentResolver
{
    /// <summary>
    /// The target is appended after the available documents. If one of them shares its id,
    /// ParseDocuments drops both, and resolution fails with a not-found JsonException.
    /// </summary>
    public static DashboardLayout? Deserialize(string json, IEnumerable<string> availableDocuments)
    {
        JsonObject target = ParseRequiredDocument(json);
        string targetId = GetRequiredId(target);
        Dictionary<string, JsonObject> documents = ParseDocuments(availableDocuments.Append(json));
        return DashboardLayoutJson.DeserializeResolved(Resolve(targetId, documents, new HashSet<string>(StringComparer.Ordinal)).ToJsonString());
    }

    /// <summary>
    /// Documents that fail to resolve or to deserialize are skipped, so the result can hold fewer
    /// layouts than there were inputs.
    /// </summary>
    public static IReadOnlyList<DashboardLayout> DeserializeAll(IEnumerable<string> jsonDocuments)
    {
        var layouts = new List<DashboardLayout>();
        foreach (string document in ResolveAllDocuments(jsonDocuments))
        {
            try
            {
                var layout = DashboardLayoutJson.DeserializeResolved(document);
                if (layout != null)
                    layouts.Add(layout);
            }
            catch (JsonException)
            {
                // A malformed document is skipped.
            }
        }
        return layouts;
    }

    internal static IReadOnlyList<string> ResolveAllDocuments(IEnumerable<string> jsonDocuments)
    {
        Dictionary<string, JsonObject> documents = ParseDocuments(jsonDocuments);
        var resolved = new List<string>();
        // Every parsed document is resolved independently, each with a fresh cycle set, so a
        // broken chain only removes the documents that depend on it.
        foreach (string id in documents.Keys)
        {
            try
            {
                var layout = Resolve(id, documents, new HashSet<string>(StringComparer.Ordinal));
                resolved.Add(layout.ToJsonString());
            }
            catch (JsonException)
            {
                // A document that cannot be resolved is skipped.
            }
        }
        return resolved;
    }

    /// <summary>
    /// Documents sharing one ordinal ID together form an ambiguous set: neither can be
    /// chosen, by enumeration order or anything else, so every member of such a set is
    /// discarded rather than one duplicate winning.
    /// </summary>
    private static Dictionary<string, JsonObject> ParseDocuments(IEnumerable<string> jsonDocuments)
    {
        var documents = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var ambiguousIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (string jsonDocument in jsonDocuments)
        {
            try
            {
                JsonObject document = ParseRequiredDocument(jsonDocument);
                string id = GetRequiredId(document);
                if (!documents.TryAdd(id, document))
                {
                    ambiguousIds.Add(id);
                }
            }
            catch (JsonException)
            {
                // An invalid document cannot supply a base, while unrelated valid documents
                // remain available to inheritance.
            }
        }
        // Removal happens after all parsing, so a third copy of an id cannot re-add it.
        foreach (string ambiguous in ambiguousIds)
        {
            documents.Remove(ambiguous);
        }
        return documents;
    }

    private static JsonObject ParseRequiredDocument(string json)
    {
        return JsonNode.Parse(json) as JsonObject ??
            throw new JsonException("Dashboard document must contain a JSON object.");
    }

    private static string GetRequiredId(JsonObject document)
    {
        // The id must be a JSON string containing more than whitespace. A number or
        // whitespace-only id is rejected.
        if (document["id"] is not JsonValue value || !value.TryGetValue<string>(out string? id) || string.IsNullOrWhiteSpace(id))
        {
            throw new JsonException("Dashboard document must declare a non-empty id.");
        }
        return id;
    }

    private static JsonObject Resolve(string id, IReadOnlyDictionary<string, JsonObject> documents, HashSet<string> resolving)
    {
        if (!documents.TryGetValue(id, out JsonObject? document))
        {
            throw new JsonException($"Dashboard base document '{id}' was not found.");
        }
        // Recursion is bounded by unique IDs, so one cyclic document cannot overflow
        // resolution for unrelated valid documents.
        if (!resolving.Add(id))
        {
            throw new JsonException($"Dashboard document inheritance contains a cycle at '{id}'.");
        }

        try
        {
            // Legacy base ids are migrated before lookup. A blank basedOn means no base is used.
            string? basedOn = DashboardColorways.MigrateLegacyLayoutId(GetOptionalString(document, "basedOn", "Dashboard document"));
            JsonObject resolved = string.IsNullOrWhiteSpace(basedOn)
                ? (JsonObject)document.DeepClone()
                : MergeObjects(Resolve(basedOn, documents, resolving), document);
            // basedOn is stripped after merging, so a resolved document never names a base even
            // when it was copied unmerged.
            resolved.Remove("basedOn");
            return resolved;
        }
        finally
        {
            resolving.Remove(id);
        }
    }

    private static string? GetOptionalString(JsonObject source, string propertyName, string owner)
    {
        // A missing property and an explicit JSON null are both treated as absent.
        if (source[propertyName] == null) return null;
        if (source[propertyName] is not JsonValue value || !value.TryGetValue<string>(out string? text))
        {
            throw new JsonException($"{owner} {propertyName} must be a string.");
        }
        return text;
    }

    private static JsonObject MergeObjects(JsonObject baseObject, JsonObject overrides)
    {
        var merged = (JsonObject)baseObject.DeepClone();
        foreach (KeyValuePair<string, JsonNode?> property in overrides)
        {
            string name = property.Key;
            JsonNode? value = property.Value;
            JsonNode? current = merged[name];
            // Nested objects merge key by key. Pods merge by podId. Anything else, including
            // arrays other than pods and an explicit null, replaces the base value.
            merged[name] = current is JsonObject currentObject && value is JsonObject replacementObject
                ? MergeObjects(currentObject, replacementObject)
                : name == "pods" && current is JsonArray basePods && value is JsonArray replacementPods
                    ? MergePods(basePods, replacementPods)
                    : value?.DeepClone();
        }
        return merged;
    }

    /// <summary>
    /// Merges a child document's pod array over its base's by stable PodId rather than by
    /// array position. Override entries whose PodId matches an existing base pod field-merge
    /// over it in place (preserving base order); unmatched entries are appended after the
    /// base pods. If any override entry is not an object or has no PodId, the override array
    /// replaces the base array whole.
    /// </summary>
    private static JsonArray MergePods(JsonArray basePods, JsonArray podOverrides)
    {
        var merged = (JsonArray)basePods.DeepClone();
        foreach (JsonNode? overrideNode in podOverrides)
        {
            if (overrideNode is not JsonObject podOverride)
            {
                return (JsonArray)podOverrides.DeepClone();
            }
            // A podId that is present but not a string throws, which fails the whole document
            // rather than falling back to replacing the array.
            string? podId = GetOptionalString(podOverride, "podId", "Dashboard pod");
            if (string.IsNullOrWhiteSpace(podId))
            {
                return (JsonArray)podOverrides.DeepClone();
            }
            int index = FindPodIndex(merged, podId);
            if (index < 0)
            {
                merged.Add((JsonNode)podOverride.DeepClone());
            }
            else
            {
                merged[index] = MergeObjects((JsonObject)merged[index]!, podOverride);
            }
        }
        return merged;
    }

    /// <summary>
    /// Base pods that are not objects or have no podId are never matched, so an override with the
    /// same id is appended instead.
    /// </summary>
    private static int FindPodIndex(JsonArray pods, string podId)
    {
        for (int i = 0; i < pods.Count; i++)
        {
            if (pods[i] is JsonObject pod &&
                string.Equals(GetOptionalString(pod, "podId", "Dashboard pod"), podId, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }
}
