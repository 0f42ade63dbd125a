/*
 * Backs one LED rule card by loading a ConditionalRule into editable properties: name, priority,
 * display timing, target, an editable condition tree and a per-type effect editor. It tracks which
 * of condition, effect and target the user actually touched, and BuildRule passes the untouched
 * parts of the loaded rule through unchanged. LoadRule sets _suppressRuleChanged for its whole
 * body, so its own property writes neither mark anything dirty nor fire RuleChanged. After that,
 * every edit path ends in RaiseRuleChanged, which rechecks telemetry field availability, re-raises
 * the presentation properties and fires RuleChanged. Switching effect type replaces ActiveEditor,
 * and when an authoring state exists for the current map, the outgoing effect is captured into it
 * and a stored effect for the new type can be restored. The rest of the class turns the condition,
 * effect and target into localized summary sentences, preview brushes, swatch marks and placement
 * choices.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Localization;
using SimOs.ViewModels.Led.Effects;
using SimOs.Resources.Strings;
using MeasurementPreferences = SimOs.Models.MeasurementPreferences;

namespace SimOs.ViewModels.Led;

/// <summary>
/// Provides the view model class for the LED rule editor.
/// </summary>
/// <remarks>
/// The card reads "when [condition] → [effect] on [target]".
/// <see cref="BuildRule"/> converts that card back to a
/// <see cref="ConditionalRule{TEffect}"/>.
/// </remarks>
[ServiceRegistration]
public partial class LedRuleEditorViewModel : ObservableObject
{
    /// <summary>
    /// Optional. When it is null, CreateEditor builds a new MatrixFontRegistry for every glyph
    /// editor it creates.
    /// </summary>
    private readonly MatrixFontRegistry? _fontRegistry;
    /// <summary>
    /// Optional, and read only for measurement preferences. Those fall back to the default struct
    /// when this or its configuration is null.
    /// </summary>
    private readonly ApplicationCore? _applicationCore;
    /// <summary>
    /// True only while LoadRule runs. While it is set, change handlers neither set the dirty flags
    /// nor raise RuleChanged. Effect-type switches also skip the managed-rule guard and all
    /// authoring-state bookkeeping.
    /// </summary>
    private bool _suppressRuleChanged;
    /// <summary>
    /// The rule last given to LoadRule. BuildRule starts from it so properties this card does not
    /// show are kept, and it returns its untouched condition, effect and target verbatim.
    /// </summary>
    private ConditionalRule<ILedEffect>? _loadedRule;
    /// <summary>
    /// What the active editor produced right after loading the rule's effect. BuildPreservedEffect
    /// uses it as the baseline for PreserveEffectChanges. It is null when the loaded effect type is
    /// unsupported.
    /// </summary>
    private ILedEffect? _initialEditorEffect;
    /// <summary>
    /// Domain form of the condition as first loaded, or the always-true sentinel when there was
    /// none. BuildRule passes it to ApplyConditionChanges as the baseline.
    /// </summary>
    private ConditionExpression? _initialEditorCondition;
    /// <summary>
    /// The three dirty flags are cleared by LoadRule and only ever set with |=
    /// !_suppressRuleChanged, so they turn on for user edits and never for load-time writes. While
    /// a flag is false, BuildRule takes that part straight from the loaded rule.
    /// </summary>
    private bool _effectChanged;
    private bool _conditionChanged;
    private bool _targetChanged;
    /// <summary>
    /// Private per-map sidecar that can hold effects for the types the user switched away from.
    /// LoadRule sets it to null, and it is replaced only by results of LedRuleAuthoringStateEditor
    /// calls or by a clone from SetAuthoringState.
    /// </summary>
    private LedRuleAuthoringState? _authoringState;
    /// <summary>
    /// The built-in default for this rule, set through SetShippedRule. IsEdited, ResetToDefault and
    /// the edge placement-light option depend on it.
    /// </summary>
    private ConditionalRule<ILedEffect>? _shippedRule;
    private LedMap? _ledMap;

    /// <summary>
    /// Gets or sets the identifier of the LED map the authoring state belongs to.
    /// </summary>
    internal string? AuthoringMapId { get; set; }

    /// <summary>
    /// Gets or sets the bound LED map; setting it resizes an engine-speed bar editor.
    /// </summary>
    internal LedMap? LedMap
    {
        get => _ledMap;
        set
        {
            _ledMap = value;
            // Only the engine-speed bar editor depends on the map. Its length is the longest LED
            // range the current target resolves to on the new map, or 0 when the map is null.
            if (ActiveEditor is RpmBarEffectEditorViewModel rpmBarEditor)
            {
                rpmBarEditor.BarLedCount = RpmBarLedCount();
            }
        }
    }

    /// <summary>
    /// Maps a boolean telemetry property, matched by exact ordinal name, to ready-made on and off
    /// phrases and to the connector word placed before them. DescribeToggle and DetermineConnector
    /// read it. A property not listed falls back to the generic is-on/is-off fragment and the
    /// 'when' connector. Example: Telemetry.PitLimiterActive tested with IsTrue uses the While
    /// connector and the PitLimiterActive on phrase.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ToggleTemplate> KnownToggles =
        new Dictionary<string, ToggleTemplate>(StringComparer.Ordinal)
        {
            ["Telemetry.AbsActive"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_AbsActive_On,
                LedWorkspaceStrings.RuleCard_Toggle_AbsActive_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.TractionControlActive"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_TractionControlActive_On,
                LedWorkspaceStrings.RuleCard_Toggle_TractionControlActive_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.AbsEnabled"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_AbsEnabled_On,
                LedWorkspaceStrings.RuleCard_Toggle_AbsEnabled_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.TractionControlEnabled"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_TractionControlEnabled_On,
                LedWorkspaceStrings.RuleCard_Toggle_TractionControlEnabled_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.DrsActive"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_DrsActive_On,
                LedWorkspaceStrings.RuleCard_Toggle_DrsActive_Off,
                LedWorkspaceStrings.RuleCard_Connector_While),
            ["Telemetry.DrsAvailable"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_DrsAvailable_On,
                LedWorkspaceStrings.RuleCard_Toggle_DrsAvailable_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.PitLimiterActive"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_PitLimiterActive_On,
                LedWorkspaceStrings.RuleCard_Toggle_PitLimiterActive_Off,
                LedWorkspaceStrings.RuleCard_Connector_While),
            ["Telemetry.LowFuelWarning"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_LowFuelWarning_On,
                LedWorkspaceStrings.RuleCard_Toggle_LowFuelWarning_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.SpotterCarLeft"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_SpotterCarLeft_On,
                LedWorkspaceStrings.RuleCard_Toggle_SpotterCarLeft_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.SpotterCarRight"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_SpotterCarRight_On,
                LedWorkspaceStrings.RuleCard_Toggle_SpotterCarRight_Off,
                LedWorkspaceStrings.RuleCard_Connector_When),
            ["Telemetry.InPitLane"] = new(
                LedWorkspaceStrings.RuleCard_Toggle_InPitLane_On,
                LedWorkspaceStrings.RuleCard_Toggle_InPitLane_Off,
                LedWorkspaceStrings.RuleCard_Connector_While),
        };

    /// <summary>
    /// Gets or sets the lookup for a property's current numeric value.
    /// </summary>
    public static Func<string, double?> LiveNumericLookup { get; set; } = _ => null;

    /// <summary>
    /// Gets or sets the lookup for a property's current text value.
    /// </summary>
    public static Func<string, string?> LiveStringLookup { get; set; } = _ => null;

    /// <summary>
    /// Runs once, before the type is first used, so the workspace string resources reach
    /// EnumDisplayNames before any card shows enum names.
    /// </summary>
    static LedRuleEditorViewModel()
    {
        EnumDisplayNames.Register(LedWorkspaceStrings.ResourceManager);
    }

    /// <summary>
    /// Fields the current condition reads but the selected telemetry source does not provide. It is
    /// replaced only when RefreshTelemetryAvailability finds a different list, so the two dependent
    /// properties are raised only on a real change.
    /// </summary>
    private IReadOnlyList<string> _unavailableTelemetryFields = Array.Empty<string>();

    /// <summary>
    /// Gets the groups targeted by a multi-group rule.
    /// </summary>
    public ObservableCollection<string> TargetIds { get; } = new();

    /// <summary>
    /// Gets the preset colour swatches.
    /// </summary>
    public ObservableCollection<LedRuleColorSwatch> Swatches { get; } = new();

    /// <summary>
    /// Gets the placement choices offered for this map.
    /// </summary>
    public ObservableCollection<LedRuleWhereOption> WhereOptions { get; } = new();

    /// <summary>
    /// Starts with a solid-colour editor, so ActiveEditor holds an editor from construction on, and
    /// subscribes to its Changed event and to the target list. _loadedRule and _shippedRule are
    /// still null here, so the placement-light options hold only the four fixed entries.
    /// </summary>
    public LedRuleEditorViewModel(MatrixFontRegistry? fontRegistry = null, ApplicationCore? applicationCore = null)
    {
        _fontRegistry = fontRegistry;
        _applicationCore = applicationCore;
        ActiveEditor = CreateEditor(EffectType.Solid);
        ActiveEditor.Changed += OnActiveEditorChanged;
        TargetIds.CollectionChanged += OnTargetIdsChanged;
        RefreshSwatches();
        RefreshPlacementLightOptions();
    }

    /// <summary>
    /// Every add, remove or clear on TargetIds lands here. It marks the target dirty unless a load
    /// is running, raises the properties that depend on the list, re-marks the where options, then
    /// goes through RaiseRuleChanged. The clear and the adds inside LoadRule therefore leave
    /// _targetChanged false.
    /// </summary>
    private void OnTargetIdsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _targetChanged |= !_suppressRuleChanged;
        OnPropertyChanged(nameof(AvailableGroupsToAdd));
        OnPropertyChanged(nameof(CollapsedSummary));
        RefreshWhereSelection();
        RaiseRuleChanged();
    }

    /// <summary>
    /// Gets every concrete group that can be added to the card's target set (<see cref="AvailableGroupIds"/> minus the groups already selected).
    /// </summary>
    public IEnumerable<string> AvailableGroupsToAdd => AvailableGroupIds.Except(TargetIds);

    /// <summary>
    /// Blank ids and ids already present are ignored, so TargetIds stays free of duplicates. A
    /// successful add fires OnTargetIdsChanged.
    /// </summary>
    [RelayCommand]
    private void AddTargetGroup(string? groupId)
    {
        if (string.IsNullOrEmpty(groupId) || TargetIds.Contains(groupId))
        {
            return;
        }

        TargetIds.Add(groupId);
    }

    /// <summary>
    /// Blank ids are ignored. Removing an id that is not in the list returns false and raises no
    /// collection event, so nothing is marked changed.
    /// </summary>
    [RelayCommand]
    private void RemoveTargetGroup(string? groupId)
    {
        if (string.IsNullOrEmpty(groupId))
        {
            return;
        }

        TargetIds.Remove(groupId);
    }

    /// <summary>
    /// Sparse per-group light choices: a group set to Whole has no entry, so a missing key reads as
    /// Whole. Entries can outlive their group in TargetIds, because BuildPlacementLights filters
    /// them down to the current targets.
    /// </summary>
    private readonly Dictionary<string, PlacementLight> _placementLights = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the placement light applied to a group, <see cref="PlacementLight.Whole "/> when
    /// none is set. Only non-default lights are tracked.
    /// </summary>
    public PlacementLight GetPlacementLight(string groupId)
        => _placementLights.TryGetValue(groupId, out var light) ? light : PlacementLight.Whole;

    /// <summary>
    /// Sets the placement light applied to a group: <see cref="PlacementLight.Whole "/> removes
    /// the entry.
    /// </summary>
    public void SetPlacementLight(string groupId, PlacementLight light)
    {
        // Null or empty group ids throw.
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        // Setting the light a group already has is a no-op: no dirty flag is set and RuleChanged
        // does not fire.
        if (GetPlacementLight(groupId) == light)
        {
            return;
        }

        // Whole is stored as the absence of an entry. This lets BuildPlacementLights return null
        // when every selected group is whole.
        if (light == PlacementLight.Whole)
        {
            _placementLights.Remove(groupId);
        }
        else
        {
            _placementLights[groupId] = light;
        }

        _targetChanged |= !_suppressRuleChanged;
        RaiseRuleChanged();
    }

    /// <summary>
    /// Union of the Lights maps of the loaded and shipped rules, rebuilt by
    /// RefreshPlacementLightOptions. When the edge-of-each option is picked, each group gets its
    /// entry from here, or Whole when it has none.
    /// </summary>
    private Dictionary<string, PlacementLight> _edgeLights = new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the placement-light choices for the selected groups, led by the
    /// whole-group default. The edge entry appears only when the loaded or
    /// shipped rule names placement lights of its own.
    /// </summary>
    public IReadOnlyList<LedPlacementLightOption> PlacementLightOptions { get; private set; } = [];

    /// <summary>
    /// Occurs when the rule visibly changes, either through a direct property
    /// edit here or by changing the active editor, and the presentation
    /// captions (preview, summary sentence) are refreshed.
    /// </summary>
    public event EventHandler? RuleChanged;

    /// <summary>
    /// Gets or sets the identifier of the rule this editor authors. A blank
    /// identifier creates a new rule.
    /// </summary>
    [ObservableProperty]
    public partial string RuleId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets where the rule comes from, which decides what may be edited.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocked))]
    [NotifyPropertyChangedFor(nameof(IsSidebarOwned))]
    [NotifyPropertyChangedFor(nameof(IsSidebarRule))]
    [NotifyPropertyChangedFor(nameof(IsSystemDefault))]
    [NotifyPropertyChangedFor(nameof(CanEditRule))]
    [NotifyPropertyChangedFor(nameof(CanEditAppearance))]
    [NotifyPropertyChangedFor(nameof(CanChangeEffectType))]
    [NotifyPropertyChangedFor(nameof(CanEditLeds))]
    [NotifyPropertyChangedFor(nameof(CanOpenIndividualLeds))]
    [NotifyPropertyChangedFor(nameof(CanDeleteRule))]
    public partial RuleSource Source { get; set; }

    /// <summary>
    /// Gets or sets the section the rule is listed under.
    /// </summary>
    [ObservableProperty]
    public partial string? SectionId { get; set; }

    /// <summary>Gets whether this rule may be deleted.</summary>
    public bool CanDeleteRule => BuiltInLedRules.CanDelete(Source, _loadedRule?.Then);

    /// <summary>Gets whether a shipped default exists for this rule.</summary>
    public bool HasShippedDefault => _shippedRule is not null;

    /// <summary>Gets whether the working rule differs from its shipped default.</summary>
    public bool IsEdited => _shippedRule is { } shipped && BuiltInLedRules.IsEdited(BuildRule(), shipped);

    /// <summary>
    /// Stores the shipped default and re-raises what compares against it. The placement-light
    /// options are rebuilt because the shipped rule's Lights can add the edge-of-each entry.
    /// </summary>
    internal void SetShippedRule(ConditionalRule<ILedEffect>? shipped)
    {
        _shippedRule = shipped;
        OnPropertyChanged(nameof(HasShippedDefault));
        OnPropertyChanged(nameof(IsEdited));
        OnPropertyChanged(nameof(CanResetToDefault));
        RefreshPlacementLightOptions();
    }

    /// <summary>
    /// Reverts the card to its shipped default.
    /// </summary>
    public void ResetToDefault()
    {
        // Does nothing without a shipped rule. Otherwise BuiltInLedRules.ResetToDefault combines
        // the current working rule with the shipped one, and the result goes through LoadRule,
        // which clears every dirty flag and drops the authoring state.
        if (_shippedRule is not { } shipped)
        {
            return;
        }

        LoadRule(BuiltInLedRules.ResetToDefault(BuildRule(), shipped));
    }

    /// <summary>Gets whether the rule is not a plain user rule.</summary>
    public bool IsLocked => Source != RuleSource.User;

    /// <summary>Gets whether the rule is owned by a sidebar panel.</summary>
    public bool IsSidebarOwned => Source is RuleSource.Sidebar or RuleSource.SidebarColor or RuleSource.SidebarGradient or RuleSource.SidebarQuick;

    /// <summary>Gets whether the rule is a system default.</summary>
    public bool IsSystemDefault => Source == RuleSource.SystemDefault;

    /// <summary>Gets whether the rule is shown as a sidebar rule.</summary>
    public bool IsSidebarRule => IsSidebarOwned;

    /// <summary>Gets whether the rule's condition, effect and target may be edited here.</summary>
    public bool CanEditRule => !IsSidebarRule && Source != RuleSource.UltraLink;

    /// <summary>Gets whether the rule's colours may be edited here.</summary>
    public bool CanEditAppearance => CanEditRule || IsManagedFlagOwner;

    /// <summary>Gets whether the effect type may be switched.</summary>
    public bool CanChangeEffectType => CanEditRule && IsEffectSupported;

    /// <summary>Gets whether this is the managed rule that owns the race-flag colours.</summary>
    public bool IsManagedFlagOwner =>
        Source == RuleSource.DrivingAlert
        && string.Equals(RuleId, "driving-alert-flags", StringComparison.Ordinal)
        && _loadedRule?.Then is FlagColorMapEffect;

    /// <summary>Gets whether the LEDs of the effect may be edited.</summary>
    public bool CanEditLeds => CanEditAppearance && IsEffectSupported;

    /// <summary>Gets whether the rule targets individual LEDs.</summary>
    public bool TargetsIndividualLeds => TargetKind == RuleTargetKind.Selection;

    /// <summary>Gets whether the effect paints each LED its own colour.</summary>
    public bool UsesPerLedColors => SelectedEffectType == EffectType.PerLedColors;

    /// <summary>Gets whether the rule belongs on the individual-LED tab.</summary>
    public bool IsPerLedTabRule => TargetsIndividualLeds || UsesPerLedColors;

    /// <summary>Gets whether the individual-LED editor can be opened.</summary>
    public bool CanOpenIndividualLeds => IsPerLedTabRule && CanEditLeds;

    /// <summary>
    /// Gets a detached copy of the authoring state, or <c>null</c> when none is loaded.
    /// </summary>
    public LedRuleAuthoringState? AuthoringState
        => _authoringState is not null ? LedRuleAuthoringStateEditor.Clone(_authoringState) : null;

    /// <summary>
    /// Keeps its own clone, so later changes to the caller's object do not reach this card.
    /// RuleChanged is raised because BuildAuthoringState reads this state.
    /// </summary>
    internal void SetAuthoringState(LedRuleAuthoringState? state)
    {
        _authoringState = state is null ? null : LedRuleAuthoringStateEditor.Clone(state);
        OnPropertyChanged(nameof(AuthoringState));
        RaiseRuleChanged();
    }

    /// <summary>
    /// Placeholder name until LoadRule overwrites it.
    /// </summary>
    [ObservableProperty]
    public partial string RuleName { get; set; } = "New rule";

    [ObservableProperty]
    public partial int Priority { get; set; }

    /// <summary>
    /// Display cap in milliseconds; null means no cap. MaxDisplayValue and RedisplayValue round
    /// doubles from the view into these two.
    /// </summary>
    [ObservableProperty]
    public partial int? MaxDisplayMs { get; set; }

    [ObservableProperty]
    public partial int? RedisplayAfterMs { get; set; }

    [ObservableProperty]
    public partial bool AllowCoDisplay { get; set; }

    /// <summary>
    /// BuildRule copies this even for rules it cannot edit, which otherwise come back exactly as
    /// loaded.
    /// </summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; } = true;

    [ObservableProperty]
    public partial bool IsActive { get; set; }

    [ObservableProperty]
    public partial bool IsUnassigned { get; set; }

    [ObservableProperty]
    public partial bool IsRecentlyCreated { get; set; }

    /// <summary>
    /// Gets or sets the telemetry source the condition is checked against.
    /// </summary>
    [ObservableProperty]
    public partial string? TelemetrySourceId { get; set; }

    /// <summary>Gets whether the condition reads fields the telemetry source does not provide.</summary>
    public bool IsTelemetryUnavailable => _unavailableTelemetryFields.Count > 0;

    /// <summary>Gets the tooltip naming the unprovided fields.</summary>
    public string UnavailableTelemetryMessage => _unavailableTelemetryFields.Count != 0
        ? string.Format(
            CultureInfo.CurrentCulture,
            LedWorkspaceStrings.RuleCard_UnavailableField_Tooltip,
            string.Join(", ", _unavailableTelemetryFields))
        : string.Empty;

    /// <summary>
    /// These generated hooks run only when the value actually changes, and each one goes to
    /// RaiseRuleChanged. None of them sets a dirty flag, because BuildRule copies these values from
    /// the properties unconditionally.
    /// </summary>
    partial void OnSectionIdChanged(string? value) => RaiseRuleChanged();

    partial void OnRuleNameChanged(string value) => RaiseRuleChanged();

    partial void OnPriorityChanged(int value) => RaiseRuleChanged();

    partial void OnMaxDisplayMsChanged(int? value) => RaiseRuleChanged();

    partial void OnRedisplayAfterMsChanged(int? value) => RaiseRuleChanged();

    partial void OnAllowCoDisplayChanged(bool value) => RaiseRuleChanged();

    partial void OnIsEnabledChanged(bool value) => RaiseRuleChanged();

    /// <summary>
    /// A different telemetry source can change which fields are unprovided, so only availability is
    /// rechecked. The rule itself is unchanged and RuleChanged does not fire.
    /// </summary>
    partial void OnTelemetrySourceIdChanged(string? value)
        => RefreshTelemetryAvailability();

    /// <summary>
    /// Gets or sets the effect that will be rendered when this rule is activated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveEditor))]
    [NotifyPropertyChangedFor(nameof(CollapsedSummary))]
    [NotifyPropertyChangedFor(nameof(AvailableEffectTypes))]
    [NotifyPropertyChangedFor(nameof(UsesPerLedColors))]
    [NotifyPropertyChangedFor(nameof(IsPerLedTabRule))]
    [NotifyPropertyChangedFor(nameof(CanOpenIndividualLeds))]
    public partial EffectType SelectedEffectType { get; set; }

    /// <summary>
    /// Runs after SelectedEffectType changes. Outside a load it refuses managed rules, captures the
    /// outgoing effect into the authoring state, creates a fresh editor for the new type, and
    /// restores a stored effect for that type when RestoreEffect returns one of the same type.
    /// During a load only the editor swap and the notifications happen.
    /// </summary>
    partial void OnSelectedEffectTypeChanged(EffectType value)
    {
        // The guard is skipped during LoadRule, because loading a sidebar-owned or UltraLink rule
        // still has to select its effect type.
        if (!_suppressRuleChanged && !CanEditRule)
        {
            throw new InvalidOperationException(
                "Managed rule effects must use their owning editor.");
        }

        // Record the effect being left before the editor changes.
        if (!_suppressRuleChanged && ActiveEditor is not null)
        {
            // ActiveEditor is still the outgoing editor here, so its effect has to be built before
            // it is replaced.
            var leaving = ActiveEditor.BuildEffect();
            string? leavingKey = ResolveEffectType(leaving)?.ToString();
            // The state is created on the first switch, tied to the current map and recording the
            // outgoing type as active. Without a map id nothing is created, and switching keeps no
            // history.
            if (leavingKey is not null
                && !string.IsNullOrWhiteSpace(AuthoringMapId)
                && _authoringState is null)
            {
                _authoringState = new LedRuleAuthoringState
                {
                    MapId = AuthoringMapId,
                    ActiveEffectKey = leavingKey,
                };
            }

            // Capture happens only for a state with no raw payload that belongs to the current
            // map. BuildPreservedEffect reads ActiveEditor, so this must run before the swap
            // below; it merges the outgoing edits onto the loaded or stored effect of that type.
            if (leavingKey is not null
                && _authoringState is { RawPayload: null } authoringState
                && string.Equals(_authoringState.MapId, AuthoringMapId, StringComparison.Ordinal)
                && ResolveEffectType(leaving) is { } leavingType)
            {
                _authoringState = LedRuleAuthoringStateEditor.CaptureEffect(
                    authoringState,
                    leavingKey,
                    BuildPreservedEffect(leavingType));
            }
        }

        // The effect is marked dirty even if the new editor ends up restoring an earlier effect.
        // The old editor is unsubscribed so its later events no longer reach this card.
        _effectChanged |= !_suppressRuleChanged;
        if (ActiveEditor is not null)
        {
            ActiveEditor.Changed -= OnActiveEditorChanged;
        }

        // CreateEditor sizes a new engine-speed bar editor from the current target.
        ActiveEditor = CreateEditor(value);
        // Restore and SwitchEffect run only outside a load, for a payload-free state of this map,
        // and never for Unsupported, which has no editor of its own and gets a placeholder solid
        // editor.
        if (!_suppressRuleChanged
            && _authoringState is { RawPayload: null }
            && string.Equals(_authoringState.MapId, AuthoringMapId, StringComparison.Ordinal)
            && value != EffectType.Unsupported)
        {
            // A stored effect is loaded only if it resolves to the newly selected type. Otherwise
            // the fresh editor keeps its defaults.
            if (LedRuleAuthoringStateEditor.RestoreEffect(_authoringState, value.ToString())
                    is { } restored
                && ResolveEffectType(restored) == value)
            {
                ActiveEditor.LoadEffect(restored);
            }

            // SwitchEffect receives the new type name whether or not anything was restored.
            _authoringState = LedRuleAuthoringStateEditor.SwitchEffect(_authoringState, value.ToString());
            OnPropertyChanged(nameof(AuthoringState));
        }

        // The editor is subscribed only after LoadEffect, so a restore does not pass through
        // OnActiveEditorChanged. _effectChanged has already been set above in that case.
        ActiveEditor.Changed += OnActiveEditorChanged;
        OnPropertyChanged(nameof(ActiveEditor));
        OnPropertyChanged(nameof(IsEffectSupported));
        OnPropertyChanged(nameof(CanChangeEffectType));
        OnPropertyChanged(nameof(CanEditLeds));
        OnPropertyChanged(nameof(CanOpenIndividualLeds));
        RaiseRuleChanged();
    }

    /// <summary>
    /// Gets or sets the target placement kind of this rule.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TargetExpectsId))]
    [NotifyPropertyChangedFor(nameof(TargetExpectsRole))]
    [NotifyPropertyChangedFor(nameof(CollapsedSummary))]
    [NotifyPropertyChangedFor(nameof(TargetClusterOrGroupError))]
    [NotifyPropertyChangedFor(nameof(TargetsIndividualLeds))]
    [NotifyPropertyChangedFor(nameof(IsPerLedTabRule))]
    [NotifyPropertyChangedFor(nameof(CanOpenIndividualLeds))]
    public partial RuleTargetKind TargetKind { get; set; }

    /// <summary>
    /// A change of kind means BuildRule rebuilds the target and the offered id list changes.
    /// TargetIds and the placement lights are left as they are, so switching back to Group finds
    /// the earlier groups.
    /// </summary>
    partial void OnTargetKindChanged(RuleTargetKind value)
    {
        _targetChanged |= !_suppressRuleChanged;
        OnPropertyChanged(nameof(AvailableTargetOptions));
        RefreshWhereSelection();
        RaiseRuleChanged();
    }

    /// <summary>
    /// Gets or sets the role target id (<see cref="LedGroupRole"/>) — claims every
    /// group of that role, on any cluster.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CollapsedSummary))]
    public partial LedGroupRole? TargetRole { get; set; }

    /// <summary>
    /// The role matters only for ByRole targets, but any change to it marks the target dirty.
    /// </summary>
    partial void OnTargetRoleChanged(LedGroupRole? value)
    {
        _targetChanged |= !_suppressRuleChanged;
        RaiseRuleChanged();
    }

    /// <summary>
    /// Gets or sets the cluster id or group id the target refers to, whichever matches
    /// <see cref="TargetKind"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CollapsedSummary))]
    [NotifyPropertyChangedFor(nameof(TargetClusterOrGroupError))]
    public partial string? TargetClusterOrGroup { get; set; }

    /// <summary>
    /// The where options are re-marked because a cluster option counts as selected when this name
    /// matches its cluster name.
    /// </summary>
    partial void OnTargetClusterOrGroupChanged(string? value)
    {
        _targetChanged |= !_suppressRuleChanged;
        RefreshWhereSelection();
        RaiseRuleChanged();
    }

    /// <summary>
    /// Gets the validation error for a cluster target without a cluster, or <c>null</c>.
    /// </summary>
    public string? TargetClusterOrGroupError
        => TargetKind != RuleTargetKind.Cluster || !string.IsNullOrWhiteSpace(TargetClusterOrGroup)
            ? null
            : LedWorkspaceStrings.RuleCard_TargetClusterOrGroup_Error;

    [ObservableProperty]
    public partial bool IsShownInRuleList { get; set; }

    /// <summary>
    /// Gets or sets the editable condition tree, or <c>null</c> for an always-on rule.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CollapsedSummary))]
    [NotifyPropertyChangedFor(nameof(ConditionSummary))]
    public partial object? EditableCondition { get; set; }

    /// <summary>
    /// Gets or sets whether the condition editor is showing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConditionSummary))]
    public partial bool IsConditionEditing { get; set; }

    /// <summary>
    /// Gets the plain-language sentence describing when and how the rule lights.
    /// </summary>
    public string ConditionSummary
    {
        // Checks in order. First, a single simple term missing its property or operand gives an
        // incomplete message. Next, no condition or an empty group gives an always sentence.
        // Otherwise the result is the localized verb, connector and description sentence. Example:
        // Telemetry.DrsActive with IsTrue under a Flash effect gives the Flashes verb, the While
        // connector and the DrsActive on phrase.
        get
        {
            if (TryDescribeIncomplete(EditableCondition) is { } incomplete)
            {
                return incomplete;
            }

            // The verb depends only on the effect, and both the always sentence and the full
            // sentence need it.
            var verb = DetermineVerb();
            if (IsAlwaysCondition(EditableCondition))
            {
                return ComposeAlwaysSentence(verb);
            }

            var connector = DetermineConnector(EditableCondition);
            var description = DescribeCondition(EditableCondition);
            return string.Format(
                CultureInfo.CurrentCulture,
                LedWorkspaceStrings.RuleCard_WhenSentence_Format,
                VerbText(verb),
                connector,
                description);
        }
    }

    /// <summary>
    /// Gets the editor for the selected effect type.
    /// </summary>
    public IEffectEditorViewModel ActiveEditor { get; private set; }

    /// <summary>
    /// Gets the effect types offered in the picker.
    /// </summary>
    public IEnumerable<EffectType> AvailableEffectTypes => SelectedEffectType != EffectType.PerLedColors
        ? Enum.GetValues<EffectType>().Where(type =>
            type != EffectType.PerLedColors && (type != EffectType.Unsupported || !IsEffectSupported))
        : Enum.GetValues<EffectType>().Where(type => type != EffectType.Unsupported);

    /// <summary>Gets whether the effect can be edited here.</summary>
    public bool IsEffectSupported => SelectedEffectType != EffectType.Unsupported;

    /// <summary>Gets the name of an effect this editor cannot show.</summary>
    public string UnsupportedEffectName => _loadedRule?.Then is OpaqueLedEffect opaque
        ? opaque.Discriminator
        : _loadedRule?.Then.GetType().Name ?? string.Empty;

    /// <summary>Gets the message shown for an effect this editor cannot show.</summary>
    public string UnsupportedEffectMessage => string.Format(
        CultureInfo.CurrentCulture,
        LedWorkspaceStrings.RuleCard_UnsupportedEffect_Message,
        UnsupportedEffectName);

    /// <summary>
    /// Gets every cluster (<see cref="PositionCluster.Id"/>) available for selection
    /// under <see cref="RuleTargetKind.Cluster"/>.
    /// </summary>
    public IReadOnlyList<string> AvailableClusterIds { get; private set; } = [];

    /// <summary>
    /// Gets every concrete group (<see cref="LightGroup.Id"/>) available for selection
    /// under <see cref="RuleTargetKind.Group"/>.
    /// </summary>
    public IReadOnlyList<string> AvailableGroupIds { get; private set; } = [];

    /// <summary>
    /// Gets every target kind; individual LEDs only while rule painting is available.
    /// </summary>
    public static IEnumerable<RuleTargetKind> AvailableTargetKinds
        => Enum.GetValues<RuleTargetKind>()
            .Where(kind => kind != RuleTargetKind.Selection
                           || LedRulePaintingAvailability.IsAvailable);

    /// <summary>
    /// Gets every LED role available for selection.
    /// </summary>
    public static IEnumerable<LedGroupRole> AvailableRoles
        => Enum.GetValues<LedGroupRole>();

    /// <summary>
    /// Gets the shared property metadata catalog.
    /// </summary>
    public PropertyRegistry PropertyRegistry => SharedPropertyRegistry.Value;

    /// <summary>
    /// Gets the shared measurement preferences.
    /// </summary>
    public MeasurementPreferences MeasurementPreferences
        => _applicationCore?.AppConfiguration?.GetMeasurementPreferences() ?? default;

    /// <summary>
    /// Gets the options for the currently selected <see cref="TargetKind"/>.
    /// </summary>
    public IEnumerable<string> AvailableTargetOptions => TargetKind switch
    {
        RuleTargetKind.Cluster => AvailableClusterIds,
        RuleTargetKind.Group => AvailableGroupIds,
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Replaces the cluster and group choice lists — called once a LED map signature has
    /// been bound and its catalog is known.
    /// </summary>
    /// <param name="clusterIds">Every cluster identifier.</param>
    /// <param name="groupIds">Every concrete group identifier.</param>
    public void SetTargetOptions(IReadOnlyList<string> clusterIds, IReadOnlyList<string> groupIds)
    {
        // Both lists are stored as given, with no check against TargetIds. Groups already selected
        // stay selected even when they are no longer offered.
        ArgumentNullException.ThrowIfNull(clusterIds);
        ArgumentNullException.ThrowIfNull(groupIds);

        AvailableClusterIds = clusterIds;
        AvailableGroupIds = groupIds;
        OnPropertyChanged(nameof(AvailableClusterIds));
        OnPropertyChanged(nameof(AvailableGroupIds));
        OnPropertyChanged(nameof(AvailableTargetOptions));
        OnPropertyChanged(nameof(AvailableGroupsToAdd));
    }

    /// <summary>
    /// Gets whether <see cref="TargetClusterOrGroup"/> names a cluster or a group.
    /// </summary>
    public bool TargetExpectsId => TargetKind is RuleTargetKind.Cluster or RuleTargetKind.Group;

    /// <summary>
    /// Gets whether the target is a role id (<see cref="TargetRole"/>).
    /// </summary>
    public bool TargetExpectsRole => TargetKind == RuleTargetKind.ByRole;

    /// <summary>
    /// Reconfigures the composite from an existing rule.
    /// </summary>
    /// <param name="rule">The existing rule to edit.</param>
    public virtual void LoadRule(ConditionalRule<ILedEffect> rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // Everything inside the try runs with change tracking suppressed. The finally clears the
        // flag even if a nested call throws, and the refreshes and the single RaiseRuleChanged at
        // the end run after suppression ends.
        _suppressRuleChanged = true;
        try
        {
            _loadedRule = rule;
            // Any authoring state from a previous rule is dropped. A new one can be attached
            // afterwards through SetAuthoringState.
            _authoringState = null;
            _effectChanged = false;
            _conditionChanged = false;
            _targetChanged = false;
            RuleId = rule.Id;
            RuleName = rule.Name;
            Priority = rule.Priority;
            IsEnabled = rule.IsEnabled;
            // Source is set before the explicit notifications below so they read the new value.
            Source = rule.Source;
            SectionId = rule.SectionId;
            // CanDeleteRule and the other Can* properties also depend on _loadedRule and RuleId,
            // which raise nothing for them, so they are raised explicitly.
            OnPropertyChanged(nameof(CanDeleteRule));
            OnPropertyChanged(nameof(CanEditRule));
            OnPropertyChanged(nameof(CanEditAppearance));
            OnPropertyChanged(nameof(CanEditLeds));
            OnPropertyChanged(nameof(CanOpenIndividualLeds));

            MaxDisplayMs = rule.MaxDisplayMs;
            RedisplayAfterMs = rule.RedisplayAfterMs;
            AllowCoDisplay = rule.AllowCoDisplay;

            // The role is copied whatever the kind, so it is still there if the user later picks
            // ByRole.
            TargetKind = rule.Target.Kind;
            TargetRole = rule.Target.Role;
            // Placement lights are replaced entirely from the rule. Groups missing from its Lights
            // read as Whole.
            _placementLights.Clear();
            if (rule.Target.Lights is { } lights)
            {
                foreach (var (groupId, light) in lights)
                {
                    _placementLights[groupId] = light;
                }
            }

            // Only a Group target with ids fills TargetIds, and its first id also goes to
            // TargetClusterOrGroup. For other kinds, the first id, if any, becomes
            // TargetClusterOrGroup and TargetIds stays empty.
            TargetIds.Clear();
            if (rule.Target.Kind == RuleTargetKind.Group && rule.Target.Ids is { Count: > 0 } multiIds)
            {
                foreach (var id in multiIds)
                {
                    TargetIds.Add(id);
                }

                TargetClusterOrGroup = multiIds[0];
            }
            else
            {
                TargetClusterOrGroup = rule.Target.Ids is { Count: > 0 } ids ? ids[0] : null;
            }

            // The always-true sentinel becomes a null condition, which the card shows as always.
            // Anything else becomes an editable tree, and assigning it attaches the change
            // listeners through OnEditableConditionChanged.
            EditableCondition = IsAlwaysSentinel(rule.When)
                ? null
                : EditableConditionExpression.FromDomain(rule.When);
            _initialEditorCondition = EditableCondition is EditableConditionExpression condition
                ? condition.ToDomain()
                : AlwaysTrueCondition();

            // An effect class this card does not know selects Unsupported, and the placeholder
            // editor is never loaded. CurrentEffect then keeps showing rule.Then. If the type
            // equals the previous one, the change hook does not run and the existing editor is
            // reused, which is why LoadEffect is called below.
            var effectType = ResolveEffectType(rule.Then);
            SelectedEffectType = effectType ?? EffectType.Unsupported;
            if (effectType is not null)
            {
                // Size the LedMap-wide editors for the loaded group.
                if (ActiveEditor is RpmBarEffectEditorViewModel rpmBarEditor)
                {
                    // This matters when a reused editor still carries the previous rule's bar
                    // length. _targetChanged is false here, so the count comes from rule.Target.
                    rpmBarEditor.BarLedCount = RpmBarLedCount();
                }

                // The editor's output for the freshly loaded effect is the baseline that
                // PreserveEffectChanges compares edits against.
                ActiveEditor.LoadEffect(rule.Then);
                _initialEditorEffect = ActiveEditor.BuildEffect();
            }
            else
            {
                _initialEditorEffect = null;
            }

            OnPropertyChanged(nameof(IsEffectSupported));
            OnPropertyChanged(nameof(UnsupportedEffectName));
            OnPropertyChanged(nameof(UnsupportedEffectMessage));
            OnPropertyChanged(nameof(AuthoringState));
        }
        finally
        {
            _suppressRuleChanged = false;
        }

        // These run after suppression ends, so the where options and placement choices reflect the
        // loaded target.
        RefreshPlacementLightOptions();
        RefreshWhereSelection();
        RaiseRuleChanged();
    }

    /// <summary>
    /// Builds a rule from the current editor state.
    /// </summary>
    /// <returns>The rule represented by this composite control.</returns>
    public virtual ConditionalRule<ILedEffect> BuildRule()
    {
        // Rules that cannot be edited here, sidebar-owned or UltraLink, come back as loaded, with
        // only the section and the enabled state taken from the card.
        if (!CanEditRule && _loadedRule is not null)
        {
            return _loadedRule with
            {
                SectionId = SectionId,
                IsEnabled = IsEnabled,
            };
        }

        // The condition is rebuilt from the editor only once touched or for a new rule. A null or
        // non-tree editable condition becomes the always-true sentinel.
        var condition = _conditionChanged || _loadedRule is null
            ? EditableCondition is EditableConditionExpression editable
                ? editable.ToDomain()
                : AlwaysTrueCondition()
            : _loadedRule.When;
        // When the loaded and edited conditions have the same runtime type, the edit is applied
        // onto the loaded condition against the load-time baseline instead of replacing it. When
        // the types differ, the edited condition is used as it stands.
        if (_conditionChanged && _loadedRule is not null
            && _initialEditorCondition is not null
            && _loadedRule.When.GetType() == condition.GetType())
        {
            condition = LedEffectJsonConverter.ApplyConditionChanges(
                _loadedRule.When,
                _initialEditorCondition,
                condition);
        }

        // An untouched effect passes through unchanged. Otherwise BuildPreservedEffect merges the
        // edits for the selected type.
        var effect = _loadedRule is not null && !_effectChanged
            ? _loadedRule.Then
            : BuildPreservedEffect(SelectedEffectType);
        // The target is rebuilt from the card only once touched. A rebuilt target still gets the
        // loaded target's ExtensionData copied onto it.
        var target = !_targetChanged && _loadedRule is not null
            ? _loadedRule.Target
            : BuildTarget();
        if (_targetChanged && _loadedRule is not null)
        {
            target = target with
            {
                ExtensionData = _loadedRule.Target.ExtensionData,
            };
        }

        // Starting from the loaded rule keeps its remaining properties. A new rule starts from a
        // placeholder in which every listed property is overwritten. A blank RuleId gets a fresh
        // version 7 GUID on each call, so two calls on an unsaved card return different ids.
        return (_loadedRule ?? new ConditionalRule<ILedEffect>
        {
            Id = string.Empty,
            Name = string.Empty,
            When = AlwaysTrueCondition(),
            Then = effect,
            Target = target,
        }) with
        {
            Id = string.IsNullOrEmpty(RuleId) ? Guid.CreateVersion7().ToString() : RuleId,
            Name = RuleName,
            When = condition,
            Then = effect,
            Target = target,
            Priority = Priority,
            IsEnabled = IsEnabled,
            Source = Source,
            MaxDisplayMs = MaxDisplayMs,
            RedisplayAfterMs = RedisplayAfterMs,
            AllowCoDisplay = AllowCoDisplay,
            SectionId = SectionId,
        };
    }

    /// <summary>
    /// Builds the optional authoring sidecar.
    /// </summary>
    /// <returns>A detached state clone, or <c>null</c> when none is loaded.</returns>
    public LedRuleAuthoringState? BuildAuthoringState()
    {
        // Returns null with no state. A state with a raw payload, a rule whose colours cannot be
        // edited, an unsupported effect, or a state that IsApplicableToMap rejects for the current
        // map is returned as a clone, untouched.
        if (_authoringState is null)
        {
            return null;
        }

        if (_authoringState.RawPayload is not null
            || !CanEditAppearance
            || !IsEffectSupported
            || !LedRuleAuthoringStateEditor.IsApplicableToMap(_authoringState, AuthoringMapId))
        {
            return LedRuleAuthoringStateEditor.Clone(_authoringState);
        }

        // Otherwise the current editor's effect is captured under its type name before cloning, so
        // the sidecar includes edits that were never switched away from.
        var key = SelectedEffectType.ToString();
        return LedRuleAuthoringStateEditor.Clone(
            LedRuleAuthoringStateEditor.CaptureEffect(
                _authoringState,
                key,
                BuildPreservedEffect(SelectedEffectType)));
    }

    /// <summary>
    /// Produces the effect to save for a type from the active editor's output. If the loaded rule's
    /// effect is that type, edits are merged onto it against the load-time baseline. Otherwise a
    /// stored effect of that type in the authoring state gives the original and baseline. With
    /// neither, the editor's raw output is returned.
    /// </summary>
    private ILedEffect BuildPreservedEffect(EffectType type)
    {
        // Callers pass the type of ActiveEditor: the outgoing type just before a swap, or
        // SelectedEffectType from BuildRule and BuildAuthoringState.
        var edited = ActiveEditor.BuildEffect();
        if (_loadedRule is not null
            && _initialEditorEffect is not null
            && ResolveEffectType(_loadedRule.Then) == type)
        {
            return LedEffectJsonConverter.PreserveEffectChanges(
                _loadedRule.Then,
                _initialEditorEffect,
                edited);
        }

        // A state holding a raw payload is never read for stored effects.
        ILedEffect? branch = _authoringState is { RawPayload: null }
            ? LedRuleAuthoringStateEditor.RestoreEffect(_authoringState, type.ToString())
            : null;
        if (branch is null || ResolveEffectType(branch) != type)
        {
            return edited;
        }

        // This temporary editor is subscribed to nothing and only produces the baseline the stored
        // effect loads into.
        var editor = CreateEditor(type);
        editor.LoadEffect(branch);
        return LedEffectJsonConverter.PreserveEffectChanges(
            branch,
            editor.BuildEffect(),
            edited);
    }

    /// <summary>
    /// Maps the eight concrete effect classes listed here to picker types. Any other class gives
    /// null, which callers treat as Unsupported.
    /// </summary>
    private static EffectType? ResolveEffectType(ILedEffect effect) => effect switch
    {
        SolidColorEffect => EffectType.Solid,
        FlashEffect => EffectType.Flash,
        PulseEffect => EffectType.Pulse,
        GradientEffect => EffectType.Gradient,
        PerLedColorsEffect => EffectType.PerLedColors,
        FlagColorMapEffect => EffectType.FlagColorMap,
        RpmBarEffect => EffectType.RpmBar,
        MatrixGlyphEffect => EffectType.MatrixGlyph,
        _ => null,
    };

    /// <summary>
    /// Unsupported and unknown values get a solid editor, so callers always receive an editor. The
    /// bar editor is sized at creation, and the glyph editor uses the injected font registry or a
    /// new one.
    /// </summary>
    private IEffectEditorViewModel CreateEditor(EffectType type) => type switch
    {
        EffectType.Solid => new SolidColorEffectEditorViewModel(),
        EffectType.Flash => new FlashEffectEditorViewModel(),
        EffectType.Pulse => new PulseEffectEditorViewModel(),
        EffectType.Gradient => new GradientEffectEditorViewModel(),
        EffectType.PerLedColors => new PerLedColorsEffectEditorViewModel(),
        EffectType.FlagColorMap => new FlagColorMapEffectEditorViewModel(),
        EffectType.RpmBar => new RpmBarEffectEditorViewModel { BarLedCount = RpmBarLedCount() },
        EffectType.MatrixGlyph => new MatrixGlyphEffectEditorViewModel(_fontRegistry ?? new MatrixFontRegistry()),
        _ => new SolidColorEffectEditorViewModel(),
    };

    /// <summary>
    /// The always-true sentinel is an empty property with the Always operator. IsAlwaysSentinel
    /// recognises any SimpleCondition with that operator, whatever its property.
    /// </summary>
    private static ConditionExpression AlwaysTrueCondition() => new SimpleCondition
    {
        Property = string.Empty,
        Operator = ComparisonOp.Always,
    };

    private static bool IsAlwaysSentinel(ConditionExpression expression)
        => expression is SimpleCondition { Operator: ComparisonOp.Always };

    /// <summary>
    /// Gets the longest LED range the rule target resolves to, or <c>0</c> when no map is bound yet.
    /// Fed to <see cref="RpmBarEffectEditorViewModel.BarLedCount"/>.
    /// </summary>
    private int RpmBarLedCount()
    {
        if (_ledMap is not { } map)
        {
            return 0;
        }

        // Uses the target the rule would save, which is the loaded target until it is touched.
        var target = !_targetChanged && _loadedRule is not null
            ? _loadedRule.Target
            : BuildTarget();
        // Resolves the target against the map and takes the longest range. DefaultIfEmpty turns an
        // empty resolution into 0 instead of letting Max throw. Example: ranges of 5 and 12 LEDs
        // give 12.
        return TargetResolver.Resolve(map, target).Select(range => range.Count).DefaultIfEmpty().Max();
    }

    /// <summary>
    /// A Group kind with selected ids makes a multi-group target carrying its placement lights;
    /// with none it falls back to a single group named by TargetClusterOrGroup. A null name becomes
    /// empty, and a null role becomes the enum's default value.
    /// </summary>
    private RuleTarget BuildTarget() => TargetKind switch
    {
        RuleTargetKind.WholeDevice => RuleTarget.WholeDevice(),
        RuleTargetKind.Cluster => RuleTarget.Cluster(TargetClusterOrGroup ?? string.Empty),
        RuleTargetKind.Group => TargetIds.Count > 0
            ? RuleTarget.Groups([.. TargetIds]) with { Lights = BuildPlacementLights() }
            : RuleTarget.Group(TargetClusterOrGroup ?? string.Empty),
        RuleTargetKind.ByRole => RuleTarget.ByRole(TargetRole.GetValueOrDefault()),
        RuleTargetKind.Selection => RuleTarget.IndividualLeds(),
        _ => RuleTarget.WholeDevice(),
    };

    private Dictionary<string, PlacementLight>? BuildPlacementLights()
    {
        // Only lights for currently selected groups are saved. An empty result becomes null
        // instead of an empty dictionary.
        var lights = _placementLights.Where(entry => TargetIds.Contains(entry.Key))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        return lights.Count > 0 ? lights : null;
    }

    /// <summary>
    /// Every edit inside the active effect editor arrives here. During a load the flag is left
    /// alone.
    /// </summary>
    private void OnActiveEditorChanged(object? sender, EventArgs e)
    {
        _effectChanged |= !_suppressRuleChanged;
        RaiseRuleChanged();
    }

    private void RaiseRuleChanged()
    {
        // Availability is rechecked even during a load, so the warning matches the loaded
        // condition.
        RefreshTelemetryAvailability();

        // Everything after this is skipped inside LoadRule, which calls this method once more at
        // its end.
        if (_suppressRuleChanged)
        {
            return;
        }

        // The edited badge compares against the shipped rule, so it follows every change.
        if (_shippedRule is not null)
        {
            OnPropertyChanged(nameof(IsEdited));
        }

        RefreshPresentation();
        RuleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Converts the editable tree to domain form on every call. A null or non-tree condition passes
    /// null to FindUnprovidedFields.
    /// </summary>
    private void RefreshTelemetryAvailability()
    {
        var condition = EditableCondition is EditableConditionExpression editable
            ? editable.ToDomain()
            : null;
        var unavailable = ConditionFieldAvailability.FindUnprovidedFields(
            condition,
            TelemetrySourceId);
        // The comparison is ordinal and order-sensitive, so the same fields in a new order still
        // count as a change.
        if (unavailable.SequenceEqual(_unavailableTelemetryFields, StringComparer.Ordinal))
        {
            return;
        }

        _unavailableTelemetryFields = unavailable;
        OnPropertyChanged(nameof(IsTelemetryUnavailable));
        OnPropertyChanged(nameof(UnavailableTelemetryMessage));
    }

    /// <summary>
    /// Walks the editable tree, subscribing to each node's property changes and each group's list
    /// changes.
    /// </summary>
    private void AttachConditionListeners(EditableConditionExpression? expression)
    {
        if (expression is null)
        {
            return;
        }

        // Each handler is removed before it is added. Re-walking a tree that is already attached,
        // as the two term handlers do, therefore never doubles a subscription.
        expression.PropertyChanged -= OnConditionTermChanged;
        expression.PropertyChanged += OnConditionTermChanged;
        if (expression is EditableCompoundCondition compound)
        {
            compound.Conditions.CollectionChanged -= OnConditionTermsChanged;
            compound.Conditions.CollectionChanged += OnConditionTermsChanged;
            foreach (var child in compound.Conditions)
            {
                AttachConditionListeners(child);
            }
        }
        else if (expression is EditableNotCondition negation)
        {
            AttachConditionListeners(negation.Inner);
        }
    }

    /// <summary>
    /// Mirror of the attach walk, used for trees or subtrees that leave the condition.
    /// </summary>
    private void DetachConditionListeners(EditableConditionExpression? expression)
    {
        if (expression is null)
        {
            return;
        }

        expression.PropertyChanged -= OnConditionTermChanged;
        if (expression is EditableCompoundCondition compound)
        {
            compound.Conditions.CollectionChanged -= OnConditionTermsChanged;
            foreach (var child in compound.Conditions)
            {
                DetachConditionListeners(child);
            }
        }
        else if (expression is EditableNotCondition negation)
        {
            DetachConditionListeners(negation.Inner);
        }
    }

    /// <summary>
    /// A change on any node marks the condition dirty.
    /// </summary>
    private void OnConditionTermChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _conditionChanged |= !_suppressRuleChanged;
        // When a negation's Inner is replaced, the whole tree is walked again so the new inner
        // node gets its handlers.
        if (e.PropertyName == nameof(EditableNotCondition.Inner))
        {
            AttachConditionListeners(EditableCondition as EditableConditionExpression);
        }

        RaiseRuleChanged();
    }

    /// <summary>
    /// Handles adds, removes and clears in any group of the tree and marks the condition dirty.
    /// </summary>
    private void OnConditionTermsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _conditionChanged |= !_suppressRuleChanged;
        // Removed items lose their handlers first.
        if (e.OldItems is not null)
        {
            foreach (var oldItem in e.OldItems)
            {
                DetachConditionListeners(oldItem as EditableConditionExpression);
            }
        }

        // Walking again attaches added items. Nodes already attached are unaffected, because
        // attach removes before it adds.
        AttachConditionListeners(EditableCondition as EditableConditionExpression);
        RaiseRuleChanged();
    }

    /// <summary>
    /// Generated hook with both values: the previous tree loses its handlers and the new one gains
    /// them. It also runs during LoadRule, where the dirty flag stays false.
    /// </summary>
    partial void OnEditableConditionChanged(object? oldValue, object? newValue)
    {
        _conditionChanged |= !_suppressRuleChanged;
        DetachConditionListeners(oldValue as EditableConditionExpression);
        AttachConditionListeners(newValue as EditableConditionExpression);
        RaiseRuleChanged();
    }

    /// <summary>
    /// Gets the sidebar icon appropriate for the current working rule.
    /// </summary>
    public LedRuleIcon RuleIcon =>
        IsSidebarRule
            ? LedRuleIcon.Brush
            : LedRulePresentation.IconFor(EditableCondition, CurrentEffect);

    /// <summary>
    /// Gets the current independently resolved lamp colours, or none in gradient mode.
    /// </summary>
    public IReadOnlyList<System.Windows.Media.Brush> PreviewLamps =>
        LedRulePresentation.LampsFor(CurrentEffect);

    /// <summary>Gets one start-to-end strip gradient, when that is the mode.</summary>
    public System.Windows.Media.Brush? PreviewGradient =>
        LedRulePresentation.GradientFor(CurrentEffect);

    /// <summary>Gets whether discrete lamp colours are the active scene mode.</summary>
    public bool HasPreviewLamps => PreviewGradient is null && PreviewLamps.Count > 0;

    /// <summary>Gets whether one continuous strip gradient is the active scene mode.</summary>
    public bool HasPreviewGradient => PreviewGradient is not null;

    /// <summary>
    /// Gets or sets whether the collapsible extra options surface is showing. Collapsed by
    /// default.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAdvancedOpen { get; set; }

    /// <summary>
    /// Gets the main colour of the current effect type: the solid colour for a solid effect,
    /// the flash's on-colour, or the pulse's peak colour — <c>null</c> for any other type.
    /// </summary>
    public Color? MainColor => ActiveEditor switch
    {
        SolidColorEffectEditorViewModel solid => solid.Color,
        FlashEffectEditorViewModel flash => flash.OnColor,
        PulseEffectEditorViewModel pulse => pulse.PeakColor,
        _ => null,
    };

    public Color CustomColor
    {
        // Reads white when the current editor has no main colour.
        get => MainColor ?? Colors.White;
        set
        {
            // Writes are ignored when colours cannot be edited or the colour is unchanged.
            if (CanEditAppearance && MainColor != value)
            {
                ApplyMainColor(value);
            }
        }
    }

    /// <summary>
    /// Gets whether the main colour is outside the preset swatch palette. When set, the
    /// custom colour picker is shown pre-populated with that colour.
    /// </summary>
    public bool IsCustomColorSelected =>
        MainColor is { } main && !LedRuleColorSwatch.Presets.Contains(main);

    /// <summary>
    /// Gets whether the current effect type takes a flash period — solid (which turns
    /// into a flash), flash, and per-LED colours.
    /// </summary>
    public bool HasFlashPeriod => IsEffectSupported && SelectedEffectType
        is EffectType.Solid or EffectType.Flash or EffectType.PerLedColors;

    /// <summary>
    /// Gets or sets the active flash period in milliseconds, or <c>null</c> when the
    /// current effect has none.
    /// </summary>
    public double? FlashPeriodValue
    {
        // Only flash and per-LED editors hold a period. A solid editor reads null even though
        // HasFlashPeriod is true for it.
        get => ActiveEditor switch
        {
            FlashEffectEditorViewModel flash => flash.PeriodMs,
            PerLedColorsEffectEditorViewModel perLed => perLed.FlashPeriodMs,
            _ => null,
        };
        set
        {
            // Null or values below 1 ms mean no period; others round to whole milliseconds.
            // Example: 499.6 becomes 500, and 0.4 becomes null.
            var period = value is { } millis && millis >= 1
                ? (int)Math.Round(millis)
                : (int?)null;
            // Nothing happens for rules that cannot be edited, for effect types without a period,
            // or when the rounded period equals the current one.
            if (!CanEditRule || !HasFlashPeriod || period == (int?)FlashPeriodValue)
            {
                return;
            }

            switch (ActiveEditor)
            {
                // A solid effect given a period becomes a flash alternating its colour with black
                // at that period. The switch goes through SelectedEffectType, so the
                // authoring-state capture and editor swap run as for any type change, and the
                // values set afterwards override anything restored.
                case SolidColorEffectEditorViewModel { Color: var colour } solid when period is { } ms:
                    SelectedEffectType = EffectType.Flash;
                    if (ActiveEditor is FlashEffectEditorViewModel promoted)
                    {
                        promoted.OnColor = colour;
                        promoted.OffColor = Colors.Black;
                        promoted.PeriodMs = ms;
                    }

                    break;
                // Case order matters here: a flash given a period is caught first, so only a flash
                // whose period is cleared reaches the next case.
                case FlashEffectEditorViewModel flash when period is { } ms:
                    flash.PeriodMs = ms;
                    break;
                // A flash with no period is turned back into a solid of its on-colour.
                case FlashEffectEditorViewModel { OnColor: var colour }:
                    SelectedEffectType = EffectType.Solid;
                    if (ActiveEditor is SolidColorEffectEditorViewModel demoted)
                    {
                        demoted.Color = colour;
                    }

                    break;
                // Per-LED editors take the period, including null, without changing type.
                case PerLedColorsEffectEditorViewModel perLed:
                    perLed.FlashPeriodMs = period;
                    break;
            }

            // Raised explicitly because the switch above may have changed which editor holds the
            // value.
            OnPropertyChanged(nameof(FlashPeriodValue));
        }
    }

    /// <summary>Gets whether the condition can track current telemetry.</summary>
    public bool HasLiveState => !IsAlwaysCondition(EditableCondition);

    /// <summary>Gets whether the effect has colours beyond the main one.</summary>
    public bool HasAdvancedColors => IsEffectSupported && SelectedEffectType != EffectType.Solid;

    /// <summary>Gets whether the effect has timing or other secondary parameters.</summary>
    public bool HasAdvancedEffectSettings => HasFlashPeriod
        || SelectedEffectType is EffectType.Pulse or EffectType.Gradient or EffectType.PerLedColors
            or EffectType.RpmBar or EffectType.MatrixGlyph;

    /// <summary>
    /// Gets or sets whether the target-detail popup is open.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTargetDetail))]
    public partial bool IsTargetDetailOpen { get; set; }

    /// <summary>
    /// Gets whether the target-detail popup is showing — always under
    /// <see cref="RuleTargetKind.Cluster"/>, <see cref="RuleTargetKind.Selection"/> and
    /// <see cref="RuleTargetKind.ByRole"/>, otherwise only once the customise link is clicked.
    /// </summary>
    public bool ShowsTargetDetail => IsTargetDetailOpen
        || TargetKind is RuleTargetKind.Cluster or RuleTargetKind.Selection or RuleTargetKind.ByRole;

    /// <summary>
    /// Gets whether the protected-groups hint shows: for whole-device and cluster targets
    /// whose source is shielded from a whole-device rule.
    /// </summary>
    public bool ShowsProtectedGroupsHint
        => TargetKind is RuleTargetKind.WholeDevice or RuleTargetKind.Cluster
           && SliProtectedGroups.IsShieldedFrom(Source, RuleTarget.WholeDevice());

    /// <summary>
    /// Gets whether a placement-specific light setting applies — a multi-group target.
    /// </summary>
    public bool HasPlacementLight => TargetKind == RuleTargetKind.Group && TargetIds.Count > 0;

    /// <summary>
    /// Gets or sets the placement-light option shared by the selected groups.
    /// </summary>
    public LedPlacementLightOption? SelectedPlacementLightOption
    {
        get
        {
            // When every selected group has the same light, the matching fixed option is shown.
            // With mixed lights, or no groups, the result is the edge-of-each entry, or null when
            // that entry is not offered.
            var lights = TargetIds.Select(GetPlacementLight).Distinct().ToArray();
            return lights.Length == 1
                ? PlacementLightOptions.FirstOrDefault(option => option.Light == lights[0])
                : PlacementLightOptions.FirstOrDefault(option => option.Light is null);
        }
        set
        {
            // The edge entry has a null Light. Picking it gives each group its light from the
            // loaded or shipped rule, or Whole when it has none. Example: groups A and B with
            // shipped Lights {A: LastLed} give A LastLed and B Whole.
            if (value is null || !CanEditRule)
            {
                return;
            }

            foreach (var id in TargetIds.ToArray())
            {
                SetPlacementLight(id, value.Light ?? _edgeLights.GetValueOrDefault(id, PlacementLight.Whole));
            }

            OnPropertyChanged(nameof(SelectedPlacementLightOption));
        }
    }

    /// <summary>
    /// Gets or sets the maximum on-screen duration in milliseconds, or <c>null</c> for no
    /// cap — drives <see cref="ConditionalRule{TEffect}.MaxDisplayMs"/>.
    /// </summary>
    public double? MaxDisplayValue
    {
        // Rounds to whole milliseconds. The backing property's change hook raises RuleChanged.
        get => MaxDisplayMs is { } millis ? millis : null;
        set => MaxDisplayMs = value is { } millis ? (int)Math.Round(millis) : null;
    }

    /// <summary>
    /// Gets or sets the post-display lockout in milliseconds, or <c>null</c> for no
    /// cap — drives <see cref="ConditionalRule{TEffect}.RedisplayAfterMs"/>.
    /// </summary>
    public double? RedisplayValue
    {
        get => RedisplayAfterMs is { } millis ? millis : null;
        set => RedisplayAfterMs = value is { } millis ? (int)Math.Round(millis) : null;
    }

    /// <summary>Gets whether this card can be reverted to a shipped default at all.</summary>
    public bool CanResetToDefault => HasShippedDefault && IsEdited;

    /// <summary>
    /// Rebuilds <see cref="WhereOptions"/> to this map's physical placements.
    /// </summary>
    /// <param name="choices">The advertised choices, in display order.</param>
    public void SetWhereChoices(IReadOnlyList<LedRuleWhereChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);

        // Rebuilds the list in the given order, then appends a whole-wheel entry with no choice as
        // the last entry.
        WhereOptions.Clear();
        foreach (var choice in choices)
        {
            WhereOptions.Add(new LedRuleWhereOption(choice.Label, choice));
        }

        // The selection marks are reapplied because the options are new objects.
        WhereOptions.Add(new LedRuleWhereOption(LedWorkspaceStrings.Where_WholeWheel, null));
        RefreshWhereSelection();
    }

    /// <summary>
    /// Adds placement groups to the target, switching it to a group target first.
    /// </summary>
    /// <param name="groupIds">The placement group identifiers to append.</param>
    public void AddPlacements(IEnumerable<string> groupIds)
    {
        ArgumentNullException.ThrowIfNull(groupIds);

        // Empty input, or a rule that cannot be edited, does nothing.
        var ids = groupIds.ToArray();
        if (ids.Length == 0 || !CanEditRule)
        {
            return;
        }

        // Coming from another kind, the old ids are cleared before the kind changes, so leftovers
        // from an earlier Group target do not come back.
        if (TargetKind != RuleTargetKind.Group)
        {
            TargetIds.Clear();
            TargetKind = RuleTargetKind.Group;
        }

        // The filter is lazy and runs against the live list, so duplicates inside the input are
        // skipped as well as ids already present. Each add fires OnTargetIdsChanged separately.
        foreach (var id in ids.Where(id => !TargetIds.Contains(id)))
        {
            TargetIds.Add(id);
        }
    }

    [RelayCommand]
    private void ToggleWhereOption(LedRuleWhereOption? option)
    {
        if (option is null || !CanEditRule)
        {
            return;
        }

        // The whole-wheel entry has no choice; it clears the groups and targets the whole device.
        var choice = option.Choice;
        if (choice is null)
        {
            TargetIds.Clear();
            TargetKind = RuleTargetKind.WholeDevice;
            return;
        }

        // A placement already selected under a Group target is toggled off by removing its groups.
        // Anything else, including a cluster option selected by name, adds its groups and turns
        // the target into a Group target.
        if (option.IsSelected && TargetKind == RuleTargetKind.Group)
        {
            foreach (var id in choice.GroupIds)
            {
                TargetIds.Remove(id);
            }

            return;
        }

        AddPlacements(choice.GroupIds);
    }

    /// <summary>
    /// Ignored when colours cannot be edited. Unlike CustomColor, it does not skip an unchanged
    /// colour.
    /// </summary>
    [RelayCommand]
    private void SelectSwatch(LedRuleColorSwatch? swatch)
    {
        if (swatch is null || !CanEditAppearance)
        {
            return;
        }

        ApplyMainColor(swatch.Color);
    }

    /// <summary>
    /// Only solid, flash and pulse editors have a main colour slot. For any other editor this does
    /// nothing.
    /// </summary>
    private void ApplyMainColor(Color color)
    {
        if (!IsEffectSupported)
        {
            return;
        }

        switch (ActiveEditor)
        {
            case SolidColorEffectEditorViewModel solid: solid.Color = color; break;
            case FlashEffectEditorViewModel flash: flash.OnColor = color; break;
            case PulseEffectEditorViewModel pulse: pulse.PeakColor = color; break;
        }
    }

    [RelayCommand]
    private void ToggleAdvanced()
    {
        IsAdvancedOpen = !IsAdvancedOpen;
    }

    [RelayCommand]
    private void ToggleTargetDetail()
    {
        IsTargetDetailOpen = !IsTargetDetailOpen;
    }

    /// <summary>
    /// ShowCondition and ShowDetails switch the card between its condition editor and its details.
    /// ConditionSummary is re-raised with IsConditionEditing.
    /// </summary>
    [RelayCommand]
    private void ShowCondition()
    {
        IsConditionEditing = true;
    }

    [RelayCommand]
    private void ShowDetails()
    {
        IsConditionEditing = false;
    }

    [RelayCommand]
    private void ToggleExpanded()
    {
        IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// Gets or sets whether this card is currently expanded to show its effect and
    /// target controls rather than collapsed to summary/preview only.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CollapsedSummary))]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// Gets the plain-language collapsed summary line, e.g.
    /// <c>"when tyre.rl &lt; 0.2 → Solid on group …"</c>.
    /// </summary>
    public string CollapsedSummary
    {
        get
        {
            // Only a simple term with a property gets a text form. Negations and simple terms
            // without a property show the word 'condition'.
            string when = EditableCondition switch
            {
                EditableSimpleCondition { Property.Length: > 0 } simple
                    => $"{simple.Property} {OperatorGlyph(simple.Operator)} {ThresholdDisplay(simple)}",
                EditableCompoundCondition compound => $"({compound.Conditions.Count} conditions)",
                null => "always",
                _ => "condition",
            };

            // Uses the enum name of the effect type, or the class or discriminator name for an
            // unsupported effect.
            string effect = IsEffectSupported
                ? SelectedEffectType.ToString()
                : UnsupportedEffectName;

            // A Group target with no selected ids matches neither Group case and shows N/A.
            string target = TargetKind switch
            {
                RuleTargetKind.WholeDevice => "whole device",
                RuleTargetKind.Cluster => "cluster " + TargetClusterOrGroup,
                RuleTargetKind.Group when TargetIds.Count == 1 => "group " + LedAddressFormatter.FormatGroup(TargetIds[0]),
                RuleTargetKind.Group when TargetIds.Count > 1 => $"{TargetIds.Count} groups",
                RuleTargetKind.ByRole => $"role {TargetRole}",
                RuleTargetKind.Selection => "individual LEDs",
                _ => "N/A",
            };

            // Example: a simple condition on Telemetry.Rpm with GreaterThan and 7000, a Flash
            // effect and two groups gives 'when Telemetry.Rpm > 7000 → Flash on 2 groups'.
            return $"when {when} → {effect} on {target}";
        }
    }

    /// <summary>
    /// Operators not listed, such as Changed, print their enum name.
    /// </summary>
    private static string OperatorGlyph(ComparisonOp op) => op switch
    {
        ComparisonOp.Equals => "=",
        ComparisonOp.NotEquals => "≠",
        ComparisonOp.GreaterThan => ">",
        ComparisonOp.GreaterOrEqual => "≥",
        ComparisonOp.LessThan => "<",
        ComparisonOp.LessOrEqual => "≤",
        ComparisonOp.Between => "between",
        ComparisonOp.Outside => "outside",
        ComparisonOp.Contains => "contains",
        ComparisonOp.StartsWith => "starts with",
        ComparisonOp.EndsWith => "ends with",
        ComparisonOp.IsTrue => "is true",
        ComparisonOp.IsFalse => "is false",
        ComparisonOp.IsNull => "is null",
        ComparisonOp.IsNotNull => "is not null",
        ComparisonOp.Always => "always",
        ComparisonOp.Never => "never",
        _ => op.ToString(),
    };

    private static string ThresholdDisplay(EditableSimpleCondition condition)
    {
        // A range shows as start..end only for Between with both ends set. Otherwise it shows the
        // first numeric value, then the quoted string, then nothing. Outside with two ends
        // therefore shows only its start.
        if (condition.NumericThreshold is { } start
            && condition.NumericThresholdEnd is { } end
            && condition.Operator == ComparisonOp.Between)
        {
            return $"{start}..{end}";
        }

        if (condition.NumericThreshold is { } value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        if (!string.IsNullOrEmpty(condition.StringThreshold))
        {
            return "\"" + condition.StringThreshold + "\"";
        }

        return string.Empty;
    }

    /// <summary>
    /// Dispatches on node type. Null and unrecognised nodes read as always.
    /// </summary>
    private string DescribeCondition(object? condition) => condition switch
    {
        EditableSimpleCondition simple => DescribeSimpleCondition(simple),
        EditableCompoundCondition compound => DescribeCompoundCondition(compound),
        EditableNotCondition negation => DescribeNotCondition(negation),
        _ => LedWorkspaceStrings.RuleCard_ConditionSummary_Always,
    };

    /// <summary>
    /// An empty group reads as always. Otherwise each child is described in the context of this
    /// group's logic and joined with the and or or word.
    /// </summary>
    private string DescribeCompoundCondition(EditableCompoundCondition compound)
    {
        if (compound.Conditions.Count == 0)
        {
            return LedWorkspaceStrings.RuleCard_ConditionSummary_Always;
        }

        var joiner = compound.Logic == LogicOp.And
            ? LedWorkspaceStrings.RuleCard_ConditionJoiner_And
            : LedWorkspaceStrings.RuleCard_ConditionJoiner_Or;
        var parts = new List<string>(compound.Conditions.Count);
        foreach (var child in compound.Conditions)
        {
            parts.Add(DescribeCompoundChild(child, compound.Logic));
        }

        return ComposeList(parts, joiner);
    }

    /// <summary>
    /// A nested group with at least two terms and the opposite logic gets a both or either prefix,
    /// which marks where it starts. Example: A and (B or C) gives the Either prefix before 'B or
    /// C'. Groups nested deeper go through DescribeCondition and get no prefix.
    /// </summary>
    private string DescribeCompoundChild(EditableConditionExpression child, LogicOp parentLogic)
    {
        if (child is EditableCompoundCondition { Conditions.Count: > 1 } nested && nested.Logic != parentLogic)
        {
            var parts = nested.Conditions.Select(DescribeCondition).ToList();
            bool all = nested.Logic == LogicOp.And;
            var joiner = all
                ? LedWorkspaceStrings.RuleCard_ConditionJoiner_And
                : LedWorkspaceStrings.RuleCard_ConditionJoiner_Or;
            return (all
                    ? LedWorkspaceStrings.RuleCard_ConditionPrefix_Both
                    : LedWorkspaceStrings.RuleCard_ConditionPrefix_Either)
                + " " + ComposeList(parts, joiner);
        }

        return DescribeCondition(child);
    }

    /// <summary>
    /// One part is returned as is, and no parts give an empty string. Two parts are joined by the
    /// joiner. Three or more are comma separated with the joiner before the last. Example: a, b, c
    /// with 'or' gives 'a, b, or c'.
    /// </summary>
    private static string ComposeList(IReadOnlyList<string> parts, string joiner)
    {
        if (parts.Count <= 1)
        {
            return parts.Count == 1 ? parts[0] : string.Empty;
        }

        if (parts.Count == 2)
        {
            return $"{parts[0]} {joiner} {parts[1]}";
        }

        var head = string.Join(", ", parts.Take(parts.Count - 1));
        return $"{head}, {joiner} {parts[parts.Count - 1]}";
    }

    /// <summary>
    /// Prefers a positive wording. A negated simple term is described with its operator inverted, a
    /// negated non-empty or group as neither…nor, and a negated non-empty and group as not both.
    /// Anything else, or a term that cannot be inverted, is wrapped in the Not fragment.
    /// </summary>
    private string DescribeNotCondition(EditableNotCondition negation)
    {
        if (negation.Inner is EditableSimpleCondition simple)
        {
            if (TryDescribeInvertedSimple(simple) is { } inverted)
            {
                return inverted;
            }
        }
        else
        {
            if (negation.Inner is EditableCompoundCondition { Logic: LogicOp.Or, Conditions.Count: > 0 } anyOf)
            {
                var parts = anyOf.Conditions.Select(DescribeCondition).ToList();
                return LedWorkspaceStrings.RuleCard_ConditionPrefix_Neither + " "
                    + ComposeList(parts, LedWorkspaceStrings.RuleCard_ConditionJoiner_Nor);
            }

            if (negation.Inner is EditableCompoundCondition { Logic: LogicOp.And, Conditions.Count: > 0 } allOf)
            {
                var parts = allOf.Conditions.Select(DescribeCondition).ToList();
                return LedWorkspaceStrings.RuleCard_ConditionPrefix_NotBoth + " "
                    + ComposeList(parts, LedWorkspaceStrings.RuleCard_ConditionJoiner_And);
            }
        }

        var inner = DescribeCondition(negation.Inner);
        return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_ConditionFragment_Not, inner);
    }

    /// <summary>
    /// Returns null for an empty property or an operator with no inverse, and the caller then falls
    /// back to the Not wording.
    /// </summary>
    private string? TryDescribeInvertedSimple(EditableSimpleCondition simple)
    {
        if (string.IsNullOrEmpty(simple.Property))
        {
            return null;
        }

        var meta = PropertyRegistry.GetMetadata(simple.Property);
        // A negated IsTrue reads as the off phrase and a negated IsFalse as the on phrase, which
        // is why isOn is Operator == IsFalse here.
        if (simple.Operator is ComparisonOp.IsTrue or ComparisonOp.IsFalse)
        {
            return DescribeToggle(simple.Property, meta, simple.Operator == ComparisonOp.IsFalse);
        }

        if (InvertOperator(simple.Operator) is not { } inverted)
        {
            return null;
        }

        var label = CleanLabel(meta, simple.Property);
        return DescribeComparison(label, inverted, simple, meta);
    }

    /// <summary>
    /// Each comparison maps to its logical complement: not (x ≥ 5) becomes x &lt; 5. Only these six
    /// operators invert.
    /// </summary>
    private static ComparisonOp? InvertOperator(ComparisonOp op) => op switch
    {
        ComparisonOp.GreaterOrEqual => ComparisonOp.LessThan,
        ComparisonOp.LessThan => ComparisonOp.GreaterOrEqual,
        ComparisonOp.GreaterThan => ComparisonOp.LessOrEqual,
        ComparisonOp.LessOrEqual => ComparisonOp.GreaterThan,
        ComparisonOp.Equals => ComparisonOp.NotEquals,
        ComparisonOp.NotEquals => ComparisonOp.Equals,
        _ => null,
    };

    /// <summary>
    /// An empty property gives the no-property message. Boolean operators use toggle phrases, and
    /// the rest a comparison fragment built on the cleaned label.
    /// </summary>
    private string DescribeSimpleCondition(EditableSimpleCondition simple)
    {
        if (string.IsNullOrEmpty(simple.Property))
        {
            return LedWorkspaceStrings.RuleCard_ConditionSummary_NoProperty;
        }

        var meta = PropertyRegistry.GetMetadata(simple.Property);
        if (simple.Operator is ComparisonOp.IsTrue or ComparisonOp.IsFalse)
        {
            return DescribeToggle(simple.Property, meta, simple.Operator == ComparisonOp.IsTrue);
        }

        var label = CleanLabel(meta, simple.Property);
        return DescribeComparison(label, simple.Operator, simple, meta);
    }

    /// <summary>
    /// Known toggles use their own phrases. Other properties get the generic on or off fragment
    /// around the cleaned label.
    /// </summary>
    private static string DescribeToggle(string property, PropertyMetadata? meta, bool isOn)
    {
        if (KnownToggles.TryGetValue(property, out var toggle))
        {
            return isOn ? toggle.OnPhrase : toggle.OffPhrase;
        }

        var label = CleanLabel(meta, property);
        return string.Format(
            CultureInfo.CurrentCulture,
            isOn
                ? LedWorkspaceStrings.RuleCard_ConditionFragment_IsOn
                : LedWorkspaceStrings.RuleCard_ConditionFragment_IsOff,
            label);
    }

    /// <summary>
    /// Operators that need no operand return at once. Range operators need both ends to format, or
    /// they give the needs-value message.
    /// </summary>
    private string DescribeComparison(string label, ComparisonOp op, EditableSimpleCondition simple, PropertyMetadata? meta)
    {
        switch (op)
        {
            case ComparisonOp.Changed:
                return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_ConditionFragment_Changed, label);
            case ComparisonOp.IsNull:
                return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_ConditionFragment_IsNull, label);
            case ComparisonOp.IsNotNull:
                return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_ConditionFragment_IsNotNull, label);
            case ComparisonOp.Between:
            case ComparisonOp.Outside:
                var low = FormatNumericOperand(meta, simple.NumericThreshold, simple.NumericThresholdNotation);
                var high = FormatNumericOperand(meta, simple.NumericThresholdEnd, simple.NumericThresholdNotation);
                if (low is null || high is null)
                {
                    return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_ConditionSummary_NeedsValue, label);
                }

                var rangeFormat = op == ComparisonOp.Between
                    ? LedWorkspaceStrings.RuleCard_ConditionFragment_Between
                    : LedWorkspaceStrings.RuleCard_ConditionFragment_Outside;
                return string.Format(CultureInfo.CurrentCulture, rangeFormat, label, low, high);
        }

        // Text operators always use the string threshold; the others prefer a set numeric
        // threshold. Example: Contains with 3 and 'Box' uses 'Box', while GreaterThan with 3 and
        // 'Box' uses the formatted 3. An operator with no fragment falls back to the label plus
        // the enum name.
        bool isText = op is ComparisonOp.Contains or ComparisonOp.StartsWith or ComparisonOp.EndsWith;
        var operand = !isText && simple.NumericThreshold.HasValue
            ? FormatNumericOperand(meta, simple.NumericThreshold, simple.NumericThresholdNotation)
            : simple.StringThreshold;
        if (string.IsNullOrEmpty(operand))
        {
            return string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_ConditionSummary_NeedsValue, label);
        }

        string? fragment = op switch
        {
            ComparisonOp.LessThan => LedWorkspaceStrings.RuleCard_ConditionFragment_LessThan,
            ComparisonOp.GreaterThan => LedWorkspaceStrings.RuleCard_ConditionFragment_GreaterThan,
            ComparisonOp.Equals => LedWorkspaceStrings.RuleCard_ConditionFragment_Equals,
            ComparisonOp.NotEquals => LedWorkspaceStrings.RuleCard_ConditionFragment_NotEquals,
            ComparisonOp.LessOrEqual => LedWorkspaceStrings.RuleCard_ConditionFragment_LessOrEqual,
            ComparisonOp.GreaterOrEqual => LedWorkspaceStrings.RuleCard_ConditionFragment_GreaterOrEqual,
            ComparisonOp.ChangedByMoreThan => LedWorkspaceStrings.RuleCard_ConditionFragment_ChangedByMoreThan,
            ComparisonOp.Contains => LedWorkspaceStrings.RuleCard_ConditionFragment_Contains,
            ComparisonOp.StartsWith => LedWorkspaceStrings.RuleCard_ConditionFragment_StartsWith,
            ComparisonOp.EndsWith => LedWorkspaceStrings.RuleCard_ConditionFragment_EndsWith,
            _ => null,
        };
        if (fragment is not null)
        {
            return string.Format(CultureInfo.CurrentCulture, fragment, label, operand);
        }

        return $"{label} {op}";
    }

    private static string CleanLabel(PropertyMetadata? meta, string fallback)
    {
        if (meta is null)
        {
            return fallback;
        }

        // Without metadata the raw property name is returned. For percent units the word
        // Percentage is removed from the label.
        var label = string.Equals(meta.Unit, "%", StringComparison.Ordinal)
            ? meta.Label.Replace("Percentage", string.Empty, StringComparison.Ordinal).Trim()
            : meta.Label;
        // Splitting with RemoveEmptyEntries also collapses the double spaces the removal can
        // leave. Example: 'Fuel Percentage' with unit '%' becomes 'fuel', and 'Engine Rpm' becomes
        // 'engine RPM'.
        var words = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            words[i] = IsAcronymWord(words[i]) ? words[i].ToUpperInvariant() : words[i].ToLowerInvariant();
        }

        return string.Join(' ', words);
    }

    /// <summary>
    /// Words matching these three acronyms, in any case, stay upper case.
    /// </summary>
    private static bool IsAcronymWord(string word)
        => string.Equals(word, "RPM", StringComparison.OrdinalIgnoreCase)
           || string.Equals(word, "ABS", StringComparison.OrdinalIgnoreCase)
           || string.Equals(word, "DRS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts a stored threshold into the number and unit the user sees. A null value returns
    /// null, so callers show the needs-value message.
    /// </summary>
    private string? FormatNumericOperand(PropertyMetadata? meta, double? canonicalValue, ThresholdNotation? notation)
    {
        double? shown;
        string? unit;
        // Properties with a stored notation convert through ThresholdNotations using the
        // condition's own notation. They get a % sign when that notation, or the stored one if
        // there is none, is Percent. Other properties go through RuleThresholdDisplay with the
        // user's measurement preferences, which supplies both value and unit.
        if (meta?.StoredNotation is { } storedNotation)
        {
            shown = canonicalValue is { } value
                ? ThresholdNotations.ToShown(meta, value, notation)
                : null;
            unit = (notation ?? storedNotation) == ThresholdNotation.Percent ? "%" : null;
        }
        else
        {
            (shown, unit) = RuleThresholdDisplay.ToDisplay(meta, canonicalValue, MeasurementPreferences);
        }

        if (shown is not { } number)
        {
            return null;
        }

        // Formatted with thousands separators and up to three decimals in the current culture.
        // Percent is appended directly and other units after a space. Example: 1234.5678 with unit
        // km gives '1,234.568 km' under an English culture.
        var text = number.ToString("#,##0.###", CultureInfo.CurrentCulture);
        if (string.IsNullOrEmpty(unit))
        {
            return text;
        }

        return unit == "%" ? text + unit : text + " " + unit;
    }

    /// <summary>
    /// No condition, or a group with no terms, counts as always.
    /// </summary>
    private static bool IsAlwaysCondition(object? condition)
        => condition is null or EditableCompoundCondition { Conditions.Count: 0 };

    /// <summary>
    /// Only a lone simple term is checked here. Terms inside groups or negations get their own
    /// needs-value wording from DescribeComparison.
    /// </summary>
    private string? TryDescribeIncomplete(object? condition)
    {
        if (condition is not EditableSimpleCondition simple)
        {
            return null;
        }

        if (string.IsNullOrEmpty(simple.Property))
        {
            return LedWorkspaceStrings.RuleCard_ConditionSummary_NoProperty;
        }

        if (HasRequiredValue(simple))
        {
            return null;
        }

        var meta = PropertyRegistry.GetMetadata(simple.Property);
        return string.Format(
            CultureInfo.CurrentCulture,
            LedWorkspaceStrings.RuleCard_ConditionSummary_NeedsValue,
            CleanLabel(meta, simple.Property));
    }

    /// <summary>
    /// Whether the condition carries the operand its operator compares against, the same operands
    /// DescribeComparison reads.
    /// </summary>
    private static bool HasRequiredValue(EditableSimpleCondition simple) => simple.Operator switch
    {
        ComparisonOp.Changed or ComparisonOp.IsNull or ComparisonOp.IsNotNull or ComparisonOp.IsTrue
            or ComparisonOp.IsFalse or ComparisonOp.Always or ComparisonOp.Never => true,
        ComparisonOp.Between or ComparisonOp.Outside => simple.NumericThreshold.HasValue && simple.NumericThresholdEnd.HasValue,
        ComparisonOp.Contains or ComparisonOp.StartsWith or ComparisonOp.EndsWith => !string.IsNullOrEmpty(simple.StringThreshold),
        _ => simple.NumericThreshold.HasValue || !string.IsNullOrEmpty(simple.StringThreshold),
    };

    /// <summary>
    /// An unsupported loaded effect reads as alternating two colours when it is an
    /// AlternatingPairEffect, and as lighting otherwise.
    /// </summary>
    private RuleVerb DetermineVerb()
    {
        if (!IsEffectSupported)
        {
            // A per-LED effect reads as flashing only with a period above zero. A null period
            // compares false and reads as lighting.
            return _loadedRule?.Then is AlternatingPairEffect
                ? RuleVerb.AlternatesTwoColors
                : RuleVerb.Lights;
        }

        return SelectedEffectType switch
        {
            EffectType.Flash => RuleVerb.Flashes,
            EffectType.Pulse => RuleVerb.Pulses,
            EffectType.Gradient => RuleVerb.ShowsGradient,
            EffectType.PerLedColors => (ActiveEditor as PerLedColorsEffectEditorViewModel)?.FlashPeriodMs > 0
                ? RuleVerb.Flashes
                : RuleVerb.Lights,
            EffectType.FlagColorMap => RuleVerb.ShowsRaceFlagColors,
            EffectType.RpmBar => RuleVerb.ShowsEngineSpeed,
            EffectType.MatrixGlyph => RuleVerb.ShowsTheGear,
            _ => RuleVerb.Lights,
        };
    }

    private static string VerbText(RuleVerb verb) => verb switch
    {
        RuleVerb.Flashes => LedWorkspaceStrings.RuleCard_Verb_Flashes,
        RuleVerb.Pulses => LedWorkspaceStrings.RuleCard_Verb_Pulses,
        RuleVerb.AlternatesTwoColors => LedWorkspaceStrings.RuleCard_Verb_AlternatesTwoColors,
        RuleVerb.ShowsGradient => LedWorkspaceStrings.RuleCard_Verb_ShowsGradient,
        RuleVerb.ShowsRaceFlagColors => LedWorkspaceStrings.RuleCard_Verb_ShowsRaceFlagColors,
        RuleVerb.ShowsEngineSpeed => LedWorkspaceStrings.RuleCard_Verb_ShowsEngineSpeed,
        RuleVerb.ShowsTheGear => LedWorkspaceStrings.RuleCard_Verb_ShowsTheGear,
        _ => LedWorkspaceStrings.RuleCard_Verb_Lights,
    };

    /// <summary>
    /// These are the verbs whose always sentence is the verb text alone.
    /// </summary>
    private static bool IsShowsVerb(RuleVerb verb)
        => verb is RuleVerb.ShowsGradient or RuleVerb.ShowsRaceFlagColors
            or RuleVerb.ShowsEngineSpeed or RuleVerb.ShowsTheGear;

    /// <summary>
    /// Lights and flashes have their own always sentences, and the shows verbs stand alone. Pulses
    /// and alternating colours go into the all-the-time format.
    /// </summary>
    private static string ComposeAlwaysSentence(RuleVerb verb) => verb switch
    {
        RuleVerb.Lights => LedWorkspaceStrings.RuleCard_When_AlwaysLit,
        RuleVerb.Flashes => LedWorkspaceStrings.RuleCard_When_AlwaysFlashing,
        _ when IsShowsVerb(verb) => VerbText(verb),
        _ => string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.RuleCard_When_AllTheTime, VerbText(verb)),
    };

    /// <summary>
    /// Looks through one negation to a boolean term on a known toggle and uses that toggle's
    /// connector. Anything else, compound conditions included, uses 'when'.
    /// </summary>
    private static string DetermineConnector(object? condition)
    {
        var simple = (condition is EditableNotCondition negation ? negation.Inner : condition) as EditableSimpleCondition;
        if (simple is { Operator: ComparisonOp.IsTrue or ComparisonOp.IsFalse }
            && KnownToggles.TryGetValue(simple.Property, out var toggle))
        {
            return toggle.Connector;
        }

        return LedWorkspaceStrings.RuleCard_Connector_When;
    }

    /// <summary>
    /// Rebuilds the placement-light options from the default entries plus an edge entry
    /// when the loaded or shipped rule carries placement lights, then refreshes the
    /// combobox selection.
    /// </summary>
    private void RefreshPlacementLightOptions()
    {
        // TryAdd keeps the first entry, so the loaded rule's light wins over the shipped rule's
        // for the same group.
        _edgeLights = new Dictionary<string, PlacementLight>(StringComparer.Ordinal);
        foreach (var source in new[] { _loadedRule?.Target.Lights, _shippedRule?.Target.Lights })
        {
            foreach (var (groupId, light) in source ?? new Dictionary<string, PlacementLight>())
            {
                _edgeLights.TryAdd(groupId, light);
            }
        }

        List<LedPlacementLightOption> options =
        [
            new(LedWorkspaceStrings.PlacementLight_Whole, PlacementLight.Whole),
            new(LedWorkspaceStrings.PlacementLight_FirstLed, PlacementLight.FirstLed),
            new(LedWorkspaceStrings.PlacementLight_SecondLed, PlacementLight.SecondLed),
            new(LedWorkspaceStrings.PlacementLight_LastLed, PlacementLight.LastLed),
        ];
        // The edge-of-each entry has a null Light and is offered only when there are stored lights
        // it could restore.
        if (_edgeLights.Count > 0)
        {
            options.Add(new(LedWorkspaceStrings.PlacementLight_EdgeOfEach, null));
        }

        PlacementLightOptions = options;
        OnPropertyChanged(nameof(PlacementLightOptions));
        OnPropertyChanged(nameof(SelectedPlacementLightOption));
    }

    /// <summary>
    /// Marks each where option against the current target and re-raises the target-dependent
    /// properties.
    /// </summary>
    private void RefreshWhereSelection()
    {
        foreach (var option in WhereOptions)
        {
            switch (option.Choice)
            {
                case { ClusterName: { } clusterName }:
                    // && binds tighter than ||, so a cluster option is selected either as that
                    // cluster by name or under a Group target holding all its groups. A choice
                    // with no group ids counts as selected under any Group target, since All is
                    // true for an empty set.
                    option.IsSelected = TargetKind == RuleTargetKind.Cluster
                        && string.Equals(
                            TargetClusterOrGroup,
                            clusterName,
                            StringComparison.Ordinal)
                        || TargetKind == RuleTargetKind.Group
                            && option.Choice.GroupIds.All(TargetIds.Contains);
                    break;
                case { } choice:
                    option.IsSelected = TargetKind == RuleTargetKind.Group
                        && choice.GroupIds.All(TargetIds.Contains);
                    break;
                default:
                    option.IsSelected = TargetKind == RuleTargetKind.WholeDevice;
                    break;
            }
        }

        OnPropertyChanged(nameof(HasPlacementLight));
        OnPropertyChanged(nameof(SelectedPlacementLightOption));
        OnPropertyChanged(nameof(ShowsTargetDetail));
        OnPropertyChanged(nameof(ShowsProtectedGroupsHint));
    }

    /// <summary>
    /// Rebuilds the preset swatches with any that equal the main colour marked as selected.
    /// </summary>
    private void RefreshSwatches()
    {
        var main = MainColor;
        var replacement = LedRuleColorSwatch.Presets.Select(color =>
            new LedRuleColorSwatch(color, main == color)).ToList();
        // Skipped when colours and marks already match, so the collection is not cleared and
        // refilled on every rule change.
        if (Swatches.Count == replacement.Count
            && Swatches.Zip(replacement).All(pair => pair.First.Color == pair.Second.Color
                && pair.First.IsSelected == pair.Second.IsSelected))
        {
            return;
        }

        Swatches.Clear();
        foreach (var swatch in replacement)
        {
            Swatches.Add(swatch);
        }
    }

    /// <summary>
    /// Raises every display property that can depend on the condition, effect or timing, then syncs
    /// the swatches. RaiseRuleChanged calls it after each change made outside a load.
    /// </summary>
    private void RefreshPresentation()
    {
        OnPropertyChanged(nameof(ConditionSummary));
        OnPropertyChanged(nameof(RuleIcon));
        OnPropertyChanged(nameof(PreviewLamps));
        OnPropertyChanged(nameof(PreviewGradient));
        OnPropertyChanged(nameof(HasPreviewLamps));
        OnPropertyChanged(nameof(HasPreviewGradient));
        OnPropertyChanged(nameof(MainColor));
        OnPropertyChanged("HasMainColor");
        OnPropertyChanged(nameof(HasAdvancedColors));
        OnPropertyChanged(nameof(HasAdvancedEffectSettings));
        OnPropertyChanged(nameof(HasLiveState));
        OnPropertyChanged(nameof(CustomColor));
        OnPropertyChanged(nameof(IsCustomColorSelected));
        OnPropertyChanged(nameof(HasFlashPeriod));
        OnPropertyChanged(nameof(FlashPeriodValue));
        OnPropertyChanged(nameof(CanResetToDefault));
        OnPropertyChanged(nameof(MaxDisplayValue));
        OnPropertyChanged(nameof(RedisplayValue));
        RefreshSwatches();
    }

    /// <summary>
    /// The loaded effect is shown until the effect is edited, and for unsupported types even after
    /// an edit. Otherwise the active editor's output is built again on every read. It is null with
    /// no loaded rule and an unsupported type.
    /// </summary>
    private SimOs.Core.Led.Effects.ILedEffect? CurrentEffect =>
        _loadedRule is not null && (!_effectChanged || !IsEffectSupported)
            ? _loadedRule.Then
            : IsEffectSupported
                ? ActiveEditor.BuildEffect()
                : null;

    /// <summary>
    /// Built on the first read of PropertyRegistry from the telemetry provider's registrations,
    /// then shared by every card.
    /// </summary>
    private static readonly System.Lazy<PropertyRegistry> SharedPropertyRegistry =
        new(() => PropertyRegistry.Build(TelemetryPropertyProvider.Create().Registrations));

    /// <summary>
    /// On and off phrases plus the connector word for one known boolean toggle.
    /// </summary>
    private readonly record struct ToggleTemplate(string OnPhrase, string OffPhrase, string Connector);

    /// <summary>
    /// Sentence verb chosen from the effect. VerbText turns it into a resource string, and
    /// ComposeAlwaysSentence turns it into an always sentence.
    /// </summary>
    private enum RuleVerb
    {
        Lights = 0,
        Flashes = 1,
        Pulses = 2,
        AlternatesTwoColors = 3,
        ShowsGradient = 4,
        ShowsRaceFlagColors = 5,
        ShowsEngineSpeed = 6,
        ShowsTheGear = 7,
    }
}
