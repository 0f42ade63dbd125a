/*
 * Keeps the runtime selection state for copying per-LED rule assignments from one rule and LED
 * group to another, with a preview step before the paste. Rule choices come from the workspace's
 * rule editors, group choices come from two LED maps supplied through SetMaps, and phase choices
 * come from the selected source rule's active effect. PreviewPaste asks the workspace for a
 * transfer preview from the current selections, and PasteAssignments hands that preview back to
 * the workspace to apply. Any selection change clears the preview and re-evaluates both commands,
 * and a workspace rule change discards an existing preview and marks it stale.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

/// <summary>Selection state for one transferable per-LED rule.</summary>
public sealed record LedTransferRuleChoice(string Id, string Label);

/// <summary>Selection state for one copy or explicit-paste scope.</summary>
public sealed record LedTransferScopeChoice(LedAssignmentTransferScope Scope, string Label);

/// <summary>Selection state for a source group.</summary>
public sealed record LedTransferGroupChoice(string Id, string Label, int LedCount);

/// <summary>Selection state for a source generated LED phase.</summary>
public sealed record LedTransferPhaseChoice(string Id, string Label);

/// <summary>
/// Runtime-only copy and paste-preview state for per-LED rules.
/// </summary>
public sealed partial class LedAssignmentTransferViewModel : ObservableObject
{
    private readonly LedRulesWorkspaceViewModel _workspace;
    /// <summary>
    /// Both maps stay null until SetMaps is called, so CanPreview and PreviewPaste refuse until
    /// then.
    /// </summary>
    private LedMap? _sourceMap;
    private LedMap? _destinationMap;
    private string? _sourceRuleId;
    private string? _destinationRuleId;
    private string? _sourceGroupId;
    private string? _destinationGroupId;
    private LedAssignmentTransferScope _scope;
    private string? _phaseId;
    /// <summary>
    /// Built by PreviewPaste; null means there is nothing to paste, which CanPaste checks.
    /// </summary>
    private LedAssignmentTransferPreview? _preview;
    private string? _statusMessage;

    /// <summary>
    /// RefreshRules runs once before the subscriptions so the rule and phase lists start filled.
    /// After that, rules are rebuilt when editors are added or removed, or when the workspace's
    /// individual-LED flag changes.
    /// </summary>
    public LedAssignmentTransferViewModel(LedRulesWorkspaceViewModel workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        _workspace = workspace;
        RefreshRules();
        _workspace.RuleEditors.CollectionChanged += (_, _) => RefreshRules();
        _workspace.RuleChanged += OnWorkspaceRuleChanged;
        _workspace.PropertyChanged += (_, e) =>
        {
            // Only this workspace property triggers a rebuild; other property changes are ignored.
            if (e.PropertyName == nameof(LedRulesWorkspaceViewModel.HasIndividualLedRules))
            {
                RefreshRules();
            }
        };
    }

    public ObservableCollection<LedTransferRuleChoice> RuleChoices { get; } = [];
    /// <summary>
    /// Only these two scopes are offered, and the list is fixed at construction.
    /// </summary>
    public ObservableCollection<LedTransferScopeChoice> ScopeChoices { get; } =
    [
        new(LedAssignmentTransferScope.AllPhases, LedWorkspaceStrings.Copy_AllPhases_Label),
        new(LedAssignmentTransferScope.ThisPhase, LedWorkspaceStrings.Copy_ThisPhase_Label),
    ];
    public ObservableCollection<LedTransferPhaseChoice> PhaseChoices { get; } = [];
    public ObservableCollection<LedTransferGroupChoice> SourceGroups { get; } = [];
    public ObservableCollection<LedTransferGroupChoice> DestinationGroups { get; } = [];

    /// <summary>
    /// A new source rule rebuilds the phase list, because phases are read from the source rule's
    /// active effect. The old preview no longer matches the selection, so it is dropped.
    /// </summary>
    public string? SourceRuleId
    {
        get => _sourceRuleId;
        set
        {
            if (SetProperty(ref _sourceRuleId, value))
            {
                RefreshPhaseChoices();
                OnPropertyChanged(nameof(CanPreview));
                Preview = null;
                RefreshCommandStates();
            }
        }
    }

    public string? DestinationRuleId
    {
        get => _destinationRuleId;
        set
        {
            if (SetProperty(ref _destinationRuleId, value))
            {
                OnPropertyChanged(nameof(CanPreview));
                Preview = null;
                RefreshCommandStates();
            }
        }
    }

    public string? SourceGroupId
    {
        get => _sourceGroupId;
        set
        {
            if (SetProperty(ref _sourceGroupId, value))
            {
                OnPropertyChanged(nameof(CanPreview));
                Preview = null;
                RefreshCommandStates();
            }
        }
    }

    public string? DestinationGroupId
    {
        get => _destinationGroupId;
        set
        {
            if (SetProperty(ref _destinationGroupId, value))
            {
                OnPropertyChanged(nameof(CanPreview));
                Preview = null;
                RefreshCommandStates();
            }
        }
    }

    /// <summary>
    /// Switching to ThisPhase can make CanPreview false when no phase is selected.
    /// </summary>
    public LedAssignmentTransferScope Scope
    {
        get => _scope;
        set
        {
            if (SetProperty(ref _scope, value))
            {
                OnPropertyChanged(nameof(CanPreview));
                Preview = null;
                RefreshCommandStates();
            }
        }
    }

    public string? PhaseId
    {
        get => _phaseId;
        set
        {
            if (SetProperty(ref _phaseId, value))
            {
                OnPropertyChanged(nameof(CanPreview));
                Preview = null;
                RefreshCommandStates();
            }
        }
    }

    /// <summary>
    /// The setter is private, so only preview and paste flows set it. Each change re-raises the
    /// summary, the details and CanPaste, which are all derived from it.
    /// </summary>
    public LedAssignmentTransferPreview? Preview
    {
        get => _preview;
        private set
        {
            if (SetProperty(ref _preview, value))
            {
                OnPropertyChanged(nameof(PreviewSummary));
                OnPropertyChanged(nameof(PreviewDetails));
                OnPropertyChanged(nameof(CanPaste));
                RefreshCommandStates();
            }
        }
    }


    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// PhaseId is required only for the ThisPhase scope. For example, with AllPhases and a null
    /// PhaseId, preview is allowed once both maps, both rules and both groups are set.
    /// </summary>
    public bool CanPreview =>
        LedRulePaintingAvailability.IsAvailable &&
        _sourceMap is not null &&
        _destinationMap is not null &&
        !string.IsNullOrWhiteSpace(SourceRuleId) &&
        !string.IsNullOrWhiteSpace(DestinationRuleId) &&
        !string.IsNullOrWhiteSpace(SourceGroupId) &&
        !string.IsNullOrWhiteSpace(DestinationGroupId) &&
        (Scope != LedAssignmentTransferScope.ThisPhase || !string.IsNullOrWhiteSpace(PhaseId));

    /// <summary>
    /// A preview that matched no LEDs cannot be pasted, even though it exists.
    /// </summary>
    public bool CanPaste =>
        LedRulePaintingAvailability.IsAvailable &&
        Preview is not null &&
        Preview.MatchedCount > 0;

    public string PreviewSummary => Preview is null
        ? LedWorkspaceStrings.Copy_NoPreview_Message
        : string.Format(
            LedWorkspaceStrings.Copy_Preview_Format,
            Preview.MatchedCount,
            Preview.UnchangedDestinationCount);

    /// <summary>
    /// Produces one line for each non-empty category, joined with newlines. For example, 2 unused,
    /// 0 incompatible and 3 skipped entries give two lines. It returns an empty string when there
    /// is no preview or every count is zero.
    /// </summary>
    public string PreviewDetails
    {
        get
        {
            if (Preview is null)
            {
                return string.Empty;
            }

            var details = new List<string>();
            if (Preview.UnusedSourceEntries.Count > 0)
            {
                details.Add(string.Format(
                    LedWorkspaceStrings.Copy_Unused_Format,
                    Preview.UnusedSourceEntries.Count));
            }

            if (Preview.IncompatibleEntries.Count > 0)
            {
                details.Add(string.Format(
                    LedWorkspaceStrings.Copy_Incompatible_Format,
                    Preview.IncompatibleEntries.Count));
            }

            if (Preview.SkippedEntries.Count > 0)
            {
                details.Add(string.Format(
                    LedWorkspaceStrings.Copy_Skipped_Format,
                    Preview.SkippedEntries.Count));
            }

            return string.Join(Environment.NewLine, details);
        }
    }

    /// <summary>
    /// Replaces both maps, rebuilds both group lists and selects the first group of each. A map
    /// with no groups leaves that id null.
    /// </summary>
    public void SetMaps(LedMap sourceMap, LedMap destinationMap)
    {
        _sourceMap = sourceMap;
        _destinationMap = destinationMap;
        SourceGroups.Clear();
        DestinationGroups.Clear();
        AddGroups(SourceGroups, sourceMap);
        AddGroups(DestinationGroups, destinationMap);
        SourceGroupId = SourceGroups.FirstOrDefault()?.Id;
        DestinationGroupId = DestinationGroups.FirstOrDefault()?.Id;
        // Cleared explicitly because the group setters only clear it when the id actually changes.
        // Re-supplying maps with the same first group ids would otherwise keep a preview built
        // from the old maps.
        Preview = null;
        OnPropertyChanged(nameof(CanPreview));
        RefreshPhaseChoices();
        RefreshCommandStates();
    }

    /// <summary>
    /// Keeps earlier selections that still exist. Otherwise the source falls back to the first rule
    /// and the destination to the second, so the two differ when possible. For example, rules A, B,
    /// C with no prior selection give source A and destination B. With only A, both are A, and with
    /// no rules, both are null.
    /// </summary>
    public void RefreshRules()
    {
        var previousSource = SourceRuleId;
        var previousDestination = DestinationRuleId;
        RuleChoices.Clear();
        foreach (var editor in _workspace.RuleEditors.Where(editor => editor.IsPerLedTabRule))
        {
            RuleChoices.Add(new LedTransferRuleChoice(editor.RuleId, editor.RuleName));
        }

        SourceRuleId = RuleChoices.FirstOrDefault(choice => choice.Id == previousSource)?.Id
                    ?? RuleChoices.FirstOrDefault()?.Id;
        DestinationRuleId = RuleChoices.FirstOrDefault(choice => choice.Id == previousDestination)?.Id
                         ?? RuleChoices.Skip(1).FirstOrDefault()?.Id
                         ?? RuleChoices.FirstOrDefault()?.Id;
        // Called directly because an unchanged SourceRuleId does not run its setter, yet that
        // rule's phases may have changed.
        RefreshPhaseChoices();
    }

    /// <summary>
    /// Returns true only when the workspace produced a non-null preview. The null checks repeat
    /// parts of CanPreview so the values passed below are known to be non-null.
    /// </summary>
    public bool PreviewPaste()
    {
        if (!LedRulePaintingAvailability.IsAvailable || !CanPreview || _sourceMap is null ||
            _destinationMap is null || SourceRuleId is null || DestinationRuleId is null ||
            SourceGroupId is null || DestinationGroupId is null)
        {
            return false;
        }

        try
        {
            // Each single selected group is wrapped in a collection. PhaseId is passed even for
            // the AllPhases scope.
            Preview = _workspace.PreviewAssignmentTransfer(
                SourceRuleId,
                DestinationRuleId,
                _sourceMap.Value,
                _destinationMap.Value,
                [SourceGroupId],
                [DestinationGroupId],
                Scope,
                PhaseId);
            StatusMessage = Preview is null ? LedWorkspaceStrings.Copy_NoPreview_Message : null;
            RefreshCommandStates();
            return Preview is not null;
        }
        catch (ArgumentException)
        {
            Preview = null;
            RefreshCommandStates();
            StatusMessage = LedWorkspaceStrings.Copy_InvalidSelection_Message;
            return false;
        }
    }

    /// <summary>Applies the current preview to the destination rule.</summary>
    public bool PasteAssignments(IReadOnlySet<string>? destinationTargetLedIds = null)
    {
        // destinationTargetLedIds is passed through unchanged, and null is the default.
        if (!CanPaste || DestinationRuleId is null || Preview is null)
        {
            return false;
        }

        if (!_workspace.ApplyAssignmentTransfer(
                DestinationRuleId,
                Preview,
                destinationTargetLedIds))
        {
            // When the workspace declines to apply, the preview is treated as outdated and
            // discarded, which also disables paste. On success this method leaves Preview in
            // place.
            StatusMessage = LedWorkspaceStrings.Copy_Stale_Message;
            Preview = null;
            return false;
        }

        StatusMessage = null;
        return true;
    }

    /// <summary>
    /// The generated commands read CanPreview and CanPaste, so RefreshCommandStates must run after
    /// any change those depend on.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreview))]
    private void PreviewTransfer() => PreviewPaste();

    [RelayCommand(CanExecute = nameof(CanPaste))]
    private void PasteTransfer() => PasteAssignments();

    private void RefreshCommandStates()
    {
        PreviewTransferCommand.NotifyCanExecuteChanged();
        PasteTransferCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Does nothing when there is no preview, so an existing status message is not replaced.
    /// </summary>
    private void OnWorkspaceRuleChanged(object? sender, EventArgs e)
    {
        if (Preview is null)
        {
            return;
        }

        Preview = null;
        StatusMessage = LedWorkspaceStrings.Copy_Stale_Message;
        RefreshCommandStates();
    }

    /// <summary>
    /// Flattens clusters and their groups in map order. A group without an Id gets a positional id,
    /// for example "1:0:Top" for group 0, named Top, in cluster 1.
    /// </summary>
    private static void AddGroups(
        Collection<LedTransferGroupChoice> destination,
        LedMap map)
    {
        for (var clusterIndex = 0; clusterIndex < map.Clusters.Count; clusterIndex++)
        {
            var cluster = map.Clusters[clusterIndex];
            for (var groupIndex = 0; groupIndex < cluster.Groups.Length; groupIndex++)
            {
                var group = cluster.Groups[groupIndex];
                destination.Add(new LedTransferGroupChoice(
                    group.Id ?? $"{clusterIndex}:{groupIndex}:{group.Name}",
                    LedAddressFormatter.FormatGroup(cluster.Name, group.Name),
                    group.GroupLedCount));
            }
        }
    }

    /// <summary>
    /// Phases come from the source rule's settings for its active effect, using the Custom or the
    /// Automatic phases according to the active mode. Labels are numbered from 1. With no matching
    /// rule, no active effect or no settings entry, the list stays empty and PhaseId becomes null.
    /// </summary>
    private void RefreshPhaseChoices()
    {
        var previousPhase = PhaseId;
        PhaseChoices.Clear();
        var sourceRule = _workspace.RuleEditors.FirstOrDefault(item => item.RuleId == SourceRuleId);
        var state = sourceRule?.AuthoringState;
        if (state is not null && state.ActiveEffectKey is string effectKey &&
            state.EffectSettings.TryGetValue(effectKey, out var settings))
        {
            var modeSettings = state.ActiveMode == LedAuthoringMode.Custom ? settings.Custom : settings.Automatic;
            for (var index = 0; index < modeSettings.Phases.Count; index++)
            {
                var phase = modeSettings.Phases[index];
                PhaseChoices.Add(new LedTransferPhaseChoice(
                    phase.Id,
                    string.Format(LedWorkspaceStrings.Copy_PhaseChoice_Format, index + 1, phase.GeneratedVariant)));
            }
        }

        // A still-listed previous phase is kept; otherwise the first phase is used. Any change
        // goes through the setter and clears the preview.
        PhaseId = PhaseChoices.FirstOrDefault(choice => choice.Id == previousPhase)?.Id
               ?? PhaseChoices.FirstOrDefault()?.Id;
    }
}
