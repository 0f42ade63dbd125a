/*
 * Profile-level commands for the device LED page: deleting, importing, exporting, publishing,
 * duplicating, renaming, revealing and reverting profiles, undo and redo, plus commands that drive
 * the connected hardware directly (preview colours, turn off, identify one LED). Failures are
 * reported through the shared PersistenceErrorMessage, PersistenceRecoveryPath and
 * HasPersistenceIssue trio, which the success paths clear. Deletion runs inside a catalog
 * transaction that is rolled back if the fallback load or the library delete fails, and committed
 * only after both succeed. Publishing snapshots the generation counters before it writes and
 * rechecks them afterwards, so a publish that finishes after the catalog or selection moved on
 * does not overwrite the newer state.
 */
using System.Windows;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;

using CommunityToolkit.Mvvm.Input;
using LibUsbDotNet.Main;
using Microsoft.Win32;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Rules;
using SimOs.Services;
using SimOs.Services.Led;
using SimOs.ViewModels.Led;
using SimOs.Services.Sharing;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Process-wide default location of the recovery file under the user's documents folder. Being
    /// a settable static, a change made here is seen by every instance of the view model.
    /// </summary>
    public static string DefaultRecoveryFilePath { get; set; } = Path.Combine(
        UserDocuments.Folder, "IXTADOR simOS", "DeviceLedRecovery", "recovery.json");

    /// <summary>
    /// Static, so one lock instance is shared by every instance of this transient view model rather
    /// than one per page.
    /// </summary>
    private static readonly Lock RecoveryOfferGate = new();
    /// <summary>
    /// Shared across all instances and compared ignoring case, so two keys that differ only in
    /// letter case count as the same entry.
    /// </summary>
    private static readonly HashSet<string> ShownRecoveryOffers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compares the card's palette id with the device's basic palette id. Requires _deviceSettings
    /// to be set; the ! only silences the compiler's null check and does not guard at run time.
    /// </summary>
    private bool IsBuiltInLacquer(LedPaletteCardViewModel card) =>
        card.Palette.Id == _deviceSettings!.BasicLedPaletteId;

    /// <summary>
    /// Value-equality record that ties a profile id to the import origin of a rule set, the SHA-256
    /// of its package, when it was inserted and the ids of the rules it brought in.
    /// </summary>
    private sealed record PendingRuleSetOrigin(
        Guid ProfileId,
        ShareImportOrigin Origin,
        string PackageSha256,
        DateTimeOffset InsertedAt,
        IReadOnlyList<string> RuleIds);

    [RelayCommand(CanExecute = nameof(CanDeleteProfile))]
    private async Task DeleteProfileAsync()
    {
        if (SelectedProfile is null || CatalogService is null) return;

        bool confirmed = await _confirmations.ConfirmDestructiveAsync(
            title: "Delete this profile?",
            operationDescription: $"“{SelectedProfile.Name}”'s placements, rules and views",
            restoreAdvice: "Export the profile first if you may want it back.",
            destructiveActionLabel: "Delete profile");
        if (!confirmed) return;

        // Snapshot of every other profile, taken before anything changes, so the fallback load and
        // the later selection transfer both work from the list as it stood before the delete.
        IReadOnlyList<LedProfile> remainingProfiles = CatalogService.Profiles
            .Where(profile => profile.Id != SelectedProfile.Id)
            .ToArray();
        // The rating-group mapping is removed up front and put back on each of the three failure
        // paths below, so a failed delete leaves the mapping as it was.
        Guid? deletedProfileRatingGroupId = GetProfileRatingGroup();
        Guid? deletedProfileId = SelectedProfile.Id;
        if (deletedProfileRatingGroupId is not null)
        {
            _profileRatingGroupsByProfileId.Remove(deletedProfileId.Value);
        }

        // The live preview is paused before the catalog starts changing; the success path resumes
        // it after the commit.
        PauseLivePreview();
        ILedCatalogDeletionTransaction deletionTransaction;
        try
        {
            // If the transaction cannot even start, nothing has changed yet, so restoring the
            // rating group and reporting the failure is enough.
            deletionTransaction = CatalogService.BeginProfileDeletion(deletedProfileId.Value);
        }
        catch
        {
            if (deletedProfileRatingGroupId is not null)
            {
                _profileRatingGroupsByProfileId[deletedProfileId.Value] = deletedProfileRatingGroupId.Value;
            }
            HandlePersistenceFailure("Profile delete failed");
            return;
        }

        // A fallback profile must load before the library copy is removed; if it cannot, the
        // transaction is rolled back and the rating group restored.
        if (!await TryLoadDeletionFallbackAsync(remainingProfiles, deletedProfileId))
        {
            _ = deletionTransaction.Rollback();
            if (deletedProfileRatingGroupId is not null)
            {
                _profileRatingGroupsByProfileId[deletedProfileId.Value] = deletedProfileRatingGroupId.Value;
            }
            return;
        }

        // The file path is resolved while the profile still exists in the catalog, because it is
        // needed after the commit to stop watching that file.
        string profileFilePath = CatalogService.GetProfileFilePath(deletedProfileId.Value);
        try
        {
            // With no library service the null-conditional skips this step and the delete
            // continues with the catalog change alone.
            _libraryService?.DeleteProfile(deletedProfileId.Value);
        }
        catch
        {
            _ = deletionTransaction.Rollback();
            // The fallback load has already replaced the loaded profile, so after the rollback the
            // initial profile is loaded again to match the restored catalog.
            LoadProfile(ResolveInitialProfile());
            if (deletedProfileRatingGroupId is not null)
            {
                _profileRatingGroupsByProfileId[deletedProfileId.Value] = deletedProfileRatingGroupId.Value;
            }
            HandlePersistenceFailure("Profile delete failed");
            return;
        }

        // The error state is cleared before the commit, because from this point the delete counts
        // as succeeded.
        PersistenceErrorMessage = null;
        PersistenceRecoveryPath = null;
        HasPersistenceIssue = false;
        deletionTransaction.Commit();
        try
        {
            // Stops watching the deleted file and forgets the revision this view model recorded
            // for it.
            _profileFileWatcher.Remove(profileFilePath);
            _profilesPersistedByThisViewModel.Remove(deletedProfileId.Value);
            ResumeLivePreview();

            TransferSelectionAfterProfileDelete(remainingProfiles, deletedProfileId);
        }
        finally
        {
            // The transaction is disposed in a finally block, so it is released even if the
            // selection transfer throws.
            deletionTransaction.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(CanWriteProfiles))]
    private async Task ImportProfileAsync()
    {
        if (DeviceAdapter is null || CatalogService is null || LibraryActions is null) return;

        // Each exit path below resumes the preview: the catch around the placement prompt, the
        // cancel branches, the dialog failure and the finally block of the import itself.
        PauseLivePreview();

        LedProfileImportPlacementChoice placement;
        try
        {
            IReadOnlyList<string> libraryNames = LibraryActions.ListNames();
            placement = await _confirmations.ChooseProfileImportPlacementAsync(libraryNames);
        }
        catch
        {
            ResumeLivePreview();
            // Rethrows after resuming, so a failing prompt does not leave the live preview paused.
            throw;
        }

        if (placement.Outcome == LedProfileImportPlacementOutcome.Cancelled)
        {
            ResumeLivePreview();
            return;
        }

        // Both file kinds are offered in either mode; only the title depends on whether the target
        // is a library or this device's profile.
        OpenFileDialog dialog = new()
        {
            Title = placement.Outcome == LedProfileImportPlacementOutcome.Library
                ? "Import Lighting Library Item"
                : $"Import Lighting Profile for {DeviceAdapter.DisplayName}",
            Filter = "Lighting Library (*.zip)|*.zip|Lighting Profile (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false,
        };

        try
        {
            if (dialog.ShowDialog() != true)
            {
                ResumeLivePreview();
                return;
            }
        }
        catch (Exception ex) when (ex is COMException or Win32Exception)
        {
            ResumeLivePreview();
            PersistenceErrorMessage = $"Could not open the import dialog.\n{ex.Message}";
            PersistenceRecoveryPath = null;
            HasPersistenceIssue = true;
            return;
        }

        try
        {
            if (placement.Outcome == LedProfileImportPlacementOutcome.Library)
            {
                LedPackageImportResult result = LibraryActions.ImportZip(dialog.FileName, placement.LibraryName!);
                // Palette packages take their own path; the finally block still resumes the
                // preview after the early return.
                if (result.Kind == LedPackageKind.Palette)
                {
                    ApplyPalettePackageImport(result);
                    return;
                }

                // An empty library name skips the reload; any other name reloads the initial
                // profile so the page reflects the newly imported library.
                if (placement.LibraryName!.Length != 0)
                {
                    LoadProfile(ResolveInitialProfile());
                }
                _catalogRefreshRequest.RequestRefresh();

                // A package can carry a preferred profile id; when it does, it becomes the
                // device's selected profile and the settings are saved.
                if (_deviceSettings is not null && result.Preference.HasValue)
                {
                    _deviceSettings.SelectedLedProfileId = result.Preference.Value;
                    PersistDeviceSettings(_deviceSettings);
                }
                return;
            }

            // A false result or a null profile both count as failure and are reported without an
            // exception.
            if (!CatalogService.TryImportProfile(dialog.FileName, out LedProfile? importedProfile)
                || importedProfile is null)
            {
                PersistenceErrorMessage = "Profile import failed";
                PersistenceRecoveryPath = null;
                HasPersistenceIssue = true;
                return;
            }

            PersistenceErrorMessage = null;
            PersistenceRecoveryPath = null;
            HasPersistenceIssue = false;
            LoadProfile(importedProfile);
            _catalogRefreshRequest.RequestRefresh();
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or InvalidDataException
            or JsonException)
        {
            HandlePersistenceFailure("Profile import failed", ex);
        }
        finally
        {
            ResumeLivePreview();
        }
    }

    [RelayCommand(CanExecute = nameof(CanImportSimHubProfiles))]
    private async Task ImportSimHubProfilesAsync()
    {
        // The comparison with true treats a missing host, where the null-conditional yields null,
        // the same as a host that cannot import this format.
        if (_libraryImportHost?.CanImport(LedLibraryProductKeys.SimHub) != true) return;

        OpenFileDialog dialog = new()
        {
            Title = "Import Lighting Library from SimHub (.zip)",
            Filter = "SimHub Lighting Library (*.zip)|*.zip",
            CheckFileExists = true,
            Multiselect = false,
        };

        try
        {
            if (dialog.ShowDialog() != true) return;
        }
        catch (Exception ex) when (ex is COMException or Win32Exception)
        {
            PersistenceErrorMessage = $"Could not open the import dialog.\n{ex.Message}";
            PersistenceRecoveryPath = null;
            HasPersistenceIssue = true;
            return;
        }

        // This command does not pause the live preview; the chosen file is handed straight to the
        // library import path.
        await EmitIntentionalLibraryImportAsync(LedLibraryProductKeys.SimHub, dialog.FileName);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task ExportProfileAsync()
    {
        // The property pattern also requires the export-target chooser delegate to be non-null
        // before anything is built.
        if (LibraryActions is null
            || _confirmations is not { ChooseProfileExportTargetsAsync: not null })
        {
            return;
        }

        IReadOnlyList<LedProfileExportCandidate> candidates = BuildLibraryProfileExportCandidates();
        // With no candidates there is nothing to offer, so no dialog is shown.
        if (candidates.Count == 0)
        {
            return;
        }

        LedProfileExportChoice export;
        // A failure inside the chooser ends the command without reporting any issue.
        try
        {
            export = await _confirmations.ChooseProfileExportTargetsAsync!(candidates);
        }
        catch
        {
            return;
        }

        if (export.Outcome != LedProfileExportOutcome.Selected)
        {
            return;
        }

        // A null result means the folder browser was cancelled.
        string? destinationDirectory = BrowseForExportDirectory("Export to Lighting Library");
        if (destinationDirectory is null)
        {
            return;
        }

        try
        {
            // The export is limited to this page's single product key and to the ids picked in the
            // chooser.
            LibraryActions.BulkExportZips(
                [LedProductCatalog.ProductKey],
                export.SelectedIds,
                destinationDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PersistenceErrorMessage = $"Export failed: {ex.Message}";
            PersistenceRecoveryPath = null;
            HasPersistenceIssue = true;
            return;
        }

        PersistenceErrorMessage = null;
        PersistenceRecoveryPath = null;
        HasPersistenceIssue = false;
    }

    [RelayCommand(CanExecute = nameof(HasLibraryImportHost))]
    private void BulkImport() => _ = BulkImportAsync();

    [RelayCommand(CanExecute = nameof(HasLibraryImportHost))]
    private void BulkExport() => _ = BulkExportAsync();

    [RelayCommand]
    private async Task RefreshCatalogAvailabilityAsync()
    {
        if (_isCleanedUp)
        {
            return;
        }

        CurrentCatalogService? currentService = null;
        try
        {
            // The service is captured in currentService before the first await, so the catch
            // filters and the final check can tell which service this run worked with.
            CurrentCatalogService service = _catalogService ?? CreateCatalogService();
            currentService = service;
            await EnsureCatalogEntitlementsLoadedAsync(service);

            // Cleanup or disposal can happen during the await, so both are checked again before
            // the cards are touched.
            if (_isCleanedUp || service.IsDisposed)
            {
                return;
            }

            // The existing preview service is reused only while this service is still the current
            // one; a newly created service gets null.
            ILedPreviewService? preferredPreviewService = ReferenceEquals(service, _catalogService)
                ? _previewService
                : null;
            RefreshCatalogCardAvailability(service, preferredPreviewService, refreshPreview: true);
        }
        catch (OperationCanceledException) when (_isCleanedUp || currentService?.IsDisposed == true)
        {
        }
        catch (ObjectDisposedException) when (_isCleanedUp || currentService?.IsDisposed == true)
        {
        }

        // When the service is no longer the current one, action states are left alone because they
        // belong to a different service.
        if (ReferenceEquals(currentService, _catalogService))
        {
            RefreshActionStates();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task PublishProfileAsync()
    {
        // Missing dependencies only raise the issue flag; no message is set.
        if (SelectedProfile is null
            || CatalogService is null
            || _confirmations is not { ConfirmAsync: not null, ConfirmPublishAsync: not null })
        {
            HasPersistenceIssue = true;
            return;
        }

        // A true result means the signaling path handled the publish, so the confirmation flow
        // below is skipped.
        bool signalingFlipped = await PublishProfileIfSignaling(
            signalingPreflight: null,
            failurePrefix: "Publish profile failed");
        if (signalingFlipped)
        {
            RefreshActionStates();
            return;
        }

        // Ownership is checked before the dialog and again after it, because the await lets the
        // catalog or profile identity change while the user decides.
        if (!IsCurrentOwnerProfileChange(
            CatalogServiceGeneration,
            identityGeneration: _profileIdentityGeneration,
            fallbackGeneration: _isPersistedProfilePublicationFallback ? _profileCatalogGeneration : null,
            includeSelectionIdentity: false,
            selectedProfile: SelectedProfile))
        {
            await RefreshCatalogAvailabilityAsync();
            RefreshActionStates();
            return;
        }

        (bool confirmed, bool restore) =
            await _confirmations.ConfirmPublishAsync!(SelectedProfile.Name);
        if (!IsCurrentOwnerProfileChange(
            CatalogServiceGeneration,
            identityGeneration: _profileIdentityGeneration,
            fallbackGeneration: _isPersistedProfilePublicationFallback ? _profileCatalogGeneration : null,
            includeSelectionIdentity: false,
            selectedProfile: SelectedProfile))
        {
            await RefreshCatalogAvailabilityAsync();
            RefreshActionStates();
            return;
        }

        if (!confirmed)
        {
            RefreshActionStates();
            return;
        }

        // Source order: the runtime profile, then a fresh library load, then the selected profile
        // itself.
        LedProfile profileToPublish = RuntimeProfile
            ?? _libraryService?.LoadProfile(SelectedProfile.Id)
            ?? SelectedProfile;
        // These four values record whose publish this is; they are compared after writing to
        // decide whether the result may change the current draft.
        int publishCatalogGeneration = CatalogServiceGeneration;
        long publishIdentityGeneration = _profileIdentityGeneration;
        int publishFallbackGeneration = _profileCatalogGeneration;
        bool publishUsingFallbackGeneration = _isPersistedProfilePublicationFallback;
        // With restore, ProductProfiles is at least 1 (0 becomes 1, 3 stays 3) and input views are
        // kept; without it, ProductProfiles is forced to 1 and input views are emptied.
        LedProfile snapshotPersisted = profileToPublish with
        {
            ProductKey = LedProductCatalog.ProductKey,
            ProductProfiles = restore
                ? Math.Max(profileToPublish.ProductProfiles, 1)
                : 1,
            InputViews = restore ? profileToPublish.InputViews : [],
        };

        // Publishing goes on only when TryPublishByMachCeiling accepts the snapshot; otherwise
        // availability and action states are refreshed and the command ends.
        if (!TryPublishByMachCeiling(
            snapshotPersisted,
            $"{DeviceAdapter?.DisplayName ?? "Device"} LED profile",
            "Publish profile failed",
            request => RequestSlowCreativeMachProgression(
                snapshotPersisted,
                $"{DeviceAdapter?.DisplayName ?? "Device"} LED profile",
                request)))
        {
            await RefreshCatalogAvailabilityAsync();
            RefreshActionStates();
            return;
        }

        if (CatalogService!.PublishProfileAsCommunity(snapshotPersisted, out string? communityPath))
        {
            // Records the published snapshot with the file's write time, or null when no path came
            // back.
            _profilesPersistedByThisViewModel[snapshotPersisted.Id] = new ProfilePersistenceRevision(
                snapshotPersisted,
                communityPath is null ? null : File.GetLastWriteTimeUtc(communityPath));
            if (communityPath is not null)
            {
                // Remove then Watch resets the watch on that path, and the two counters and the
                // fallback flag mark the catalog as changed by this publish.
                _profileFileWatcher.Remove(communityPath);
                _profileFileWatcher.Watch(communityPath);
                _profileCatalogGeneration++;
                CatalogServiceGeneration++;
                _isPersistedProfilePublicationFallback = true;
            }

            if (IsExactCurrentProfilePublisher(
                publishCatalogGeneration,
                publishIdentityGeneration,
                publishFallbackGeneration,
                publishUsingFallbackGeneration))
            {
                // A restoring publish makes the selected profile the new clean baseline and drops
                // the runtime draft; a non-restoring one discards the draft instead.
                if (restore)
                {
                    _cleanSourceJson = GetPersistenceFingerprint(SelectedProfile);
                    _proposalBaseline = null;
                    IsDirty = false;
                    RuntimeProfile = null;
                }
                else
                {
                    DiscardDraftAfterNonRestoringPublish();
                }

                RefreshActionStates();
                return;
            }

            RefreshActionStates();
            return;
        }

        // A failure is reported only when this command still owns the current profile; a stale
        // failure just refreshes action states.
        if (!IsExactCurrentProfilePublisher(
            publishCatalogGeneration,
            publishIdentityGeneration,
            publishFallbackGeneration,
            publishUsingFallbackGeneration))
        {
            RefreshActionStates();
            return;
        }

        HandlePersistenceFailure("Publish profile failed");
        RefreshActionStates();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task ShowProfileFileAsync()
    {
        if (SelectedProfile is null
            || CatalogService is null
            || _navigationRequester is not { ShowProfileFileAsync: not null })
        {
            HasPersistenceIssue = true;
            return;
        }

        // The outer catch covers resolving the path; the inner one covers the shell call, whose
        // errors are shown in an error dialog instead.
        try
        {
            string filePath = CatalogService.GetProfileFilePath(SelectedProfile.Id);
            try
            {
                await _navigationRequester.ShowProfileFileAsync!(filePath);
            }
            catch (Exception ex) when (ex is COMException or Win32Exception or ExternalException or BadFormatException)
            {
                await _confirmations.ConfirmAsync!(
                    "Reveal Profile File failed",
                    $"Could not reveal '{filePath}' in Explorer.\n{ex.GetType().Name}: {ex.Message}",
                    ConfirmationKind.Error,
                    okText: "OK",
                    cancelText: null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or JsonException)
        {
            HandlePersistenceFailure("Reveal Profile File failed", ex);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void CopyProfileId()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        // The copied text includes the selected profile id.
        Clipboard.SetText($"{LedProductCatalog.ProductKey}/{SelectedProfile.Id}");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task DuplicateProfileAsync()
    {
        if (SelectedProfile is null || CatalogService is null || LibraryService is null || DeviceAdapter is null)
        {
            return;
        }

        // The copy is built from the persisted or runtime profile; if neither resolves, the
        // command ends without a message.
        if (!TryResolvePersistedOrRuntimeProfile(out LedProfile sourceProfile, message: null))
        {
            return;
        }

        LedProfile duplicate = CreateDuplicateProfile(sourceProfile);
        // The name is made unique against the profile file names in the active library; with no
        // library actions, null is passed as the set of names.
        string naming = LedProfileActions.UniqueNaming(duplicate.Name,
            LibraryActions?.ProfileFileNamesIn(LibraryActions.ActiveLibraryName));
        LedProfile save = duplicate with
        {
            Name = naming,
            IsLibraryDefault = sourceProfile.IsLibraryDefault,
        };
        // When the name needed no change, the loaded profile is the duplicate as built; otherwise
        // it is the renamed copy that is saved.
        LedProfile clone = naming == duplicate.Name ? duplicate : save;

        try
        {
            // A false save result ends the command with no refresh and no message.
            if (!(CatalogService.TrySaveCustomProfile(
                save,
                DeviceAdapter,
                out _)))
            {
                return;
            }

            _catalogRefreshRequest.RequestRefresh();
            LoadProfile(clone);
            if (_deviceSettings is not null)
            {
                _deviceSettings.SelectedLedProfileId = clone.Id;
                PersistDeviceSettings(_deviceSettings);
            }

            PersistenceErrorMessage = null;
            PersistenceRecoveryPath = null;
            // No write time is known for the copy, so the revision is recorded with null.
            _profilesPersistedByThisViewModel[clone.Id] = new ProfilePersistenceRevision(clone, null);
            HasPersistenceIssue = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or JsonException)
        {
            HandlePersistenceFailure("Duplicate profile failed", ex);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task RenameProfileAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        PendingTextInput input = new(
            title: "Rename profile",
            question: "Type a new profile name",
            initialValue: SelectedProfile.Name,
            actionText: "Rename");
        TextInputResult result = await _textInput.RequestTextInputAsync(input);
        // Cancelling the prompt or returning null text leaves the profile untouched; otherwise the
        // overload taking the new name does the work.
        if (result.IsCancelled || result.Text is null)
        {
            return;
        }

        await RenameProfileAsync(result.Text);
    }

    [RelayCommand]
    private async Task PreviewColorsAsync()
    {
        if (_ledRendering?.Adapter is not null)
        {
            // Any preview profile on the hardware is cleared first, so the device shows the page's
            // colours again.
            await _ledRendering.Adapter.ClearPreviewProfileAsync();
        }

        // A negative index means there is no preferred palette, and the current selection is kept.
        int preferredPaletteIndex = GetPreferredLaunchPaletteIndex();
        if (preferredPaletteIndex >= 0)
        {
            SelectedPaletteIndex = preferredPaletteIndex;
        }

        if (_ledRendering is not null)
        {
            // The preview target is resolved from the device's capabilities before the preview is
            // rendered again.
            _ledRendering.DevicePreviewTarget =
                LedDeviceCapabilities.ResolvePreviewTarget(_ledRendering.Device);
        }
        RefreshLedPreview();
    }

    [RelayCommand]
    private async Task TurnOffLedsAsync()
    {
        if (SelectedProfile is null || _ledRendering?.Adapter is not { } adapter)
        {
            return;
        }

        SelectedInputPreviewMode = InputPreviewMode.Darker;
        UltraLinkEncoderData turnOffData = BuildUltraLinkActiveEncoderData(LedProfile);
        // When the profile drives no encoders, the configured encoders whose cluster range
        // resolves on the current map are blanked instead.
        if (!turnOffData.HasEncoders)
        {
            if (_inputPreview is not null && LedMap is { } ledMap && _deviceSettings is not null)
            {
                List<UltraLinkDrivenEncoder> preservedEncoders = new(DeviceMonitorConfiguration.UltraLinkDrivenEncoders.Length);
                foreach (UltraLinkDrivenEncoder dsf in DeviceMonitorConfiguration.UltraLinkDrivenEncoders)
                {
                    UltraLinkClusterRange? range = DeviceMonitorConfiguration.ResolveUltraLinkClusterRange(ledMap, dsf);
                    if (range.HasValue)
                    {
                        preservedEncoders.Add(dsf);
                    }
                }

                if (preservedEncoders.Count > 0)
                {
                    UltraLinkEncoderData est = new(preservedEncoders.ToArray(), []);
                    await adapter.ApplyActiveUltraLinkEncoderColorsAsync(est, LighterColor.Black);
                    return;
                }
            }
        }
        // Reached when the profile has encoders, or when no configured encoder could be kept; in
        // the latter case the empty encoder data is sent.
        await adapter.ApplyActiveUltraLinkEncoderColorsAsync(turnOffData, LighterColor.Black);
    }

    [RelayCommand]
    private async Task IdentifyLedAsync(string? mapIndexText)
    {
        // Text that does not parse as a number, or a missing profile, adapter or palette, makes
        // the command do nothing.
        if (!int.TryParse(mapIndexText, out int mapIndex)
            || SelectedProfile is null
            || _ledRendering?.Adapter is not { } adapter
            || SelectedPalette is null)
        {
            return;
        }

        UltraLinkEncoderData? encoderData = LedMap is { } ledMap
            ? DeviceMonitorConfiguration.ResolveUltraLinkEncoderForMapIndex(ledMap, mapIndex)
            : null;
        if (encoderData is not null)
        {
            // The index is made relative to the encoder's cluster: a cluster starting at 12 with
            // mapIndex 15 gives 3, clamped at 0; without a resolvable range the map index itself
            // is used.
            int relativeIndex = LedMap is { } lm
                && DeviceMonitorConfiguration.ResolveUltraLinkClusterRange(lm, encoderData.Value.Encoders[0]) is { } clusterRange
                ? Math.Max(0, mapIndex - clusterRange.StartIndex)
                : Math.Max(0, mapIndex);
            await adapter.IdentifyActiveUltraLinkEncoderLedAsync(encoderData.Value, relativeIndex);
            return;
        }

        // LEDs outside any encoder cluster are identified by their map index on the preview.
        await adapter.IdentifyPreviewLedAsync(mapIndex);
    }

    [RelayCommand(CanExecute = nameof(CanRevertProfile))]
    private void Revert()
    {
        if (!CanRevertProfile || SelectedProfile is null)
        {
            return;
        }

        // While the configuration service still has a pending write for this profile, reverting is
        // refused so the write in progress is not undercut.
        if (ReferenceEquals(_libraryActions, configurationService)
            && configurationService.HasPendingPersistenceIntentFor(SelectedProfile.Id))
        {
            PersistenceErrorMessage = DeviceConfigurationService.PersistenceIntentInProgressMessage;
            PersistenceRecoveryPath = null;
            HasPersistenceIssue = true;
            RefreshPersistenceMetadata();
            RefreshActionStates();
            return;
        }

        try
        {
            bool runtimeProfileReloaded = false;
            // The persisted or runtime profile is tried first, then a fresh reload from disk.
            if (TryResolvePersistedOrRuntimeProfile(out LedProfile persistedProfile, message: null)
                || TryReloadPersistedProfile(out persistedProfile, message: null))
            {
                string name = SelectedProfile.Name;
                string? directoryName = SelectedProfile.DirectoryName;
                // The signed identity, name and directory name come from the current selection, so
                // reverting restores content without renaming or moving the profile.
                persistedProfile = LedProfileActions.PreserveSignedIdentity(
                    persistedProfile, SelectedProfile);
                // When the runtime profile can be recomputed, the persisted profile is loaded as
                // is; otherwise the current proposal baseline is carried over.
                runtimeProfileReloaded = TryRecomputeRuntimeProfile(persistedProfile);
                if (runtimeProfileReloaded)
                {
                    LoadProfile(persistedProfile with
                    {
                        Name = name,
                        DirectoryName = directoryName,
                    });
                }
                else
                {
                    LoadProfile(persistedProfile with
                    {
                        Name = name,
                        DirectoryName = directoryName,
                        ProposalBaselineJson = SelectedProfile.ProposalBaselineJson,
                    });
                }
            }
            else
            {
                // When neither source can be read, the runtime draft is dropped and only the issue
                // flag is raised.
                RuntimeProfile = null;
                HasPersistenceIssue = true;
                RefreshPersistenceMetadata();
                RefreshActionStates();
                return;
            }

            PersistenceErrorMessage = null;
            PersistenceRecoveryPath = null;
            HasPersistenceIssue = false;
            if (_ledRendering is not null)
            {
                // The preview shows the recomputed runtime profile, or nothing when recomputation
                // failed.
                _ledRendering.PreviewProfile = runtimeProfileReloaded ? RuntimeProfile : null;
            }
            ApplyMapFromCatalog();
            ApplyLivePreviewConnectionSettingsChange();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or JsonException)
        {
            HandlePersistenceFailure("Revert profile failed", ex);
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // CanUndo is checked again because Execute can be called directly, without going through
        // CanExecute.
        if (!CanUndo)
        {
            return;
        }

        ApplyHistoryState(ProfileUndo.Undo());
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        // CanRedo is checked again for the same reason, since a direct Execute call skips
        // CanExecute.
        if (!CanRedo)
        {
            return;
        }

        ApplyHistoryState(ProfileUndo.Redo());
    }
}
