using SimOs.Core.Led.Effects;
using SimOs.Core.Conditions;

namespace SimOs.Core.Led.Templates;

/// <summary>
/// A blank starter — one complete rule a wheel author can drop into Manual
/// rule authoring and fill in the gaps.  Templates author finished rules,
/// not conditions.
/// </summary>
/// <remarks>
/// A template's rule carries a placeholder Id, exactly like a rule in an
/// authored JSON profile — swap it for a fresh
/// <see cref="Guid.CreateVersion7()"/> id (as
/// <see cref="RuleTemplateLoader"/> itself does) before handing the rule to
/// the engine.
/// </remarks>
public sealed record RuleTemplate
{
    /// <summary>Template-envelope schema version this instance was produced at.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Stable, human-readable identifier (matches the file name) — not a GUID, unlike a rule's own Id.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>Display name shown in the picker.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }

    /// <summary>Description shown in the picker; optional.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// Grouping label for the picker (<c>"starter"</c>, <c>"dashboard"</c>,
    /// <c>"fuel"</c> …); optional.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("categoryTag")]
    public string? CategoryTag { get; init; }

    /// <summary>
    /// The templated rule — a complete condition, effects, and this
    /// template's own starter Id (see the type-level remarks: the caller
    /// replaces that Id with a fresh GUID before adding the rule to a
    /// profile).
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("rule")]
    public required ConditionalRule<ILedEffect> Rule { get; init; }
}
