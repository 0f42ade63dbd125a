/*
 * Records holding the per-rule LED editor state kept as JSON: the active effect and mode, the
 * automatic and custom banks, per-effect settings, layering, nested presentation states and
 * assignments that could not be resolved. Presentations holds more states of the same record type,
 * so states form a tree, and the review flag is computed across the whole tree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// Shared per-rule Studio editor state. This is not a runtime LED map.
/// </summary>
[JsonConverter(typeof(LedRuleAuthoringStateJsonConverter))]
public sealed record LedRuleAuthoringState
{
    /// <summary>
    /// Version defaults to this value, so a state built in code without setting Version is stamped
    /// 1.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; init; } = CurrentVersion;
    public required string MapId { get; init; }
    public string? ActiveEffectKey { get; init; }
    public LedAuthoringMode ActiveMode { get; init; }
    public LedAuthoringBank Automatic { get; init; } = new();
    public LedAuthoringBank Custom { get; init; } = new();
    public IReadOnlyDictionary<string, LedEffectAuthoringSettings> EffectSettings { get; init; }
        = new Dictionary<string, LedEffectAuthoringSettings>();
    public LedRuleLayeringState Layering { get; init; } = new();
    public IReadOnlyDictionary<string, LedRuleAuthoringState> Presentations { get; init; }
        = new Dictionary<string, LedRuleAuthoringState>();
    public IReadOnlyList<LedUnresolvedAssignment> UnresolvedAssignments { get; init; }
        = Array.Empty<LedUnresolvedAssignment>();
    public long EditRevision { get; init; }

    /// <summary>
    /// Keys compare case-insensitively, so stored extra properties that differ only in casing map
    /// to one entry.
    /// </summary>
    [JsonExtensionData] public IDictionary<string, JsonElement> ExtensionData { get; init; }
        = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore] public JsonElement? RawPayload { get; init; }
    /// <summary>
    /// True when this state or any nested presentation, at any depth, has at least one unresolved
    /// assignment; an empty list and no presentations give false.
    /// </summary>
    [JsonIgnore] public bool NeedsAssignmentReview =>
        UnresolvedAssignments.Count > 0 || Presentations.Values.Any(static state => state.NeedsAssignmentReview);
}

public sealed record LedUnresolvedAssignment
{
    public required string Id { get; init; }
    public required string SourceMapId { get; init; }
    public string? SourceLedId { get; init; }
    public string? SourceClusterId { get; init; }
    public string? SourceClusterName { get; init; }
    public string? SourceGroupId { get; init; }
    public string? SourceGroupName { get; init; }
    public int? SourceGroupOffset { get; init; }
    public required string Scope { get; init; }
    public string? EffectKey { get; init; }
    public string? PhaseId { get; init; }
    public LedColorAssignment? Assignment { get; init; }
    public LedCoverageIntent? Coverage { get; init; }
    public required string Reason { get; init; }

    /// <summary>
    /// Unlike the other records here, this dictionary has no initializer and stays null until
    /// something sets it.
    /// </summary>
    [JsonExtensionData] public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Generic authored layering metadata. It contains no effect-specific behavior.
/// </summary>
public sealed record LedRuleLayeringState
{
    /// <summary>
    /// A newly created layering state means Replace with MixPercent 50.
    /// </summary>
    public LedRuleLayeringMode Mode { get; init; } = LedRuleLayeringMode.Replace;
    public int MixPercent { get; init; } = 50;

    [JsonExtensionData] public IDictionary<string, JsonElement> ExtensionData { get; init; }
        = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
}
