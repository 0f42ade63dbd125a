using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Led;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using SimOs.Core.Logging;
using Wpf.Ui.Controls;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for the LED sub-page.
/// Provides LED editor, telemetry simulation, spotter alerts, and LED profile management.
/// </summary>
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
private void PersistLastTabSelections()
    {
        if (_deviceSettings == null) return;
        var solidColor = new RgbColor(
            Sidebar.SolidColor.R,
            Sidebar.SolidColor.G,
            Sidebar.SolidColor.B);
        var lastGradient = Sidebar.LastGradient;
        PersistSettingAsync(settings =>
        {
            settings.LedSidebarLastSolidColor = solidColor;
            settings.LedSidebarLastGradient = lastGradient;
        });
    }

    private static double ClampSidebarWidth(double sidebarWidth)
    {
        return Math.Clamp(sidebarWidth, 420d, MaximumSidebarWidth);
    }

    /// <summary>
/// Loads the available LED profiles for the current device. This refreshes the visible profile
/// list from persisted profiles while preserving safe-mode restrictions.
/// </summary>
    private async Task LoadProfilesAsync()
    {
        // Each call claims a new generation; a newer load bumps the counter and every older loop
        // stops at its next check, so only the newest load finishes selecting a profile.
        var loadGeneration = Interlocked.Increment(ref _profileLoadGeneration);
        foreach (var profile in _profileManager.ListProfilesForWheel(LedMapKey ?? string.Empty))
        {
            // Checked per profile because a newer load may have started meanwhile; a stale pass
            // must not keep adding entries or pick a selection.
            if (loadGeneration != _profileLoadGeneration)
            {
                return;
            }

            lock (_availableProfilesLock)
            {
                // Duplicate ids are skipped, so a repeated load or an overlapping pass never lists
                // the same profile twice.
                if (AvailableProfiles.All(existing => existing.Id != profile.Id))
                {
                    AvailableProfiles.Add(profile);
                }
            }
        }

        LedProfile? defaultProfile = null;
        bool addedDefaultProfile = false;
        if (loadGeneration == _profileLoadGeneration && IsProfileCompatible(DefaultProfileName))
        {
            defaultProfile = TryAddDefaultProfile();
            addedDefaultProfile = defaultProfile is not null;
            await Application.Current.Dispatcher.InvokeAsync(() => EnsureActiveProfileId(defaultProfile));
        }

        // Checked again because the dispatcher hop above yields, and another load may have started
        // during it.
        if (loadGeneration != _profileLoadGeneration)
        {
            // An expression mode switch started a newer load while these profile writes were queued.
            return;
        }

        if (addedDefaultProfile)
        {
            // The default is written only when it was newly registered in memory; a status left by
            // an earlier failed save of it is cleared here.
            await _profileManager.SaveProfileAsync(defaultProfile!);
            if (StatusMessage == Resources.Strings.DeviceLedStrings.Status_ProfileSaveFailed)
            {
                StatusMessage = null;
            }
        }
        else if (SelectedProfile is not null && TryLoadProfile(SelectedProfile, showStatusOnFailure: false))
        {
            return;
        }

        // Expression editing begins with the managed baseline; the previously selected standard
        // profile remains only there while it is the current editing target.
        var selectedProfile = defaultProfile;
        if (selectedProfile is null)
        {
            lock (_availableProfilesLock)
            {
                selectedProfile = AvailableProfiles.FirstOrDefault(profile => profile.Name
                    .Equals(DefaultProfileName, StringComparison.OrdinalIgnoreCase));
            }
        }

        // The built-in default is the only managed baseline; it always wins over a remembered
        // selection in whichever mode loads it.
        selectedProfile ??= await Application.Current.Dispatcher.InvokeAsync(() => ResolvePersistedProfile());

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Assigning a different profile runs the selection handler's load; when the same
            // object is already selected, the colors are reloaded directly because no change
            // notification would fire.
            if (selectedProfile is not null && SelectedProfile != selectedProfile)
            {
                SelectedProfile = selectedProfile;
            }
            else if (selectedProfile is not null)
            {
                LoadColorsFromProfile(selectedProfile);
            }

            InitializeSolidColourwayIndex();
            RecomputeVisualizerPreview();
        });
    }

    private const string DefaultProfileName = "Default";

    /// <summary>
    /// Whether a default profile can be offered: true once a wheel map key is known.
    /// <paramref name="profileName"/> is not checked here: when another wheel's profile holds it,
    /// TryAddDefaultProfile registers the default under "Default (map key)".
    /// </summary>
    private bool IsProfileCompatible(string profileName) => LedMapKey is not null;

    /// <summary>
    /// Gives the adapter and the device settings the default profile's id where they hold no
    /// selected profile id yet, so the default is the active profile before it is saved.
    /// </summary>
    private void EnsureActiveProfileId(LedProfile? defaultProfile)
    {
        if (defaultProfile is null)
            return;
        if (DeviceAdapter is { SelectedLedProfileId: null } adapter)
            adapter.SelectedLedProfileId = defaultProfile.Id;
        if (_deviceSettings is { SelectedLedProfileId: null })
        {
            var defaultProfileId = defaultProfile.Id;
            _ = PersistSettingAsync(settings => settings.SelectedLedProfileId = defaultProfileId);
        }
    }

    /// <summary>
    /// The remembered selection among the listed profiles: the settings' profile id, else the
    /// adapter's unless the selection was explicitly cleared. Null when neither is listed.
    /// </summary>
    private LedProfile? ResolvePersistedProfile()
    {
        var selectionCleared = _deviceSettings?.LedProfileSelectionCleared == true;
        var selectedId = _deviceSettings?.SelectedLedProfileId
            ?? (!selectionCleared ? DeviceAdapter?.SelectedLedProfileId : null);
        if (selectedId is null)
            return null;
        lock (_availableProfilesLock)
        {
            return AvailableProfiles.FirstOrDefault(profile => profile.Id == selectedId);
        }
    }

    /// <summary>
    /// Reloads a profile into the editor while the profile manager still holds it and it suits the
    /// connected wheel. Otherwise the editor is left as it is and false is returned, with a status
    /// when asked for.
    /// </summary>
    private bool TryLoadProfile(LedProfile profile, bool showStatusOnFailure)
    {
        if (_profileManager.GetProfileById(profile.Id) is null
            || LedMapKey is not { } mapKey
            || !IsProfileCompatible(profile, mapKey))
        {
            if (showStatusOnFailure)
                StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileLoadFailed;
            return false;
        }

        LoadColorsFromProfile(profile);
        return true;
    }

    /// <summary>
