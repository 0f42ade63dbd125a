/*
 * Holds one match between a source LED id and a destination LED id, with its scope, optional phase
 * id, assignment and coverage; WillChange defaults to true.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed record LedAssignmentTransferMatch
{
    public required string SourceLedId { get; init; }
    public required string DestinationLedId { get; init; }
    public required string Scope { get; init; }
    public string? PhaseId { get; init; }
    public LedColorAssignment? Assignment { get; init; }
    public LedCoverageIntent? Coverage { get; init; }
    public bool WillChange { get; init; } = true;
}
