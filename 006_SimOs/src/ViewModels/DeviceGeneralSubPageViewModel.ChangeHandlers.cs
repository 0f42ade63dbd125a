/*
 * Handles the view model's change notifications: live front button input, edits to front button
 * modes, the extended-button budget that front buttons share with UltraLink, explanations when the
 * wheel refuses a write, and reactions to generated property changes. Edits to a front button's
 * mode or hold steps go through NotifyFrontButtonsChanged into RefreshFrontButtonBudget. That
 * method publishes pending modes to the shared coordinator, builds a combined check and a write
 * check, and stores both for ExplainSharedBudgetRefusal. Budget changes published for the same
 * adapter by other publishers arrive through OnSharedBudgetChanged. Most setting handlers skip
 * writing back to the device while IsSyncingFromDevice is set, so values loaded from the wheel are
 * not sent back to it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public partial class DeviceGeneralSubPageViewModel : ViewModelBase
{
    private static readonly TimeSpan LedAnimationPreviewHold = TimeSpan.FromMilliseconds(3200);

    /// <summary>
    /// Input can arrive off the UI thread, so it is marshalled with a blocking Invoke that
    /// re-enters this method. Each row is checked against both its primary and secondary number, so
    /// one physical button can light flags on several rows.
    /// </summary>
    private void ApplyFrontButtonInput(int number, bool isPressed)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // With no running Application the dispatcher is null, and the loop runs on the calling
        // thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyFrontButtonInput(number, isPressed));
            return;
        }
        foreach (ButtonModeSettingViewModel button in FrontButtons)
        {
            if (button.PhysicalButton == number) button.IsPressed = isPressed;
            if (button.SecondaryButton == number) button.IsSecondaryActive = isPressed;
        }
    }
    private void OnFrontButtonPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Mode and HoldSteps changes reach the summaries and the budget, so IsPressed flips
        // from live input do not recompute the budget.
        if (e.PropertyName is nameof(ButtonModeSettingViewModel.Mode) or nameof(ButtonModeSettingViewModel.HoldSteps)) NotifyFrontButtonsChanged();
    }
    private string FormatFrontButtonDetail(ButtonModeSettingViewModel button)
    {
        // A mode missing from the choice list shows an empty name instead of failing.
        string modeName = FrontButtonModeChoices.FirstOrDefault(choice => choice.Value == button.Mode)?.Name ?? string.Empty;
        // Only Secondary and LayeredHold rows include the hold threshold in their detail line.
        if (button.Mode is not (ButtonMode.Secondary or ButtonMode.LayeredHold))
            return string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_FrontButtons_DetailLineFormat, button.ButtonNumber, modeName);
        string hold = string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_FrontButtons_HoldSecondsFormat, button.HoldThresholdSeconds);
        return string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_FrontButtons_DetailLineHoldFormat, button.ButtonNumber, modeName, hold);
    }
    private void NotifyFrontButtonsChanged()
    {
        OnPropertyChanged(nameof(FrontButtonsSummary));
        OnPropertyChanged(nameof(FrontButtonsDetails));
        OnPropertyChanged(nameof(HasPendingFrontButtonChanges));
        RefreshFrontButtonBudget();
    }
    private void RefreshFrontButtonBudget()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => RefreshFrontButtonBudget());
            return;
        }
        SimOsUsbDeviceAdapter? adapter = DeviceAdapter as SimOsUsbDeviceAdapter;
        // Current modes are published only while a save is pending; otherwise null is passed for
        // this adapter.
        bool pendingSave = HasPendingFrontButtonChanges;
        ButtonMode[] currentModes = FrontButtons.Select(button => button.Mode).ToArray();
        ExtendedButtonBudgetCheck? combined = null, write = null;
        ExtendedButtonBudgetUltraLink? pendingUltraLink = null;
        // Without a USB adapter or any buttons, both checks stay null and the notice and row texts
        // are built from a null verdict.
        if (adapter != null && FrontButtons.Count > 0)
        {
            _budgetCoordinator.PublishFrontButtons(this, adapter.Id, pendingSave ? currentModes : null);
            ExtendedButtonBudgetUltraLink? appliedUltraLink = ExtendedButtonBudgetCoordinator.AppliedUltraLink(adapter);
            pendingUltraLink = _budgetCoordinator.PendingUltraLink(adapter.Id);
            // The combined check prefers another page's pending UltraLink, falling back to the
            // applied one. The write check always uses the applied UltraLink, which is what the
            // wheel holds when these buttons are written. With no pending UltraLink, both fields
            // reference the same object.
            combined = ExtendedButtonBudgetCheck.For(adapter, pendingUltraLink ?? appliedUltraLink, currentModes);
            write = pendingUltraLink == null ? combined : ExtendedButtonBudgetCheck.For(adapter, appliedUltraLink, currentModes);
        }
        Wheel? wheel = adapter?.Wheel;
        string notice = ExtendedButtonBudgetText.Notice(combined?.Verdict, pendingUltraLink != null, pendingSave, wheel) ?? string.Empty;
        // A block exists only while a save is pending, and the notice wins over it. If the notice
        // is empty but the write check is invalid, the block asks for the UltraLink to be saved
        // first. For example, modes that fit with the pending UltraLink but not with the applied
        // one get this message.
        string block = pendingSave
            ? notice.Length > 0 ? notice
                : write?.Verdict is { IsValid: false }
                    ? DeviceUltraLinkStrings.SharedBudget_SaveUltraLinkFirst
                    : string.Empty
            : string.Empty;
        _frontButtonsCombinedCheck = combined;
        _frontButtonsWriteCheck = write;
        _frontButtonsSaveBlock = block;
        // A single visible notice shows the budget notice when there is one, and the save block
        // otherwise.
        FrontButtonsBudgetNotice = notice.Length > 0 ? notice : block;
        for (int index = 0; index < FrontButtons.Count; index++)
        {
            ButtonModeSettingViewModel button = FrontButtons[index];
            button.ApplyBudget(ExtendedButtonBudgetText.Row(combined?.Verdict, index, button.Mode, button.HasPendingChanges, wheel));
        }
        // Runs after the block and check fields are updated, so the save command re-queries its
        // state against the new values.
        SaveFrontButtonsCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Refreshes first so the stored checks match the current edits. The explanation is taken from
    /// the write check's reason, then the combined check's, then the caller's fallback. The write
    /// argument only labels the log entry.
    /// </summary>
    private string ExplainSharedBudgetRefusal(string write, string fallback)
    {
        RefreshFrontButtonBudget();
        Wheel? wheel = (DeviceAdapter as SimOsUsbDeviceAdapter)?.Wheel;
        string? explanation = ExtendedButtonBudgetText.Reason(_frontButtonsWriteCheck?.Verdict, wheel) ?? ExtendedButtonBudgetText.Reason(_frontButtonsCombinedCheck?.Verdict, wheel);
        _logger?.LogWarning("{0} refused by the wheel; combined {1}; write {2}; explanation {3}", write, _frontButtonsCombinedCheck?.ToString() ?? "unknown", _frontButtonsWriteCheck?.ToString() ?? "unknown", explanation ?? "none");
        return explanation ?? fallback;
    }

    /// <summary>
    /// Rebuilds the verdict from the settings the adapter reports, with the applied UltraLink, not
    /// from this page's unsaved edits.
    /// </summary>
    private string ExplainSmartControlsRefusal()
    {
        SimOsUsbDeviceAdapter? wheel = DeviceAdapter as SimOsUsbDeviceAdapter;
        ExtendedButtonBudgetCheck? verdict = wheel?.ButtonModeSettings is { } settings
            ? ExtendedButtonBudgetCheck.For(
                wheel,
                ExtendedButtonBudgetCoordinator.AppliedUltraLink(wheel),
                settings.Select(setting => setting.Mode).ToArray())
            : null;
        string? explanation = ExtendedButtonBudgetText.Reason(verdict?.Verdict, DeviceAdapter?.Wheel);
        _logger?.LogWarning(
            "Smart controls save refused by the wheel; wheel settings {0}; explanation {1}",
            verdict?.ToString() ?? "unknown",
            explanation ?? "none");
        return explanation ?? DeviceGeneralStrings.SmartControls_WriteFailedStatus;
    }
    private void OnSharedBudgetChanged(object? sender, ExtendedButtonBudgetChangedEventArgs e)
    {
        // Events this instance raised itself are ignored, because RefreshFrontButtonBudget both
        // publishes and refreshes. Events for other adapters are ignored as well.
        if (!ReferenceEquals(sender, this) && DeviceAdapter != null && DeviceAdapter.Id == e.AdapterId)
            RefreshFrontButtonBudget();
    }

    /// <summary>
    /// Clears all per-device runtime state before loading the new adapter. Confirmed clutch values
    /// are reset to the current ones, and the revisions are bumped so work tagged with an earlier
    /// revision no longer matches. Refresh tasks are stored in properties where callers can await
    /// them.
    /// </summary>
    partial void OnDeviceAdapterChanged(IUsbDeviceAdapter? value)
    {
        BodySerialEditor.Attach(value as SimOsUsbDeviceAdapter);
        CancelAndDisposeCts(ref _bitePointCts);
        _clutchModeRuntimeDirty = false;
        _bitePointRuntimeDirty = false;
        _confirmedRuntimeClutchMode = CurrentClutchMode;
        _confirmedRuntimeBitePoint = BitePointValue;
        _clutchModeRuntimeRevision++;
        _bitePointRuntimeRevision++;
        UpdateRuntimeClutchDirtyState();
        ClutchSettingsOperationFailed = false;
        ClutchSettingsSaveFailed = false;
        LedAnimationPreviewNotice = string.Empty;
        StartupAnimationPreviewSupported = true;
        StartupAnimationSupportRefreshTask = RefreshStartupAnimationSupportAsync();
        SmartControlsRefreshTask = RefreshSmartControlsAsync();
        IsAccelerationEditorOpen = false;
        IsFrontButtonEditorOpen = false;
        FrontButtonsStatusText = string.Empty;
        ApplyFrontButtonSettings((value as SimOsUsbDeviceAdapter)?.ButtonModeSettings, true);
        OnPropertyChanged(nameof(FrontButtonsRestartPending));
        OnPropertyChanged(nameof(SupportsRuntimeClutchSettings));
        // Devices without a declared display get the default type. The resulting change handler
        // returns early when the device already reports that value, so loading does not trigger a
        // write.
        DeclaredDisplayType = value is IDeclaredDisplayDevice declaredDevice ? declaredDevice.DeclaredDisplayType : default;
        OnPropertyChanged(nameof(ShowDeclaredDisplay));
        WatchOwnership(value);
        RefreshLaunchGuardForce();
    }

    partial void OnCurrentClutchModeChanged(ClutchMode? value)
    {
        RefreshLaunchGuardStatus();
    }

    partial void OnBitePointValueChanged(double value)
    {
        // Values pushed in from the device are not scheduled back to it.
        if (IsSyncingFromDevice)
            return;
        ScheduleBitePointApply();
    }

    partial void OnEncoderPushButtonActivationModeChanged(byte value)
    {
        if (IsSyncingFromDevice)
            return;
        ApplyEncoderModeAsync();
    }

    partial void OnPulseWidthChanged(double value)
    {
        if (IsSyncingFromDevice)
            return;
        SchedulePulseWidthApply();
    }

    /// <summary>
    /// The status text updates even while syncing; only user changes are applied to the device.
    /// </summary>
    partial void OnLaunchGuardEnabledChanged(bool value)
    {
        RefreshLaunchGuardStatus();
        if (!IsSyncingFromDevice)
            ApplyLaunchGuardSettingsAsync();
    }

    partial void OnLaunchGuardSpeedKmhChanged(int value)
    {
        if (!IsSyncingFromDevice)
            ApplyLaunchGuardSettingsAsync();
    }

    partial void OnSmartControlsLocalFeedbackEnabledChanged(bool value)
    {
        OnSmartControlToggled();
    }

    /// <summary>
    /// Both generated overloads run on one change, this one keeping the inverse property in step.
    /// </summary>
    partial void OnSmartControlsLocalFeedbackEnabledChanged(bool oldValue, bool newValue)
    {
        OnPropertyChanged(nameof(SmartControlsLocalFeedbackDisabled));
    }

    partial void OnDeclaredDisplayTypeChanged(DisplayType value)
    {
        // No write happens when the adapter has no declared display, does not accept one, or
        // already reports this type.
        if (DeviceAdapter is not IDeclaredDisplayDevice device || !device.AcceptsDeclaredDisplay || device.DeclaredDisplayType == value)
            return;
        DeclaredDisplayApplyTask = ApplyDeclaredDisplayTypeAsync(device, value);
    }

    partial void OnClutch1DzMinChanged(double value)
    {
        // Each deadzone edge revalidates its partner, even during a sync, so a min/max conflict
        // clears from either side.
        ValidateProperty(Clutch1DzMax, nameof(Clutch1DzMax));
        if (IsSyncingFromDevice)
            return;
        ScheduleDeadzoneApply();
    }

    partial void OnClutch1DzMaxChanged(double value)
    {
        ValidateProperty(Clutch1DzMin, nameof(Clutch1DzMin));
        if (IsSyncingFromDevice)
            return;
        ScheduleDeadzoneApply();
    }

    partial void OnClutch2DzMinChanged(double value)
    {
        ValidateProperty(Clutch2DzMax, nameof(Clutch2DzMax));
        if (IsSyncingFromDevice)
            return;
        ScheduleDeadzoneApply();
    }

    partial void OnClutch2DzMaxChanged(double value)
    {
        ValidateProperty(Clutch2DzMin, nameof(Clutch2DzMin));
        if (IsSyncingFromDevice)
            return;
        ScheduleDeadzoneApply();
    }

    partial void OnLeftButtonIsPressedChanged(bool value)
    {
        // Mirrors the live clutch button state onto its display tile.
        LeftClutchButtonTile.IsPressed = value;
    }

    partial void OnRightButtonIsPressedChanged(bool value)
    {
        RightClutchButtonTile.IsPressed = value;
    }

    /// <summary>
    /// Possible states of the launch guard status display.
    /// </summary>
    private enum LaunchGuardStatusState
    {
        Off,
        SimHub,
        Active,
        Armed,
        WaitingForTelemetry,
    }
}

/// <summary>
/// Pairs a hold step count with its display name for the hold choice list.
/// </summary>
public sealed record FrontButtonHoldChoice(byte Steps, string Name);