/// Returns the built-in default mode profile and registers it in the in-memory profile list
/// when missing. This keeps first-run and cleared-selection sessions editable without writing
/// disk until save.
/// </summary>
/// <returns>The built-in default mode profile for the connected device's LED layout, or null when no custom LED map is available.</returns>
    private LedProfile? TryAddDefaultProfile()
    {
        var mapKey = LedMapKey;
        if (mapKey is null || LedMap is not { } map || _defaultProfileBuilder is null)
        {
            return null;
        }

        // The default is built for this exact map key and layout, so it only counts as compatible
        // with the connected device.
        var profile = _defaultProfileBuilder.Build(mapKey, map, DeviceAdapter?.Wheel?.WheelType);
        // Matched by exact palette name; when no built-in palette has this name, the profile keeps
        // the builder's colors.
        var thermalShift = PaletteManager.BuiltInPalettes.FirstOrDefault(card => card.Palette.Name == "Thermal Shift");
        if (thermalShift is not null)
        {
            profile = BasicLedProfileComposer.ApplyColourway(profile, thermalShift.Palette, map, RegionMap);
        }

        LedProfile? added = null;
        // AddProfile returns false when the name is already taken, so the three branches cover
        // new, compatible existing, and name collision.
        if (_profileManager.AddProfile(profile))
        {
            added = profile;
        }
        else if (_profileManager.GetProfile(DefaultProfileName) is { } existingProfile
            && IsProfileCompatible(existingProfile, mapKey))
        {
            // Bundled default data may reach the manager first; reuse that compatible object.
            added = existingProfile;
        }
        else
        {
            // A legacy user profile with the built-in name is not owned by the default mode.
            var fallback = profile with { Name = $"{DefaultProfileName} ({mapKey})" };
            if (_profileManager.AddProfile(fallback))
            {
                added = fallback;
            }
        }

        // Checked by object, so a reused manager object already listed is not added a second time.
        if (added is not null && !AvailableProfiles.Contains(added))
        {
            AvailableProfiles.Add(added);
        }

        return added;
    }
    /// <summary>
/// Loads editor state from an existing LED profile into the controls and sidebar. This updates
/// colors, effects, palette selection, and related LED editor state without saving it back to
/// storage.
/// </summary>
/// <param name="profile">Profile containing the LED colors, effects, palette, and per-LED data to load.</param>
public void LoadColorsFromProfile(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        LoadSubViewModelsFromProfile(profile);
        // A freshly loaded profile starts with empty undo history and no live-edit state; old undo
        // entries would refer to the previous profile's content.
        _undoService.Clear();
        _liveEditDepth = 0;
        _liveEditPending = false;
        _editBoundaryContext = null;
        // Kept as a detached copy so later edits to the profile object cannot move the baseline
        // used by BuildProfileFromCurrentState.
        _profileBaseline = CloneProfile(profile);
        _draftRecoveryContext = null;
        // The committed snapshot is rebuilt from the sub view models after loading, so it holds
        // the editor's normalized form instead of the raw profile.
        _committedSnapshot = BuildProfileFromCurrentState(profile.Name, profile.Id);
        // The revision saved here is what the next save sends as its expected revision.
        _savedProfileRevision = ProfileManager.GetProfileRevision(profile);
        // Bumping the draft revision tells any save already in flight that its content no longer
        // matches the editor.
        _draftRevision++;
        RefreshInspectionContext();
        HasUnsavedChanges = false;
        NotifyUndoRedoChanged();
        RecomputeVisualizerPreview();
    }

