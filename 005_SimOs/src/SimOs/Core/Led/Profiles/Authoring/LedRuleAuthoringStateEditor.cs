/*
 * Keeps a per-map LED authoring draft as immutable records: every public edit first validates the
 * incoming state, copies only the dictionary or list it changes, and returns a new state built
 * with `with`, so the caller's state is left as it was. Edits land in the bank of the active mode,
 * and phase-level work lands in the active effect's settings, picked by ActiveEffectKey.
 * SetAssignment and SetPhaseAssignment stamp each value they write with the next EditRevision.
 * Validation rejects any stored revision above the state's EditRevision, so the two must advance
 * together. EffectiveAssignment compares these revisions to choose between a phase value and a
 * bank value, and Clone and Validate both walk nested presentation scopes recursively.
 */
using System.Text.Json;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>Small immutable editing operations for a per-map authoring draft.</summary>
public static partial class LedRuleAuthoringStateEditor
{
    /// <summary>Maximum number of custom phases accepted by new or configured effects.</summary>
    public const int MaxNewCustomPhases = 32;

    /// <summary>Minimum defensive phase count for new custom cycles.</summary>
    public const int MinNewCustomPhases = 2;

    /// <summary>Returns a detached deep copy of an authoring scope and its children.</summary>
    public static LedRuleAuthoringState Clone(LedRuleAuthoringState state)
    {
        // Only the root gets a null guard here; CloneScope has no guard of its own for the child
        // presentations it recurses into.
        ArgumentNullException.ThrowIfNull(state);
        return CloneScope(state);
    }

    /// <summary>
    /// Builds the copy with `with`, replacing each dictionary, array and JSON value with a new
    /// instance so the copy shares none of them with the source; child presentations are copied by
    /// recursing into this method.
    /// </summary>
    private static LedRuleAuthoringState CloneScope(LedRuleAuthoringState state) => (state with
    {
        Automatic = CloneBank(state.Automatic),
        Custom = CloneBank(state.Custom),
        EffectSettings = state.EffectSettings.ToDictionary(pair => pair.Key, pair => CloneEffect(pair.Value), StringComparer.Ordinal),
        Layering = state.Layering is null ? null : state.Layering with { ExtensionData = CloneExtensionData(state.Layering.ExtensionData) },
        Presentations = state.Presentations.ToDictionary(pair => pair.Key, pair => CloneScope(pair.Value), StringComparer.Ordinal),
        UnresolvedAssignments = state.UnresolvedAssignments.Select(entry => entry with
        {
            Assignment = entry.Assignment is null ? null : CloneAssignment(entry.Assignment),
            ExtensionData = CloneExtensionData(entry.ExtensionData),
        }).ToArray(),
        ExtensionData = CloneExtensionData(state.ExtensionData),
        RawPayload = state.RawPayload?.Clone(),
    });

    /// <summary>
    /// Coverage values are enum intents, so a new dictionary holding the same values is enough;
    /// assignments get their own copies.
    /// </summary>
    private static LedAuthoringBank CloneBank(LedAuthoringBank bank) => bank with
    {
        Coverage = bank.Coverage.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
        Assignments = bank.Assignments.ToDictionary(pair => pair.Key, pair => CloneAssignment(pair.Value), StringComparer.Ordinal),
        ExtensionData = CloneExtensionData(bank.ExtensionData),
    };

    /// <summary>
    /// Copies the captured effect payload, which is the snapshot RestoreEffect deserializes,
    /// together with both mode settings.
    /// </summary>
    private static LedEffectAuthoringSettings CloneEffect(LedEffectAuthoringSettings effect) => effect with
    {
        EffectPayload = effect.EffectPayload?.Clone(),
        Automatic = CloneMode(effect.Automatic),
        Custom = CloneMode(effect.Custom),
        ExtensionData = CloneExtensionData(effect.ExtensionData),
    };

    /// <summary>
    /// Each phase is rebuilt with its own assignment dictionary and extension data, and the phase
    /// list becomes a new array, so later edits to the copy's phases cannot reach the source.
    /// </summary>
    private static LedEffectModeSettings CloneMode(LedEffectModeSettings mode) => mode with
    {
        PulseFrom = mode.PulseFrom is null ? null : CloneAssignment(mode.PulseFrom),
        Phases = mode.Phases.Select(phase => phase with
        {
            Assignments = phase.Assignments.ToDictionary(pair => pair.Key, pair => CloneAssignment(pair.Value), StringComparer.Ordinal),
            ExtensionData = CloneExtensionData(phase.ExtensionData),
        }).ToArray(),
        ExtensionData = CloneExtensionData(mode.ExtensionData),
    };

