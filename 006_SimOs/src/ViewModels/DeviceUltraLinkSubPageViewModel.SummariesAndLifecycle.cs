/*
 * Builds the read-only text and numbers that the UltraLink page shows, and runs the page's
 * lifecycle. The summaries are worked out on every read from Config, Status, WheelNumbering, the
 * encoder view models and the front-panel button share, so they only update when a change
 * notification is raised for them. InitializeAsync binds the page to the selected device's
 * adapter, CleanupAsync detaches it, and Dispose tears it down. Each of these three bumps a
 * navigation generation, and IsCurrentNavigation rechecks it after every await. Device commands
 * pass through a counted gate, so the gate is disposed only after its last user leaves.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models.Data;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using Wpf.Ui.TaskBar;
using Strings = SimOs.Resources.Strings;

namespace SimOs.ViewModels
{
    [ServiceRegistration]
    public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// True only for a SimOsUsbDeviceAdapter that supports button modes and has reported at
        /// least one setting. A null settings list makes the `?.Count &gt; 0` test false.
        /// </summary>
        public bool CanUseButtonModes
        {
            get
            {
                return DeviceAdapter is SimOsUsbDeviceAdapter adapter
                    && adapter.SupportsButtonModes
                    && adapter.ButtonModeSettings?.Count > 0;
            }
        }
        public bool ShowsButtonModes => false;

        /// <summary>
        /// Worked out again on each read and never cached. Anything that changes Config or
        /// _configRequestFailed must call NotifyConfigurationStatusChanged so the bindings read it
        /// again.
        /// </summary>
        public DeviceSectionStatus ConfigurationStatus
        {
            get { return ResolveConfigurationStatus(Config, _configRequestFailed); }
        }
        public bool ShowsConfigurationSurface => CanUseUltraLink && ConfigurationStatus.RendersContent;
        public bool ShowsConfigurationNotice => CanUseUltraLink && ConfigurationStatus.RendersNotice;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActionBlockedMessage))]
        private string? actionBlockedMessage;

        public bool HasActionBlockedMessage => !string.IsNullOrEmpty(ActionBlockedMessage);

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasApplyResultMessage))]
        private string? applyResultMessage;

        [ObservableProperty]
        private InfoBarSeverity applyResultSeverity = InfoBarSeverity.Informational;

        [ObservableProperty]
        private UltraLinkApplyOutcome lastApplyOutcome;

        public bool HasApplyResultMessage => !string.IsNullOrEmpty(ApplyResultMessage);

        public bool HasEncoders => Encoders.Count > 0;
        /// <summary>
        /// With no encoders, Any is false, so only a pending master-enable edit counts.
        /// </summary>
        public bool HasPendingChanges => _masterEnabledEditPending || Encoders.Any((UltraLinkEncoderViewModel encoder) => encoder.HasPendingEdits);
        public bool IsShowingProjectedAllocation => HasPendingChanges;

        /// <summary>
        /// While edits are pending, the projected text is formatted from Config.ButtonsUsed and
        /// Config.ButtonBudget. It does not use the pending counts computed below.
        /// </summary>
        public string AllocationStateSummary => IsShowingProjectedAllocation
            ? Config is null
                ? Strings.DeviceUltraLinkStrings.Allocation_ShowingProjectedUnknown
                : string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Allocation_ShowingProjectedFormat, Config.ButtonsUsed, Config.ButtonBudget)
            : Strings.DeviceUltraLinkStrings.Allocation_ShowingApplied;

        /// <summary>
        /// Reconnecting takes precedence over everything else. With the master switch on but no
        /// Status yet, the text reads as unavailable.
        /// </summary>
        public string StatusSummary => IsReconnecting
            ? Strings.DeviceUltraLinkStrings.Status_Reconnecting
            : MasterEnabled
                ? Status is null
                    ? Strings.DeviceUltraLinkStrings.Status_Unavailable
                    : string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Status_ReadyFormat, Status.SlotCount)
                : Strings.DeviceUltraLinkStrings.Status_MasterDisabled;

        /// <summary>
        /// Example: a budget of 40, 4 front buttons, and two enabled encoders with 3 and 5 modes.
        /// Pending use is 16 + 4 = 20, 20 buttons remain, and the maximum is (40 - 4) / 2 = 18
        /// modes.
        /// </summary>
        public string BudgetSummary
        {
            get
            {
                if (Config is not null)
                {
                    return string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.DeviceUltraLinkStrings.Budget_Format,
                        PendingSharedButtonUse,
                        Config.ButtonBudget,
                        PendingButtonsRemaining,
                        MaxModesFromBudget);
                }
                return Strings.DeviceUltraLinkStrings.Budget_Unavailable;
            }
        }

        public double BudgetUsedFraction
        {
            get
            {
                // A zero budget returns 0 instead of dividing by zero.
                if (Config is null || Config.ButtonBudget == 0)
                {
                    return 0.0;
                }
                // Over-allocation is capped at 1.0. For example, 44 of 40 buttons gives 1.0, not
                // 1.1.
                return Math.Clamp((double)PendingSharedButtonUse / Config.ButtonBudget, 0.0, 1.0);
            }
        }

        public string ButtonUsageStat => Config is null
            ? Strings.DeviceUltraLinkStrings.Stat_Unavailable
            : string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Stat_UsageFormat, PendingSharedButtonUse, Config.ButtonBudget);

        /// <summary>
        /// Counts whole pairs only, so 5 remaining buttons show as 2.
        /// </summary>
        public string FreeSlotsStat => Config is null
            ? Strings.DeviceUltraLinkStrings.Stat_Unavailable
            : PendingFreeButtonPairs.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Leaves out the front buttons. Each mode takes two buttons, so this equals the sum of the
        /// clamped mode counts of the enabled encoders.
        /// </summary>
        public string ActiveModesStat => Config is null
            ? Strings.DeviceUltraLinkStrings.Stat_Unavailable
            : (PendingButtonUse / 2).ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Math.Round uses round-half-to-even by default, so a fraction of 0.625 shows as 62, not
        /// 63.
        /// </summary>
        public string BudgetUsedPercentText => Config is null
            ? Strings.DeviceUltraLinkStrings.Stat_Unavailable
            : string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Stat_PercentFormat,
                (int)Math.Round(BudgetUsedFraction * 100.0));

        public string AllocationPolicyDescription => SelectedAllocationPolicy.Description;

        /// <summary>
        /// The checks run in order: missing config, master switch off, then no native buttons,
        /// which uses a format without the main button count. The free-pair count comes from the
        /// pending values, so unapplied encoder edits already change it.
        /// </summary>
        public string AppliedAllocationSummary
        {
            get
            {
                if (Config is null)
                {
                    return Strings.DeviceUltraLinkStrings.Budget_Unavailable;
                }

                if (!MasterEnabled)
                {
                    return Strings.DeviceUltraLinkStrings.Allocation_MasterDisabled;
                }

                if (Config.MainButtonCount <= 0)
                {
                    return string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.DeviceUltraLinkStrings.Allocation_AppliedNoNativeFormat,
                        SelectedAllocationPolicy.Name,
                        PendingFreeButtonPairs);
                }

                return string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Allocation_AppliedFormat,
                    SelectedAllocationPolicy.Name,
                    PendingFreeButtonPairs,
                    Config.MainButtonCount);
            }
        }

        public string ReorderNumberingSummary => Strings.DeviceUltraLinkStrings.Allocation_ReorderBehavior;

        public string WheelNumberingSummary
        {
            get
            {
                // An AllocationPolicy of 1 maps to the stable name. Any other value on a non-null
                // numbering maps to the compact name. A null numbering fails the `== 1` test and
                // falls through to the unknown text.
                string policy = WheelNumbering?.AllocationPolicy == 1
                    ? string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Numbering_WheelPolicyFormat, Strings.DeviceUltraLinkStrings.Allocation_StableName)
                    : WheelNumbering is null
                        ? Strings.DeviceUltraLinkStrings.Numbering_WheelPolicyUnknown
                        : string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Numbering_WheelPolicyFormat, Strings.DeviceUltraLinkStrings.Allocation_CompactName);
                return policy;
            }
        }

        public string WheelNumberingDetailText
        {
            get
            {
                UltraLinkNumbering? numbering = WheelNumbering;
                if (numbering is null)
                {
                    return Strings.DeviceUltraLinkStrings.Numbering_WheelPolicyUnknown;
                }

                // Makes one part per slot, numbered from 1. An enabled slot lists its first
                // RequestedModes pair bases, separated by spaces, and Take simply stops if there
                // are fewer bases. A numbering with no slots yields an empty string.
                IEnumerable<string> parts = numbering.Slots.Select((slot, index) => slot.Enabled
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.DeviceUltraLinkStrings.Numbering_WheelSlotFormat,
                        index + 1,
                        slot.RequestedModes,
                        string.Join(" ", slot.PairBases.Take(slot.RequestedModes)))
                    : string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Numbering_WheelSlotOffFormat, index + 1));
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// A null config counts as usable, because it has not been received yet. A received config
        /// with a budget of 0 or less is marked not applicable. dataArrived follows whether a
        /// config exists, and loadFinished follows only the request-failure flag.
        /// </summary>
        internal static DeviceSectionStatus ResolveConfigurationStatus(UltralinkConfig? config, bool requestFailed)
        {
            bool hasUsableConfiguration = config is null || config.ButtonBudget > 0;
            return DeviceSectionStatus.Create(
                hasUsableConfiguration,
                dataArrived: config is not null,
                loadFinished: requestFailed,
                notApplicable: (Strings.DeviceUltraLinkStrings.Config_NotApplicable_Title, Strings.DeviceUltraLinkStrings.Config_NotApplicable_Description),
                waiting: (Strings.DeviceUltraLinkStrings.Config_Waiting_Title, Strings.DeviceUltraLinkStrings.Config_Waiting_Description),
                failed: (Strings.DeviceUltraLinkStrings.Config_Failed_Title, Strings.DeviceUltraLinkStrings.Config_Failed_Description));
        }

        /// <summary>
        /// Raises the status property and every property that depends on it, then logs the status
        /// that results.
        /// </summary>
        private void NotifyConfigurationStatusChanged()
        {
            OnPropertyChanged(nameof(ConfigurationStatus));
            OnPropertyChanged(nameof(ShowsConfigurationSurface));
            OnPropertyChanged(nameof(ShowsConfigurationNotice));
            OnPropertyChanged(nameof(ShowsCachedRefreshWarning));
            DeviceSectionStatusLog.Record(_logger, "UltraLink", ConfigurationStatus);
        }

        /// <summary>
        /// Each enabled encoder adds its mode count, clamped to 0–12, times two buttons. A count of
        /// 15 adds 24 and a count of -1 adds 0.
        /// </summary>
        private int PendingButtonUse => Encoders.Where((UltraLinkEncoderViewModel encoder) => encoder.IsEnabled).Sum((UltraLinkEncoderViewModel encoder) => Math.Clamp(encoder.ModeCount, 0, 12) * 2);

        /// <summary>
        /// Adds the front buttons, which draw from the same budget as the encoders.
        /// </summary>
        private int PendingSharedButtonUse => PendingButtonUse + _frontBudgetButtons;

        /// <summary>
        /// Floored at 0, so over-allocation shows no buttons remaining instead of a negative
        /// number.
        /// </summary>
        private int PendingButtonsRemaining => Config is null ? 0 : Math.Max(0, Config.ButtonBudget - PendingSharedButtonUse);

        /// <summary>
        /// Ignores how the encoders use the budget now. It splits what is left after the front
        /// buttons into pairs, so a budget of 40 with 5 front buttons gives 35 / 2 = 17.
        /// </summary>
        private int MaxModesFromBudget => Config is null ? 0 : Math.Max(0, Config.ButtonBudget - _frontBudgetButtons) / 2;

        private int PendingFreeButtonPairs => PendingButtonsRemaining / 2;

        public async Task InitializeAsync()
        {
            // After disposal, navigation does nothing and leaves the state untouched.
            if (_disposed)
            {
                return;
            }

            SuspendLighting();
            // A new generation makes any earlier InitializeAsync or refresh that is still running
            // give up at its next IsCurrentNavigation check.
            long generation = ++_navigationGeneration;
            _isNavigationActive = true;
            ActionBlockedMessage = null;
            ClearApplyOutcome();
            // Without a device view model, the call returns with navigation marked active but no
            // adapter bound again.
            if (DeviceViewModel is null)
            {
                return;
            }

            // When the page switches to another adapter, pending name edits are flushed to the old
            // one first. If another navigation began during the flush, this one is abandoned.
            if (DeviceAdapter is not null && DeviceAdapter.Id != DeviceViewModel.AdapterId)
            {
                await FlushNamesAsync();
                if (generation != _navigationGeneration)
                {
                    return;
                }
            }

            if (DeviceAdapter is not null)
            {
                // The handler is unhooked before every rebind, even for the same adapter. It is
                // hooked again only after the later currency check, so it is never attached twice.
                DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            }

            // The lookup can return null. The capability flags are computed from DeviceAdapter, so
            // they are announced straight after the assignment.
            IUsbDeviceAdapter adapter = DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
            OnPropertyChanged(nameof(CanUseUltraLink));
            OnPropertyChanged(nameof(CanUseButtonModes));
            OnPropertyChanged(nameof(CanUsePowerMonitoring));
            NotifyConfigurationStatusChanged();
            if (adapter is null)
            {
                RefreshLightingContext();
                IsRefreshing = false;
                Config = null;
                Status = null;
                // Announced a second time because Config was cleared after the first announcement.
                NotifyConfigurationStatusChanged();
                return;
            }

            // An adapter listed here shows a not-written error outcome whenever the page returns
            // to it.
            if (_incompleteApplyAdapterIds.Contains(adapter.Id))
            {
                SetApplyOutcome(
                    UltraLinkApplyOutcome.NotWritten,
                    Strings.DeviceUltraLinkStrings.ApplyResult_NotWritten,
                    InfoBarSeverity.Error);
            }

            // _loadedAdapterId is set only after the names load successfully. A navigation
            // abandoned before that point repeats this full reset on the next visit.
            bool isNewDevice = _loadedAdapterId != adapter.Id;
            if (isNewDevice)
            {
                IsRefreshing = false;
                Config = null;
                Status = null;
                // discardPending drops every local button-mode edit instead of reconciling it with
                // the report.
                ApplyButtonModeSettings(null, discardPending: true);
                _configRequestFailed = false;
                _configReceiptAwaited = false;
                NotifyConfigurationStatusChanged();
            }
            if (isNewDevice)
            {
                EditingEncoder = null;
                IsMasterNoticeOpen = false;
                ClearPendingEdits();
                ClearLinkSession();
                // Falls back to default settings when nothing is stored. The result is kept only
                // if this navigation is still current after the await.
                DeviceSettings settings = await _devicePersistence.LoadDeviceSettingsAsync(adapter.Id) ??
                    DeviceSettings.CreateDefault(adapter.Id);
                if (!IsCurrentNavigation(adapter, generation))
                {
                    return;
                }
                _deviceSettings = settings;
            }

            // For the same device, names are reloaded only when this reports that the shared names
            // changed.
            bool sharedNamesChanged = await LoadSharedNamesAsync(adapter);
            if (!IsCurrentNavigation(adapter, generation))
            {
                return;
            }
            // The adapter and joystick are subscribed only after the currency check, so an
            // abandoned call leaves no handlers behind.
            adapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
            SubscribeToJoystick(adapter.Joystick);
            BuildEncoders(adapter.GetCapability<EncoderCapability>(), adapter.GetCapability<SegmentedEncoderDialCapability>());
            if (isNewDevice)
            {
                LoadNamesFromSettings();
                _namesDirty = false;
                ClearNameEdits();
                _loadedAdapterId = adapter.Id;
            }
            else if (sharedNamesChanged)
            {
                LoadNamesFromSettings();
            }

            MigrateArtemisInversionDefault();
            ApplyArtemisInversionDefault();

            if (adapter is SimOsUsbDeviceAdapter simOsAdapter)
            {
                ApplyAdapterSnapshots(simOsAdapter);
                if (CanUseUltraLink)
                {
                    // The refresh is stored and not awaited, so InitializeAsync returns before it
                    // finishes. It receives the generation of this navigation.
                    _navigationRefresh = RefreshAfterPaintAsync(simOsAdapter, generation);
                }
                else if (simOsAdapter.SupportsButtonModes)
                {
                    // Awaited only when UltraLink is unavailable but button modes are supported.
                    // Its return value is not used here.
                    await simOsAdapter.GetButtonModesAsync();
                }
            }
            // The final inversion default and the lighting start run only if nothing replaced this
            // navigation during the awaits above.
            if (IsCurrentNavigation(adapter, generation))
            {
                ApplyArtemisInversionDefault();
                BeginLightingNavigation();
            }
        }

        /// <summary>
        /// Bumping the generation makes any running InitializeAsync, refresh or power start give
        /// up. DeviceAdapter and _loadedAdapterId are kept, so returning to the same device skips
        /// the new-device reset.
        /// </summary>
        public async Task CleanupAsync()
        {
            SuspendLighting();
            ++_navigationGeneration;
            _isNavigationActive = false;
            IsRefreshing = false;
            IsMasterNoticeOpen = false;
            _configReceiptAwaited = false;
            if (DeviceAdapter is not null)
            {
                DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            }
            // Power polling is stopped before the joystick is detached and the names are flushed.
            await StopPowerMonitoringAsync();
            SubscribeToJoystick(null);
            await FlushNamesAsync();
        }

        public void Dispose()
        {
            TaskCompletionSource? powerMonitoringStop;
            // The flag is set under the same lock that TryEnterDeviceCommandAsync and
            // StartPowerMonitoringAsync use. A second Dispose returns here, and no new command or
            // power loop can start after this point.
            lock (_deviceCommandGateSync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                powerMonitoringStop = _powerMonitoringStop;
                // With commands still in flight, the gate stays alive, and the last
                // FinishDeviceCommand disposes it.
                if (_deviceCommandUsers == 0)
                {
                    _deviceCommandGate.Dispose();
                }
            }
            DisposeLighting();
            // The stop source was captured under the lock and is completed outside it, which ends
            // any polling loop that is still waiting on it.
            powerMonitoringStop?.TrySetResult();
            IsPowerMonitoringActive = false;
            ++_navigationGeneration;
            _isNavigationActive = false;
            if (DeviceAdapter is not null)
            {
                DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            }
            _budgetCoordinator.Changed -= OnSharedBudgetChanged;
            SubscribeToJoystick(null);
        }

        /// <summary>
        /// The caller is counted as a user before it waits on the gate, so Dispose cannot dispose
        /// the gate under a waiter. Returns false once disposed. A true result must be paired with
        /// ExitDeviceCommand.
        /// </summary>
        private async Task<bool> TryEnterDeviceCommandAsync()
        {
            lock (_deviceCommandGateSync)
            {
                if (_disposed)
                {
                    return false;
                }
                ++_deviceCommandUsers;
            }

            try
            {
                await _deviceCommandGate.WaitAsync();
                return true;
            }
            catch
            {
                // If the wait throws, the user count is undone before the exception is rethrown.
                FinishDeviceCommand();
                throw;
            }
        }

        private void ExitDeviceCommand()
        {
            // The gate is released before FinishDeviceCommand because that call may dispose the
            // gate when it is the last user after Dispose.
            _deviceCommandGate.Release();
            FinishDeviceCommand();
        }

        private void FinishDeviceCommand()
        {
            lock (_deviceCommandGateSync)
            {
                --_deviceCommandUsers;
                // Only the last user to leave after Dispose disposes the gate, which happens at
                // most once because the count reaches zero only once.
                if (_disposed && _deviceCommandUsers == 0)
                {
                    _deviceCommandGate.Dispose();
                }
            }
        }

        private bool IsCurrentNavigation(IUsbDeviceAdapter adapter, long generation)
        {
            // All five conditions must hold. Together they detect disposal, cleanup, a newer
            // navigation, a swapped adapter, or a change of the selected device.
            return !_disposed
                && _isNavigationActive
                && generation == _navigationGeneration
                && DeviceAdapter == adapter
                && DeviceViewModel?.AdapterId == adapter.Id;
        }

        public async Task StartPowerMonitoringAsync()
        {
            if (_disposed)
            {
                return;
            }
            if (!CanUsePowerMonitoring || DeviceAdapter is not SimOsUsbDeviceAdapter adapter)
            {
                _logger.LogWarning("UltraLink power monitoring did not start. Adapter is {0} and reports no power estimate.", DeviceAdapter?.GetType().Name ?? "null");
                IsPowerMonitoringUnavailable = true;
                return;
            }

            IsPowerMonitoringUnavailable = false;
            // The generation is captured before any earlier polling loop is stopped, so a
            // navigation that happens during that stop cancels this start.
            long generation = _navigationGeneration;
            await StopPowerMonitoringAsync();
            if (!IsCurrentNavigation(adapter, generation))
            {
                return;
            }
            // The sample history is reset before the first sample, which RefreshPowerAsync takes
            // and awaits before the loop starts.
            _powerSamples.Clear();
            _lastPowerEstimateSnapshot = null;
            PowerSampleCount = 0;
            PowerHistoryPoints = new PointCollection();
            IsPowerMonitoringActive = true;
            await RefreshPowerAsync();
            // Dispose reads _powerMonitoringStop under this same lock. Either it sees the new stop
            // source and completes it, or this check sees _disposed and returns.
            lock (_deviceCommandGateSync)
            {
                if (!IsCurrentNavigation(adapter, generation))
                {
                    return;
                }
                // RunContinuationsAsynchronously stops the polling loop's continuation from
                // running inline inside whoever calls TrySetResult.
                _powerMonitoringStop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _powerMonitoringTask = PollPowerAsync(adapter, _powerMonitoringStop.Task);
            }
        }

        internal void ApplyPowerSnapshots(SimOsUsbDeviceAdapter adapter)
        {
            // Off the UI thread, the call is re-run there synchronously through Invoke. With no
            // Application, it runs on the calling thread.
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ApplyPowerSnapshots(adapter));
                return;
            }

            ApplyPowerEstimate(adapter.PowerEstimate);
            ApplyPowerCalibration(adapter.PowerCalibration);
            ApplyPowerLimit(adapter.PowerLimit);
        }

        internal void ApplyAdapterSnapshots(SimOsUsbDeviceAdapter adapter)
        {
            // This method does not switch threads itself. ApplyWheelNumbering and
            // ApplyButtonModeSettings switch to the UI thread on their own.
            ApplyDeviceState(adapter.UltralinkConfig, adapter.UltralinkStatus);
            ApplyLinkCapture(adapter.UltraLinkCapture);
            ApplyButtonModeSettings(adapter.ButtonModeSettings);
            ApplyWheelNumbering(adapter.UltraLinkNumbering);
            ApplyBiteTrims(adapter.SmartControls);
            OnPropertyChanged(nameof(CanUseButtonModes));
            OnPropertyChanged(nameof(ShowsButtonModes));
            OnPropertyChanged(nameof(ButtonModesRestartPending));
            RefreshLightingContext();
        }

        internal void ApplyWheelNumbering(UltraLinkNumbering? numbering)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ApplyWheelNumbering(numbering));
                return;
            }

            // Stores the result of Clone rather than the adapter's own instance. Null clears the
            // numbering.
            WheelNumbering = numbering?.Clone();
        }

        internal void ApplyButtonModeSettings(
            IReadOnlyList<ButtonModeSetting>? settings,
            bool discardPending = false)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ApplyButtonModeSettings(settings, discardPending));
                return;
            }

            // Keeps an array copy of the reported settings, or null when nothing was reported.
            _reportedButtonModeSettings = settings?.ToArray();

            if (discardPending)
            {
                // Handlers are unhooked before clearing so the removed rows no longer raise events
                // on this view model.
                foreach (ButtonModeSettingViewModel mode in ButtonModes)
                {
                    mode.PropertyChanged -= OnButtonModePropertyChanged;
                }
                ButtonModes.Clear();
            }

            settings ??= [];
            for (int index = 0; index < settings.Count; index++)
            {
                if (index < ButtonModes.Count)
                {
                    ButtonModeSettingViewModel current = ButtonModes[index];
                    // A row is kept when it matches the report and has no edits, or when it
                    // differs and holds a local edit. A row is replaced when its edit now equals
                    // the report, or when the hardware changed an unedited row.
                    if ((current.ToSetting() == settings[index]) != current.HasPendingChanges)
                    {
                        continue;
                    }
                    current.PropertyChanged -= OnButtonModePropertyChanged;
                }

                // Rows are numbered from 1 in the order the settings were reported.
                ButtonModeSettingViewModel replacement = new(index + 1, settings[index]);
                replacement.PropertyChanged += OnButtonModePropertyChanged;
                if (index < ButtonModes.Count)
                {
                    ButtonModes[index] = replacement;
                }
                else
                {
                    ButtonModes.Add(replacement);
                }
            }

            // Keep retained local edits only contiguously: authority cannot determine the
            // firmware numbering of a hardware snapshot that omits an earlier edited mode.
            int retainedCount = settings.Count;
            // Rows past the end of the report are kept up to the last one with pending edits. With
            // a report of 2 and 5 rows where only the row at index 3 is edited, retainedCount
            // becomes 4. The unedited row at index 2 stays and index 4 is dropped.
            for (int index = settings.Count; index < ButtonModes.Count; index++)
            {
                if (ButtonModes[index].HasPendingChanges)
                {
                    retainedCount = index + 1;
                }
            }

            // Rows are removed from the end, and each handler is unhooked before its row is
            // dropped.
            while (ButtonModes.Count > retainedCount)
            {
                ButtonModes[^1].PropertyChanged -= OnButtonModePropertyChanged;
                ButtonModes.RemoveAt(ButtonModes.Count - 1);
            }

            // The pending flags and the shared budget readouts are refreshed after every
            // reconcile, including a reconcile that changed nothing.
            OnPropertyChanged(nameof(HasPendingButtonModeChanges));
            OnPropertyChanged(nameof(HasUnavailableButtonModeChanges));
            OnPropertyChanged(nameof(ShowsButtonModes));
            RefreshSharedBudgetReadouts();
        }
    }
}
