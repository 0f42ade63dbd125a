/*
 * Moves an authoring state's LED color assignments and coverage intents onto a target map,
 * optionally renaming identities through a migration map. This covers the automatic and custom
 * banks, every effect's phases, and nested presentation scopes. Any entry that cannot be placed is
 * parked as an unresolved row on the scope it came from, with its source context and a reason.
 * Later reconciliations retry these parked rows. Remap and Remove let a caller settle one parked
 * row by hand, by placing it on a chosen LED or dropping it. Every operation returns new state
 * records, and Reconcile and Remap start from LedRuleAuthoringStateEditor.Clone.
 */
namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// Reconciles only the authored LED entries selected by a durable map context.
/// </summary>
public static class LedAuthoringMapReconciler
{
    /// <summary>
    /// Returns the reconciled state, a status and a count of entries placed on the target map. The
    /// count is shared by ref through every nested scope and includes both freshly reconciled keys
    /// and retried parked rows. The state's own MapId serves as the source map id for entries not
    /// yet parked, while parked rows use their own SourceMapId.
    /// </summary>
    public static LedMapReconciliationResult Reconcile(
        LedRuleAuthoringState state,
        LedMap targetMap,
        LedMap? sourceMap = null,
        IReadOnlyDictionary<string, string>? migrationMap = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The target id becomes the MapId of every scope and is compared against source map ids,
        // so a blank id is rejected once here rather than per entry.
        if (string.IsNullOrWhiteSpace(targetMap.Id))
        {
            throw new ArgumentException("The target map requires a durable identity.", nameof(targetMap));
        }

        var targetMapId = targetMap.Id;
        var resolved = 0;
        // This list only collects the root scope's rows, because ReconcileScope gives each
        // presentation a list of its own.
        var unresolved = new List<LedUnresolvedAssignment>();
        // "rule" is the root of the scope path stored on parked rows, e.g. "rule.custom" or
        // "rule.presentation:night.automatic.phase". ApplyRetainedEntry later reads these suffixes
        // to find where a row belongs.
        var reconciled = ReconcileScope(
            LedRuleAuthoringStateEditor.Clone(state),
            state.MapId,
            sourceMap,
            targetMap,
            targetMapId,
            migrationMap,
            "rule",
            unresolved,
            ref resolved);
        // NeedsReview takes precedence over the other statuses. Otherwise an unchanged id gives
        // Current (state.MapId "cockpit" reconciled against a map with Id "cockpit"), and any
        // other id gives Reconciled.
        var status = reconciled.NeedsAssignmentReview
            ? LedMapReconciliationStatus.NeedsReview
            : string.Equals(state.MapId, targetMapId, StringComparison.Ordinal)
                ? LedMapReconciliationStatus.Current
                : LedMapReconciliationStatus.Reconciled;
        return new LedMapReconciliationResult
        {
            State = reconciled,
            Status = status,
            ResolvedCount = resolved
        };
    }

    /// <summary>
    /// Returns every unresolved identity in this scope and nested presentation
    /// scopes without changing the scope representation.
    /// </summary>
    internal static IEnumerable<LedUnresolvedAssignment> EnumerateUnresolved(LedRuleAuthoringState state)
    {
        // Lazy and depth-first: a scope's own rows are yielded before those of its presentations,
        // recursing to any depth.
        foreach (var entry in state.UnresolvedAssignments)
        {
            yield return entry;
        }

        foreach (var presentation in state.Presentations.Values)
        {
            foreach (var entry in EnumerateUnresolved(presentation))
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// Places one parked row, matched by Id in this scope or any nested presentation, on a
    /// caller-chosen LED and drops that row. It throws if the destination does not resolve uniquely
    /// in targetMap or no row has the Id. RemapScope also throws if the destination is already used
    /// in the row's bank or phase.
    /// </summary>
    public static LedRuleAuthoringState Remap(
        LedRuleAuthoringState state,
        string entryId,
        string destinationLedId,
        LedMap targetMap)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationLedId);
        if (string.IsNullOrWhiteSpace(targetMap.Id))
        {
            throw new ArgumentException("The destination map requires a durable identity.", nameof(destinationLedId));
        }

        // Resolve before mutating so the retained unresolved row remains unchanged.
        if (!TryResolve(
                targetMap,
                destinationLedId,
                migrationMap: null,
                sourceMap: targetMap,
                sourceMapId: targetMap.Id,
                out _,
                out var reason))
        {
            // targetMap is passed as both source and target with its own id, so no migration
            // applies and the map-context checks pass. Only the destination's presence and
            // uniqueness in targetMap are tested, and the reason text is the one TryResolve chose.
            throw new ArgumentException(reason, nameof(destinationLedId));
        }

        var result = RemapScope(LedRuleAuthoringStateEditor.Clone(state), entryId, destinationLedId);
        // Found is false only when no scope at any depth holds a row with this Id.
        if (!result.Found)
        {
            throw new KeyNotFoundException("The assignment review entry was not found.");
        }

        return result.State;
    }

