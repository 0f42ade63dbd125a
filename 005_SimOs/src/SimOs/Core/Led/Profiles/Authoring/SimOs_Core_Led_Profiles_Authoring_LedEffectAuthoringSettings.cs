/*
 * Groups effect authoring options: an effect payload kept as raw JSON, plus separate automatic and
 * custom mode settings that share one shape.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed record LedEffectAuthoringSettings
{
    public JsonElement? EffectPayload { get; init; }
    /// <summary>
    /// Both modes start as new default instances, so a JSON document without them still yields
    /// usable, empty settings.
    /// </summary>
    public LedEffectModeSettings Automatic { get; init; } = new();
    public LedEffectModeSettings Custom { get; init; } = new();

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Record equality compares the Phases list by reference, not element by element.
/// </summary>
public sealed record LedEffectModeSettings
{
    public LedColorAssignment? PulseFrom { get; init; }
    public int? SharedDurationMs { get; init; }
    /// <summary>
    /// Phases keep the order they had in the JSON array.
    /// </summary>
    public IReadOnlyList<LedAuthoringPhase> Phases { get; init; } = [];

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
