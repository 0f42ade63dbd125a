/*
 * Pairs a reconciled authoring state with its status and resolved count; UnresolvedEntries is
 * recomputed from State on every read.
 */
using System.Collections.Immutable;

namespace SimOs.Core.Led.Profiles.Authoring;

public sealed record LedMapReconciliationResult
{
    public required LedRuleAuthoringState State { get; init; }

    public required LedMapReconciliationStatus Status { get; init; }

    public int ResolvedCount { get; init; }

    public IReadOnlyList<LedUnresolvedAssignment> UnresolvedEntries =>
        LedAuthoringMapReconciler.EnumerateUnresolved(State).ToArray();
}