    /// <summary>
    /// Returns the very same instance when nothing matches. The recursion relies on this:
    /// ReferenceEquals tells the parent whether a child changed, so only the path to the edited
    /// scope is copied. Only the first scope found depth-first is edited, and every row in it with
    /// that Id is dropped.
    /// </summary>
    public static LedRuleAuthoringState Remove(LedRuleAuthoringState state, string entryId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        if (state.UnresolvedAssignments.Any(item => item.Id == entryId))
        {
            return state with
            {
                UnresolvedAssignments = state.UnresolvedAssignments.Where(item => item.Id != entryId).ToArray()
            };
        }

        foreach (var (key, child) in state.Presentations)
        {
            var removed = Remove(child, entryId);
            if (!ReferenceEquals(removed, child))
            {
                // The copy keeps the untouched children as they are and swaps in only the edited
                // one.
                var presentations = state.Presentations.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                presentations[key] = removed;
                return state with { Presentations = presentations };
            }
        }

        return state;
    }

    /// <summary>
    /// Order matters here. Banks, effect phases and presentations are reconciled first. Only then
    /// are the rows already parked on the incoming state retried against that result. This way, a
    /// retried row that targets an LED a fresh entry already took is caught and parked again. The
    /// resulting list replaces the scope's rows after deduplication.
    /// </summary>
    private static LedRuleAuthoringState ReconcileScope(
        LedRuleAuthoringState state,
        string sourceMapId,
        LedMap? sourceMap,
        LedMap targetMap,
        string targetMapId,
        IReadOnlyDictionary<string, string>? migrationMap,
        string path,
        List<LedUnresolvedAssignment> unresolved,
        ref int resolved)
    {
        var automatic = ReconcileBank(state.Automatic, "automatic", state, sourceMapId, sourceMap, targetMap, migrationMap, path, unresolved, ref resolved);
        var custom = ReconcileBank(state.Custom, "custom", state, sourceMapId, sourceMap, targetMap, migrationMap, path, unresolved, ref resolved);
        // Every effect key is overwritten below; copying first just keeps the ordinal comparer and
        // any other record fields.
        var overrides = state.EffectSettings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var (effectKey, settings) in state.EffectSettings)
        {
            overrides[effectKey] = settings with
            {
                Automatic = ReconcileMode(settings.Automatic, "automatic", effectKey, state, sourceMapId, sourceMap, targetMap, migrationMap, path, unresolved, ref resolved),
                Custom = ReconcileMode(settings.Custom, "custom", effectKey, state, sourceMapId, sourceMap, targetMap, migrationMap, path, unresolved, ref resolved)
            };
        }

        var presentations = new Dictionary<string, LedRuleAuthoringState>(StringComparer.Ordinal);
        foreach (var (presentationKey, child) in state.Presentations)
        {
            // Each presentation collects its own rows, which end up on that child rather than the
            // parent; only the resolved counter is shared. Path example: "rule" + ".presentation:"
            // + "night".
            var childUnresolved = new List<LedUnresolvedAssignment>();
            presentations[presentationKey] = ReconcileScope(
                child,
                sourceMapId,
                sourceMap,
                targetMap,
                targetMapId,
                migrationMap,
                path + ".presentation:" + presentationKey,
                childUnresolved,
                ref resolved);
        }