/// <summary>
/// Undo and redo path: restores content and editor context but keeps undo history, the baseline and
/// the saved revision.
/// </summary>
private void RestoreProfileState(LedProfile profile, ProfileUndoEditorContext? editorContext = null)
    {
        LoadSubViewModelsFromProfile(profile);
        RestoreEditorContext(editorContext);
        _liveEditPending = false;
        _committedSnapshot = BuildProfileFromCurrentState(profile.Name, profile.Id);
        _draftRevision++;
        RefreshInspectionContext();
        OnPropertyChanged(nameof(IsPausedPreviewEarlierEdit));
        RecomputeVisualizerPreview();
    }

    private void LoadSubViewModelsFromProfile(LedProfile profile)
    {
        // Property-change handlers can check this flag so that the loading pass is not recorded as
        // user edits; the finally block clears it even when a sub view model throws.
        _isLoadingProfile = true;
        try
        {
            // Sidebar first: it carries app mode and brightness settings that the
            // canvas, preview, and paint palette consume on their own load pass.
        Sidebar.LoadFromProfile(CloneProfile(profile));
        Sidebar.ApplyRememberedTabSelections(
            _deviceSettings?.LedSidebarLastSolidColor,
            _deviceSettings?.LedSidebarLastGradient);
        SyncTelemetrySourceId();

            // Commit canvas layout before rules and pickers read rule regions.
            RulesWorkspace.LoadFromProfile(CloneProfile(profile));
            // Painting may be null; when it is, owner selection is skipped but the remaining
            // refreshes still run.
            Painting?.SelectOwner(RulesWorkspace.SelectedOwnerRuleId);
            RefreshPaintingOwnerChoices();
            SyncPaintingPresentationFocus();
            RefreshPaintingAssignmentKinds();
            OnPropertyChanged(nameof(EligiblePaintingOwners));
        NotifyUnavailableAlertsChanged();
        PerLedGrid.LoadFromProfile(CloneProfile(profile));
        PaletteManager.LoadFromProfile(CloneProfile(profile));
        }
        finally
        {
            _isLoadingProfile = false;
        }
    }

    private void UpdateBrightnessLimit(double value, Action<DeviceSettings, double> update)
    {
        if (_isSeedingSidebar)
        {
            return;
        }

        // Range limits are system policy; an out-of-range value must never reach the collection.
        var clamped = Math.Clamp(value, 0d, 100d);

        var adapter = DeviceAdapter;
        if (adapter is not null)
        {
            // The adapter is reconfigured and refreshed before persisting, so output changes even
            // when there are no device settings to save.
            ConfigureBrightnessLimits(adapter);
            adapter.RefreshLedProfile();
        }

        if (_deviceSettings is null)
        {
            return;
        }

        _ = PersistSettingAsync(settings => update(settings, clamped));
    }

    private void ConfigureBrightnessLimits(UsbDeviceAdapterBase adapter)
    {
        // With a known LED map the limits are applied per LED layout; without one, only the three
        // percentages are applied.
        if (LedMap.HasValue)
        {
            adapter.LedBrightnessLimits.Configure(
                LedMap.Value, TelemetryLedBrightnessPercent, ButtonLedBrightnessPercent, MatrixLedBrightnessPercent);
            return;
        }

        adapter.LedBrightnessLimits.Configure(
            TelemetryLedBrightnessPercent, ButtonLedBrightnessPercent, MatrixLedBrightnessPercent);
    }

    private void SyncLedBrightnessFromAdapter()
    {
        var adapter = DeviceAdapter;
        if (adapter is null)
        {
            return;
        }

        var brightness = adapter.CurrentLedBrightness;
        // Each value pushed from the adapter is queued as an expected echo, so the matching device
        // notification is consumed and does not count as a user selection.
        _pendingLedBrightnessDeviceEchoes.Add(brightness);
        CurrentLedBrightness = brightness;
        IsHighPowerDraw = adapter.IsHighPowerDraw;
    }

    [RelayCommand]
    private async Task SetLedBrightnessAsync(LedBrightness brightness)
    {
        var adapter = DeviceAdapter;
        if (adapter is null)
        {
            return;
        }

        // Update the panel immediately; the request call waits for a device response.
        CurrentLedBrightness = brightness;
        // The high-power flag is computed locally from the limits, so the panel does not wait for
        // the device round trip.
        IsHighPowerDraw = adapter.LedBrightnessLimits.ReachesHighPowerDraw(brightness);
        await adapter.SetLedBrightnessAsync(brightness);
    }

    /// <summary>
    /// Matches a radio selection from the device's current-level notification. Only the
    /// earliest unconsumed request may claim its response: a notification that cannot identify
    /// an unambiguous request is ignored rather than replacing a pending local selection.
    /// </summary>
    internal bool ConsumeLedBrightnessDeviceEcho(LedBrightness selectedBrightness)
    {
        // Takes the first match, so when the same level is pending twice the earliest request
        // claims the notification.
        var matchingRequest = _pendingLedBrightnessDeviceEchoes.IndexOf(selectedBrightness);
        if (matchingRequest < 0)
        {
            return false;
        }

        // Removes the match and every earlier entry; for example, with pending [Low, High, Low] an
        // echo of High leaves [Low].
        _pendingLedBrightnessDeviceEchoes.RemoveRange(0, matchingRequest + 1);
        return true;
    }

    private void UpdateBasicLedSettings(Action<DeviceSettings> update)
    {
        if (_deviceSettings is null || _isSeedingSidebar)
        {
            return;
        }

        // Only the newest mode transition may update the device: with the transaction queue
        // every older write has finished, or been cancelled, before this one starts.
        var attempt = Interlocked.Increment(ref _basicPersistenceAttempt);
        // The attempt number travels with the write, so a slower, older write cannot overwrite the
        // device after a newer one.
        _ = PersistSettingAsync(update, reportBasicFailure: true, basicAttempt: attempt);
        // Runtime state is applied immediately and does not wait for persistence, so the device
        // reflects the change at once.
        ApplyBasicLedRuntimeState();
    }

    private void ApplyBasicLedRuntimeState(bool refreshOutput = true)
    {
        if (_deviceSettings is null || DeviceAdapter is not IBasicLedProfileState adapterState)
        {
            return;
        }

        adapterState.IsBasicLedProfileEnabled = IsExpressMode;
        adapterState.BasicLedProfileSettings = new BasicLedProfileSettings
        {
            PaletteId = SelectedBasicPalette?.Palette.Id ?? _deviceSettings.BasicLedPaletteId,
            UseSolidColor = IsBasicSolidColorMode,
            SolidColor = new RgbColor(BasicSolidColor.R, BasicSolidColor.G, BasicSolidColor.B),
            SpotterEnabled = IsSpotterAlertEnabled,
            PitLimiterEnabled = IsPitLimiterAlertEnabled,
            AbsEnabled = IsAbsAlertEnabled,
            TractionControlEnabled = IsTractionControlAlertEnabled,
            LowFuelEnabled = IsLowFuelAlertEnabled,
            DrsEnabled = IsDrsAlertEnabled,
            FlagsEnabled = IsFlagsAlertEnabled
        };
        // Clearing the cached profile makes the adapter rebuild it from the new settings and not
        // reuse stale output.
        adapterState.CachedBasicLedProfile = null;
        if (refreshOutput)
        {
            DeviceAdapter!.RefreshLedProfile();
        }
    }

    /// <summary>
