/*
 * Runs the UltraLink panel's conversations with the wheel: it reads the strip config and related
 * state, writes button modes and the strip config, and drives link-capture sessions. Each device
 * command takes a snapshot of the navigation generation, the adapter's connection object and its
 * connection generation before it enters the device-command gate. After every await it checks them
 * again with IsCurrentOperation, so results that arrive after the page was left or the wheel
 * reconnected are dropped. A write ends in one of two ways: a read-back through
 * ReadBackAppliedConfigAsync and RefreshCoreAsync, or AnnounceWheelRestart when the wheel reports
 * it will restart. ApplyLinkCapture receives capture snapshots, updates the encoder rows, and
 * starts a refresh when a capture reaches Complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using Microsoft.Extensions.DependencyInjection;
using SimOs.BrabeTec;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Logging;
using SimOs.Shared.Devices;
using SimOs.Resources.Strings;
using SimOs.Views.Controls;
using SimOs.Views.Pages.Device;
using SimOs.Models;
using SimOs.Models.Data;
using DeviceSettings = SimOs.Core.Devices.Persistence.DeviceSettings;
using Strings = SimOs.Resources.Strings;

namespace SimOs.ViewModels
{
    /// <summary>
    /// Ultra Link view model. It reads and writes the strip config through the
    /// shared adapter, refreshes button modes, and stores the inversion mask locally.
    /// </summary>
    public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Reads in a fixed order: config, status, button modes (only if supported), numbering
        /// (only on the VNext protocol), smart controls, and finally the capture state. After each
        /// await it stops if the operation is no longer current, and the later reads are then
        /// skipped.
        /// </summary>
        private async Task RefreshCoreAsync(
            SimOsUsbDeviceAdapter adapter,
            long generation,
            IUsbDeviceApi connection,
            int connectionGeneration)
        {
            try
            {
                if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                    return;

                // A config counts as received only if the adapter's response revision moves past
                // this baseline, so an UltralinkConfig left over from an earlier response is not
                // taken as the reply. Example: the baseline is 7 and the revision is 8 after the
                // request, with a non-null config, so the config matched.
                _configReceiptBaseline = adapter.UltralinkConfigResponseRevision;
                _configReceiptConnection = connection;
                _configReceiptConnectionGeneration = connectionGeneration;
                // The receipt stays marked as awaited until the reply is judged below; the catch
                // block relies on this to flag failure only for exceptions raised before that
                // point.
                _configReceiptAwaited = true;
                await adapter.GetUltralinkConfigAsync();
                if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                    return;

                var configMatched =
                    adapter.UltralinkConfigResponseRevision > _configReceiptBaseline &&
                    adapter.UltralinkConfig != null;
                // An unchanged revision or a null config leaves the receipt awaited and marks the
                // request failed; a match clears both flags.
                _configReceiptAwaited = !configMatched;
                _configRequestFailed = !configMatched;
                NotifyConfigurationStatusChanged();

                await adapter.GetUltralinkStatusAsync();
                if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                    return;
                if (adapter.SupportsButtonModes)
                {
                    await adapter.GetButtonModesAsync();
                    if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                        return;
                }

                if (adapter.UsesVNextProtocol)
                {
                    await adapter.GetUltraLinkNumberingAsync();
                    if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                        return;
                }

                await adapter.GetSmartControlsAsync();
                if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                    return;

                // Query asks for the wheel's current capture state without starting, saving or
                // clearing anything.
                await adapter.RequestUltraLinkCaptureAsync(UltraLinkCaptureOperation.Query);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed here, so callers such as
                // ReadBackAppliedConfigAsync never see them.
                _logger.LogError("UltraLink refresh failed: {0}", ex);
                // Config failure is reported only if the exception came while the config reply was
                // still pending and the operation still belongs to this page and connection; a
                // failure in a later read after a matched config leaves the config status alone.
                if (_configReceiptAwaited &&
                    IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                {
                    _configRequestFailed = true;
                    NotifyConfigurationStatusChanged();
                }
            }
        }

        [RelayCommand]
        private async Task ApplyButtonModesAsync()
        {
            // Checked before the gate to give quick feedback, and checked again inside the gate,
            // because the rows can change while the command waits to enter.
            if (HasUnavailableButtonModeChanges)
            {
                ActionBlockedMessage = Strings.DeviceUltraLinkStrings.ActionBlocked_ButtonModesUnavailable;
                return;
            }

            if (!_disposed &&
                _isNavigationActive &&
                DeviceAdapter is SimOsUsbDeviceAdapter adapter &&
                CanUseButtonModes)
            {
                // When the shared-budget check reports a block, the command stops here and does
                // not set the adapter message.
                if (BlockedBySharedBudget("front buttons", frontButtonsWrite: true))
                    return;

                // The snapshot is taken before waiting on the gate, so a navigation or reconnect
                // during the wait is caught by the first IsCurrentOperation check inside.
                var generation = _navigationGeneration;
                IUsbDeviceApi? connection = adapter.Device;
                int connectionGeneration = adapter.ConnectionGeneration;
                if (!await TryEnterDeviceCommandAsync())
                    return;

                try
                {
                    if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                        return;
                    // Only as many rows as the wheel reported are sent. A null or empty report
                    // blocks the write. Example: the wheel reported 6 settings and ButtonModes
                    // holds 8 rows, so only the first 6 rows are converted and sent.
                    var loadedCount = _reportedButtonModeSettings?.Count ?? 0;
                    if (loadedCount <= 0 || HasUnavailableButtonModeChanges)
                    {
                        ActionBlockedMessage = Strings.DeviceUltraLinkStrings.ActionBlocked_ButtonModesUnavailable;
                        return;
                    }
                    var settings = ButtonModes
                        .Take(loadedCount)
                        .Select(row => row.ToSetting())
                        .ToList();
                    var outcome = await adapter.SetButtonModesAsync(settings);
                    if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                        return;
                    if (outcome == ButtonModesWriteOutcome.NotAccepted)
                    {
                        SetApplyOutcome(
                            UltraLinkApplyOutcome.NotWritten,
                            ExplainRefusal("front buttons"),
                            InfoBarSeverity.Error);
                        return;
                    }

                    // AcceptedRestarting means the wheel restarts, so no read-back is attempted;
                    // any other accepted outcome re-reads the modes so the rows show what the
                    // wheel holds.
                    if (outcome == ButtonModesWriteOutcome.AcceptedRestarting)
                    {
                        AnnounceWheelRestart();
                    }
                    else if (IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                    {
                        await adapter.GetButtonModesAsync();
                    }
                }
                finally
                {
                    // The gate is released on every exit path, including the early returns and
                    // exceptions.
                    ExitDeviceCommand();
                }
            }
            else
            {
                ActionBlockedMessage = Strings.DeviceUltraLinkStrings.ActionBlocked_Adapter;
            }
        }

        /// <summary>
        /// Acts only when the adapter reports a pending button-mode restart. The restart is
        /// announced before it is requested, so the planned reconnect is armed before the wheel
        /// drops; a refused request clears IsReconnecting and shows the failure.
        /// </summary>
        [RelayCommand]
        private async Task RestartForButtonModesAsync()
        {
            if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter ||
                !adapter.ButtonModesRestartPending)
            {
                return;
            }

            AnnounceWheelRestart();
            if (!await adapter.RestartToApplyButtonModesAsync())
            {
                IsReconnecting = false;
                SetApplyOutcome(
                    UltraLinkApplyOutcome.NotWritten,
                    SimOs.Resources.Strings.DeviceGeneralStrings.SmartControls_FrontButtons_RestartFailed,
                    InfoBarSeverity.Error);
            }
        }

        [RelayCommand]
        private async Task StartLinkCaptureAsync()
        {
            // The selected encoder's Index becomes the owner byte sent with Start. Nothing is sent
            // when no encoder is selected or when turning the encoder off still needs a reboot.
            var encoder = SelectedLinkEncoder;
            if (encoder is null || LinkEncoderOffRequiresReboot ||
                !CanWriteUltraLink("link capture", requiresConfig: false))
            {
                return;
            }
            await RequestLinkCaptureAsync(UltraLinkCaptureOperation.Start, (byte)encoder.Index);
        }

        [RelayCommand]
        private async Task TurnOnLinkEncoderAsync()
        {
            var encoder = SelectedLinkEncoder;
            if (encoder is null)
                return;
            // Only the selected row's IsEnabled is changed; the config apply then builds its masks
            // from every encoder row, so any other pending edits are written along with it.
            encoder.IsEnabled = true;
            await ApplyConfigCommand.ExecuteAsync(null);
        }

        [RelayCommand]
        private async Task CancelLinkCaptureAsync()
        {
            if (!CanWriteUltraLink("link capture", requiresConfig: false))
                return;
            await RequestLinkCaptureAsync(UltraLinkCaptureOperation.Cancel);
        }

        [RelayCommand]
        private async Task SaveLinkAsync()
        {
            // Saving uses the owner recorded in the capture snapshot, not the picker's current
            // selection, so the link goes to the encoder the capture was started for.
            if (LinkCapture is not { HasStagedLink: true } snapshot ||
                !CanWriteUltraLink("link capture", requiresConfig: false))
            {
                return;
            }
            await RequestLinkCaptureAsync(UltraLinkCaptureOperation.Apply, snapshot.Owner);
        }

        [RelayCommand]
        private async Task RemoveLinkAsync()
        {
            var encoder = SelectedLinkEncoder;
            if (encoder is null || !CanWriteUltraLink("link capture", requiresConfig: false))
                return;
            await RequestLinkCaptureAsync(UltraLinkCaptureOperation.Clear, (byte)encoder.Index);
        }

        private async Task RequestLinkCaptureAsync(UltraLinkCaptureOperation operation, byte? owner = null)
        {
            // The adapter is cast without a type test; every caller in this class runs
            // CanWriteUltraLink before calling here.
            var adapter = (SimOsUsbDeviceAdapter)DeviceAdapter!;
            var generation = _navigationGeneration;
            IUsbDeviceApi? connection = adapter.Device;
            int connectionGeneration = adapter.ConnectionGeneration;
            if (!await TryEnterDeviceCommandAsync())
                return;

            try
            {
                if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                    return;

                // Marks that this panel sent a capture request; DescribeLinkPrompt shows the
                // Complete, Canceled and TimedOut wording only while this is set, and idle text
                // otherwise.
                _linkSessionRan = true;
                if (operation == UltraLinkCaptureOperation.Start)
                {
                    // Remembers whether the master switch was off when capture started, so a later
                    // Complete shows the restart-needed prompt. The prompt is re-raised at once
                    // because it depends on this flag. Clear resets the flag.
                    _linkStartedWithMasterOff = Config is { MasterEnabled: false };
                    OnPropertyChanged(nameof(LinkPromptText));
                }
                else if (operation == UltraLinkCaptureOperation.Clear)
                {
                    _linkStartedWithMasterOff = false;
                }
                var accepted = owner.HasValue
                    ? await adapter.RequestUltraLinkCaptureAsync(operation, owner.Value)
                    : await adapter.RequestUltraLinkCaptureAsync(operation);
                // A refusal is reported only if the operation is still current; a refusal from a
                // stale page or connection is dropped silently.
                if (IsCurrentOperation(adapter, generation, connection, connectionGeneration) && !accepted)
                    ActionBlockedMessage = Strings.DeviceUltraLinkStrings.ActionBlocked_LinkRefused;
            }
            finally
            {
                ExitDeviceCommand();
            }
        }

        /// <summary>
        /// Encoder row i receives slot i of the snapshot, or null when there is no snapshot or the
        /// snapshot has fewer slots. Example: 8 rows and 4 slots, so rows 4 to 7 receive null.
        /// </summary>
        internal void ApplyLinkCapture(UltraLinkCaptureSnapshot? snapshot)
        {
            LinkCapture = snapshot;
            for (var index = 0; index < Encoders.Count; index++)
            {
                Encoders[index].ApplyLink(
                    snapshot is not null && index < snapshot.Slots.Count ? snapshot.Slots[index] : null,
                    DeviceAdapter?.Wheel);
            }
            OnPropertyChanged(nameof(CanRemoveLink));

            // The default pick runs only while the user has not picked an encoder and no session
            // has run, so the selection made for a session is kept.
            if (!_linkEncoderPicked && !_linkSessionRan)
                SelectDefaultLinkEncoder();

            var state = snapshot?.State ?? UltraLinkCaptureState.Idle;
            // A refresh fires only on a transition into Complete. Example: Saving then Complete
            // triggers one refresh, and a second Complete snapshot does not. Because
            // ClearLinkSession resets the last state to Idle, the first Complete after a clear
            // also counts.
            var applied = state == UltraLinkCaptureState.Complete && _lastLinkState != state;
            _lastLinkState = state;
            if (applied)
            {
                // A saved link changes the strip config, so refresh to pull it in.
                _ = RefreshCommand.ExecuteAsync(null);
            }
        }

        /// <summary>Puts the Link picker on the first encoder that has nothing assigned yet.</summary>
        private void SelectDefaultLinkEncoder()
        {
            // The flag is raised only for the duration of the assignment and is lowered in finally
            // even if the setter throws. The pick falls back to the first numbered encoder when
            // every encoder already has a link, and to null when there are none.
            _selectingDefaultLinkEncoder = true;
            try
            {
                _linkEncoderPicked = false;
                SelectedLinkEncoder = NumberedEncoders.FirstOrDefault(encoder => !encoder.HasLink) ??
                                      NumberedEncoders.FirstOrDefault();
            }
            finally
            {
                _selectingDefaultLinkEncoder = false;
            }
        }

        /// <summary>Wipes the panel's own last-session link state.</summary>
        private void ClearLinkSession()
        {
            _linkSessionRan = false;
            _linkStartedWithMasterOff = false;
            // Resetting to Idle makes the next Complete snapshot count as a transition in
            // ApplyLinkCapture, which triggers a refresh.
            _lastLinkState = UltraLinkCaptureState.Idle;
            LinkCapture = null;
        }

        /// <summary>
        /// A null snapshot and any state not listed give the idle prompt. Complete, Canceled and
        /// TimedOut also fall back to idle text unless this panel sent a request, so a finished
        /// state seen on entry is not announced. Blocked and Failed take their wording from the
        /// snapshot's status.
        /// </summary>
        private string DescribeLinkPrompt()
        {
            var snapshot = LinkCapture;
            if (snapshot is null)
                return Strings.DeviceUltraLinkStrings.Link_Prompt_Idle;

            return snapshot.State switch
            {
                UltraLinkCaptureState.WaitingForSource => string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Link_Prompt_WaitingForSourceFormat,
                    Wheel.EncoderDisplayNumberOf(
                        DeviceAdapter?.Wheel,
                        snapshot.Owner)),
                UltraLinkCaptureState.WaitingForSecondButton => Strings.DeviceUltraLinkStrings.Link_Prompt_WaitingForSecondButton,
                UltraLinkCaptureState.Captured => string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Link_Prompt_CapturedFormat,
                    DescribeLinkSource(
                        snapshot.Kind,
                        snapshot.LinkA,
                        snapshot.LinkB,
                        DeviceAdapter?.Wheel)),
                UltraLinkCaptureState.Saving => Strings.DeviceUltraLinkStrings.Link_Prompt_Saving,
                UltraLinkCaptureState.Complete => !_linkSessionRan
                    ? Strings.DeviceUltraLinkStrings.Link_Prompt_Idle
                    : _linkStartedWithMasterOff
                        ? Strings.DeviceUltraLinkStrings.Link_Prompt_CompleteNeedsRestart
                        : Strings.DeviceUltraLinkStrings.Link_Prompt_Complete,
                UltraLinkCaptureState.Canceled => _linkSessionRan
                    ? Strings.DeviceUltraLinkStrings.Link_Prompt_Canceled
                    : Strings.DeviceUltraLinkStrings.Link_Prompt_Idle,
                UltraLinkCaptureState.TimedOut => _linkSessionRan
                    ? Strings.DeviceUltraLinkStrings.Link_Prompt_TimedOut
                    : Strings.DeviceUltraLinkStrings.Link_Prompt_Idle,
                UltraLinkCaptureState.Blocked or UltraLinkCaptureState.Failed => DescribeLinkFailure(snapshot.Status),
                _ => Strings.DeviceUltraLinkStrings.Link_Prompt_Idle
            };
        }

        /// <summary>Warning shown under the picker while the selected encoder is off.</summary>
        private string DescribeLinkEncoderOff()
        {
            // Returns an empty string when the selected encoder is not off. A pending
            // master-switch change takes priority over the wording that depends on the master
            // state.
            if (!IsLinkEncoderOff)
                return string.Empty;

            var encoder = SelectedLinkEncoder!;
            var number = encoder.DisplayNumber;
            if (MasterSwitchChangePending)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Link_EncoderOffMasterChangeFormat,
                    number);
            }

            var sentence = Config!.MasterEnabled
                ? Strings.DeviceUltraLinkStrings.Link_EncoderOffFormat
                : Strings.DeviceUltraLinkStrings.Link_EncoderOffMasterOffFormat;
            var message = string.Format(CultureInfo.CurrentCulture, sentence, number);
            // The note about other edits is appended when the selected encoder has pending edits
            // besides its enabled flag, or when any other encoder has pending edits at all.
            var otherEdits = encoder.HasPendingEditsBesidesEnabled ||
                             Encoders.Any(other => other != encoder && other.HasPendingEdits);
            return otherEdits ? $"{message} {Strings.DeviceUltraLinkStrings.Link_EncoderOffOtherEdits}" : message;
        }

        /// <summary>
        /// Four statuses have their own prompt; every other status, including any added later to
        /// the enum, falls back to the generic blocked prompt.
        /// </summary>
        private static string DescribeLinkFailure(UltraLinkCaptureStatus status) => status switch
        {
            UltraLinkCaptureStatus.Busy => Strings.DeviceUltraLinkStrings.Link_Prompt_Busy,
            UltraLinkCaptureStatus.Invalid => Strings.DeviceUltraLinkStrings.Link_Prompt_Invalid,
            UltraLinkCaptureStatus.WriteFailed => Strings.DeviceUltraLinkStrings.Link_Prompt_WriteFailed,
            UltraLinkCaptureStatus.Unsupported => Strings.DeviceUltraLinkStrings.Link_Prompt_Unsupported,
            _ => Strings.DeviceUltraLinkStrings.Link_Prompt_Blocked,
        };

        /// <summary>
        /// Words for a captured source. A direct button shows its number in the wheel's
        /// control layout; a dial or funky switch shows its one-based index.
        /// </summary>
        internal static string DescribeLinkSource(UltraLinkSourceKind kind, byte linkA, byte linkB, Wheel? wheel = null) => kind switch
        {
            UltraLinkSourceKind.Buttons => string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Link_SourceButtonsFormat,
                DirectButtonNumber(wheel, linkA),
                DirectButtonNumber(wheel, linkB)),
            UltraLinkSourceKind.PushEncoder => string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Link_SourcePushEncoderFormat,
                Wheel.EncoderDisplayNumberOf(wheel, linkA)),
            UltraLinkSourceKind.ThumbEncoder => string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Link_SourceThumbEncoderFormat,
                linkA + 1),
            UltraLinkSourceKind.FunkyEncoder => string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Link_SourceFunkySwitchFormat,
                linkA + 1),
            _ => Strings.DeviceUltraLinkStrings.Link_SourceNone
        };

        /// <summary>
        /// With a known wheel, the button number comes from that wheel's control layout. When no
        /// wheel is known or the lookup yields null, it falls back to the one-based index. Example:
        /// index 0 with no wheel gives 1.
        /// </summary>
        private static int DirectButtonNumber(Wheel? wheel, int index) =>
            (wheel is { } known ? WheelControlLayout.ForWheel(known.Id) : null)?.DirectButton(index) ?? index + 1;

        /// <summary>
        /// Writes the master switch, the enabled and inverted masks and the mode counts
        /// to the wheel, then reads the result back.
        /// </summary>
        [RelayCommand]
        private async Task ApplyConfigAsync()
        {
            // A block found before any device contact records Declined. A failure to enter the
            // gate later returns without setting any outcome.
            if (!CanWriteUltraLink("config", requiresConfig: true) ||
                BlockedBySharedBudget("config", frontButtonsWrite: false))
            {
                LastApplyOutcome = UltraLinkApplyOutcome.Declined;
                return;
            }
            var simOsAdapter = (SimOsUsbDeviceAdapter)DeviceAdapter!;
            var generation = _navigationGeneration;
            IUsbDeviceApi? connection = simOsAdapter.Device;
            int connectionGeneration = simOsAdapter.ConnectionGeneration;
            if (!await TryEnterDeviceCommandAsync())
                return;
            try
            {
                // Only the navigation is checked here; the core checks the connection itself and
                // marks the adapter incomplete when it has changed.
                if (IsCurrentNavigation(simOsAdapter, generation))
                    await ApplyConfigCoreAsync(simOsAdapter, generation, connection, connectionGeneration);
            }
            finally
            {
                ExitDeviceCommand();
            }
        }

        private async Task ApplyConfigCoreAsync(
            SimOsUsbDeviceAdapter simOsAdapter,
            long generation,
            IUsbDeviceApi? connection,
            int connectionGeneration)
        {
            // Bit i stands for encoder i, in one byte, so only encoders 0 to 7 can be represented.
            // Example: encoders 0 and 2 enabled, 2 and 3 inverted gives enabled 0b0101 (5) and
            // inverted 0b1100, which the mask below cuts to 0b0100 (4).
            byte enabled = 0;
            byte inverted = 0;
            for (var i = 0; i < Encoders.Count; i++)
            {
                if (Encoders[i].IsEnabled) enabled |= (byte)(1 << i);
                if (Encoders[i].IsInverted) inverted |= (byte)(1 << i);
            }
            // Inversion is kept only for enabled encoders.
            inverted &= enabled;

            byte master = MasterEnabled ? (byte)1 : (byte)0;
            byte[] modeCounts = BuildModeCounts();
            // These values are captured before any await, so edits made during the write do not
            // leak into what is recorded as written.
            long editRevision = _editRevision;
            var storesInversion = Encoders.Any(encoder => encoder.HasSegmentedDialArtwork);
            var settingsForWrite = _deviceSettings;

            // If the connection is already gone or replaced, nothing is sent, and the adapter id
            // is recorded as having an incomplete apply.
            if (connection is null || !IsSameConnection(simOsAdapter, connection, connectionGeneration))
            {
                _incompleteApplyAdapterIds.Add(simOsAdapter.Id);
                SetApplyOutcome(
                    UltraLinkApplyOutcome.NotWritten,
                    Strings.DeviceUltraLinkStrings.ApplyResult_NotWritten,
                    InfoBarSeverity.Error);
                return;
            }

            var configOutcome = UltraLinkWriteOutcome.NotAcknowledged;
            var modesOutcome = UltraLinkWriteOutcome.NotAcknowledged;
            // Makes at most three passes. Passes after the first show a Retrying attempt-of-3
            // message while the page is current. A pass ends the loop on a config outcome of
            // AcceptedRestarting or Refused, or when the connection changes. The modes are sent
            // only when the config outcome is not NotAcknowledged, and the loop stops once the
            // modes get any other outcome.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                if (attempt > 1 && IsCurrentNavigation(simOsAdapter, generation))
                {
                    SetApplyOutcome(
                        UltraLinkApplyOutcome.Retrying,
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Strings.DeviceUltraLinkStrings.ApplyResult_RetryingFormat,
                            attempt,
                            3),
                        InfoBarSeverity.Informational);
                }

                if (!IsTaken(configOutcome))
                    configOutcome = await simOsAdapter.SetUltralinkConfigAsync(master, enabled, inverted);
                if (configOutcome is UltraLinkWriteOutcome.AcceptedRestarting or UltraLinkWriteOutcome.Refused ||
                    !IsSameConnection(simOsAdapter, connection, connectionGeneration))
                {
                    break;
                }

                if (configOutcome != UltraLinkWriteOutcome.NotAcknowledged)
                {
                    modesOutcome = await simOsAdapter.SetUltralinkModesAsync(modeCounts);
                    if (modesOutcome != UltraLinkWriteOutcome.NotAcknowledged ||
                        !IsSameConnection(simOsAdapter, connection, connectionGeneration))
                    {
                        break;
                    }
                }
            }

            var configWritten = IsTaken(configOutcome);
            var modesWritten = IsTaken(modesOutcome);
            // Restart path: the inversion mask is saved before the navigation check, so it is
            // stored even if the page was left. Mode counts are flagged as unwritten when the
            // modes write was not taken and some encoder still has a mode-count edit pending.
            // Unlike the normal path, the restart claim is cleared and no read-back is attempted.
            if (configOutcome == UltraLinkWriteOutcome.AcceptedRestarting ||
                modesOutcome == UltraLinkWriteOutcome.AcceptedRestarting)
            {
                _incompleteApplyAdapterIds.Remove(simOsAdapter.Id);
                if (storesInversion && settingsForWrite is not null)
                    await PersistInvertedMaskAsync(settingsForWrite, inverted);
                if (!IsCurrentNavigation(simOsAdapter, generation))
                    return;
                _hasUnconfirmedWrite = true;
                _writtenMasterEnabled = master;
                _writtenEnabledMask = enabled;
                _writtenInvertedMask = inverted;
                _writtenEditRevision = editRevision;
                _modeCountsUnwritten = !modesWritten &&
                    Encoders.Any(encoder => encoder.HasPendingModeCountEdit);
                _restartClaimPending = false;
                AnnounceWheelRestart();
                return;
            }

            // The connection changed during the write: the adapter is marked incomplete, and the
            // error and read-back happen only while the page is still current.
            if (!IsSameConnection(simOsAdapter, connection, connectionGeneration))
            {
                _incompleteApplyAdapterIds.Add(simOsAdapter.Id);
                if (IsCurrentNavigation(simOsAdapter, generation))
                {
                    SetApplyOutcome(
                        UltraLinkApplyOutcome.NotWritten,
                        Strings.DeviceUltraLinkStrings.ApplyResult_NotWritten,
                        InfoBarSeverity.Error);
                    await ReadBackAppliedConfigAsync(simOsAdapter, generation, connection, connectionGeneration);
                }
                return;
            }

            // Incomplete applies are tracked by adapter id outside the navigation check, so the
            // mark survives leaving the page.
            if (!configWritten || !modesWritten)
                _incompleteApplyAdapterIds.Add(simOsAdapter.Id);
            else
                _incompleteApplyAdapterIds.Remove(simOsAdapter.Id);

            // The mask is saved only when both writes were taken, some encoder has segmented-dial
            // artwork, and settings were loaded. It goes to the settings object captured before
            // the writes.
            if (configWritten && modesWritten && storesInversion && settingsForWrite is not null)
                await PersistInvertedMaskAsync(settingsForWrite, inverted);

            if (!IsCurrentNavigation(simOsAdapter, generation))
                return;

            if (!configWritten || !modesWritten)
            {
                SetApplyOutcome(
                    UltraLinkApplyOutcome.NotWritten,
                    ExplainRefusal("config"),
                    InfoBarSeverity.Error);
                await ReadBackAppliedConfigAsync(simOsAdapter, generation, connection, connectionGeneration);
                return;
            }

            // Only a Retrying banner left by an earlier pass is cleared; any other outcome stays
            // visible.
            if (LastApplyOutcome == UltraLinkApplyOutcome.Retrying)
                ClearApplyOutcome();

            // Records what was sent, stamped with the edit revision captured before the write, and
            // only then runs the read-back that shows the firmware's applied state.
            _hasUnconfirmedWrite = true;
            _writtenMasterEnabled = master;
            _writtenEnabledMask = enabled;
            _writtenInvertedMask = inverted;
            _writtenEditRevision = editRevision;
            _modeCountsUnwritten = false;
            _restartClaimPending = true;
            IsReconnecting = false;
            await ReadBackAppliedConfigAsync(simOsAdapter, generation, connection, connectionGeneration);
        }

        /// <summary>
        /// NotAcknowledged counts as written here, so the read-back that follows is what
        /// shows whether the firmware really applied it.
        /// </summary>
        private static bool IsTaken(UltraLinkWriteOutcome outcome) => outcome is
            UltraLinkWriteOutcome.Accepted or
            UltraLinkWriteOutcome.AcceptedRestarting or
            UltraLinkWriteOutcome.NotAcknowledged;

        /// <summary>
        /// Updates the in-memory settings object and the persisted record together, and marks the
        /// inversion migration as applied in the persisted record.
        /// </summary>
        private Task PersistInvertedMaskAsync(DeviceSettings settingsForWrite, byte inverted)
        {
            settingsForWrite.UltraLinkInvertedMask = inverted;
            return _devicePersistence.UpdateDeviceSettingsAsync(
                settingsForWrite.DeviceId,
                settings =>
                {
                    settings.UltraLinkInvertedMask = inverted;
                    settings.UltraLinkInversionMigrationApplied = true;
                });
        }

        /// <summary>
        /// Requires the very same connection object, both sides still connected, and an unchanged
        /// generation; a reconnect that reuses the same object is caught by the generation check.
        /// </summary>
        private static bool IsSameConnection(
            SimOsUsbDeviceAdapter adapter,
            IUsbDeviceApi connection,
            int connectionGeneration) =>
            ReferenceEquals(adapter.Device, connection) &&
            connection.IsConnected &&
            adapter.IsConnected &&
            adapter.ConnectionGeneration == connectionGeneration;

        /// <summary>
        /// A null connection is never current, and the navigation must also still be current.
        /// </summary>
        private bool IsCurrentOperation(
            SimOsUsbDeviceAdapter adapter,
            long generation,
            IUsbDeviceApi? connection,
            int connectionGeneration) =>
            connection is not null &&
            IsCurrentNavigation(adapter, generation) &&
            IsSameConnection(adapter, connection, connectionGeneration);

        /// <summary>
        /// Refreshes from the wheel so the UI describes the firmware's applied state
        /// rather than the value just sent.
        /// </summary>
        private async Task ReadBackAppliedConfigAsync(
            SimOsUsbDeviceAdapter adapter,
            long generation,
            IUsbDeviceApi? connection,
            int connectionGeneration)
        {
            if (!IsCurrentOperation(adapter, generation, connection, connectionGeneration))
                return;
            // The run id decides who clears IsRefreshing: only the most recent run does. Example:
            // run 3 starts, run 4 starts, then run 3 finishes and leaves the indicator on until
            // run 4 ends.
            var runId = ++_refreshRunId;
            IsRefreshing = true;
            try
            {
                await RefreshCoreAsync(adapter, generation, connection, connectionGeneration);
            }
            finally
            {
                if (IsCurrentNavigation(adapter, generation) && runId == _refreshRunId)
                    IsRefreshing = false;
            }
        }

        /// <summary>
        /// Tells the device view model to expect a reconnect and arms the device manager to return
        /// to the UltraLink section, then shows the restarting state. With no device view model,
        /// both calls receive nothing or null.
        /// </summary>
        private void AnnounceWheelRestart()
        {
            DeviceViewModel?.ExpectPlannedReconnect();
            _deviceManagerService.ArmDeviceReturn(
                DeviceViewModel?.PersistentId,
                DevicePageSection.UltraLink);
            IsReconnecting = true;
            SetApplyOutcome(
                UltraLinkApplyOutcome.Restarting,
                SimOs.Resources.Strings.DeviceUltraLinkStrings.ApplyResult_Restarting,
                InfoBarSeverity.Informational);
        }
    }
}
