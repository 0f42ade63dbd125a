/*
 * Immutable records for sharing LED rules: a named set of conditional effect rules tied to a wheel
 * key and optionally a map, the outcome of reading one (with refusal details), a plan splitting
 * rules into compatible and incompatible lists, and the profile produced by inserting rules.
 */
using System;
using System.Collections.Generic;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
namespace SimOs.Content.Led.Sharing; public sealed record LedRuleSet
{
    public required string Name { get; init; }
    public required string WheelKey { get; init; }
    public Guid? MapId { get; init; }
    public int? MapVersion { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a set built without sections holds no null here.
    /// </summary>
    public IReadOnlyList<LedRuleSection> Sections { get; init; } = Array.Empty<LedRuleSection>();
    public required IReadOnlyList<ConditionalRule<ILedEffect>> Rules { get; init; }
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and culture-independent.
    /// </summary>
    public IReadOnlyDictionary<string, LedRuleAuthoringState> RuleAuthoringStates { get; init; } = new Dictionary<string, LedRuleAuthoringState>(StringComparer.Ordinal);
}
public sealed record LedRuleSetReadResult(LedRuleSet RuleSet, LedImportRefusal? Refusal, string RefusalDetail, int AdjustedValues, string? PackageSha256) { public string? ExportedBy { get; init; } public Exception? Failure { get; init; } }
public sealed record LedRuleSetInsertPlan(LedRuleSet RuleSet, IReadOnlyList<ConditionalRule<ILedEffect>> Compatible, IReadOnlyList<ConditionalRule<ILedEffect>> Incompatible, int MissingRoleRules);
public sealed record LedRuleSetInsertResult(LedProfile Profile, int InsertedRules, string? TooComplexDetail);