/// Builds an in-memory copy of the current LED editor colors as a <see cref="LedProfile"/>. This
/// keeps unsaved edits, effect maps, zone colors, and per-LED overrides available for save or
/// seed-and-save workflows.
/// </summary>
/// <param name="name">Profile name to store on the built profile.</param>
/// <param name="existingId">Existing ID to preserve when updating rather than creating a new entry.</param>
/// <returns>A new <see cref="LedProfile"/> containing the current in-memory editor state.</returns>
    public LedProfile BuildProfileFromCurrentState(string name, Guid existingId = default)
    {
        // The baseline is only used when it belongs to the selected profile; otherwise the
        // selected object itself is the base, and untouched fields come from it.
        var baseline = SelectedProfile is not null &&
            _profileBaseline?.Id == SelectedProfile.Id
            ? _profileBaseline
            : SelectedProfile;

        var profile = baseline is null
            ? new LedProfile
            {
                Id = existingId == default ? Guid.CreateVersion7() : existingId,
                Name = name,
                Author = "User",
                Game = "All Games",
                WheelKey = LedMapKey ?? string.Empty
            }
            : CloneProfile(baseline) with
            {
                Id = existingId == default ? Guid.CreateVersion7() : existingId,
                Name = name
            };

        // The editor state from the sub view models is written over the cloned baseline, so fields
        // they do not own survive from the baseline.
        return StampSubVmStateOnto(profile);
    }

    private LedProfile ResolveStoredProfile(LedProfile selected)
    {
        // Prefers the manager's stored copy and falls back to the given object; either way a clone
        // is returned so callers cannot change the stored record.
        return CloneProfile(_profileManager.GetProfileById(selected.Id) ?? selected);
    }

    private LedProfile? TryResolveStoredProfile(LedProfile selected)
    {
        var stored = _profileManager.GetProfileById(selected.Id);
        return stored is null ? null : CloneProfile(stored);
    }

    private static LedProfile CloneProfile(LedProfile profile)
    {
        // Round-tripping through JSON with the profile serializer options gives a deep copy; any
        // member the serializer skips is lost in the clone.
        return JsonSerializer.Deserialize<LedProfile>(
                JsonSerializer.Serialize(profile, LedProfileSerializerOptions.Default),
                LedProfileSerializerOptions.Default)
            ?? throw new InvalidOperationException("LED profile clone failed.");
    }

    private LedProfile StampSubVmStateOnto(LedProfile baseline)
    {
        baseline = RulesWorkspace.WriteInto(baseline);
        baseline = Sidebar.WriteInto(baseline);
        // The per-LED grid only writes into the profile while rule painting is unavailable;
        // otherwise painting owns per-LED data and the grid must not overwrite it.
        if (!LedRulePaintingAvailability.IsAvailable)
        {
            baseline = PerLedGrid.WriteInto(baseline);
        }

        baseline = PaletteManager.WriteInto(baseline);
        return baseline;
    }

    /// <summary>
