/*
 * Immutable records for sharing a rule set as named lists of rule ids, and for summarizing its
 * insertion into target profiles.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Services.Sharing;

public sealed record RuleSetShareChoice(
    string Name,
    IReadOnlyList<string> RuleIds);

public sealed record RuleSetInsertTarget(
    Guid ProfileId,
    string Name);

/// <summary>
/// DefaultTargetId has the same Guid type as each target's ProfileId.
/// </summary>
public sealed record RuleSetInsertSummary(
    string Name,
    string Author,
    IReadOnlyList<string> DetailLines,
    IReadOnlyList<string> WarningLines,
    IReadOnlyList<RuleSetInsertTarget> Targets,
    Guid DefaultTargetId);