        // MapId moves to the target even when rows stay parked. Parked rows keep their own
        // SourceMapId, so later retries still know which map they came from.
        var reconciled = state with
        {
            MapId = targetMapId,
            Automatic = automatic,
            Custom = custom,
            EffectSettings = overrides,
            Presentations = presentations
        };
        foreach (var entry in state.UnresolvedAssignments)
        {
            // A row parked for an ambiguous destination is carried over untouched unless the
            // migration map now has the scoped key, e.g. "oldmap:led-7". A bare "led-7" key is not
            // enough here, and retrying without a migration would just hit the same ambiguity.
            if (IsAmbiguousReason(entry.Reason) &&
                (migrationMap is null || !migrationMap.ContainsKey(entry.SourceMapId + ":" + entry.SourceLedId)))
            {
                unresolved.Add(entry);
                continue;
            }

            // sourceMap is null, so TryResolve skips its bare-key migration fallback for parked
            // rows. A row whose SourceMapId differs from the target resolves only through a scoped
            // migration entry. On failure the row keeps its data but takes the newest reason.
            if (!TryResolve(
                    targetMap,
                    entry.SourceLedId,
                    migrationMap,
                    sourceMap: null,
                    sourceMapId: entry.SourceMapId,
                    out var destinationLedId,
                    out var reason))
            {
                unresolved.Add(entry with { Reason = reason });
                continue;
            }

            // Null means the row's effect or phase is gone, or its destination is already used in
            // that bank or phase.
            var withEntry = ApplyRetainedEntry(reconciled, entry, destinationLedId);
            if (withEntry is null)
            {
                unresolved.Add(entry with { Reason = "The destination scope already contains an entry for this identity." });
                continue;
            }

            reconciled = withEntry;
            resolved++;
        }

