/*
 * Describes one authored phase: a required id and generated variant, an optional duration override
 * in milliseconds, and string-keyed color assignments.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed record LedAuthoringPhase
{
    /// <summary>
    /// Because this member is required, deserialization fails when the JSON has no Id property.
    /// </summary>
    public required string Id { get; init; }
    public required string GeneratedVariant { get; init; }
    public int? DurationOverrideMs { get; init; }
    public IReadOnlyDictionary<string, LedColorAssignment> Assignments { get; init; }
        = new Dictionary<string, LedColorAssignment>();

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
