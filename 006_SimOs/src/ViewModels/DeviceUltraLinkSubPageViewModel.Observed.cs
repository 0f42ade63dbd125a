using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Models.Data;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

/// <summary>
/// Applying what the adapter reports after it changed, and the shared button budget this page
/// shares with the General tab.
/// </summary>
public sealed partial class DeviceUltraLinkSubPageViewModel
{
    private void ApplyObservedPowerState()
    {
        if (DeviceAdapter is SimOsUsbDeviceAdapter adapter)
            ApplyPowerSnapshots(adapter);
    }

    private void ApplyObservedDeviceState()
    {
        if (DeviceAdapter is SimOsUsbDeviceAdapter adapter)
            ApplyAdapterSnapshots(adapter);
    }

    private void ApplyObservedButtonNumbers()
    {
        if (DeviceAdapter is SimOsUsbDeviceAdapter adapter)
            ApplyWheelNumbering(adapter.UltraLinkNumbering);
    }

    private void ApplyObservedSmartControls()
    {
        if (DeviceAdapter is SimOsUsbDeviceAdapter adapter)
            ApplyBiteTrims(adapter.SmartControls);
    }

    /// <summary>
    /// The joystick appears after ability discovery; its buttons drive the firing marks of the
    /// mode rows.
    /// </summary>
    private Task PopulatePressCandidatesAsync()
    {
        SubscribeToJoystick(DeviceAdapter?.Joystick!);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A new wheel, connection or LED profile changes the encoder layout and the lighting that
    /// depends on it.
    /// </summary>
    private void RebuildCurrentWheelLayout(bool profileRefreshed)
    {
        if (profileRefreshed)
            _lightingLowerProfile = null;
        RebuildDisplayEncoders();
        RefreshLightingContext();
    }

    /// <summary>
    /// Hides the lighting editor but keeps it, and its draft, for when the page comes back.
    /// </summary>
    private void SuspendWithCurrentLightingEditorForRetention()
    {
        IsLightingEditorOpen = false;
        LightingEditor?.Suspend();
    }

    /// <summary>
    /// Recomputes the shared button budget from this page's UltraLink edits, the front button
    /// modes (edited here, pending on the General tab, or applied) and the wheel's state.
    /// Returns true when the budget readouts changed.
    /// </summary>
    private bool RefreshSharedBudget()
    {
        var adapter = DeviceAdapter as SimOsUsbDeviceAdapter;
        ExtendedButtonBudgetCheck? combined = null, ultraLinkWrite = null, frontWrite = null;
        ExtendedButtonBudgetUltraLink? pending = null;
        var frontEdited = HasPendingButtonModeChanges;
        if (adapter is not null)
        {
            var applied = ExtendedButtonBudgetCoordinator.AppliedUltraLink(adapter);
            pending = HasUltraLinkBudgetEdits ? PendingBudgetUltraLink(adapter) : null;
            _budgetCoordinator.PublishUltraLink(this, adapter.Id, pending);
            IReadOnlyList<ButtonMode> appliedFront =
                adapter.ButtonModeSettings?.Select(setting => setting.Mode).ToArray() ?? Array.Empty<ButtonMode>();
            IReadOnlyList<ButtonMode> front = frontEdited
                ? ButtonModes.Select(row => row.Mode).ToArray()
                : _budgetCoordinator.PendingFrontButtons(adapter.Id) ?? appliedFront;
            combined = ExtendedButtonBudgetCheck.For(adapter, pending ?? applied, front);
            // An UltraLink save writes against the front modes the wheel holds now, and a front
            // save against the UltraLink setting the wheel holds now.
            ultraLinkWrite = ExtendedButtonBudgetCheck.For(adapter, pending ?? applied, appliedFront);
            frontWrite = ExtendedButtonBudgetCheck.For(adapter, applied, front);
        }

        var wheel = adapter?.Wheel;
        var notice = ExtendedButtonBudgetText.Notice(combined?.Verdict, pending is not null, frontEdited, wheel) ?? string.Empty;
        var block = notice.Length > 0
            ? notice
            : pending is not null && ultraLinkWrite?.Verdict is { IsValid: false }
                ? DeviceUltraLinkStrings.SharedBudget_SaveFrontButtonsFirst
                : string.Empty;
        var frontButtons = combined?.Verdict.FrontButtons ?? 0;
        var changed = notice != SharedBudgetNotice
            || block != _sharedBudgetSaveBlock
            || frontButtons != _frontBudgetButtons
            || !Equals(combined?.Verdict, _sharedBudgetCombinedCheck?.Verdict);

        _sharedBudgetCombinedCheck = combined!;
        _sharedBudgetUltraLinkWriteCheck = ultraLinkWrite!;
        _sharedBudgetFrontWriteCheck = frontWrite!;
        _sharedBudgetSaveBlock = block;
        _sharedBudgetBlocksSave = block.Length > 0;
        _frontBudgetButtons = frontButtons;
        SharedBudgetNotice = notice;
        return changed;
    }
}
