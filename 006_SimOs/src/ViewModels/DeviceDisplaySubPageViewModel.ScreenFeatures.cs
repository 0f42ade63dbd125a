/*
 * Holds screen-capability state for a display settings page. Screen-kind flags, the user's
 * encoding choices and the screen's reported feature set feed computed properties for toggle
 * states, gate reasons and the frame-rate cap. Each source property's attributes raise change
 * notifications for the computed properties that read it, so bindings refresh when any input
 * changes. MaxFps combines those inputs, and SelectedFrameRate snaps the stored target to that
 * cap. The save state is read from the Draft object's dirty flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Display;
using SimOs.Display.Contracts;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public partial class DeviceDisplaySubPageViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMjpegToggle))]
    [NotifyPropertyChangedFor(nameof(ShowPerformanceCaption))]
    [NotifyPropertyChangedFor(nameof(MaxFps))]
    [NotifyPropertyChangedFor(nameof(EffectiveDisplayTargetFps))]
    [NotifyPropertyChangedFor(nameof(SelectedFrameRate))]
    [NotifyPropertyChangedFor(nameof(IsHighFrameRateAvailable))]
    [NotifyPropertyChangedFor(nameof(Lz4StatusText))]
    [NotifyPropertyChangedFor(nameof(Lz4GateReason))]
    public partial bool IsMProScreen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPartialUpdatesToggle))]
    [NotifyPropertyChangedFor(nameof(ShowLz4Row))]
    public partial bool IsVoCoreScreen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxFps))]
    [NotifyPropertyChangedFor(nameof(EffectiveDisplayTargetFps))]
    [NotifyPropertyChangedFor(nameof(SelectedFrameRate))]
    [NotifyPropertyChangedFor(nameof(IsHighFrameRateAvailable))]
    public partial bool IsUsbd480NxScreen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxFps))]
    [NotifyPropertyChangedFor(nameof(EffectiveDisplayTargetFps))]
    [NotifyPropertyChangedFor(nameof(SelectedFrameRate))]
    [NotifyPropertyChangedFor(nameof(IsHighFrameRateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsPerformanceHintWarning))]
    [NotifyPropertyChangedFor(nameof(PerformanceHintText))]
    [NotifyPropertyChangedFor(nameof(MjpegToggleValue))]
    [NotifyPropertyChangedFor(nameof(Lz4StatusText))]
    [NotifyPropertyChangedFor(nameof(Lz4GateReason))]
    public partial bool MjpegEnabled { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxFps))]
    [NotifyPropertyChangedFor(nameof(EffectiveDisplayTargetFps))]
    [NotifyPropertyChangedFor(nameof(SelectedFrameRate))]
    [NotifyPropertyChangedFor(nameof(IsHighFrameRateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsPerformanceHintWarning))]
    [NotifyPropertyChangedFor(nameof(PerformanceHintText))]
    [NotifyPropertyChangedFor(nameof(PartialUpdatesToggleValue))]
    public partial bool PartialUpdatesEnabled { get; set; }

    /// <summary>
    /// The feature set is read by nearly every derived property, so assigning it notifies toggles,
    /// gate reasons and frame-rate values together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxFps))]
    [NotifyPropertyChangedFor(nameof(EffectiveDisplayTargetFps))]
    [NotifyPropertyChangedFor(nameof(SelectedFrameRate))]
    [NotifyPropertyChangedFor(nameof(IsHighFrameRateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsPerformanceHintWarning))]
    [NotifyPropertyChangedFor(nameof(PerformanceHintText))]
    [NotifyPropertyChangedFor(nameof(IsMjpegToggleEnabled))]
    [NotifyPropertyChangedFor(nameof(MjpegToggleValue))]
    [NotifyPropertyChangedFor(nameof(MjpegGateReason))]
    [NotifyPropertyChangedFor(nameof(IsPartialUpdatesToggleEnabled))]
    [NotifyPropertyChangedFor(nameof(PartialUpdatesToggleValue))]
    [NotifyPropertyChangedFor(nameof(PartialUpdatesGateReason))]
    [NotifyPropertyChangedFor(nameof(Lz4StatusText))]
    [NotifyPropertyChangedFor(nameof(Lz4GateReason))]
    public partial VoCoreDisplayFeatures? ScreenFeatures { get; set; }

    /// <summary>
    /// Null features count as available because null != false is true, so the toggle is disabled
    /// only when the feature is explicitly reported as unavailable.
    /// </summary>
    public bool IsMjpegToggleEnabled => ScreenFeatures?.IsMjpegAvailable != false;

    public bool IsPartialUpdatesToggleEnabled => ScreenFeatures?.IsPartialUpdatesAvailable != false;

    public bool MjpegToggleValue
    {
        // The toggle shows off while the feature is unavailable, but MjpegEnabled keeps the user's
        // choice, so the choice reappears if the features later allow it.
        get => MjpegEnabled && IsMjpegToggleEnabled;
        set => MjpegEnabled = value;
    }

    public bool PartialUpdatesToggleValue
    {
        get => PartialUpdatesEnabled && IsPartialUpdatesToggleEnabled;
        set => PartialUpdatesEnabled = value;
    }

    /// <summary>
    /// With no feature set, GateReason receives null for the feature status.
    /// </summary>
    public string MjpegGateReason => GateReason(ScreenFeatures?.Mjpeg, VoCoreFeature.Mjpeg);

    public string PartialUpdatesGateReason => GateReason(ScreenFeatures?.PartialUpdates, VoCoreFeature.PartialUpdates);

    /// <summary>
    /// USBD480 NX screens return a cap of 60 whatever the encoding settings. Other screens get
    /// their cap from the screen kind, the two encoding choices and the features.
    /// </summary>
    public int MaxFps => IsUsbd480NxScreen
        ? 60
        : DisplaySettingsSelection.MaxTargetFps(IsMProScreen, MjpegEnabled, PartialUpdatesEnabled, ScreenFeatures);

    public bool IsHighFrameRateAvailable => FrameRateOptions.IsHighAvailable(MaxFps);

    public int SelectedFrameRate
    {
        // The stored target is not clamped here. The getter reports the value from Snap, so
        // DisplayTargetFps can stay above the current cap.
        get => FrameRateOptions.Snap(DisplayTargetFps, MaxFps);
        set
        {
            if (value == DisplayTargetFps)
            {
                return;
            }

            // This ignores a binding that echoes back the snapped value while the stored target is
            // above the cap. For example, with a stored 120, a cap of 60 and a getter showing 60,
            // writing 60 leaves 120 stored for when the cap rises again.
            if (value == SelectedFrameRate && DisplayTargetFps > MaxFps)
            {
                return;
            }

            DisplayTargetFps = value;
        }
    }

    [ObservableProperty]
    public partial bool SaveFailed { get; set; }

    public bool HasUnsavedChanges => Draft.IsDirty;

    /// <summary>
    /// The localized text is chosen from the same dirty flag that HasUnsavedChanges exposes.
    /// </summary>
    public string SaveStateText => Draft.IsDirty
        ? DeviceDisplayStrings.SaveState_Unsaved
        : DeviceDisplayStrings.SaveState_Saved;
}
