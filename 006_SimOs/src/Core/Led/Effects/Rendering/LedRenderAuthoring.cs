/*
 * Holds per-LED authoring data for one render, indexed by logical LED: inclusion, unresolved and
 * transparent flags, precomputed color assignments and LED ids, plus the rule authoring state. The
 * constructor picks the active effect's settings for the active mode (Custom, else Automatic).
 * From them it derives the phase list, the cycle length and PulseFrom. Renderers query it by
 * logical index, and an out-of-range index always reads as absent or false. TryResolveColor lays
 * an authored assignment over a renderer's generated color and decides whether the LED is written
 * at all.
 */
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

/// <summary>
/// DurationMs already holds the shared duration when the phase has no override of its own.
/// </summary>
public readonly record struct LedRenderPhase(
    string Id,
    int DurationMs,
    string? GeneratedVariant);

public sealed class LedRenderAuthoring
{
    private readonly bool[] _included;
    private readonly bool[] _unresolved;
    private readonly bool[] _transparent;
    private readonly LedColorAssignment?[] _assignments;
    private readonly string?[] _ledIds;
    private readonly LedRuleAuthoringState _state;

    public IReadOnlyList<LedRenderPhase> Phases { get; } = Array.Empty<LedRenderPhase>();

    /// <summary>
    /// The arrays are stored as given, not copied, and are indexed by logical LED index.
    /// </summary>
    internal LedRenderAuthoring(
        bool[] included,
        bool[] unresolved,
        bool[] transparent,
        LedColorAssignment?[] assignments,
        string?[] ledIds,
        LedRuleAuthoringState state)
    {
        _included = included;
        _unresolved = unresolved;
        _transparent = transparent;
        _assignments = assignments;
        _ledIds = ledIds;
        _state = state;
        ActiveEffectKey = state.ActiveEffectKey;
        ActiveMode = state.ActiveMode;
        // Without an active effect key or settings for it, Phases stays empty, CycleDurationMs
        // stays 0 and PulseFrom stays null.
        if (ActiveEffectKey is not null &&
            state.EffectSettings.TryGetValue(ActiveEffectKey, out var settings))
        {
            var modeSettings = ActiveMode == LedAuthoringMode.Custom
                ? settings.Custom
                : settings.Automatic;
            PulseFrom = modeSettings.PulseFrom;
            var phases = new LedRenderPhase[modeSettings.Phases.Count];
            for (var i = 0; i < phases.Length; i++)
            {
                var phase = modeSettings.Phases[i];
                // A phase override wins over the shared duration. For example, an override of null
                // with a shared 500 gives 500, while an override of 200 gives 200.
                phases[i] = new LedRenderPhase(
                    phase.Id,
                    phase.DurationOverrideMs ?? modeSettings.SharedDurationMs!.Value,
                    phase.GeneratedVariant);
            }

            Phases = Array.AsReadOnly(phases);
            // An empty phase list gives a zero-length cycle. Otherwise the editor computes the
            // length from the mode settings.
            CycleDurationMs = phases.Length == 0
                ? 0
                : LedRuleAuthoringStateEditor.CycleDurationMs(modeSettings);
        }
    }

    /// <summary>
    /// Builds unresolved and transparent arrays that are all false and sized to the included array.
    /// </summary>
    internal LedRenderAuthoring(
        bool[] included,
        LedColorAssignment?[] assignments,
        string?[] ledIds,
        LedRuleAuthoringState state)
        : this(
            included,
            new bool[included.Length],
            new bool[included.Length],
            assignments,
            ledIds,
            state)
    {
    }

    public string? ActiveEffectKey { get; }

    public LedAuthoringMode ActiveMode { get; }

    /// <summary>Length of one phase cycle of the active effect; zero when no phases exist.</summary>
    public long CycleDurationMs { get; }

    public LedColorAssignment? PulseFrom { get; }

