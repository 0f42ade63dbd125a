using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.ViewModels.Led;

/// <summary>LED Rules-owned paint-project selector composition seam.</summary>
/// <remarks>Projects selector tiers without owning selection or workspace document identity.</remarks>
public sealed class LedRulePaintingViewModel : ObservableObject
{
    /// <summary>Initializes a paint projection from a Rules workspace and resolved map.</summary>
    public LedRulePaintingViewModel(LedRulesWorkspaceViewModel workspace, LedMap map)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        SetMap(map);
    }

    /// <summary>Gets visible search text.</summary>
    public string SearchText { get => _searchText; private set => SetProperty(ref _searchText, value); }

    /// <summary>Occurs when a paint mutation transaction starts.</summary>
    public event EventHandler EditSessionStarted;

    /// <summary>Occurs when a paint mutation transaction ends.</summary>
    public event EventHandler EditSessionEnded;

    /// <summary>Gets explicit paint intent.</summary>
    public LedPaintingIntent Intent { get => _intent; private set => SetProperty(ref _intent, value); }

    /// <summary>Gets concrete paint color for color intent.</summary>
    public RgbColor Color { get => _color; private set => SetProperty(ref _color, value); }

    /// <summary>Gets the number of selected identities, independent of current visibility.</summary>
    public int SelectedCount => _selectedLedIds.Count;

    /// <summary>Gets selected identities that are currently visible as editable projection leaves.</summary>
    public int VisibleSelectedCount => EnumerateVisibleLeds().Count(led => led.IsIdentityEditable && led.Identity is { } id && _selectedLedIds.Contains(id));

    /// <summary>Gets hidden selected identities retained across searching.</summary>
    public int HiddenSelectedCount => SelectedCount - VisibleSelectedCount;

    /// <summary>Gets paint clusters projected from the current map.</summary>
    public IReadOnlyList<LedPaintingCluster> Clusters { get; private set; } = Array.Empty<LedPaintingCluster>();

    /// <summary>Gets visible LEDs after search projection; hidden leaves remain selected.</summary>
    public IReadOnlyList<LedPaintingLed> VisibleLeds => EnumerateVisibleLeds().ToArray();

    /// <summary>Gets a value indicating the selected Rules owner is editable.</summary>
    public bool CanPaint => _workspace.SelectedOwnerRuleId is { } ruleId
        && _workspace.GetOwnerAvailability(ruleId) == LedOwnerAvailability.Available
        && (!(SelectedPresentationId is not null || PhaseScope != LedPaintingPhaseScope.AllPhases) || ScopeState() is not null || (SelectedPresentationId is not null && PhaseScope == LedPaintingPhaseScope.AllPhases && _workspace.SelectedOwner?.AuthoringState is null && CanInitializeFlagPresentation(SelectedPresentationId)));

    /// <summary>Projects one current map without persisting widget state.</summary>
    public void SetMap(LedMap map)
    {
        // The map is stored before projecting so the later map-identity checks compare against the
        // map that produced the current projection.
        _map = map;
        Clusters = BuildProjection(map);

        // Only editable, resolved identities from the new map survive; selections for LEDs that
        // vanished or became uneditable are dropped so Apply never meets a stale id.
        var validIds = Clusters.SelectMany(cluster => cluster.Groups).SelectMany(group => group.Leds).Where(led => led.IsIdentityEditable).Select(led => led.Identity).OfType<string>().ToHashSet(StringComparer.Ordinal);
        _selectedLedIds.RemoveWhere(id => !validIds.Contains(id));
        foreach (var led in AllLeds())
        {
            // Each new projection leaf is rebound to route its checkbox changes back through
            // SetLedSelected, which keeps the id set as the single source of selection.
            led.BindSelection(value => { if (led.Identity is { } id) SetLedSelected(id, value); });
            // Selection is pushed back from the id set so selections kept across map changes
            // reappear on the new leaves.
            led.SetSelectionFromModel(led.Identity is { } id && _selectedLedIds.Contains(id));
        }
        RaiseSelectionProperties();
        OnPropertyChanged(nameof(Clusters));
        OnPropertyChanged(nameof(VisibleLeds));
        // CanPaint depends on the map and owner, so it is raised again after every projection
        // change.
        ReconcileScope();
    }

    /// <summary>Updates visible search text without clearing hidden selected LEDs.</summary>
    public void SetSearchText(string value)
    {
        // Null search text is stored as empty, which shows every leaf.
        SearchText = value ?? string.Empty;
        // Search never changes the selected id set; it only moves ids between the visible and
        // hidden counts, so those counts are raised.
        RaiseSelectionProperties();
        OnPropertyChanged(nameof(VisibleLeds));
    }
    /// <summary>Adds or removes an editable LED identity from the selection.</summary>
    public void SetLedSelected(string identity, bool selected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        var led = FindLed(identity);
        // Unknown or uneditable identities are ignored silently instead of throwing, so UI
        // callbacks from stale leaves do nothing.
        if (led is null || led.Identity is null || !led.IsIdentityEditable) return;
        if (selected) _selectedLedIds.Add(identity); else _selectedLedIds.Remove(identity);
        led.SetSelectionFromModel(selected);
        RaiseSelectionProperties();
    }

    /// <summary>Adds or removes a uniquely identified group's editable LEDs from the selection.</summary>
    public void SetGroupSelected(string groupIdentity, bool selected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupIdentity);
        var group = FindUniqueGroup(groupIdentity);
        if (group is null || !HasEditableGroup(group)) return;
        // The group has already been checked to hold only editable LEDs with identities, so the
        // null-forgiving access is covered by HasEditableGroup.
        foreach (var led in group.Leds) SetLedSelected(led.Identity!, selected);
    }

    /// <summary>Reports whether the grouped selector resolves to one editable group.</summary>
    public bool CanSelectGroup(string groupIdentity) => FindUniqueGroup(groupIdentity) is { } group && HasEditableGroup(group);
    /// <summary>Reports whether a grouped paint action can mutate the selected owner.</summary>
    public bool CanPaintGroup(string groupIdentity) => CanPaint && FindUniqueGroup(groupIdentity) is { } group && HasEditableGroup(group) && ProjectionMatchesWorkspaceMap(group.Leds);

    /// <summary>Selects or clears visible editable LED leaves without changing hidden selections.</summary>
    public void SetVisibleSelected(bool selected)
    {
        foreach (var led in EnumerateVisibleLeds())
        {
            // Only visible leaves change; ids hidden by the search keep their state.
            if (selected && led.Identity is { } id && led.IsIdentityEditable) _selectedLedIds.Add(id);
            else if (!selected && led.Identity is { } clearedId && led.IsIdentityEditable) _selectedLedIds.Remove(clearedId);
            // An uneditable leaf is always shown unselected, even when selecting all.
            led.SetSelectionFromModel(selected && led.IsIdentityEditable && led.Identity is not null);
        }
        RaiseSelectionProperties();
    }

    /// <summary>Clears all selected identities while preserving search and active map binding.</summary>
    public void ClearSelection()
    {
        _selectedLedIds.Clear();
        foreach (var led in AllLeds()) led.SetSelectionFromModel(false);
        RaiseSelectionProperties();
    }

    /// <summary>Selects preview/effect color intent.</summary>
    public void UseEffectColor() => Intent = LedPaintingIntent.EffectColor;
    /// <summary>Selects concrete color intent.</summary>
    public void UsePickedColor(RgbColor color) { Color = color; Intent = color.R == 0 && color.G == 0 && color.B == 0 ? LedPaintingIntent.Black : LedPaintingIntent.Color; }
    /// <summary>Selects concrete color intent.</summary>
    public void UseColor(RgbColor color) { Color = color; Intent = LedPaintingIntent.Color; }
    /// <summary>Selects explicit black intent.</summary>
    public void UseExplicitBlack() => Intent = LedPaintingIntent.Black;
    /// <summary>Selects transparent intent.</summary>
    public void UseTransparent() => Intent = LedPaintingIntent.Transparent;
    /// <summary>Selects remove-from-rule intent.</summary>
    public void UseRemove() => Intent = LedPaintingIntent.Remove;
    /// <summary>Selects the paint presentation scope.</summary>
    public void SelectPresentation(string presentationId) { if (!string.Equals(SelectedPresentationId, presentationId, StringComparison.Ordinal)) { SelectedPresentationId = presentationId; OnPropertyChanged(nameof(SelectedPresentationId)); } ReconcileScope(); }
    /// <summary>Selects the paint phase scope.</summary>
    public void SelectPhase(string? phaseId, LedPaintingPhaseScope scope) { if (!string.Equals(SelectedPhaseId, phaseId, StringComparison.Ordinal)) { SelectedPhaseId = phaseId; OnPropertyChanged(nameof(SelectedPhaseId)); } if (PhaseScope != scope) { PhaseScope = scope; OnPropertyChanged(nameof(PhaseScope)); } ReconcileScope(); }

    /// <summary>Applies current intent, scope, color, and selected recipients.</summary>
    public bool ApplySelected() => Apply(_selectedLedIds.Select(FindLed));
    /// <summary>Applies current intent, scope, and color to one editable group.</summary>
    public bool PaintGroup(string groupIdentity) { ArgumentException.ThrowIfNullOrWhiteSpace(groupIdentity); return FindUniqueGroup(groupIdentity) is { } group && CanPaintGroup(groupIdentity) && Apply(group.Leds); }

    /// <summary>Selects a Rules owner.</summary>
    public bool SelectOwner(string ruleId)
    {
        var previousOwner = _workspace.SelectedOwner;
        var changed = _workspace.SelectOwner(ruleId);
        // The scope is reset only when the owner object really changes, because presentation and
        // phase ids belong to one owner's effect and would not carry meaning to another.
        if (!ReferenceEquals(previousOwner, _workspace.SelectedOwner))
        {
            if (SelectedPresentationId is not null) { SelectedPresentationId = null; OnPropertyChanged(nameof(SelectedPresentationId)); }
            if (SelectedPhaseId is not null || PhaseScope != LedPaintingPhaseScope.AllPhases) { SelectedPhaseId = null; PhaseScope = LedPaintingPhaseScope.AllPhases; OnPropertyChanged(nameof(SelectedPhaseId)); OnPropertyChanged(nameof(PhaseScope)); }
        }
        ReconcileScope();
        return changed;
    }

    bool Apply(IEnumerable<LedPaintingLed> recipients)
    {
        var ownerRuleId = _workspace.SelectedOwnerRuleId;
        var requested = recipients.ToArray();
        // Painting is refused as a whole when any requested LED is missing, lacks an identity or
        // is not editable; one bad recipient in the selection blocks the whole edit rather than
        // letting a partial selection through.
        if (string.IsNullOrWhiteSpace(ownerRuleId) || !CanPaint || requested.Length == 0 || requested.Any(led => led is null || led.Identity is null || !led.IsIdentityEditable)) return false;
        // Duplicate identities are collapsed with ordinal comparison so each LED is applied once,
        // even when a group and a single selection name the same light.
        var leds = requested.Select(led => led).DistinctBy(led => led.Identity, StringComparer.Ordinal).ToArray();
        // The committed LED map is the logical-index authority for painting; the retained projection
        // supplies stable identities and user selection. They must agree before the owner is changed.
        if (!ProjectionMatchesWorkspaceMap(leds)) return false;
        // Target coverage is read from the workspace map when present and from the projected map
        // otherwise; it decides per LED whether the edit is written as included by the rule's
        // target.
        var includedLogicalIndices = ResolveTargetCoverage(_workspace.LedMap ?? _map, _workspace.SelectedOwner!.BuildRule().Target);
        // The start and end events bracket the whole aggregate update, and the finally block makes
        // the end event fire even when the update throws.
        EditSessionStarted?.Invoke(this, EventArgs.Empty);
        // All recipients are folded into one state inside a single owner update, so the change
        // lands as one transaction rather than one per LED.
        try { return _workspace.UpdateOwnerAuthoringState(ownerRuleId, state => leds.Aggregate(state, (current, led) => ApplyOne(current, led, includedLogicalIndices.Contains(led.LogicalIndex)))); }
        finally { EditSessionEnded?.Invoke(this, EventArgs.Empty); }
    }

    LedRuleAuthoringState ApplyOne(LedRuleAuthoringState state, LedPaintingLed led, bool includedByTarget)
    {
        // Removal is written as a coverage exclusion, not a colour, so it ignores the phase scope
        // and only honours the presentation scope.
        if (Intent == LedPaintingIntent.Remove)
            return ApplyToScope(state, led, includedByTarget, (s, ledId) => LedRuleAuthoringStateEditor.SetCoverage(s, ledId, LedCoverageIntent.Exclude));
        // Any intent other than Color, Black or Transparent, including EffectColor, falls to
        // inheriting the effect colour.
        LedColorAssignment assignment = Intent switch { LedPaintingIntent.Color => new() { Kind = LedColorAssignmentKind.Color, Color = Color }, LedPaintingIntent.Black => new() { Kind = LedColorAssignmentKind.Black }, LedPaintingIntent.Transparent => new() { Kind = LedColorAssignmentKind.Transparent }, _ => new() { Kind = LedColorAssignmentKind.EffectColor } };
        // A phase assignment is written only when the phase scope is ThisPhase and a phase id is
        // set; otherwise the edit goes to the rule-wide assignment.
        return ApplyToScope(state, led, includedByTarget, (s, ledId) => PhaseScope == LedPaintingPhaseScope.ThisPhase && SelectedPhaseId is { } phaseId
            ? LedRuleAuthoringStateEditor.SetPhaseAssignment(s, phaseId, ledId, assignment, includedByTarget)
            : LedRuleAuthoringStateEditor.SetAssignment(s, ledId, assignment, includedByTarget));
    }

    /// <summary>Applies one edit to the captured aggregate scope.</summary>
    LedRuleAuthoringState ApplyToScope(LedRuleAuthoringState state, LedPaintingLed led, bool includedByTarget, Func<LedRuleAuthoringState, string, LedRuleAuthoringState> update)
        => SelectedPresentationId is null
            ? update(state, led.Identity!)
            : state.Presentations.TryGetValue(SelectedPresentationId, out var presentation)
                ? LedRuleAuthoringStateEditor.SetPresentation(state, SelectedPresentationId, update(presentation, led.Identity!))
                : TryCreateFlagPresentationState(state, SelectedPresentationId, out presentation)
                    ? LedRuleAuthoringStateEditor.SetPresentation(state, SelectedPresentationId, update(presentation, led.Identity!))
                    : state;

    /// <summary>Returns the exact aggregate scope view that ApplyOne mutates, or null when a requested scope is unavailable.</summary>
    LedRuleAuthoringState? ScopeState()
    {
        var ownerState = _workspace.SelectedOwner?.AuthoringState;
        if (ownerState is null) return null;
        var scopeState = ownerState;
        if (SelectedPresentationId is { } presentationId)
        {
            if (ownerState.Presentations.TryGetValue(presentationId, out var presentation))
            {
                // A stored presentation is used as the scope only when its effect is still
                // paintable; otherwise the whole scope is unavailable and CanPaint turns false.
                if (presentation is null || !CanEditRetainedPresentation(ownerState, presentationId)) return null;
                scopeState = presentation;
            }
            else if (PhaseScope != LedPaintingPhaseScope.AllPhases || !CanInitializeFlagPresentation(presentationId)) return null;
        }
        // ThisPhase needs the selected phase to exist in the phase list of the active mode, Custom
        // or Automatic, of the active effect within the scope state.
        if (PhaseScope == LedPaintingPhaseScope.ThisPhase
            && (SelectedPhaseId is null || scopeState.ActiveEffectKey is null || !scopeState.EffectSettings.TryGetValue(scopeState.ActiveEffectKey, out var settings)
                || !(scopeState.ActiveMode == LedAuthoringMode.Custom ? settings.Custom : settings.Automatic).Phases.Any(phase => string.Equals(phase.Id, SelectedPhaseId, StringComparison.Ordinal)))) return null;
        return scopeState;
    }

    /// <summary>Captures the Rule-owned Flag presentation state that ApplyOne and ScopeState target. Missing Flags may be initialized; effect-incompatible states remain unavailable.</summary>
    public bool TryGetPresentationAuthoringState(LedRuleAuthoringState ownerState, string presentationId, out LedRuleAuthoringState presentation)
    {
        ArgumentNullException.ThrowIfNull(ownerState);
        ArgumentException.ThrowIfNullOrWhiteSpace(presentationId);
        presentation = ownerState;
        var ownerRuleId = _workspace.SelectedOwnerRuleId;
        // Presentations only exist for a Flag colour map effect on an available owner whose state
        // applies to the workspace map; in every other case this returns false and leaves the
        // owner state in the out value.
        if (ownerRuleId is null || _workspace.GetOwnerAvailability(ownerRuleId) != LedOwnerAvailability.Available || !LedRuleAuthoringStateEditor.IsApplicableToMap(ownerState, _workspace.MapId) || _workspace.SelectedOwner?.BuildRule().Then is not SimOs.Core.Led.Effects.FlagColorMapEffect) return false;
        if (ownerState.Presentations.TryGetValue(presentationId, out var retained))
        {
            if (retained is null || !CanEditRetainedPresentation(ownerState, presentationId)) return false;
            presentation = retained;
            return true;
        }
        return TryCreateFlagPresentationState(ownerState, presentationId, out presentation);
    }

    /// <summary>Runs the presentation command gate affected by ownership/effect changes.</summary>
    private void ReconcileScope()
    {
        OnPropertyChanged(nameof(CanPaint));
    }

    /// <summary>Verifies Flag ownership without mutating workspace state.</summary>
    private bool CanInitializeFlagPresentation(string presentationId)
        => _workspace.SelectedOwner?.SelectedEffectType == EffectType.FlagColorMap && _workspace.SelectedOwner.BuildRule().Then is SimOs.Core.Led.Effects.FlagColorMapEffect flagMap
           && TryGetFlagPresentationEffect(flagMap, presentationId, out var effect) && CanEditEffect(effect);

    /// <summary>Creates an in-memory Flag presentation snapshot that is committed only by an LED edit.</summary>
    private bool TryCreateFlagPresentationState(LedRuleAuthoringState ownerState, string presentationId, out LedRuleAuthoringState presentation)
    {
        presentation = ownerState;
        if (!CanInitializeFlagPresentation(presentationId) || _workspace.SelectedOwner?.BuildRule().Then is not SimOs.Core.Led.Effects.FlagColorMapEffect flagMap || !TryGetFlagPresentationEffect(flagMap, presentationId, out var effect) || effect is null) return false;
        // The effect key is taken from the "$effect" discriminator the profile serializer writes,
        // so it matches the key the serialized profile uses for the effect.
        var element = System.Text.Json.JsonSerializer.SerializeToElement(effect, LedProfileSerializerOptions.Default);
        if (!element.TryGetProperty("$effect", out var key) || key.ValueKind != System.Text.Json.JsonValueKind.String) return false;
        // The new snapshot is kept only in memory; it reaches the owner only through
        // SetPresentation inside an applied edit.
        presentation = LedRuleAuthoringStateEditor.CaptureEffect(new LedRuleAuthoringState { MapId = ownerState.MapId, ActiveEffectKey = key.GetString() }, key.GetString()!, effect);
        return true;
    }

    /// <summary>Reports whether the painting projection references the same durable map identity chosen by the Rules workspace.</summary>
    private bool ProjectionMatchesWorkspaceMap(IReadOnlyList<LedPaintingLed> recipients)
    {
        var activeMap = _workspace.LedMap;
        // The workspace map, the projected map and the workspace map id must all share one id, so
        // edits are never applied to a map other than the one on screen.
        if (activeMap is not { Id: { } activeMapId } || !string.Equals(activeMapId, _map.Id, StringComparison.Ordinal) || !string.Equals(activeMapId, _workspace.MapId, StringComparison.Ordinal)) return false;
        foreach (var led in recipients)
        {
            // Each recipient is resolved again against the live map; a moved logical or hardware
            // index rejects the edit, because the logical index drives target coverage.
            var resolved = LedMapIdentityResolver.Resolve(activeMap.Value, activeMapId, led.Identity);
            if (resolved.Status != LedIdentityResolutionStatus.Resolved
                || resolved.LogicalIndex != led.LogicalIndex || resolved.HardwareIndex != led.HardwareIndex) return false;
        }
        return true;
    }

    /// <summary>Validates presentation identity and effect capabilities before exposing scoped paint intent.</summary>
    private bool CanEditRetainedPresentation(LedRuleAuthoringState state, string presentationId)
    {
        if (_workspace.SelectedOwner?.BuildRule().Then is not SimOs.Core.Led.Effects.FlagColorMapEffect flagMap || !TryGetFlagPresentationEffect(flagMap, presentationId, out var presentationEffect) || !CanEditEffect(presentationEffect)) return false;
        if (!state.Presentations.TryGetValue(presentationId, out var presentation)) return true;
        // A presentation without an active effect key, or without stored settings for it, counts
        // as editable since nothing in it conflicts.
        if (presentation.ActiveEffectKey is not { } key) return true;
        if (!CanEditEffectKey(key)) return false;
        if (!presentation.EffectSettings.TryGetValue(key, out var settings)) return true;
        // A stored effect payload is restored and its type checked, so a payload holding a
        // non-paintable effect blocks editing even when the key is allowed.
        return settings is not null && (!settings.EffectPayload.HasValue || CanEditEffect(LedRuleAuthoringStateEditor.RestoreEffect(presentation, key)));
    }

    /// <summary>Reports whether a known effect key has BEL LED_MAP paint semantics.</summary>
    private static bool CanEditEffectKey(string key) => key is "Solid" or "Flash" or "Pulse" or "AlternatingPair" or "Gradient" or "FlagColorMap" or "RpmBar" or "MatrixGlyph";

    /// <summary>Reports whether an effect instance has BEL LED_MAP paint semantics.</summary>
    private static bool CanEditEffect(ILedEffect? effect)
        => effect is SolidColorEffect or FlashEffect or PulseEffect or AlternatingPairEffect or GradientEffect or FlagColorMapEffect or RpmBarEffect or MatrixGlyphEffect;

    /// <summary>Resolves a Flag presentation identity to the same authored effect used by preview.</summary>
    private static bool TryGetFlagPresentationEffect(SimOs.Core.Led.Effects.FlagColorMapEffect flagMap, string presentationId, out ILedEffect? effect)
    {
        // An explicit flag presentation wins over the plain flag colour, which is wrapped as a
        // solid effect so both paths give one effect type.
        if (flagMap.FlagPresentations?.TryGetValue(presentationId, out var presentation) == true) { effect = presentation.Effect; return true; }
        if (flagMap.FlagColors.TryGetValue(presentationId, out var color)) { effect = new SolidColorEffect { Color = color }; return true; }
        effect = null;
        return false;
    }

    /// <summary>Resolves the selected owner target to the exact logical LEDs currently included by that target.</summary>
    private static HashSet<int> ResolveTargetCoverage(LedMap map, RuleTarget target)
    {
        var result = new HashSet<int>();
        foreach (var (start, end) in TargetResolver.Resolve(map, target))
            for (var i = start; i <= end; i++) result.Add(i);
        return result;
    }

    /// <summary>Projects editable leaves through the active search text.</summary>
    private IEnumerable<LedPaintingLed> EnumerateVisibleLeds()
    {
        IEnumerable<LedPaintingLed> leds = AllLeds();
        return string.IsNullOrWhiteSpace(SearchText) ? leds : leds.Where(led => led.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Taking two matches is enough to tell a unique group from a duplicate; duplicate group ids
    /// resolve to null, so they can never be selected or painted as a group.
    /// </summary>
    LedPaintingGroup? FindUniqueGroup(string identity) { var matches = Clusters.SelectMany(cluster => cluster.Groups).Where(group => string.Equals(group.Identity, identity, StringComparison.Ordinal)).Take(2).ToArray(); return matches.Length == 1 ? matches[0] : null; }
    static bool HasEditableGroup(LedPaintingGroup group) => group.Leds.Count > 0 && group.Leds.All(led => led.Identity is not null && led.IsIdentityEditable);
    LedPaintingLed? FindLed(string identity) => AllLeds().FirstOrDefault(led => string.Equals(led.Identity, identity, StringComparison.Ordinal));
    IEnumerable<LedPaintingLed> AllLeds() => Clusters.SelectMany(cluster => cluster.Groups).SelectMany(group => group.Leds);
    void RaiseSelectionProperties()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(VisibleSelectedCount));
        OnPropertyChanged(nameof(HiddenSelectedCount));
        OnPropertyChanged(nameof(VisibleLeds));
    }

    /// <summary>
    /// A group without an id gets a fallback identity of "clusterIndex:groupIndex:name", for
    /// example "0:2:Left", which is stable only while the cluster and group order stay the same.
    /// </summary>
    static IReadOnlyList<LedPaintingCluster> BuildProjection(LedMap map) => map.Clusters.Select((cluster, clusterIndex) => new LedPaintingCluster(cluster.Id ?? cluster.Name, cluster.Name, cluster.Groups.Select((group, groupIndex) => new LedPaintingGroup(group.Id ?? $"{clusterIndex}:{groupIndex}:{group.Name}", cluster.Name, group.Name, group.Indices.Select((hardwareIndex, offset) => {
        // Groups may carry fewer ids than indices; leaves past the end get a null identity and are
        // shown as "identity unavailable".
        var identity = group.LedIds.ElementAtOrDefault(offset);
        // The logical index counts on from the group's logical start, for example a start of 10
        // and offset 2 give 12.
        var logicalIndex = group.LogicalStart + offset;
        var resolution = identity is null ? new LedIdentityResolution(LedIdentityResolutionStatus.LedIdentityNotFound, -1, -1, null, null) : LedMapIdentityResolver.Resolve(map, map.Id, identity);
        var displayName = LedAddressFormatter.FormatLed(cluster.Name, group.Name, offset + 1) + " [" + (identity ?? "identity unavailable") + "]";
        // A leaf is editable only when its identity resolves back to this exact logical and
        // hardware slot, which rules out duplicate or misplaced ids.
        var isIdentityEditable = resolution.Status == LedIdentityResolutionStatus.Resolved && resolution.LogicalIndex == logicalIndex && resolution.HardwareIndex == hardwareIndex;
        return new LedPaintingLed(identity, displayName, hardwareIndex, logicalIndex, offset, group.GetPosition(offset), isIdentityEditable);
    }).ToArray())).ToArray())).ToArray();

    readonly LedRulesWorkspaceViewModel _workspace;
    readonly HashSet<string> _selectedLedIds = new(StringComparer.Ordinal);
    string _searchText = string.Empty;
    LedMap _map;
    LedPaintingIntent _intent;
    RgbColor _color;
    public string? SelectedPresentationId { get; private set; }
    public string? SelectedPhaseId { get; private set; }
    public LedPaintingPhaseScope PhaseScope { get; private set; }
}
