/*
 * Holds one authoring bank: coverage intents and color assignments, each in its own string-keyed
 * dictionary that starts out empty.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed record LedAuthoringBank
{
    public IReadOnlyDictionary<string, LedCoverageIntent> Coverage { get; init; }
        = new Dictionary<string, LedCoverageIntent>();

    public IReadOnlyDictionary<string, LedColorAssignment> Assignments { get; init; }
        = new Dictionary<string, LedColorAssignment>();

    /// <summary>
    /// Unrecognised JSON properties are collected here on read and written back on save, so
    /// round-tripping keeps fields this record does not model.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