        // Fresh rows from banks and phases precede retried rows in the list, so when both share an
        // Id the fresh one is kept.
        return reconciled with { UnresolvedAssignments = Deduplicate(unresolved) };
    }

    /// <summary>
    /// These texts must stay identical to the ones TryResolve emits for the two duplicate statuses,
    /// since a parked row carries only its reason text.
    /// </summary>
    private static bool IsAmbiguousReason(string reason) =>
        string.Equals(reason, "The destination identity is ambiguous.", StringComparison.Ordinal) ||
        string.Equals(reason, "The destination hardware address is ambiguous.", StringComparison.Ordinal);

    /// <summary>
    /// Visits each source id once, whether it has an assignment, a coverage intent or both, and
    /// counts it once when resolved. If two ids resolve to one destination, e.g. "a" and "b" both
    /// migrated to "x", whichever is enumerated first takes "x". The other is parked with a
    /// collision reason.
    /// </summary>
    private static LedAuthoringBank ReconcileBank(
        LedAuthoringBank bank,
        string mode,
        LedRuleAuthoringState state,
        string sourceMapId,
        LedMap? sourceMap,
        LedMap targetMap,
        IReadOnlyDictionary<string, string>? migrationMap,
        string path,
        List<LedUnresolvedAssignment> unresolved,
        ref int resolved)
    {
        var assignments = new Dictionary<string, LedColorAssignment>(StringComparer.Ordinal);
        var coverage = new Dictionary<string, LedCoverageIntent>(StringComparer.Ordinal);
        foreach (var sourceLedId in bank.Assignments.Keys.Union(bank.Coverage.Keys, StringComparer.Ordinal))
        {
            if (!TryResolve(targetMap, sourceLedId, migrationMap, sourceMap, sourceMapId, out var destinationLedId, out var reason))
            {
                // Passing the whole bank lets CreateUnresolved copy both the assignment and the
                // coverage of this id into the row, e.g. under scope "rule.automatic".
                unresolved.Add(CreateUnresolved(state, sourceMapId, sourceMap, sourceLedId, path + "." + mode, null, bank.Assignments, bank.Coverage, reason));
                continue;
            }

            if (assignments.ContainsKey(destinationLedId) || coverage.ContainsKey(destinationLedId))
            {
                unresolved.Add(CreateUnresolved(state, sourceMapId, sourceMap, sourceLedId, path + "." + mode, null, bank.Assignments, bank.Coverage, "Multiple source entries resolve to the same destination identity."));
                continue;
            }

            if (bank.Assignments.TryGetValue(sourceLedId, out var assignment))
            {
                assignments[destinationLedId] = assignment;
            }
            if (bank.Coverage.TryGetValue(sourceLedId, out var coverageIntent))
            {
                coverage[destinationLedId] = coverageIntent;
            }
            resolved++;
        }

        return bank with { Assignments = assignments, Coverage = coverage };
    }

    /// <summary>
    /// Each phase is handled separately, so collisions are checked only within one phase. A phase
    /// is kept even when every one of its assignments fails, leaving it with an empty dictionary.
    /// </summary>
    private static LedEffectModeSettings ReconcileMode(
        LedEffectModeSettings mode,
        string modeName,
        string effectKey,
        LedRuleAuthoringState state,
        string sourceMapId,
        LedMap? sourceMap,
        LedMap targetMap,
        IReadOnlyDictionary<string, string>? migrationMap,
        string path,
        List<LedUnresolvedAssignment> unresolved,
        ref int resolved)
    {
        var phases = new List<LedAuthoringPhase>(mode.Phases.Count);
        foreach (var phase in mode.Phases)
        {
            var assignments = new Dictionary<string, LedColorAssignment>(StringComparer.Ordinal);
            foreach (var (sourceLedId, assignment) in phase.Assignments)
            {
                if (!TryResolve(targetMap, sourceLedId, migrationMap, sourceMap, sourceMapId, out var destinationLedId, out var reason))
                {
                    // The single-entry dictionary hands this phase's assignment to the row, and
                    // coverage is null because phases hold none. The Id comes out like
                    // "rule.custom.phase:glow:p1:led-3".
                    unresolved.Add(CreateUnresolved(
                        state,
                        sourceMapId,
                        sourceMap,
                        sourceLedId,
                        path + "." + modeName + ".phase",
                        effectKey,
                        new Dictionary<string, LedColorAssignment> { [sourceLedId] = assignment },
                        null,
                        reason,
                        phase.Id));
                    continue;
                }

                if (assignments.ContainsKey(destinationLedId))
                {
                    unresolved.Add(CreateUnresolved(
                        state,
                        sourceMapId,
                        sourceMap,
                        sourceLedId,
                        path + "." + modeName + ".phase",
                        effectKey,
                        new Dictionary<string, LedColorAssignment> { [sourceLedId] = assignment },
                        null,
                        "Multiple source entries resolve to the same destination identity.",
                        phase.Id));
                    continue;
                }

                assignments[destinationLedId] = assignment;
                resolved++;
            }

            phases.Add(phase with { Assignments = assignments });
        }

        return mode with { Phases = phases };
    }

    /// <summary>
    /// Builds the row Id from scope, effect key, phase id and source id. Nulls render empty, so a
    /// bank row reads "rule.automatic:::led-1". Cluster and group context comes from sourceMap and
    /// stays null when no map is given or the id is not in it.
    /// </summary>
    private static LedUnresolvedAssignment CreateUnresolved(
        LedRuleAuthoringState state,
        string sourceMapId,
        LedMap? sourceMap,
        string sourceLedId,
        string scope,
        string? effectKey,
        IReadOnlyDictionary<string, LedColorAssignment> assignments,
        IReadOnlyDictionary<string, LedCoverageIntent>? coverage,
        string reason,
        string? phaseId = null)
    {
        var context = FindContext(sourceMap, sourceLedId);
        return new LedUnresolvedAssignment
        {
            Id = $"{scope}:{effectKey}:{phaseId}:{sourceLedId}",
            SourceMapId = sourceMapId,
            SourceLedId = sourceLedId,
            SourceClusterId = context.ClusterId,
            SourceClusterName = context.ClusterName,
            SourceGroupId = context.GroupId,
            SourceGroupName = context.GroupName,
            SourceGroupOffset = context.Offset,
            Scope = scope,
            EffectKey = effectKey,
            PhaseId = phaseId,
            Assignment = assignments.TryGetValue(sourceLedId, out var assignment) ? assignment : null,
            Coverage = coverage is not null && coverage.TryGetValue(sourceLedId, out var coverageIntent) ? coverageIntent : null,
            Reason = reason
        };
    }

    /// <summary>
    /// Finds the row's target from its Scope text. A ".phase" suffix means an effect phase, where
    /// ".custom." picks custom mode and anything else picks automatic. A ".custom" suffix means the
    /// custom bank, and anything else means the automatic bank. Returning null instead of throwing
    /// lets each caller decide: ReconcileScope parks the row again and RemapScope throws.
    /// </summary>
    private static LedRuleAuthoringState? ApplyRetainedEntry(
        LedRuleAuthoringState state,
        LedUnresolvedAssignment entry,
        string destinationLedId)
    {
        if (entry.Scope.EndsWith(".phase", StringComparison.Ordinal))
        {
            if (entry.EffectKey is null || entry.PhaseId is null ||
                !state.EffectSettings.TryGetValue(entry.EffectKey, out var effectSettings))
            {
                return null;
            }

            var mode = entry.Scope.Contains(".custom.", StringComparison.Ordinal)
                ? effectSettings.Custom
                : effectSettings.Automatic;
            // The first phase with the row's PhaseId receives the assignment.
            var phaseIndex = mode.Phases.ToList().FindIndex(phase => phase.Id == entry.PhaseId);
            // Phase rows need an Assignment because phases store no coverage.
            if (phaseIndex < 0 ||
                mode.Phases[phaseIndex].Assignments.ContainsKey(destinationLedId) ||
                entry.Assignment is null)
            {
                return null;
            }

            var phaseAssignments = mode.Phases[phaseIndex].Assignments
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            phaseAssignments[destinationLedId] = entry.Assignment;
            var phases = mode.Phases.ToList();
            phases[phaseIndex] = phases[phaseIndex] with { Assignments = phaseAssignments };
            effectSettings = entry.Scope.Contains(".custom.", StringComparison.Ordinal)
                ? effectSettings with { Custom = mode with { Phases = phases } }
                : effectSettings with { Automatic = mode with { Phases = phases } };

            var effectOverrides = state.EffectSettings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            effectOverrides[entry.EffectKey] = effectSettings;
            return state with { EffectSettings = effectOverrides };
        }

        var custom = entry.Scope.EndsWith(".custom", StringComparison.Ordinal);
        var bank = custom ? state.Custom : state.Automatic;
        // A bank destination counts as taken if it has either an assignment or coverage, the same
        // collision rule ReconcileBank applies.
        if (bank.Assignments.ContainsKey(destinationLedId) || bank.Coverage.ContainsKey(destinationLedId))
        {
            return null;
        }

        var assignments = bank.Assignments.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var coverage = bank.Coverage.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Only the parts the row carries are copied into the bank.
        if (entry.Assignment is not null)
        {
            assignments[destinationLedId] = entry.Assignment;
        }
        if (entry.Coverage is { } coverageIntent)
        {
            coverage[destinationLedId] = coverageIntent;
        }

        return custom
            ? state with { Custom = bank with { Assignments = assignments, Coverage = coverage } }
            : state with { Automatic = bank with { Assignments = assignments, Coverage = coverage } };
    }

    /// <summary>
    /// Same depth-first search as Remove. It reports Found explicitly because a successful remap
    /// always builds a new record. Only the first scope holding the Id changes, and every row with
    /// that Id in it is dropped.
    /// </summary>
    private static (bool Found, LedRuleAuthoringState State) RemapScope(LedRuleAuthoringState state, string entryId, string destinationLedId)
    {
        var unresolved = state.UnresolvedAssignments.FirstOrDefault(item => item.Id == entryId);
        if (unresolved is not null)
        {
            var updated = ApplyRetainedEntry(state, unresolved, destinationLedId);
            if (updated is null)
            {
                throw new InvalidOperationException("The destination scope already contains an entry for this identity.");
            }
            return (true, updated with
            {
                UnresolvedAssignments = updated.UnresolvedAssignments.Where(item => item.Id != entryId).ToArray()
            });
        }

        foreach (var (key, child) in state.Presentations)
        {
            var remapped = RemapScope(child, entryId, destinationLedId);
            if (remapped.Found)
            {
                var presentations = state.Presentations.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                presentations[key] = remapped.State;
                return (true, state with { Presentations = presentations });
            }
        }

        return (false, state);
    }

    /// <summary>
    /// Migration lookup tries the scoped key "sourceMapId:sourceLedId" first. It tries the bare
    /// sourceLedId only when a sourceMap with that same Id is supplied. Without a migration hit,
    /// sourceMapId must equal the target's Id, so "old" reconciled onto "new" fails. The candidate
    /// id must then resolve as Resolved in the target map.
    /// </summary>
    private static bool TryResolve(
        LedMap targetMap,
        string sourceLedId,
        IReadOnlyDictionary<string, string>? migrationMap,
        LedMap? sourceMap,
        string sourceMapId,
        out string destinationLedId,
        out string reason)
    {
        // Assigned only to satisfy the out rule; callers read it only when true is returned.
        destinationLedId = null!;
        if (string.IsNullOrWhiteSpace(targetMap.Id))
        {
            reason = "The destination map requires a durable identity.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(sourceLedId))
        {
            reason = "The source LED identity is missing.";
            return false;
        }

        // e.g. sourceMapId "dash" and LED "led-4" give "dash:led-4".
        var scopedSourceLedId = sourceMapId + ":" + sourceLedId;
        string? migratedId = null;
        var hasMigration = migrationMap?.TryGetValue(scopedSourceLedId, out migratedId) ?? false;
        if (!hasMigration && sourceMap is not null && string.Equals(sourceMap.Value.Id, sourceMapId, StringComparison.Ordinal))
        {
            hasMigration = migrationMap?.TryGetValue(sourceLedId, out migratedId) ?? false;
        }

        var sourceContextAvailable = sourceMap is not null &&
            string.Equals(sourceMap.Value.Id, sourceMapId, StringComparison.Ordinal) &&
            LedMapIdentityResolver.Resolve(sourceMap.Value, sourceMapId, sourceLedId).Status == LedIdentityResolutionStatus.Resolved;
        if (!hasMigration && !string.Equals(sourceMapId, targetMap.Id, StringComparison.Ordinal))
        {
            reason = "The original map context is unavailable for this identity.";
            return false;
        }
        if (!hasMigration && sourceMap is not null && !sourceContextAvailable && !string.Equals(sourceMapId, targetMap.Id, StringComparison.Ordinal))
        {
            reason = "The original LED identity is not present in its saved map context.";
            return false;
        }
        // A migrated id is still checked against the target map, so a migration that points to a
        // missing LED fails as not present.
        var candidate = hasMigration ? migratedId! : sourceLedId;
        var resolution = LedMapIdentityResolver.Resolve(targetMap, targetMap.Id, candidate);
        if (resolution.Status == LedIdentityResolutionStatus.Resolved)
        {
            destinationLedId = candidate;
            reason = string.Empty;
            return true;
        }

        // Every status other than the two duplicate kinds reports the identity as absent.
        reason = resolution.Status switch
        {
            LedIdentityResolutionStatus.DuplicateLedIdentity => "The destination identity is ambiguous.",
            LedIdentityResolutionStatus.DuplicateHardwareAddress => "The destination hardware address is ambiguous.",
            _ => "The destination identity is not present in the selected map."
        };
        return false;
    }

    /// <summary>
    /// Linear scan over clusters, groups and ids where the first match wins. The offset is the
    /// zero-based index within that group's LedIds.
    /// </summary>
    private static (string? ClusterId, string? ClusterName, string? GroupId, string? GroupName, int? Offset) FindContext(LedMap? map, string ledId)
    {
        if (map is null)
        {
            return (null, null, null, null, null);
        }

        foreach (var cluster in map.Value.Clusters)
        {
            foreach (var group in cluster.Groups)
            {
                for (var index = 0; index < group.LedIds.Length; index++)
                {
                    if (string.Equals(group.LedIds[index], ledId, StringComparison.Ordinal))
                    {
                        return (cluster.Id, cluster.Name, group.Id, group.Name, index);
                    }
                }
            }
        }

        return (null, null, null, null, null);
    }

    /// <summary>
    /// The key joins SourceMapId and Id, so equal Ids from different source maps both survive.
    /// Within one key, the first entry in order is kept and later ones are dropped along with their
    /// reasons.
    /// </summary>
    private static IReadOnlyList<LedUnresolvedAssignment> Deduplicate(IEnumerable<LedUnresolvedAssignment> entries)
    {
        return entries
            .GroupBy(entry => entry.SourceMapId + ":" + entry.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }
}
