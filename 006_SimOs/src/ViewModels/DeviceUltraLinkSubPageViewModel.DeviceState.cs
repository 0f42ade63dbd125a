/*
 * Holds the observable state behind the UltraLink sub-page: power calibration and limits,
 * button-mode edits, allocation and numbering choices, the device's configuration and status,
 * refresh flags and link-capture progress. The source-generated properties raise change
 * notifications for the computed properties listed with them. Bindings on those derived values
 * therefore re-read when Config, Status, LinkCapture or SelectedLinkEncoder changes. The computed
 * getters combine these with private fields to decide what the page shows and which link actions
 * are enabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Models.Data;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty]
    public partial int PowerCalibrationSupplyMillivolts { get; set; }

    [ObservableProperty]
    public partial int PowerCalibrationLedCount { get; set; }

    [ObservableProperty]
    public partial bool PowerLimitEnabled { get; set; }
    [ObservableProperty]
    public partial int PowerLimitMilliamps { get; set; }

    [ObservableProperty]
    public partial int PowerDimFactorPercent { get; set; }

    [ObservableProperty]
    public partial bool IsPowerMonitoringActive { get; set; }

    public bool HasPendingButtonModeChanges => ButtonModes.Any(row => row.HasPendingChanges);

    /// <summary>
    /// Adapters other than SimOsUsbDeviceAdapter always yield false here.
    /// </summary>
    public bool ButtonModesRestartPending => DeviceAdapter is SimOsUsbDeviceAdapter adapter
        && adapter.ButtonModesRestartPending;

    /// <summary>
    /// Rows past the count the device reported are edits it cannot take. For example, with 4
    /// reported settings and 6 rows, only rows 5 and 6 are checked. When nothing was reported, the
    /// count is 0 and every row is checked.
    /// </summary>
    public bool HasUnavailableButtonModeChanges =>
        ButtonModes.Skip(_reportedButtonModeSettings?.Count ?? 0).Any(row => row.HasPendingChanges);

    public int EncoderColumns => _encoderColumns;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllocationPolicyDescription))]
    [NotifyPropertyChangedFor(nameof(AppliedAllocationSummary))]
    public partial UltraLinkButtonAllocationPolicyOption SelectedAllocationPolicy { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WheelNumberingSummary))]
    [NotifyPropertyChangedFor(nameof(WheelNumberingDetailText))]
    public partial UltraLinkNumbering WheelNumbering { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusSummary))]
    [NotifyPropertyChangedFor(nameof(AppliedAllocationSummary))]
    public partial bool MasterEnabled { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BudgetSummary))]
    [NotifyPropertyChangedFor(nameof(AllocationStateSummary))]
    [NotifyPropertyChangedFor(nameof(ConfigurationStatus))]
    [NotifyPropertyChangedFor(nameof(ShowsConfigurationSurface))]
    [NotifyPropertyChangedFor(nameof(ShowsConfigurationNotice))]
    [NotifyPropertyChangedFor(nameof(ShowsCachedRefreshProgress))]
    [NotifyPropertyChangedFor(nameof(ShowsCachedRefreshWarning))]
    [NotifyPropertyChangedFor(nameof(IsLinkEncoderOff))]
    [NotifyPropertyChangedFor(nameof(LinkEncoderOffText))]
    [NotifyPropertyChangedFor(nameof(CanStartLinkCapture))]
    public partial UltralinkConfig? Config { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusSummary))]
    public partial UltralinkStatus? Status { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsCachedRefreshProgress))]
    [NotifyPropertyChangedFor(nameof(ShowsCachedRefreshWarning))]
    public partial bool IsRefreshing { get; set; }

    /// <summary>
    /// Config being non-null means earlier data is on screen, so a refresh in progress is shown
    /// over the cached values.
    /// </summary>
    public bool ShowsCachedRefreshProgress => Config is not null && IsRefreshing;

    /// <summary>
    /// The warning shows only after a refresh ends with a failed request while the cached Config
    /// remains displayed.
    /// </summary>
    public bool ShowsCachedRefreshWarning => Config is not null && _configRequestFailed && !IsRefreshing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusSummary))]
    public partial bool IsReconnecting { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LinkPromptText))]
    [NotifyPropertyChangedFor(nameof(IsLinkCaptureRunning))]
    [NotifyPropertyChangedFor(nameof(HasStagedLink))]
    [NotifyPropertyChangedFor(nameof(CanStartLinkCapture))]
    [NotifyPropertyChangedFor(nameof(CanRemoveLink))]
    public partial UltraLinkCaptureSnapshot? LinkCapture { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartLinkCapture))]
    [NotifyPropertyChangedFor(nameof(CanRemoveLink))]
    [NotifyPropertyChangedFor(nameof(IsLinkEncoderOff))]
    [NotifyPropertyChangedFor(nameof(LinkEncoderOffText))]
    public partial UltraLinkEncoderViewModel? SelectedLinkEncoder { get; set; }

    public bool IsLinkCaptureRunning => LinkCapture?.IsSessionActive ?? false;

    public bool HasStagedLink => LinkCapture?.HasStagedLink ?? false;

    /// <summary>
    /// Capture is blocked while a session runs, when no encoder is selected, or when the selected
    /// encoder is off and enabling it would need a reboot.
    /// </summary>
    public bool CanStartLinkCapture => !IsLinkCaptureRunning && SelectedLinkEncoder is not null && !LinkEncoderOffRequiresReboot;

    /// <summary>
    /// EnabledMask keeps one bit per encoder index. For example, index 2 tests bit value 4, and a
    /// mask of 0b1011 gives 0b1011 &amp; 4 = 0, so that encoder is off.
    /// </summary>
    public bool IsLinkEncoderOff => Config is { } config
        && SelectedLinkEncoder is { } encoder
        && (config.EnabledMask & (1 << encoder.Index)) == 0;

    /// <summary>
    /// IsLinkEncoderOff already requires a Config, so this holds when the device's master switch is
    /// not on, or a local master-switch edit has not yet been applied.
    /// </summary>
    private bool LinkEncoderOffRequiresReboot => IsLinkEncoderOff
        && (Config?.MasterEnabled != true || MasterSwitchChangePending);

    /// <summary>
    /// An edit counts as pending only while its flag is set and the local value still differs from
    /// the device's value. Toggling back to the device's value clears the pending state.
    /// </summary>
    private bool MasterSwitchChangePending => _masterEnabledEditPending
        && MasterEnabled != Config?.MasterEnabled;

    public string LinkEncoderOffText => DescribeLinkEncoderOff();

    /// <summary>
    /// Removing a link is offered only for an encoder that already has one, and never during a
    /// capture session.
    /// </summary>
    public bool CanRemoveLink => !IsLinkCaptureRunning && SelectedLinkEncoder is { HasLink: true };

    public string LinkPromptText => DescribeLinkPrompt();

    public bool CanUseUltraLink => UltraLinkAvailability.IsAvailable(DeviceAdapter);
}
