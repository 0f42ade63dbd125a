/*
 * Produces lowercase SHA-256 hex identities for LED profiles, rule sets and dashboards by
 * serializing them to JSON, dropping identity and bookkeeping fields, and hashing a compact,
 * key-sorted rendering. Canonical hashes strip named fields from the root of the full serialized
 * object. Behavior hashes instead assemble a new object from the wheel key, base state, stripped
 * rules and per-rule authoring states. Both paths end in Canonicalize, so equal content gives the
 * same hash whatever the property order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SimOs.Content.Led.Sharing;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.Content.Sharing;

/// <summary>
/// Specified content hashes. Canonical hashes identify author-independent payload content only.
/// Structural behavior hashes deliberately exclude authoring presentation state.
/// </summary>
public static class ContentHashes
{
    /// <summary>
    /// Removed only from the root object of a serialized profile; nested properties with the same
    /// names stay and still affect the hash.
    /// </summary>
    private static readonly string[] CanonicalExclusions =
    {
        "id", "name", "mapId", "mapVersion", "createdAt", "modifiedAt", "origin", "ruleSetOrigins",
    };

    /// <summary>
    /// Dashboard counterpart of the profile exclusions, also removed at the root only.
    /// </summary>
    private static readonly string[] DashboardCanonicalExclusions =
    {
        "id", "name", "createdAt", "modifiedAt", "origin", "isBuiltIn", "hidden",
    };
    /// <summary>
    /// Stripped at every depth of each authoring state by RemoveFields, unlike the root-only
    /// exclusions.
    /// </summary>
    private static readonly string[] AuthoringEditorFields = { "editRevision", "revision", "unresolvedAssignments" };
    /// <summary>
    /// Compact output keeps whitespace out of the hashed text.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = new() { WriteIndented = false };

    /// <summary>Lowercase SHA-256 of raw bytes.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
        => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static string CanonicalLedProfileHash(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The profile serializer options decide the emitted property names, so the exclusion names
        // only take effect if they match that output.
        var node = JsonSerializer.SerializeToNode(profile, LedProfileSerializerOptions.Default)!.AsObject();
        foreach (var field in CanonicalExclusions) node.Remove(field);
        var canonical = Canonicalize(node)!.ToJsonString(CompactOptions);
        return Sha256Hex(Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>Canonical hash of a complete dashboard (built-ins included) under the specified behavior-independent presentation rules.</summary>
    public static string CanonicalDashboardHash(DashboardLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Going through the layout's own JSON string keeps the hashed shape the same as its normal
        // serialization.
        var node = JsonNode.Parse(DashboardLayoutJson.Serialize(layout))!.AsObject();
        foreach (var field in DashboardCanonicalExclusions) node.Remove(field);
        var canonical = Canonicalize(node)!.ToJsonString(CompactOptions);
        return Sha256Hex(Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>Canonical hash of one specified supplied rule set, excluding presentation and rule-set attribution.</summary>
    public static string CanonicalLedRuleSetHash(LedRuleSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // A rule set is hashed as the profile LedRuleSetShare builds from it, so set and profile
        // hashes follow the same rules.
        return CanonicalLedProfileHash(LedRuleSetShare.ToPayloadProfile(set));
    }

    /// <summary>Structural behavior hash of a whole profile: activation order, target, condition, effect, and authored rule-level parameters only.</summary>
    public static string BehaviorLedProfileHash(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var options = LedProfileSerializerOptions.Default;
        var behaviorRules = new JsonArray();
        var interactionDefaults = new JsonObject();
        for (var index = 0; index < profile.Rules.Count; index++)
        {
            var rule = profile.Rules[index];
            behaviorRules.Add(BehaviorRule(rule, options));
            // States are looked up by rule id but recorded under the rule's index, e.g. the state
            // of the third rule goes under "2", so renaming ids leaves the hash unchanged while
            // reordering rules changes it; rules without a state add no entry.
            if (profile.RuleAuthoringStates is IReadOnlyDictionary<string, LedRuleAuthoringState> states
                && states.TryGetValue(rule.Id, out var state)
                && state is not null)
            {
                // Editor bookkeeping fields are stripped; they do not affect behavior.
                var node = JsonSerializer.SerializeToNode(state, options)!;
                RemoveFields(node, AuthoringEditorFields);
                interactionDefaults[index.ToString(CultureInfo.InvariantCulture)] = node;
            }
        }

        // Only these four properties take part; any other profile property is left out of the
        // behavior hash.
        var behavior = new JsonObject
        {
            ["wheelKey"] = profile.WheelKey,
            ["baseState"] = JsonSerializer.SerializeToNode(profile.BaseState, options),
            ["rules"] = behaviorRules,
            ["ruleAuthoringStates"] = interactionDefaults,
        };
        var canonical = Canonicalize(behavior)!.ToJsonString(CompactOptions);
        return Sha256Hex(Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>Structural behavior hash of a supplied rule set; catalog and source attribution are excluded.</summary>
    public static string BehaviorLedRuleSetHash(LedRuleSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        return BehaviorLedProfileHash(LedRuleSetShare.ToPayloadProfile(set));
    }

    private static JsonNode BehaviorRule(ConditionalRule<ILedEffect> rule, JsonSerializerOptions options)
    {
        // Blanking the id and name and clearing the section, extension data and condition metadata
        // makes two rules that differ only in those hash the same.
        var structural = rule with
        {
            Id = string.Empty,
            Name = string.Empty,
            SectionId = null,
            ExtensionData = null,
            When = StripCondition(rule.When),
            Target = rule.Target with { ExtensionData = null },
        };
        var node = JsonSerializer.SerializeToNode(structural, options)!.AsObject();
        // Dropping the keys as well keeps even the blanked id and name values out of the hashed
        // text.
        node.Remove("id");
        node.Remove("name");
        return node;
    }

    /// <summary>
    /// Rebuilds the condition tree with ExtensionData cleared on every node, recursing through
    /// compound and negated conditions; with expressions and a new list leave the rule's original
    /// condition untouched.
    /// </summary>
    private static ConditionExpression StripCondition(ConditionExpression condition)
        => condition switch
        {
            CompoundCondition compound => compound with
            {
                ExtensionData = null,
                Conditions = new List<ConditionExpression>(
                    compound.Conditions.Select(StripCondition)),
            },
            NotCondition negation => negation with { ExtensionData = null, Inner = StripCondition(negation.Inner) },
            _ => condition with { ExtensionData = null },
        };

    /// <summary>
    /// Objects lose the named fields first, then every remaining property value and array item is
    /// visited, so the names are removed at any depth.
    /// </summary>
    private static void RemoveFields(JsonNode? node, string[] fields)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var field in fields) obj.Remove(field);
                foreach (var property in obj.ToList()) RemoveFields(property.Value, fields);
                break;
            case JsonArray array:
                foreach (var item in array) RemoveFields(item, fields);
                break;
        }
    }

    /// <summary>
    /// Returns a new tree with object keys in ordinal order at every level and array order kept,
    /// e.g. {"b":1,"a":[{"d":2,"c":3}]} becomes {"a":[{"c":3,"d":2}],"b":1}; leaves are deep-cloned
    /// because a JsonNode can belong to only one parent.
    /// </summary>
    private static JsonNode? Canonicalize(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                var ordered = new JsonObject(obj
                    .OrderBy(property => property.Key, StringComparer.Ordinal)
                    .Select(property => KeyValuePair.Create(property.Key, Canonicalize(property.Value))));
                return ordered;
            case JsonArray array:
                return new JsonArray(array.Select(Canonicalize).ToArray());
            default:
                return node?.DeepClone();
        }
    }
}