/// Applies a palette card as the current app colorway. When basic LED mode is enabled the LED
/// editor and live preview use that palette immediately; another LED mode updates stored settings
/// without overriding the current editor colors.
/// </summary>
/// <param name="theme">Selected built-in or custom palette card to apply.</param>
[RelayCommand]
    private void ApplyTheme(LedPaletteCardViewModel theme) => SelectedBasicPalette = theme;

    /// <summary>
    /// Applies a palette card from the Palettes tab to the profile being edited, through the
    /// palette manager's target and options, as one undoable edit.
    /// </summary>
    public void ApplyPalette(LedPaletteCardViewModel card)
    {
        if (SelectedProfile is not { } current || LedMap is not { } map)
            return;

        var profile = BuildProfileFromCurrentState(current.Name, current.Id);
        LedProfile applied;
        try
        {
            applied = PaletteManager.ApplyPalette(card, profile, map);
        }
        catch (InvalidOperationException error)
        {
            // Cluster or Group with no name chosen.
            ShowSnackbar(Resources.Strings.DeviceLedStrings.Snackbar_LedProfileTitle, error.Message, ControlAppearance.Caution);
            return;
        }

        ApplyProfileEdit(profile, applied);
    }

    [RelayCommand(CanExecute = nameof(CanSaveProfile))]
    private async Task SaveProfileAsync() => await SaveCurrentProfileAsync();

    /// <summary>
    /// Saves the selected LED profile together with explicit mode, owner, palette, and rule
    /// state, then refreshes its profile-selection freshness key.
    /// </summary>
    public async Task<bool> SaveCurrentProfileAsync()
    {
        // The counter is read by CanRevertProfile, so revert stays disabled while any save is
        // running, including overlapping ones.
        Interlocked.Increment(ref _activeProfileSaves);
        OnPropertyChanged(nameof(CanRevertProfile));
        RevertCommand.NotifyCanExecuteChanged();
        try
        {
            return await SaveCurrentProfileCoreAsync();
        }
        finally
        {
            Interlocked.Decrement(ref _activeProfileSaves);
            OnPropertyChanged(nameof(CanRevertProfile));
            RevertCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task<bool> SaveCurrentProfileCoreAsync()
    {
        if (SelectedProfile is null || LedMapKey is null)
        {
            return false;
        }

        // The request's identity is snapshotted before its queued await, so a
        // reselection cannot change which profile (or which device) gets written.
        var selected = SelectedProfile;
        var device = DeviceViewModel;
        var mapKey = LedMapKey;
        var draftRevision = _draftRevision;
        var saveGeneration = _saveGeneration;
        // Built before the await so the snapshot is the content at the time of the request; later
        // edits are caught by the draft revision check.
        var updatedProfile = StampPendingRuleSetOrigins(BuildProfileFromCurrentState(selected.Name, selected.Id));

        // Pending tombstones preserve the restore copy until this exact save succeeds.
        var recoveryContext = TryGetRecoveryContext(out var context) ? context : null;
        var recoverySessionId = _recoverySessionId;

        ProfileSaveResult? result;
        try
        {
            result = await _profileManager.SaveProfileWithResultAsync(
                updatedProfile,
                _savedProfileRevision);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                "Failed to save LED profile '{0}': {1}",
                selected.Name,
                ex.Message);
            // A superseded or foreign-device failure must not reach this device's status
            // line; leaving the editor is happening anyway.
            if (DeviceViewModel == device && SelectedProfile?.Id == selected.Id)
            {
                StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileSaveFailed;
            }
            return false;
        }

        // A save that lost a race with a profile selection, a device switch, or a
        // superseding save wrote the wrong profile's target (or another connection's
        // id map). Its record and baseline updates are skipped; the revision still
        // advances so stale freshness keys can never match again.
        if (DeviceViewModel != device ||
            !string.Equals(LedMapKey, mapKey, StringComparison.Ordinal) ||
            !ReferenceEquals(SelectedProfile, selected) ||
            _saveGeneration != saveGeneration)
        {
            return false;
        }

        // Save is transactional about identity too: the exact profile and revision must
        // have been written. A refusal or any other target restores the unsaved-changes
        // indicator and must not be reported to the user as saved.
        if (result is not { Saved: true } ||
            result.ProfileId != selected.Id ||
            result.ProfileName != selected.Name ||
            result.Revision != ProfileManager.GetProfileRevision(updatedProfile))
        {
            StatusMessage = SaveRefusedMessage(result);
            return false;
        }

        // Advanced before the draft check, so a later save sends the expected revision that now
        // matches what is on disk.
        _savedProfileRevision = result.Revision;
        // Pending tombstones only ever took effect in memory; once a write reaches
        // disk they retire. Purging them on failure would erase the deletion
        // entirely -- the recovery prompt is their only surface back to the user.
        _pendingRuleSetOrigins.RemoveAll(pending => pending.ProfileId == selected.Id);
        _profileBaseline = CloneProfile(updatedProfile);

        // Keep the record the selection points at in step so the freshness key's
        // revision tracks its stored copy: a later reselection that BuildLoadRequest
        // snapshots is recognized as the already-displayed content and neither loads
        // nor activates it on reentry.
        UpdateSelectedSavedRecord(updatedProfile);

        // The saved content (and its revision) may not be what is on screen anymore:
        // edits committed during the queued write advance the draft revision and stay
        // unsaved.
        var wasCurrent = _draftRevision == draftRevision;
        // A pending auto-save is cancelled only when the saved content is still what is on screen;
        // otherwise it must still run for the newer edits.
        if (wasCurrent)
        {
            CancelPendingAutoSave();
        }

        // Clear the crash-recovery scratch entry only when this exact revision is what
        // the editor now holds. Saving an older revision, or saving while newer edits
        // are pending, must leave the newest draft's recovery entry intact until it is
        // saved too.
        if (recoveryContext is not null)
        {
            try
            {
                DeviceLedRecoveryStore.Remove(
                    _recoveryFilePath,
                    recoveryContext,
                    entry => entry.SessionId == recoverySessionId && entry.DraftRevision <= draftRevision);
                // A stale warning from an earlier failed cleanup is resolved by this successful sweep.
                if (StatusMessage == Resources.Strings.DeviceLedStrings.Recovery_SavedCleanupFailedMessage)
                {
                    StatusMessage = null;
                }
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _logger?.LogWarning("Failed to clear the LED recovery file at {0}: {1}", _recoveryFilePath, ex.Message);
                StatusMessage = Resources.Strings.DeviceLedStrings.Recovery_SavedCleanupFailedMessage;
            }
        }

        // Returns false even though the write succeeded, because the editor now holds newer,
        // unsaved edits.
        if (!wasCurrent)
        {
            // The committed edits stay unsaved until their own save runs.
            HasUnsavedChanges = true;
            return false;
        }

        HasUnsavedChanges = false;
        // The saved profile supersedes its scratch draft; a revert snapshot cannot meaningfully resume now.
        _draftRecoveryContext = null;

        ShowSnackbar(Resources.Strings.DeviceLedStrings.Snackbar_LedProfileTitle, string.Format(Resources.Strings.DeviceLedStrings.Snackbar_ProfileSaved, updatedProfile.Name), ControlAppearance.Info);
        return true;
    }

    /// <summary>
/// Replaces the stored-record slot the selection points at with the saved content, once,
/// without a profile load: the content is already displayed. Deliberately neither
/// recomputes editor colors (those may hold unsaved edits) nor raises the visualizer's
/// load signal. The suppression flag keeps the selection handler from running a second
/// same-profile load while the replacement settles.
/// </summary>
private void UpdateSelectedSavedRecord(LedProfile savedProfile)
    {
        _isUpdatingSavedRecord = true;
        try
        {
            for (var index = 0; index < AvailableProfiles.Count; index++)
            {
                // Only the first entry with the id is replaced.
                if (AvailableProfiles[index].Id == savedProfile.Id)
                {
                    AvailableProfiles[index] = savedProfile;
                    break;
                }
            }

            // For a standard profile this *is* the reselected record (the earlier item's
            // stale content is replaced), and for the managed default it is the selection
            // being restored if an older request's late completion moved it elsewhere.
            SelectedProfile = savedProfile;
        }
        finally
        {
            _isUpdatingSavedRecord = false;
        }
    }

    /// <summary>
/// Saves the current editor state as a new profile. This preserves the current lighting setup under
/// a new name, increments the display name until it is unique, adds it to the available profiles,
/// and selects the copy.
/// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task SaveAsCopyAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var sourceProfile = SelectedProfile;
        var draftRevision = _draftRevision;
        var device = DeviceViewModel;
        var mapKey = LedMapKey;

        string baseName = sourceProfile.Name + " (copy)";
        string newName = baseName;
        int i = 2;
        // Names are incremented until unused: "A (copy)", then "A (copy 2)", "A (copy 3)" and so
        // on.
        while (_profileManager.GetProfile(newName) is not null)
        {
            newName = $"{sourceProfile.Name} (copy {i++})";
        }

        // The copy gets a new id, so it never overwrites the source profile.
        var copy = BuildProfileFromCurrentState(newName, Guid.CreateVersion7());
        ProfileSaveResult? result;
        try
        {
            result = await _profileManager.SaveProfileWithResultAsync(copy, null);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to save LED profile copy '{0}': {1}", newName, ex.Message);
            StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileSaveFailed;
            return;
        }

        if (result is not { Saved: true, ProfileId: var savedId }
            || savedId != copy.Id
            || result.Revision != ProfileManager.GetProfileRevision(copy))
        {
            StatusMessage = SaveRefusedMessage(result);
            return;
        }

        // No dispatcher pump sits between this check and the mutation below, so the
        // profile snapshot cannot go stale. Selection and device context guards stay
        // explicit regardless.
        if (SelectedProfile?.Id != sourceProfile.Id || DeviceViewModel != device ||
            !string.Equals(LedMapKey, mapKey, StringComparison.Ordinal))
        {
            return;
        }

        // Listed even when newer edits exist, because it was saved successfully; it is only not
        // selected.
        AvailableProfiles.Add(copy);

        // The saved copy adopts the editor content -- including any pending auto-save
        // timer and unsaved draft -- only when nothing changed during the queued save:
        // copying a *different* profile must not capture the current profile's draft,
        // and newer edits must not be silently replaced by the copy.
        if (_draftRevision != draftRevision)
        {
            return;
        }

        // Auto-save and recovery are dropped before switching, so neither writes the draft back to
        // the source profile.
        CancelPendingAutoSave();
        DiscardRecovery();

        SelectedProfile = copy;
    }

    /// <summary>
    /// The durable status line for a save that was superseded or rejected: a conflict and a
    /// safe-mode refusal get their own messages, anything else is reported as rejected.
    /// </summary>
    private static string SaveRefusedMessage(ProfileSaveResult? result) => result?.Status switch
    {
        ProfileSaveStatus.Conflict => Resources.Strings.DeviceLedStrings.Status_ProfileSaveConflict,
        ProfileSaveStatus.SafeMode => Resources.Strings.DeviceLedStrings.Status_SafeModeChangesNotSaved,
        _ => Resources.Strings.DeviceLedStrings.Status_ProfileSaveRejected
    };

    /// <summary>
