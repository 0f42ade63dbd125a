/*
 * Expands template references inside a dashboard JSON document and returns the rewritten JSON
 * text. Templates come from the top-level customTemplates array and are indexed by templateId, and
 * each template's component ids are checked on the way in. This has to finish before any instance
 * is expanded, because expansion looks templates up in that index. The places searched are the
 * top-level pods and popupDefinitions, each screen's screenPopups, and the pods of each screen
 * layer. In each one, an object carrying templateRef is replaced by a merge in which the
 * instance's own values override defaults built from the template.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimOs.Core.Dashboard.Serialization;

internal static class DashboardTemplateReferenceResolver
{
    public static string Resolve(string json)
    {
        // JsonNode.Parse returns null for a literal null, and the as-cast turns an array or scalar
        // root into null too, so any root that is not an object throws.
        JsonObject document = JsonNode.Parse(json) as JsonObject
            ?? throw new JsonException("Dashboard document must contain a JSON object.");
        var templates = ReadTemplates(document);
        // A missing or non-array section becomes null through the as-cast, and MaterializeArray
        // then returns without doing anything.
        MaterializeArray(document["pods"] as JsonArray, templates, "Pod");
        MaterializeArray(document["popupDefinitions"] as JsonArray, templates, "Popup");
        if (document["screens"] is JsonArray screens)
        {
            // Screens and layers that are not objects are skipped silently, whereas a malformed
            // template throws.
            foreach (JsonNode? screenNode in screens)
            {
                if (screenNode is not JsonObject screen)
                {
                    continue;
                }

                MaterializeArray(screen["screenPopups"] as JsonArray, templates, "Popup");
                if (screen["layers"] is JsonArray layers)
                {
                    foreach (JsonNode? layerNode in layers)
                    {
                        if (layerNode is JsonObject layer)
                        {
                            MaterializeArray(layer["pods"] as JsonArray, templates, "Pod");
                        }
                    }
                }
            }
        }

        // The customTemplates array is left in place, so it still appears in the returned text.
        return document.ToJsonString();
    }

    private static Dictionary<string, JsonObject> ReadTemplates(JsonObject document)
    {
        // Ordinal comparison makes template ids case-sensitive, while the target check in
        // MaterializeArray ignores case.
        var templates = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // With no customTemplates array the dictionary is empty, so any templateRef later fails as
        // an unknown template.
        if (document["customTemplates"] is not JsonArray array)
        {
            return templates;
        }

        foreach (JsonNode? node in array)
        {
            if (node is not JsonObject template)
            {
                throw new JsonException("Dashboard component templates must be JSON objects.");
            }

            string templateId = GetRequiredString(template, "templateId", "Dashboard component template");
            ValidateTemplateComponents(template, templateId);
            if (!templates.TryAdd(templateId, template))
            {
                throw new JsonException($"Dashboard component template id '{templateId}' is duplicated.");
            }
        }

        return templates;
    }

    /// <summary>
    /// A template whose components are absent or are not an array passes without any checks.
    /// </summary>
    private static void ValidateTemplateComponents(JsonObject template, string templateId)
    {
        if (template["components"] is JsonArray components)
        {
            ValidateComponents(components, templateId);
        }
    }

    private static void ValidateComponents(JsonArray components, string templateId)
    {
        // A fresh set is used for each array, so ids only need to be unique among siblings; a
        // child may reuse its parent's id. MergeComponents also matches ids one level at a time.
        var componentIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? node in components)
        {
            if (node is not JsonObject component)
            {
                throw new JsonException($"Dashboard component template '{templateId}' components must be JSON objects.");
            }

            string componentId = GetRequiredString(component, "id", $"Dashboard component template '{templateId}' component");
            if (!componentIds.Add(componentId))
            {
                throw new JsonException($"Dashboard component template '{templateId}' contains duplicate component id '{componentId}'.");
            }

            if (component["children"] is JsonArray children)
            {
                ValidateComponents(children, templateId);
            }
        }
    }

    private static void MaterializeArray(
        JsonArray? instances,
        IReadOnlyDictionary<string, JsonObject> templates,
        string expectedTarget)
    {
        if (instances is null)
        {
            return;
        }

        for (int instanceIndex = 0; instanceIndex < instances.Count; instanceIndex++)
        {
            // The indexer yields null both for a missing templateRef and for a JSON null one, so
            // either way the item is left exactly as written.
            if (instances[instanceIndex] is not JsonObject instance || instance["templateRef"] is null)
            {
                continue;
            }

            // Here the owner is just "Pod" or "Popup", so a blank reference produces "Pod must
            // declare a non-empty templateRef."
            string templateReference = GetRequiredString(instance, "templateRef", expectedTarget);
            if (!templates.TryGetValue(templateReference, out JsonObject? template))
            {
                throw new JsonException($"Dashboard {expectedTarget.ToLowerInvariant()} references unknown template '{templateReference}'.");
            }

            string actualTarget = GetRequiredString(template, "target", $"Dashboard component template '{templateReference}'");
            // For example, a template whose target is "pod" is accepted where "Pod" is expected.
            if (!string.Equals(actualTarget, expectedTarget, StringComparison.OrdinalIgnoreCase))
            {
                throw new JsonException($"Dashboard component template '{templateReference}' targets {actualTarget}, not {expectedTarget}.");
            }

            // Any target other than "Pod" gets popup defaults.
            var defaults = expectedTarget == "Pod"
                ? CreatePodDefaults(template)
                : CreatePopupDefaults(template);
            var materialized = MergeObjects(defaults, instance);
            // The merged object is a fresh tree, so removing the reference changes neither the
            // template nor the original instance.
            materialized.Remove("templateRef");
            instances[instanceIndex] = materialized;
        }
    }

    /// <summary>
    /// Pod templates use their own property names, which are renamed here; for example, grid
    /// becomes componentGrid and defaultRules becomes rules.
    /// </summary>
    private static JsonObject CreatePodDefaults(JsonObject template)
    {
        var defaults = new JsonObject();
        CopyProperty(template, "grid", defaults, "componentGrid");
        CopyProperty(template, "components", defaults, "components");
        CopyProperty(template, "defaultStyle", defaults, "componentStyle");
        CopyProperty(template, "defaultRules", defaults, "rules");
        CopyProperty(template, "defaultPrimaryBinding", defaults, "primaryBinding");
        if (template["defaultColumnSpan"] is JsonNode columnSpan)
        {
            // Each destination gets its own DeepClone because a JsonNode can have only one parent,
            // and attaching the same node twice throws.
            defaults["columnSpan"] = columnSpan.DeepClone();
            defaults["designedColumnSpan"] = columnSpan.DeepClone();
        }

        if (template["defaultRowSpan"] is JsonNode rowSpan)
        {
            defaults["rowSpan"] = rowSpan.DeepClone();
            defaults["designedRowSpan"] = rowSpan.DeepClone();
        }

        return defaults;
    }

    private static JsonObject CreatePopupDefaults(JsonObject template)
    {
        var defaults = new JsonObject();
        CopyProperty(template, "grid", defaults, "grid");
        CopyProperty(template, "components", defaults, "components");
        return defaults;
    }

    private static void CopyProperty(
        JsonObject source,
        string sourceName,
        JsonObject target,
        string targetName)
    {
        // A property that is missing or JSON null in the template is not copied.
        if (source[sourceName] is JsonNode value)
        {
            target[targetName] = value.DeepClone();
        }
    }

    /// <summary>
    /// Nested objects merge key by key: defaults {style:{color:red,size:2}} with overrides
    /// {style:{size:3}} give {style:{color:red,size:3}}. Arrays replace the default wholesale,
    /// except components and children, which merge by id. An explicit null in the overrides stays
    /// as a null value and is not removed.
    /// </summary>
    private static JsonObject MergeObjects(JsonObject defaults, JsonObject overrides)
    {
        var merged = (JsonObject)defaults.DeepClone();
        foreach ((string key, JsonNode? overrideValue) in overrides)
        {
            JsonNode? defaultValue = merged[key];
            merged[key] = defaultValue switch
            {
                JsonObject defaultObject when overrideValue is JsonObject overrideObject =>
                    MergeObjects(defaultObject, overrideObject),
                JsonArray defaultArray when overrideValue is JsonArray overrideArray
                    && (key == "components" || key == "children") =>
                    MergeComponents(defaultArray, overrideArray),
                _ when overrideValue is null => null,
                _ => overrideValue.DeepClone(),
            };
        }

        return merged;
    }

    /// <summary>
    /// Default entries keep their order. Overrides with a matching id merge into that entry in
    /// place, and unmatched ones are appended: defaults [a,b] with overrides [b',c] give [a,
    /// merge(b,b'), c].
    /// </summary>
    private static JsonArray MergeComponents(JsonArray defaults, JsonArray overrides)
    {
        var merged = (JsonArray)defaults.DeepClone();
        foreach (JsonNode? node in overrides)
        {
            // Every override entry must carry a non-empty string id. If two overrides share a new
            // id, the first is appended and the second then merges into it.
            if (node is not JsonObject overrideComponent
                || overrideComponent["id"] is not JsonValue idValue
                || !idValue.TryGetValue(out string? componentId)
                || string.IsNullOrWhiteSpace(componentId))
            {
                throw new JsonException("Dashboard template component overrides must declare a non-empty id.");
            }

            int matchIndex = FindComponentIndex(merged, componentId);
            if (matchIndex < 0)
            {
                merged.Add(overrideComponent.DeepClone());
            }
            else
            {
                // The cast holds because FindComponentIndex only returns the index of an object
                // element.
                merged[matchIndex] = MergeObjects((JsonObject)merged[matchIndex]!, overrideComponent);
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns the first entry whose string id matches exactly, or -1; entries without a string id
    /// never match.
    /// </summary>
    private static int FindComponentIndex(JsonArray components, string componentId)
    {
        for (int index = 0; index < components.Count; index++)
        {
            if (components[index] is JsonObject component
                && component["id"] is JsonValue idValue
                && idValue.TryGetValue(out string? id)
                && string.Equals(id, componentId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private static string GetRequiredString(JsonObject source, string propertyName, string owner)
    {
        // The value must be a JSON string; a number or boolean fails TryGetValue, and a blank or
        // whitespace-only string is rejected as well.
        if (source[propertyName] is not JsonValue value
            || !value.TryGetValue(out string? result)
            || string.IsNullOrWhiteSpace(result))
        {
            throw new JsonException($"{owner} must declare a non-empty {propertyName}.");
        }

        return result;
    }
}
