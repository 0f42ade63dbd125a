/*
 * Copies LED color assignments and coverage from groups in one authoring state to the positionally
 * matching groups of another, in two steps. Preview pairs the selected groups by list index and
 * their LEDs by position. It turns each source LED's bank and phase data into match records and
 * sorts the leftovers into unused and incompatible labels. It then replays the matches on a clone
 * of the destination to flag which ones actually change something. Apply later replays only the
 * flagged matches onto a fresh clone, after checking that the destination still has the revision,
 * active effect and mode the preview captured.
 */
using SimOs.Models.Data.Commands.Led;
using SimOs.Core.Led.Profiles.Serialization;
using System.Collections.Immutable;
using System.Text.Json;

namespace SimOs.Core.Led.Profiles.Authoring;

public static class LedAssignmentTransfer
{
    public static LedAssignmentTransferPreview Preview(
        LedRuleAuthoringState source,
        LedMap sourceMap,
        LedRuleAuthoringState destination,
        LedMap destinationMap,
        IReadOnlyList<string> sourceGroupIds,
        IReadOnlyList<string> destinationGroupIds,
        LedAssignmentTransferScope scope = LedAssignmentTransferScope.AllPhases,
        string? phaseId = null,
        IReadOnlySet<string>? destinationTargetLedIds = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(sourceGroupIds);
        ArgumentNullException.ThrowIfNull(destinationGroupIds);
        // Map ids are required because the preview records them and Apply compares the
        // destination's MapId against the recorded one.
        if (string.IsNullOrWhiteSpace(sourceMap.Id) || string.IsNullOrWhiteSpace(destinationMap.Id))
        {
            throw new ArgumentException("Both maps require durable identities.");
        }

        // Each state must carry the id of the map it is paired with, compared ordinally.
        if (!string.Equals(source.MapId, sourceMap.Id, StringComparison.Ordinal))
        { throw new ArgumentException("The source state belongs to a different map.", nameof(source)); }
        if (!string.Equals(destination.MapId, destinationMap.Id, StringComparison.Ordinal))
        { throw new ArgumentException("The destination state belongs to a different map.", nameof(destination)); }
        var sourceMapId = sourceMap.Id!;
        var destinationMapId = destinationMap.Id!;
        // Groups are paired by index: the first source id goes with the first destination id, and
        // so on.
        if (sourceGroupIds.Count != destinationGroupIds.Count)
        {
            throw new ArgumentException("The source and destination group selections must have equal counts.");
        }

        // FindUniqueGroup returns null for an id that matches no group or more than one, so a
        // single unknown or ambiguous id rejects the whole preview.
        var sourceGroups = sourceGroupIds.Select(id => FindUniqueGroup(sourceMap, id)).ToArray();
        var destinationGroups = destinationGroupIds.Select(id => FindUniqueGroup(destinationMap, id)).ToArray();
        if (sourceGroups.Any(group => !group.HasValue) || destinationGroups.Any(group => !group.HasValue))
        {
            throw new ArgumentException("Every selected group must have a unique identity.");
        }

        // Bank entries always read the source's active bank, whatever the scope.
        var sourceBank = LedRuleAuthoringStateEditor.ActiveBank(source);
        var matches = new List<LedAssignmentTransferMatch>();
        var unused = new HashSet<string>(StringComparer.Ordinal);
        var incompatible = new HashSet<string>(StringComparer.Ordinal);
        // Sum of the full LED counts of the destination groups, including positions that no source
        // LED reaches.
        var destinationCount = 0;
        for (var groupIndex = 0; groupIndex < sourceGroups.Length; groupIndex++)
        {
            var sourceGroup = sourceGroups[groupIndex]!.Value;
            var destinationGroup = destinationGroups[groupIndex]!.Value;
            // Only positions below the smaller group size get a destination LED. For example, a
            // 5-LED source group paired with a 3-LED destination group pairs positions 0 to 2.
            // Positions 3 and 4 are recorded as unused, as "g1:4:ledA" and "g1:5:ledB" for a
            // source group with id g1.
            var min = Math.Min(sourceGroup.GroupLedCount, destinationGroup.GroupLedCount);
            destinationCount += destinationGroup.GroupLedCount;
            for (var position = 0; position < sourceGroup.GroupLedCount; position++)
            {
                var sourceLedId = sourceGroup.LedIds.ElementAtOrDefault(position);
                // ElementAtOrDefault yields null when LedIds is shorter than GroupLedCount, and
                // such positions are dropped without any record.
                if (sourceLedId is null) { continue; }
                // This label is used in the unused and incompatible lists: the group id (or the
                // name when the id is null), the 1-based position and the source LED id. Phase
                // entries append ":phase:" and the phase id.
                var sourceEntry = $"{sourceGroup.Id ?? sourceGroup.Name}:{position + 1}:{sourceLedId}";
                var destinationLedId = position < min ? destinationGroup.LedIds.ElementAtOrDefault(position) : null;
                if (destinationLedId is null)
                {
                    unused.Add(sourceEntry);
                    continue;
                }
                // phaseId is checked only here, once a position has a destination LED, so a
                // selection that pairs no LEDs never throws for a missing phase id.
                if (scope == LedAssignmentTransferScope.ThisPhase)
                {
                    if (string.IsNullOrWhiteSpace(phaseId)) { throw new ArgumentException("A phase identifier is required for a phase transfer.", nameof(phaseId)); }
                    AddPhaseEntry(source, destination, sourceLedId, destinationLedId, phaseId, sourceEntry, matches, unused, incompatible);
                    continue;
                }
                // The all-phases scope copies the bank assignment and coverage, then every phase
                // defined under the source's active effect and mode.
                AddBankEntry(source, destination, sourceBank, sourceLedId, destinationLedId, "bank", null, sourceEntry, matches, unused, incompatible);
                AddAllPhaseEntries(source, destination, sourceLedId, destinationLedId, sourceEntry, matches, unused, incompatible);
            }
        }

        var evaluated = new List<LedAssignmentTransferMatch>(matches.Count);
        var skipped = new List<string>();
        // Matches are simulated in order on one cloned state, so a later match for the same
        // destination LED is judged against the result of earlier ones. A match that leaves the
        // state unchanged gets WillChange false and is listed as "ledId:scope:phaseId".
        var previewState = LedRuleAuthoringStateEditor.Clone(destination);
        foreach (var match in matches)
        {
            var before = previewState;
            previewState = ApplyMatch(previewState, match, destinationTargetLedIds);
            var changes = ChangesSemantics(before, previewState, match);
            evaluated.Add(match with { WillChange = changes });
            if (!changes) { skipped.Add($"{match.DestinationLedId}:{match.Scope}:{match.PhaseId}"); }
        }

        return new LedAssignmentTransferPreview
        {
            SourceMapId = sourceMapId,
            DestinationMapId = destinationMapId,
            SourceRevision = source.EditRevision,
            DestinationRevision = destination.EditRevision,
            SourceEffectKey = source.ActiveEffectKey,
            SourceMode = source.ActiveMode,
            DestinationEffectKey = destination.ActiveEffectKey,
            DestinationMode = destination.ActiveMode,
            DestinationPositionCount = destinationCount,
            Matches = Array.AsReadOnly(evaluated.ToArray()),
            UnusedSourceEntries = Array.AsReadOnly(unused.ToArray()),
            IncompatibleEntries = Array.AsReadOnly(incompatible.ToArray()),
            SkippedEntries = Array.AsReadOnly(skipped.ToArray())
        };
    }

