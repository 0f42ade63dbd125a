/*
 * Covers three jobs in the device general sub-page view model: switching the wheel type,
 * validating the bite point, and the smart-controls section, which holds acceleration-source
 * summaries, per-rotary role hints and the front-button mode editor. Front-button rows are rebuilt
 * from the adapter's ButtonModeSettings by ApplyFrontButtonSettings, which keeps a row the user
 * has edited while the device still reports a different value. SaveFrontButtons rechecks the
 * budget through _frontButtonsSaveBlock, writes the rows through the adapter, then re-reads the
 * modes or arms a device return for the restart. Role hints come from ResolveSmartControlRoles,
 * which flattens all rotaries into one 14-entry index space. Most members act only when
 * DeviceAdapter is a SimOsUsbDeviceAdapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SimOs.Controls.Validation;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Shared.Devices;
using SimOs.Views.Pages.Device;
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SimOs.ViewModels
{
    public partial class DeviceGeneralSubPageViewModel : ViewModelBase
    {
        [RelayCommand]
        private async Task SetWheelTypeAsync(WheelType wheelType)
        {
            // Returns without changes unless the adapter is the USB adapter; the pattern also
            // captures its current wheel type for the no-op check below.
            if (DeviceAdapter is not SimOsUsbDeviceAdapter { WheelType: var currentWheelType } simOsAdapter)
            {
                return;
            }

            if (currentWheelType == wheelType)
            {
                return;
            }

            // The selection and the pending flag are set before the await, so the UI shows the
            // chosen type while the switch runs; the failure branch rolls both back.
            SelectedWheelType = wheelType;
            IsWheelTypeChangePending = true;
            // Whether the new wheel keeps or resets the stored settings is read before the switch.
            var keepsSettings = simOsAdapter.WheelTypeChangeKeepsSettings;
            var resetsSettings = simOsAdapter.WheelTypeChangeInitializesSettings;
            var success = await simOsAdapter.ChangeWheelTypeAsync(wheelType).ConfigureAwait(true);
            // The two success notices are checked independently, so both are shown if the adapter
            // reports that the change both keeps and initializes settings.
            if (success && resetsSettings)
            {
                _snackbarService?.Show(
                    DialogStrings.WheelTypeUpdate_SettingsResetTitle,
                    DialogStrings.WheelTypeUpdate_SettingsResetMessage,
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(8));
            }
            if (success && keepsSettings)
            {
                _snackbarService?.Show(
                    DialogStrings.WheelTypeUpdate_SettingsKeptTitle,
                    DialogStrings.WheelTypeUpdate_SettingsKeptMessage,
                    ControlAppearance.Caution,
                    null,
                    TimeSpan.FromSeconds(8));
            }
            if (!success)
            {
                IsWheelTypeChangePending = false;
                // After a failed change the selection is re-read from the adapter, not from the
                // argument, so the UI matches the wheel type the adapter still reports.
                SelectedWheelType = simOsAdapter.WheelType;
                _snackbarService?.Show(
                    DialogStrings.WheelTypeUpdate_FailedTitle,
                    DialogStrings.WheelTypeUpdate_FailedMessage,
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(5));
                return;
            }

            // On success the pending flag is cleared here only when the device is not
            // reconnecting; while it reconnects the flag is left set.
            if (DeviceViewModel?.ConnectionState != DeviceConnectionState.Reconnecting)
            {
                IsWheelTypeChangePending = false;
            }
        }

        /// <summary>
        /// Static validator resolved through the validation context; the cast throws if the
        /// validated instance is not this view model. The bounds are read from BitePointMin and
        /// BitePointMax each time it runs.
        /// </summary>
        public static ValidationResult ValidateBitePointValue(double value, ValidationContext context)
        {
            var viewModel = (DeviceGeneralSubPageViewModel)context.ObjectInstance;
            var validationRule = new DoubleRangeValidationRule
            {
                Minimum = viewModel.BitePointMin,
                Maximum = viewModel.BitePointMax
            };

            var result = validationRule.Validate(value, CultureInfo.CurrentCulture);
            // A null result also counts as success, because only a result with IsValid false
            // fails; the error text is attached to the BitePointValue member.
            return result is not { IsValid: false }
                ? ValidationResult.Success!
                : new ValidationResult(result.ErrorContent?.ToString(), new[] { nameof(BitePointValue) });
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AccelerationEditorButtonText))]
        public partial bool IsAccelerationEditorOpen { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FrontButtonEditorButtonText))]
        public partial bool IsFrontButtonEditorOpen { get; set; }

        /// <summary>
        /// An empty status hides the status row through HasFrontButtonsStatus.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFrontButtonsStatus))]
        public partial string FrontButtonsStatusText { get; set; } = string.Empty;

        public string AccelerationEditorButtonText => IsAccelerationEditorOpen
            ? DeviceGeneralStrings.SmartControls_Done
            : DeviceGeneralStrings.SmartControls_Acceleration_Choose;

        public string FrontButtonEditorButtonText => IsFrontButtonEditorOpen
            ? DeviceGeneralStrings.SmartControls_Done
            : DeviceGeneralStrings.SmartControls_FrontButtons_Edit;

        /// <summary>
        /// Builds one group per encoder kind that has enabled sources, listing their 1-based
        /// positions within that kind; with no enabled source in any kind it returns the "none"
        /// text.
        /// </summary>
        public string SmartControlsAccelerationSummary
        {
            get
            {
                var groups = new List<string>();
                AppendSummaryGroup(groups, SmartControlPushSources, DeviceGeneralStrings.SmartControls_Acceleration_PushGroup);
                AppendSummaryGroup(groups, SmartControlThumbSources, DeviceGeneralStrings.SmartControls_Acceleration_ThumbGroup);
                AppendSummaryGroup(groups, SmartControlFunkySources, DeviceGeneralStrings.SmartControls_Acceleration_FunkyGroup);

                return groups.Count == 0
                    ? DeviceGeneralStrings.SmartControls_Acceleration_SummaryNone
                    : string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_Acceleration_SummaryFormat, string.Join(DeviceGeneralStrings.SmartControls_ListSeparator, groups));
            }
        }

        /// <summary>
        /// Example: 14 sources with 3 enabled formats the count text with 3 and 14.
        /// </summary>
        public string SmartControlsAccelerationCount =>
            string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_Acceleration_CountFormat, SmartControlAccelerationSources.Count(static source => source.IsEnabled), SmartControlAccelerationSources.Count);

        public bool HasSmartControlPushSources => SmartControlPushSources.Count > 0;
        public bool HasSmartControlThumbSources => SmartControlThumbSources.Count > 0;
        public bool HasSmartControlFunkySources => SmartControlFunkySources.Count > 0;

        /// <summary>
        /// Inverse view of SmartControlsLocalFeedbackEnabled. Assigning true turns feedback off and
        /// assigning false is ignored, so feedback can only be turned back on through the enabled
        /// property.
        /// </summary>
        public bool SmartControlsLocalFeedbackDisabled
        {
            get => !SmartControlsLocalFeedbackEnabled;
            set
            {
                if (value)
                {
                    SmartControlsLocalFeedbackEnabled = false;
                }
            }
        }

        /// <summary>
        /// False for adapters without button-mode support and for an empty button list.
        /// </summary>
        public bool ShowFrontButtons => DeviceAdapter is SimOsUsbDeviceAdapter { SupportsButtonModes: true } && FrontButtons.Count > 0;

        public string FrontButtonsSummary
        {
            get
            {
                if (FrontButtons.Count == 0)
                {
                    return string.Empty;
                }

                // Picks the singular or plural button format from the count.
                var buttons = FrontButtons.Count == 1
                    ? DeviceGeneralStrings.SmartControls_FrontButtons_SummaryButtonsOne
                    : DeviceGeneralStrings.SmartControls_FrontButtons_SummaryButtonsOther;
                var buttonSummary = string.Format(CultureInfo.CurrentCulture, buttons, FrontButtons.Count);
                // Counts rows whose mode is not Normal. Example: 4 buttons with one set to
                // Secondary formats the changed text with the 4-button summary and 1.
                var changed = FrontButtons.Count(button => button.Mode != ButtonMode.Normal);
                return changed == 0
                    ? string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_FrontButtons_SummaryAllNormal, buttonSummary)
                    : string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_FrontButtons_SummaryChangedFormat, buttonSummary, changed);
            }
        }

        public string FrontButtonsDetails => string.Join(Environment.NewLine, FrontButtons.Select(FormatFrontButtonDetail));

        public bool HasPendingFrontButtonChanges => FrontButtons.Any(button => button.HasPendingChanges);

        public bool HasFrontButtonsStatus => FrontButtonsStatusText.Length > 0;

        /// <summary>
        /// Read live from the adapter, so it has no backing field and depends on change
        /// notifications raised elsewhere.
        /// </summary>
        public bool FrontButtonsRestartPending =>
            DeviceAdapter is SimOsUsbDeviceAdapter { ButtonModesRestartPending: true };

        /// <summary>The in-flight front-button save's task, set by the save command
        ///  so the finished save can be awaited; the last save stays observable.</summary>
        internal Task? FrontButtonsWriteTask { get; private set; }

        /// <summary>The plain-language budget notice over the pending front-button
        ///  set. Empty hides the row; the Save command's CanExecute is the hard gate.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFrontButtonsBudgetNotice))]
        public partial string FrontButtonsBudgetNotice { get; private set; } = string.Empty;

        public bool HasFrontButtonsBudgetNotice => FrontButtonsBudgetNotice.Length > 0;

        /// <summary>Derives every stream's secondary role from the pending link
        ///  tree: per index the adjusts role carries the adjusted stream's display
        ///  number and the selects role the other stream that chain covers.</summary>
        internal static (SmartControlRole Role, int Other)[] ResolveSmartControlRoles(
            WheelSettingsSnapshot? settings, UltraLinkCaptureSnapshot? capture)
        {
            // Index space: 0–4 push encoders, 5–10 thumb encoders, 11–13 funky switches. Every
            // entry starts as the default role with 0 and is returned unchanged when there are no
            // settings or the master link is off.
            var roles = new (SmartControlRole, int)[14];
            if (settings == null || !settings.UltraLinkMasterEnabled)
            {
                return roles;
            }

            var adjusts = new List<(int Target, int Display)>();
            foreach (var pending in settings.UltraLinkSlots)
            {
                var index = pending.PhysicalIndex;
                // Only enabled slots with applied modes on a push encoder (physical index below 5)
                // add roles.
                if (!pending.IsEnabled || pending.AppliedModes == 0 || index >= 5)
                {
                    continue;
                }

                // Uses the captured slot at the same physical index when a capture exists and
                // covers it; otherwise observed is null.
                var observed = capture?.Slots is { } slots && index < slots.Count
                    ? slots[index]
                    : null;
                // A linked slot's parent is mapped into the flat index space by kind offset, and
                // an unknown kind gives no parent; an unlinked or uncaptured slot is its own
                // parent. Example: slot 2 linked to thumb LinkA 1 gives parent 6.
                var parentIndex = observed?.IsLinked == true
                    ? observed.Kind switch
                    {
                        UltraLinkSourceKind.PushEncoder => (int?)observed.LinkA,
                        UltraLinkSourceKind.ThumbEncoder => 5 + observed.LinkA,
                        UltraLinkSourceKind.FunkyEncoder => 11 + observed.LinkA,
                        _ => null
                    }
                    : index;
                // Inversion swaps which end adjusts and which selects. For slot 2 with parent 6,
                // normally roles[6] becomes (Selects, 3) and 2 is queued to adjust; inverted,
                // roles[2] becomes (Selects, 3) and 6 adjusts.
                var adjustTarget = pending.RolesInverted ? parentIndex : index;
                var selectTarget = pending.RolesInverted ? index : parentIndex;
                if (selectTarget is { } selected && selected < roles.Length)
                {
                    roles[selected] = (SmartControlRole.Selects, index + 1);
                }

                if (adjustTarget is { } adjusted)
                {
                    adjusts.Add((adjusted, index + 1));
                }
            }

            // Adjusts are written only after every Selects, so an Adjusts wins any index both
            // claim. An unlinked slot 2 therefore ends as (Adjusts, 3), not Selects. Targets
            // outside the 14 entries are dropped.
            foreach (var adjust in adjusts.Where(entry => entry.Target < roles.Length))
            {
                roles[adjust.Target] = (SmartControlRole.Adjusts, adjust.Display);
            }

            return roles;
        }

        /// <summary>
        /// Positions are 1-based within the given sequence and counted before filtering, so
        /// disabled sources leave gaps; a group with no enabled source adds nothing.
        /// </summary>
        static void AppendSummaryGroup(List<string> groups, IEnumerable<SmartControlToggleViewModel> sources, string groupFormat)
        {
            var names = sources
                .Select((source, position) => (Source: source, Position: position))
                .Where(entry => entry.Source.IsEnabled)
                .Select(entry => (entry.Position + 1).ToString(CultureInfo.CurrentCulture))
                .ToArray();
            if (names.Length == 0)
            {
                return;
            }

            // Example: names 1, 2 and 4 join 1 and 2 with the list separator, then the pair format
            // combines that text with 4; a single name is used as is.
            var list = names.Length == 1
                ? names[0]
                : string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_ListPairFormat, string.Join(DeviceGeneralStrings.SmartControls_ListSeparator, names[..^1]), names[^1]);
            groups.Add(string.Format(CultureInfo.CurrentCulture, groupFormat, list));
        }

        /// <summary>The control's own name for a rotary: the active wheel's
        ///  display number for push encoders, the per-kind ordinal otherwise.</summary>
        static string SmartControlSourceLabel(int rotaryIndex, SimOs.Models.Wheel? wheel)
        {
            // Push encoders use the wheel's display number; thumb and funky indices are rebased to
            // 1, so index 5 is thumb 1 and index 11 is funky 1.
            return rotaryIndex switch
            {
                < 5 => string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_Source_PushEncoder, SimOs.Models.Wheel.EncoderDisplayNumberOf(wheel, rotaryIndex)),
                < 11 => string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_Source_ThumbEncoder, rotaryIndex - 5 + 1),
                _ => string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.SmartControls_Source_FunkySwitch, rotaryIndex - 11 + 1)
            };
        }

        [RelayCommand]
        private void ToggleAccelerationEditor()
        {
            // The button text follows through NotifyPropertyChangedFor on the flag.
            IsAccelerationEditorOpen = !IsAccelerationEditorOpen;
        }

        [RelayCommand]
        private void ToggleFrontButtonEditor()
        {
            // Same pattern as the acceleration editor toggle.
            IsFrontButtonEditorOpen = !IsFrontButtonEditorOpen;
        }

        [RelayCommand]
        private void RevertFrontButtons()
        {
            FrontButtonsStatusText = string.Empty;
            // discardPending forces every row to be recreated from the adapter's current values;
            // without the USB adapter the settings are null and the list is emptied.
            ApplyFrontButtonSettings((DeviceAdapter as SimOsUsbDeviceAdapter)?.ButtonModeSettings, discardPending: true);
        }

        [RelayCommand(CanExecute = nameof(CanSaveFrontButtons))]
        private Task SaveFrontButtons()
        {
            // The task is kept after it completes, so a caller can still await or inspect the last
            // save.
            FrontButtonsWriteTask = WriteFrontButtonsAsync();
            return FrontButtonsWriteTask;
        }

        /// <summary>The write gate: any reason in the save block disables Save.</summary>
        private bool CanSaveFrontButtons() => _frontButtonsSaveBlock.Length == 0;

        private async Task WriteFrontButtonsAsync()
        {
            // With no USB adapter or no rows, nothing is written and the status is left unchanged.
            if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter || FrontButtons.Count == 0)
            {
                return;
            }

            // The budget is recomputed just before writing, because CanExecute may reflect an
            // older state; a block stops the write, is shown as the status, and is logged with
            // both check results.
            RefreshFrontButtonBudget();
            if (_frontButtonsSaveBlock.Length > 0)
            {
                FrontButtonsStatusText = _frontButtonsSaveBlock;
                _logger?.LogWarning("Front button save not sent: {0}; combined {1}; write {2}", _frontButtonsSaveBlock,
                    _frontButtonsCombinedCheck?.ToString() ?? "unknown", _frontButtonsWriteCheck?.ToString() ?? "unknown");
                return;
            }
            // Every row is sent, whether or not it has pending edits.
            var outcome = await adapter.SetButtonModesAsync(
                FrontButtons.Select(button => button.ToSetting()).ToList()).ConfigureAwait(true);
            if (outcome == ButtonModesWriteOutcome.NotAccepted)
            {
                // On refusal the status takes the explained shared-budget reason, with the generic
                // save-failure text passed as fallback.
                FrontButtonsStatusText = ExplainSharedBudgetRefusal(
                    "Front button save", DeviceGeneralStrings.SmartControls_FrontButtons_SaveFailed);
                return;
            }

            FrontButtonsStatusText = string.Empty;
            if (outcome == ButtonModesWriteOutcome.AcceptedRestarting)
            {
                // The wheel restarts itself once the command lands: say so, and re-read
                // what the firmware restored after the boot instead of the pending echo.
                FrontButtonsStatusText = DeviceGeneralStrings.SmartControls_FrontButtons_Restarting;
                // Registers this device's persistent id and the General section with the device
                // manager before the restart; the id is null when there is no device view model.
                _deviceManagerService.ArmDeviceReturn(DeviceViewModel?.PersistentId, SimOs.Views.Pages.Device.DevicePageSection.General);
            }
            else
            {
                // When no restart is needed, the modes are read back from the device after the
                // write.
                await adapter.GetButtonModesAsync().ConfigureAwait(true);
            }
        }

        [RelayCommand]
        private async Task RestartFrontButtonsWheel()
        {
            // Acts only when the adapter reports that a restart is pending for the button modes.
            if (DeviceAdapter is not SimOsUsbDeviceAdapter { ButtonModesRestartPending: true } adapter)
            {
                return;
            }

            // The status and the armed return are set before the restart is awaited; a failed
            // restart changes the status text but does not undo the armed return.
            FrontButtonsStatusText = DeviceGeneralStrings.SmartControls_FrontButtons_Restarting;
            _deviceManagerService.ArmDeviceReturn(DeviceViewModel?.PersistentId, SimOs.Views.Pages.Device.DevicePageSection.General);
            if (!await adapter.RestartToApplyButtonModesAsync().ConfigureAwait(true))
            {
                FrontButtonsStatusText = DeviceGeneralStrings.SmartControls_FrontButtons_RestartFailed;
            }
        }

        /// <summary>
        /// These properties are computed without backing fields, so callers must raise this after
        /// any source toggle or list change.
        /// </summary>
        void NotifySmartControlSummaryChanged()
        {
            OnPropertyChanged(nameof(SmartControlsAccelerationSummary));
            OnPropertyChanged(nameof(SmartControlsAccelerationCount));
            OnPropertyChanged(nameof(HasSmartControlPushSources));
            OnPropertyChanged(nameof(HasSmartControlThumbSources));
            OnPropertyChanged(nameof(HasSmartControlFunkySources));
        }

        /// <summary>Recomputes every row's role hint from one pending-tree derivation:
        ///  adjusted streams are "Adjusts {N}", streams selecting another parent are
        ///  "Selects {N}", all others get the own hint.</summary>
        void RefreshSmartControlRoles()
        {
            var adapter = DeviceAdapter as SimOsUsbDeviceAdapter;
            var roles = ResolveSmartControlRoles(adapter?.WheelSettingsSnapshot, adapter?.UltraLinkCapture);
            foreach (var source in SmartControlAccelerationSources)
            {
                // Sources whose index lies outside the role table get the Own role.
                var (role, other) = source.EncoderIndex < roles.Length
                    ? roles[source.EncoderIndex]
                    : (SmartControlRole.Own, 0);
                // other is a 1-based slot number, so other − 1 turns it back into a rotary index
                // before the wheel's display number is looked up.
                var hint = role switch
                {
                    SmartControlRole.Adjusts => string.Format(CultureInfo.CurrentCulture,
                        DeviceGeneralStrings.SmartControls_Hint_Adjusts,
                        SimOs.Models.Wheel.EncoderDisplayNumberOf(DeviceAdapter?.Wheel, other - 1)),
                    SmartControlRole.Selects => string.Format(CultureInfo.CurrentCulture,
                        DeviceGeneralStrings.SmartControls_Hint_Selects,
                        SimOs.Models.Wheel.EncoderDisplayNumberOf(DeviceAdapter?.Wheel, other - 1)),
                    _ => DeviceGeneralStrings.SmartControls_Hint_Own
                };
                // The second argument is false only for Selects rows.
                source.ApplyRole(hint, role != SmartControlRole.Selects);
            }
        }

        void ApplyFrontButtonSettings(IReadOnlyList<ButtonModeSetting>? settings, bool discardPending = false)
        {
            // Off the UI thread the call is re-run synchronously on the dispatcher; with no WPF
            // application it runs inline.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // The list is rebuilt on the UI thread only.
                dispatcher.Invoke(() => ApplyFrontButtonSettings(settings, discardPending));
                return;
            }

            // Null settings become an empty list, which clears every row.
            settings ??= Array.Empty<ButtonModeSetting>();
            // The layout is looked up by the adapter wheel's id; without a wheel slots is null and
            // default numbering is used below.
            var slots = (DeviceAdapter as SimOsUsbDeviceAdapter)?.Wheel is { } wheel
                        ? WheelControlLayout.ForWheel(wheel.Id)
                        : null;
            var next = new List<ButtonModeSettingViewModel>();
            for (var index = 0; index < settings.Count; index++)
            {
                var existing = index < FrontButtons.Count ? FrontButtons[index] : null;
                // A row is kept only when pending edits are not discarded, it has pending changes,
                // and the device still reports a different value. Example: button 2 edited to
                // Secondary while the device reports Normal is kept; once the device reports
                // Secondary, a fresh row replaces it.
                var keepPending = !discardPending
                                  && existing is { HasPendingChanges: true }
                                  && existing.ToSetting() != settings[index];
                next.Add(keepPending ? existing! : ButtonModeSettingViewModel.Create(index + 1, settings[index], slots));
            }
            // Secondary and layered-hold buttons each claim a hold output, counting down from 128.
            var holdCursor = 128;
            for (var index = 0; index < next.Count; index++)
            {
                int? sourceOutput = null;
                // The hold output follows the device-reported mode, not a kept row's pending mode.
                // Example: buttons 1 and 3 in Secondary get 128 and 127.
                if (settings[index].Mode is ButtonMode.Secondary or ButtonMode.LayeredHold)
                {
                    sourceOutput = holdCursor;
                    holdCursor--;
                }
                // Without a layout the direct output is the 1-based button index.
                next[index].MapOutputs(slots?.DirectButton(index) ?? index + 1, sourceOutput);
            }
            // Dropped rows are unsubscribed and only new rows are subscribed, so kept rows are
            // never subscribed twice.
            foreach (var old in FrontButtons.Except(next))
            {
                old.PropertyChanged -= OnFrontButtonPropertyChanged;
            }
            foreach (var added in next.Except(FrontButtons))
            {
                added.PropertyChanged += OnFrontButtonPropertyChanged;
            }
            // The bound collection is cleared and refilled in place, and the dependent summaries
            // and visibility are refreshed afterwards.
            FrontButtons.Clear();
            foreach (var item in next)
            {
                FrontButtons.Add(item);
            }
            NotifyFrontButtonsChanged();
            OnPropertyChanged(nameof(ShowFrontButtons));
        }
    }
}
