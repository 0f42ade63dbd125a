/*
 * Runs the UltraLink panel's write actions: it gates writes, sends mode counts and button
 * numbering to the wheel, discards staged edits, checks a read-back configuration against the last
 * write, and plans button numbers locally. Each wheel write first passes CanWriteUltraLink and
 * captures the navigation generation, the device and its connection generation. It then enters the
 * device-command section and rechecks IsCurrentOperation after every await. It always leaves the
 * section in a finally block. The edit revision counter, captured before a write, decides whether
 * staged edits may be cleaned once the wheel acknowledges it.
 */
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Logging;
using System.Threading.Tasks;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel
{
    /// <summary>Confirms that the wheel's configuration now matches the last acknowledged write.</summary>
    private bool ConfirmWrittenConfig()
    {
        // With no write awaiting confirmation, or no configuration yet, nothing is confirmed and
        // no edit state changes.
        if (!_hasUnconfirmedWrite || Config is null)
        {
            return false;
        }

        // The master flag is compared as 0 or 1 with the stored written value, and both masks are
        // compared exactly. Any mismatch keeps the write unconfirmed, so a later configuration
        // report can still confirm it.
        if ((Config.MasterEnabled ? 1 : 0) != _writtenMasterEnabled
            || Config.EnabledMask != _writtenEnabledMask
            || Config.InvertedMask != _writtenInvertedMask)
        {
            return false;
        }

        _hasUnconfirmedWrite = false;
        // Cleaning happens only when no encoder edit has bumped the revision since the write. For
        // example, a write sent at revision 7 followed by an encoder toggle (revision 8) confirms
        // the write but cleans nothing.
        if (_editRevision == _writtenEditRevision)
        {
            // Edits staged DURING the round trip belong to the next write and must
            // survive; only the confirmed write's edits are cleaned.
            if (_modeCountsUnwritten)
            {
                // While mode counts are still unwritten, only configuration edits are cleaned, so
                // staged mode counts stay pending.
                ClearConfigEdits();
            }
            else
            {
                ClearPendingEdits();
            }
        }

        // This is reset even when the revision differs, because the confirmed write has closed its
        // round trip.
        _modeCountsUnwritten = false;
        return true;
    }

    private void SetApplyOutcome(UltraLinkApplyOutcome outcome, string message,
        Wpf.Ui.Controls.InfoBarSeverity severity)
    {
        // LastApplyOutcome, its severity and its message always change together; ClearApplyOutcome
        // resets all three.
        LastApplyOutcome = outcome;
        ApplyResultSeverity = severity;
        ApplyResultMessage = message;
    }

    private void ClearApplyOutcome()
    {
        LastApplyOutcome = UltraLinkApplyOutcome.None;
        ApplyResultSeverity = Wpf.Ui.Controls.InfoBarSeverity.Informational;
        ApplyResultMessage = null;
    }

    [RelayCommand]
    private async Task ApplyModeCountsAsync()
    {
        // Mode counts need a configuration, so a missing Config blocks the write and shows the
        // config-unavailable message.
        if (!CanWriteUltraLink("mode counts", requiresConfig: true))
        {
            return;
        }

        // Capture the operation's identity (the panel generation plus the connection
        // and its generation), so a late reply from a replaced or disconnected wheel
        // cannot mutate the current wheel's state.
        var simOsAdapter = (SimOsUsbDeviceAdapter)DeviceAdapter!;
        var generation = _navigationGeneration;
        var connection = simOsAdapter.Device;
        var connectionGeneration = simOsAdapter.ConnectionGeneration;

        // If the command section cannot be entered, the method returns before the try block, so
        // ExitDeviceCommand is not called for a section it never entered.
        if (!await TryEnterDeviceCommandAsync())
        {
            return;
        }

        try
        {
            // Waiting for the section can outlast a navigation or reconnect, so the identity is
            // checked again before sending.
            if (!IsCurrentOperation(simOsAdapter, generation, connection, connectionGeneration) || Config is null)
            {
                return;
            }

            var counts = BuildModeCounts();
            // The revision is read before the await. Edits made while the write is in flight raise
            // it, which stops this write from cleaning them.
            var editRevision = _editRevision;
            // Every outcome other than Accepted counts as not acknowledged.
            var accepted = await simOsAdapter.SetUltralinkModesAsync(counts)
                == UltraLinkWriteOutcome.Accepted;

            // A reply for a replaced panel or connection is dropped without marking anything
            // clean.
            if (!IsCurrentOperation(simOsAdapter, generation, connection, connectionGeneration))
            {
                return;
            }

            // Only this write's edits are cleaned, and only when it was acknowledged.
            if (accepted && _editRevision == editRevision)
            {
                foreach (var encoder in Encoders)
                {
                    // Only the mode-count part of each encoder's staged state is cleaned; other
                    // staged edits remain.
                    encoder.MarkModeCountsClean();
                }
                NotifyPendingChangesChanged();
            }

            if (IsCurrentOperation(simOsAdapter, generation, connection, connectionGeneration))
            {
                // Status is re-read after every write that is still current, whether or not it was
                // accepted, so the panel shows what the wheel now reports.
                await simOsAdapter.GetUltralinkStatusAsync();
            }
        }
        finally
        {
            ExitDeviceCommand();
        }
    }

    [RelayCommand]
    private void DiscardChanges()
    {
        // Order matters. Staged edits and the outcome are cleared first, button modes are reset to
        // the last reported settings, and adapter snapshots are reapplied. Applied button numbers
        // are restored last; that step does nothing until applied numbers have been captured.
        ClearPendingEdits();
        ClearApplyOutcome();
        ApplyButtonModeSettings(_reportedButtonModeSettings, discardPending: true);

        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            ApplyAdapterSnapshots(simOsAdapter);
        }

        RestoreAppliedButtonNumbers();
    }

    [RelayCommand]
    private void DiscardButtonModes()
    {
        // Resets only the button-mode settings to the last reported ones and leaves other staged
        // edits pending.
        ApplyButtonModeSettings(_reportedButtonModeSettings, discardPending: true);
    }

    private bool CanWriteUltraLink(string writeKind, bool requiresConfig = false)
    {
        // Checks run in a fixed order, and the first failing one decides the message. A disposed
        // or inactive panel and a non-SimOs adapter both show the adapter message.
        if (_disposed || !_isNavigationActive)
        {
            return BlockWrite(SimOs.Resources.Strings.DeviceUltraLinkStrings.ActionBlocked_Adapter);
        }

        if (_syncing)
        {
            _logger.LogWarning("UltraLink {0} write skipped. A device sync is in progress.", writeKind);
            return BlockWrite(SimOs.Resources.Strings.DeviceUltraLinkStrings.ActionBlocked_Syncing);
        }

        if (DeviceAdapter is not SimOsUsbDeviceAdapter)
        {
            _logger.LogWarning(
                "UltraLink {0} write skipped. Adapter is {1}.",
                writeKind,
                DeviceAdapter?.GetType().Name ?? "null");
            return BlockWrite(SimOs.Resources.Strings.DeviceUltraLinkStrings.ActionBlocked_Adapter);
        }

        if (!CanUseUltraLink)
        {
            _logger.LogWarning(
                "UltraLink {0} write skipped. The device reports no UltraLink capability.",
                writeKind);
            return BlockWrite(SimOs.Resources.Strings.DeviceUltraLinkStrings.ActionBlocked_Capability);
        }

        if (requiresConfig && Config is null)
        {
            _logger.LogWarning(
                "UltraLink {0} write skipped. No wheel configuration is available.",
                writeKind);
            return BlockWrite(SimOs.Resources.Strings.DeviceUltraLinkStrings.ActionBlocked_ConfigUnavailable);
        }

        // Passing every check removes any earlier block message.
        ActionBlockedMessage = null;
        return true;
    }

    private bool BlockWrite(string message)
    {
        // Clearing the apply outcome keeps an old result from showing next to the new block
        // message.
        ActionBlockedMessage = message;
        ClearApplyOutcome();
        return false;
    }

    /// <summary>
    /// When no encoder is enabled, enable every physical encoder slot (all slots
    /// while no configuration is known).
    /// </summary>
    private void SeedEncodersForFirstEnable()
    {
        // Seeding happens only when no encoder is enabled; any existing selection is kept.
        if (Encoders.Any(encoder => encoder.IsEnabled))
        {
            return;
        }

        // Example: with 8 encoder rows and PhysicalEncoderCount 5, the first 5 are enabled. With
        // no configuration, all 8 are.
        var seeded = Config is null
            ? Encoders.Count
            : Math.Min(Encoders.Count, Config.PhysicalEncoderCount);
        for (var index = 0; index < seeded; index++)
        {
            Encoders[index].IsEnabled = true;
        }

        _logger.LogInformation(
            "UltraLink master switch turned on over an empty allocation. Seeded {0} encoder slots.",
            seeded);
    }

    /// <summary>Forget every staged edit and every encoder's staged values.</summary>
    private void ClearPendingEdits()
    {
        // Clears every staged flag, including an unconfirmed write and a pending restart claim,
        // and marks every encoder fully clean.
        _masterEnabledEditPending = false;
        _hasUnconfirmedWrite = false;
        _restartClaimPending = false;
        _modeCountsUnwritten = false;
        foreach (var encoder in Encoders)
        {
            encoder.MarkClean();
        }
        NotifyPendingChangesChanged();
    }

    /// <summary>Cleans only configuration edits; other staged values stay pending.</summary>
    private void ClearConfigEdits()
    {
        // Leaves the unconfirmed-write, restart-claim and mode-count flags untouched.
        _masterEnabledEditPending = false;
        foreach (var encoder in Encoders)
        {
            encoder.MarkConfigClean();
        }
        NotifyPendingChangesChanged();
    }

    [RelayCommand]
    private void ApplyButtonNumbering()
    {
        ApplyButtonNumbering(SelectedAllocationPolicy.Policy);
    }

    [RelayCommand]
    private async Task SaveNumberingToWheelAsync()
    {
        // Numbering also needs a configuration and must pass the shared budget check, which is not
        // treated as a front-buttons write.
        if (!CanWriteUltraLink("numbering", requiresConfig: true)
            || BlockedBySharedBudget("numbering", frontButtonsWrite: false))
        {
            return;
        }

        var simOsAdapter = (SimOsUsbDeviceAdapter)DeviceAdapter!;
        var generation = _navigationGeneration;
        var connection = simOsAdapter.Device;
        var connectionGeneration = simOsAdapter.ConnectionGeneration;

        // Wheels without the VNext protocol get a NotWritten error outcome before any device
        // command is entered.
        if (!simOsAdapter.UsesVNextProtocol)
        {
            SetApplyOutcome(
                UltraLinkApplyOutcome.NotWritten,
                SimOs.Resources.Strings.DeviceUltraLinkStrings.ApplyResult_NotWritten,
                Wpf.Ui.Controls.InfoBarSeverity.Error);
            return;
        }

        // The request is built before waiting for the command section, so it reflects the rows at
        // the moment of the click.
        var request = BuildNumberingRequest();
        if (!await TryEnterDeviceCommandAsync())
        {
            return;
        }
        try
        {
            if (!IsCurrentOperation(simOsAdapter, generation, connection, connectionGeneration))
            {
                return;
            }

            var result = await simOsAdapter.SetUltraLinkNumberingAsync(request);

            if (!IsCurrentOperation(simOsAdapter, generation, connection, connectionGeneration))
            {
                return;
            }

            // Success is shown as pending, with a message that it takes effect on the next start.
            // A refusal is shown as Rejected with an explanation.
            SetApplyOutcome(
                result.Success ? UltraLinkApplyOutcome.SucceededPending : UltraLinkApplyOutcome.Rejected,
                result.Success ? SimOs.Resources.Strings.DeviceUltraLinkStrings.Numbering_SavedNextStart : ExplainRefusal("numbering"),
                result.Success ? Wpf.Ui.Controls.InfoBarSeverity.Informational : Wpf.Ui.Controls.InfoBarSeverity.Error);
        }
        finally
        {
            ExitDeviceCommand();
        }
    }

    /// <summary>Wire byte of a shell allocation policy: 1 for Stable, 0 otherwise.</summary>
    private static byte AllocationPolicyToWireByte(UltraLinkButtonAllocationPolicy policy)
    {
        // Compact, and any other policy value, map to 0.
        return (byte)(policy == UltraLinkButtonAllocationPolicy.Stable ? 1 : 0);
    }

    /// <summary>
    /// Explicit local button-number planning. Stable policy keeps valid existing
    /// numbers and fills the gaps; Compact repacks every row.
    /// </summary>
    internal void ApplyButtonNumbering(UltraLinkButtonAllocationPolicy policy)
    {
        // With no configuration, neither the numbers nor the notifications change.
        if (Config is null)
        {
            return;
        }

        // While _numbering is set, encoder property changes skip their own renumbering, so a whole
        // plan triggers one recompute. The finally block resets the flag even if planning throws.
        _numbering = true;
        try
        {
            // A policy value not listed here leaves the numbers unchanged, but the budget and row
            // states are still refreshed.
            switch (policy)
            {
                case UltraLinkButtonAllocationPolicy.Compact:
                    ApplyCompactButtonNumbers();
                    break;
                case UltraLinkButtonAllocationPolicy.Stable:
                    ApplyStableButtonNumbers();
                    break;
            }
        }
        finally
        {
            _numbering = false;
        }

        NotifyBudgetChanged();
        RefreshModeRowStates();
    }

    /// <summary>
    /// Local button-number planning is staged edit state: reloading from the wheel
    /// replaces it by running the explicit Compact policy.
    /// </summary>
    internal void ReloadButtonNumbersFromWheel()
    {
        // Compact always runs first. On a wheel that runs Stable numbering, the captured applied
        // numbers then overwrite it, if any were captured.
        ApplyButtonNumbering(UltraLinkButtonAllocationPolicy.Compact);
        if (WheelRunsStableNumbering)
        {
            RestoreAppliedButtonNumbers();
        }
    }

    /// <summary>Counts in encoder order, padded to the wheel's five positions with 8
    /// and clamped to 1..12.</summary>
    internal byte[] BuildModeCounts()
    {
        // Example: three encoders with counts 4, 0 and 15 give [4, 1, 12, 8, 8].
        var counts = new byte[5];
        for (var index = 0; index < counts.Length; index++)
        {
            var count = index < Encoders.Count ? Encoders[index].ModeCount : 8;
            counts[index] = (byte)Math.Clamp(count, 1, 12);
        }

        return counts;
    }
}