    /// <summary>
    /// A preview for another map throws ArgumentException. A change to the destination's revision,
    /// active effect or active mode since the preview throws InvalidOperationException.
    /// </summary>
    public static LedRuleAuthoringState Apply(
        LedRuleAuthoringState destination,
        LedAssignmentTransferPreview preview,
        IReadOnlySet<string>? destinationTargetLedIds = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(preview);
        if (!string.Equals(destination.MapId, preview.DestinationMapId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The preview belongs to a different destination map.", nameof(preview));
        }
        if (destination.EditRevision != preview.DestinationRevision)
        {
            throw new InvalidOperationException("The assignment transfer preview is stale.");
        }
        if (!string.Equals(destination.ActiveEffectKey, preview.DestinationEffectKey, StringComparison.Ordinal)
            || destination.ActiveMode != preview.DestinationMode)
        {
            throw new InvalidOperationException("The assignment transfer preview is stale.");
        }
        var next = LedRuleAuthoringStateEditor.Clone(destination);
        foreach (var match in preview.Matches)
        {
            // Matches flagged false in the preview are skipped, and the rest run in the preview's
            // order, so this run follows the same sequence the simulation judged.
            if (!match.WillChange) { continue; }
            next = ApplyMatch(next, match, destinationTargetLedIds);
        }
        return next;
    }

    /// <summary>
    /// Deep copy by a JSON round trip with the profile serializer options, so the copy shares no
    /// mutable parts with the original and extension data passes through the same serialization.
    /// </summary>
    private static LedColorAssignment CloneAssignment(LedColorAssignment assignment)
    {
        var json = JsonSerializer.Serialize(assignment, LedProfileSerializerOptions.Default);
        return JsonSerializer.Deserialize<LedColorAssignment>(json, LedProfileSerializerOptions.Default)!;
    }

    /// <summary>
    /// Writes one match into a state. An assignment goes into the bank when PhaseId is null and
    /// into that phase otherwise. destinationTargetLedIds only decides the flag passed to the
    /// editor for the destination LED.
    /// </summary>
    private static LedRuleAuthoringState ApplyMatch(
        LedRuleAuthoringState destination,
        LedAssignmentTransferMatch match,
        IReadOnlySet<string>? destinationTargetLedIds)
    {
        if (match.Assignment is not null)
        {
            var destinationWillBeTarget = destinationTargetLedIds?.Contains(match.DestinationLedId) == true;
            var assignment = CloneAssignment(match.Assignment);
            var next = match.PhaseId is null
                ? LedRuleAuthoringStateEditor.SetAssignment(destination, match.DestinationLedId, assignment, destinationWillBeTarget)
                : LedRuleAuthoringStateEditor.SetPhaseAssignment(destination, match.PhaseId, match.DestinationLedId, assignment, destinationWillBeTarget);
            // When an assignment is present, the match's coverage is applied only if it is Exclude
            // and the kind is neither Color nor Black; any other coverage is left as it was.
            if (match.Coverage == LedCoverageIntent.Exclude
                && assignment.Kind is not (LedColorAssignmentKind.Color or LedColorAssignmentKind.Black))
            {
                next = LedRuleAuthoringStateEditor.SetCoverage(next, match.DestinationLedId, LedCoverageIntent.Exclude);
            }
            return next;
        }
        // A coverage-only match sets the coverage as given, and a match with neither an assignment
        // nor coverage leaves the state unchanged.
        return match.Coverage is { } coverage
            ? LedRuleAuthoringStateEditor.SetCoverage(destination, match.DestinationLedId, coverage)
            : destination;
    }

    /// <summary>
    /// Decides whether a match made a visible difference. It first compares the LED's effective
    /// assignment for the match's phase. For phase matches it then checks whether an explicit phase
    /// entry appeared or vanished. Last, it compares the LED's coverage in the active bank.
    /// </summary>
    private static bool ChangesSemantics(
        LedRuleAuthoringState before,
        LedRuleAuthoringState after,
        LedAssignmentTransferMatch match)
    {
        var previousAssignment = LedRuleAuthoringStateEditor.EffectiveAssignment(before, match.DestinationLedId, match.PhaseId);
        var assignment = LedRuleAuthoringStateEditor.EffectiveAssignment(after, match.DestinationLedId, match.PhaseId);
        if (!AssignmentsEqual(previousAssignment, assignment)) { return true; }
        // The presence check catches a phase entry equal to the effective value it replaces: the
        // effective assignment is the same, but the phase now holds its own entry.
        if (match.PhaseId is not null
            && HasPhaseAssignment(before, match.PhaseId, match.DestinationLedId)
            != HasPhaseAssignment(after, match.PhaseId, match.DestinationLedId))
        {
            return true;
        }
        var previousCoverage = GetCoverage(before, match.DestinationLedId);
        var coverage = GetCoverage(after, match.DestinationLedId);
        return previousCoverage != coverage;
    }

    /// <summary>
    /// Compares by value: kind, RGB components, ordinal effect role and deep-equal extension data.
    /// </summary>
    private static bool AssignmentsEqual(LedColorAssignment left, LedColorAssignment right) =>
        left.Kind == right.Kind &&
        ColorsEqual(left.Color, right.Color) &&
        string.Equals(left.EffectRole, right.EffectRole, StringComparison.Ordinal) &&
        ExtensionDataEqual(left.ExtensionData, right.ExtensionData);

    private static bool HasPhaseAssignment(LedRuleAuthoringState state, string phaseId, string ledId)
    {
        var effectKey = state.ActiveEffectKey;
        // Any mode other than Custom reads the Automatic settings. A missing active effect or
        // settings entry counts as no phase assignment.
        return effectKey is not null && state.EffectSettings.TryGetValue(effectKey, out var settings)
            && (state.ActiveMode == LedAuthoringMode.Custom ? settings.Custom : settings.Automatic)
                .Phases.Any(phase => phase.Id == phaseId && phase.Assignments.ContainsKey(ledId));
    }

    /// <summary>
    /// Null means the active bank has no coverage entry for the LED.
    /// </summary>
    private static LedCoverageIntent? GetCoverage(LedRuleAuthoringState state, string ledId) =>
        LedRuleAuthoringStateEditor.ActiveBank(state).Coverage.TryGetValue(ledId, out var coverage) ? coverage : null;

    private static bool ColorsEqual(RgbColor? left, RgbColor? right) =>
        left is null ? right is null : right is not null && left.Value.R == right.Value.R && left.Value.G == right.Value.G && left.Value.B == right.Value.B;

    private static bool ExtensionDataEqual(
        IDictionary<string, JsonElement>? left,
        IDictionary<string, JsonElement>? right)
    {
        // Null and empty extension data count as equal. Otherwise both sides need the same keys,
        // with values that JsonElement.DeepEquals accepts.
        if (left is null || left.Count == 0) { return right is null || right.Count == 0; }
        if (right is null || left.Count != right.Count) { return false; }
        foreach (var (key, value) in left)
        {
            if (!right.TryGetValue(key, out var other) || !JsonElement.DeepEquals(value, other)) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Adds a bank-level match when the source's active bank has an assignment or coverage for the
    /// LED. An incompatible assignment records the entry as incompatible and drops its coverage
    /// too, so nothing from that LED's bank is copied.
    /// </summary>
    private static void AddBankEntry(
        LedRuleAuthoringState source,
        LedRuleAuthoringState destination,
        LedAuthoringBank sourceBank,
        string sourceLedId,
        string destinationLedId,
        string scope,
        string? phaseId,
        string sourceEntry,
        List<LedAssignmentTransferMatch> matches,
        HashSet<string> unused,
        HashSet<string> incompatible)
    {
        var hasAssignment = sourceBank.Assignments.TryGetValue(sourceLedId, out var assignment);
        var hasCoverage = sourceBank.Coverage.TryGetValue(sourceLedId, out var coverage);
        if (!hasAssignment && !hasCoverage) { return; }
        if (assignment is not null && !IsCompatible(source, destination, assignment))
        {
            incompatible.Add(sourceEntry);
            return;
        }
        matches.Add(new LedAssignmentTransferMatch
        {
            SourceLedId = sourceLedId,
            DestinationLedId = destinationLedId,
            Scope = scope,
            PhaseId = phaseId,
            Assignment = assignment is null ? null : CloneAssignment(assignment),
            Coverage = hasCoverage ? coverage : null
        });
    }

    /// <summary>
    /// Single-phase path. The phase must exist in the source under its active effect and mode. If
    /// the two states differ in active effect or mode, the entry is incompatible; if the
    /// destination lacks the phase, it is unused. An LED is recorded only if the source phase
    /// assigns it.
    /// </summary>
    private static void AddPhaseEntry(
        LedRuleAuthoringState source,
        LedRuleAuthoringState destination,
        string sourceLedId,
        string destinationLedId,
        string phaseId,
        string sourceEntry,
        List<LedAssignmentTransferMatch> matches,
        HashSet<string> unused,
        HashSet<string> incompatible)
    {
        if (!TryGetPhase(source, phaseId, out var sourcePhase) || sourcePhase is null) { return; }
        if (!string.Equals(source.ActiveEffectKey, destination.ActiveEffectKey, StringComparison.Ordinal)
            || source.ActiveMode != destination.ActiveMode)
        {
            if (sourcePhase.Assignments.ContainsKey(sourceLedId)) { incompatible.Add(sourceEntry + ":phase:" + phaseId); }
            return;
        }
        if (!TryGetPhase(destination, phaseId, out _))
        {
            if (sourcePhase.Assignments.ContainsKey(sourceLedId)) { unused.Add(sourceEntry + ":phase:" + phaseId); }
            return;
        }
        if (!sourcePhase.Assignments.TryGetValue(sourceLedId, out var assignment)) { return; }
        if (!IsCompatible(source, destination, assignment))
        {
            incompatible.Add(sourceEntry + ":phase:" + phaseId);
            return;
        }
        matches.Add(new LedAssignmentTransferMatch
        {
            SourceLedId = sourceLedId,
            DestinationLedId = destinationLedId,
            Scope = "phase",
            PhaseId = phaseId,
            Assignment = CloneAssignment(assignment)
        });
    }

    /// <summary>
    /// Walks every phase of the source's active effect and mode, looking up both states' settings
    /// with the source's active effect key. If the destination has no settings for that key, or its
    /// active mode differs, each source phase that assigns the LED is listed as incompatible.
    /// Source phases with no destination phase of the same id go to unused.
    /// </summary>
    private static void AddAllPhaseEntries(
        LedRuleAuthoringState source,
        LedRuleAuthoringState destination,
        string sourceLedId,
        string destinationLedId,
        string sourceEntry,
        List<LedAssignmentTransferMatch> matches,
        HashSet<string> unused,
        HashSet<string> incompatible)
    {
        var effectKey = source.ActiveEffectKey;
        if (effectKey is null || !source.EffectSettings.TryGetValue(effectKey, out _)) { return; }
        if (!destination.EffectSettings.TryGetValue(effectKey, out _))
        {
            var sourceMode = source.ActiveMode == LedAuthoringMode.Custom
                ? source.EffectSettings[effectKey].Custom
                : source.EffectSettings[effectKey].Automatic;
            foreach (var phase in sourceMode.Phases)
            {
                if (phase.Assignments.ContainsKey(sourceLedId)) { incompatible.Add(sourceEntry + ":phase:" + phase.Id); }
            }
            return;
        }
        if (source.ActiveMode != destination.ActiveMode)
        {
            var sourceMode = source.ActiveMode == LedAuthoringMode.Custom
                ? source.EffectSettings[effectKey].Custom
                : source.EffectSettings[effectKey].Automatic;
            foreach (var phase in sourceMode.Phases)
            {
                if (phase.Assignments.ContainsKey(sourceLedId)) { incompatible.Add(sourceEntry + ":phase:" + phase.Id); }
            }
            return;
        }
        var sourceSettings = source.ActiveMode == LedAuthoringMode.Custom
            ? source.EffectSettings[effectKey].Custom
            : source.EffectSettings[effectKey].Automatic;
        var destinationSettings = destination.ActiveMode == LedAuthoringMode.Custom
            ? destination.EffectSettings[effectKey].Custom
            : destination.EffectSettings[effectKey].Automatic;
        foreach (var sourcePhase in sourceSettings.Phases)
        {
            var destinationPhase = destinationSettings.Phases.FirstOrDefault(phase => phase.Id == sourcePhase.Id);
            if (destinationPhase is null)
            {
                if (sourcePhase.Assignments.ContainsKey(sourceLedId)) { unused.Add(sourceEntry + ":phase:" + sourcePhase.Id); }
                continue;
            }
            if (!sourcePhase.Assignments.TryGetValue(sourceLedId, out var assignment)) { continue; }
            if (!IsCompatible(source, destination, assignment))
            {
                incompatible.Add(sourceEntry + ":phase:" + sourcePhase.Id);
                continue;
            }
            matches.Add(new LedAssignmentTransferMatch
            {
                SourceLedId = sourceLedId,
                DestinationLedId = destinationLedId,
                Scope = "phase",
                PhaseId = sourcePhase.Id,
                Assignment = CloneAssignment(assignment)
            });
        }
    }

    private static bool IsCompatible(
        LedRuleAuthoringState source,
        LedRuleAuthoringState destination,
        LedColorAssignment assignment)
    {
        // Only EffectColor assignments with an effect role depend on the effect. They pass only
        // when both states have the same active effect key, compared ordinally; every other
        // assignment passes.
        return assignment.Kind != LedColorAssignmentKind.EffectColor
            || string.Equals(source.ActiveEffectKey, destination.ActiveEffectKey, StringComparison.Ordinal)
            || assignment.EffectRole is null;
    }

    /// <summary>
    /// Finds a phase by id in the state's active effect and mode. It returns false when there is no
    /// active effect, no settings entry for it, or no phase with that id.
    /// </summary>
    private static bool TryGetPhase(
        LedRuleAuthoringState state,
        string phaseId,
        out LedAuthoringPhase? phase)
    {
        phase = null;
        var effectKey = state.ActiveEffectKey;
        if (effectKey is null || !state.EffectSettings.TryGetValue(effectKey, out var effect)) { return false; }
        var mode = state.ActiveMode == LedAuthoringMode.Custom ? effect.Custom : effect.Automatic;
        phase = mode.Phases.FirstOrDefault(item => item.Id == phaseId);
        return phase is not null;
    }

    private static LedGroup? FindUniqueGroup(LedMap map, string groupId)
    {
        // A group's identity is its Id, or when Id is null "clusterIndex:groupIndex:Name" with
        // zero-based indices, e.g. "0:2:Rim" for the third group of the first cluster. Take(2) is
        // enough to tell one match from several.
        var matches = map.Clusters
            .SelectMany((cluster, clusterIndex) => cluster.Groups.Select((group, groupIndex) => (cluster, clusterIndex, group, groupIndex)))
            .Where(item => string.Equals(
                item.group.Id ?? $"{item.clusterIndex}:{item.groupIndex}:{item.group.Name}",
                groupId,
                StringComparison.Ordinal))
            .Select(item => item.group)
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