/// Deletes the selected user LED profile after confirmation. This removes the saved profile from
/// disk and storage; if no profiles remain, it immediately recreates the generated default.
/// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteProfile))]
    private async Task DeleteProfileAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        // Unsaved changes are confirmed before the delete dialog, and the delete itself gets its
        // own destructive confirmation.
        if (!await ConfirmLeaveAsync())
        {
            return;
        }

        var profileName = SelectedProfile.Name;
        // Without the dialog service nothing is deleted, because no confirmation can be shown.
        if (_confirmationDialogService is null)
        {
            return;
        }

        if (!await _confirmationDialogService.ConfirmDestructiveAsync(
            Resources.Strings.DeviceLedStrings.Dialog_DeleteProfile_Title,
            string.Format(Resources.Strings.DeviceLedStrings.Dialog_DeleteProfile_Message, profileName)))
        {
            return;
        }

        // SelectedProfile is still read after the awaits above; the deletion targets whatever is
        // selected when this line runs.
        var deleted = await _profileManager.DeleteProfileAsync(SelectedProfile.Id);
        if (!deleted && _profileManager.IsSafeMode)
        {
            StatusMessage = Resources.Strings.DeviceLedStrings.Status_SafeModeChangesNotSaved;
        }

        if (deleted)
        {
            // Remove from the editor list so the deleted item disappears immediately.
            for (var i = 0; i < AvailableProfiles.Count; i++)
            {
                if (AvailableProfiles[i].Id == SelectedProfile.Id)
                {
                    AvailableProfiles.RemoveAt(i);
                    break;
                }
            }

            // The first remaining profile becomes the selection, or null when the list is empty.
            var nextProfile = AvailableProfiles.Count > 0 ? AvailableProfiles[0] : null;
            SelectedProfile = nextProfile;

            // Safety net: the managed default should always repopulate when no profiles remain.
            if (AvailableProfiles.Count == 0)
            {
                // The default is added after the selection has already been set to null, so the
                // stored selection below still records the cleared state.
                var defaultProfile = TryAddDefaultProfile();
                if (defaultProfile is not null)
                {
                    await _profileManager.SaveProfileAsync(defaultProfile);
                }
            }

            if (DeviceAdapter is not null)
            {
                // The adapter is updated before the settings are persisted, so the device switches
                // at once even if persistence is slow.
                DeviceAdapter.SelectedLedProfileId = nextProfile?.Id;
            }

            // Deleting the selected profile moves the stored selection to the fallback,
            // or records that the selection was cleared.
            if (_deviceSettings is not null)
            {
                var fallbackProfileId = nextProfile?.Id;
                var selectionCleared = nextProfile is null;
                await PersistSettingAsync(settings =>
                {
                    settings.SelectedLedProfileId = fallbackProfileId;
                    settings.LedProfileSelectionCleared = selectionCleared;
                });
            }

            DeviceAdapter?.RefreshLedProfile();

            ShowSnackbar(Resources.Strings.DeviceLedStrings.Snackbar_LedProfileTitle, string.Format(Resources.Strings.DeviceLedStrings.Snackbar_ProfileDeleted, profileName), ControlAppearance.Info);
        }
    }

    /// <summary>
