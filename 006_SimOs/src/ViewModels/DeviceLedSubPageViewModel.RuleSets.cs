/*
 * Shares and inserts LED rule sets, and runs the profile-management and preview commands of the
 * LED sub-page. To share, ChooseRulesAsync turns the live editor state into ordered candidates and
 * asks which to share, and ShareRulesFromWorkspaceAsync writes the chosen rules to a rule set
 * file. A picked file and an offered package both pass a prepare delegate into InsertRulesAsync.
 * That method may switch to another target profile, then ApplyRuleSetInsert commits the plan as
 * one undoable edit. Origins of offered packages wait in _pendingRuleSetOrigins until
 * StampPendingRuleSetOrigins stamps them onto a profile.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Core.IO;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Logging;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.GameTelemetry;
using SimOs.Models.Data.Commands.Led;
using SimOs.Services;
using SimOs.Services.Sharing;
using SimOs.Resources.Strings;
using MapKind = SimOs.Core.Led.LedMap;

namespace SimOs.ViewModels;

public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Step one of the share flow: builds the exportable candidates from the
    /// current editor state and asks which rules to share. Nothing exportable
    /// is refused before the dialog opens.
    /// </summary>
    private async Task<(LedProfile Profile, RuleSetShareChoice Choice)?>
        ChooseRulesAsync(LedProfile selected, string? sectionId, RuleSetShareLabels labels)
    {
        // Rebuilding from editor state puts unsaved edits into the candidates; the same profile is
        // returned with the choice, so the export matches the list the user saw.
        var current = BuildProfileFromCurrentState(selected.Name, selected.Id);

        // Gives each section id a rank by Order and remembers its name; TryAdd keeps the first of
        // any duplicate ids. Example: sections A (Order 5) and B (Order 2) give B→0 and A→1.
        Dictionary<string, int> sectionOrder = new(StringComparer.Ordinal);
        Dictionary<string, string> sectionNames = new(StringComparer.Ordinal);
        // A null Sections collection counts as empty, which leaves every rule ungrouped.
        foreach (var section in (current.Sections ?? Array.Empty<LedRuleSection>()).OrderBy(entry => entry.Order))
            if (sectionOrder.TryAdd(section.Id, sectionOrder.Count))
                sectionNames[section.Id] = section.Name;

        // Rules sort by section rank, and rules with no section or an unknown section id sort last
        // through int.MaxValue; within a rank, higher Priority comes first. Example: ungrouped
        // (priority 50), A (priority 9), B (priority 1) sort as B, A, ungrouped.
        var candidates = current.Rules
            .Where(LedRuleSetShare.IsExportable)
            .OrderBy(rule => rule.SectionId is not null && sectionOrder.TryGetValue(rule.SectionId, out var order)
                ? order
                : int.MaxValue)
            .ThenByDescending(rule => rule.Priority)
            .Select(rule => new RuleSetShareCandidate(
                rule.Id,
                rule.Name,
                rule.SectionId is not null && sectionNames.TryGetValue(rule.SectionId, out var name)
                    ? name
                    : LedWorkspaceStrings.Section_Ungrouped_Name))
            .ToList();

        // Refusing here keeps the dialog from opening with an empty list; null tells the caller to
        // stop without further messages.
        if (candidates.Count == 0)
        {
            ShowSnackbar(
                SharingStrings.Snackbar_LedRulesTitle,
                SharingStrings.Snackbar_NoRulesToShare,
                ControlAppearance.Caution);
            return null;
        }

        // A known section supplies its own name as the suggestion; a null or unknown section id
        // falls back to the default format filled with the profile name.
        string suggestedName = sectionId is not null && sectionNames.TryGetValue(sectionId, out var sectionName)
            ? sectionName
            : string.Format(CultureInfo.CurrentCulture, SharingStrings.RuleSet_DefaultNameFormat, selected.Name);
        // Names longer than 128 characters are cut, so a 200-character section name keeps only its
        // first 128.
        if (suggestedName.Length > 128) suggestedName = suggestedName[..128];
        // Without a section nothing starts checked; with one, exactly the exportable rules of that
        // section do, compared ordinally like the candidate ids.
        HashSet<string> preselected = sectionId is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : current.Rules
                .Where(rule => LedRuleSetShare.IsExportable(rule) && rule.SectionId == sectionId)
                .Select(rule => rule.Id)
                .ToHashSet(StringComparer.Ordinal);

        // The null-forgiving operator depends on the caller; ShareRulesFromWorkspaceAsync checks
        // _ruleSetSharePrompts before calling.
        RuleSetShareChoice? choice = await _ruleSetSharePrompts!
            .ChooseRulesToShareAsync(new RuleSetShareRequest(suggestedName, candidates, preselected)
            {
                Labels = labels
            });
        // A cancelled dialog gives null, so the caller returns without writing anything.
        return choice is null ? null : (current, choice);
    }

    /// <summary>
    /// Toolbar entry point: the current editor state is the destination, so only
    /// the package chooser opens here.
    /// </summary>
    /// <summary>
    /// Shares rules from the selected profile as a rule set file: the driver picks the rules and
    /// the path.
    /// </summary>
    private async Task ShareRulesFromWorkspaceAsync(string? sectionId)
    {
        // The selection is read once, so every later step uses the same profile even if
        // SelectedProfile changes during the awaits.
        LedProfile? selected = SelectedProfile;
        if (_ruleSetSharePrompts == null || _sharePrompts == null || selected == null) return;

        var labels = new RuleSetShareLabels(SharingStrings.Dialog_ShareLedRules_Title, SharingStrings.Dialog_ShareLedRules_Primary);
        // Returns when ChooseRulesAsync gave null, either because no rule was exportable or
        // because the dialog was cancelled.
        if (await ChooseRulesAsync(selected, sectionId, labels) is not { } chosen) return;

        // The set carries the map descriptor of the selected profile's WheelKey along with the
        // chosen rule ids and name.
        LedRuleSet set = LedRuleSetShare.Create(chosen.Profile, chosen.Choice.RuleIds, chosen.Choice.Name, MapDescriptorFor(selected.WheelKey));
        // The suggested file name comes from the name chosen in the dialog and the rule set
        // extension; an empty or whitespace path means the picker was cancelled.
        string? path = _sharePrompts.PickLedProfileExportPath(ShareFileNames.SuggestedExportFileName(set.Name, LedRuleSetShare.Extension));
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            // The package is stamped with the exporter label and the injected clock's UTC time.
            // Only IO and access errors are caught here; any other exception propagates to the
            // caller.
            await SafeFile.WriteAllBytesAtomicAsync(path, LedRuleSetShare.Export(set, ExportedByLabel(), _timeProvider.GetUtcNow()));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Returning after the warning keeps the success snackbar below from also appearing.
            _logger?.LogWarning("Failed to export LED rules '{0}' to {1}: {2}", set.Name, path, error.Message);
            ShowSnackbar(SharingStrings.Snackbar_LedRulesTitle, SharingStrings.Snackbar_ExportFailed, ControlAppearance.Danger);
            return;
        }

        ShowSnackbar(SharingStrings.Snackbar_LedRulesTitle, string.Format(SharingStrings.Snackbar_ExportedFormat, set.Name), ControlAppearance.Success);
    }

    private async Task InsertRulesFromPickerAsync()
    {
        // Safe mode is checked before the file picker opens, so no file is chosen for a write that
        // would be refused.
        if (RefuseProfileWriteInSafeMode() || _ruleSetSharePrompts is null) return;
        string? path = _ruleSetSharePrompts.PickRuleSetImportFile();
        if (string.IsNullOrWhiteSpace(path)) return;
        await InsertRulesFromFileAsync(path);
    }

    /// <summary>
    /// offer: null marks the insert as file-based, so ApplyRuleSetInsert records no pending origin;
    /// the context argument is built inside InsertRulesAsync.
    /// </summary>
    private Task InsertRulesFromFileAsync(string path) =>
        InsertRulesAsync(context => _ledRuleSetImportService!.PrepareInsertAsync(path, context, CancellationToken.None), offer: null);

    /// <summary>
    /// Inserts the rule set currently offered for this device, if there is one.
    /// </summary>
    public async Task InsertOfferedRuleSetAsync()
    {
        // Returns silently while loading or when the import service or route is absent.
        if (IsLoading || _ledRuleSetImportService is null || _ledImportRoute is null)
            return;
        string? deviceId = DeviceViewModel?.DeviceId;
        if (string.IsNullOrEmpty(deviceId))
            return;
        // A null result means nothing is offered for this device, and the method ends without any
        // message.
        LedRuleSetOffer? offer = _ledImportRoute.TakeRuleSet(deviceId);
        if (offer is null)
            return;
        _logger?.LogInformation("Inserting the LED rules offered from {0}", offer.Origin.Source);
        try
        {
            // Failures of the offered insert are only logged: no snackbar is shown, and every
            // exception except OutOfMemoryException stops here.
            await InsertRulesAsync(
                context => _ledRuleSetImportService.PrepareInsertFromBytesAsync(offer.Package, offer.Origin.Source, context, CancellationToken.None),
                offer);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger?.LogWarning("Inserting the offered LED rules failed: {0}", ex.Message);
        }
    }

    private async Task InsertRulesAsync(
        Func<LedRuleSetInsertContext, Task<LedRuleSetInsertRequest?>> prepare,
        LedRuleSetOffer? offer)
    {
        // Safe mode is checked here as well, because the offered-rule path reaches this method
        // without that check.
        if (RefuseProfileWriteInSafeMode() || _ledRuleSetImportService is null) return;

        LedProfile? currentProfile = SelectedProfile;
        string? mapKey = LedMapKey;
        // A profile and a map key are both required; the map key is kept to detect a map change
        // across the later confirmation await.
        if (currentProfile is null || mapKey is null)
        {
            ShowSnackbar(
                SharingStrings.Snackbar_LedRulesTitle,
                SharingStrings.Snackbar_InsertNeedsProfile,
                ControlAppearance.Caution);
            return;
        }

        // The target descriptor comes from the editor's current map key, not from the rule set,
        // and it goes to the import service inside the context.
        LedMapDescriptor target = MapDescriptorFor(mapKey);

        // Every listed profile is offered as a target, and the current profile's id is passed as
        // the default choice.
        List<RuleSetInsertTarget> suggestions = new();
        suggestions.AddRange(AvailableProfiles.Select(profile =>
            new RuleSetInsertTarget(profile.Id, profile.Name)));
        var context = new LedRuleSetInsertContext(target, suggestions, currentProfile.Id);

        // prepare may open its own UI; a null request means it was cancelled or refused, and
        // nothing changes.
        LedRuleSetInsertRequest? request = await prepare(context);
        if (request is null) return;

        // For another target, a trial insert against that profile's listed copy runs before
        // leaving the editor, so an exceeded cap is reported while the user is still on the
        // current profile.
        if (request.TargetProfileId != SelectedProfile?.Id)
        {
            int index = IndexOfProfile(request.TargetProfileId);
            if (index < 0)
            {
                ReportInsertProfileGone(request.TargetProfileId);
                return;
            }
            LedProfile others = AvailableProfiles[index];
            LedRuleSetInsertResult othersResult = LedRuleSetInsert.Insert(others, request.Plan);
            // A null Profile in the result signals that a complexity cap would be exceeded.
            if (othersResult is { Profile: null })
            {
                ShowInsertTooComplex(others.Name, othersResult.TooComplexDetail);
                return;
            }
            if (!await ConfirmLeaveAsync()) return;
            // The list may have changed during the confirmation await, so the index is looked up
            // again and the map key is compared with the value captured earlier.
            index = IndexOfProfile(request.TargetProfileId);
            if (index < 0 || LedMapKey != mapKey)
            {
                ReportInsertProfileGone(request.TargetProfileId);
                return;
            }
            // Switching the selection loads the target into the editor, so ApplyRuleSetInsert then
            // works on that profile's state.
            SelectedProfile = AvailableProfiles[index];
        }

        // The plan is applied to whatever SelectedProfile is now, which is the original profile
        // when the ids already matched.
        ApplyRuleSetInsert(request.Plan, offer);
    }

    /// <summary>
    /// Replaces the editor state with a profile changed outside the editors. The snapshot is
    /// pushed before the editor state is replaced, so undo returns to <paramref name="before"/>;
    /// the change marks the profile dirty and goes through the same live-override, preview and
    /// autosave steps as a manual edit.
    /// </summary>
    private void ApplyProfileEdit(LedProfile before, LedProfile after)
    {
        // The snapshot is pushed before the restore; reversing the two would make undo return to
        // the edited state.
        _undoService.PushSnapshot(before, CaptureEditorContext());
        RestoreProfileState(after, editorContext: null);
        HasUnsavedChanges = true;
        NotifyUndoRedoChanged();
        PublishLiveProfileOverride();
        ScheduleLivePreview();
        ScheduleAutoSave();
    }

    /// <summary>
    /// The chosen target profile is no longer listed: log it and tell the user.
    /// </summary>
    private void ReportInsertProfileGone(Guid profileId)
    {
        _logger?.LogWarning(
            "Dropped an LED rule insert: the chosen profile {0} is no longer listed",
            profileId);
        ShowSnackbar(
            SharingStrings.Snackbar_LedRulesTitle,
            SharingStrings.Snackbar_InsertProfileGone,
            ControlAppearance.Caution);
    }

    /// <summary>
    /// Commits a validated plan into the current editor context. The plan is
    /// applied to a fresh copy of the editor state; success is announced only
    /// after the edit really landed.
    /// </summary>
    private void ApplyRuleSetInsert(LedRuleSetInsertPlan plan, LedRuleSetOffer? offer)
    {
        LedProfile? current = SelectedProfile;
        if (current is null) return;

        // The fresh copy includes unsaved edits and also becomes the undo snapshot, so the insert
        // is checked again against the real editor state.
        LedProfile profile = BuildProfileFromCurrentState(current.Name, current.Id);
        LedRuleSetInsertResult result = LedRuleSetInsert.Insert(profile, plan);
        if (result.Profile is not { } inserted)
        {
            ShowInsertTooComplex(current.Name, result.TooComplexDetail);
            return;
        }

        // Only offered packages record an origin; file inserts skip this block.
        if (offer is not null)
        {
            HashSet<string> existing = new();
            foreach (string id in profile.Rules.Select(static rule => rule.Id))
                existing.Add(id);
            // Added ids are those present after the insert but not before. Example: before {a, b},
            // after {a, b, c, d} gives [c, d].
            List<string> added = inserted.Rules
                .Select(static rule => rule.Id)
                .Where(id => !existing.Contains(id))
                .ToList();
            // The origin is recorded but not stamped yet; it stores the profile id, the SHA-256
            // hex of the package bytes, the insert time and the added rule ids.
            _pendingRuleSetOrigins.Add(new PendingRuleSetOrigin(
                current.Id,
                offer.Origin,
                SimOs.Content.Sharing.ContentHashes.Sha256Hex(offer.Package),
                _timeProvider.GetUtcNow(),
                added));
        }

        // The snackbar comes after the edit is applied, so success is announced only once the
        // editor holds the inserted profile.
        ApplyProfileEdit(profile, inserted);

        _logger?.LogInformation("Inserted {0} LED rules into '{1}'", result.InsertedRules, current.Name);
        ShowSnackbar(
            SharingStrings.Snackbar_LedRulesTitle,
            string.Format(
                CultureInfo.CurrentCulture,
                result.InsertedRules == 1
                    ? SharingStrings.Snackbar_RulesInsertedFormat_One
                    : SharingStrings.Snackbar_RulesInsertedFormat,
                result.InsertedRules,
                current.Name),
            ControlAppearance.Success);
    }

    /// <summary>
    /// Stamps each pending origin whose profile id matches and at least one of whose added rules is
    /// still in the profile. Entries whose rules were all deleted are skipped, and several matches
    /// stamp in list order. The pending list itself is left unchanged.
    /// </summary>
    private LedProfile StampPendingRuleSetOrigins(LedProfile profile)
    {
        HashSet<string> ruleIds = new();
        foreach (string id in profile.Rules.Select(static rule => rule.Id))
            ruleIds.Add(id);
        foreach (var pending in _pendingRuleSetOrigins)
        {
            if (pending.ProfileId == profile.Id && pending.RuleIds.Any(ruleIds.Contains))
                profile = LedOrigins.StampRuleSet(
                    profile, pending.Origin, pending.PackageSha256, pending.InsertedAt);
        }
        return profile;
    }

    private void ShowInsertTooComplex(string profileName, string? detail)
    {
        // detail names the exceeded cap; a null detail is simply written into the log.
        _logger?.LogInformation(
            "Refused inserting LED rules into '{0}': the {1} cap would be exceeded",
            profileName, detail);
        ShowSnackbar(
            SharingStrings.Snackbar_LedRulesTitle,
            SharingStrings.Snackbar_InsertTooComplex,
            ControlAppearance.Danger);
    }

    #region Profile Management Commands

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task ShowProfileFileAsync()
    {
        // Both a selected profile and a folder opener are required, and an unknown file path
        // leaves the folder closed.
        if (SelectedProfile is null || _folderOpener is null) return;
        string? path = await _profileManager.GetProfileFilePathAsync(SelectedProfile.Id);
        if (path is not null) _folderOpener.ShowFileInFolder(path);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void CopyProfileId()
    {
        // Clipboard failures surface as COMException and are only logged, so the command never
        // fails visibly.
        if (SelectedProfileShortId is not { } slug) return;
        try
        {
            _copyText(slug);
        }
        catch (COMException ex)
        {
            _logger?.LogWarning("Failed to copy the LED profile id {0} to the clipboard: {1}", slug, ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task DuplicateProfileAsync()
    {
        // ConfirmLeaveAsync runs first because the duplicate becomes the selected profile.
        if (SelectedProfile == null || !await ConfirmLeaveAsync()) return;

        // The name gets a fixed suffix; this method does not check it for uniqueness.
        string newName = SelectedProfile.Name + " (copy)";

        // A serializer round trip gives a separate object graph copied from the stored profile;
        // the copy then gets a new time-ordered version 7 id and the new name.
        var json = JsonSerializer.Serialize(ResolveStoredProfile(SelectedProfile), LedProfileSerializerOptions.Default);
        var duplicatedProfile = JsonSerializer.Deserialize<LedProfile>(json, LedProfileSerializerOptions.Default)!
            with { Id = Guid.CreateVersion7(), Name = newName };

        // The duplicate is listed and selected only after the save succeeds; a refused save only
        // sets the status message.
        var saveResult = await _profileManager.SaveProfileWithResultAsync(duplicatedProfile, null);
        if (!saveResult.Saved)
        {
            StatusMessage = SaveRefusedMessage(saveResult);
            return;
        }
        AvailableProfiles.Add(duplicatedProfile);
        SelectedProfile = duplicatedProfile;

        ShowSnackbar(
            DeviceLedStrings.Snackbar_LedProfileTitle,
            string.Format(DeviceLedStrings.Snackbar_ProfileDuplicated, newName),
            ControlAppearance.Success);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task RenameProfileAsync()
    {
        if (SelectedProfile == null || !await ConfirmLeaveAsync()) return;

        // The name is trimmed, so a whitespace-only entry is refused as empty.
        var newName = NewProfileName?.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            ShowSnackbar(
                DeviceLedStrings.Snackbar_LedProfileTitle,
                DeviceLedStrings.Snackbar_RenameNeedsName,
                ControlAppearance.Caution);
            return;
        }

        var currentName = SelectedProfile.Name;
        var existingId = SelectedProfile.Id;
        // Ordinal comparison means an unchanged name only clears the input, while a change in
        // letter case counts as a rename.
        if (string.Equals(currentName, newName, StringComparison.Ordinal))
        {
            NewProfileName = string.Empty;
            return;
        }

        // Carry the working copy's own stored profile and change only the Name,
        // so its rules and effects survive the rename.
        LedProfile renamedProfile = ResolveStoredProfile(SelectedProfile) with { Name = newName };

        var saveResult = await _profileManager.SaveProfileWithResultAsync(renamedProfile, null);
        // A null result, a failed save, or a save under a different id all count as refused, and
        // the list is not touched.
        if (saveResult is null || !saveResult.Saved || saveResult.ProfileId != existingId)
        {
            StatusMessage = SaveRefusedMessage(saveResult);
            return;
        }

        // Replace entry in place so the Id-based ComboBox binding stays valid.
        for (int i = 0; i < AvailableProfiles.Count; i++)
        {
            if (AvailableProfiles[i].Id == existingId)
            {
                AvailableProfiles[i] = renamedProfile;
                break;
            }
        }
        // Selection is reassigned after the list entry is replaced, so it points at the renamed
        // instance.
        SelectedProfile = renamedProfile;
        NewProfileName = string.Empty;

        ShowSnackbar(
            DeviceLedStrings.Snackbar_LedProfileTitle,
            string.Format(DeviceLedStrings.Snackbar_ProfileRenamed, newName),
            ControlAppearance.Info);
    }

    #endregion

    #region Preview / Testing Commands

    /// <summary>
    /// Sends the current preview frame to the device. The colors are cloned
    /// first, so later edits cannot change the bytes that are sent.
    /// </summary>
    [RelayCommand]
    public async Task PreviewColorsAsync()
    {
        // Preview runs only when enabled, not suspended, connected, mapped and with a profile
        // selected.
        if (!IsLivePreviewEnabled ||
            _isSuspendedForReadOnlyNavigation ||
            DeviceAdapter is not { IsConnected: true } ||
            !LedMap.HasValue ||
            SelectedProfile == null)
            return;

        // Manual preview must sit behind the same master switch as the
        // telemetry-driven path; overriding it here would revive devices the
        // user just turned off.
        if (_telemetryDispatcher is { PresentersEnabled: false }) return;

        // The map, the adapter and its connection generation are captured together, so a reconnect
        // or map change during the await can be detected.
        MapKind map = LedMap.Value;
        LedProfile inProgress = WithUltraLinkOverlay(
            BuildProfileFromCurrentState(SelectedProfile.Name, SelectedProfile.Id));
        UsbDeviceAdapterBase adapter = DeviceAdapter;
        int connectionGeneration = adapter.ConnectionGeneration;
        // A live owner exists only when this view model's live output adapter is the same adapter;
        // otherwise null makes the guard below return.
        object? liveOwner = ReferenceEquals(_liveOutputAdapter, adapter)
            ? _liveOutputOwner
            : null;
        LedPreviewContext? previewContext = CreatePreviewContext(inProgress, map);
        // Sending needs a preview context, a map that matches the device, and confirmed
        // live-profile ownership for the captured connection generation.
        if (previewContext is null ||
            !IsCurrentMapForDevice(adapter, map, inProgress) ||
            liveOwner is null ||
            !adapter.IsCurrentLiveLedProfileOwner(liveOwner, connectionGeneration))
            return;

        // Capture and preflight one presenter cycle.
        (LedPreviewFrameSnapshot? screenFrame, long publicationVersion) =
            _previewService.CaptureCurrentSnapshot(); // NO-AWAIT-OK
        // A frame that doesn't match the context, or an active input override, ends the preview
        // without sending.
        if (screenFrame is null || !screenFrame.IsCurrentFor(previewContext) ||
            _previewService.HasInputOverride)
            return;
        // The colors are copied so later frames cannot change the array being sent.
        RgbColor[] manualSnapshot = screenFrame.Colors.ToArray();

        // The cycle still counts as current when its publication is current, or when an input
        // override is active and that override's publication is current.
        bool IsStillCurrentPreviewCycle() =>
            _previewService.IsCurrentPublication(publicationVersion) ||
            (_previewService.HasInputOverride &&
             _previewService.IsCurrentInputOverridePublication(publicationVersion));

        // NO-AWAIT-OK: re-query same-map, same-owner-value current status.
        if (!IsStillCurrentPreviewCycle())
            return;

        // The check function and the generation go along, so the send can test again before
        // writing.
        await SendManualLedDataAsync(
            adapter,
            manualSnapshot,
            IsStillCurrentPreviewCycle,
            connectionGeneration);
    }

    [RelayCommand]
    private async Task TurnOffLedsAsync()
    {
        if (DeviceAdapter is not { IsConnected: true } || !LedMap.HasValue)
        {
            StatusMessage = DeviceLedStrings.Status_DeviceNotConnected;
            return;
        }
        // A deliberate off must not depend on the preview toggle, but it is
        // still an off: refuse while the master switch is down rather than
        // drawing while every accessory is off.
        if (_telemetryDispatcher is { PresentersEnabled: false })
        {
            StatusMessage = DeviceLedStrings.Status_TelemetryOffWritesBlocked;
            return;
        }
        // A new array sized to ProfileLedCount leaves every entry at RgbColor's default value.
        RgbColor[] all = new RgbColor[LedMap.Value.ProfileLedCount];
        await SendManualLedDataAsync(DeviceAdapter, all);
        // The status is set only after the send completes without throwing.
        StatusMessage = DeviceLedStrings.Status_LedsTurnedOff;
    }
    #endregion
}
