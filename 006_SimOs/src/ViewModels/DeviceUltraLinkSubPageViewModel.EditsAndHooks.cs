/*
 * Stages, saves and reverts the UltraLink sub-page's edits, and reacts to its observable
 * properties changing. Master on/off requests open a confirmation notice; confirming sets
 * MasterEnabled, whose change hook marks an edit, and then runs the full save. The save writes
 * staged kinds in a fixed order (link, names, numbering policy with button pairs, configuration,
 * bite trim), and revert undoes each kind. Shared flags such as _allocationPolicyEditPending,
 * _dirtyNameEncoders and _buttonPairEditPending record what is staged. The _syncing, _powerSyncing
 * and _revertingAllocationPolicy flags keep programmatic assignments from being counted as user
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

/// <summary>
/// UltraLink detail sub-page.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
{
    #region Motor writes

    /// <summary>
    /// A null encoder is ignored; this only clears IsEnabled locally and writes nothing to the
    /// wheel.
    /// </summary>
    [RelayCommand]
    private void TurnOffEncoder(UltraLinkEncoderViewModel? encoder)
    {
        if (encoder is not null)
        {
            encoder.IsEnabled = false;
        }
    }

    #endregion

    #region Master power

    /// <summary>
    /// Switching the master on or off opens a confirmation notice; confirming applies the
    /// switch and saves to the wheel.
    /// </summary>
    [RelayCommand]
    private void RequestTurnOn() => RequestMasterSwitch(turnOn: true);

    [RelayCommand]
    private void RequestTurnOff() => RequestMasterSwitch(turnOn: false);

    /// <summary>
    /// Closing the notice leaves MasterEnabled untouched, so nothing is staged or saved.
    /// </summary>
    [RelayCommand]
    private void CancelMasterSwitch() => IsMasterNoticeOpen = false;

    [RelayCommand]
    private async Task ConfirmMasterSwitchAsync()
    {
        // Without the open notice there is no pending choice, so a second confirm does nothing.
        if (!IsMasterNoticeOpen)
        {
            return;
        }

        IsMasterNoticeOpen = false;
        // This assignment runs OnMasterEnabledChanged, which marks the master edit pending and
        // seeds encoders when turning on, before the save below reads HasPendingChanges.
        MasterEnabled = MasterNoticeTurnsOn;
        await SaveToWheelAsync();
    }

    private void RequestMasterSwitch(bool turnOn)
    {
        // Raised first so bound controls re-read the still-unchanged value until the user
        // confirms.
        OnPropertyChanged(nameof(MasterEnabled));
        // No notice opens when the requested state is already current or a notice is already
        // showing.
        if (turnOn == MasterEnabled || IsMasterNoticeOpen)
        {
            return;
        }

        // The notice texts depend on MasterNoticeTurnsOn, so it is set and they are refreshed
        // before the notice opens.
        MasterNoticeTurnsOn = turnOn;
        OnPropertyChanged(nameof(MasterNoticeSummary));
        OnPropertyChanged(nameof(ShowsMasterNoticeSummary));
        OnPropertyChanged(nameof(ShowsMasterNoticePendingEdits));
        OnPropertyChanged(nameof(MasterNoticePendingEdits));
        IsMasterNoticeOpen = true;
    }

    #endregion

    #region Staged edits

    [RelayCommand(CanExecute = nameof(CanSaveToWheel))]
    private async Task SaveToWheelAsync()
    {
        // When the shared budget blocks a save, nothing is written and every staged edit stays
        // pending.
        if (BlockedBySharedBudget("save", frontButtonsWrite: false))
        {
            return;
        }

        // Link first.
        if (HasStagedLink)
        {
            await SaveLinkCommand.ExecuteAsync(null);
        }

        // Names next.
        if (_dirtyNameEncoders.Count > 0)
        {
            await SaveNamesAsync();
        }

        // Staged mode moves leave staging here, so a later revert no longer restores them.
        _stagedModeMoves.Clear();

        // The numbering policy and button pair edits are saved together.
        if (_allocationPolicyEditPending || HasButtonPairEdit)
        {
            await SaveAllocationPolicyAsync();
        }

        // The configuration save comes after everything above has landed.
        if (HasPendingChanges)
        {
            // Runs only if earlier steps left configuration changes pending, so the configuration
            // write follows link, name and numbering writes.
            await ApplyConfigCommand.ExecuteAsync(null);
        }

        // Bite trim is only sent while the wheel is not reconnecting.
        if (HasStagedBiteTrim && !IsReconnecting)
        {
            await SaveBiteTrimAsync();
        }

        // Whatever is still pending stays pending and visibly unsaved.
        NotifyStagedEditsChanged();
    }

    [RelayCommand]
    private async Task RevertStagedEditsAsync()
    {
        // Configuration edits are discarded first; names are then reloaded from settings only if
        // any were edited.
        DiscardChanges();
        if (_dirtyNameEncoders.Count > 0)
        {
            LoadNamesFromSettings();
            _namesDirty = false;
            _dirtyNameEncoders.Clear();
        }

        if (_allocationPolicyEditPending && _allocationPolicyBeforeEdit is { } originalPolicy)
        {
            // Suppresses TrackAllocationPolicyEdit so restoring the original does not register a
            // new edit; finally clears the flag even if the setter throws.
            _revertingAllocationPolicy = true;
            try
            {
                SelectedAllocationPolicy = originalPolicy;
            }
            finally
            {
                _revertingAllocationPolicy = false;
            }
        }

        // Cleared even when no original value was recorded, so revert always leaves no numbering
        // or button pair edit pending.
        _allocationPolicyEditPending = false;
        _allocationPolicyBeforeEdit = null;
        _buttonPairEditPending = false;
        RevertStagedModeMoves();

        if (HasStagedLink)
        {
            await CancelLinkCaptureCommand.ExecuteAsync(null);
        }

        NotifyStagedEditsChanged();
    }

    /// <summary>
    /// Saves the numbering policy on vNext hardware; the edit is retired once it applied
    /// without a restart, and at once on any other adapter.
    /// </summary>
    private async Task SaveAllocationPolicyAsync()
    {
        var usb = DeviceAdapter as global::SimOs.Core.Devices.Adapters.SimOsUsbDeviceAdapter;
        // Adapters that are not the USB adapter, or not on the vNext protocol, drop the edit
        // without writing.
        if (usb is null || !usb.UsesVNextProtocol)
        {
            ClearAllocationPolicyEdit();
            return;
        }

        // Clearing first stops an outcome from an earlier apply from retiring this edit.
        ClearApplyOutcome();
        await SaveNumberingToWheelCommand.ExecuteAsync(null);
        // Any other outcome keeps the edit pending and visible as unsaved.
        if (LastApplyOutcome == UltraLinkApplyOutcome.AppliedWithoutRestart)
        {
            ClearAllocationPolicyEdit();
        }
    }

    private void ClearAllocationPolicyEdit()
    {
        _allocationPolicyEditPending = false;
        _allocationPolicyBeforeEdit = null;
        _buttonPairEditPending = false;
        NotifyStagedEditsChanged();
    }

    /// <summary>
    /// Encoders and counts used when the motors are turned on: each enabled encoder at its
    /// mode count, or, when none is enabled, the physical encoders at their mode count or
    /// detent count.
    /// </summary>
    private List<(UltraLinkEncoderViewModel Encoder, int Count)> ProjectEncodersForTurnOn()
    {
        // Counts are clamped to 0..12, e.g. ModeCount 15 gives 12 and -1 gives 0.
        var projected = Encoders
            .Where(encoder => encoder.IsEnabled)
            .Select(encoder => (encoder, Count: Math.Clamp(encoder.ModeCount, 0, 12)))
            .ToList();
        if (projected.Count > 0)
        {
            return projected;
        }

        // With a config, the physical count is capped at the encoder list size; without one, all
        // encoders are used.
        var physicalCount = Config is null ? Encoders.Count : Math.Min(Encoders.Count, (int)Config.PhysicalEncoderCount);
        // E.g. ModeCount 0, DetentCount 20 gives max(0, min(8, 20)) = 8; ModeCount 10, DetentCount
        // 4 gives 10.
        return Encoders
            .Take(physicalCount)
            .Select(encoder => (encoder, Count: Math.Clamp(Math.Max(encoder.ModeCount, Math.Min(8, encoder.DetentCount)), 0, 12)))
            .ToList();
    }

    /// <summary>
    /// Records the very first allocation edit's original value so revert-all can restore it;
    /// the edit stays pending while the selection differs from that value.
    /// </summary>
    private void TrackAllocationPolicyEdit(UltraLinkButtonAllocationPolicyOption? oldValue)
    {
        if (_revertingAllocationPolicy)
        {
            return;
        }

        // Only the first edit records the baseline; later edits keep comparing against it.
        if (!_allocationPolicyEditPending)
        {
            _allocationPolicyBeforeEdit = oldValue;
        }

        // E.g. baseline A, select B: pending; select A again: equal to baseline, so no longer
        // pending, though the baseline stays.
        _allocationPolicyEditPending = !Equals(SelectedAllocationPolicy, _allocationPolicyBeforeEdit);
        NotifyStagedEditsChanged();
    }

    /// <summary>
    /// Name edits travel on the encoder's own change notifications; the edited encoders are
    /// remembered so a name-only save writes exactly what changed.
    /// </summary>
    private void TrackNameEdit(object? sender)
    {
        // When Add reports the index as already recorded, the notification is skipped, so repeated
        // edits to one encoder notify once.
        if (sender is UltraLinkEncoderViewModel encoder && _dirtyNameEncoders.Add(encoder.Index))
        {
            NotifyStagedEditsChanged();
        }
    }

    private void ClearNameEdits()
    {
        // Returning early avoids change notifications when no name edits were tracked.
        if (_dirtyNameEncoders.Count == 0)
        {
            return;
        }

        _dirtyNameEncoders.Clear();
        NotifyStagedEditsChanged();
    }

    private void NotifyStagedEditsChanged()
    {
        // Budget readouts are refreshed before the staged-edit flags that depend on the same
        // state.
        RefreshSharedBudgetReadouts();
        OnPropertyChanged(nameof(HasStagedEdits));
        OnPropertyChanged(nameof(UnsavedChangesText));
        OnPropertyChanged(nameof(ShowsMasterNoticePendingEdits));
        OnPropertyChanged(nameof(MasterNoticePendingEdits));
    }

    #endregion

    #region Settings-grid member links

    /// <summary>
    /// Raises change notifications for the status, budget, advanced-summary and master
    /// notice readouts.
    /// </summary>
    private void NotifyShellStateChanged()
    {
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateSummary));
        OnPropertyChanged(nameof(StatusPillText));
        OnPropertyChanged(nameof(IsStatusLive));
        OnPropertyChanged(nameof(BudgetCaption));
        OnPropertyChanged(nameof(BudgetSegments));
        OnPropertyChanged(nameof(AdvancedSummary));
        NotifyAdvancedChanged();
        OnPropertyChanged(nameof(MasterNoticeSummary));
        OnPropertyChanged(nameof(ShowsMasterNoticeSummary));
    }

    private static string Format(string format, int number)
    {
        // Uses the current UI culture, so numbers follow the user's locale.
        return string.Format(CultureInfo.CurrentCulture, format, number);
    }

    #endregion

    #region Property change hooks

    partial void OnPowerLimitEnabledChanged(bool value)
    {
        // Values written while syncing from the wheel do not mark a power limit edit.
        if (!_powerSyncing)
        {
            _powerLimitEditPending = true;
        }
    }

    partial void OnPowerLimitMilliampsChanged(int value)
    {
        if (!_powerSyncing)
        {
            _powerLimitEditPending = true;
        }
    }

    /// <summary>
    /// Both partial hooks run on each change: this one refreshes the budget and renumbers buttons,
    /// the other tracks the edit using the old value.
    /// </summary>
    partial void OnSelectedAllocationPolicyChanged(UltraLinkButtonAllocationPolicyOption value)
    {
        NotifyBudgetChanged();
        ApplyButtonNumbering(value.Policy);
    }

    partial void OnSelectedAllocationPolicyChanged(UltraLinkButtonAllocationPolicyOption? oldValue, UltraLinkButtonAllocationPolicyOption newValue)
    {
        TrackAllocationPolicyEdit(oldValue);
    }

    partial void OnWheelNumberingChanged(UltraLinkNumbering value)
    {
        OnPropertyChanged(nameof(ShowsWheelNumberingPolicy));
        OnPropertyChanged(nameof(WheelNumberingPolicyText));
        FollowWheelAllocationPolicy(value);
        // Before button numbers have first been applied there is nothing to capture or restore.
        if (!_hasAppliedButtonNumbers)
        {
            return;
        }

        CaptureAppliedButtonNumbers();
        // The wheel's numbers are restored only when no staged edit would be overwritten.
        if (!HasPendingChanges && !_allocationPolicyEditPending && !_buttonPairEditPending)
        {
            RestoreAppliedButtonNumbers();
        }
    }

    partial void OnMasterEnabledChanged(bool value)
    {
        NotifyShellStateChanged();
        // Shell readouts update on every change, but sync-driven changes are not counted as edits.
        if (_syncing)
        {
            return;
        }

        _masterEnabledEditPending = true;
        // Each user change bumps the revision so work tied to an older revision can tell it is
        // stale.
        _editRevision++;
        if (value)
        {
            SeedEncodersForFirstEnable();
        }

        NotifyPendingChangesChanged();
    }

    partial void OnConfigChanged(UltralinkConfig? value)
    {
        // A config that needs no reboot, or any received status, ends the reconnecting state.
        if (value is not null && !value.RebootRequired)
        {
            IsReconnecting = false;
        }

        NotifyBudgetChanged();
        RefreshModeRowStates();
    }

    partial void OnStatusChanged(UltralinkStatus? value)
    {
        if (value is not null)
        {
            IsReconnecting = false;
        }

        NotifyShellStateChanged();
    }

    partial void OnIsReconnectingChanged(bool value)
    {
        NotifyShellStateChanged();
    }

    partial void OnLinkCaptureChanged(UltraLinkCaptureSnapshot? value)
    {
        NotifyStagedEditsChanged();
    }

    partial void OnSelectedLinkEncoderChanged(UltraLinkEncoderViewModel? value)
    {
        // Defaults chosen by code are not counted as a user pick of the link encoder.
        if (!_selectingDefaultLinkEncoder && value is not null)
        {
            _linkEncoderPicked = true;
        }
    }

    partial void OnEditingEncoderChanged(UltraLinkEncoderViewModel? value)
    {
        if (_observedEditEncoder is not null)
        {
            // Unsubscribing keeps the previous encoder's changes from reaching the edit handlers.
            _observedEditEncoder.PropertyChanged -= OnEditEncoderPropertyChanged;
        }

        _observedEditEncoder = value;
        // The mode the wheel reports is captured when editing starts, to compare later mode edits
        // against.
        _editStartMode = value is null ? null : WheelReportedMode(value);
        _editSelectedWheelMode = false;
        if (value is not null)
        {
            value.PropertyChanged += OnEditEncoderPropertyChanged;
            SelectedLinkEncoder = value;
            RefreshBiteTrimFlags(false);
            OpenEditLightingIfAvailable();
        }

        NotifyEditViewChanged();
    }

    #endregion
}