    /// <summary>
    /// Only ExtensionData needs a new instance; the `with` expression copies the remaining member
    /// values.
    /// </summary>
    private static LedColorAssignment CloneAssignment(LedColorAssignment assignment) =>
        assignment with { ExtensionData = CloneExtensionData(assignment.ExtensionData) };

    /// <summary>
    /// Null stays null. JsonElement.Clone detaches each value from the JsonDocument that produced
    /// it, so the copy stays readable after that document is disposed.
    /// </summary>
    private static IDictionary<string, JsonElement>? CloneExtensionData(IDictionary<string, JsonElement>? extensionData) =>
        extensionData?.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);

    /// <summary>Validates the durable values and selected-effect shape held by an authoring state.</summary>
    public static IReadOnlyList<string> Validate(LedRuleAuthoringState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Errors are collected rather than thrown, so one call reports every problem found; an
        // empty list means the state can be edited.
        var errors = new List<string>();
        // Validation starts at depth 0 under the path prefix "rule", and nested scopes extend it,
        // for example rule.abc.custom for presentation abc.
        ValidateScope(state, "rule", errors, depth: 0);
        return errors;
    }

    /// <summary>Checks whether an authoring state was produced for the requested durable map.</summary>
    public static bool IsApplicableToMap(LedRuleAuthoringState state, string mapId) =>
        !string.IsNullOrWhiteSpace(mapId) && string.Equals(state.MapId, mapId, StringComparison.Ordinal) && Validate(state).Count == 0;

    /// <summary>Gets the visible editor bank for the selected mode.</summary>
    public static LedAuthoringBank ActiveBank(LedRuleAuthoringState state) =>
        state.ActiveMode == LedAuthoringMode.Custom ? state.Custom : state.Automatic;

    /// <summary>Resolves whether a target is included before the rule's selected coverage intent is applied.</summary>
    public static bool IsIncluded(LedRuleAuthoringState state, string ledId, bool includedByTarget)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(ledId);
        // Delegates to the bank-level overload, where an explicit coverage entry overrides the
        // target's default inclusion.
        return IsIncluded(ActiveBank(state), ledId, includedByTarget);
    }

    /// <summary>Converts a validated picked color into a durable assignment; black becomes a transparent assignment, not a delete command.</summary>
    public static LedColorAssignment FromPickedColor(RgbColor color) =>
        color.R == 0 && color.G == 0 && color.B == 0 ? new LedColorAssignment { Kind = LedColorAssignmentKind.Transparent } : new LedColorAssignment { Kind = LedColorAssignmentKind.Color, Color = color };

    /// <summary>Resolves a displayed assignment without mutating authoring state.</summary>
    public static LedColorAssignment EffectiveAssignment(LedRuleAuthoringState state, string ledId, string? phaseId = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(ledId);
        // Only the active mode's bank is consulted; values in the other mode's bank never show
        // here.
        var bank = ActiveBank(state);
        // exact is this LED's bank value, or null when the bank holds none.
        var exact = bank.Assignments.TryGetValue(ledId, out var value) ? value : null;
        // A phase value is considered only when a phase is asked for and the active effect has
        // stored settings; otherwise the bank value alone decides.
        if (phaseId is not null && state.ActiveEffectKey is not null && state.EffectSettings.TryGetValue(state.ActiveEffectKey, out var effect))
        {
            var mode = state.ActiveMode == LedAuthoringMode.Custom ? effect.Custom : effect.Automatic;
            // Phases are matched by exact id, and an unknown phaseId falls back to the bank value.
            var phase = mode.Phases.FirstOrDefault(p => p.Id == phaseId);
            // The newer edit wins by revision, and a tie goes to the phase: with a bank value at
            // revision 3, a phase value at revision 5 or 3 is returned, but one at revision 2 is
            // hidden by the bank value.
            if (phase is not null
                && phase.Assignments.TryGetValue(ledId, out var phaseAssignment)
                && (exact is null || phaseAssignment.Revision >= exact.Revision))
                return phaseAssignment;
        }

        // With neither value, the LED shows the effect's own color as an EffectColor assignment
        // that is created here and not stored.
        return exact ?? new LedColorAssignment { Kind = LedColorAssignmentKind.EffectColor };
    }

    /// <summary>Selects the durable effect identity without deleting any staged settings.</summary>
    public static LedRuleAuthoringState SwitchEffect(LedRuleAuthoringState state, string effectKey)
    {
        // Like every editing method, refuses a state that fails Validate before changing anything.
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(effectKey);
        // The key need not exist in EffectSettings yet; settings captured for other effects stay
        // in the dictionary, so switching back finds them again.
        return state with { ActiveEffectKey = effectKey };
    }

    /// <summary>Captures the currently presented effect so leaving it preserves its shared settings.</summary>
    public static LedRuleAuthoringState CaptureEffect(LedRuleAuthoringState state, string effectKey, ILedEffect effect)
    {
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(effectKey);
        ArgumentNullException.ThrowIfNull(effect);
        // Serializing through the declared type ILedEffect with the profile options produces the
        // shape RestoreEffect reads back with those same options.
        var snapshot = JsonSerializer.SerializeToElement<ILedEffect>(effect, LedProfileSerializerOptions.Default);
        // A fresh dictionary is built so the caller's state keeps its own EffectSettings.
        var effects = state.EffectSettings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        effects.TryGetValue(effectKey, out var current);
        // An existing entry keeps its Automatic and Custom settings and only its payload is
        // replaced; a first capture starts from default settings.
        effects[effectKey] = (current ?? new LedEffectAuthoringSettings()) with { EffectPayload = snapshot.Clone() };
        return state with { EffectSettings = effects };
    }

    /// <summary>Materializes an exactly matched future effect from a captured policy snapshot.</summary>
    public static ILedEffect? RestoreEffect(LedRuleAuthoringState state, string effectKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(effectKey);
        // Returns null when the key was never captured or its settings carry no payload.
        if (!(state.EffectSettings.TryGetValue(effectKey, out var settings) && settings.EffectPayload is { } payload))
            return null;

        // The payload is read back from its raw JSON with the same options CaptureEffect used; the
        // result is null if the payload holds JSON null.
        return JsonSerializer.Deserialize<ILedEffect>(payload.GetRawText(), LedProfileSerializerOptions.Default);
    }

    /// <summary>Switches only the visible authoring bank.</summary>
    public static LedRuleAuthoringState SwitchMode(LedRuleAuthoringState state, LedAuthoringMode mode)
    {
        EnsureEditable(state);
        // Enum.IsDefined rejects numeric values cast to the enum that match no named member.
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        // Both banks stay in the state; only the bank that later edits and lookups use changes.
        return state with { ActiveMode = mode };
    }

    /// <summary>Stages a durable layering intent while preserving captured custom content.</summary>
    public static LedRuleAuthoringState SetLayering(LedRuleAuthoringState state, LedRuleLayeringMode mode, int mixPercent)
    {
        EnsureEditable(state);
        // The mix is a percentage from 0 to 100 inclusive; an undefined mode and an out-of-range
        // percentage are both reported under mixPercent.
        if (!Enum.IsDefined(mode) || mixPercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(mixPercent));
        // Existing layering keeps its other members, including extension data; a state without
        // layering starts from a default LedRuleLayeringState.
        return state with { Layering = (state.Layering ?? new LedRuleLayeringState()) with { Mode = mode, MixPercent = mixPercent } };
    }

    /// <summary>Stages a detached child scope for an activated-device presentation.</summary>
    public static LedRuleAuthoringState SetPresentation(LedRuleAuthoringState state, string presentationId, LedRuleAuthoringState presentation)
    {
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(presentationId);
        // The child must pass validation too, because the owner's Validate recurses into it and
        // would otherwise reject the whole rule.
        EnsureEditable(presentation);
        // Validate requires each child scope to share its owner's MapId, so a mismatch is refused
        // here before it can be stored.
        if (!string.Equals(state.MapId, presentation.MapId, StringComparison.Ordinal))
            throw new ArgumentException("The presentation map identifier differs from its owner.", nameof(presentation));

        var presentations = state.Presentations.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Storing a clone means the staged child shares no dictionaries or JSON values with the
        // argument; an entry already under the same id is replaced.
        presentations[presentationId] = Clone(presentation);
        return state with { Presentations = presentations };
    }

    /// <summary>Sets an explicit coverage intent for the selected mode.</summary>
    public static LedRuleAuthoringState SetCoverage(LedRuleAuthoringState state, string ledId, LedCoverageIntent intent)
    {
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(ledId);
        if (!Enum.IsDefined(intent))
            throw new ArgumentOutOfRangeException(nameof(intent));

        var bank = ActiveBank(state);
        var coverage = bank.Coverage.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Only the active mode's bank changes, and any earlier intent for this LED is overwritten.
        coverage[ledId] = intent;
        return ReplaceActiveBank(state, bank with { Coverage = coverage });
    }

    /// <summary>Removes selected-mode coverage without touching values or the other mode.</summary>
    public static LedRuleAuthoringState ClearCoverage(LedRuleAuthoringState state, string ledId)
    {
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(ledId);
        var bank = ActiveBank(state);
        var coverage = bank.Coverage.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Without an entry, IsIncluded falls back to the target's default inclusion; removing an
        // absent key changes nothing.
        coverage.Remove(ledId);
        return ReplaceActiveBank(state, bank with { Coverage = coverage });
    }

    /// <summary>Stages a value for a currently included member without changing unrelated members.</summary>
    public static LedRuleAuthoringState SetAssignment(LedRuleAuthoringState state, string ledId, LedColorAssignment assignment, bool includedByTarget)
    {
        EnsureEditable(state);
        // Checks the id, and that the assignment's kind, color and effect role agree, before
        // anything changes.
        ValidateNewAssignment(ledId, assignment);

        var bank = ActiveBank(state);
        // An LED that is not currently included accepts only the kinds that add coverage, Color or
        // Black; any other kind, such as Transparent, returns the same state instance unchanged.
        if (!IsIncluded(bank, ledId, includedByTarget) && !AddsCoverage(assignment.Kind))
            return state;

        // checked makes an EditRevision of long.MaxValue throw instead of wrapping. At
        // EditRevision 4, the new value is stamped 5 and the state's EditRevision becomes 5, which
        // keeps the stored revision within the bound Validate enforces.
        var revision = checked(state.EditRevision + 1);
        var assignments = bank.Assignments.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The incoming assignment's own Revision is discarded and replaced by the new one.
        assignments[ledId] = assignment with { Revision = revision };
        bank = bank with { Assignments = assignments };
        // An LED that was not included but received a coverage-adding kind gets an explicit
        // Include, so the value takes effect even against an Exclude entry or a target that leaves
        // the LED out.
        if (AddsCoverage(assignment.Kind) && !IsIncluded(bank, ledId, includedByTarget))
        {
            var coverage = bank.Coverage.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            coverage[ledId] = LedCoverageIntent.Include;
            bank = bank with { Coverage = coverage };
        }

        return ReplaceActiveBank(state with { EditRevision = revision }, bank);
    }

    /// <summary>Stages a phase-specific value only when the active effect has an exact phase identity.</summary>
    public static LedRuleAuthoringState SetPhaseAssignment(LedRuleAuthoringState state, string phaseId, string ledId, LedColorAssignment assignment, bool includedByTarget)
    {
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(phaseId);
        ValidateNewAssignment(ledId, assignment);

        var bank = ActiveBank(state);
        // Applies the same inclusion gate as SetAssignment, judged on the bank as it stands before
        // this edit.
        if (!IsIncluded(bank, ledId, includedByTarget) && !AddsCoverage(assignment.Kind))
            return state;

        // Phase values live in the active effect's settings for the active mode; without an active
        // key, or without a stored entry for it, there is nowhere to write, so the call fails
        // rather than creating settings.
        var activeKey = state.ActiveEffectKey ?? throw new InvalidOperationException("No active effect is selected.");
        if (!state.EffectSettings.TryGetValue(activeKey, out var effect))
            throw new InvalidOperationException("The active effect has no phase settings.");
        var mode = state.ActiveMode == LedAuthoringMode.Custom ? effect.Custom : effect.Automatic;
        // Phase ids are matched exactly, and an unknown id is refused rather than added.
        var index = mode.Phases.ToList().FindIndex(phase => phase.Id == phaseId);
        if (index < 0)
            throw new ArgumentException("The phase identifier is unknown.", nameof(phaseId));

        // The phase value takes the next EditRevision from the same counter SetAssignment uses, so
        // EffectiveAssignment can compare phase and bank values by recency.
        var revision = checked(state.EditRevision + 1);
        var phases = mode.Phases.ToList();
        var assignments = phases[index].Assignments.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        assignments[ledId] = assignment with { Revision = revision };
        phases[index] = phases[index] with { Assignments = assignments };
        mode = mode with { Phases = phases };
        // Only the active mode of this effect is replaced; the other mode keeps its phases.
        effect = state.ActiveMode == LedAuthoringMode.Custom ? effect with { Custom = mode } : effect with { Automatic = mode };
        var effects = state.EffectSettings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        effects[activeKey] = effect;
        // The revision is committed before SetCoverage runs, because SetCoverage validates the
        // state again and would reject a phase assignment whose revision was above EditRevision.
        state = state with { EffectSettings = effects, EditRevision = revision };
        // bank is still the bank from before this edit, and this edit has not changed its
        // coverage; SetCoverage writes Include into the active bank.
        return AddsCoverage(assignment.Kind) && !IsIncluded(bank, ledId, includedByTarget)
            ? SetCoverage(state, ledId, LedCoverageIntent.Include)
            : state;
    }

    /// <summary>Duplicates an existing custom phase's full color bank with a new stable identity.</summary>
    public static LedRuleAuthoringState CopyCustomPhase(LedRuleAuthoringState state, string phaseId)
    {
        EnsureEditable(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(phaseId);
        var activeKey = state.ActiveEffectKey ?? throw new InvalidOperationException("No active effect is selected.");
        if (!state.EffectSettings.TryGetValue(activeKey, out var effect))
            throw new InvalidOperationException("The active effect has no phase settings.");

        // Copying always works on the Custom mode's phases, whatever mode is active.
        var phases = effect.Custom.Phases.ToList();
        var sourceIndex = phases.FindIndex(phase => phase.Id == phaseId);
        if (sourceIndex < 0)
            throw new ArgumentException("The phase identifier is unknown.", nameof(phaseId));
        // The limit applies to the count before copying, so a list of 32 phases cannot grow to 33.
        if (phases.Count >= MaxNewCustomPhases)
            throw new InvalidOperationException("The custom phase limit has been reached.");

        // The duplicate comes from a serializer round trip, so it shares no instances with its
        // source, and it gets a fresh version 7 GUID as its id.
        var duplicate = ClonePhase(phases[sourceIndex]) with { Id = Guid.CreateVersion7().ToString() };
        // The copy goes right after its source: copying B in [A, B, C] gives [A, B, copy, C].
        phases.Insert(sourceIndex + 1, duplicate);
        effect = effect with { Custom = effect.Custom with { Phases = phases } };
        var effects = state.EffectSettings.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        effects[activeKey] = effect;
        // Copied assignments keep their original revisions, which still lie within the unchanged
        // EditRevision.
        return state with { EffectSettings = effects };
    }

    /// <summary>Moves a custom phase while preserving its unoverridden shared-duration choices.</summary>
    public static LedRuleAuthoringState MoveCustomPhase(LedRuleAuthoringState state, string phaseId, int destinationIndex)
    {
        EnsureEditable(state);
        // A missing settings entry for the active key yields default settings, which
        // ReplaceActiveEffect then stores under that key.
        var effect = GetActiveEffect(state);
        var phases = effect.Custom.Phases.ToList();
        var sourceIndex = phases.FindIndex(phase => phase.Id == phaseId);
        // destinationIndex is a position in the resulting list and must be below the current
        // count; an unknown phase id is also reported under this parameter name.
        if (sourceIndex < 0 || destinationIndex < 0 || destinationIndex >= phases.Count)
            throw new ArgumentOutOfRangeException(nameof(destinationIndex));

        var phase = phases[sourceIndex];
        // Remove and then insert: moving A to index 2 in [A, B, C] gives [B, C] and then [B, C,
        // A]. A phase's override moves with it, and phases without one keep using
        // SharedDurationMs.
        phases.RemoveAt(sourceIndex);
        phases.Insert(destinationIndex, phase);
        return ReplaceActiveEffect(state, effect with { Custom = effect.Custom with { Phases = phases } });
    }

    /// <summary>Removes a phase only when the exact-identity contract still has at least two custom phases.</summary>
    public static LedRuleAuthoringState RemoveCustomPhase(LedRuleAuthoringState state, string phaseId)
    {
        EnsureEditable(state);
        var effect = GetActiveEffect(state);
        var phases = effect.Custom.Phases.ToList();
        // Exactly one phase must match and more than two must exist: removing B from [A, B, C]
        // leaves [A, C], and any further removal is refused.
        if (phases.Count <= 2 || phases.RemoveAll(phase => phase.Id == phaseId) != 1)
            throw new InvalidOperationException("The custom phase cannot be removed.");

        return ReplaceActiveEffect(state, effect with { Custom = effect.Custom with { Phases = phases } });
    }

    /// <summary>Replaces the selected mode's effect content without touching its opposite bank.</summary>
    public static LedRuleAuthoringState SetActiveModeSettings(LedRuleAuthoringState state, LedEffectModeSettings settings)
    {
        EnsureEditable(state);
        ArgumentNullException.ThrowIfNull(settings);
        var errors = new List<string>();
        // The candidate is checked against the current EditRevision, so it cannot carry revisions
        // newer than the state, and its phase variants are checked against the active effect key.
        ValidateMode(settings, "mode", state.ActiveMode == LedAuthoringMode.Custom, state.EditRevision, errors, state.ActiveEffectKey);
        if (errors.Count > 0)
            throw new ArgumentException(string.Join(" ", errors), nameof(settings));

        // GetActiveEffect throws when no effect is active and supplies default settings when none
        // are stored.
        var effect = GetActiveEffect(state);
        // A clone is stored, so the state shares no collections with the settings object the
        // caller passed.
        effect = state.ActiveMode == LedAuthoringMode.Custom
            ? effect with { Custom = CloneMode(settings) }
            : effect with { Automatic = CloneMode(settings) };
        return ReplaceActiveEffect(state, effect);
    }

    /// <summary>Computes an arithmetic custom cycle length, rejecting absent or non-positive durations.</summary>
    public static long CycleDurationMs(LedEffectModeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        long total = 0;
        foreach (var phase in settings.Phases)
        {
            // A phase's own override wins, then the mode's shared duration; with neither, the
            // duration is undefined and the method throws.
            var duration = phase.DurationOverrideMs ?? settings.SharedDurationMs ?? throw new InvalidOperationException("A phase duration is missing.");
            if (duration <= 0)
                throw new InvalidOperationException("A phase duration must be positive.");
            // checked turns a sum beyond long.MaxValue into an OverflowException. A shared
            // duration of 500 with overrides null, 200 and null gives 500 + 200 + 500 = 1200.
            total = checked(total + duration);
        }
        // An empty phase list gives 0.
        return total;
    }

    /// <summary>
    /// Reports problems as messages prefixed with the dotted path of the scope, and recurses
    /// through presentations.
    /// </summary>
    private static void ValidateScope(LedRuleAuthoringState state, string path, List<string> errors, int depth)
    {
        if (state is null)
        {
            errors.Add($"{path}: authoring state is missing.");
            return;
        }
        // A state that carries RawPayload gets one error and no further checks, so EnsureEditable
        // never lets it be edited.
        if (state.RawPayload is not null)
        {
            errors.Add($"{path}: unsupported or malformed authoring payload.");
            return;
        }
        // Depth counts presentation levels from the root at 0; a scope at depth 17 or deeper is
        // rejected, which also bounds this recursion.
        if (depth > 16)
        {
            errors.Add($"{path}: presentation nesting exceeds the supported depth.");
            return;
        }

        if (state.Version != 1)
            errors.Add($"{path}: unsupported authoring version {state.Version}.");
        if (string.IsNullOrWhiteSpace(state.MapId))
            errors.Add($"{path}: durable map identifier is missing.");
        // EditRevision must not be negative; with the per-assignment checks, this keeps every
        // stored revision between 0 and EditRevision.
        if (!Enum.IsDefined(state.ActiveMode) || state.EditRevision < 0)
            errors.Add($"{path}: mode or edit revision is invalid.");
        if (state.Layering is { } layering && (!Enum.IsDefined(layering.Mode) || layering.MixPercent is < 0 or > 100))
            errors.Add($"{path}: layering is invalid.");

        // Each unresolved entry needs a non-blank id that is unique in this scope under ordinal
        // comparison, a source map, a scope, and an assignment or a coverage value.
        var unresolvedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in state.UnresolvedAssignments)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.Id) || !unresolvedIds.Add(entry.Id) || string.IsNullOrWhiteSpace(entry.SourceMapId)
                || string.IsNullOrWhiteSpace(entry.Scope) || (entry.Assignment is null && entry.Coverage is null))
                errors.Add($"{path}: unresolved assignment entry is invalid.");
        }

        // Both banks are checked whatever the active mode is.
        ValidateBank(state.Automatic, $"{path}.automatic", state.EditRevision, errors);
        ValidateBank(state.Custom, $"{path}.custom", state.EditRevision, errors);
        if (state.EffectSettings is null)
            errors.Add($"{path}: effect settings are missing.");
        else
        {
            foreach (var (effectKey, settings) in state.EffectSettings)
            {
                if (string.IsNullOrWhiteSpace(effectKey))
                    errors.Add($"{path}: effect key is missing.");
                if (settings is null)
                {
                    errors.Add($"{path}.{effectKey}: effect settings are missing.");
                    continue;
                }

                // Each effect's modes are checked with that effect's key, so phase variants are
                // matched against it.
                ValidateMode(settings.Automatic, $"{path}.{effectKey}.automatic", false, state.EditRevision, errors, effectKey);
                ValidateMode(settings.Custom, $"{path}.{effectKey}.custom", true, state.EditRevision, errors, effectKey);
            }
        }

        // Without a presentation dictionary there is nothing to recurse into, so checking of this
        // scope ends here.
        if (state.Presentations is null)
        {
            errors.Add($"{path}: presentations are missing.");
            return;
        }
        foreach (var (presentationId, child) in state.Presentations)
        {
            if (string.IsNullOrWhiteSpace(presentationId))
                errors.Add($"{path}: presentation identifier is missing.");
            // The child's errors go into the same list, one level deeper.
            ValidateScope(child, $"{path}.{presentationId}", errors, depth + 1);
            // A child whose MapId differs from its owner's is an error, which SetPresentation
            // refuses up front.
            if (child is not null && !string.Equals(child.MapId, state.MapId, StringComparison.Ordinal))
                errors.Add($"{path}.{presentationId}: map identifier differs from the owning rule.");
        }
    }

    private static void ValidateBank(LedAuthoringBank bank, string path, long editRevision, List<string> errors)
    {
        // A bank missing itself or either dictionary gets one error, and its entries are not
        // inspected.
        if (bank is null || bank.Coverage is null || bank.Assignments is null)
        {
            errors.Add($"{path}: bank or entries are missing.");
            return;
        }
        foreach (var (ledId, intent) in bank.Coverage)
        {
            // Each coverage key must be non-blank and each intent a defined enum value.
            if (string.IsNullOrWhiteSpace(ledId) || !Enum.IsDefined(intent))
                errors.Add($"{path}: coverage entry is invalid.");
        }
        ValidateAssignments(bank.Assignments, path, editRevision, errors);
    }

    /// <summary>
    /// Checks one mode's settings: the pulse start and every phase assignment, unique phase ids,
    /// variants known to the effect, and positive durations.
    /// </summary>
    private static void ValidateMode(LedEffectModeSettings settings, string path, bool custom, long editRevision, List<string> errors, string? effectKey)
    {
        if (settings is null || settings.Phases is null)
        {
            errors.Add($"{path}: mode settings are missing.");
            return;
        }
        // The pulse start obeys the same validity and revision bounds as stored assignments.
        if (settings.PulseFrom is { } pulseFrom && (!IsValidAssignment(pulseFrom) || pulseFrom.Revision < 0 || pulseFrom.Revision > editRevision))
            errors.Add($"{path}: pulse start assignment is invalid.");
        // A null shared duration passes here; only CycleDurationMs fails on it, and only for a
        // phase without an override.
        if (settings.SharedDurationMs is <= 0)
            errors.Add($"{path}: shared duration must be positive.");

        var phaseIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var phase in settings.Phases)
        {
            // Phase ids must be unique within the mode and null overrides are allowed; an invalid
            // phase is reported once and its assignments are skipped.
            if (phase is null || string.IsNullOrWhiteSpace(phase.Id) || !phaseIds.Add(phase.Id)
                || (effectKey is not null && !IsKnownVariant(effectKey, phase.GeneratedVariant))
                || phase.DurationOverrideMs is <= 0)
            {
                errors.Add($"{path}: phase is invalid.");
                continue;
            }
            ValidateAssignments(phase.Assignments, $"{path}.{phase.Id}", editRevision, errors);
        }
    }

    private static bool IsKnownVariant(string effectKey, string variant)
    {
        // Effect keys are matched without regard to case, but variant names must match exactly;
        // any other effect key accepts every variant.
        if (string.Equals(effectKey, "Pulse", StringComparison.OrdinalIgnoreCase))
            return variant is "Transparent" or "Base" or "Peak";
        if (string.Equals(effectKey, "AlternatingPair", StringComparison.OrdinalIgnoreCase))
            return variant is "A" or "B";
        return true;
    }

    private static void ValidateAssignments(IReadOnlyDictionary<string, LedColorAssignment> assignments, string path, long editRevision, List<string> errors)
    {
        foreach (var (ledId, assignment) in assignments)
        {
            // Each LED id must be non-blank and each assignment valid, with a revision between 0
            // and the owner's EditRevision: at EditRevision 5, a revision of 6 is an error.
            if (string.IsNullOrWhiteSpace(ledId) || !IsValidAssignment(assignment) || assignment.Revision < 0 || assignment.Revision > editRevision)
                errors.Add($"{path}: assignment is invalid.");
        }
    }

    /// <summary>
    /// A Color kind must carry a color and every other kind must not, and only EffectColor may name
    /// an effect role; Transparent with a color, or Color without one, is invalid.
    /// </summary>
    private static bool IsValidAssignment(LedColorAssignment? assignment) =>
        assignment is not null
        && Enum.IsDefined(assignment.Kind)
        && (assignment.Kind == LedColorAssignmentKind.Color) == assignment.Color.HasValue
        && (assignment.Kind == LedColorAssignmentKind.EffectColor || assignment.EffectRole is null);

    private static void ValidateNewAssignment(string ledId, LedColorAssignment assignment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ledId);
        ArgumentNullException.ThrowIfNull(assignment);
        if (!IsValidAssignment(assignment))
            throw new ArgumentException("The color assignment is invalid.", nameof(assignment));
    }

    /// <summary>
    /// An explicit coverage entry decides alone, with Include giving true and any other intent
    /// false whatever the target says; without an entry, the target's default applies.
    /// </summary>
    private static bool IsIncluded(LedAuthoringBank bank, string ledId, bool includedByTarget) =>
        !bank.Coverage.TryGetValue(ledId, out var intent) ? includedByTarget : intent == LedCoverageIntent.Include;

    /// <summary>
    /// These kinds can pull an LED that is not included into coverage when assigned; others, such
    /// as Transparent and EffectColor, cannot.
    /// </summary>
    private static bool AddsCoverage(LedColorAssignmentKind kind) =>
        kind == LedColorAssignmentKind.Color || kind == LedColorAssignmentKind.Black;

    /// <summary>
    /// Writes to the same bank ActiveBank reads, so lookups and edits always agree on the mode.
    /// </summary>
    private static LedRuleAuthoringState ReplaceActiveBank(LedRuleAuthoringState state, LedAuthoringBank bank) =>
        state.ActiveMode == LedAuthoringMode.Custom ? state with { Custom = bank } : state with { Automatic = bank };

    /// <summary>
    /// Copies through a JSON round trip with the profile options, so the copy holds what those
    /// options write for a phase.
    /// </summary>
    private static LedAuthoringPhase ClonePhase(LedAuthoringPhase phase) =>
        JsonSerializer.Deserialize<LedAuthoringPhase>(JsonSerializer.Serialize(phase, LedProfileSerializerOptions.Default), LedProfileSerializerOptions.Default)!;

    private static LedEffectAuthoringSettings GetActiveEffect(LedRuleAuthoringState state)
    {
        var activeKey = state.ActiveEffectKey ?? throw new InvalidOperationException("No active effect is selected.");
        // A missing entry yields fresh default settings instead of an error, so moves and mode
        // replacement create the entry when they write it back.
        return state.EffectSettings.TryGetValue(activeKey, out var effect) ? effect : new LedEffectAuthoringSettings();
    }

    private static LedRuleAuthoringState ReplaceActiveEffect(LedRuleAuthoringState state, LedEffectAuthoringSettings effect)
    {
        var activeKey = state.ActiveEffectKey ?? throw new InvalidOperationException("No active effect is selected.");
        // A new dictionary leaves the input state's EffectSettings as they were, and the active
        // key's entry is added or replaced.
        var effects = state.EffectSettings.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        effects[activeKey] = effect;
        return state with { EffectSettings = effects };
    }

    private static void EnsureEditable(LedRuleAuthoringState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Runs the full recursive Validate, so every edit walks the whole state, presentations
        // included; any single error blocks the edit, and all messages are joined into the
        // exception text.
        var errors = Validate(state);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", errors));
    }
}
