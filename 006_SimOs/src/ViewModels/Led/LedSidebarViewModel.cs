/*
 * Holds the LED sidebar's editing state and converts it between a stored LedProfile and what the
 * sidebar shows. The state lives in keyed maps: group colours, solid overrides, per-LED colours,
 * gradient membership and the current selection. LoadFromProfile fills these maps from a profile.
 * The paint actions (solid, selection, gradient, preset, quick swatch) change them and raise
 * BaseColorsChanged. WriteInto then writes them back as one composite group rule plus one per-LED
 * rule, replacing any User or Sidebar rules in the baseline. Per-LED ids, Role filtering and
 * gradient sampling all need a map cached by LoadFromLedMap; without one they return empty results
 * or false. The _isLoadingProfile flag stops the editor's Changed event and the sub-mode hook from
 * repainting while state is loaded in code.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Conditions;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Presets;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Migration;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

[ServiceRegistration(Lifetime.Transient)]
public partial class LedSidebarViewModel : ObservableObject
{
    /// <summary>
    /// Colour shown for each group id of the form "Cluster.Group", compared case-insensitively. It
    /// is filled from BaseState, then from sidebar overrides and sampled gradient colours, and
    /// WriteInto writes it back as BaseState colours.
    /// </summary>
    private readonly Dictionary<string, Color> _baseColors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enabled flag per group. It is loaded from BaseState, kept in step with each pill's
    /// IsEnabled, and forced to true when a selection is painted.
    /// </summary>
    private readonly Dictionary<string, bool> _enabledState = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _selectedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Groups painted a solid colour by the sidebar; these become the composite effect's Overrides.
    /// The paint methods move a group out of _gradientGroups when they add it here, and the
    /// reverse.
    /// </summary>
    private readonly Dictionary<string, RgbColor> _overrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _gradientGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both UltraLink sets are replaced wholesale from outside. One flags the pills; the other
    /// drives the base-colour hint for the selection.
    /// </summary>
    private readonly HashSet<string> _ultraLinkDrivenGroups = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ultraLinkOverriddenGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each selected group, the positions in that group's LedIds that are selected. When a
    /// valid entry exists, selection painting touches only those LEDs.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _selectedLedOffsets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-LED colours keyed by LED id with a case-sensitive comparer, unlike the group maps. They
    /// become the assignments of the per-LED rule.
    /// </summary>
    private readonly Dictionary<string, RgbColor> _ledColors = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the per-LED sidebar rule and the MapId from its authoring state. The MapId is used on
    /// write only when no map is cached.
    /// </summary>
    private string? _ledRuleId;
    private string? _ledMapId;
    /// <summary>
    /// IsEnabled for both written rules. Every paint action sets it back to true.
    /// </summary>
    private bool _sidebarEnabled = true;
    /// <summary>
    /// Remembered solid colour, painted again whenever the sub-mode switches back to solid.
    /// </summary>
    private Color _solidColor = Colors.White;
    /// <summary>
    /// Last gradient applied. It is kept after solid painting so RestoreGradient and a switch back
    /// to gradient mode can reuse it.
    /// </summary>
    private GradientEffect? _gradient;
    /// <summary>
    /// Reused so the composite rule keeps the same Id across writes. It is cleared when there is
    /// nothing to write, so the next write makes a fresh id.
    /// </summary>
    private string? _sidebarRuleId;
    private LedMap? _cachedMap;
    /// <summary>
    /// Set around code-driven editor loads and sub-mode changes so their change handlers do not
    /// repaint the device.
    /// </summary>
    private bool _isLoadingProfile;

    /// <summary>
    /// Mirrors _selectedGroups in insertion order for binding; its CollectionChanged handler
    /// refreshes the summary and hint properties.
    /// </summary>
    public ObservableCollection<string> SelectedGroupNames { get; } = [];

    public virtual event EventHandler? BaseColorsChanged;

    public virtual event EventHandler? EditSessionStarted;

    public virtual event EventHandler? EditSessionEnded;

    public void BeginEditSession() => EditSessionStarted?.Invoke(this, EventArgs.Empty);

    public void EndEditSession() => EditSessionEnded?.Invoke(this, EventArgs.Empty);
    public LedSidebarGradientEditorViewModel SidebarGradientEditor { get; } = new();

    public bool HasGroupSelection => SelectedGroupNames.Count > 0;
    /// <summary>
    /// A count of exactly one uses the single-group text. Every other count, including zero, is
    /// formatted into the many-groups text.
    /// </summary>
    public string SelectedGroupsSummary => SelectedGroupNames.Count == 1
        ? LedWorkspaceStrings.Sidebar_GroupSelection_OneGroup
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, LedWorkspaceStrings.Sidebar_GroupSelection_ManyGroups, SelectedGroupNames.Count);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSolidSubMode))]
    public partial bool IsGradientSubMode { get; set; }

    /// <summary>
    /// Inverse view of IsGradientSubMode. Setting it goes through IsGradientSubMode, so the
    /// sub-mode change hook still runs.
    /// </summary>
    public bool IsSolidSubMode
    {
        get => !IsGradientSubMode;
        set => IsGradientSubMode = !value;
    }

    [ObservableProperty]
    public partial bool IsGroupsSectionExpanded { get; set; }

    public LedSidebarPresetsViewModel Presets { get; }

    public Color SolidColor => _solidColor;

    public GradientEffect? LastGradient => _gradient;

    /// <summary>
    /// Builds a preset store with null arguments for use when no store is injected.
    /// </summary>
    public LedSidebarViewModel()
        : this(new LedSidebarPresetStore(null, logger: null))
    {
    }

    public LedSidebarViewModel(ILedSidebarPresetStore presetStore)
    {
        Presets = new LedSidebarPresetsViewModel(presetStore, this);
        // Every edit in the gradient editor is applied at once as a device-wide gradient.
        SidebarGradientEditor.Changed += OnSidebarGradientEditorChanged;

        SelectedGroupNames.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasGroupSelection));
            OnPropertyChanged(nameof(SelectedGroupsSummary));
            OnPropertyChanged(nameof(ShowsUltraLinkBaseColorHint));
            OnPropertyChanged(nameof(UltraLinkBaseColorHintMessage));
        };
    }

    /// <summary>
    /// Ignored while _isLoadingProfile is set, so LoadEffect calls do not repaint. Otherwise the
    /// editor's effect replaces all per-LED colours and solid overrides on paintable groups.
    /// </summary>
    private void OnSidebarGradientEditorChanged(object? sender, EventArgs e)
    {
        if (_isLoadingProfile) return;
        var effect = (GradientEffect)SidebarGradientEditor.BuildEffect();
        ApplyGradientToDevice(effect);
    }

    public ObservableCollection<LedGroupPill> AllGroupPills { get; } = [];

    public ObservableCollection<LedQuickSwatch> QuickSwatches { get; } = [];

    [ObservableProperty]
    public partial double SidebarWidth { get; set; } = 420;

    [ObservableProperty]
    public partial bool IsRailCollapsed { get; set; }

    [ObservableProperty]
    public partial bool GradientBreakWarningPending { get; set; }

    /// <summary>
    /// With a selection, returns the selection's shared colour, or Transparent when colours differ;
    /// for example, one red group and one blue group give Transparent. The selection always yields
    /// at least one colour, because each group contributes either its LEDs or its group colour.
    /// Without a selection, a mixed device returns _solidColor rather than Transparent.
    /// </summary>
    public Color CurrentColor
    {
        get
        {
            if (_selectedGroups.Count > 0)
            {
                var selectedColors = ResolveSelectionColors().ToArray();
                if (!selectedColors.All(c => c == selectedColors[0]))
                {
                    return Colors.Transparent;
                }

                return selectedColors[0];
            }

            var colors = ResolveDeviceColors();
            if (colors.Length == 0)
            {
                return Colors.Transparent;
            }

            if (!colors.All(c => c == colors[0]))
            {
                return _solidColor;
            }

            return colors[0];
        }
        set
        {
            // Comparing with the getter means setting Transparent over a mixed selection does
            // nothing.
            if (value == CurrentColor)
                return;

            // No selection means a device-wide paint, which can raise the gradient-break warning.
            if (_selectedGroups.Count == 0)
            {
                ApplyQuickColorToAll(value);
                return;
            }

            ApplyColorToSelection(value);
        }
    }

    /// <summary>
    /// Same as CurrentColor's no-selection branch, except a mixed device gives Transparent. Any
    /// per-LED colour that differs from the groups therefore makes this Transparent.
    /// </summary>
    public Color DeviceColor
    {
        get
        {
            var colors = ResolveDeviceColors();
            if (colors.Length == 0)
            {
                return Colors.Transparent;
            }

            if (!colors.All(c => c == colors[0]))
            {
                return Colors.Transparent;
            }

            return colors[0];
        }
        set
        {
            if (value == DeviceColor)
                return;

            ApplyQuickColorToAll(value);
        }
    }

    /// <summary>
    /// Precedence: sidebar override, then base colour, then Black for an unknown group.
    /// </summary>
    private Color ResolveEffectiveColor(string groupId)
    {
        if (_overrides.TryGetValue(groupId, out var overrideColor))
        {
            return Color.FromRgb(overrideColor.R, overrideColor.G, overrideColor.B);
        }

        return _baseColors.TryGetValue(groupId, out var baseColor) ? baseColor : Colors.Black;
    }

    /// <summary>
    /// A per-LED colour wins over its group's effective colour; a null or unknown LED id falls back
    /// to the group.
    /// </summary>
    private Color ResolveLedColor(string groupId, string? ledId)
    {
        return ledId != null && _ledColors.TryGetValue(ledId, out var ledColor)
            ? Color.FromRgb(ledColor.R, ledColor.G, ledColor.B)
            : ResolveEffectiveColor(groupId);
    }

    /// <summary>
    /// Uses the valid LED subset if one exists, otherwise all of the group's LEDs. A group with no
    /// known LEDs, for example with no cached map, yields its group colour once.
    /// </summary>
    private IEnumerable<Color> ResolveSelectionColors()
    {
        foreach (var groupId in _selectedGroups)
        {
            var selectedLedIds = SelectedLedIds(groupId);
            var ledIds = selectedLedIds ?? GroupLedIds(groupId);
            if (ledIds.Count == 0)
            {
                yield return ResolveEffectiveColor(groupId);
                continue;
            }

            foreach (var ledId in ledIds)
            {
                yield return ResolveLedColor(groupId, ledId);
            }
        }
    }

    /// <summary>
    /// One entry for each non-telemetry pill, plus one for each per-LED colour, whichever group
    /// that LED belongs to. The result is empty when there are no pills and no LED colours.
    /// </summary>
    private Color[] ResolveDeviceColors()
    {
        var colors = new List<Color>();
        colors.AddRange(AllGroupPills
            .Where(p => !p.IsTelemetryDriven)
            .Select(p => ResolveEffectiveColor(p.GroupId)));
        colors.AddRange(_ledColors.Values.Select(rgb => Color.FromRgb(rgb.R, rgb.G, rgb.B)));
        return colors.ToArray();
    }

    /// <summary>
    /// Linear search of the cached map by "Cluster.Group", ignoring case. Returns an empty list
    /// without a map or a match. Entries may be null or blank, and callers guard against that.
    /// </summary>
    private IReadOnlyList<string> GroupLedIds(string groupId)
    {
        if (_cachedMap is not { } map)
        {
            return Array.Empty<string>();
        }

        foreach (var cluster in map.Clusters)
        {
            foreach (var group in cluster.Groups ?? Array.Empty<LedGroup>())
            {
                if (string.Equals($"{cluster.Name}.{group.Name}", groupId, StringComparison.OrdinalIgnoreCase))
                {
                    return group.LedIds;
                }
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Returns null when the group has no recorded offsets, or when any offset is out of range or
    /// points at a blank id; callers then treat the whole group as selected. For example, offsets
    /// {2,0} over [a,b,c] give [a,c], and {5} gives null. Without a map every offset is out of
    /// range.
    /// </summary>
    private List<string>? SelectedLedIds(string groupId)
    {
        if (!_selectedLedOffsets.TryGetValue(groupId, out var offsets))
        {
            return null;
        }

        var allLedIds = GroupLedIds(groupId);
        var selected = new List<string>(offsets.Count);
        foreach (var offset in offsets.Order())
        {
            if (offset < 0 || offset >= allLedIds.Count || string.IsNullOrWhiteSpace(allLedIds[offset]))
            {
                return null;
            }

            selected.Add(allLedIds[offset]);
        }

        return selected;
    }

    /// <summary>
    /// True only when the selection resolves to two or more distinct colours; an empty selection
    /// gives false.
    /// </summary>
    public bool IsMixed => ResolveSelectionColors().Distinct().Skip(1).Any();

    /// <summary>
    /// Fully replaces sidebar state. The order matters: BaseState colours first, then composite
    /// overrides written over them, then gradient samples for groups without an override. After
    /// that the selection is cleared, pills are rebuilt so swatches show the new colours, and the
    /// sub-mode is set without repainting.
    /// </summary>
    public virtual void LoadFromProfile(LedProfile profile)
    {
        _baseColors.Clear();
        _enabledState.Clear();

        var baseState = profile.BaseState;

        foreach (var kv in baseState)
        {
            var state = kv.Value;
            _baseColors[kv.Key] = Color.FromRgb(
                state.Color.R, state.Color.G, state.Color.B);
            _enabledState[kv.Key] = state.IsEnabled;
        }

        _overrides.Clear();
        _gradientGroups.Clear();
        _gradient = null;
        _sidebarRuleId = null;
        _sidebarEnabled = true;

        _ledColors.Clear();
        _ledRuleId = null;
        _ledMapId = null;

        // Rules are read from the collapsed copy only. The first Sidebar rule with a composite
        // effect and the first Sidebar rule targeting a Selection are used.
        var migrated = LedSidebarRuleMigrator.Collapse(profile);

        var rule = migrated.Rules?.FirstOrDefault(
            r => r.Source == RuleSource.Sidebar && r.Then is SidebarCompositeEffect);

        var ledRule = migrated.Rules?.FirstOrDefault(r =>
            r.Source == RuleSource.Sidebar &&
            r.Target.Kind == RuleTargetKind.Selection);
        // Per-LED colours load only when that rule has an authoring state. Color assignments copy
        // their colour, Black becomes 0,0,0, and other kinds are skipped.
        if (ledRule != null
            && migrated.RuleAuthoringStates?.TryGetValue(ledRule.Id, out var ledState) == true
            && ledState != null)
        {
            _ledRuleId = ledRule.Id;
            _ledMapId = ledState.MapId;
            foreach (var (ledId, assignment) in LedRuleAuthoringStateEditor.ActiveBank(ledState).Assignments)
            {
                if (assignment.Kind == LedColorAssignmentKind.Color
                    && assignment.Color is { } rgb)
                {
                    _ledColors[ledId] = rgb;
                }
                else if (assignment.Kind == LedColorAssignmentKind.Black)
                {
                    _ledColors[ledId] = new RgbColor(0, 0, 0);
                }
            }
        }

        if (rule?.Then is SidebarCompositeEffect composite)
        {
            _sidebarRuleId = rule.Id;
            _sidebarEnabled = rule.IsEnabled;

            // The stored gradient is reduced to the sidebar's stop form before it is remembered.
            _gradient = composite.Gradient is { } persistedGradient
                ? LedSidebarGradientEditorViewModel.ReduceToSidebarStops(persistedGradient)
                : null;
            foreach (var id in composite.GradientGroups)
                _gradientGroups.Add(id);

            // Overrides are also copied into base colours so pills and the colour getters show
            // them.
            foreach (var kv in composite.Overrides)
            {
                _overrides[kv.Key] = kv.Value;
                _baseColors[kv.Key] = Color.FromRgb(kv.Value.R, kv.Value.G, kv.Value.B);
            }

            // Sampling needs a cached map. On a first load without a map, gradient groups keep
            // their BaseState colours.
            if (_gradient is { } gradient && _cachedMap != null)
            {
                foreach (var (groupId, color) in GradientGroupSampler.SamplePerGroup(
                             gradient,
                             composite.GradientGroups,
                             _cachedMap.Value))
                {
                    if (!_overrides.ContainsKey(groupId))
                    {
                        _baseColors[groupId] = color;
                    }
                }
            }

            // Loaded under the guard so the editor's Changed event does not re-apply and wipe the
            // loaded per-LED colours.
            _isLoadingProfile = true;
            try
            {
                if (_gradient is { } loadedGradient)
                {
                    SidebarGradientEditor.LoadEffect(loadedGradient);
                }
            }
            finally
            {
                _isLoadingProfile = false;
            }
        }

        // Selection is reset, and pills are rebuilt from the cached map so they read the new base
        // colours and enabled flags.
        _selectedGroups.Clear();
        _selectedLedOffsets.Clear();
        SelectedGroupNames.Clear();
        if (_cachedMap is { } map)
        {
            LoadFromLedMap(map);
        }

        // Gradient mode needs both a gradient and at least one gradient group. Otherwise a uniform
        // device colour becomes the remembered solid colour. A mixed or empty device gives alpha
        // 0, which leaves the previous _solidColor in place.
        var gradientModeActive = _gradient is not null && _gradientGroups.Count > 0;
        if (!gradientModeActive)
        {
            var device = DeviceColor;
            if (device.A > 0)
            {
                _solidColor = device;
            }
        }

        // Guarded so OnIsGradientSubModeChanged does not repaint over the loaded overrides.
        _isLoadingProfile = true;
        try
        {
            IsGradientSubMode = gradientModeActive;
        }
        finally
        {
            _isLoadingProfile = false;
        }

        GradientBreakWarningPending = false;
        OnPropertyChanged(nameof(CurrentColor));
        OnPropertyChanged(nameof(DeviceColor));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(SolidColor));
        OnPropertyChanged(nameof(LastGradient));
        OnPropertyChanged(nameof(CanRestoreGradient));
        RestoreGradientCommand.NotifyCanExecuteChanged();
        BaseColorsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fills in the tab that is not showing, without painting. In gradient mode a remembered solid
    /// replaces _solidColor. In solid mode, with no gradient loaded from the profile, the
    /// remembered gradient goes into the editor and becomes restorable.
    /// </summary>
    public void ApplyRememberedTabSelections(
        RgbColor? rememberedSolidColor,
        GradientEffect? rememberedGradient)
    {
        if (IsGradientSubMode && rememberedSolidColor is { } solid)
        {
            _solidColor = Color.FromRgb(solid.R, solid.G, solid.B);
            OnPropertyChanged(nameof(SolidColor));
        }

        if (!IsGradientSubMode && _gradient is null && rememberedGradient is not null)
        {
            _gradient = rememberedGradient;
            _isLoadingProfile = true;
            try
            {
                SidebarGradientEditor.LoadEffect(rememberedGradient);
            }
            finally
            {
                _isLoadingProfile = false;
            }

            OnPropertyChanged(nameof(LastGradient));
            OnPropertyChanged(nameof(CanRestoreGradient));
            RestoreGradientCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// A copy with the same case-insensitive comparer, so callers cannot change internal state.
    /// </summary>
    public IReadOnlyDictionary<string, Color> GetBaseColorsSnapshot()
    {
        return new Dictionary<string, Color>(_baseColors, StringComparer.OrdinalIgnoreCase);
    }

    public Color GetBaseColor(string groupId)
    {
        return _baseColors.TryGetValue(groupId, out var c) ? c : Colors.Black;
    }
    public void SetSelectedGroups(IEnumerable<string> groupIds)
    {
        SetSelectedGroups(groupIds, null);
    }

    /// <summary>
    /// Duplicate ids (ignoring case) are dropped, keeping the first spelling. Null offsets keep
    /// existing offsets for groups that stay selected and drop the rest. A dictionary replaces them
    /// all, skipping unselected groups and empty lists.
    /// </summary>
    public void SetSelectedGroups(
        IEnumerable<string> groupIds,
        IReadOnlyDictionary<string, IReadOnlyList<int>>? ledOffsets)
    {
        ArgumentNullException.ThrowIfNull(groupIds);
        _selectedGroups.Clear();
        SelectedGroupNames.Clear();
        foreach (var id in groupIds)
        {
            if (_selectedGroups.Add(id))
            {
                SelectedGroupNames.Add(id);
            }
        }

        if (ledOffsets is null)
        {
            foreach (var staleGroup in _selectedLedOffsets.Keys.Where(group => !_selectedGroups.Contains(group)).ToList())
            {
                _selectedLedOffsets.Remove(staleGroup);
            }
        }
        else
        {
            _selectedLedOffsets.Clear();
            foreach (var (groupId, offsets) in ledOffsets)
            {
                if (!_selectedGroups.Contains(groupId) || offsets.Count == 0)
                {
                    continue;
                }

                _selectedLedOffsets[groupId] = new HashSet<int>(offsets);
            }
        }

        // Pill highlight follows the case-insensitive set.
        foreach (var pill in AllGroupPills)
        {
            pill.IsSelected = _selectedGroups.Contains(pill.GroupId);
        }

        OnPropertyChanged(nameof(CurrentColor));
        OnPropertyChanged(nameof(IsMixed));
    }

    [RelayCommand]
    private void ClearGroupSelection() => SetSelectedGroups(Array.Empty<string>());

    /// <summary>
    /// With a valid LED subset, only those LEDs get colours, and the group's colour and gradient
    /// membership stay as they are. Otherwise the group gets a base colour and an override, its
    /// per-LED colours are cleared so the group colour shows, and it leaves the gradient. With no
    /// selection it only notifies.
    /// </summary>
    public void ApplyColorToSelection(Color color)
    {
        _sidebarEnabled = true;
        var rgb = new RgbColor(color.R, color.G, color.B);
        var gradientRelaxed = false;
        foreach (var groupId in _selectedGroups)
        {
            _enabledState[groupId] = true;
            var selectedLedIds = SelectedLedIds(groupId);
            if (selectedLedIds is not null)
            {
                foreach (var ledId in selectedLedIds)
                {
                    _ledColors[ledId] = rgb;
                }

                continue;
            }

            _baseColors[groupId] = color;
            _overrides[groupId] = rgb;
            foreach (var ledId in GroupLedIds(groupId))
            {
                if (ledId is { })
                {
                    _ledColors.Remove(ledId);
                }
            }

            if (_gradientGroups.Remove(groupId))
                gradientRelaxed = true;
        }

        // Set only when a whole group was pulled out of the gradient.
        if (gradientRelaxed)
            GradientBreakWarningPending = true;

        // Setting IsEnabled also runs OnGroupPillPropertyChanged, which records the flag and
        // raises BaseColorsChanged for each pill changed.
        foreach (var pill in AllGroupPills)
        {
            if (_selectedGroups.Contains(pill.GroupId) && !pill.IsEnabled)
            {
                pill.IsEnabled = true;
            }
        }

        OnPropertyChanged(nameof(CurrentColor));
        OnPropertyChanged(nameof(DeviceColor));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(CanRestoreGradient));
        RestoreGradientCommand.NotifyCanExecuteChanged();
        BaseColorsChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Builds a new profile from the baseline using with. Each group in _baseColors gets its
    /// colour. Its enabled flag comes from _enabledState, then the baseline, then true, and its
    /// other state fields are kept. Groups only in the baseline pass through unchanged.
    /// </summary>
    public virtual LedProfile WriteInto(LedProfile baseline)
    {
        ArgumentNullException.ThrowIfNull(baseline);

        var baseState = new Dictionary<string, LedGroupState>(
            baseline.BaseState, StringComparer.OrdinalIgnoreCase);

        foreach (var kv in _baseColors)
        {
            bool enabled = _enabledState.TryGetValue(kv.Key, out var e)
                ? e
                : (baseState.TryGetValue(kv.Key, out var existing) ? existing.IsEnabled : true);

            var existingState = baseState.TryGetValue(kv.Key, out var ex)
                ? ex
                : new LedGroupState { IsEnabled = true };

            baseState[kv.Key] = existingState with
            {
                Color = new RgbColor(kv.Value.R, kv.Value.G, kv.Value.B),
                IsEnabled = enabled,
            };
        }

        // All User and Sidebar rules are removed from the baseline and rebuilt below.
        var rules = (baseline.Rules ?? Array.Empty<ConditionalRule<ILedEffect>>())
            .Where(r => !IsSidebarSource(r.Source))
            .ToList();

        // Authoring states of the current LED rule and of every baseline sidebar rule are dropped
        // before the new LED state is added. The ids are captured before WriteLedRule can reset
        // _ledRuleId. A null first id is skipped later.
        var sidebarStateIds = new List<string> { _ledRuleId! };
        sidebarStateIds.AddRange((baseline.Rules ?? Array.Empty<ConditionalRule<ILedEffect>>())
            .Where(r => IsSidebarSource(r.Source))
            .Select(r => r.Id));
        var staleStateIds = sidebarStateIds.ToArray();

        // Overrides originating from a Role-driven group are not editable
        // in the sidebar, so they are filtered out at serialise time.
        // Authored (non-Role) groups round-trip unchanged.
        var editableOverrides = new Dictionary<string, RgbColor>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _overrides)
        {
            if (IsGroupRoleDriven(kv.Key))
                continue;
            editableOverrides[kv.Key] = kv.Value;
        }
        // Gradient groups count only while a gradient is remembered.
        var editableGradientGroups = _gradient is null
            ? new List<string>()
            : _gradientGroups.Where(g => !IsGroupRoleDriven(g)).ToList();

        // The composite rule is written when there is an editable override, or a gradient with
        // editable groups. It targets the union of both sets, and its gradient is null when there
        // are no editable gradient groups.
        if (editableOverrides.Count > 0 || (_gradient is not null && editableGradientGroups.Count > 0))
        {
            var sidebarTargets = new HashSet<string>(editableGradientGroups, StringComparer.OrdinalIgnoreCase);
            sidebarTargets.UnionWith(editableOverrides.Keys);

            // Version 7 GUID in "N" format, 32 hex digits without hyphens.
            if (_sidebarRuleId is null)
                _sidebarRuleId = Guid.CreateVersion7().ToString("N");

            rules.Add(new ConditionalRule<ILedEffect>
            {
                Id = _sidebarRuleId,
                Name = "Sidebar",
                Source = RuleSource.Sidebar,
                When = AlwaysTrueCondition(),
                Then = new SidebarCompositeEffect
                {
                    Gradient = editableGradientGroups.Count > 0 ? _gradient : null,
                    GradientGroups = editableGradientGroups,
                    Overrides = editableOverrides,
                },
                Target = RuleTarget.Groups([.. sidebarTargets]),
                Priority = 0,
                IsEnabled = _sidebarEnabled,
            });
        }
        else
        {
            _sidebarRuleId = null;
        }
        return WriteLedRule(baseline with
        {
            BaseState = baseState,
            Rules = rules,
        }, staleStateIds);
    }


    /// <summary>
    /// User and Sidebar rules are both treated as sidebar-owned and replaced on write.
    /// </summary>
    private static bool IsSidebarSource(RuleSource source) =>
        source is RuleSource.User
            or RuleSource.Sidebar;

    /// <summary>
    /// Writes the per-LED rule from _ledColors, skipping LEDs in Role-driven groups and sorting ids
    /// ordinally for a stable order. Each entry is stored as a Color assignment, so a loaded Black
    /// comes back as Color 0,0,0.
    /// </summary>
    private LedProfile WriteLedRule(LedProfile profile, IReadOnlyList<string> staleStateIds)
    {
        var roleDrivenLedIds = RoleDrivenLedIds();
        var entries = _ledColors
            .Where(kv => !roleDrivenLedIds.Contains(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();

        // The cached map's Id wins; the persisted _ledMapId is the
        // load-time fallback.
        var mapIdForWrite = _cachedMap?.Id ?? _ledMapId;
        // With nothing to write, or no map id, no LED rule is written and the id is cleared. The
        // same profile instance is returned unless a stale authoring state has to be removed.
        if (entries.Count == 0 || string.IsNullOrWhiteSpace(mapIdForWrite))
        {
            _ledRuleId = null;
            if (!staleStateIds.Any(id => id != null && (profile.RuleAuthoringStates?.ContainsKey(id) ?? false)))
            {
                return profile;
            }

            return profile with
            {
                RuleAuthoringStates = WithoutStates(profile.RuleAuthoringStates, staleStateIds),
            };
        }

        _ledRuleId ??= Guid.CreateVersion7().ToString("N");

        var state = new LedRuleAuthoringState { MapId = mapIdForWrite };
        foreach (var kv in entries)
        {
            var ledId = kv.Key;
            var rgb = kv.Value;
            state = LedRuleAuthoringStateEditor.SetAssignment(
                state,
                ledId,
                new LedColorAssignment
                {
                    Kind = LedColorAssignmentKind.Color,
                    Color = rgb,
                },
                includedByTarget: false);
        }

        var states = WithoutStates(profile.RuleAuthoringStates, staleStateIds);
        states[_ledRuleId] = state;

        // Existing rules are copied and the LED rule is appended at priority 1, above the
        // composite's 0. Its black solid effect is paired with colours kept in the authoring
        // state.
        var rules = new ConditionalRule<ILedEffect>[profile.Rules.Count + 1];
        var index = 0;
        foreach (var existing in profile.Rules)
        {
            rules[index++] = existing;
        }

        rules[index] = new ConditionalRule<ILedEffect>
        {
            Id = _ledRuleId,
            Name = "Sidebar LEDs",
            Source = RuleSource.Sidebar,
            When = AlwaysTrueCondition(),
            Then = new SolidColorEffect { Color = new RgbColor(0, 0, 0) },
            Target = RuleTarget.IndividualLeds(),
            Priority = 1,
            IsEnabled = _sidebarEnabled,
        };

        return profile with
        {
            Rules = rules,
            RuleAuthoringStates = states,
        };
    }

    /// <summary>
    /// Returns a copy with the Ordinal comparer; a null source gives an empty map. Null ids are
    /// ignored.
    /// </summary>
    private static Dictionary<string, LedRuleAuthoringState> WithoutStates(
        IReadOnlyDictionary<string, LedRuleAuthoringState>? states,
        IReadOnlyList<string> ruleIds)
    {
        var result = new Dictionary<string, LedRuleAuthoringState>(
            states ?? new Dictionary<string, LedRuleAuthoringState>(),
            StringComparer.Ordinal);
        foreach (var id in ruleIds)
        {
            if (id is not null)
            {
                result.Remove(id);
            }
        }

        return result;
    }

    /// <summary>
    /// Union of every LED id that lives inside a Role-driven group.
    /// The sidebar editor must not persist them into the per-profile
    /// sidebar rule.
    /// </summary>
    private HashSet<string> RoleDrivenLedIds()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Without a map nothing is filtered, so every per-LED colour is written.
        if (_cachedMap is not { } map) return ids;
        foreach (var cluster in map.Clusters)
        {
            foreach (var group in cluster.Groups ?? Array.Empty<LedGroup>())
            {
                if (!group.Role.IsRoleDriven()) continue;
                ids.UnionWith(group.LedIds.OfType<string>());
            }
        }
        return ids;
    }

    /// <summary>
    /// The first name match decides. An unknown group, or no map, counts as not Role-driven, so its
    /// override is written.
    /// </summary>
    private bool IsGroupRoleDriven(string groupId)
    {
        if (_cachedMap is not { } map) return false;
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null) continue;
            foreach (var group in cluster.Groups)
            {
                if (!string.Equals($"{cluster.Name}.{group.Name}", groupId, StringComparison.OrdinalIgnoreCase))
                    continue;
                return group.Role.IsRoleDriven();
            }
        }
        return false;
    }

    /// <summary>
    /// All non-Role-driven groups in map order, skipping clusters with null Groups or a null Name.
    /// This is the set a device-wide gradient paints, and it is empty without a map.
    /// </summary>
    private IReadOnlyList<string> ComputeDeviceWideFilteredTargets()
    {
        if (_cachedMap is not { } map) return Array.Empty<string>();
        var result = new List<string>();
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null || cluster.Name is null) continue;
            foreach (var group in cluster.Groups)
            {
                if (group.Role.IsRoleDriven()) continue;
                result.Add($"{cluster.Name}.{group.Name}");
            }
        }

        return result;
    }

    /// <summary>
    /// Empty property with the Always operator, so the rule always applies.
    /// </summary>
    private static SimpleCondition AlwaysTrueCondition() => new()
    {
        Property = string.Empty,
        Operator = ComparisonOp.Always,
    };

    /// <summary>
    /// Detaches handlers from the old pills before clearing, so discarded pills stay unsubscribed.
    /// It then builds one pill per group, with a base-colour swatch (Black if none) and enabled
    /// defaulting to true. The selection is not touched.
    /// </summary>
    public void LoadFromLedMap(LedMap map)
    {
        _cachedMap = map;

        foreach (var p in AllGroupPills)
        {
            p.PropertyChanged -= OnGroupPillPropertyChanged;
        }
        AllGroupPills.Clear();

        foreach (var cluster in map.Clusters)
        {
            foreach (var group in cluster.Groups)
            {
                var key = $"{cluster.Name}.{group.Name}";
                var baseColor = GetBaseColor(key);
                bool enabled = _enabledState.TryGetValue(key, out var e) ? e : true;
                var pill = new LedGroupPill
                {
                    GroupId = key,
                    GroupName = group.Name,
                    ClusterName = cluster.Name,
                    IsTelemetryDriven = IsRoleTelemetryDriven(group.Role),
                    IsUltraLinkDriven = _ultraLinkDrivenGroups.Contains(key),
                    IsEnabled = enabled,
                    HasPerLedOverride = false,
                    HasRules = false,
                    Swatch = baseColor,
                };
                // Attached after IsEnabled is set, so the starting value does not raise
                // BaseColorsChanged.
                pill.PropertyChanged += OnGroupPillPropertyChanged;
                AllGroupPills.Add(pill);
            }
        }
    }

    /// <summary>
    /// Marks the listed group ids as externally driven by Ultralink and
    /// updates the pills accordingly. Clears the previous flag set before
    /// reapplying.
    /// </summary>
    public void SetUltraLinkDrivenGroups(IEnumerable<string> groupIds)
    {
        ArgumentNullException.ThrowIfNull(groupIds);
        _ultraLinkDrivenGroups.Clear();
        foreach (var id in groupIds)
        {
            _ultraLinkDrivenGroups.Add(id);
        }

        foreach (var pill in AllGroupPills)
        {
            pill.IsUltraLinkDriven = _ultraLinkDrivenGroups.Contains(pill.GroupId);
        }
    }

    /// <summary>
    /// Records which group ids currently differ between the device's
    /// runtime palette and their underlying base colour, so the sidebar
    /// can show the Ultralink base-colour hint for the selection.
    /// </summary>
    public void SetUltraLinkOverriddenGroups(IEnumerable<string> groupIds)
    {
        ArgumentNullException.ThrowIfNull(groupIds);
        _ultraLinkOverriddenGroups.Clear();
        foreach (var id in groupIds)
        {
            _ultraLinkOverriddenGroups.Add(id);
        }

        OnPropertyChanged(nameof(ShowsUltraLinkBaseColorHint));
        OnPropertyChanged(nameof(UltraLinkBaseColorHintMessage));
    }

    /// <summary>
    /// Uses the case-insensitive Contains of the overridden set.
    /// </summary>
    private IEnumerable<string> SelectedOverriddenGroups
        => SelectedGroupNames.Where(_ultraLinkOverriddenGroups.Contains);

    public bool ShowsUltraLinkBaseColorHint => SelectedOverriddenGroups.Any();

    public string UltraLinkBaseColorHintMessage
    {
        get
        {
            // Generic text when none or all of the selection is overridden; otherwise the mixed
            // text with count and total. For example, 1 of 3 overridden formats 1 and 3.
            var overriddenCount = SelectedOverriddenGroups.Count();
            return overriddenCount == 0 || overriddenCount == SelectedGroupNames.Count
                ? LedWorkspaceStrings.Sidebar_UltraLinkBaseColorHint_Message
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    LedWorkspaceStrings.Sidebar_UltraLinkBaseColorHint_MixedMessage,
                    overriddenCount,
                    SelectedGroupNames.Count);
        }
    }

    /// <summary>
    /// Only IsEnabled changes are recorded; each one raises BaseColorsChanged.
    /// </summary>
    private void OnGroupPillPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not LedGroupPill pill || e.PropertyName != nameof(LedGroupPill.IsEnabled))
        {
            return;
        }

        _enabledState[pill.GroupId] = pill.IsEnabled;
        BaseColorsChanged?.Invoke(this, EventArgs.Empty);
    }

    // Device-wide paint over every non-telemetry group. Used by the
    // palette quick-swatch and the device-level Quick Apply controls.
    public void ApplyQuickColorToAll(Color color)
    {
        PaintSolidDeviceWide(color, raiseGradientBreakWarning: true);
    }

    // Shared body for the solid preset and ApplyQuickColorToAll. Both
    // produce identical LED state (paint every non-telemetry pill); they
    // differ only in whether the gradient-break warning is raised, so the
    // caller chooses that.
    private void PaintSolidDeviceWide(Color color, bool raiseGradientBreakWarning)
    {
        // Gradient membership and every per-LED colour are cleared, but _gradient is kept so it
        // can be restored. Groups without a pill (no map loaded) keep their colours.
        _sidebarEnabled = true;
        _solidColor = color;

        var clearedGradient = _gradientGroups.Count > 0;
        _gradientGroups.Clear();
        _ledColors.Clear();

        var rgb = new RgbColor(color.R, color.G, color.B);
        foreach (var pill in AllGroupPills)
        {
            // Telemetry-driven (Role-driven) groups keep their status-bound
            // colours and are not painted by the sidebar.
            if (pill.IsTelemetryDriven) continue;
            _baseColors[pill.GroupId] = color;
            _overrides[pill.GroupId] = rgb;
        }

        if (clearedGradient && raiseGradientBreakWarning)
            GradientBreakWarningPending = true;

        OnPropertyChanged(nameof(CurrentColor));
        OnPropertyChanged(nameof(DeviceColor));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(SolidColor));
        OnPropertyChanged(nameof(CanRestoreGradient));
        RestoreGradientCommand.NotifyCanExecuteChanged();
        BaseColorsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyGradientToDevice(GradientEffect gradient)
    {
        // Stores the gradient, makes every paintable group a gradient group, removes their
        // overrides and clears per-LED colours. Sampled colours go into base colours only when a
        // map is cached; without a map the gradient has no groups.
        ArgumentNullException.ThrowIfNull(gradient);

        _sidebarEnabled = true;
        // Force Continuous so t scales uniformly across the LEDs of every group.
        _gradient = gradient with { Distribution = GradientDistribution.Continuous };
        _gradientGroups.Clear();
        _ledColors.Clear();

        foreach (var groupId in ComputeDeviceWideFilteredTargets())
        {
            _gradientGroups.Add(groupId);
            _overrides.Remove(groupId);
        }

        if (_cachedMap is { } map)
        {
            foreach (var (groupId, color) in GradientGroupSampler.SamplePerGroup(_gradient, _gradientGroups, map))
            {
                _baseColors[groupId] = color;
            }
        }

        // Fresh gradient = fresh start. Clear any leftover break-warning
        // flag from a previous selection scenario.
        GradientBreakWarningPending = false;

        OnPropertyChanged(nameof(CurrentColor));
        OnPropertyChanged(nameof(DeviceColor));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(LastGradient));
        OnPropertyChanged(nameof(CanRestoreGradient));
        RestoreGradientCommand.NotifyCanExecuteChanged();
        BaseColorsChanged?.Invoke(this, EventArgs.Empty);
    }

    // Flips back to Gradient and repaints the remembered gradient across
    // every non-telemetry group. CanRestoreGradient drives the button's
    // enabled state.
    [RelayCommand(CanExecute = nameof(CanRestoreGradient))]
    private void RestoreGradient()
    {
        // If the sub-mode was solid, setting it below also runs OnIsGradientSubModeChanged, which
        // applies _gradient again.
        if (_gradient is { } gradient)
        {
            ApplyGradientToDevice(gradient);
        }

        IsGradientSubMode = true;
    }

    /// <summary>
    /// Needs a remembered gradient and at least one paintable group, and the device must not
    /// already be fully gradient. After ApplyGradientToDevice with no LED colours this is false;
    /// painting one selected group solid makes it true.
    /// </summary>
    public bool CanRestoreGradient =>
        _gradient is not null
        && ComputeDeviceWideFilteredTargets() is { Count: > 0 } filtered
        && (_ledColors.Count > 0 || filtered.Any(id => !_gradientGroups.Contains(id)));

    /// <summary>
    /// Generated hook for IsGradientSubMode; skipped during guarded loads. Turning it on applies
    /// the remembered gradient, or the editor's current effect. Turning it off repaints _solidColor
    /// without the break warning.
    /// </summary>
    partial void OnIsGradientSubModeChanged(bool value)
    {
        if (_isLoadingProfile) return;

        if (value)
        {
            ApplyGradientToDevice(_gradient ?? (GradientEffect)SidebarGradientEditor.BuildEffect());
            return;
        }

        PaintSolidDeviceWide(_solidColor, raiseGradientBreakWarning: false);
    }

    // Renders a user-saved preset by reusing the same paint commands the
    // manual controls use, so a restored preset behaves identically to one
    // authored by hand.
    public void ApplyPreset(LedSidebarPreset preset)
    {
        // A gradient preset needs at least one stop; otherwise its colour, if any, is applied as a
        // solid. A preset with neither does nothing.
        ArgumentNullException.ThrowIfNull(preset);

        if (preset.Kind == LedSidebarPresetKind.Gradient
            && preset.Stops is { Count: > 0 } stops)
        {
            ApplyGradientPreset(new GradientEffect
            {
                Stops = stops.ToArray(),
                Direction = preset.Direction,
                CustomAngleDegrees = preset.CustomAngleDegrees,
            });
            return;
        }

        if (preset.Color is { } solid)
        {
            ApplySolidPreset(Color.FromRgb(solid.R, solid.G, solid.B));
        }
    }

    // Remembers the solid colour and paints it across the device.
    public void ApplySolidPreset(Color color)
    {
        // Stored first, so the sub-mode hook paints this colour.
        _solidColor = color;
        if (IsGradientSubMode)
        {
            // Switching IsGradientSubMode -> false triggers
            // OnIsGradientSubModeChanged which paints the device with
            // _solidColor.
            IsGradientSubMode = false;
            return;
        }

        PaintSolidDeviceWide(color, raiseGradientBreakWarning: false);
    }

    public void ApplyGradientPreset(GradientEffect gradient)
    {
        ArgumentNullException.ThrowIfNull(gradient);

        // Loaded under the guard so the editor's Changed event does not paint before the mode is
        // chosen.
        _isLoadingProfile = true;
        try
        {
            // Force Continuous (LED-wide t), as in ApplyGradientToDevice.
            SidebarGradientEditor.LoadEffect(gradient with { Distribution = GradientDistribution.Continuous });
        }
        finally
        {
            _isLoadingProfile = false;
        }

        // Pull back the editor's canonical effect rather than reusing
        // `gradient` directly, so the remembered state matches what the
        // editor would emit on a subsequent BuildEffect.
        var canonical = (GradientEffect)SidebarGradientEditor.BuildEffect();

        // Already in gradient mode, setting the flag again would not change it and the hook would
        // not run, so the gradient is applied directly. In solid mode _gradient is set first so
        // the hook applies canonical.
        if (IsGradientSubMode)
        {
            ApplyGradientToDevice(canonical);
        }
        else
        {
            _gradient = canonical;
            IsGradientSubMode = true;
        }
    }

    /// <summary>
    /// Raised only by UpdateQuickSwatch.
    /// </summary>
    public event EventHandler? QuickPaletteChanged;

    // Seeds the visible swatch row from a persisted snapshot, falling back
    // to the default palette when nothing was saved.
    public void LoadQuickPalette(IReadOnlyList<RgbColor>? saved)
    {
        // Null or empty input uses the default palette; each swatch's Index is its position.
        QuickSwatches.Clear();
        var source = saved is { Count: > 0 }
            ? saved
            : DeviceSettings.DefaultQuickPaletteColors;
        for (var i = 0; i < source.Count; i++)
        {
            var rgb = source[i];
            QuickSwatches.Add(new LedQuickSwatch
            {
                Index = i,
                Color = Color.FromRgb(rgb.R, rgb.G, rgb.B),
            });
        }
    }

    public void ApplyQuickSwatch(int index)
    {
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= QuickSwatches.Count) return;
        ApplyQuickColorToAll(QuickSwatches[index].Color);
    }

    /// <summary>
    /// Changes the swatch without painting; listeners persist the palette.
    /// </summary>
    public void UpdateQuickSwatch(int index, Color newColor)
    {
        if (index < 0 || index >= QuickSwatches.Count) return;
        QuickSwatches[index]!.Color = newColor;
        QuickPaletteChanged?.Invoke(this, EventArgs.Empty);
    }

    // Snapshot for DeviceSettings persistence; caller controls when to
    // read live state vs. construct an empty palette.
    public IReadOnlyList<RgbColor> SnapshotQuickPalette()
    {
        // Copies only R, G and B; alpha is not kept.
        var snapshot = new List<RgbColor>(QuickSwatches.Count);
        foreach (var swatch in QuickSwatches)
        {
            snapshot.Add(new RgbColor(swatch.Color.R, swatch.Color.G, swatch.Color.B));
        }
        return snapshot;
    }

    private static bool IsRoleTelemetryDriven(LedGroupRole? group)
    {
        // Skip every Role-driven group so the swatch tray shows stable
        // user intent.
        return group.IsRoleDriven();
    }
}
