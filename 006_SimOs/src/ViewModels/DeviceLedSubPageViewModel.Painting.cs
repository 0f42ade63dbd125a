/*
 * Derives the LED painting surface's state from the painting view model, the rules workspace and
 * the live preview. It also holds the profile-write gates and the device initialization path.
 * Painting data comes from the selected owner rule's authoring state: either its root state or a
 * nested presentation state. It is flattened across clusters and groups into per-LED dictionaries
 * keyed ordinally by identity. Property-changed handlers on the painting view model, the
 * phase-layer inspection and the active flag editor re-run these refreshes. Initialization and
 * adapter changes subscribe handlers in unsubscribe-then-subscribe pairs and then hydrate the
 * wheel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Logging;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using SimOs.ViewModels.Led.Effects;
using SimOs.Views.Controls.Led;

namespace SimOs.ViewModels;

/// <summary>
/// Represents a view model for managing device led settings.
/// </summary>
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Counts every LED across all clusters and groups against those with a usable position. For
    /// example, 10 LEDs where 7 have positions inside the unit square format as 7 and 10. Without a
    /// painting model, both counts are zero.
    /// </summary>
    public string? PaintingSpatialCoverage
    {
        get
        {
            LedPaintingLed[] leds = Painting?.Clusters.SelectMany(cluster => cluster.Groups).SelectMany(group => group.Leds).ToArray()
                                    ?? Array.Empty<LedPaintingLed>();
            // LEDs with a null Position are counted as unusable without calling the position
            // check.
            int usable = leds.Count(led => led.Position is { } position && IsUsablePaintingPosition(position));
            return string.Format(
                CultureInfo.CurrentCulture,
                LedWorkspaceStrings.Painting_SpatialCoverage_Format,
                usable,
                leds.Length);
        }
    }

    public string? PaintingSelectedLedId
    {
        get
        {
            LedRulePaintingViewModel? painting = this.Painting;
            // Only an exact single selection yields an identity. With no painting model, null != 1
            // is true, so the result is null as well.
            return painting?.SelectedCount != 1
                ? null
                : painting?.Clusters.SelectMany(cluster => cluster.Groups).SelectMany(group => group.Leds)
                    .FirstOrDefault(led => led.IsSelected)?.Identity;
        }
    }

    /// <summary>
    /// Every clause must hold: feature available, a connected adapter, a selected profile and map,
    /// no read-only suspension, the map current for that device and profile, and exactly one
    /// selected LED.
    /// </summary>
    public bool CanIdentifyPaintingLed =>
        LedRulePaintingAvailability.IsAvailable &&
        DeviceAdapter is { IsConnected: true } adapter &&
        SelectedProfile is { } profile &&
        LedMap is { } map &&
        !_isSuspendedForReadOnlyNavigation &&
        IsCurrentMapForDevice(adapter, map, profile) &&
        PaintingSelectedLedId is not null;

    [RelayCommand]
    private void AddIndividualLedRule()
    {
        // The new rule is made the painting owner immediately. If owner selection is refused, the
        // rule still exists but is not selected.
        LedRuleEditorViewModel editor = RulesWorkspace.AddIndividualLedRule();
        SelectPaintingOwner(editor.RuleId);
    }

    public bool SelectPaintingOwner(string ruleId)
    {
        // Returns false when the feature is unavailable, there is no painting model, or the model
        // rejects the id. A null id is passed on as an empty string rather than null.
        if (!LedRulePaintingAvailability.IsAvailable ||
            Painting?.SelectOwner(ruleId ?? string.Empty) != true)
        {
            return false;
        }

        // A new owner may have a different active editor, so the presentation focus is recomputed
        // only after a successful selection.
        SyncPaintingPresentationFocus();
        return true;
    }

    public bool EnsurePaintingOwnerSelected()
    {
        // An existing owner is kept as is; eligibility is not rechecked here.
        if (RulesWorkspace.SelectedOwner is not null)
        {
            return true;
        }

        IReadOnlyList<LedRuleEditorViewModel> eligible = EligiblePaintingOwners;
        // Prefers the last edited per-LED rule if it is still eligible, otherwise the first
        // eligible rule. The result is false when the list is empty or selection fails.
        LedRuleEditorViewModel? owner = eligible.FirstOrDefault(editor => editor == RulesWorkspace.LastEditedPerLedRule)
                                     ?? eligible.FirstOrDefault();
        return owner is not null && SelectPaintingOwner(owner.RuleId);
    }

    private void RefreshPaintingOwnerChoices()
    {
        // Builds one choice per per-LED tab rule in workspace order. When the feature is
        // unavailable the list is empty.
        PaintingOwnerChoices = LedRulePaintingAvailability.IsAvailable
            ? RulesWorkspace.RuleEditors
                .Where(editor => editor.IsPerLedTabRule)
                .Select(editor =>
                {
                    LedOwnerAvailability availability = RulesWorkspace.GetOwnerAvailability(editor.RuleId);
                    // The reason text is only used for non-available owners. Available and any
                    // unlisted value map to an empty reason.
                    string reason = availability switch
                    {
                        LedOwnerAvailability.Managed => LedWorkspaceStrings.Painting_OwnerManaged_Reason,
                        LedOwnerAvailability.Unsupported => LedWorkspaceStrings.Painting_OwnerUnsupported_Reason,
                        LedOwnerAvailability.MapUnavailable => LedWorkspaceStrings.Painting_OwnerMapUnavailable_Reason,
                        LedOwnerAvailability.IncompatibleState => LedWorkspaceStrings.Painting_OwnerIncompatible_Reason,
                        _ => string.Empty
                    };
                    // An available rule shows its bare name; others show the name with the reason.
                    // For example, a managed rule gets the unavailable format filled with its name
                    // and the managed reason.
                    string label = availability == LedOwnerAvailability.Available
                        ? editor.RuleName
                        : string.Format(CultureInfo.CurrentCulture, LedWorkspaceStrings.Painting_OwnerUnavailable_Format, editor.RuleName, reason);
                    return new LedPaintingOwnerChoice(editor, availability, label);
                })
                .ToArray()
            : [];
        // The selected choice, guidance and coverage summary are derived from the choices, so all
        // four notifications are raised together.
        OnPropertyChanged(nameof(PaintingOwnerChoices));
        OnPropertyChanged(nameof(SelectedPaintingOwnerChoice));
        OnPropertyChanged(nameof(PaintingOwnerGuidance));
        OnPropertyChanged(nameof(PaintingOwnerCoverageSummary));
    }

    private void SyncPaintingPresentationFocus()
    {
        // Only a flag colour map editor supplies presentations. Any other active editor, or no
        // owner, leaves this null.
        FlagColorMapEffectEditorViewModel? activeEditor = RulesWorkspace.SelectedOwner?.ActiveEditor as FlagColorMapEffectEditorViewModel;
        // Moves the PropertyChanged subscription from the previously tracked editor to the current
        // one, so at most one editor is observed at a time.
        if (!ReferenceEquals(_paintingFlagEditor, activeEditor))
        {
            if (_paintingFlagEditor is not null)
            {
                _paintingFlagEditor.PropertyChanged -= OnPaintingFlagEditorPropertyChanged;
            }

            _paintingFlagEditor = activeEditor;
            if (activeEditor is not null)
            {
                activeEditor.PropertyChanged += OnPaintingFlagEditorPropertyChanged;
            }
        }

        IReadOnlyList<string?> ids = PaintingPresentationIds;
        string? selected = activeEditor?.SelectedPresentationId;
        // The editor's choice is kept if the list contains it, ignoring case; otherwise the first
        // id is used, or null when there are none.
        if (selected is null || !ids.Contains(selected, StringComparer.OrdinalIgnoreCase))
        {
            selected = ids.FirstOrDefault();
        }
        // Writing back raises the editor's change event, which re-enters this method. On re-entry
        // the values already match, so no further write happens and the recursion stops.
        if (activeEditor is not null && !string.Equals(activeEditor.SelectedPresentationId, selected, StringComparison.Ordinal))
        {
            activeEditor.SelectedPresentationId = selected;
        }
        // With no flag editor the painting model gets null (no presentation focus). Otherwise it
        // gets the chosen id, or an empty string when the editor has no presentations.
        Painting?.SelectPresentation(activeEditor is null ? null : selected ?? string.Empty);
        OnPropertyChanged(nameof(PaintingPresentationIds));
        OnPropertyChanged(nameof(HasPaintingPresentations));
        OnPropertyChanged(nameof(SelectedPaintingPresentationId));
    }

    private void OnPaintingFlagEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection or list changes on the editor can alter the presentation focus.
        if (e.PropertyName is nameof(FlagColorMapEffectEditorViewModel.SelectedPresentationId) or nameof(FlagColorMapEffectEditorViewModel.PresentationIds))
        {
            SyncPaintingPresentationFocus();
        }
    }

    private void DetachPaintingFlagEditor()
    {
        if (_paintingFlagEditor is not null)
        {
            // Clearing the field as well as unsubscribing lets the next sync subscribe afresh
            // instead of comparing against a stale editor.
            _paintingFlagEditor.PropertyChanged -= OnPaintingFlagEditorPropertyChanged;
            _paintingFlagEditor = null;
        }
    }

    /// <summary>
    /// Both coordinates must be finite and inside the closed range 0 to 1. NaN, infinity or 1.2 on
    /// either axis makes the position unusable.
    /// </summary>
    private static bool IsUsablePaintingPosition(LedPositionData position) =>
        double.IsFinite(position.X) &&
        double.IsFinite(position.Y) &&
        position.X is >= 0d and <= 1d &&
        position.Y is >= 0d and <= 1d;

    private void RefreshPaintingPreviewColors()
    {
        // While the phase-layer inspection targets this rule, its colours are shown as they are,
        // shared by reference. The reference check avoids a redundant notification.
        if (PhaseLayerInspection?.IsThisRule == true)
        {
            if (!ReferenceEquals(PaintingPreviewColors, PhaseLayerInspection.PreviewColors))
            {
                PaintingPreviewColors = PhaseLayerInspection.PreviewColors;
                OnPropertyChanged(nameof(PaintingPreviewColors));
            }
            return;
        }

        Dictionary<string, Color> colors = new(StringComparer.Ordinal);
        if (Painting is { } painting)
        {
            LedRuleAuthoringState? scope = ResolvePaintingScopeState();
            LedPreviewFrameSnapshot? displayed = DisplayedPreviewSnapshot;
            // A displayed frame is used only if it belongs to the current map, profile and device
            // connection. The map projection is compared against the paused capture while paused,
            // and against the preview service's map otherwise. Otherwise colours fall back to the
            // authored assignments.
            LedPreviewFrameSnapshot? frame =
                displayed is not null &&
                LedMap is { } map &&
                SelectedProfile is { } profile &&
                DeviceAdapter is { } adapter &&
                (IsPreviewPaused ? HasSameMapProjection(_pausedCaptureMap, map) : HasSameMapProjection(_previewService.Map, map)) &&
                displayed.Context.MapId == map.Id &&
                displayed.Context.ProfileId == profile.Id &&
                displayed.Context.DeviceId == $"{adapter.Id:D}:{adapter.ConnectionGeneration}"
                    ? displayed
                    : null;

            foreach (LedPaintingLed led in painting.Clusters.SelectMany(cluster => cluster.Groups).SelectMany(group => group.Leds))
            {
                if (led.Identity is not { } identity)
                {
                    continue;
                }

                // A logical index outside the frame's colour list falls back to the authored
                // assignment instead of failing.
                if (frame is not null && led.LogicalIndex >= 0 && led.LogicalIndex < frame.Colors.Count)
                {
                    RgbColor color = frame.Colors[led.LogicalIndex];
                    colors[identity] = Color.FromRgb(color.R, color.G, color.B);
                }
                else if (scope is not null)
                {
                    // Only custom colours and black get an entry. Transparent and effect-driven
                    // assignments leave the LED out of the dictionary.
                    LedColorAssignment assignment = LedRuleAuthoringStateEditor.EffectiveAssignment(scope, identity, painting.SelectedPhaseId);
                    if (assignment.Kind == LedColorAssignmentKind.Color && assignment.Color is { } custom)
                    {
                        colors[identity] = Color.FromRgb(custom.R, custom.G, custom.B);
                    }
                    else if (assignment.Kind == LedColorAssignmentKind.Black)
                    {
                        colors[identity] = Colors.Black;
                    }
                }
            }
        }

        // Skips the replacement and notification when the new map has the same count and every key
        // maps to an equal colour.
        if (PaintingPreviewColors.Count == colors.Count &&
            colors.All(pair => PaintingPreviewColors.TryGetValue(pair.Key, out Color existing) && existing == pair.Value))
        {
            return;
        }

        PaintingPreviewColors = colors;
        OnPropertyChanged(nameof(PaintingPreviewColors));
    }

    private void RefreshPaintingAssignmentKinds()
    {
        Dictionary<string, LedPaintingAssignmentKind> kinds = new(StringComparer.Ordinal);
        Dictionary<string, bool> included = new(StringComparer.Ordinal);
        LedRuleAuthoringState? scope = ResolvePaintingScopeState();
        // Nothing is computed unless a painting model, an owner and a map all exist. Both
        // dictionaries are still replaced and announced, empty if need be.
        if (Painting is { } painting && RulesWorkspace.SelectedOwner is { } owner && LedMap is { } map)
        {
            HashSet<int> targeted = new();
            // Expands each resolved target range inclusively into logical indices, so a range of 3
            // to 5 adds 3, 4 and 5.
            foreach (LedRenderRange range in TargetResolver.Resolve(map, owner.BuildRule().Target))
            {
                (int start, int end) = range;
                for (int index = start; index <= end; index++)
                {
                    targeted.Add(index);
                }
            }

            foreach (LedPaintingLed led in painting.Clusters.SelectMany(cluster => cluster.Groups).SelectMany(group => group.Leds))
            {
                if (led.Identity is not { } identity)
                {
                    continue;
                }

                bool inTarget = targeted.Contains(led.LogicalIndex);
                // Without a scope, inclusion is plain target membership. With a scope, the
                // authoring state decides, given whether the LED is in the target.
                included[identity] = scope is null ? inTarget : LedRuleAuthoringStateEditor.IsIncluded(scope, identity, inTarget);
                // Assignment kinds are only filled when a scope exists, so with no scope every LED
                // lacks a kind entry.
                if (scope is not null)
                {
                    kinds[identity] = LedRuleAuthoringStateEditor.EffectiveAssignment(scope, identity, painting.SelectedPhaseId).Kind switch
                    {
                        LedColorAssignmentKind.Color => LedPaintingAssignmentKind.CustomColor,
                        LedColorAssignmentKind.Transparent => LedPaintingAssignmentKind.Transparent,
                        LedColorAssignmentKind.Black => LedPaintingAssignmentKind.Black,
                        _ => LedPaintingAssignmentKind.EffectColor
                    };
                }
            }
        }

        PaintingAssignmentKinds = kinds;
        PaintingIncludedLeds = included;
        OnPropertyChanged(nameof(PaintingAssignmentKinds));
        OnPropertyChanged(nameof(PaintingIncludedLeds));
    }

    private LedRuleAuthoringState? ResolvePaintingScopeState()
    {
        LedRuleAuthoringState? state = RulesWorkspace.SelectedOwner?.AuthoringState;
        // With no presentation selected, the owner's root authoring state is the scope.
        if (Painting?.SelectedPresentationId is not { } presentationId)
        {
            return state;
        }

        // A selected presentation missing from the owner's state yields null instead of falling
        // back to the root state.
        return state is not null && state.Presentations.TryGetValue(presentationId, out LedRuleAuthoringState? presentation)
            ? presentation
            : null;
    }

    private void OnPaintingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Selection and cluster changes alter which single LED is selected, and so whether
        // identify is possible.
        if (e.PropertyName is nameof(LedRulePaintingViewModel.SelectedCount) or nameof(LedRulePaintingViewModel.Clusters))
        {
            OnPropertyChanged(nameof(PaintingSelectedLedId));
            OnPropertyChanged(nameof(CanIdentifyPaintingLed));
        }

        // Presentation, phase, phase-scope or cluster changes alter the scope or the LED set.
        // Cluster changes therefore trigger both blocks.
        if (e.PropertyName is nameof(LedRulePaintingViewModel.SelectedPresentationId)
            or nameof(LedRulePaintingViewModel.SelectedPhaseId)
            or "PhaseScope"
            or nameof(LedRulePaintingViewModel.Clusters))
        {
            if (e.PropertyName == nameof(LedRulePaintingViewModel.SelectedPresentationId))
            {
                OnPropertyChanged(nameof(SelectedPaintingPresentationId));
            }

            // Kinds and inclusion are refreshed before preview colours, in that order, on each
            // such change.
            RefreshPaintingAssignmentKinds();
            RefreshPaintingPreviewColors();
        }
    }

    private void OnPhaseLayerInspectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either a new colour set or a change in whether the inspection targets this rule can
        // switch the colour source.
        if (e.PropertyName is nameof(PhaseLayerInspection.PreviewColors) or nameof(PhaseLayerInspection.IsThisRule))
        {
            RefreshPaintingPreviewColors();
        }
    }

    public LedPerLedGridViewModel PerLedGrid { get; }

    public LedPaletteManagerViewModel PaletteManager { get; }

    internal bool IsUpdatingSavedRecord => _isUpdatingSavedRecord;

    /// <summary>
    /// Gets whether a profile is selected.
    /// </summary>
    public bool HasSelectedProfile => SelectedProfile != null;

    /// <summary>
    /// Gets the stable short id of the selected profile (first 8 hex characters), or <c>null</c> with no selection.
    /// </summary>
    public string? SelectedProfileShortId => SelectedProfile is { } selectedProfile
        ? ProfileIdDisplay.Short(selectedProfile.Id)
        : null;

    /// <summary>
    /// Gets whether the inline creation state should replace the empty guidance.
    /// </summary>
    public bool ShowsNoProfileSelected => SelectedProfile == null;

    /// <summary>
    /// Gets whether a mutating profile command may run. Profile *selection* is never affected.
    /// </summary>
    public bool CanWriteProfiles => !_profileManager.IsSafeMode;

    /// <summary>
    /// In Application Safe Mode every profile mutation is refused here, in addition to the button's <see cref="CanWriteProfiles"/> gate, because these button gates are an accessibility nicety rather than an enforced guarantee.
    /// </summary>
    public bool RefuseProfileWriteInSafeMode()
    {
        // A false result means the write may proceed. A true result means it was refused and a
        // status message was set.
        if (CanWriteProfiles)
        {
            return false;
        }

        StatusMessage = DeviceLedStrings.Status_SafeModeChangesNotSaved;
        return true;
    }

    /// <summary>
    /// Gets whether the selected profile can be deleted.
    /// </summary>
    public bool CanDeleteProfile => HasSelectedProfile && CanWriteProfiles;

    /// <summary>
    /// Gets whether the selected profile can be saved.
    /// </summary>
    public bool CanSaveProfile => HasSelectedProfile && CanWriteProfiles;

    /// <summary>
    /// Gets whether unsaved changes can be discarded back to the profile on disk.
    /// </summary>
    public bool CanRevertProfile =>
        Volatile.Read(ref _activeProfileSaves) == 0 &&
        HasUnsavedChanges &&
        SelectedProfile is { } profile &&
        _profileManager.GetProfileById(profile.Id) is not null;

    /// <summary>
    /// Gets whether a profile can be created inline from the current active-rule LED authoring state.
    /// </summary>
    public bool CanCreateProfile => !string.IsNullOrWhiteSpace(NewProfileName) && LedMap.HasValue && CanWriteProfiles;

    /// <summary>
    /// Gets whether SimHub LED profiles can be imported.
    /// </summary>
    public bool CanImportSimHubProfiles => _simHubImportPrompts != null && !string.IsNullOrWhiteSpace(LedMapKey) && CanWriteProfiles;

    /// <summary>
    /// Gets whether there's a status message.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>
    /// Gets whether the LED destination can be undone.
    /// </summary>
    public bool CanUndo => _undoService.CanUndo;

    /// <summary>
    /// Gets whether the LED destination can be redone.
    /// </summary>
    public bool CanRedo => _undoService.CanRedo;

    /// <summary>
    /// Initializes the view model with device adapter.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Without a device view model, initialization returns before subscribing or touching
        // loading state.
        if (this.DeviceViewModel == null)
        {
            return;
        }

        // Removing the handler first keeps repeated initialization from attaching it twice.
        this.DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        this.DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;
        EnsureAppConfigurationSubscription();

        IsLoading = true;
        StatusMessage = null;
        RegionMap = null;

        // Templates are loaded and handed to the rules workspace before any hydration that could
        // need them.
        if (_templateLoader != null)
        {
            await _templateLoader.InitializeAsync();
            RulesWorkspace.TemplateLoader = _templateLoader;
        }

        // Palette authoring needs no hardware: load user and supplied palettes before hydration or recovery.
        PaletteManager.Initialize();

        // The finally block clears the loading flag and reapplies preview state even if adapter
        // lookup, settings load or hydration throws.
        try
        {
            var managedAdapter = _deviceManagerService.GetUsbDeviceAdapterById(this.DeviceViewModel.AdapterId);
            // Only a SimOs USB adapter is adopted. Any other adapter leaves DeviceAdapter
            // unchanged and skips settings and hydration.
            if (managedAdapter is SimOsUsbDeviceAdapter simOsAdapter)
            {
                DeviceAdapter?.PropertyChanged -= OnDeviceAdapterPropertyChanged;
                DeviceAdapter = simOsAdapter;

                // A device with no persisted settings gets defaults for its id, so the sidebar
                // seeding that follows always has settings.
                _deviceSettings = await _devicePersistence.LoadDeviceSettingsAsync(simOsAdapter.Id, CancellationToken.None)
                    ?? DeviceSettings.CreateDefault(simOsAdapter.Id);
                SeedSidebarFromSettings();

                simOsAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
                simOsAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;

                // Hydrate now that the device is known. A deferred load would silently presume a wheel.
                await HydrateForCurrentWheelAsync();
            }
        }
        finally
        {
            IsLoading = false;
            // A read-only suspended session keeps its frozen view, so live preview, visualizer and
            // profile override are not reapplied.
            if (!_isSuspendedForReadOnlyNavigation)
            {
                ApplyLivePreviewState(IsLivePreviewEnabled);
                RecomputeVisualizerPreview();
                PublishLiveProfileOverride();
            }
        }
    }

    /// <summary>
    /// Retries loading the wheel's LED map.
    /// </summary>
    [RelayCommand]
    public async Task RetryLedMapAsync()
    {
        // Retrying needs a known adapter; without one the command does nothing.
        if (DeviceAdapter == null)
        {
            return;
        }

        _logger?.LogInformation("Retrying the LED map load for map key {0}.", LedMapKey ?? "none");
        IsLoading = true;
        try
        {
            await HydrateForCurrentWheelAsync();
        }
        finally
        {
            IsLoading = false;
            // The recovery offer is re-evaluated after every retry, whether hydration succeeded or
            // threw.
            RefreshRecoveryOffer();
        }
    }

    private void OnDeviceViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DeviceViewModel.ConnectionState) or nameof(DeviceViewModel.AdapterId))
        {
            // Invoke runs the refresh synchronously on the UI dispatcher. With no current
            // application, nothing happens.
            Application.Current?.Dispatcher.Invoke(RefreshDeviceAdapter);
        }
    }

    private void RefreshDeviceAdapter()
    {
        if (this.DeviceViewModel == null)
            return;

        // A new adapter means a new catalogue and a fresh preview; resume a suspended preview first.
        ResumeView();
        // Any live profile override published for the previous adapter is released before
        // switching.
        ReleaseLiveProfileOverride();

        if (DeviceAdapter != null)
        {
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        }

        // The lookup yields null when the adapter is missing or is not a SimOs USB adapter,
        // leaving no adapter subscribed.
        DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(this.DeviceViewModel.AdapterId) as SimOsUsbDeviceAdapter;

        if (DeviceAdapter != null)
        {
            DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
        }

        // Re-hydrate the new wheel, but never over a read-only session: reopening the LED tab for an
        // ended connection must not pull a stale map and immediately show the wheel as LIVE.
        if (!_isSuspendedForReadOnlyNavigation)
        {
            // Hydration starts without being awaited, so this method returns before the new
            // wheel's map is loaded.
            _ = HydrateForCurrentWheelAsync();
        }
    }
}