    /// <summary>
    /// True only when a phase with this id in the active mode has its own Color or Black assignment
    /// for the LED. That assignment's revision must also be at least that of the same mode's shared
    /// assignment. For example, phase revision 3 against shared revision 5 gives false, so the
    /// shared assignment prevails. A bad index, missing LED id, missing settings or no matching
    /// entry gives false.
    /// </summary>
    public bool HasPhaseAssignment(int logicalIndex, string phaseId)
    {
        if ((uint)logicalIndex >= (uint)_ledIds.Length)
        {
            return false;
        }

        var ledId = _ledIds[logicalIndex];
        if (ledId is null ||
            ActiveEffectKey is null ||
            !_state.EffectSettings.TryGetValue(ActiveEffectKey, out var settings))
        {
            return false;
        }

        var modeSettings = ActiveMode == LedAuthoringMode.Custom ? settings.Custom : settings.Automatic;
        foreach (var phase in modeSettings.Phases)
        {
            if (phase.Id != phaseId ||
                !phase.Assignments.TryGetValue(ledId, out var assignment))
            {
                continue;
            }

            _state.Automatic.Assignments.TryGetValue(ledId, out var automatic);
            _state.Custom.Assignments.TryGetValue(ledId, out var custom);
            var sharedCandidate = ActiveMode == LedAuthoringMode.Custom ? custom : automatic;
            return assignment.Kind is LedColorAssignmentKind.Color or LedColorAssignmentKind.Black &&
                   (sharedCandidate is null || assignment.Revision >= sharedCandidate.Revision);
        }

        return false;
    }

    public bool Includes(int logicalIndex) =>
        (uint)logicalIndex < (uint)_included.Length && _included[logicalIndex];

    public bool IsUnresolved(int logicalIndex) =>
        (uint)logicalIndex < (uint)_unresolved.Length && _unresolved[logicalIndex];

    public bool IsTransparent(int logicalIndex) =>
        (uint)logicalIndex < (uint)_transparent.Length && _transparent[logicalIndex];

    /// <summary>
    /// Starts from the precomputed assignment. When a phase id is given and the LED has an id, the
    /// editor's effective assignment for that phase replaces it, even if that result is null.
    /// Returns whether an assignment remains.
    /// </summary>
    public bool TryResolveAssignment(int logicalIndex, out LedColorAssignment? assignment, string? phaseId = null)
    {
        assignment = (uint)logicalIndex < (uint)_assignments.Length
            ? _assignments[logicalIndex]
            : null;
        if (phaseId is not null &&
            (uint)logicalIndex < (uint)_ledIds.Length &&
            _ledIds[logicalIndex] is { } ledId)
        {
            assignment = LedRuleAuthoringStateEditor.EffectiveAssignment(_state, ledId, phaseId);
        }
        return assignment is not null;
    }

    public bool TryResolveColor(
        int logicalIndex,
        RgbColor generated,
        out RgbColor color,
        string? phaseId = null)
    {
        // The color starts as the generated one, so a caller keeps the generated color whenever no
        // authored color applies.
        color = generated;
        if (!Includes(logicalIndex))
        {
            return false;
        }

        TryResolveAssignment(logicalIndex, out var assignment, phaseId);
        // A transparent assignment returns false, meaning the caller should leave this LED
        // unwritten.
        if (assignment?.Kind == LedColorAssignmentKind.Transparent)
        {
            return false;
        }

        if (assignment?.Kind == LedColorAssignmentKind.Black)
        {
            color = new RgbColor(0, 0, 0);
            return true;
        }

        // A Color assignment without a color value, or no assignment at all, keeps the generated
        // color and still returns true.
        if (assignment?.Kind == LedColorAssignmentKind.Color &&
            assignment.Color is { } authored)
        {
            color = authored;
        }
        return true;
    }

    /// <summary>
    /// Exposes the included array itself as a read-only list.
    /// </summary>
    public IReadOnlyList<bool> IntendedCoverage => _included;
}
