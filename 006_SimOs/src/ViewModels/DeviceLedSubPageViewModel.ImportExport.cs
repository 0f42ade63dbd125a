using CommunityToolkit.Mvvm.Input;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Core.IO;
using SimOs.Core.Led;
using SimOs.Core.Led.Presets;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Importing;
using SimOs.Core.Led.Profiles.Migration;
using SimOs.Core.Logging;
using SimOs.Core.Visualizer.Models;
using SimOs.Services;
using SimOs.Services.Catalog;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using System;
using Wpf.Ui.Controls;
using static SimOs.Resources.Strings.DeviceLedStrings;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public partial class DeviceLedSubPageViewModel : IExternalLedImportTarget
{
    /// <summary>
    /// Gives an imported profile a fresh UUIDv7 identity and the given wheel key (falling back to
    /// its own), then normalizes out-of-range fields, logging what was changed.
    /// </summary>
    internal static LedProfile PrepareImportedProfile(LedProfile importedProfile, string wheelKeyOverride, ILoggerAdapter<DeviceLedSubPageViewModel>? logger)
    {
        LedProfileFieldInvariantResult normalized = LedProfileFieldInvariants.Normalize(
            importedProfile with { Id = Guid.CreateVersion7(), WheelKey = wheelKeyOverride ?? importedProfile.WheelKey });
        if (normalized.Normalizations.Count > 0)
        {
            logger?.LogWarning("Normalized out-of-range fields while importing LED profile '{0}': {1}",
                normalized.Profile.Name, string.Join("; ", normalized.Normalizations));
        }

        return normalized.Profile;
    }

    /// <summary>
    /// Imports LED profiles from a SimHub <c>.shdevice</c> export for this page's LED map: the
    /// driver picks which ones, each is stamped with a fresh identity and saved under a unique
    /// name, and the last one saved becomes the selected profile.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImportSimHubProfiles))]
    private async Task ImportSimHubProfilesAsync()
    {
        if (_simHubImportPrompts == null || LedMapKey == null) return;

        string? path = _simHubImportPrompts.PickExportFile();
        if (string.IsNullOrWhiteSpace(path)) return;

        string json;
        try
        {
            json = await File.ReadAllTextAsync(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            StatusMessage = Status_SimHubImportUnreadable;
            return;
        }

        SimHubShdeviceImportPreview preview = SimHubShdeviceLedProfileImport.Preview(json, LedMapKey);
        if (preview.Problem != SimHubShdeviceImportProblem.None)
        {
            StatusMessage = DescribeImportProblem(preview);
            return;
        }

        IReadOnlyList<SimHubShdeviceImportCandidate> chosen = await _simHubImportPrompts.SelectProfilesAsync(preview.Candidates);
        if (chosen.Count == 0) return;
        // Asked only after the driver has chosen profiles, so cancelling the picker never prompts
        // about unsaved edits, and a refusal here imports nothing.
        if (!await ConfirmLeaveAsync()) return;

        var takenNames = AvailableProfiles.Select(profile => profile.Name).ToList();
        LedProfile? lastSaved = null;
        foreach (SimHubShdeviceImportCandidate candidate in chosen)
        {
            // Each candidate gets its own fresh identity and this page's LED map key, then a name
            // checked against every name taken so far, including names picked earlier in this
            // loop.
            LedProfile imported = PrepareImportedProfile(candidate.Profile, LedMapKey, _logger)
                with { Name = SimHubShdeviceLedProfileImport.ResolveUniqueName(candidate.Name, takenNames) };
            // Adding the name before the save means two candidates with the same SimHub name still
            // get distinct names in one batch.
            takenNames.Add(imported.Name);

            ProfileSaveResult result = await _profileManager.SaveProfileWithResultAsync(imported, null);
            if (!result.Saved)
            {
                // Safe mode: the profile manager refused the write (non-throwing contract).
                StatusMessage = SaveRefusedMessage(result);
                // Profiles saved before the refusal stay saved and listed, but the selection and
                // summary status below are skipped, so a partial import leaves the previous
                // selection in place.
                return;
            }

            AvailableProfiles.Add(imported);
            lastSaved = imported;
        }

        // Only the last saved profile is selected; selecting each one in turn would run the page's
        // profile switch once per import.
        SelectedProfile = lastSaved;
        StatusMessage = chosen.Count == 1
            ? Status_SimHubImportedOne
            : string.Format(Status_SimHubImportedManyFormat, chosen.Count);
    }

    private static string DescribeImportProblem(SimHubShdeviceImportPreview preview) => preview.Problem switch
    {
        SimHubShdeviceImportProblem.WrongWheel => string.Format(Status_SimHubImportWrongWheelFormat, preview.DeviceTypeName),
        SimHubShdeviceImportProblem.NoProfiles => Status_SimHubImportNoProfiles,
        _ => Status_SimHubImportUnreadable
    };

    /// <summary>
    /// Exports a profile to a single <c>.simosled</c> package the user saves anywhere,
    /// bundling the layout of the profile's LED map. When other profiles exist, a picker lets
    /// the driver pick which one to export.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task ExportProfileAsync()
    {
        LedProfile? open = SelectedProfile;
        if (open == null || _sharePrompts == null) return;

        LedProfile? chosen = await ChooseProfileToExportAsync(
            open,
            SharingStrings.Dialog_ExportLedProfile_Title,
            SharingStrings.Dialog_ExportLedProfile_ProfileLabel);
        if (chosen == null) return;

        // Exporting the open profile first settles unsaved changes, so the package matches what is on disk.
        if (chosen.Id == open.Id)
        {
            // The confirmation can save or discard and reload the profile, so the selection is
            // read again afterwards instead of reusing the copy taken before the dialog.
            if (!await ConfirmUnsavedBeforeSharingAsync() || SelectedProfile is not { } current)
            {
                return;
            }

            // The re-read profile replaces the picked one so the export carries the just-saved
            // state.
            chosen = current;
        }

        await ExportToPickedFileAsync(chosen, ResolveStoredProfile(chosen));
    }

    /// <summary>
    /// Picks which of the loaded profiles to export, preselecting the open one; the open profile
    /// itself when it is the only one. Null when the driver cancels.
    /// </summary>
    private async Task<LedProfile?> ChooseProfileToExportAsync(LedProfile open, string title, string profileLabel)
    {
        // With no other profile loaded there is nothing to choose, so the open profile is returned
        // without a dialog; without share prompts the open one is returned the same way.
        if (_sharePrompts == null || AvailableProfiles.Count(profile => profile.Id != open.Id) == 0)
        {
            return open;
        }

        LedProfileExportCandidate[] candidates = AvailableProfiles
            .Select(profile => new LedProfileExportCandidate(profile.Id, profile.Name))
            .ToArray();
        Guid? chosenId = await _sharePrompts.ChooseLedProfileToExportAsync(
            new LedProfileExportRequest(title, profileLabel, candidates, open.Id));
        // The id is looked up again because the list may have changed while the dialog was open; a
        // profile removed in the meantime gives null, the same as a cancel.
        return chosenId is { } id ? AvailableProfiles.FirstOrDefault(profile => profile.Id == id) : null;
    }

    /// <summary>
    /// Hands the palette manager's built-in colorways to the sidebar's presets.
    /// </summary>
    private void SyncSidebarColorways()
    {
        // The colorways are profile-independent (they hold only colors), so the built-ins are one
        // shared set: the palette manager owns them, and the sidebar lists the same neutral looks.
        Sidebar.Presets.SetBuiltInColorways(PaletteManager.BuiltInPalettes.Select(card => card.Palette));
    }

    /// <summary>
    /// Shares a colorway - a profile's coloring run through that look - as a <c>.simosled</c>
    /// package; the driver picks which profile to color.
    /// </summary>
    private async Task ShareColorwayAsync(LedSidebarPreset colorway)
    {
        LedProfile? open = SelectedProfile;
        if (open is null || _sharePrompts is null)
        {
            return;
        }

        LedProfile? chosen = await ChooseProfileToExportAsync(
            open,
            SharingStrings.Dialog_ShareColorway_Title,
            SharingStrings.Dialog_ShareColorway_ProfileLabel);
        if (chosen is null)
        {
            return;
        }

        // The open profile's colors are edited live, so export the coloring the driver actually
        // sees (the draft merged over the stored profile), not the stored file.
        LedProfile stored = chosen.Id == open.Id ? BuildProfileFromCurrentState(chosen.Name, chosen.Id) : ResolveStoredProfile(chosen);

        // Load the page's LED map (else the profile's own) so the colorway resolves against its layout.
        var colorwayHost = new SimOs.ViewModels.Led.LedSidebarViewModel(new LedSidebarPresetStore());
        // This page's map comes first even when the chosen profile names another wheel key; the
        // profile's own map is only a fallback when the page has none.
        LedMap? map = LedMap ?? _ledMaps?.TryGetLedMap(stored.WheelKey);
        if (map is { } wheelMap)
        {
            colorwayHost.LoadFromLedMap(wheelMap);
        }

        // The sidebar gets a clone because applying the preset edits its loaded state, and the
        // profile passed to WriteInto has to stay unchanged.
        colorwayHost.LoadFromProfile(CloneProfile(stored));
        colorwayHost.ApplyPreset(colorway);
        await ExportToPickedFileAsync(chosen, colorwayHost.WriteInto(stored));
    }

    /// <summary>
    /// Imports a shared profile's colorway into the sidebar's saved presets, resolving it against
    /// the LED map its wheel key names. Refusals are shown in a snackbar.
    /// </summary>
    private async Task ImportColorwayAsync()
    {
        if (_sharePrompts == null || _ledProfileImportService == null) return;

        string? path = _sharePrompts.PickLedProfileImportFile();
        if (string.IsNullOrWhiteSpace(path)) return;

        byte[]? bytes;
        try
        {
            // A null result means the file went over the share size cap, not that reading failed;
            // read failures come out as the exceptions caught below.
            bytes = await ShareFileReader.ReadCappedAsync(path, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Could not read the colorway file {0}: {1}", path, error.Message);
            ShowColorwayImportRefused(SharingStrings.Refusal_Unreadable);
            return;
        }

        if (bytes is null)
        {
            ShowColorwayImportRefused(SharingStrings.Refusal_TooLarge);
            return;
        }

        LedImportEvaluation evaluation = await _ledProfileImportService.EvaluateAsync(new ReadOnlyMemory<byte>(bytes), CancellationToken.None);
        LedProfile? profile = evaluation.Profile;
        if (profile is null)
        {
            ShowColorwayImportRefused(LedProfileImportService.DescribeRefusal(evaluation));
            return;
        }

        var colorwayHost = new SimOs.ViewModels.Led.LedSidebarViewModel(new LedSidebarPresetStore());
        // Only the profile's own wheel key is used here, not this page's map; with no matching map
        // the colorway loads without a layout.
        LedMap? map = _ledMaps?.TryGetLedMap(profile.WheelKey);
        if (map is { } wheelMap)
        {
            colorwayHost.LoadFromLedMap(wheelMap);
        }

        colorwayHost.LoadFromProfile(profile);
        // False means the shared profile held no colorway to keep, which is reported the same way
        // as other refusals.
        if (!Sidebar.Presets.AddImported(colorwayHost, profile.Name))
        {
            ShowColorwayImportRefused(LedWorkspaceStrings.Sidebar_SavedPresets_ImportNoColorway);
        }
    }

    private void ShowColorwayImportRefused(string message)
    {
        ShowSnackbar(LedWorkspaceStrings.Sidebar_SavedPresets_Heading, message, ControlAppearance.Danger);
    }

    /// <summary>
    /// Writes an already-resolved profile to a <c>.simosled</c> at a path the user picks, unless
    /// its origin license blocks the export. The caller resolves (and, for a colorway, recolors)
    /// the profile; an unresolvable wheel key simply drops the bundled layout.
    /// </summary>
    private async Task ExportToPickedFileAsync(LedProfile selected, LedProfile toExport)
    {
        if (_sharePrompts == null) return;

        // A license that blocks this share refuses the export, and the reason is visible.
        if (await IsExportBlockedByLicenseAsync(ResolveStoredProfile(selected)))
        {
            ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle, SharingStrings.Snackbar_ExportLicenseBlocked, ControlAppearance.Caution);
            return;
        }

        string suggestedFileName = ShareFileNames.SuggestedExportFileName(selected.Name, ".simosled");
        string? path = _sharePrompts.PickLedProfileExportPath(suggestedFileName);
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            await WriteExportPackageAsync(toExport, path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Failed to export LED profile '{0}' to {1}: {2}", selected.Name, path, error.Message);
            ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle, SharingStrings.Snackbar_ExportFailed, ControlAppearance.Danger);
            return;
        }

        ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle, string.Format(SharingStrings.Snackbar_ExportedFormat, selected.Name), ControlAppearance.Success);
    }

    /// <summary>
    /// Opens the app-wide library import dialog, scoped to this page's LED map.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLibraryImportHost))]
    private void BulkImport() => _libraryImportHost?.Open(Array.Empty<string>(), LedMapKey);

    /// <summary>
    /// Opens the app library's item-management dialog for this page's LED map.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLibraryImportHost))]
    private void BulkExport() => _libraryImportHost?.ShowItems(LedMapKey);

    private bool HasLibraryImportHost() => _libraryImportHost != null;

    /// <summary>
    /// Refreshes the catalog navigation, so items published since the last open are recognized;
    /// failures are only logged.
    /// </summary>
    [RelayCommand]
    private async Task RefreshCatalogAvailabilityAsync()
    {
        if (CatalogNavigation is null) return;

        try
        {
            await CatalogNavigation.RefreshAsync(CancellationToken.None);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _logger?.LogWarning("Could not read whether the catalog is open: {0}", error.Message);
        }
    }

    /// <summary>
    /// Publishes the selected profile to the community catalog through the publish prompt, as a
    /// snapshot that carries its LED map's layout the way <see cref="ExportProfileAsync"/> does.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task PublishProfileAsync()
    {
        // Unsaved edits are settled before anything is read, so the published snapshot matches the
        // stored profile.
        if (SelectedProfile == null || _catalogPublishPrompt == null || !await ConfirmUnsavedBeforeSharingAsync(publishing: true)) return;

        LedProfile? selected = SelectedProfile;
        // The await above ran user code, so the selection is checked again before it is used.
        if (selected == null) return; // the await above ran user code; re-check before dereferencing

        LedProfile stored = ResolveStoredProfile(selected);
        PublishMaps? maps = PublishMapsFor(stored.WheelKey);
        if (maps == null)
        {
            ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle, SharingStrings.Publish_Status_NoLedMap, ControlAppearance.Caution);
            return;
        }

        // The export and render callbacks capture the stored snapshot, so later edits on the page
        // do not change what the prompt publishes.
        await _catalogPublishPrompt.ShowAsync(new CatalogPublishContent(
            CatalogKind.LedProfile,
            CatalogPublishedItems.ProfileKey(stored.Id),
            stored.Name,
            CatalogOrigin.Read(stored.ExtensionData),
            license => LedProfileShare.Export(stored, maps.Descriptor, ExportedByLabel(), _timeProvider.GetUtcNow(), license),
            renderer => renderer.RenderPng(stored, maps.Map, maps.RegionMap)), CancellationToken.None);
    }

    /// <summary>Whether an export of the stored profile is refused by its origin license (so the control can show why).</summary>
    private async Task<bool> IsExportBlockedByLicenseAsync(LedProfile stored)
    {
        // Only a catalog-origin profile whose license blocks export at all goes on to the
        // ownership check; everything else exports without any sign-in lookup.
        if (!LedOrigins.TryReadProfile(stored, out LedOriginRecord origin) || !origin.IsCatalog || !LibraryLicenses.BlocksExport(origin.License, isOwn: false))
        {
            return false;
        }

        // Only a license that would block the export is worth a sign-in round trip to check ownership.
        string? handle = await LibraryLicenses.SignedInHandleAsync(_catalogClient, _accountHandleCache, CancellationToken.None);
        // The license is checked a second time with ownership known, so an item the signed-in
        // author published themselves can still be exported.
        return LibraryLicenses.BlocksExport(origin.License, LibraryLicenses.IsOwn(origin, handle));
    }

    /// <summary>
    /// Clears the Share/Publish flow to serialize the stored profile: false when there is nothing
    /// selected, or the user halted the hand-off so they can save first. With unsaved changes
    /// present and source editing unlocked, offers Save / Discard (Cancel/No halts). In safe mode
    /// Save is unavailable, identified by <see cref="CanWriteProfiles"/>, so the only choices are
    /// Discard or halt (distinguished by <paramref name="publishing"/> for wording only).
    /// </summary>
    private async Task<bool> ConfirmUnsavedBeforeSharingAsync(bool publishing = false)
    {
        if (SelectedProfile == null) return false; // nothing to share
        // Without a confirmation dialog service, unsaved changes never block sharing, and the
        // stored profile is used as it stands.
        if (HasUnsavedChanges && _confirmationDialogService != null)
        {
            SaveChangesChoice response = CanWriteProfiles
                ? await _confirmationDialogService.ConfirmSaveChangesAsync(
                    Dialog_LeaveProfile_Title,
                    string.Format(publishing ? SharingStrings.Publish_Dialog_PublishUnsaved_MessageFormat : SharingStrings.Dialog_ExportUnsaved_MessageFormat, SelectedProfile.Name),
                    publishing ? SharingStrings.Publish_Dialog_PublishUnsaved_Discard : SharingStrings.Dialog_ExportUnsaved_Discard,
                    publishing ? SharingStrings.Publish_Dialog_PublishUnsaved_Save : SharingStrings.Dialog_ExportUnsaved_Save)
                : (await _confirmationDialogService.ConfirmAsync(
                    Dialog_LeaveProfile_Title,
                    string.Format(publishing ? SharingStrings.Publish_Dialog_PublishUnsaved_SafeModeMessageFormat : SharingStrings.Dialog_ExportUnsaved_SafeModeMessageFormat, SelectedProfile.Name),
                    publishing ? SharingStrings.Publish_Dialog_PublishUnsaved_Discard : SharingStrings.Dialog_ExportUnsaved_Discard)
                    ? SaveChangesChoice.Discard
                    : SaveChangesChoice.Cancel);
            if (response == SaveChangesChoice.Save)
            {
                // A save that fails or is refused halts the share, so nothing stale is exported.
                return await SaveCurrentProfileAsync();
            }
            return response == SaveChangesChoice.Discard;
        }
        return true;
    }

    internal async Task WriteProfileExportAsync(LedProfile selected, string path)
    {
        await WriteExportPackageAsync(ResolveStoredProfile(selected), path);
    }

    private async Task WriteExportPackageAsync(LedProfile stored, string path)
    {
        byte[] bytes = LedProfileShare.Export(stored, MapDescriptorFor(stored.WheelKey), ExportedByLabel(), _timeProvider.GetUtcNow());
        // The atomic write means a failed export never leaves a half-written package at the chosen
        // path.
        await SafeFile.WriteAllBytesAtomicAsync(path, bytes);
    }

    private string ExportedByLabel()
    {
        return ShareExportedBy.Label(_applicationCore?.Version);
    }

    private PublishMaps? PublishMapsFor(string wheelKey)
    {
        // A null result makes both publish paths stop with the no-LED-map notice instead of
        // publishing without a layout.
        if (string.IsNullOrEmpty(wheelKey) || _ledMaps?.TryGetLedMap(wheelKey) is not { } map) return null;
        LedMapDescriptor? descriptor = Core.Led.LedMapDescriptorFactory.Create(map, wheelKey);
        if (descriptor is null) return null;
        // The page's region map bundles only for a profile on the page's own LED map:
        // every other profile publishes the device map alone.
        DeviceRegionMap? regionMap = string.Equals(wheelKey, LedMapKey, StringComparison.OrdinalIgnoreCase) ? RegionMap : null;
        return new PublishMaps(map, descriptor, regionMap);
    }

    private LedMapDescriptor? MapDescriptorFor(string wheelKey)
    {
        // Unlike publishing, a missing map only drops the bundled layout, and the export still
        // goes ahead.
        if (string.IsNullOrEmpty(wheelKey) || _ledMaps?.TryGetLedMap(wheelKey) is not { } map) return null;
        return Core.Led.LedMapDescriptorFactory.Create(map, wheelKey);
    }

    /// <summary>
    /// Publishes rules from the selected profile to the community catalog: the driver picks the
    /// rules, which are published as a rule set with a thumbnail on the profile's LED map.
    /// </summary>
    private async Task PublishRulesFromWorkspaceAsync(string sectionId)
    {
        LedProfile? selected = SelectedProfile;
        if (_ruleSetSharePrompts == null || _catalogPublishPrompt == null || selected == null) return;

        PublishMaps? maps = PublishMapsFor(selected.WheelKey);
        if (maps == null)
        {
            ShowSnackbar(SharingStrings.Snackbar_LedRulesTitle, SharingStrings.Publish_Status_NoLedMap, ControlAppearance.Caution);
            return;
        }

        var labels = new RuleSetShareLabels(SharingStrings.Publish_Dialog_ChooseRules_Title, CommonStrings.Next);
        (LedProfile source, RuleSetShareChoice choice)? picked = await ChooseRulesAsync(selected, sectionId, labels);
        // A null result covers both a declined dialog and a profile with no rules to share.
        if (picked is not { } chosen) return; // declined, or nothing to share

        // The rule set is built from the profile ChooseRulesAsync returns, while the origin below
        // comes from the stored form of the selected profile.
        LedRuleSet set = LedRuleSetShare.Create(chosen.source, chosen.choice.RuleIds, chosen.choice.Name, maps.Descriptor);
        LedProfile stored = ResolveStoredProfile(selected);
        await _catalogPublishPrompt.ShowAsync(new CatalogPublishContent(
            CatalogKind.LedRules,
            CatalogPublishedItems.RuleSetKey(selected.Id, set.Name),
            set.Name,
            CatalogOrigin.Read(stored.ExtensionData),
            license => LedRuleSetShare.Export(set, ExportedByLabel(), _timeProvider.GetUtcNow(), license),
            renderer => renderer.RenderPng(set, maps.Map, maps.RegionMap)), CancellationToken.None);
    }
}
