/*
 * Holds the display sub-page's bindable state for profile management, screen-specific performance
 * toggles and the text explaining why LZ4 is gated, dashboard layout and colorway selection with
 * its preview, and the message shown when the display process gives up. Generated observable
 * properties raise change notifications for the computed properties that depend on them and
 * re-query command CanExecute, so the view stays current without manual raising. The profile
 * command predicates block while IsSwitchingProfile is true. Computed members read state kept
 * elsewhere in the class, such as ScreenFeatures, IsMProScreen and IsVoCoreScreen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Core;
using SimOs.Core.Display;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Dashboard.Models;
using SimOs.Display.Contracts;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media.Imaging;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public partial class DeviceDisplaySubPageViewModel
{
    /// <summary>
    /// Falls back to the localized unknown-wheel label when the adapter, its wheel or the wheel's
    /// name is null.
    /// </summary>
    private string WheelName =>
        DeviceAdapter?.Wheel?.Name
        ?? SimOs.Resources.Strings.DeviceDisplayStrings.Profile_UnknownWheel;

    [ObservableProperty] private ObservableCollection<SimOs.Core.Display.Profiles.DisplayProfile> profiles = new();
    /// <summary>
    /// Changing the selection re-evaluates CanEditSelectedProfile and the rename and delete
    /// commands, so their enabled state follows the newly selected profile.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanEditSelectedProfile))]
    [NotifyCanExecuteChangedFor(nameof(StartRenameProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [ObservableProperty] private SimOs.Core.Display.Profiles.DisplayProfile? selectedProfile;
    /// <summary>
    /// False both when nothing is selected and when the selected profile is a default one.
    /// </summary>
    public bool CanEditSelectedProfile => SelectedProfile is { IsDefault: false };
    [NotifyCanExecuteChangedFor(nameof(CommitRenameProfileCommand))]
    [ObservableProperty] private bool isRenamingProfile;
    [ObservableProperty] private string? profileRenameText;
    [NotifyCanExecuteChangedFor(nameof(CommitRenameProfileCommand))]
    [ObservableProperty] private string? profileNameError;
    /// <summary>
    /// Only this class can set the flag; each change re-queries the create, rename and delete
    /// commands so they disable during a switch.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(NewProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartRenameProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [ObservableProperty] public partial bool IsSwitchingProfile { get; private set; }

    /// <summary>
    /// Creation is also blocked in preview-only mode, while the modify check below does not look at
    /// that flag.
    /// </summary>
    private bool CanCreateProfile() => !IsSwitchingProfile && !IsPreviewOnly;
    private bool CanModifySelectedProfile() => CanEditSelectedProfile && !IsSwitchingProfile;

    public bool ShowMjpegToggle => IsMProScreen;
    public bool ShowPartialUpdatesToggle => IsVoCoreScreen;
    public bool ShowLz4Row => IsVoCoreScreen;
    /// <summary>
    /// Reports On only when the screen features say LZ4 is available and MJPEG is not active on an
    /// MPro screen; a null ScreenFeatures gives Off.
    /// </summary>
    public string Lz4StatusText => ScreenFeatures is { IsLz4Available: true } && !IsMjpegInUse
        ? SimOs.Resources.Strings.CommonStrings.On
        : SimOs.Resources.Strings.CommonStrings.Off;

    public string? Lz4GateReason
    {
        get
        {
            // With no feature data there is no reason to show, so the view gets null.
            if (ScreenFeatures is not { } features)
                return null;

            // The too-old case formats with the floor carried by the features object, whereas
            // GateReason takes the floor from VoCoreFeatureGate.Floor.
            if (features.Lz4 is VoCoreFeatureStatus.FirmwareTooOld)
                return string.Format(
                    CultureInfo.CurrentCulture,
                    SimOs.Resources.Strings.DeviceDisplayStrings.Performance_GateFirmwareTooOld,
                    features.Lz4Floor.ToString(2),
                    features.Firmware?.ToString(2));

            // When LZ4 is available, the only possible reason is MJPEG being in use; otherwise the
            // status is mapped by GateReason.
            return features.IsLz4Available
                ? IsMjpegInUse ? SimOs.Resources.Strings.DeviceDisplayStrings.Performance_Lz4MjpegInUse : null
                : GateReason(features.Lz4, VoCoreFeature.Lz4);
        }
    }

    private bool IsMjpegInUse => IsMProScreen && MjpegToggleValue;

    public bool ShowPerformanceCaption => IsMProScreen;

    public bool IsPerformanceHintWarning
    {
        get
        {
            // The warning needs all three conditions: the target rate snaps to the 60 window, at
            // least one of MJPEG or partial updates is off, and both toggles are enabled. For
            // example, a 60 target with MJPEG on, partial updates off and both toggles enabled
            // gives a warning.
            var window = FrameRateOptions.Snap(DisplayTargetFps, 60);
            return window == 60
                   && (!MjpegEnabled || !PartialUpdatesEnabled)
                   && IsMjpegToggleEnabled
                   && IsPartialUpdatesToggleEnabled;
        }
    }

    /// <summary>
    /// Returns null for any status not listed, including a null status, which hides the gate text.
    /// </summary>
    private string? GateReason(VoCoreFeatureStatus? status, VoCoreFeature feature) =>
        status switch
        {
            VoCoreFeatureStatus.FirmwareTooOld => string.Format(
                CultureInfo.CurrentCulture,
                SimOs.Resources.Strings.DeviceDisplayStrings.Performance_GateFirmwareTooOld,
                VoCoreFeatureGate.Floor(feature).ToString(2),
                ScreenFeatures?.Firmware?.ToString(2)),
            VoCoreFeatureStatus.FirmwareUnknown => SimOs.Resources.Strings.DeviceDisplayStrings.Performance_GateFirmwareUnknown,
            VoCoreFeatureStatus.ScreenUnsupported => SimOs.Resources.Strings.DeviceDisplayStrings.Performance_GateScreenUnsupported,
            _ => null,
        };

    public string PerformanceHintText =>
        IsPerformanceHintWarning
            ? SimOs.Resources.Strings.DeviceDisplayStrings.Performance_HintWarning
            : SimOs.Resources.Strings.DeviceDisplayStrings.Performance_Hint;
    [ObservableProperty]
    private bool isDashboardSharingVisible;
    /// <summary>
    /// Changing the layout refreshes the preview info bar, the caption and whether export can run.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
    [NotifyPropertyChangedFor(nameof(PreviewCaption))]
    [NotifyCanExecuteChangedFor(nameof(ExportDashboardCommand))]
    [ObservableProperty]
    private string? selectedLayoutId;

    [NotifyPropertyChangedFor(nameof(PreviewCaption))]
    [ObservableProperty]
    private IReadOnlyList<DashboardLayout> availableLayouts = [];

    [ObservableProperty]
    private string? selectedColorwayId;

    [NotifyPropertyChangedFor(nameof(IsColorwayRowVisible))]
    [ObservableProperty]
    private IReadOnlyList<DashboardColorway> availableColorways = [];

    public bool IsColorwayRowVisible => AvailableColorways.Count > 1;
    /// <summary>
    /// A new preview bitmap refreshes the resolution text shown with it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(PreviewResolutionText))]
    [ObservableProperty]
    private WriteableBitmap? dashboardPreview;

    [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
    [ObservableProperty]
    private bool isPreviewAvailable;

    /// <summary>
    /// Giving up affects both the info bar and whether the take-over action from SimHub is offered.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
    [NotifyPropertyChangedFor(nameof(ShowTakeDisplayFromSimHubAction))]
    [NotifyCanExecuteChangedFor(nameof(TakeDisplayFromSimHubCommand))]
    [ObservableProperty]
    private bool displayProcessGaveUp;

    [NotifyPropertyChangedFor(nameof(DisplayGaveUpMessage))]
    [NotifyPropertyChangedFor(nameof(ShowTakeDisplayFromSimHubAction))]
    [NotifyPropertyChangedFor(nameof(TakeDisplayFromSimHubActionText))]
    [NotifyCanExecuteChangedFor(nameof(TakeDisplayFromSimHubCommand))]
    [ObservableProperty]
    private DisplayUnavailableReason displayUnavailableReason = DisplayUnavailableReason.None;

    /// <summary>
    /// Match arms are tried in order, so InUse with the screen held by another program must come
    /// before the plain InUse arm; None and any other reason fall through to the generic message.
    /// </summary>
    public string DisplayGaveUpMessage => DisplayUnavailableReason switch
    {
        DisplayUnavailableReason.NotConnected => SimOs.Resources.Strings.DeviceDisplayStrings.DisplayGaveUp_NotConnected_Message,
        DisplayUnavailableReason.InUse when Ownership?.Screen == ScreenOwner.OtherProgram
            => SimOs.Resources.Strings.DeviceDisplayStrings.DisplayGaveUp_InUse_OtherProgram_Message,
        DisplayUnavailableReason.InUse => SimOs.Resources.Strings.DeviceDisplayStrings.DisplayGaveUp_InUse_Message,
        _ => SimOs.Resources.Strings.DeviceDisplayStrings.DisplayGaveUp_Message,
    };
}
