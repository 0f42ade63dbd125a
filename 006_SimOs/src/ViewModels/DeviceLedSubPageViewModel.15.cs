/*
 * Manages LED profiles on a device page: confirming a leave when there are unsaved edits, creating
 * a new profile, and loading the profile list for the current LED map key. ConfirmLeaveAsync
 * offers save, discard or keep-editing choices. After the dialog closes it checks that the page
 * still shows the same profile, device and map. CreateNewProfileAsync calls it before saving a new
 * profile. LoadProfilesAsync rebuilds AvailableProfiles and may add and persist a default profile.
 * It then chooses a selection from device settings, the adapter or profile ordering, persists that
 * choice where needed and loads its colors.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SimOs.Content.Led.Maps;
using SimOs.Content.Led.Sharing;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Rules;
using SimOs.Core.Logging;
using SimOs.Core.Visualizer.Models;
using SimOs.Content.Led;
using SimOs.Services;
using SimOs.Services.Sharing;
using SimOs.BrabeTec;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Returns true only when nothing is unsaved, the save succeeded, or a discard reset the draft.
    /// A cancel, a changed page, a pending save or a failed recovery discard all return false.
    /// </summary>
    private async Task<bool> ConfirmLeaveAsync()
    {
        if (!HasUnsavedChanges || SelectedProfile == null)
            return true;
        // With unsaved edits and no dialog service, leaving is refused rather than dropping the
        // edits without asking.
        if (_confirmationDialogService == null)
            return false;

        // These values are captured before the await, so the check after the dialog can tell
        // whether anything changed meanwhile.
        var profileId = SelectedProfile.Id;
        var profile = SelectedProfile;
        object? deviceViewModel = DeviceViewModel;
        var deviceAdapter = DeviceAdapter;
        var ledMapKey = LedMapKey;
        var draftRevision = _draftRevision;
        var saveGeneration = _saveGeneration;

        SaveChangesChoice choice;
        // When profiles cannot be written, only discard or keep editing is offered, and the yes/no
        // answer is mapped onto the same choice values.
        if (CanWriteProfiles)
        {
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

        // A draft edit made while the dialog was open is tolerated only for Save, which writes the
        // current draft. Whether leaving proceeds then depends on that save's result.
        if (choice == SaveChangesChoice.Save)
            return await SaveCurrentProfileAsync();
        if (choice != SaveChangesChoice.Discard)
            return false;

        // While any counted profile save is still active, discarding is refused and a pending-save
        // status is shown.
        if (Volatile.Read(ref _activeProfileSaves) != 0)
        {
            StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileSavePending;
            return false;
        }

        // The stored copy is resolved before recovery data is dropped. If dropping fails, no state
        // is reset.
        var storedProfile = TryResolveStoredProfile(SelectedProfile);
        if (!DiscardRecovery())
            return false;
        // Incrementing the generation makes any other confirmation still waiting on its dialog see
        // a changed snapshot and return false.
        _saveGeneration++;
        // With a stored copy, the colors reload from it and the live override is published again.
        // Otherwise the profile is only marked clean and the draft revision is advanced.
        if (storedProfile != null)
        {
            LoadColorsFromProfile(storedProfile);
            PublishLiveProfileOverride();
        }
        else
        {
            HasUnsavedChanges = false;
            _draftRevision++;
        }
        return true;
    }

    private async Task CreateNewProfileAsync()
    {
        // A name, a map key and a map are all required. Unsaved work on the current profile must
        // be settled before a new one is created.
        if (string.IsNullOrWhiteSpace(NewProfileName) || LedMapKey == null)
            return;
        if (LedMap == null)
            return;
        if (!await ConfirmLeaveAsync())
            return;

        // Uses the default builder when present, or else an empty profile. Id, name and author are
        // then overwritten, so builder values never carry over.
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
            saveResult = await _profileManager!.SaveProfileWithResultAsync(newProfile);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to create LED profile '{0}': {1}", newProfile.Name, ex.Message);
            StatusMessage = Resources.Strings.DeviceLedStrings.Status_ProfileSaveFailed;
            return;
        }

        // The creation counts only if the result confirms a save under the same id. A null or
        // mismatched result is reported as refused.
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
        // Cleared only after the snackbar text has used it.
        NewProfileName = string.Empty;
    }

    private async Task LoadProfilesAsync()
    {
        // Captured once so the whole list comes from a single key.
        var ledMapKey = LedMapKey;
        if (ledMapKey == null)
            return;
        AvailableProfiles.Clear();
        foreach (var profile in _ledProfileSelector.ListProfiles(ledMapKey))
            AvailableProfiles.Add(profile);

        // If still empty, try to create a default profile
        if (AvailableProfiles.Count == 0)
        {
            // If no profiles exist, a created default is set on the adapter and in settings, then
            // saved, and the adapter is refreshed.
            var defaultProfile = TryAddDefaultProfile();
            if (defaultProfile != null)
            {
                if (DeviceAdapter != null)
                    DeviceAdapter.SelectedLedProfileId = defaultProfile.Id;
                if (_deviceSettings != null)
                {
                    var createdProfileId = defaultProfile.Id;
                    await PersistSettingAsync(settings => settings.SelectedLedProfileId = createdProfileId);
                }
                await _profileManager!.SaveProfileAsync(defaultProfile);
                DeviceAdapter?.RefreshLedProfile();
            }
        }

        // The settings id wins. The adapter's id is used only when settings has none and the
        // selection was not cleared. For example, with no settings id, cleared false and adapter
        // id X, X is chosen.
        var selectionCleared = _deviceSettings?.LedProfileSelectionCleared == true;
        var selectedId = _deviceSettings?.SelectedLedProfileId
            ?? (!selectionCleared ? DeviceAdapter?.SelectedLedProfileId : null);
        LedProfile? selectedProfile = null;
        if (selectedId != null)
            selectedProfile = AvailableProfiles.FirstOrDefault(p => p.Id == selectedId);

        // Copies the adapter's id into settings when settings has none, so later loads read it
        // from settings.
        if (_deviceSettings != null && _deviceSettings.SelectedLedProfileId == null && !selectionCleared &&
            DeviceAdapter?.SelectedLedProfileId != null)
        {
            var adapterProfileId = DeviceAdapter?.SelectedLedProfileId;
            await PersistSettingAsync(settings => settings.SelectedLedProfileId = adapterProfileId);
        }

        // Falls back to the first profile by ProfileOrdering.Comparer. If the user cleared the
        // selection, nothing is selected.
        if (selectedProfile == null && !selectionCleared && AvailableProfiles.Count > 0)
        {
            selectedProfile = AvailableProfiles.Order(ProfileOrdering.Comparer).First();
            if (DeviceAdapter != null)
                DeviceAdapter.SelectedLedProfileId = selectedProfile.Id;
            if (_deviceSettings != null)
            {
                var firstProfileId = selectedProfile.Id;
                await PersistSettingAsync(settings => settings.SelectedLedProfileId = firstProfileId);
            }
        }
        if (selectedProfile != null)
        {
            SelectedProfile = selectedProfile;
            LoadColorsFromProfile(selectedProfile);
        }
    }
}
