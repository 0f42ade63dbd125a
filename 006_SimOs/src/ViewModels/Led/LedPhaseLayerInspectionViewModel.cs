/*
 * Keeps a phase, layering and inspection panel in step with whichever rule the workspace has
 * selected, reading either that rule's own authoring state or, when the painting view model has a
 * presentation selected, that presentation's state. Refresh pulls everything from the workspace,
 * the owning rule editor and the painting view model, and those objects' PropertyChanged events
 * call it again. All edits go through MutateScope and then MutateOwner, which hand a pure
 * state-to-state function to the workspace and then call Refresh once. Separately, a preview frame
 * Snapshot plus CurrentContext feed the per-LED colours and the reason text for the selected LED,
 * but only while the snapshot still matches the current map, profile, device and LED layout.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Authoring;
using PhaseStrings = SimOs.Resources.Strings.LedWorkspaceStrings;

namespace SimOs.ViewModels.Led {
    /// <summary>
    /// Presents the active presentation's phase and mix controls and the LED inspection.
    /// </summary>
    public sealed class LedPhaseLayerInspectionViewModel : ObservableObject, IDisposable {
        /// <summary>
        /// Fallback shared phase duration, used when the active mode settings carry none and when
        /// the scope effect has no period to derive one from.
        /// </summary>
        private const int DefaultSharedDurationMs = 500;
        private readonly LedRulesWorkspaceViewModel _workspace;
        private readonly LedRulePaintingViewModel _painting;
        /// <summary>
        /// Rule editor whose PropertyChanged this instance currently listens to; Refresh swaps it
        /// to match the workspace's SelectedOwner and moves the handler with it.
        /// </summary>
        private LedRuleEditorViewModel? _owner;
        private LedPreviewFrameSnapshot? _snapshot;
        private LedPreviewContext? _currentContext;
        private LedInspectionOption? _selectedInspectionLed;
        /// <summary>
        /// Identity and logical index of every inspection LED, captured when Snapshot is assigned;
        /// HasMatchingSnapshot compares it with the current list so a frame rendered against
        /// another LED layout is ignored.
        /// </summary>
        private (string Identity, int LogicalIndex)[] _snapshotProjection = [];
        /// <summary>
        /// True only while MutateOwner runs; Refresh returns at once while it is set, so change
        /// notifications raised mid-update do not resync half-written state, and the finally block
        /// refreshes once afterwards.
        /// </summary>
        private bool _editing;
        private bool _disposed;
        private bool _isThisRule;
        /// <summary>
        /// Cached copy of the stored mix percentage, written only by Refresh; 50 stands in when the
        /// rule has no layering yet.
        /// </summary>
        private int _mixPercent = 50;
        private int _sharedDurationMs = DefaultSharedDurationMs;
        /// <summary>
        /// Null means the selected phase uses the shared duration rather than its own.
        /// </summary>
        private int? _phaseDurationOverrideMs;
        /// <summary>
        /// LED identity to preview colour; RefreshInspection replaces the whole dictionary rather
        /// than editing it, so bindings receive a new instance.
        /// </summary>
        private IReadOnlyDictionary<string, Color> _previewColors = new Dictionary<string, Color>();
        private string _inspectionReason = string.Empty;
        private string _inspectionDetail = string.Empty;

        public ObservableCollection<LedPhaseOption> Phases { get; } = [];

        public ObservableCollection<LedInspectionOption> InspectionLeds { get; } = [];

        public event EventHandler? EditSessionStarted;

        public event EventHandler? EditSessionEnded;

        /// <summary>
        /// Both collaborators are required. The constructor subscribes to their PropertyChanged
        /// events, so Dispose must be called to detach this instance, and it ends with Refresh so
        /// the lists and flags are populated immediately.
        /// </summary>
        public LedPhaseLayerInspectionViewModel(LedRulesWorkspaceViewModel workspace,
                                                LedRulePaintingViewModel painting) {
            ArgumentNullException.ThrowIfNull(workspace);
            ArgumentNullException.ThrowIfNull(painting);
            _workspace = workspace;
            _painting = painting;
            CustomizeCommand = new RelayCommand(Customize);
            UseAutomaticCommand = new RelayCommand(UseAutomatic);
            ResumeCustomCommand = new RelayCommand(ResumeCustom);
            SelectPhaseCommand = new RelayCommand<string?>(SelectPhase);
            // These two commands only forward the scope to the painting view model; its PhaseScope
            // change then comes back through OnPaintingChanged and triggers Refresh.
            SelectThisPhaseCommand = new RelayCommand(() => _painting.SelectPhase(
                SelectedPhaseId,
                LedPaintingPhaseScope.ThisPhase));
            SelectAllPhasesCommand = new RelayCommand(() => _painting.SelectPhase(
                SelectedPhaseId,
                LedPaintingPhaseScope.AllPhases));
            AddPhaseCommand = new RelayCommand(AddPhase);
            MoveEarlierCommand = new RelayCommand(() => MovePhase(-1));
            MoveLaterCommand = new RelayCommand(() => MovePhase(1));
            RemovePhaseCommand = new RelayCommand(RemovePhase);
            UseSharedDurationCommand = new RelayCommand(UseSharedDuration);
            UseReplaceCommand = new RelayCommand(() => SetLayering(
                LedRuleLayeringMode.Replace));
            UseMixCommand = new RelayCommand(() => SetLayering(
                LedRuleLayeringMode.Mix));
            // Switching between the combined frame and this rule's own contribution recolours the
            // inspection through the IsThisRule setter.
            ShowCombinedCommand = new RelayCommand(() => IsThisRule = false);
            ShowThisRuleCommand = new RelayCommand(() => IsThisRule = true);
            _workspace.PropertyChanged += OnWorkspaceChanged;
            _painting.PropertyChanged += OnPaintingChanged;
            Refresh();
        }

        public IRelayCommand CustomizeCommand { get; }
        public IRelayCommand UseAutomaticCommand { get; }
        public IRelayCommand ResumeCustomCommand { get; }
        public IRelayCommand<string?> SelectPhaseCommand { get; }
        public IRelayCommand SelectThisPhaseCommand { get; }
        public IRelayCommand SelectAllPhasesCommand { get; }
        public IRelayCommand AddPhaseCommand { get; }
        public IRelayCommand MoveEarlierCommand { get; }
        public IRelayCommand MoveLaterCommand { get; }
        public IRelayCommand RemovePhaseCommand { get; }
        public IRelayCommand UseSharedDurationCommand { get; }
        public IRelayCommand UseReplaceCommand { get; }
        public IRelayCommand UseMixCommand { get; }
        public IRelayCommand ShowCombinedCommand { get; }
        public IRelayCommand ShowThisRuleCommand { get; }
        /// <summary>
        /// Editing needs a selected owner rule whose availability is Available. ScopeState also
        /// returns null when this is false, so every derived flag then reads false and every label
        /// falls back to its empty or default text.
        /// </summary>
        public bool CanEdit {
            get {
                var ruleId = _workspace.SelectedOwnerRuleId;
                return ruleId is not null &&
                       _workspace.GetOwnerAvailability(ruleId) == LedOwnerAvailability.Available;
            }
        }

        /// <summary>
        /// Only a pulse with a period of at least 2 ms or an alternating pair with a positive
        /// period can be customised. CreateCustomSettings halves a pulse period, so a 1 ms pulse
        /// would give a 0 ms first phase.
        /// </summary>
        public bool CanCustomize {
            get {
                if (!CanEdit || ScopeState() is not { } state) {
                    return false;
                }
                return GetScopeEffect(state) switch {
                    PulseEffect pulse => pulse.PeriodMs >= 2,
                    AlternatingPairEffect checkered => checkered.PeriodMs > 0,
                    _ => false
                };
            }
        }

        public bool IsCustom => ScopeState() is { ActiveMode: LedAuthoringMode.Custom };

        /// <summary>
        /// The phase section applies when customising is possible, custom mode is already active,
        /// or earlier custom phases can be resumed.
        /// </summary>
        public bool IsPhaseCapable => CanCustomize || IsCustom || CanResumeCustom;

        /// <summary>
        /// Effect keys are compared as plain strings; the same literals appear in AutomaticSummary,
        /// DurationLabel and CreateCustomSettings.
        /// </summary>
        public bool IsCheckered => ScopeState()?.ActiveEffectKey == "AlternatingPair";

        /// <summary>
        /// A pulse whose automatic starting colour is transparent gets its own summary; any other
        /// pulse uses the base summary, and an unknown or missing key gets the generic automatic
        /// label.
        /// </summary>
        public string AutomaticSummary {
            get {
                return ScopeState()?.ActiveEffectKey switch {
                    "Pulse" when ScopeSettings() is
                        { Automatic.PulseFrom.Kind: LedColorAssignmentKind.Transparent } =>
                        PhaseStrings.PhaseEditor_AutomaticPulseTransparent_Summary,
                    "Pulse" =>
                        PhaseStrings.PhaseEditor_AutomaticPulseBase_Summary,
                    "AlternatingPair" =>
                        PhaseStrings.PhaseEditor_AutomaticCheckered_Summary,
                    _ => PhaseStrings.PhaseEditor_Automatic_Label
                };
            }
        }

        /// <summary>
        /// Resuming applies while the scope is in automatic mode but its effect settings still hold
        /// at least two custom phases.
        /// </summary>
        public bool CanResumeCustom {
            get {
                return CanEdit && !IsCustom && ScopeSettings() is { Custom.Phases.Count: >= 2 };
            }
        }

        public bool IsThisPhaseScope =>
            _painting.PhaseScope == LedPaintingPhaseScope.ThisPhase;

        /// <summary>
        /// Phases are capped at 32, the same limit AddPhase checks; a count above zero guarantees a
        /// phase exists to copy.
        /// </summary>
        public bool CanAddPhase {
            get {
                var count = Phases.Count;
                return CanEdit && IsCustom && count > 0 && count < 32;
            }
        }

        /// <summary>
        /// At least two phases must remain, matching the guard in RemovePhase.
        /// </summary>
        public bool CanRemovePhase {
            get {
                return CanEdit && IsCustom && SelectedPhaseId is not null && Phases.Count > 2;
            }
        }

        /// <summary>
        /// A missing selection gives index -1 and the first phase gives 0, and both disable moving
        /// earlier.
        /// </summary>
        public bool CanMoveEarlier {
            get {
                var index = Phases.ToList().FindIndex(phase => phase.Id == SelectedPhaseId);
                return CanEdit && IsCustom && index > 0;
            }
        }

        /// <summary>
        /// The selected phase must not already be last; this flag reads the id directly instead of
        /// searching for its index.
        /// </summary>
        public bool CanMoveLater {
            get {
                return CanEdit && IsCustom && SelectedPhaseId is not null &&
                       Phases.Count > 0 && Phases[^1].Id != SelectedPhaseId;
            }
        }

        public bool CanUseSharedDuration =>
            CanEdit && HasPhaseDurationOverride;

        public string ThisPhaseSelectionStatus =>
            IsThisPhaseScope ? PhaseStrings.PhaseEditor_Selected_Status : string.Empty;

        public string AllPhasesSelectionStatus =>
            !IsThisPhaseScope ? PhaseStrings.PhaseEditor_Selected_Status : string.Empty;

        public string? SelectedPhaseId => _painting.SelectedPhaseId;

        /// <summary>
        /// The number is one-based and never drops below 1: a phase at index 2 shows as 3, and with
        /// no selection FindIndex returns -1, which Math.Max raises to 1.
        /// </summary>
        public string EditingPhaseLabel {
            get {
                var index = Phases.ToList().FindIndex(phase => phase.Id == SelectedPhaseId);
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                     PhaseStrings.PhaseEditor_EditingPhase_Format,
                                     Math.Max(1, index + 1));
            }
        }

        /// <summary>
        /// Pulse phases are treated as transition times, every other effect's phases as hold times.
        /// </summary>
        public string DurationLabel => ScopeState()?.ActiveEffectKey == "Pulse"
            ? PhaseStrings.PhaseEditor_TransitionDuration_Label
            : PhaseStrings.PhaseEditor_HoldDuration_Label;

        /// <summary>
        /// The cycle total comes from the editor helper over the active mode's phases; with no
        /// settings or no phases the label is empty.
        /// </summary>
        public string CycleLabel {
            get {
                if (ActiveModeSettings() is not { } settings || settings.Phases.Count == 0) {
                    return string.Empty;
                }
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                     PhaseStrings.PhaseEditor_Cycle_Format,
                                     LedRuleAuthoringStateEditor.CycleDurationMs(settings));
            }
        }

        /// <summary>
        /// Layering is read from the owning rule's state, not the presentation scope. With no
        /// layering stored, IsMix and IsReplace are both false.
        /// </summary>
        public bool IsMix => _owner?.AuthoringState?.Layering?.Mode == LedRuleLayeringMode.Mix;

        public bool IsReplace => _owner?.AuthoringState?.Layering?.Mode ==
                                 LedRuleLayeringMode.Replace;

        /// <summary>
        /// A rule without layering settings reports the legacy status instead of Mix or Replace.
        /// </summary>
        public string LayeringStatus {
            get {
                if (_owner?.AuthoringState?.Layering is null) {
                    return PhaseStrings.Layering_Legacy_Status;
                }
                return IsMix
                    ? PhaseStrings.Layering_Mix_Status
                    : PhaseStrings.Layering_Replace_Status;
            }
        }

        public string ReplaceSelectionStatus =>
            IsReplace ? PhaseStrings.PhaseEditor_Selected_Status : string.Empty;

        public string MixSelectionStatus =>
            IsMix ? PhaseStrings.PhaseEditor_Selected_Status : string.Empty;

        /// <summary>
        /// Values outside 0 to 100 or equal to the cache are ignored. The write also switches the
        /// rule to Mix mode, and the backing field is not assigned here: Refresh, called from
        /// MutateOwner's finally, copies the stored percentage back. When editing is not possible
        /// MutateOwner returns before that, and the old value stays.
        /// </summary>
        public int MixPercent {
            get => _mixPercent;
            set {
                if (value is < 0 or > 100 || value == _mixPercent) {
                    return;
                }
                MutateOwner(state => LedRuleAuthoringStateEditor.SetLayering(
                    state,
                    LedRuleLayeringMode.Mix,
                    value));
            }
        }

        /// <summary>
        /// Accepts only positive values in custom mode that differ from the stored shared duration,
        /// and writes them into the active mode settings of the current scope.
        /// </summary>
        public int SharedDurationMs {
            get => _sharedDurationMs;
            set {
                if (value <= 0 || !IsCustom || ActiveModeSettings() is not { } settings ||
                    settings.SharedDurationMs == value) {
                    return;
                }
                MutateScope(state => LedRuleAuthoringStateEditor.SetActiveModeSettings(
                    state,
                    ActiveModeSettings(state)! with { SharedDurationMs = value }));
            }
        }

        /// <summary>
        /// Null removes the selected phase's override and non-positive values are rejected. The
        /// change applies only in custom mode with a selected phase, and it rewrites just that
        /// phase, matched by id, inside the active mode settings.
        /// </summary>
        public int? PhaseDurationOverrideMs {
            get => _phaseDurationOverrideMs;
            set {
                if ((value is not null && value <= 0) || value == _phaseDurationOverrideMs ||
                    !IsCustom || SelectedPhaseId is not { } phaseId) {
                    return;
                }
                MutateScope(state => {
                    var settings = ActiveModeSettings(state)!;
                    return LedRuleAuthoringStateEditor.SetActiveModeSettings(state, settings with {
                        Phases = settings.Phases.Select(phase =>
                            phase.Id == phaseId ? phase with { DurationOverrideMs = value } : phase)
                        .ToArray()
                    });
                });
            }
        }

        /// <summary>
        /// Reads the effective duration, override first; writing always stores an override, even
        /// one equal to the shared duration.
        /// </summary>
        public int PhaseDurationMs {
            get => PhaseDurationOverrideMs ?? SharedDurationMs;
            set => PhaseDurationOverrideMs = value;
        }

        public bool HasPhaseDurationOverride => PhaseDurationOverrideMs is not null;

        /// <summary>
        /// The projection is taken from the LED list as it stands when the frame arrives; if the
        /// list is rebuilt later, HasMatchingSnapshot rejects this frame until a new one is
        /// assigned.
        /// </summary>
        public LedPreviewFrameSnapshot? Snapshot {
            get => _snapshot;
            set {
                if (SetProperty(ref _snapshot, value)) {
                    _snapshotProjection = InspectionLeds
                        .Select(led => (led.Identity, led.LogicalIndex))
                        .ToArray();
                    RefreshInspection();
                }
            }
        }

        public LedPreviewContext? CurrentContext {
            get => _currentContext;
            set {
                if (SetProperty(ref _currentContext, value)) {
                    RefreshInspection();
                }
            }
        }

        public bool IsThisRule {
            get => _isThisRule;
            set {
                if (SetProperty(ref _isThisRule, value)) {
                    OnPropertyChanged(nameof(CombinedSelectionStatus));
                    OnPropertyChanged(nameof(ThisRuleSelectionStatus));
                    RefreshInspection();
                }
            }
        }

        public string CombinedSelectionStatus =>
            !IsThisRule ? PhaseStrings.PhaseEditor_Selected_Status : string.Empty;

        public string ThisRuleSelectionStatus =>
            IsThisRule ? PhaseStrings.PhaseEditor_Selected_Status : string.Empty;

        public IReadOnlyDictionary<string, Color> PreviewColors => _previewColors;

        /// <summary>
        /// Changing the selected LED only refreshes the text; the colour map already covers every
        /// LED.
        /// </summary>
        public LedInspectionOption? SelectedInspectionLed {
            get => _selectedInspectionLed;
            set {
                if (SetProperty(ref _selectedInspectionLed, value)) {
                    RefreshInspectionText();
                }
            }
        }

        public string InspectionReason => _inspectionReason;

        public string InspectionDetail => _inspectionDetail;

        /// <summary>
        /// Does nothing after Dispose or during an edit. Values are copied with SetProperty on the
        /// fields so the public setters, which would write back into the authoring state, are
        /// bypassed.
        /// </summary>
        public void Refresh() {
            if (_disposed || _editing) {
                return;
            }
            // The owner subscription follows the workspace selection, so owner edits made
            // elsewhere also trigger Refresh.
            if (!ReferenceEquals(_owner, _workspace.SelectedOwner)) {
                if (_owner is not null) {
                    _owner.PropertyChanged -= OnOwnerChanged;
                }
                _owner = _workspace.SelectedOwner;
                if (_owner is not null) {
                    _owner.PropertyChanged += OnOwnerChanged;
                }
            }

            var settings = ActiveModeSettings();
            // Automatic mode lists no phases; custom mode without settings for the active effect
            // also yields an empty list.
            var phasesSource = IsCustom ? settings?.Phases ?? [] : Array.Empty<LedAuthoringPhase>();
            // Walks backwards so RemoveAt does not shift entries not yet checked.
            for (var index = Phases.Count - 1; index >= 0; --index) {
                if (!phasesSource.Any(phase => phase.Id == Phases[index].Id)) {
                    Phases.RemoveAt(index);
                }
            }
            // Reconciles in place so existing option objects stay bound. For example, stored B, A
            // against source A, B, C: A is moved from 1 to 0, B already sits at 1, and C is
            // inserted at 2.
            for (var targetIndex = 0; targetIndex < phasesSource.Count; ++targetIndex) {
                var phase = phasesSource[targetIndex];
                var option = Phases.FirstOrDefault(stored => stored.Id == phase.Id);
                if (option is null) {
                    option = new LedPhaseOption(phase.Id);
                    Phases.Insert(targetIndex, option);
                } else if (Phases.IndexOf(option) != targetIndex) {
                    Phases.Move(Phases.IndexOf(option), targetIndex);
                }
                option.Number = targetIndex + 1;
                option.RefreshLabel();
                // Shows the override, else the shared duration, else 0.
                option.DurationMs = phase.DurationOverrideMs ?? settings?.SharedDurationMs ?? 0;
                option.IsSelected = phase.Id == SelectedPhaseId;
            }

            // Missing layering falls back to 50, the same default SetLayering uses.
            var mixPercent = _owner?.AuthoringState?.Layering?.MixPercent ?? 50;
            SetProperty(ref _mixPercent, mixPercent, nameof(MixPercent));
            SetProperty(ref _sharedDurationMs, settings?.SharedDurationMs ?? DefaultSharedDurationMs,
                        nameof(SharedDurationMs));
            // Null when there is no selection, the selected id is not in this scope's phases, or
            // that phase has no override.
            SetProperty(ref _phaseDurationOverrideMs,
                        phasesSource.FirstOrDefault(phase => phase.Id == SelectedPhaseId)?.DurationOverrideMs,
                        nameof(PhaseDurationOverrideMs));
            // These properties are computed and have no fields, so each must be announced here by
            // hand after the state changes.
            OnPropertyChanged(nameof(PhaseDurationMs));
            OnPropertyChanged(nameof(HasPhaseDurationOverride));
            OnPropertyChanged(nameof(CanUseSharedDuration));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanCustomize));
            OnPropertyChanged(nameof(IsCustom));
            OnPropertyChanged(nameof(IsPhaseCapable));
            OnPropertyChanged(nameof(IsCheckered));
            OnPropertyChanged(nameof(AutomaticSummary));
            OnPropertyChanged(nameof(CanResumeCustom));
            OnPropertyChanged(nameof(IsThisPhaseScope));
            OnPropertyChanged(nameof(CanAddPhase));
            OnPropertyChanged(nameof(CanRemovePhase));
            OnPropertyChanged(nameof(CanMoveEarlier));
            OnPropertyChanged(nameof(CanMoveLater));
            OnPropertyChanged(nameof(ThisPhaseSelectionStatus));
            OnPropertyChanged(nameof(AllPhasesSelectionStatus));
            OnPropertyChanged(nameof(SelectedPhaseId));
            OnPropertyChanged(nameof(EditingPhaseLabel));
            OnPropertyChanged(nameof(DurationLabel));
            OnPropertyChanged(nameof(CycleLabel));
            OnPropertyChanged(nameof(IsMix));
            OnPropertyChanged(nameof(IsReplace));
            OnPropertyChanged(nameof(LayeringStatus));
            OnPropertyChanged(nameof(ReplaceSelectionStatus));
            OnPropertyChanged(nameof(MixSelectionStatus));
            // The LED list is rebuilt before the colours, because RefreshInspection iterates it
            // and HasMatchingSnapshot compares it with the snapshot projection.
            RefreshInspectionLeds();
            RefreshInspection();
        }

        /// <summary>
        /// Repeat calls return early; afterwards Refresh also returns immediately. The collections
        /// are left as they are.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }
            _disposed = true;
            _workspace.PropertyChanged -= OnWorkspaceChanged;
            _painting.PropertyChanged -= OnPaintingChanged;
            if (_owner is not null) {
                _owner.PropertyChanged -= OnOwnerChanged;
            }
        }

        /// <summary>
        /// If the active effect already keeps two or more custom phases, it only switches to custom
        /// mode and selects the first. Otherwise it builds phases from the automatic settings,
        /// seeds an empty custom state from the automatic one, switches mode and then stores the
        /// new settings in the custom slot.
        /// </summary>
        private void Customize() {
            if (!CanCustomize || IsCustom) {
                return;
            }
            // Written inside the update function and read by the selection callback, which
            // MutateOwner runs only after the update has produced a change.
            string? selected = null;
            MutateScope(
                state => {
                    var effectKey = state.ActiveEffectKey;
                    var effect = state.EffectSettings.TryGetValue(effectKey, out var existing)
                        ? existing
                        : new LedEffectAuthoringSettings();
                    if (effect.Custom.Phases.Count >= 2) {
                        selected = effect.Custom.Phases[0].Id;
                        return LedRuleAuthoringStateEditor.SwitchMode(state, LedAuthoringMode.Custom);
                    }

                    var custom = CreateCustomSettings(state, effect);
                    selected = custom.Phases[0].Id;
                    // A new ordinal-keyed copy, so the earlier state's dictionary is not modified
                    // and the active key has an entry even when it was missing.
                    var effects = state.EffectSettings.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value,
                        StringComparer.Ordinal);
                    effects[effectKey] = effect;
                    // Custom coverage and assignments are copied from automatic only when both are
                    // empty, so an existing custom painting is kept.
                    var switched = LedRuleAuthoringStateEditor.SwitchMode(
                        state with {
                            EffectSettings = effects,
                            Custom = state.Custom.Coverage.Count == 0 &&
                                     state.Custom.Assignments.Count == 0
                                ? state.Automatic
                                : state.Custom
                        },
                        LedAuthoringMode.Custom);
                    // Settings are applied after the switch because SetActiveModeSettings targets
                    // whichever mode is active.
                    return LedRuleAuthoringStateEditor.SetActiveModeSettings(switched, custom);
                },
                () => _painting.SelectPhase(selected, LedPaintingPhaseScope.ThisPhase));
        }

        /// <summary>
        /// Returning to automatic clears the phase selection and widens the painting scope to all
        /// phases.
        /// </summary>
        private void UseAutomatic() {
            if (IsCustom) {
                MutateScope(
                    state => LedRuleAuthoringStateEditor.SwitchMode(
                        state,
                        LedAuthoringMode.Automatic),
                    () => _painting.SelectPhase(null, LedPaintingPhaseScope.AllPhases));
            }
        }

        private void ResumeCustom() {
            if (!CanResumeCustom) {
                return;
            }
            // The first custom phase id is read before the mode switch and selected afterwards.
            var phaseId = ScopeSettings()?.Custom.Phases.FirstOrDefault()?.Id;
            MutateScope(
                state => LedRuleAuthoringStateEditor.SwitchMode(state, LedAuthoringMode.Custom),
                () => _painting.SelectPhase(phaseId, LedPaintingPhaseScope.ThisPhase));
        }

        /// <summary>
        /// Ignores ids that are not in the phase list, and has no effect in automatic mode.
        /// </summary>
        private void SelectPhase(string? id) {
            if (IsCustom && Phases.Any(phase => phase.Id == id)) {
                _painting.SelectPhase(id, LedPaintingPhaseScope.ThisPhase);
                Refresh();
            }
        }

        /// <summary>
        /// The new phase's id is read from the copied state at the index just after the source
        /// phase's position in the list before copying. For example, copying the phase at index 1
        /// selects whatever sits at index 2 afterwards.
        /// </summary>
        private void AddPhase() {
            if (!IsCustom || SelectedPhaseId is not { } id || Phases.Count >= 32) {
                return;
            }
            string? addedId = null;
            MutateScope(
                state => {
                    var copied = LedRuleAuthoringStateEditor.CopyCustomPhase(state, id);
                    var phases = ActiveModeSettings(state)!.Phases;
                    addedId = ActiveModeSettings(copied)!.Phases[phases.ToList()
                        .FindIndex(phase => phase.Id == id) + 1].Id;
                    return copied;
                },
                () => _painting.SelectPhase(addedId, LedPaintingPhaseScope.ThisPhase));
        }

        /// <summary>
        /// Direction is -1 or +1. Moves that would leave the list, and calls with no selection, are
        /// ignored.
        /// </summary>
        private void MovePhase(int direction) {
            var index = Phases.ToList().FindIndex(phase => phase.Id == SelectedPhaseId);
            var destination = index + direction;
            if (!IsCustom || index < 0 || destination < 0 || destination >= Phases.Count) {
                return;
            }
            var id = SelectedPhaseId!;
            MutateScope(state => LedRuleAuthoringStateEditor.MoveCustomPhase(state, id, destination));
        }

        private void RemovePhase() {
            var index = Phases.ToList().FindIndex(phase => phase.Id == SelectedPhaseId);
            if (!IsCustom || index < 0 || Phases.Count <= 2) {
                return;
            }
            var id = SelectedPhaseId!;
            // The neighbour to select is chosen before removal: normally the next phase, but the
            // previous one when removing the last. With three phases, removing index 2 selects
            // index 1.
            var adjacentId = Phases[index == Phases.Count - 1 ? index - 1 : index + 1].Id;
            MutateScope(
                state => LedRuleAuthoringStateEditor.RemoveCustomPhase(state, id),
                () => _painting.SelectPhase(adjacentId, LedPaintingPhaseScope.ThisPhase));
        }

        /// <summary>
        /// Switching mode keeps the stored mix percentage, or 50 when none is stored.
        /// </summary>
        private void SetLayering(LedRuleLayeringMode mode) {
            if (CanEdit) {
                MutateOwner(state => LedRuleAuthoringStateEditor.SetLayering(
                    state,
                    mode,
                    state.Layering?.MixPercent ?? 50));
            }
        }

        /// <summary>
        /// Clears the selected phase's override and fills in the default shared duration if none is
        /// stored, so the phase still ends up with a duration.
        /// </summary>
        private void UseSharedDuration() {
            if (!CanUseSharedDuration || SelectedPhaseId is not { } phaseId) {
                return;
            }
            MutateScope(state => {
                var settings = ActiveModeSettings(state)!;
                return LedRuleAuthoringStateEditor.SetActiveModeSettings(state, settings with {
                    SharedDurationMs = settings.SharedDurationMs ?? DefaultSharedDurationMs,
                    Phases = settings.Phases.Select(phase =>
                        phase.Id == phaseId
                            ? phase with { DurationOverrideMs = null }
                            : phase)
                        .ToArray()
                });
            });
        }

        /// <summary>
        /// With no presentation selected, the update applies to the owner state directly. Otherwise
        /// it applies to that presentation's state, which is written back into the owner; if the
        /// lookup fails, the owner state is returned unchanged and nothing is applied.
        /// </summary>
        private bool MutateScope(Func<LedRuleAuthoringState, LedRuleAuthoringState> update,
                                 Action? selectAfter = null) {
            if (!CanEdit) {
                return false;
            }
            return MutateOwner(ownerState => {
                var presentationId = _painting.SelectedPresentationId;
                if (presentationId is null) {
                    return update(ownerState);
                }
                return _painting.TryGetPresentationAuthoringState(
                    ownerState,
                    presentationId,
                    out var presentationState)
                        ? LedRuleAuthoringStateEditor.SetPresentation(
                            ownerState,
                            presentationId,
                            update(presentationState))
                        : ownerState;
            }, selectAfter);
        }

        /// <summary>
        /// The order matters: set _editing, raise EditSessionStarted, update, then in finally clear
        /// the flag, Refresh and only then raise EditSessionEnded, so listeners see refreshed
        /// properties. The finally block also runs if the update throws.
        /// </summary>
        private bool MutateOwner(Func<LedRuleAuthoringState, LedRuleAuthoringState> update,
                                 Action? selectAfter = null) {
            if (!CanEdit || _workspace.SelectedOwnerRuleId is not { } ruleId) {
                return false;
            }
            _editing = true;
            EditSessionStarted?.Invoke(this, EventArgs.Empty);
            try {
                var changed = _workspace.UpdateOwnerAuthoringState(ruleId, update);
                if (changed && selectAfter is not null) {
                    selectAfter();
                }
                return changed;
            }
            finally {
                _editing = false;
                Refresh();
                EditSessionEnded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns null when editing is not possible. A rule without authoring state gets a minimal
        /// placeholder built from the map id and effect type, used only for reading. With a
        /// presentation selected, the result is that presentation's state, or null if it cannot be
        /// found.
        /// </summary>
        private LedRuleAuthoringState? ScopeState() {
            if (!CanEdit) {
                return null;
            }
            var ownerState = _owner?.AuthoringState;
            if (ownerState is null && _workspace.MapId is { } mapId && _owner is not null) {
                ownerState = new LedRuleAuthoringState {
                    MapId = mapId,
                    ActiveEffectKey = _owner.SelectedEffectType.ToString()
                };
            }
            if (ownerState is null || _painting.SelectedPresentationId is not { } presentationId) {
                return ownerState;
            }
            return _painting.TryGetPresentationAuthoringState(
                ownerState,
                presentationId,
                out var presentationState)
                    ? presentationState
                    : null;
        }

        /// <summary>
        /// Gives the full per-effect settings, both automatic and custom, for the scope's active
        /// effect key.
        /// </summary>
        private LedEffectAuthoringSettings? ScopeSettings() {
            return ScopeState() is { ActiveEffectKey: { } effectKey } state &&
                   state.EffectSettings.TryGetValue(effectKey, out var settings)
                       ? settings
                       : null;
        }

        private LedEffectModeSettings? ActiveModeSettings() {
            return ScopeState() is { } state ? ActiveModeSettings(state) : null;
        }

        /// <summary>
        /// Picks the Custom or Automatic settings of the active effect according to ActiveMode;
        /// null when there is no key or no entry for it.
        /// </summary>
        private static LedEffectModeSettings? ActiveModeSettings(LedRuleAuthoringState state) {
            return state.ActiveEffectKey is { } effectKey &&
                   state.EffectSettings.TryGetValue(effectKey, out var settings)
                       ? state.ActiveMode == LedAuthoringMode.Custom
                           ? settings.Custom
                           : settings.Automatic
                       : null;
        }

        /// <summary>
        /// An automatic list with at least two phases is cloned with fresh ids, so custom phases
        /// never share ids with automatic ones. Otherwise two phases are generated from the
        /// effect's period.
        /// </summary>
        private LedEffectModeSettings CreateCustomSettings(
            LedRuleAuthoringState state,
            LedEffectAuthoringSettings effect) {
            var automatic = effect.Automatic;
            if (automatic.Phases.Count >= 2) {
                return automatic with {
                    Phases = automatic.Phases
                        .Select(phase => phase with { Id = Guid.CreateVersion7().ToString() })
                        .ToArray()
                };
            }

            var twoPhase = state.ActiveEffectKey == "Pulse";
            var shared = GetScopeEffect(state) switch {
                PulseEffect pulse => pulse.PeriodMs,
                AlternatingPairEffect alternating => alternating.PeriodMs,
                _ => DefaultSharedDurationMs
            };
            // A pulse splits the period: 1001 ms gives 500 then 501, so the second phase gets a
            // 501 override and the shared duration is 500. An alternating pair gives both phases
            // the full period, for example 800 and 800, with no override.
            var firstDuration = twoPhase ? shared / 2 : shared;
            var secondDuration = twoPhase ? shared - firstDuration : firstDuration;
            var firstVariant = twoPhase ? automatic.PulseFrom?.Kind == LedColorAssignmentKind.Transparent
                ? "Transparent"
                : "Base" : "A";
            var secondVariant = twoPhase ? "Peak" : "B";
            return new LedEffectModeSettings {
                SharedDurationMs = firstDuration,
                PulseFrom = automatic.PulseFrom,
                Phases = [
                    new LedAuthoringPhase {
                        // Version 7 GUIDs are time-ordered, so ids created in sequence also sort
                        // in sequence.
                        Id = Guid.CreateVersion7().ToString(),
                        GeneratedVariant = firstVariant
                    },
                    new LedAuthoringPhase {
                        Id = Guid.CreateVersion7().ToString(),
                        GeneratedVariant = secondVariant,
                        DurationOverrideMs = secondDuration == firstDuration
                            ? null
                            : secondDuration
                    }
                ]
            };
        }

        /// <summary>
        /// The effect is restored from the authoring state when possible, otherwise taken from the
        /// owner's built rule.
        /// </summary>
        private ILedEffect? GetScopeEffect(LedRuleAuthoringState state) {
            if (state.ActiveEffectKey is not { } effectKey) {
                return null;
            }
            return LedRuleAuthoringStateEditor.RestoreEffect(state, effectKey) ??
                   _owner?.BuildRule().Then;
        }

        /// <summary>
        /// Flattens every cluster, group and LED that has an identity and is identity-editable,
        /// naming each with a one-based offset within its group. If identity, index and name all
        /// match the current list, nothing is rebuilt, so the selection and any matching snapshot
        /// stay valid.
        /// </summary>
        private void RefreshInspectionLeds() {
            var priorId = SelectedInspectionLed?.Identity;
            var leds = _painting.Clusters
                .SelectMany(cluster => cluster.Groups.SelectMany(group => group.Leds
                    .Where(led => led.Identity is not null && led.IsIdentityEditable)
                    .Select(led => new LedInspectionOption(
                        led.Identity!,
                        LedAddressFormatter.FormatLed(
                            cluster.Name,
                            group.Name,
                            led.GroupOffset + 1),
                        led.LogicalIndex))))
                .ToArray();
            if (leds.Length == InspectionLeds.Count &&
                leds.Zip(InspectionLeds).All(pair => pair.First.Identity == pair.Second.Identity &&
                    pair.First.LogicalIndex == pair.Second.LogicalIndex &&
                    pair.First.Name == pair.Second.Name)) {
                return;
            }
            InspectionLeds.Clear();
            foreach (var led in leds) {
                InspectionLeds.Add(led);
            }
            // Keeps the previous selection by identity, otherwise the first LED; the setter then
            // refreshes the text.
            SelectedInspectionLed = InspectionLeds.FirstOrDefault(led => led.Identity == priorId) ??
                                    InspectionLeds.FirstOrDefault();
        }

        /// <summary>
        /// Without a matching snapshot, or for LEDs whose index lies outside the frame, no colour
        /// is recorded. Combined mode copies the final frame colour as opaque. This-rule mode uses
        /// the owner's last Applied or ZeroMix contribution with its clamped raw opacity as alpha,
        /// so 0.5 becomes 127.5 and rounds to 128; with no such contribution the LED is
        /// transparent.
        /// </summary>
        private void RefreshInspection() {
            var colors = new Dictionary<string, Color>(StringComparer.Ordinal);
            var matchingSnapshot = HasMatchingSnapshot();
            foreach (var led in InspectionLeds) {
                if (matchingSnapshot && led.LogicalIndex >= 0 &&
                    led.LogicalIndex < _snapshot!.Colors.Count) {
                    if (IsThisRule) {
                        var contribution = _snapshot.Diagnostics?.Contributions.LastOrDefault(item =>
                            item.RuleId == _workspace.SelectedOwnerRuleId &&
                            item.LedIndex == led.LogicalIndex &&
                            item.Reason is LedContributionReason.ZeroMix or
                                LedContributionReason.Applied);
                        colors[led.Identity] = contribution is null
                            ? Colors.Transparent
                            : Color.FromArgb(
                                (byte)Math.Round(
                                    Math.Clamp(contribution.RawOpacity, 0.0f, 1.0f) * 255),
                                contribution.RawColor.R,
                                contribution.RawColor.G,
                                contribution.RawColor.B);
                    } else {
                        var color = _snapshot.Colors[led.LogicalIndex];
                        colors[led.Identity] = Color.FromRgb(color.R, color.G, color.B);
                    }
                }
            }
            _previewColors = colors;
            OnPropertyChanged(nameof(PreviewColors));
            RefreshInspectionText();
        }

        /// <summary>
        /// Falls back to the no-frame text when the snapshot does not match, carries no
        /// diagnostics, or no LED is selected.
        /// </summary>
        private void RefreshInspectionText() {
            if (!HasMatchingSnapshot() || _snapshot?.Diagnostics is not { } diagnostics ||
                SelectedInspectionLed is not { } led) {
                SetProperty(ref _inspectionReason, PhaseStrings.Inspection_NoFrame,
                            nameof(InspectionReason));
                SetProperty(ref _inspectionDetail, string.Empty, nameof(InspectionDetail));
                return;
            }
            var contributions = diagnostics.Contributions
                .Where(item => item.LedIndex == led.LogicalIndex)
                .ToArray();
            // Only the owner's last contribution to this LED counts, and entries after it are
            // treated as layers above it.
            var ownerIndex = Array.FindLastIndex(contributions, item => item.RuleId ==
                                                                       _workspace.SelectedOwnerRuleId);
            var ownerContribution = ownerIndex < 0 ? null : contributions[ownerIndex];
            double mixed = ownerContribution?.Reason == LedContributionReason.Applied
                ? ownerContribution.Alpha
                : 0.0f;
            LedRuleContribution? covering = null;
            // Each later Applied layer scales the owner's share by one minus its alpha: an owner
            // alpha of 0.8 under a 0.5 layer leaves about 0.4, shown as 40. The last later layer
            // with alpha of at least 1 counts as covering.
            for (var index = ownerIndex + 1; index < contributions.Length; ++index) {
                var contribution = contributions[index];
                if (contribution.Reason == LedContributionReason.Applied) {
                    mixed *= 1.0f - Math.Clamp(contribution.Alpha, 0.0f, 1.0f);
                    if (contribution.Alpha >= 1.0f) {
                        covering = contribution;
                    }
                }
            }
            // The covered message is used only when the owner actually applied; it names the
            // covering rule, or falls back to its id when no editor has that id.
            var reason = ownerContribution?.Reason == LedContributionReason.Applied &&
                         covering is not null
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                PhaseStrings.Inspection_Covered_Format,
                                _workspace.RuleEditors.FirstOrDefault(editor =>
                                    editor.RuleId == covering.RuleId)?.RuleName ?? covering.RuleId)
                : ownerContribution is null
                    ? PhaseStrings.Inspection_NoContribution
                    : ReasonText(ownerContribution.Reason);
            // The mixed percentage is shown only when the owner applied, nothing covers it, and
            // its share is strictly between 0 and 1.
            var detail = covering is null && ownerContribution?.Reason ==
                LedContributionReason.Applied && mixed > 0 && mixed < 1
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    PhaseStrings.Inspection_Mixed_Format,
                                    Math.Round(mixed * 100))
                    : string.Empty;
            SetProperty(ref _inspectionReason, reason, nameof(InspectionReason));
            SetProperty(ref _inspectionDetail, detail, nameof(InspectionDetail));
        }

        /// <summary>
        /// Device, profile and map must match across snapshot, current context and workspace, and
        /// the LED projection must equal the current list. A diagnostics map id that is empty, or a
        /// profile id equal to Guid.Empty, is accepted without comparison.
        /// </summary>
        private bool HasMatchingSnapshot() {
            return _currentContext is { } context && _snapshot?.Diagnostics is not null &&
                   string.Equals(_snapshot.Context.DeviceId, context.DeviceId,
                                 StringComparison.Ordinal) &&
                   _snapshot.Context.ProfileId == context.ProfileId &&
                   string.Equals(_snapshot.Context.MapId, context.MapId,
                                 StringComparison.Ordinal) &&
                   string.Equals(context.MapId, _workspace.MapId,
                                 StringComparison.Ordinal) &&
                   _snapshotProjection.Length == InspectionLeds.Count &&
                   _snapshotProjection.Zip(InspectionLeds).All(pair =>
                       pair.First.Identity == pair.Second.Identity &&
                       pair.First.LogicalIndex == pair.Second.LogicalIndex) &&
                   (string.IsNullOrEmpty(_snapshot.Diagnostics.MapId) ||
                    string.Equals(_snapshot.Diagnostics.MapId, _snapshot.Context.MapId,
                                  StringComparison.Ordinal)) &&
                   (_snapshot.Diagnostics.ProfileId == Guid.Empty ||
                    _snapshot.Diagnostics.ProfileId == _snapshot.Context.ProfileId);
        }

        /// <summary>
        /// Any reason not listed here maps to the unsupported text.
        /// </summary>
        private static string ReasonText(LedContributionReason reason) {
            return reason switch {
                LedContributionReason.Applied => PhaseStrings.Inspection_Applied,
                LedContributionReason.ZeroMix => PhaseStrings.Inspection_ZeroMix,
                LedContributionReason.WaitingTurn => PhaseStrings.Inspection_Waiting,
                LedContributionReason.UnavailableTelemetry => PhaseStrings.Inspection_Unavailable,
                LedContributionReason.StaleTelemetry => PhaseStrings.Inspection_Stale,
                LedContributionReason.Inactive => PhaseStrings.Inspection_Inactive,
                LedContributionReason.Transparent => PhaseStrings.Inspection_Transparent,
                LedContributionReason.OffPhase => PhaseStrings.Inspection_OffPhase,
                LedContributionReason.DisabledGroup => PhaseStrings.Inspection_Disabled,
                LedContributionReason.Excluded => PhaseStrings.Inspection_Excluded,
                LedContributionReason.OutsideTarget => PhaseStrings.Inspection_Outside,
                LedContributionReason.Unresolved => PhaseStrings.Inspection_Unresolved,
                LedContributionReason.RenderFailed => PhaseStrings.Inspection_RenderFailed,
                _ => PhaseStrings.Inspection_Unsupported
            };
        }

        /// <summary>
        /// Only a change of selected owner or map affects this panel.
        /// </summary>
        private void OnWorkspaceChanged(object? sender,
                                        System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName is nameof(LedRulesWorkspaceViewModel.SelectedOwner) or
                     nameof(LedRulesWorkspaceViewModel.MapId)) {
                Refresh();
            }
        }

        /// <summary>
        /// Changes to state, effect type, source or edit permissions can change what the owner
        /// exposes, so each one triggers Refresh.
        /// </summary>
        private void OnOwnerChanged(object? sender,
                                    System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName is nameof(LedRuleEditorViewModel.AuthoringState) or
                     nameof(LedRuleEditorViewModel.SelectedEffectType) or
                     nameof(LedRuleEditorViewModel.Source) or
                     nameof(LedRuleEditorViewModel.CanEditAppearance) or
                     nameof(LedRuleEditorViewModel.CanEditLeds)) {
                Refresh();
            }
        }

        /// <summary>
        /// A Clusters change reaches RefreshInspectionLeds through Refresh and rebuilds the LED
        /// list.
        /// </summary>
        private void OnPaintingChanged(object? sender,
                                       System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName is nameof(LedRulePaintingViewModel.SelectedPresentationId) or
                     nameof(LedRulePaintingViewModel.SelectedPhaseId) or
                     nameof(LedRulePaintingViewModel.PhaseScope) or
                     nameof(LedRulePaintingViewModel.Clusters)) {
                Refresh();
            }
        }
    }
}