/// Prompts for an NL6 file to import while the LED sub-page is active. Imports run through the
/// page-bound <see cref="LedProfileImportService"/>; the resulting
/// profile is added to the profile list and selected.
/// </summary>
    [RelayCommand(CanExecute = nameof(CanWriteProfiles))]
    private async Task ImportProfileAsync()
    {
        if (_sharePrompts is null || _ledProfileImportService is null)
        {
            return;
        }

        var path = _sharePrompts.PickLedProfileImportFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await ImportFileAsync(path);
    }

    // Shell acceptance admits an external import for a user with a dirty selected profile;
    // this page's own confirm dialog stands down for exactly that profile instead of asking
    // the same question twice (and instead of racing the import on another thread).
    bool IExternalLedImportTarget.HasUnsavedChanges(Guid profileId) =>
        HasUnsavedChanges && SelectedProfile?.Id == profileId;

    /// <summary>
/// Imports an NL6 profile file through the page-confirmed import path. A profile that fits
/// this device's LED layout replaces its list entry, or is added, and is then selected.
/// </summary>
private async Task ImportFileAsync(string path)
    {
        if (_ledProfileImportService is null)
        {
            return;
        }

        // A counter, not a flag, so overlapping page imports keep OnProfileImported suppressed
        // until the last one finishes.
        _importsInPage++;
        LedProfileImportOutcome outcome;
        try
        {
            // The confirm callback runs inside the pipeline, before it replaces anything.
            outcome = await _ledProfileImportService.ImportFromFileAsync(
                path, CancellationToken.None, ConfirmLeaveBeforeImportAsync);
        }
        finally
        {
            _importsInPage--;
        }

        var imported = outcome.Imported;
        // Incompatible or failed imports are still persisted by the pipeline; they are only left
        // out of this device's list.
        if (imported is null || LedMapKey is not { } compatibleMapKey || !IsProfileCompatible(imported, compatibleMapKey))
        {
            return;
        }

        // Same id replaces the entry in place, so the list never holds two versions of the same
        // profile.
        var index = IndexOfProfile(imported.Id);
        if (index >= 0)
        {
            AvailableProfiles[index] = imported;
        }
        else
        {
            AvailableProfiles.Add(imported);
        }

        SelectedProfile = imported;
    }

    /// <summary>
    /// Installs a profile the shared import pipeline already persisted: into the matching list
    /// entry under its existing id, or as a new entry. The selected profile is only replaced
    /// and reselected when it holds no unsaved edits.
    /// </summary>
    private void OnProfileImported(object? sender, LedProfileImportOutcome outcome)
    {
        // Imports started on the page run their own adoption right after the pipeline call;
        // handling the same event there too would adopt twice.
        if (_importsInPage > 0)
        {
            return;
        }

        var imported = outcome.Imported;
        if (imported is null || LedMapKey is not { } compatibleMapKey || !IsProfileCompatible(imported, compatibleMapKey))
        {
            return;
        }

        var index = IndexOfProfile(imported.Id);
        // New profiles are listed but not selected, so an external import never moves the user's
        // current selection.
        if (index < 0)
        {
            AvailableProfiles.Add(imported);
            return;
        }

        // Other entries are replaced silently because nothing in the editor depends on them.
        if (SelectedProfile?.Id != imported.Id)
        {
            AvailableProfiles[index] = imported;
            return;
        }

        // The stored copy now differs from the listed entry; the in-memory edits win until the
        // user saves or leaves.
        if (HasUnsavedChanges)
        {
            _logger?.LogInformation(
                "Kept unsaved edits to the selected LED profile after an import replaced its stored copy");
            return;
        }

        AvailableProfiles[index] = imported;
        SelectedProfile = imported;
    }

    /// <summary>
    /// Asks the page's unsaved-changes confirmation before an import may replace the selected
    /// profile or switch the selection to a compatible imported profile. Other imports proceed
    /// without asking.
    /// </summary>
    private Task<bool> ConfirmLeaveBeforeImportAsync(LedProfile incoming)
    {
        // Asks only when the import would touch the selected profile or be a compatible profile
        // this page then selects.
        if (incoming.Id != SelectedProfile?.Id
            && (LedMapKey is not { } map || !IsProfileCompatible(incoming, map)))
        {
            return Task.FromResult(true);
        }

        return ConfirmLeaveAsync();
    }

    /// <summary>
    /// Linear search by id; returns -1 when the id is not listed.
    /// </summary>
    private int IndexOfProfile(Guid id)
    {
        for (var index = 0; index < AvailableProfiles.Count; index++)
        {
            if (AvailableProfiles[index].Id == id)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns true only when the caller may leave the current profile; false means stay, including
    /// when no dialog service exists to ask.
    /// </summary>
    internal async Task<bool> ConfirmLeaveAsync()
    {
        if (!HasUnsavedChanges || SelectedProfile == null)
            return true;
        if (_confirmationDialogService == null)
            return false;

        // Snapshot of page state before awaiting the dialog, compared afterwards to detect that
        // the page changed underneath it.
        var profileId = SelectedProfile.Id;
        var profile = SelectedProfile;
        object? deviceViewModel = DeviceViewModel;
        var deviceAdapter = DeviceAdapter;
        var ledMapKey = LedMapKey;
        var draftRevision = _draftRevision;
        var saveGeneration = _saveGeneration;

        SaveChangesChoice choice;
        if (CanWriteProfiles)
        {
            // Three-way choice only when profiles can be written; otherwise the user may only
            // discard or keep editing.
            choice = await _confirmationDialogService.ConfirmSaveChangesAsync(
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_Title,
                string.Format(Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_Message, SelectedProfile.Name),
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_Discard,
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_Save,
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_KeepEditing);
        }
        else
        {
            var discard = await _confirmationDialogService.ConfirmAsync(
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_Title,
                string.Format(Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_SafeModeMessage, SelectedProfile.Name),
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_Discard,
                Resources.Strings.DeviceLedStrings.Dialog_LeaveProfile_KeepEditing);
            choice = discard ? SaveChangesChoice.Discard : SaveChangesChoice.Cancel;
        }

        // The page may have moved on while the dialog was open.
        if (!ReferenceEquals(SelectedProfile, profile)
            || SelectedProfile?.Id != profileId
            || !ReferenceEquals(DeviceViewModel, deviceViewModel)
            || !ReferenceEquals(DeviceAdapter, deviceAdapter)
            || !string.Equals(LedMapKey, ledMapKey, StringComparison.Ordinal)
            || _saveGeneration != saveGeneration
            || (choice != SaveChangesChoice.Save && _draftRevision != draftRevision))
            return false;

        // A save is allowed even if edits continued during the dialog, since it writes the latest
        // draft; the draft check above applies only to discard.
        if (choice == SaveChangesChoice.Save)
            return await SaveCurrentProfileAsync();
        if (choice != SaveChangesChoice.Discard)
            return false;

        // Discarding while a save is still running could reload the stored profile and then have
        // the save land on top of it, so leaving is refused.
        if (Volatile.Read(ref _activeProfileSaves) != 0)
        {
            StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileSavePending;
            return false;
        }

        // Resolved before the recovery data is dropped; if DiscardRecovery fails, nothing is
        // reverted.
        var storedProfile = TryResolveStoredProfile(SelectedProfile);
        if (!DiscardRecovery())
            return false;
        // Bumping the generation makes any other pending confirmation see a changed page and back
        // out.
        _saveGeneration++;
        // With a stored copy the colors are reverted and pushed to the live override; without one
        // only the dirty flag is cleared.
        if (storedProfile != null)
        {
            LoadColorsFromProfile(storedProfile);
            PublishLiveProfileOverride();
        }
        else
        {
            HasUnsavedChanges = false;
            // Incremented so a dialog opened against the old draft treats it as changed.
            _draftRevision++;
        }
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanCreateProfile))]
    private async Task CreateProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(NewProfileName) || LedMapKey == null)
            return;
        if (LedMap == null)
            return;
        if (!await ConfirmLeaveAsync())
            return;

        // The default builder output is used as a template; Id, Name and Author are always
        // overwritten, so each creation gets a fresh time-ordered id.
        var newProfile = _defaultProfileBuilder?.Build(LedMapKey, LedMap.Value)
            ?? new LedProfile { Name = NewProfileName, WheelKey = LedMapKey };
        newProfile = newProfile with
        {
            Id = Guid.CreateVersion7(),
            Name = NewProfileName,
            Author = "User"
        };

        ProfileSaveResult? saveResult;
        try
        {
            saveResult = await _profileManager!.SaveProfileWithResultAsync(newProfile, null);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to create LED profile '{0}': {1}", newProfile.Name, ex.Message);
            StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileSaveFailed;
            return;
        }

        // A null result, a refusal, or a save under a different id all count as failure, and the
        // profile is not added to the list.
        if (saveResult is null || !saveResult.Saved || saveResult.ProfileId != newProfile.Id)
        {
            StatusMessage = SaveRefusedMessage(saveResult);
            return;
        }

        AvailableProfiles.Add(newProfile);
        SelectedProfile = newProfile;
        HasUnsavedChanges = false;
        CancelPendingAutoSave();
        DiscardRecovery();
        ShowSnackbar(
            Resources.Strings.DeviceLedStrings.Snackbar_LedProfileTitle,
            string.Format(Resources.Strings.DeviceLedStrings.Snackbar_ProfileCreated, NewProfileName),
            ControlAppearance.Success);
        // Cleared last because the snackbar text above still reads the name.
        NewProfileName = string.Empty;
    }
}
