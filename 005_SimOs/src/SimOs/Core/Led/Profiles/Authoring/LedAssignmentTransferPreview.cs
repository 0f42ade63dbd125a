using System;
using System.Collections.Generic;
using System.Linq;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// Represents the exact and positionally compatible result of applying one source
/// assignment table onto an already-built destination position model. Preview never
/// mutates either model; commit callers decide what to persist and when.
/// </summary>
public sealed record LedAssignmentTransferPreview
{
    public string? SourceRuleId { get; init; }
    public string? DestinationRuleId { get; init; }
    public required string SourceMapId { get; init; }
    public required string DestinationMapId { get; init; }
    public long SourceRevision { get; init; }
    public long DestinationRevision { get; init; }
    public string? SourceEffectKey { get; init; }
    public LedAuthoringMode SourceMode { get; init; }
    public string? DestinationEffectKey { get; init; }
    public LedAuthoringMode DestinationMode { get; init; }
    public int DestinationPositionCount { get; init; }
    public IReadOnlyList<LedAssignmentTransferMatch> Matches { get; init; } =
        Array.Empty<LedAssignmentTransferMatch>();
    /// <summary>
    /// These lists default to empty rather than null, so the counts are zero when none are given.
    /// </summary>
    public IReadOnlyList<string> UnusedSourceEntries { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> IncompatibleEntries { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SkippedEntries { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Clamped at zero because matches can name lamps outside the counted positions, e.g. 10
    /// positions with 12 distinct changing lamps would otherwise give -2.
    /// </summary>
    public int UnchangedDestinationCount =>
        Math.Max(0, DestinationPositionCount - AffectedDestinationCount);

    /// <summary>
    /// Counts distinct changing destination lamps, not match rows, so it can be lower than
    /// Matches.Count.
    /// </summary>
    public int MatchedCount => AffectedDestinationCount;
    /// <summary>
    /// Skipped entries are left out of this total, and each match row counts even when it repeats a
    /// lamp or will not change.
    /// </summary>
    public int TransferEntryCount =>
        Matches.Count + UnusedSourceEntries.Count + IncompatibleEntries.Count;

    /// <summary>
    /// Physical lamps that would persist a new designation. Duplicate matches for the
    /// same destination lamp still count as one affected lamp.
    /// </summary>
    public int AffectedDestinationCount =>
        Matches
            .Where(match => match.WillChange)
            .Select(match => match.DestinationLedId)
            .Distinct(StringComparer.Ordinal)
            .Count();
}
