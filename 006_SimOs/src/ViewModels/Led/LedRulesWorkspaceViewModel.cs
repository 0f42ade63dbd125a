/*
 * Holds the editable LED rule editors for one profile and one LED map. It groups the editors into
 * sections, filters them by a name search and by selected groups, and merges them back into a
 * profile through WriteInto. LoadFromLedMap caches target options, where-choices and shipped
 * default rules; it pushes them into existing editors, and CreateEditor hands them to each new
 * one. LoadFromProfile rebuilds the editors, and the RuleEditors collection-changed handlers
 * attach listeners, place each editor in its section and bump the activity generation. Evaluation
 * results may arrive off the UI thread: they are coalesced under a lock and applied on the
 * dispatcher only if no edit bumped the generation since they were queued. Per-LED authoring state
 * is scoped to the map id set by SetMapContext and changed through UpdateOwnerAuthoringState,
 * which applying a transfer, remapping and removing assignments all go through.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Conditions;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Fonts;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Led.Templates;
using SimOs.Resources.Strings;
using SimOs.ViewModels.Catalog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace SimOs.ViewModels.Led;

/// <summary>
/// Top-level view-model for the LED Rules workspace: holds the full set of
/// rule editors plus sections, filter state and the bound map.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public partial class LedRulesWorkspaceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared by all instances; here it is used only by BuildShippedRules in LoadFromLedMap.
    /// </summary>
    private static readonly DefaultProfileBuilder ShippedRuleBuilder = new();

    /// <summary>
    /// Lock guarding the pending-activity fields, the dispatch flag and the latest publication
    /// version, which QueueRuleActivity writes and ApplyPendingRuleActivity reads.
    /// </summary>
    private readonly object _activityGate = new();
    /// <summary>
    /// Backing store for ManagedOwners. It holds at most one row, because SetUltraLinkLightingOwner
    /// clears it before adding and UltraLinkLightingOwner reads only the first item.
    /// </summary>
    private readonly ObservableCollection<UltraLinkLightingManagedOwnerViewModel> _managedOwners = new();
    /// <summary>
    /// Matched rule ids waiting for the dispatcher. A newer evaluation overwrites them, so only the
    /// last result queued before the dispatch runs is applied.
    /// </summary>
    private HashSet<string>? _pendingMatchedRuleIds;
    private Func<bool>? _pendingActivityIsCurrent;
    /// <summary>
    /// Starts at -1, so any first version of 0 or more is accepted; a later result with a lower
    /// version is dropped.
    /// </summary>
    private long _latestPublicationVersion = -1;
    /// <summary>
    /// Snapshot of _activityGeneration taken when a result is queued; ApplyPendingRuleActivity
    /// discards the result if the live generation has moved since.
    /// </summary>
    private long _pendingActivityGeneration;
    /// <summary>
    /// Incremented by InvalidateRuleActivity on rule edits, section edits and list changes. It is
    /// read and written with Interlocked because results can be queued from another thread.
    /// </summary>
    private long _activityGeneration;
    /// <summary>
    /// True while a call to ApplyPendingRuleActivity is already queued, so a burst of results
    /// schedules a single dispatch.
    /// </summary>
    private bool _activityDispatchPending;
    /// <summary>
    /// Created lazily by the first ScheduleFilterMembershipRefresh on the UI thread and stopped in
    /// Dispose.
    /// </summary>
    private DispatcherTimer? _filterMembershipRefreshTimer;
    /// <summary>
    /// Null when built through the parameterless or loader-only constructor; it is passed as-is
    /// into every editor CreateEditor makes.
    /// </summary>
    private readonly ApplicationCore? _applicationCore;

    public ObservableCollection<RuleTemplate> Templates { get; } = new();
    private IReadOnlyList<LedRuleWhereChoice> _whereChoices = Array.Empty<LedRuleWhereChoice>();
    /// <summary>
    /// Debounce interval, read each time the filter timer is restarted, so a change applies from
    /// the next edit.
    /// </summary>
    internal TimeSpan FilterMembershipRefreshDelay { get; set; } = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Shipped default rule per rule id, rebuilt from the map in LoadFromLedMap. It stays empty
    /// until a map loads, so editors created before that receive a null shipped rule.
    /// </summary>
    private IReadOnlyDictionary<string, ConditionalRule<ILedEffect>> _shippedRules =
        new Dictionary<string, ConditionalRule<ILedEffect>>();

    /// <summary>
    /// Cluster names and "cluster.group" names from the last loaded map, handed to each editor as
    /// target options.
    /// </summary>
    private IReadOnlyList<string> _clusterIds = Array.Empty<string>();
    private IReadOnlyList<string> _groupIds = Array.Empty<string>();
    /// <summary>
    /// The Sidebar and Ungrouped sections are created once in the constructor and never removed;
    /// only user sections come and go.
    /// </summary>
    private readonly LedRuleSectionViewModel _sidebarSection;
    /// <summary>
    /// Set while LoadSections rebuilds user sections, so that section callbacks during a load
    /// neither raise RuleChanged nor invalidate activity.
    /// </summary>
    private bool _isLoadingSections;
    /// <summary>
    /// Set while DeleteSection clears SectionId on the deleted section's rules, so each editor's
    /// RuleChanged is swallowed and the deletion raises RuleChanged once instead.
    /// </summary>
    private bool _isEditingSections;
    /// <summary>
    /// True when the loaded profile carried a Sections list, even an empty one. This lets
    /// BuildSections write an empty list rather than null after every user section is deleted.
    /// </summary>
    private bool _hasStoredSections;
    private readonly LedRuleSectionViewModel _ungroupedSection;
    /// <summary>
    /// Null for a blank or whitespace map id; authoring operations return early or report
    /// MapUnavailable while it is null.
    /// </summary>
    private string? _mapId;

    /// <summary>
    /// The generated setter calls OnIsFilterBySelectionEnabledChanged, which refreshes both
    /// filtered views.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle))]
    private bool _isFilterBySelectionEnabled;

    /// <summary>
    /// The generated setter calls OnSearchTextChanged, which refreshes both filtered views on every
    /// change.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The views and their filters are created before any handler is attached, and RuleEditors is
    /// still empty at that point, so no collection event fires during construction.
    /// </summary>
    public LedRulesWorkspaceViewModel()
    {
        RuleEditors = new ObservableCollection<LedRuleEditorViewModel>();
        ManagedOwners = new ReadOnlyObservableCollection<UltraLinkLightingManagedOwnerViewModel>(_managedOwners);
        SelectedGroupIds = new ObservableCollection<string>();
        AssignmentTransfer = new LedAssignmentTransferViewModel(this);
        MapReview = new LedMapReviewViewModel(this);
        // GetDefaultView returns one view per collection instance; because RuleEditors is created
        // just above, this view and its filter belong to this workspace alone.
        FilteredRuleEditors = CollectionViewSource.GetDefaultView(RuleEditors);
        FilteredRuleEditors.Filter = FilterPredicate;
        // A separate ListCollectionView over the same list, with no filter, so rule cards stay
        // listed whatever the search or selection.
        RuleCards = new ListCollectionView(RuleEditors);
        FilteredManagedOwners = CollectionViewSource.GetDefaultView(ManagedOwners);
        FilteredManagedOwners.Filter = FilterManagedOwner;
        ((INotifyCollectionChanged)FilteredRuleEditors).CollectionChanged += (_, _) =>
        {
            // Runs whenever the filtered view's contents change, copying each editor's visibility
            // into IsShownInRuleList and refreshing sections before the empty-state flags are
            // raised.
            SyncRuleListMembership();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsFilteredToNothing));
        };
        ((INotifyCollectionChanged)FilteredManagedOwners).CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsFilteredToNothing));
        };
        // OnSelectedGroupIdsChanged ignores changes made while ReplaceSelectedGroupIds runs; that
        // method calls it once at the end instead.
        SelectedGroupIds.CollectionChanged += (_, _) => OnSelectedGroupIdsChanged();
        RuleEditors.CollectionChanged += (_, _) =>
        {
            // Any add, remove or reset makes pending evaluation results stale, so they are dropped
            // rather than applied to the new list.
            InvalidateRuleActivity();
            OnPropertyChanged(nameof(HasRules));
            OnPropertyChanged(nameof(HasProfileRules));
            OnPropertyChanged(nameof(Subtitle));
        };
        _managedOwners.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasRules));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsFilteredToNothing));
            OnPropertyChanged(nameof(Subtitle));
        };
        // A second handler on the same event; it keeps editor listeners and section membership in
        // step with the list.
        RuleEditors.CollectionChanged += OnRuleEditorsCollectionChanged;
        SelectedGroupIds.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Subtitle));

        // Ungrouped catches rules with no SectionId, or with a SectionId naming no existing user
        // section.
        _ungroupedSection = new LedRuleSectionViewModel(
            this, LedRuleSectionKind.Ungrouped, null, LedWorkspaceStrings.Section_Ungrouped_Name);
        _sidebarSection = new LedRuleSectionViewModel(
            this, LedRuleSectionKind.Sidebar, null, LedWorkspaceStrings.Section_Sidebar_Name);
        // User sections are always inserted ahead of these two fixed sections: LoadSections and
        // AddSection insert from index 0, and MoveSection only moves into user slots.
        Sections = new ObservableCollection<LedRuleSectionViewModel> { _ungroupedSection, _sidebarSection };
    }

    public LedRulesWorkspaceViewModel(IRuleTemplateLoader templateLoader) : this()
    {
        // Assigning TemplateLoader immediately fills Templates from the loader.
        ArgumentNullException.ThrowIfNull(templateLoader);
        TemplateLoader = templateLoader;
    }

    public LedRulesWorkspaceViewModel(IRuleTemplateLoader templateLoader, ApplicationCore applicationCore)
        : this(templateLoader)
    {
        // Stored without a null check and passed into each editor created afterwards.
        _applicationCore = applicationCore;
    }

    /// <summary>
    /// Font registry passed to each rule editor created by this workspace.
    /// </summary>
    public MatrixFontRegistry? FontRegistry { get; set; }

    private IRuleTemplateLoader? _templateLoader;
    /// <summary>
    /// Template loader. When set, <see cref="RefreshTemplates"/> populates
    /// <see cref="Templates"/> from the loader.
    /// </summary>
    public IRuleTemplateLoader? TemplateLoader
    {
        get => _templateLoader;
        set
        {
            _templateLoader = value;
            // Refreshes on every assignment, including reassigning the same loader or null.
            RefreshTemplates();
        }
    }

    /// <summary>Repopulates <see cref="Templates"/> from the current loader.</summary>
    public void RefreshTemplates()
    {
        // Cleared first, so a null loader leaves Templates empty rather than keeping old entries.
        Templates.Clear();
        if (_templateLoader == null) return;
        foreach (var t in _templateLoader.All) Templates.Add(t);
    }

    private string? _telemetrySourceId;
    /// <summary>
    /// Active telemetry source id. Pushed down to each editor's
    /// <see cref="LedRuleEditorViewModel.TelemetrySourceId"/>.
    /// </summary>
    public string? TelemetrySourceId
    {
        get => _telemetrySourceId;
        set
        {
            // Ordinal comparison; an unchanged value returns before any editor is touched or a
            // change notification is raised.
            if (string.Equals(_telemetrySourceId, value, StringComparison.Ordinal)) return;
            _telemetrySourceId = value;
            // Only existing editors are updated here; CreateEditor seeds new editors from the
            // field.
            foreach (var e in RuleEditors) e.TelemetrySourceId = value;
            OnPropertyChanged(nameof(TelemetrySourceId));
        }
    }

    /// <summary>
    /// The map identity that scopes every rule's authoring state; set through
    /// <see cref="SetMapContext"/>.
    /// </summary>
    public string? MapId => _mapId;

    public LedRuleEditorViewModel? SelectedOwner { get; private set; }
    public string? SelectedOwnerRuleId => SelectedOwner?.RuleId;

    /// <summary>
    /// Checks run in order and the first failing one decides the result. Example: an editor that
    /// can edit appearance and LEDs and is a per-LED rule, with a map id set and an authoring state
    /// saved for a different map, yields IncompatibleState. An unknown or blank id yields Managed
    /// only when a managed owner row exists and OwnsRuleId accepts the id; otherwise it yields
    /// NoOwner.
    /// </summary>
    public LedOwnerAvailability GetOwnerAvailability(string? ruleId)
    {
        var editor = string.IsNullOrWhiteSpace(ruleId) ? null
            : RuleEditors.FirstOrDefault(item => string.Equals(item.RuleId, ruleId, StringComparison.Ordinal));
        if (editor is null)
            return UltraLinkLightingOwner is not null && UltraLinkLightingManagedOwnerViewModel.OwnsRuleId(ruleId)
                ? LedOwnerAvailability.Managed
                : LedOwnerAvailability.NoOwner;
        if (!editor.CanEditAppearance) return LedOwnerAvailability.Managed;
        if (!editor.CanEditLeds) return LedOwnerAvailability.Unsupported;
        if (!editor.IsPerLedTabRule) return LedOwnerAvailability.NotIndividualLeds;
        if (string.IsNullOrWhiteSpace(_mapId)) return LedOwnerAvailability.MapUnavailable;
        var state = editor.AuthoringState;
        // A missing authoring state counts as Available, because UpdateOwnerAuthoringState creates
        // one for the current map on the first edit.
        return state is null || LedRuleAuthoringStateEditor.IsApplicableToMap(state, _mapId)
            ? LedOwnerAvailability.Available
            : LedOwnerAvailability.IncompatibleState;
    }

    /// <summary>Updates shell map identity and scopes only this workspace's rules to it.</summary>
    public void SetMapContext(string? mapId)
    {
        // A blank id is stored as null, so GetOwnerAvailability reports MapUnavailable rather than
        // comparing against an empty map id.
        _mapId = string.IsNullOrWhiteSpace(mapId) ? null : mapId;
        OnPropertyChanged(nameof(MapId));
        foreach (var editor in RuleEditors)
            editor.AuthoringMapId = _mapId;
        // Drops the selection when the new map makes the selected owner unavailable, for example
        // when its stored state belongs to another map.
        if (SelectedOwner is not null && GetOwnerAvailability(SelectedOwnerRuleId) != LedOwnerAvailability.Available)
            SelectOwner(null);
    }
    /// <summary>
    /// Returns true only when an owner is selected after the call. A blank or unknown id clears the
    /// selection. A known rule that is not Available returns false and keeps the current selection.
    /// </summary>
    public bool SelectOwner(string? ruleId)
    {
        var nextOwner = string.IsNullOrWhiteSpace(ruleId) ? null
            : RuleEditors.FirstOrDefault(editor =>
                string.Equals(editor.RuleId, ruleId, StringComparison.Ordinal));
        // Unknown ids skip this check, so nextOwner stays null and the selection is cleared below.
        if (nextOwner is not null &&
            GetOwnerAvailability(ruleId) != LedOwnerAvailability.Available)
        {
            return false;
        }
        // Reselecting the same owner reloads the map review but raises no property change.
        if (ReferenceEquals(SelectedOwner, nextOwner))
        {
            if (nextOwner is not null && LedMap is { } existingMap)
                MapReview.LoadFromOwner(existingMap, nextOwner.RuleId);
            return nextOwner is not null;
        }

        SelectedOwner = nextOwner;
        OnPropertyChanged(nameof(SelectedOwner));
        OnPropertyChanged(nameof(SelectedOwnerRuleId));
        // Without a loaded map the review is cleared even when an owner was selected.
        if (nextOwner is not null && LedMap is { } map)
            MapReview.LoadFromOwner(map, nextOwner.RuleId);
        else MapReview.Clear();
        return nextOwner is not null;
    }

    /// <summary>Atomically updates the selected Rule's full canonical paint state.</summary>
    public bool UpdateOwnerAuthoringState(
        string ruleId,
        Func<LedRuleAuthoringState, LedRuleAuthoringState> update)
    {
        // Returns true only when the rule's state actually changed. It returns false when there is
        // no map id, when the rule is unknown or cannot edit LEDs, when the stored state or the
        // updated state belongs to another map, or when the update changes nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
        ArgumentNullException.ThrowIfNull(update);
        if (string.IsNullOrWhiteSpace(_mapId)) return false;
        var editor = RuleEditors.FirstOrDefault(item =>
            string.Equals(item.RuleId, ruleId, StringComparison.Ordinal));
        if (editor is null || !editor.CanEditLeds) return false;
        var current = editor.AuthoringState;
        if (current is not null &&
            !LedRuleAuthoringStateEditor.IsApplicableToMap(current, _mapId))
        {
            return false;
        }
        // A rule without state starts from a fresh state for the current map, using the editor's
        // selected effect type as the active effect key.
        var state = current ?? new LedRuleAuthoringState
        {
            MapId = _mapId,
            ActiveEffectKey = editor.SelectedEffectType.ToString()
        };
        // The update callback receives a clone, so it may mutate freely; the editor's state is
        // replaced only after the checks below pass.
        var updated = update(LedRuleAuthoringStateEditor.Clone(state));
        if (!LedRuleAuthoringStateEditor.IsApplicableToMap(updated, _mapId)) return false;
        // Change detection compares the two states in their serialized JSON form under the profile
        // serializer options. An update that yields an equal serialized state returns false and
        // leaves the editor untouched.
        var previous = System.Text.Json.JsonSerializer.SerializeToElement(
            state,
            LedProfileSerializerOptions.Default);
        var next = System.Text.Json.JsonSerializer.SerializeToElement(
            updated,
            LedProfileSerializerOptions.Default);
        if (System.Text.Json.JsonElement.DeepEquals(previous, next)) return false;
        editor.SetAuthoringState(updated);
        return true;
    }

    public LedAssignmentTransferPreview? PreviewAssignmentTransfer(
        string sourceRuleId,
        string destinationRuleId,
        LedMap sourceMap,
        LedMap destinationMap,
        IReadOnlyList<string> sourceGroupIds,
        IReadOnlyList<string> destinationGroupIds,
        LedAssignmentTransferScope scope = LedAssignmentTransferScope.AllPhases,
        string? phaseId = null)
    {
        // Returns null when painting is unavailable, when the source rule has no authoring state,
        // when the destination rule is unknown, or when the destination map has no id.
        if (!LedRulePaintingAvailability.IsAvailable) return null;
        var source = RuleEditors.FirstOrDefault(editor => editor.RuleId == sourceRuleId)?.AuthoringState;
        var destinationEditor = RuleEditors.FirstOrDefault(editor => editor.RuleId == destinationRuleId);
        if (source is null || destinationEditor is null ||
            destinationMap.Id is not { } destinationMapId)
            return null;
        // A destination without state is previewed against a fresh state for the destination map.
        var destination = destinationEditor.AuthoringState ?? new LedRuleAuthoringState
        {
            MapId = destinationMapId,
            ActiveEffectKey = destinationEditor.SelectedEffectType.ToString()
        };
        // Resolves to an empty set unless the loaded map is the destination map; see
        // ResolveTargetLedIds.
        var targetLedIds = ResolveTargetLedIds(destinationMapId, destinationEditor);
        // Revisions, effect keys and modes of both rules are stamped onto the preview, so
        // ApplyAssignmentTransfer can refuse it if either rule changed after the preview was
        // taken.
        return LedAssignmentTransfer.Preview(
            source, sourceMap, destination, destinationMap,
            sourceGroupIds, destinationGroupIds, scope, phaseId, targetLedIds) with
        {
            SourceRuleId = sourceRuleId,
            DestinationRuleId = destinationRuleId,
            SourceRevision = source.EditRevision,
            DestinationRevision = destination.EditRevision,
            SourceEffectKey = source.ActiveEffectKey,
            SourceMode = source.ActiveMode,
            DestinationEffectKey = destination.ActiveEffectKey,
            DestinationMode = destination.ActiveMode
        };
    }

    public bool ApplyAssignmentTransfer(
        string destinationRuleId,
        LedAssignmentTransferPreview preview,
        IReadOnlySet<string>? destinationTargetLedIds = null)
    {
        // Applies only while both rules still match the revisions, effect keys and modes stamped
        // on the preview; any mismatch returns false without touching state.
        if (!LedRulePaintingAvailability.IsAvailable) return false;
        var destination = RuleEditors.FirstOrDefault(editor => editor.RuleId == destinationRuleId);
        if (destination is null) return false;
        // A preview with no SourceRuleId skips the source check entirely.
        if (preview.SourceRuleId is { } sourceRuleId)
        {
            var liveSource = RuleEditors.FirstOrDefault(editor => editor.RuleId == sourceRuleId)?.AuthoringState;
            if (liveSource is null ||
                liveSource.EditRevision != preview.SourceRevision ||
                !string.Equals(liveSource.ActiveEffectKey, preview.SourceEffectKey, StringComparison.Ordinal) ||
                liveSource.ActiveMode != preview.SourceMode)
                return false;
        }
        // A destination that still has no state is compared against a fresh state built the same
        // way as in PreviewAssignmentTransfer, so a preview taken before any edit still matches.
        var liveDestination = destination.AuthoringState ?? new LedRuleAuthoringState
        {
            MapId = preview.DestinationMapId,
            ActiveEffectKey = destination.SelectedEffectType.ToString()
        };
        if (!string.Equals(liveDestination.ActiveEffectKey, preview.DestinationEffectKey, StringComparison.Ordinal) ||
            liveDestination.ActiveMode != preview.DestinationMode ||
            liveDestination.EditRevision != preview.DestinationRevision)
            return false;
        // The caller may pass the target LED set; otherwise it is resolved against the currently
        // loaded map.
        var targetLedIds = destinationTargetLedIds
            ?? ResolveTargetLedIds(preview.DestinationMapId, destination);
        // Routed through UpdateOwnerAuthoringState, so the apply can still fail if there is no
        // current map id, the destination cannot edit LEDs, or the result would belong to another
        // map.
        return UpdateOwnerAuthoringState(destinationRuleId, state =>
            LedAssignmentTransfer.Apply(state, preview, targetLedIds));
    }

    /// <summary>
    /// Turns the rule's resolved logical ranges into LED ids by intersecting each range with every
    /// group's inclusive logical span. Example: range 10..14 against a group spanning 12..20 covers
    /// logical 12..14, which is local 0..2, so LedIds[0..2] are added. It returns an empty set when
    /// no map is loaded or the loaded map is not the destination map.
    /// </summary>
    private IReadOnlySet<string> ResolveTargetLedIds(string destinationMapId, LedRuleEditorViewModel editor)
    {
        if (LedMap is not { } map || !string.Equals(map.Id, destinationMapId, StringComparison.Ordinal))
            return new HashSet<string>(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (start, end) in TargetResolver.Resolve(map, editor.BuildRule().Target))
            foreach (var cluster in map.Clusters)
            foreach (var group in cluster.Groups)
            {
                // When a range and a group do not overlap, localStart exceeds localEnd and the
                // inner loop does not run.
                var localStart = Math.Max(start, group.LogicalStart);
                var localEnd = Math.Min(end, group.LogicalEnd);
                for (var logicalIndex = localStart; logicalIndex <= localEnd; logicalIndex++)
                {
                    var localIndex = logicalIndex - group.LogicalStart;
                    // Guards groups whose LedIds array is shorter than their logical span; null id
                    // slots are skipped.
                    if (localIndex >= 0 && localIndex < group.LedIds.Length &&
                        group.LedIds[localIndex] is { } ledId)
                        ids.Add(ledId);
                }
            }
        return ids;
    }

    public LedMapReconciliationResult? ReconcileOwnerAuthoringState(
        string ruleId,
        LedMap targetMap,
        LedMap? sourceMap = null,
        IReadOnlyDictionary<string, string?>? migrationMap = null)
    {
        // Returns null when painting is unavailable or the rule has no authoring state.
        if (!LedRulePaintingAvailability.IsAvailable) return null;
        var state = RuleEditors.FirstOrDefault(item => item.RuleId == ruleId)?.AuthoringState;
        if (state is null) return null;
        // Unlike UpdateOwnerAuthoringState, the reconciled state is written directly, without
        // map-id or change checks, and the editor's map id moves to the target map.
        var result = LedAuthoringMapReconciler.Reconcile(state, targetMap, sourceMap, migrationMap);
        // This lookup always finds the editor, because the state found above came from it.
        var editor = RuleEditors.First(item => item.RuleId == ruleId);
        editor.SetAuthoringState(result.State);
        editor.AuthoringMapId = targetMap.Id;
        if (MapReview is not null) MapReview.Load(result, targetMap, ruleId);
        // Raised so bindings re-read the owner's state even though the selection itself did not
        // change.
        OnPropertyChanged(nameof(SelectedOwner));
        return result;
    }

    public bool RemapOwnerAssignment(
        string ruleId,
        string entryId,
        string? destinationLedId,
        LedMap targetMap)
    {
        if (!LedRulePaintingAvailability.IsAvailable) return false;
        // True only when the remap changed the state; the same map and editor checks as any owner
        // update apply.
        return UpdateOwnerAuthoringState(ruleId, state =>
            LedAuthoringMapReconciler.Remap(state, entryId, destinationLedId, targetMap));
    }
    public bool RemoveOwnerUnresolvedAssignment(string ruleId, string entryId)
    {
        if (!LedRulePaintingAvailability.IsAvailable) return false;
        // Also routed through UpdateOwnerAuthoringState, so removing an entry that changes nothing
        // returns false.
        return UpdateOwnerAuthoringState(ruleId, state =>
            LedAuthoringMapReconciler.Remove(state, entryId));
    }

    public event EventHandler? EditSessionStarted;
    public event EventHandler? EditSessionEnded;
    /// <summary>
    /// The workspace raises these events without tracking or enforcing Begin/End pairs.
    /// </summary>
    public void BeginRuleEdit() => EditSessionStarted?.Invoke(this, EventArgs.Empty);
    public void EndRuleEdit() => EditSessionEnded?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Called by section view-models and by the section operations here. It is suppressed during
    /// LoadSections so a load does not look like an edit.
    /// </summary>
    internal void OnSectionEdited()
    {
        if (_isLoadingSections) return;
        InvalidateRuleActivity();
        RuleChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadSections(IReadOnlyList<LedRuleSection>? sections)
    {
        // The flag is reset in finally, so an exception during a load does not leave section edits
        // suppressed.
        _isLoadingSections = true;
        try
        {
            _hasStoredSections = sections is not null;
            // Only user sections are replaced; ToArray snapshots them because Sections is modified
            // inside the loop.
            foreach (var section in Sections.Where(section => section.IsUserSection).ToArray())
                Sections.Remove(section);
            var insertIndex = 0;
            // Sections are sorted by Order and inserted from index 0. Example: stored orders 2 and
            // 0 become the order-0 section at index 0 and the order-2 section at index 1, both
            // ahead of Ungrouped and Sidebar.
            foreach (var section in (sections ?? Array.Empty<LedRuleSection>())
                                    .OrderBy(section => section.Order))
                Sections.Insert(insertIndex++, new LedRuleSectionViewModel(
                    this, LedRuleSectionKind.User, section.Id, section.Name));
        }
        finally
        {
            _isLoadingSections = false;
        }
    }

    /// <summary>
    /// Null tells WriteInto to keep the baseline's sections. Otherwise Order is renumbered 0..n-1
    /// from the current on-screen position, and an empty list is written when a profile with stored
    /// sections has had all of them deleted.
    /// </summary>
    private List<LedRuleSection>? BuildSections()
    {
        var userSections = UserSections.ToArray();
        if (!_hasStoredSections && userSections.Length == 0) return null;
        return userSections.Select((section, index) =>
            new LedRuleSection
            {
                Id = section.Id,
                Name = section.Name,
                Order = index
            }).ToList();
    }

    /// <summary>
    /// Used after a Reset of RuleEditors: it empties every section and re-adds editors in
    /// RuleEditors order.
    /// </summary>
    private void RebuildSectionMembership()
    {
        foreach (var section in Sections)
            section.Rules.Clear();
        foreach (var editor in RuleEditors)
            SectionOf(editor).Rules.Add(editor);
        RefreshSections();
    }

    /// <summary>
    /// Removes the editor from every other section, then inserts it where RuleEditors order puts
    /// it. Example: if the section holds editors at list positions 0 and 5 and this one sits at 3,
    /// TakeWhile counts one earlier rule and the editor goes to index 1.
    /// </summary>
    private void PlaceInSection(LedRuleEditorViewModel editor)
    {
        var section = SectionOf(editor);
        foreach (var other in Sections)
            if (!ReferenceEquals(other, section)) other.Rules.Remove(editor);
        if (!section.Rules.Contains(editor))
        {
            var ruleIndex = RuleEditors.IndexOf(editor);
            var insertIndex = section.Rules.TakeWhile(rule =>
                RuleEditors.IndexOf(rule) < ruleIndex).Count();
            section.Rules.Insert(insertIndex, editor);
        }
        RefreshSections();
    }

    /// <summary>
    /// Lets each section recompute its membership and position flags, then re-raises the derived
    /// section lists for bindings.
    /// </summary>
    private void RefreshSections()
    {
        foreach (var section in Sections)
        {
            section.RefreshMembership();
            section.RefreshPosition();
        }
        OnPropertyChanged(nameof(UserSections));
        OnPropertyChanged(nameof(MoveTargetSections));
    }

    /// <summary>
    /// All rule editors. The workspace projects a filtered view over this
    /// collection.
    /// </summary>
    public ObservableCollection<LedRuleEditorViewModel> RuleEditors { get; }
    /// <summary>The full section structure: user sections, Ungrouped and Sidebar.</summary>
    public ObservableCollection<LedRuleSectionViewModel> Sections { get; }
    /// <summary>
    /// Re-evaluated on each read, so callers always see the current user sections in their current
    /// order.
    /// </summary>
    public IEnumerable<LedRuleSectionViewModel> UserSections =>
        Sections.Where(section => section.IsUserSection);
    /// <summary>
    /// Sidebar is excluded because MoveRuleToSection ignores moves into it.
    /// </summary>
    public IEnumerable<LedRuleSectionViewModel> MoveTargetSections =>
        Sections.Where(section => !section.IsSidebarSection);

    /// <summary>
    /// Mirrors the conditions under which FilterPredicate can reject an editor.
    /// </summary>
    internal bool IsFilterActive =>
        !string.IsNullOrWhiteSpace(SearchText) ||
        (IsFilterBySelectionEnabled && SelectedGroupIds.Count > 0);

    /// <summary>
    /// Sidebar rules always belong to Sidebar whatever their SectionId. A SectionId naming no
    /// existing user section, such as one from a deleted section, falls back to Ungrouped.
    /// </summary>
    public LedRuleSectionViewModel SectionOf(LedRuleEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (editor.IsSidebarRule) return _sidebarSection;
        return editor.SectionId is null
            ? _ungroupedSection
            : UserSections.FirstOrDefault(section =>
                string.Equals(section.Id, editor.SectionId, StringComparison.Ordinal))
              ?? _ungroupedSection;
    }

    public LedRuleSectionViewModel AddSection()
    {
        // The id is a version 7 GUID, which is time-ordered. The section is inserted at the top
        // and opens in rename mode.
        var section = new LedRuleSectionViewModel(
            this,
            LedRuleSectionKind.User,
            Guid.CreateVersion7().ToString(),
            LedWorkspaceStrings.Section_NewSection_Name) { IsRenaming = true };
        Sections.Insert(0, section);
        RefreshSections();
        OnSectionEdited();
        return section;
    }

    public LedRuleEditorViewModel AddBlankRuleToSection(LedRuleSectionViewModel section)
    {
        ArgumentNullException.ThrowIfNull(section);
        // Ungrouped and Sidebar have null ids, so a rule added to either gets no SectionId.
        return AddNewRule(
            LedWorkspaceStrings.RuleCard_NewRule_Placeholder,
            RuleTargetKind.WholeDevice,
            section.Id);
    }

    public void MoveRuleToSection(LedRuleEditorViewModel editor, LedRuleSectionViewModel section)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(section);
        // Sidebar membership is decided by the editor, not by SectionId, so moves into or out of
        // the sidebar are ignored.
        if (editor.IsSidebarRule || section.IsSidebarSection) return;
        // Section placement follows through OnRuleEditorPropertyChanged when the editor reports
        // the SectionId change.
        editor.SectionId = section.Id;
    }

    public LedRuleSectionViewModel MoveRuleToNewSection(LedRuleEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        var section = AddSection();
        MoveRuleToSection(editor, section);
        return section;
    }

    public void DeleteSection(LedRuleSectionViewModel section)
    {
        ArgumentNullException.ThrowIfNull(section);
        // Ungrouped and Sidebar cannot be deleted.
        if (!section.IsUserSection) return;
        _isEditingSections = true;
        try
        {
            // ToArray snapshots the rules, because clearing SectionId can move each editor out of
            // section.Rules during the loop; the rules fall back to Ungrouped.
            foreach (var editor in section.Rules.ToArray()) editor.SectionId = null;
        }
        finally { _isEditingSections = false; }
        Sections.Remove(section);
        RefreshSections();
        OnSectionEdited();
    }

    /// <summary>
    /// The target slot must hold a user section, so user sections never pass the fixed ones.
    /// Example: with user sections at 0..2 and Ungrouped at 3, moving index 2 by +1 targets
    /// Ungrouped and returns false.
    /// </summary>
    internal bool CanMoveSection(LedRuleSectionViewModel section, int offset)
    {
        var index = Sections.IndexOf(section);
        var target = index + offset;
        return index >= 0 && target >= 0 && target < Sections.Count &&
               Sections[target].IsUserSection;
    }

    public void MoveSection(LedRuleSectionViewModel section, int offset)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (!section.IsUserSection || !CanMoveSection(section, offset)) return;
        var from = Sections.IndexOf(section);
        Sections.Move(from, from + offset);
        RefreshSections();
        OnSectionEdited();
    }

    public void ResetRule(LedRuleEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // Delegates the reset to the editor; the rule's change notifications then flow through
        // OnEditorRuleChanged.
        editor.ResetToDefault();
    }

    public void UseWheelSelection(LedRuleEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // Hands the currently selected group ids to the editor as placements.
        editor.AddPlacements(SelectedGroupIds);
    }

    /// <summary>
    /// Read-only view of the managed Owner rows. A Driven-by-Ultra-Link Lighting
    /// Owner row makes rules it owns read-only.
    /// </summary>
    public ReadOnlyObservableCollection<UltraLinkLightingManagedOwnerViewModel> ManagedOwners { get; }

    /// <summary>The filtered source for the Rules list; rule-card templates bind here.</summary>
    public ICollectionView FilteredRuleEditors { get; }

    /// <summary>Unfiltered view of the rule cards.</summary>
    public ICollectionView RuleCards { get; }

    /// <summary>Filtered view over <see cref="ManagedOwners"/>.</summary>
    public ICollectionView FilteredManagedOwners { get; }
    /// <summary>
    /// The first row, if any; the backing collection holds at most one row.
    /// </summary>
    public UltraLinkLightingManagedOwnerViewModel? UltraLinkLightingOwner =>
        ManagedOwners.FirstOrDefault();

    public void SetUltraLinkLightingOwner(
        Guid deviceId,
        UltraLinkLightingPreferenceService preferences,
        IReadOnlyList<string> drivenGroupIds,
        ICommand? configureCommand = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(drivenGroupIds);
        // An empty driven-group list removes the managed row instead of showing one that drives
        // nothing.
        if (drivenGroupIds.Count == 0)
        {
            ClearUltraLinkLightingOwner();
            return;
        }

        var current = UltraLinkLightingOwner;
        // The same device id with the same preferences instance updates the existing row in place.
        // Anything else disposes the old row and builds a new one.
        if (current is not null &&
            current.DeviceId == deviceId &&
            ReferenceEquals(current.Preferences, preferences))
        {
            current.UpdateContext(drivenGroupIds, configureCommand);
            RefreshFilteredRules();
            return;
        }

        ClearUltraLinkLightingOwner();
        var owner = new UltraLinkLightingManagedOwnerViewModel(
            deviceId,
            preferences,
            drivenGroupIds,
            configureCommand);
        _managedOwners.Add(owner);
        OnPropertyChanged(nameof(UltraLinkLightingOwner));
        RefreshFilteredRules();
        // Activated only after the row is in the collection and both filtered views have
        // refreshed.
        owner.Activate();
    }

    public void ClearUltraLinkLightingOwner()
    {
        var current = UltraLinkLightingOwner;
        if (current is null) return;
        // The row is disposed before the collection is cleared.
        current.Dispose();
        _managedOwners.Clear();
        OnPropertyChanged(nameof(UltraLinkLightingOwner));
        RefreshFilteredRules();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        ClearUltraLinkLightingOwner();
        // Stopped so no filter tick runs after disposal.
        _filterMembershipRefreshTimer?.Stop();
    }

    /// <summary>
    /// The shared selected group-ID set; drives the selection filter and
    /// <see cref="UseWheelSelection"/>.
    /// </summary>
    public ObservableCollection<string> SelectedGroupIds { get; }

    public void ReplaceSelectedGroupIds(IEnumerable<string> groupIds)
    {
        ArgumentNullException.ThrowIfNull(groupIds);
        var replacement = groupIds.ToList();
        // An identical sequence in the same order, compared ordinally, is a no-op with no
        // notifications.
        if (replacement.SequenceEqual(SelectedGroupIds, StringComparer.Ordinal)) return;
        // Suppresses the per-item filter work of OnSelectedGroupIdsChanged, so the filters are
        // checked once after the whole replacement.
        _isReplacingSelectedGroupIds = true;
        try
        {
            SelectedGroupIds.Clear();
            foreach (var groupId in replacement) SelectedGroupIds.Add(groupId);
        }
        finally { _isReplacingSelectedGroupIds = false; }
        OnSelectedGroupIdsChanged();
    }

    /// <summary>The bound LED map, set by <see cref="LoadFromLedMap"/>.</summary>
    public LedMap? LedMap { get; private set; }

    /// <summary>Fires when a rule editor's state changes, so the code-behind can rebuild + re-push the profile.</summary>
    public event EventHandler? RuleChanged;

    /// <summary>
    /// Fires after a rule is created by Add blank rule, Add from a
    /// template, or Duplicate. The card is already in <see cref="RuleEditors"/>
    /// and marked <see cref="LedRuleEditorViewModel.IsRecentlyCreated"/>.
    /// </summary>
    public event EventHandler<LedRuleEditorViewModel>? RuleCreated;

    /// <summary>
    /// The single card currently marked IsRecentlyCreated; it is cleared on delete and on profile
    /// reload.
    /// </summary>
    private LedRuleEditorViewModel? _recentlyCreatedEditor;
    private bool _isReplacingSelectedGroupIds;
    /// <summary>
    /// The editor edited most recently, waiting for the debounce tick; the tick moves it into
    /// _filterMembershipExemptEditor only for the duration of its refresh.
    /// </summary>
    private LedRuleEditorViewModel? _pendingFilterMembershipExemptEditor;
    private LedRuleEditorViewModel? _filterMembershipExemptEditor;

    /// <summary>True when at least one rule editor exists OR one managed owner row is visible.</summary>
    public bool HasRules => RuleEditors.Count > 0 || ManagedOwners.Count > 0;

    /// <summary>
    /// True when the document contains actual rule editors. Managed owner rows
    /// do not count.
    /// </summary>
    public bool HasProfileRules => RuleEditors.Count > 0;

    /// <summary>
    /// True when no rule and no owner row passes the combined filter.
    /// </summary>
    public bool IsEmpty => FilteredRuleEditors.IsEmpty && FilteredManagedOwners.IsEmpty;
    /// <summary>
    /// True when rules or owner rows exist but none pass the filters, which tells a filtered-out
    /// list apart from an empty document.
    /// </summary>
    public bool IsFilteredToNothing => HasRules && IsEmpty;

    /// <summary>
    /// True when at least one rule editor is not locked.
    /// </summary>
    public bool HasUserAuthoredRules => RuleEditors.Any(editor => !editor.IsLocked);

    /// <summary>
    /// Optional handler invoked by the Share command; receives a section id,
    /// or null for all rules.
    /// </summary>
    public Func<string?, Task>? ShareRulesHandler { get; set; }

    /// <summary>
    /// Optional handler invoked by the Insert command.
    /// </summary>
    public Func<Task>? InsertRulesHandler { get; set; }

    /// <summary>
    /// Optional handler invoked by the Publish command; receives a section id,
    /// or null for all rules.
    /// </summary>
    public Func<string?, Task>? PublishRulesHandler { get; set; }

    /// <summary>
    /// Catalog navigation state for the rules-library ribbon buttons.
    /// </summary>
    public CatalogNavigationViewModel? CatalogNavigation { get; set; }

    /// <summary>
    /// Optional handler invoked by the refresh-catalog-availability command.
    /// </summary>
    public Func<Task>? RefreshCatalogAvailabilityHandler { get; set; }

    [ObservableProperty]
    private bool _canShareRules;

    [ObservableProperty]
    private bool _canInsertRules;

    [ObservableProperty]
    private bool _canPublishRules;

    /// <summary>
    /// A missing handler yields a completed task, so the command does nothing.
    /// </summary>
    internal Task ShareSectionAsync(LedRuleSectionViewModel section) =>
        ShareRulesHandler?.Invoke(section.Id) ?? Task.CompletedTask;

    internal Task PublishSectionAsync(LedRuleSectionViewModel section) =>
        PublishRulesHandler?.Invoke(section.Id) ?? Task.CompletedTask;

    [RelayCommand]
    private Task ShareRulesAsync() => ShareRulesHandler?.Invoke(null) ?? Task.CompletedTask;

    [RelayCommand]
    private Task PublishRulesAsync() => PublishRulesHandler?.Invoke(null) ?? Task.CompletedTask;

    [RelayCommand]
    private Task RefreshCatalogAvailabilityAsync() =>
        RefreshCatalogAvailabilityHandler?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task InsertRulesAsync() => InsertRulesHandler?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Search text does not affect the subtitle. Example: 3 editors plus 1 owner row with the
    /// selection filter on and 2 groups selected gives "4 rules · filtered by 2 selected groups".
    /// </summary>
    public string Subtitle
    {
        get
        {
            var total = RuleEditors.Count + ManagedOwners.Count;
            var countText = total == 1 ? "1 rule" : $"{total} rules";
            if (!IsFilterBySelectionEnabled)
                return countText;

            var n = SelectedGroupIds.Count;
            if (n == 0)
                return countText + " · no groups selected";

            var groupWord = n == 1 ? "1 selected group" : $"{n} selected groups";
            return countText + " · filtered by " + groupWord;
        }
    }

    public LedAssignmentTransferViewModel AssignmentTransfer { get; private set; }
    public LedMapReviewViewModel MapReview { get; private set; }

    /// <summary>
    /// Used to restore the selected owner when a profile with the same id is reloaded.
    /// </summary>
    private Guid? _loadedProfileId;

    /// <summary>
    /// Builds one editor per rule in <paramref name="profile"/>
    /// (priority-descending) and populates <see cref="RuleEditors"/>, restoring
    /// the profile's user sections, each rule's shipped-default counterpart
    /// and its authoring state.
    /// </summary>
    public virtual void LoadFromProfile(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        InvalidateRuleActivity();
        // Read before _loadedProfileId is overwritten, so the selection carries over only across
        // reloads of the same profile.
        var previousOwnerRuleId = _loadedProfileId == profile.Id ? SelectedOwnerRuleId : null;
        _loadedProfileId = profile.Id;
        // Clearing the selection first also clears the map review while the editors are rebuilt.
        SelectOwner(null);
        // Sections load before the editors, so each added editor finds its user section when
        // PlaceInSection runs.
        LoadSections(profile.Sections);

        // Raises a Reset, which re-attaches listeners and rebuilds section membership for the
        // now-empty list.
        RuleEditors.Clear();
        _recentlyCreatedEditor = null;
        _pendingFilterMembershipExemptEditor = null;
        _filterMembershipExemptEditor = null;

        // Higher Priority first; sorting works on a copy, so the profile's rule list is not
        // reordered.
        var userAuthored = SortByPriorityDescending(profile.Rules);
        foreach (var rule in userAuthored)
        {
            var editor = CreateEditor();
            editor.LoadRule(rule);
            // Null when no map has loaded yet, or when the shipped set has no rule with this id.
            editor.SetShippedRule(_shippedRules.GetValueOrDefault(rule.Id));
            // Stored states are reconciled against the currently loaded map before the editor
            // receives them.
            if (profile.RuleAuthoringStates is { } states &&
                states.TryGetValue(rule.Id, out var state))
                editor.SetAuthoringState(ReconcileLoadedState(state));
            // Each Add event attaches listeners and places the editor in its section.
            RuleEditors.Add(editor);
        }

        // SelectOwner refuses the old owner if that rule is gone or no longer available.
        if (previousOwnerRuleId is not null) SelectOwner(previousOwnerRuleId);
        RefreshFilteredRules();
    }

    /// <summary>
    /// Stores the current map so rule editors can compute summaries against it.
    /// </summary>
    public virtual void LoadFromLedMap(LedMap map)
    {
        // The previous map is kept to decide below whether stored states need reconciling.
        var previousMap = LedMap;
        LedMap = map;
        // Both sides of the assignment transfer are pointed at the new map.
        AssignmentTransfer.SetMaps(map, map);
        var clusters = new List<string>();
        var groups = new List<string>();
        foreach (var cluster in map.Clusters)
        {
            clusters.Add(cluster.Name);
            foreach (var group in cluster.Groups)
                groups.Add(cluster.Name + "." + group.Name);
        }

        _clusterIds = clusters;
        _groupIds = groups;
        _whereChoices = LedRuleWhereChoice.FromMap(map);
        // The shipped set depends only on the map: build it once and hand
        // each editor its rule.
        _shippedRules = BuiltInLedRules.BuildShippedRules(ShippedRuleBuilder, map);

        foreach (var editor in RuleEditors)
        {
            editor.LedMap = map;
            editor.SetTargetOptions(_clusterIds, _groupIds);
            editor.SetWhereChoices(_whereChoices);
            editor.SetShippedRule(_shippedRules.GetValueOrDefault(editor.RuleId));
            // An empty map identity is not evidence that old assignments vanished.
            if (string.IsNullOrWhiteSpace(map.Id)) continue;
            // Rules without authoring state have nothing to reconcile.
            if (editor.AuthoringState is not { } state) continue;
            // Reconcile unless the map's identity and topology are unchanged.
            if (previousMap is null || !MapsHaveSameIdentityTopology(previousMap.Value, map) ||
                !string.Equals(state.MapId, map.Id, StringComparison.Ordinal))
            {
                // The previous map is passed as the source so assignments can be carried across;
                // it is null on the first load.
                var reconciled = LedAuthoringMapReconciler.Reconcile(
                    state, map, previousMap);
                editor.SetAuthoringState(reconciled.State);
            }
        }
        // Reloads the review for the selected owner against the new map.
        if (SelectedOwner is { } selectedOwner)
            MapReview.LoadFromOwner(map, selectedOwner.RuleId);
    }

    /// <summary>
    /// Without a loaded map, or with a map that has no id, the state is returned unchanged. A
    /// source map is supplied only when the state was saved for this same map id; otherwise it is
    /// reconciled without one.
    /// </summary>
    private LedRuleAuthoringState ReconcileLoadedState(LedRuleAuthoringState state)
    {
        if (LedMap is not { } targetMap || string.IsNullOrWhiteSpace(targetMap.Id)) return state;
        LedMap? sourceMap = string.Equals(state.MapId, targetMap.Id, StringComparison.Ordinal)
            ? targetMap : null;
        return LedAuthoringMapReconciler.Reconcile(state, targetMap, sourceMap).State;
    }

    /// <summary>
    /// Compares clusters and groups position by position, so reordering them counts as a changed
    /// topology. Cluster ids and names are compared; groups are compared on id, index list and LED
    /// id list, but not on name.
    /// </summary>
    private static bool MapsHaveSameIdentityTopology(LedMap left, LedMap right)
    {
        if (!string.Equals(left.Id, right.Id, StringComparison.Ordinal) ||
            left.Clusters.Count != right.Clusters.Count) return false;
        for (var clusterIndex = 0; clusterIndex < left.Clusters.Count; clusterIndex++)
        {
            var leftCluster = left.Clusters[clusterIndex];
            var rightCluster = right.Clusters[clusterIndex];
            if (!string.Equals(leftCluster.Id, rightCluster.Id, StringComparison.Ordinal) ||
                !string.Equals(leftCluster.Name, rightCluster.Name, StringComparison.Ordinal) ||
                leftCluster.Groups.Length != rightCluster.Groups.Length) return false;
            for (var groupIndex = 0; groupIndex < leftCluster.Groups.Length; groupIndex++)
            {
                var leftGroup = leftCluster.Groups[groupIndex];
                var rightGroup = rightCluster.Groups[groupIndex];
                if (!string.Equals(leftGroup.Id, rightGroup.Id, StringComparison.Ordinal) ||
                    !leftGroup.Indices.SequenceEqual(rightGroup.Indices) ||
                    !leftGroup.LedIds.SequenceEqual(rightGroup.LedIds, StringComparer.Ordinal))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Merges the current editor rules, sections and authoring states back into
    /// a copy of <paramref name="baseline"/>, returning a new profile ready to
    /// push to the device.
    /// </summary>
    public virtual LedProfile WriteInto(LedProfile baseline)
    {
        // Rules are written in RuleEditors order without re-sorting. Baseline authoring states are
        // carried over only for rules that still exist; each editor's built state then replaces
        // the carried entry, and an editor that builds no state has its carried non-null entry
        // removed.
        ArgumentNullException.ThrowIfNull(baseline);
        var rules = new List<ConditionalRule<ILedEffect>>(RuleEditors.Count);
        foreach (var editor in RuleEditors)
        {
            var rule = editor.BuildRule();
            rules.Add(rule);
        }

        var states = new Dictionary<string, LedRuleAuthoringState>(StringComparer.Ordinal);
        if (baseline.RuleAuthoringStates is { } existingStates)
            foreach (var (ruleId, state) in existingStates)
                if (rules.Any(rule => string.Equals(rule.Id, ruleId, StringComparison.Ordinal)))
                    states[ruleId] = state is null ? null! : LedRuleAuthoringStateEditor.Clone(state);
        foreach (var editor in RuleEditors)
        {
            if (editor.BuildAuthoringState() is { } state)
                states[editor.RuleId] = state;
            else if (!states.TryGetValue(editor.RuleId, out var existing) || existing is not null)
                states.Remove(editor.RuleId);
        }
        // RuleAuthoringStates stays null only when the baseline had none and no editor produced a
        // state, so a profile without states does not gain an empty dictionary.
        return baseline with
        {
            Rules = rules,
            Sections = BuildSections() ?? baseline.Sections,
            RuleAuthoringStates = baseline.RuleAuthoringStates is null && states.Count == 0
                ? null : states
        };
    }

    /// <summary>
    /// A whole-device rule with no section; the returned editor is discarded.
    /// </summary>
    public virtual void AddBlankRule() => AddNewRule(
        "New rule",
        RuleTargetKind.WholeDevice);

    /// <summary>Adds a new rule that targets individual LEDs.</summary>
    public LedRuleEditorViewModel AddIndividualLedRule() => AddNewRule(
        LedWorkspaceStrings.Painting_AddIndividualLedRule_Name,
        RuleTargetKind.Selection);

    /// <summary>
    /// The last rule the user edited while it targeted individual LEDs. Not
    /// cleared by <see cref="LoadFromLedMap"/> or <see cref="LoadFromProfile"/> — see
    /// <see cref="LedRuleEditorViewModel.IsPerLedTabRule"/>.
    /// </summary>
    public LedRuleEditorViewModel? LastEditedPerLedRule { get; private set; }

    /// <summary>
    /// Re-raised from the collection handler and whenever an editor reports an IsPerLedTabRule
    /// change.
    /// </summary>
    public bool HasIndividualLedRules => RuleEditors.Any(editor => editor.IsPerLedTabRule);

    /// <summary>
    /// Every property is set before the editor is added, so the Add event places it in the right
    /// section at once. MarkRecentlyCreated runs after the add because it looks the editor up in
    /// its section's list.
    /// </summary>
    private LedRuleEditorViewModel AddNewRule(string name, RuleTargetKind targetKind, string? sectionId = null)
    {
        var editor = CreateEditor();
        // A version 7 GUID string, so new ids are unique and time-ordered.
        editor.RuleId = Guid.CreateVersion7().ToString();
        editor.RuleName = name;
        editor.TargetKind = targetKind;
        editor.SectionId = sectionId;
        editor.IsExpanded = true;
        // Seeded before the add, so the first state the workspace observes already carries the
        // layering.
        SeedNewRuleLayering(editor);
        RuleEditors.Add(editor);
        // The new card goes through the filters; with a search text that its name does not
        // contain, it is filtered out of the list.
        RefreshFilteredRules();
        MarkRecentlyCreated(editor);
        return editor;
    }

    public virtual LedRuleEditorViewModel? DuplicateRule(LedRuleEditorViewModel? source)
    {
        // A null source returns null. The copy gets a new id, the source's name with " (copy)"
        // appended (so "Flash" becomes "Flash (copy)"), RuleSource.User, and a copy of the
        // source's authoring state. No layering is seeded.
        if (source is null) return null;
        // The snapshot already carries the source's section membership, so
        // the copy is seeded in the same section before it is placed.
        var rule = source.BuildRule() with
        {
            Id = Guid.CreateVersion7().ToString(),
            Name = source.RuleName + " (copy)",
            Source = RuleSource.User
        };

        var editor = CreateEditor();
        editor.LoadRule(rule);
        if (source.BuildAuthoringState() is { } state) editor.SetAuthoringState(state);
        editor.IsExpanded = true;

        RuleEditors.Add(editor);
        RefreshFilteredRules();
        MarkRecentlyCreated(editor);
        return editor;
    }

    /// <summary>Seeds a brand-new rule from a template.</summary>
    public virtual void AddFromTemplate(RuleTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // With no map loaded, GetValueOrDefault yields a default map and the template is applied
        // against it.
        var map = LedMap.GetValueOrDefault();
        var rule = RuleTemplateLoader.Apply(template, map);
        // A rule counts as unassigned when no map is loaded or its target resolves to no ranges on
        // the map.
        var isUnassigned = false;
        if (LedMap != null)
        {
            var ranges = TargetResolver.Resolve(map, rule.Target);
            isUnassigned = !ranges.Any();
        }
        else
        {
            isUnassigned = true;
        }

        var editor = CreateEditor();
        editor.LoadRule(rule);
        editor.IsUnassigned = isUnassigned;
        editor.IsExpanded = true;
        // Only AddNewRule and AddFromTemplate seed layering; duplicated and loaded rules keep the
        // state they bring.
        SeedNewRuleLayering(editor);
        RuleEditors.Add(editor);
        RefreshFilteredRules();
        MarkRecentlyCreated(editor);
    }

    /// <summary>
    /// Command entry point for <see cref="AddFromTemplate"/>; ignores a null template.
    /// </summary>
    [RelayCommand]
    private void AddFromTemplateByCommand(RuleTemplate? template)
    {
        if (template is null) return;
        AddFromTemplate(template);
    }

    /// <summary>
    /// Removes a rule editor from the list (the ribbon's Delete). No-op when
    /// the rule cannot be deleted.
    /// </summary>
    public virtual void DeleteRule(LedRuleEditorViewModel? editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        // A rule whose CanDeleteRule is false stays.
        if (!editor.CanDeleteRule) return;
        RuleEditors.Remove(editor);
        // Clears the workspace's references to the removed editor, so the selection, the recent
        // marker and the pending filter exemption do not outlive it.
        if (ReferenceEquals(SelectedOwner, editor)) SelectOwner(null);
        if (ReferenceEquals(_recentlyCreatedEditor, editor)) _recentlyCreatedEditor = null;
        if (ReferenceEquals(_pendingFilterMembershipExemptEditor, editor))
            _pendingFilterMembershipExemptEditor = null;
        RefreshFilteredRules();
    }

    [RelayCommand]
    private void ExpandAllRules() => SetAllRulesExpanded(true);

    [RelayCommand]
    private void CollapseAllRules() => SetAllRulesExpanded(false);

    private void SetAllRulesExpanded(bool expanded)
    {
        // Includes editors hidden by the filters.
        foreach (var editor in RuleEditors) editor.IsExpanded = expanded;
    }

    /// <summary>
    /// Results without a version skip the version check and leave the latest version unchanged.
    /// </summary>
    public virtual void OnRulesEvaluated(LedRuleEvaluationResult result)
        => QueueRuleActivity(result, null, null);

    /// <summary>
    /// isCurrent is called on the dispatcher just before applying, so the caller can veto a
    /// publication that went stale while queued.
    /// </summary>
    public virtual void OnRulesEvaluated(
        LedRuleEvaluationResult result,
        long publicationVersion,
        Func<bool> isCurrent)
    {
        ArgumentNullException.ThrowIfNull(isCurrent);
        QueueRuleActivity(result, publicationVersion, isCurrent);
    }

    /// <summary>
    /// Versions must not go down: after version 5, a result with version 4 is dropped, while
    /// another version 5 replaces the pending one. With no running Application, such as in tests,
    /// the result is applied synchronously on the calling thread; otherwise it is posted at
    /// Background priority.
    /// </summary>
    private void QueueRuleActivity(
        LedRuleEvaluationResult result,
        long? publicationVersion,
        Func<bool>? isCurrent)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The matched set is built outside the lock, with ordinal comparison to match RuleId
        // lookups.
        var matched = new HashSet<string>(result.MatchedRuleIds, StringComparer.Ordinal);
        lock (_activityGate)
        {
            if (publicationVersion is { } version)
            {
                if (version < _latestPublicationVersion) return;
                _latestPublicationVersion = version;
            }
            _pendingMatchedRuleIds = matched;
            _pendingActivityIsCurrent = isCurrent;
            // Records the generation current at queue time; an edit before the dispatch runs makes
            // the result stale.
            _pendingActivityGeneration = Interlocked.Read(ref _activityGeneration);
            // A dispatch is already queued and will pick up these newer pending values.
            if (_activityDispatchPending) return;
            _activityDispatchPending = true;
        }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            ApplyPendingRuleActivity();
        else
            dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                (Action)ApplyPendingRuleActivity);
    }

    /// <summary>
    /// Any rule or section edit makes results computed before it stale.
    /// </summary>
    public void InvalidateRuleActivity() =>
        Interlocked.Increment(ref _activityGeneration);

    /// <summary>
    /// Takes the pending values and clears them under the lock, resetting the dispatch flag so the
    /// next result schedules a new dispatch.
    /// </summary>
    private void ApplyPendingRuleActivity()
    {
        HashSet<string>? matched;
        Func<bool>? isCurrent;
        long generation;
        lock (_activityGate)
        {
            matched = _pendingMatchedRuleIds;
            isCurrent = _pendingActivityIsCurrent;
            generation = _pendingActivityGeneration;
            _pendingMatchedRuleIds = null;
            _pendingActivityIsCurrent = null;
            _activityDispatchPending = false;
        }
        // Example: a result queued at generation 7 is dropped if an edit has moved the generation
        // to 8. Editors then keep their previous IsActive until the next evaluation.
        if (matched is null ||
            generation != Interlocked.Read(ref _activityGeneration) ||
            (isCurrent is not null && !isCurrent()))
            return;
        // Iterates a copy of the list. Rules absent from the matched set become inactive.
        foreach (var editor in RuleEditors.ToArray())
            editor.IsActive = matched.Contains(editor.RuleId);
    }

    [RelayCommand]
    private void AddBlankRuleFromCommand() => AddBlankRule();

    [RelayCommand]
    private void NewSection() => AddSection();

    [ObservableProperty]
    private bool _isCopyAssignmentsOpen;

    [RelayCommand]
    private void ToggleCopyAssignments() => IsCopyAssignmentsOpen = !IsCopyAssignmentsOpen;

    [RelayCommand]
    private void ClearFilters()
    {
        // Each setter refreshes the filtered views on its own, so clearing both filters refreshes
        // twice.
        SearchText = string.Empty;
        IsFilterBySelectionEnabled = false;
    }

    /// <summary>
    /// Moves the just-created rule card to the top of its section, clears the
    /// previous one's marker, and raises <see cref="RuleCreated"/>.
    /// </summary>
    private void MarkRecentlyCreated(LedRuleEditorViewModel editor)
    {
        // Only one card carries the marker at a time.
        _recentlyCreatedEditor?.IsRecentlyCreated = false;
        editor.IsRecentlyCreated = true;
        _recentlyCreatedEditor = editor;
        var section = SectionOf(editor).Rules;
        var index = section.IndexOf(editor);
        // A card already at the top, at index 0, is left in place.
        if (index > 0) section.Move(index, 0);
        RuleCreated?.Invoke(this, editor);
    }

    private LedRuleEditorViewModel CreateEditor()
    {
        // Seeds the editor with the workspace's current telemetry source, map id and map. The
        // map-derived options stay empty until LoadFromLedMap has run.
        var editor = new LedRuleEditorViewModel(FontRegistry, _applicationCore)
        {
            TelemetrySourceId = _telemetrySourceId,
            AuthoringMapId = _mapId,
            LedMap = LedMap
        };
        editor.SetTargetOptions(_clusterIds, _groupIds);
        editor.SetWhereChoices(_whereChoices);
        return editor;
    }

    private void SeedNewRuleLayering(LedRuleEditorViewModel editor)
    {
        // Needs a map id and a rule that can edit LEDs; it starts the state with Replace layering.
        if (_mapId is not { } mapId || !editor.CanEditLeds) return;
        editor.SetAuthoringState(new LedRuleAuthoringState
        {
            MapId = mapId,
            ActiveEffectKey = editor.SelectedEffectType.ToString(),
            Layering = new LedRuleLayeringState { Mode = LedRuleLayeringMode.Replace }
        });
    }

    /// <summary>
    /// Used after a Reset, whose event carries no NewItems.
    /// </summary>
    private void AttachRuleEditorListeners()
    {
        foreach (var editor in RuleEditors)
            AttachRuleEditorListeners(editor);
    }

    private void AttachRuleEditorListeners(LedRuleEditorViewModel editor)
    {
        // Detaching first means attaching twice never double-subscribes.
        DetachRuleEditorListeners(editor);
        editor.RuleChanged += OnEditorRuleChanged;
        editor.PropertyChanged += OnRuleEditorPropertyChanged;
        editor.TargetIds.CollectionChanged += OnRuleEditorTargetIdsChanged;
    }

    private void DetachRuleEditorListeners(LedRuleEditorViewModel editor)
    {
        editor.RuleChanged -= OnEditorRuleChanged;
        editor.PropertyChanged -= OnRuleEditorPropertyChanged;
        editor.TargetIds.CollectionChanged -= OnRuleEditorTargetIdsChanged;
    }

    /// <summary>
    /// Listeners are detached from removed editors and attached to added ones before section
    /// membership is updated. A Reset rebuilds every section; other actions remove old items from
    /// all sections and place new ones.
    /// </summary>
    private void OnRuleEditorsCollectionChanged(
        object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (var item in e.OldItems)
                if (item is LedRuleEditorViewModel editor)
                    DetachRuleEditorListeners(editor);

        if (e.NewItems is not null)
            foreach (var item in e.NewItems)
                if (item is LedRuleEditorViewModel editor)
                    AttachRuleEditorListeners(editor);

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            AttachRuleEditorListeners();
            RebuildSectionMembership();
        }
        else
        {
            foreach (var item in e.OldItems ?? Array.Empty<object>())
                if (item is LedRuleEditorViewModel editor)
                    foreach (var section in Sections) section.Rules.Remove(editor);
            foreach (var item in e.NewItems ?? Array.Empty<object>())
                if (item is LedRuleEditorViewModel editor) PlaceInSection(editor);
            RefreshSections();
        }
        OnPropertyChanged(nameof(HasIndividualLedRules));
    }

    private void OnEditorRuleChanged(object? sender, EventArgs e)
    {
        // Swallowed during DeleteSection, which raises a single RuleChanged of its own.
        if (_isEditingSections) return;
        if (sender is LedRuleEditorViewModel editor && editor.IsPerLedTabRule)
            LastEditedPerLedRule = editor;
        // The edit invalidates pending activity before RuleChanged lets listeners rebuild and
        // re-push the profile.
        InvalidateRuleActivity();
        RuleChanged?.Invoke(this, e);
    }

    private void OnRuleEditorPropertyChanged(
        object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LedRuleEditorViewModel.IsPerLedTabRule))
            OnPropertyChanged(nameof(HasIndividualLedRules));
        // A changed SectionId or Source re-places the editor, because SectionOf depends on the
        // editor's own state.
        if (e.PropertyName is nameof(LedRuleEditorViewModel.SectionId) or
            nameof(LedRuleEditorViewModel.Source) &&
            sender is LedRuleEditorViewModel movedEditor)
            PlaceInSection(movedEditor);
        // Changes that can affect filter membership are debounced instead of refreshing the view
        // immediately.
        if (IsFilterMembershipProperty(e.PropertyName) &&
            sender is LedRuleEditorViewModel affectedEditor)
            ScheduleFilterMembershipRefresh(affectedEditor);
    }

    /// <summary>
    /// A target-selection edit may remove the edited Rule from the filter; keep it
    /// visible until the delayed filter refresh instead of hiding it immediately.
    /// </summary>
    private void OnRuleEditorTargetIdsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Finds the editor whose TargetIds collection raised the event, compared by reference.
        var editor = RuleEditors.FirstOrDefault(item => item.TargetIds == sender);
        if (editor is not null) ScheduleFilterMembershipRefresh(editor);
    }

    /// <summary>
    /// Only these three properties feed FilterPredicate's per-editor tests, so other changes do not
    /// reschedule the refresh.
    /// </summary>
    private static bool IsFilterMembershipProperty(string? propertyName) => propertyName switch
    {
        nameof(LedRuleEditorViewModel.RuleName) or
        nameof(LedRuleEditorViewModel.TargetKind) or
        nameof(LedRuleEditorViewModel.TargetClusterOrGroup) => true,
        _ => false
    };

    private void ScheduleFilterMembershipRefresh(LedRuleEditorViewModel editor)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Works only on the UI thread of a running Application; elsewhere no refresh is scheduled.
        if (dispatcher is null || !dispatcher.CheckAccess()) return;

        if (_filterMembershipRefreshTimer is null)
        {
            _filterMembershipRefreshTimer = new DispatcherTimer(
                DispatcherPriority.Background, dispatcher);
            _filterMembershipRefreshTimer.Tick += OnFilterMembershipRefreshTimerTick;
        }
        // The latest edited editor replaces any earlier one as the one to exempt.
        _pendingFilterMembershipExemptEditor = editor;
        // Restarting on each edit debounces: edits 200 ms apart keep postponing the refresh until
        // a full interval (600 ms by default) passes with none.
        _filterMembershipRefreshTimer.Stop();
        _filterMembershipRefreshTimer.Interval = FilterMembershipRefreshDelay;
        _filterMembershipRefreshTimer.Start();
    }

    /// <summary>
    /// During this check and refresh the last edited editor is exempt from the selection test,
    /// though the name search still applies. Other editors that changed membership are updated, and
    /// the exemption is cleared afterwards, so later refreshes apply the full filter to it.
    /// </summary>
    private void OnFilterMembershipRefreshTimerTick(object? sender, EventArgs e)
    {
        _filterMembershipRefreshTimer?.Stop();
        _filterMembershipExemptEditor = _pendingFilterMembershipExemptEditor;
        _pendingFilterMembershipExemptEditor = null;
        // The view is refreshed only when some editor's predicate differs from its current
        // membership, avoiding a rebuild when nothing would change.
        if (RuleEditors.Any(editor =>
            FilterPredicate(editor) != FilteredRuleEditors.Contains(editor)))
            FilteredRuleEditors.Refresh();
        _filterMembershipExemptEditor = null;
    }

    /// <summary>
    /// Returns <paramref name="rules"/> re-ordered priority-descending.
    /// </summary>
    private static IEnumerable<ConditionalRule<ILedEffect>> SortByPriorityDescending(
        IReadOnlyList<ConditionalRule<ILedEffect>> rules)
    {
        var sorted = new List<ConditionalRule<ILedEffect>>(rules);
        sorted.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        return sorted;
    }

    /// <summary>
    /// Filter predicate for <see cref="FilteredRuleEditors"/>: combines the name
    /// search with the selected-group filter. With no search and the selection
    /// filter off every editor passes.
    /// </summary>
    private bool FilterPredicate(object item)
    {
        // Name search is a case-insensitive substring match. In the selection test, WholeDevice
        // and Selection rules and any kind not listed pass. Group rules pass when any target id is
        // among the selected ids. Cluster rules pass when a selected id starts with the cluster
        // name plus a dot, ignoring case. Example: cluster "Dash" matches "dash.Left" but not
        // "Dashboard.X".
        if (item is not LedRuleEditorViewModel editor)
            return false;

        if (!string.IsNullOrWhiteSpace(SearchText) &&
            editor.RuleName.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        if (IsFilterBySelectionEnabled && SelectedGroupIds.Count > 0 &&
            !ReferenceEquals(editor, _filterMembershipExemptEditor))
        {
            switch (editor.TargetKind)
            {
                case RuleTargetKind.WholeDevice:
                case RuleTargetKind.Selection:
                    break;
                case RuleTargetKind.Group:
                    var anyMatched = false;
                    foreach (var tid in editor.TargetIds)
                    {
                        // Contains uses default string equality here, so group ids are matched
                        // case-sensitively, unlike the cluster prefix test.
                        if (SelectedGroupIds.Contains(tid))
                        {
                            anyMatched = true;
                            break;
                        }
                    }
                    if (!anyMatched)
                        return false;
                    break;
                case RuleTargetKind.Cluster:
                    var clusterName = editor.TargetClusterOrGroup;
                    // A cluster rule with no cluster name is hidden while the selection filter is
                    // active.
                    if (string.IsNullOrEmpty(clusterName))
                        return false;
                    var prefix = clusterName + ".";
                    var subMatched = false;
                    foreach (var g in SelectedGroupIds)
                    {
                        if (g.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            subMatched = true;
                            break;
                        }
                    }
                    if (!subMatched)
                        return false;
                    break;
            }
        }

        return true;
    }

    /// <summary>
    /// Filter predicate for <see cref="FilteredManagedOwners"/>. A single
    /// virtual Owner row either passes or disappears as a whole.
    /// </summary>
    private bool FilterManagedOwner(object item)
    {
        // The search is matched against the row's localized display name. The selection test
        // passes when any selected group is one the owner drives, or when the selection filter is
        // off or nothing is selected.
        if (item is not UltraLinkLightingManagedOwnerViewModel owner)
            return false;
        if (!string.IsNullOrWhiteSpace(SearchText) &&
            LedWorkspaceStrings.UltraLinkLighting_Name.IndexOf(
                SearchText, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        return !IsFilterBySelectionEnabled || SelectedGroupIds.Count == 0 ||
            SelectedGroupIds.Any(owner.DrivenGroupIds.Contains);
    }

    private void OnSelectedGroupIdsChanged()
    {
        // During ReplaceSelectedGroupIds this returns at once; the method calls it again after the
        // replacement.
        if (_isReplacingSelectedGroupIds) return;
        // Each view is refreshed only if some item's membership would change.
        if (RuleEditors.Any(editor =>
            FilterPredicate(editor) != FilteredRuleEditors.Contains(editor)))
            FilteredRuleEditors.Refresh();
        if (ManagedOwners.Any(owner =>
            FilterManagedOwner(owner) != FilteredManagedOwners.Contains(owner)))
            FilteredManagedOwners.Refresh();
        RefreshSections();
    }

    private void SyncRuleListMembership()
    {
        // Reads the view's current contents, so this runs after any refresh has settled
        // membership.
        var visible = new HashSet<LedRuleEditorViewModel>(
            FilteredRuleEditors.Cast<LedRuleEditorViewModel>());
        foreach (var editor in RuleEditors)
            editor.IsShownInRuleList = visible.Contains(editor);
        RefreshSections();
    }

    private void RefreshFilteredRules()
    {
        // Refreshes both views unconditionally, unlike the membership-checked refreshes elsewhere.
        FilteredRuleEditors.Refresh();
        FilteredManagedOwners.Refresh();
    }

    partial void OnIsFilterBySelectionEnabledChanged(bool value)
    {
        // Toggling the selection filter changes both filtered views and the subtitle text.
        RefreshFilteredRules();
        OnPropertyChanged(nameof(Subtitle));
    }

    partial void OnSearchTextChanged(string value)
    {
        // Every change of the search text refreshes both views immediately; it is not debounced.
        RefreshFilteredRules();
    }
}
