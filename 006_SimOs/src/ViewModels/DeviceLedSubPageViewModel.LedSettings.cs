using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Diagnostics;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Core.Led.Engine;
using SimOs.Models.Data;
using SimOs.ViewModels.Catalog;
using SimOs.ViewModels.Led;
using SimOs.ViewModels.Led.Effects;
using SimOs.Resources.Strings;
using CoreDevices = SimOs.Core.Devices;
using SimOs.Services.Sharing;
using System.Linq;
using System.Threading.Tasks;

namespace SimOs.ViewModels;

public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Returns null when the selected owner is not among the choices, including when nothing is
    /// selected.
    /// </summary>
    public LedPaintingOwnerChoice? SelectedPaintingOwnerChoice =>
        PaintingOwnerChoices.FirstOrDefault(choice => choice.Editor == RulesWorkspace.SelectedOwner);

    /// <summary>
    /// Human-readable guidance shown by the Painting tab about which
    /// individual-LED rule can be targeted.
    /// </summary>
    public string PaintingOwnerGuidance
    {
        get
        {
            // With no individual-LED rules there is nothing to choose, which is a different
            // message from having rules that are all ineligible.
            if (PaintingOwnerChoices.Count == 0)
            {
                return LedWorkspaceStrings.Painting_NoIndividualLedRules_Message;
            }

            return PaintingOwnerChoices.Any(static choice => choice.IsAvailable)
                ? LedWorkspaceStrings.Painting_ChooseOwner_Message
                : LedWorkspaceStrings.Painting_NoEligibleOwner_Message;
        }
    }

    /// <summary>
    /// Concise summary of the selected owner's current storage target for the
    /// Painting tab.
    /// </summary>
    public string PaintingOwnerCoverageSummary
    {
        get
        {
            var owner = RulesWorkspace.SelectedOwner;
            // Returns an empty string rather than null when no owner is selected, so bindings show
            // nothing.
            if (owner == null)
            {
                return string.Empty;
            }

            // The switch falls back to the whole-device text, so an unrecognised target kind still
            // yields a readable summary. For example, Groups with ids 2 and 5 formats as "2, 5".
            var target = owner.TargetKind switch
            {
                RuleTargetKind.WholeDevice => LedWorkspaceStrings.Painting_TargetWholeDevice,
                RuleTargetKind.Cluster => string.Format(
                    CultureInfo.CurrentCulture,
                    LedWorkspaceStrings.Painting_TargetCluster_Format,
                    owner.TargetClusterOrGroup),
                RuleTargetKind.Group => string.Format(
                    CultureInfo.CurrentCulture,
                    LedWorkspaceStrings.Painting_TargetGroups_Format,
                    string.Join(", ", owner.TargetIds)),
                RuleTargetKind.Selection => LedWorkspaceStrings.Painting_TargetIndividualLeds,
                RuleTargetKind.ByRole => string.Format(
                    CultureInfo.CurrentCulture,
                    LedWorkspaceStrings.Painting_TargetRole_Format,
                    owner.TargetRole),
                _ => LedWorkspaceStrings.Painting_TargetWholeDevice
            };

            return string.Format(
                CultureInfo.CurrentCulture,
                LedWorkspaceStrings.Painting_Coverage_Format,
                target);
        }
    }

    /// <summary>
    /// FlagColorMap presentations that can be selected from the Painting tab.
    /// </summary>
    public IReadOnlyList<string> PaintingPresentationIds => _paintingFlagEditor?.PresentationIds ?? Array.Empty<string>();

    public bool HasPaintingPresentations => _paintingFlagEditor != null;

    public string? SelectedPaintingPresentationId
    {
        get => Painting?.SelectedPresentationId;
        set
        {
            // Unknown, null or absent values are silently ignored, so the bound control keeps
            // showing the last accepted id. Matching is case-insensitive, but the value is stored
            // exactly as the caller passed it.
            if (_paintingFlagEditor == null || value == null || !PaintingPresentationIds.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            _paintingFlagEditor.SelectedPresentationId = value;
            // The editor and the Painting view are both updated, so the two stay on the same
            // presentation.
            Painting?.SelectPresentation(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// While painting is unavailable globally, the list is always empty, whatever per-rule
    /// availability reports.
    /// </summary>
    public IReadOnlyList<LedRuleEditorViewModel> EligiblePaintingOwners =>
        !LedRulePaintingAvailability.IsAvailable
            ? Array.Empty<LedRuleEditorViewModel>()
            : RulesWorkspace.RuleEditors
                .Where(editor => RulesWorkspace.GetOwnerAvailability(editor.RuleId)
                    == LedOwnerAvailability.Available)
                .ToArray();

    /// <summary>
    /// True when the accepted LED map contains a usable spatial coordinate for
    /// at least one row exposed by the active Painting hierarchy.
    /// </summary>
    public bool HasPaintingSpatialPositions
    {
        get
        {
            // Without an accepted LED map, any positions in the hierarchy are not trusted, so this
            // returns false.
            if (!LedMap.HasValue)
            {
                return false;
            }

            var painting = Painting;
            if (painting == null)
            {
                return false;
            }

            // A single LED with a usable position anywhere in the hierarchy is enough. LEDs with
            // no position are skipped rather than treated as failing.
            return painting.Clusters
                .SelectMany(cluster => cluster.Groups)
                .SelectMany(group => group.Leds)
                .Any(led => led.Position is { } position && IsUsablePaintingPosition(position));
        }
    }

    /// <summary>
    /// The parked-state LED Live View mode.
    /// </summary>
    [ObservableProperty]
    public partial ParkedLedAnimationMode ParkedLedAnimation { get; set; }

    /// <summary>
    /// True when the connected device exposes the optional firmware-idle spatial
    /// LED animation capability.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirmwareIdleAnimationEditable))]
    public partial bool FirmwareIdleAnimationAvailable { get; private set; }

    /// <summary>
    /// True when the connected device exposes the addressing required by the
    /// spatial firmware-idle configurator.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirmwareIdleAnimationEditable))]
    public partial bool FirmwareIdleAnimationSpatialSupported { get; private set; }

    public bool FirmwareIdleAnimationEditable =>
        FirmwareIdleAnimationAvailable && FirmwareIdleAnimationSpatialSupported;

    /// <summary>User-editable firmware idle effect.</summary>
    [ObservableProperty]
    public partial FirmwareIdleEffect FirmwareIdleEffect { get; set; }

    /// <summary>Color scheme applied by the firmware idle effect.</summary>
    [ObservableProperty]
    public partial FirmwareIdleColorTheme FirmwareIdleColorTheme { get; set; }

    /// <summary>Idle effect brightness slider value.</summary>
    [ObservableProperty]
    public partial int FirmwareIdleBrightnessStep { get; set; }

    /// <summary>
    /// Status shown beside optional firmware-idle controls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirmwareIdleAnimationStatus))]
    public partial string? FirmwareIdleAnimationStatus { get; private set; }

    public bool HasFirmwareIdleAnimationStatus => !string.IsNullOrEmpty(FirmwareIdleAnimationStatus);

    /// <summary>Sends the current firmware idle animation settings for temporary device preview.</summary>
    [RelayCommand]
    public async Task PreviewFirmwareIdleAnimationAsync()
    {
        // Both capability flags and a connected adapter are required; otherwise the command does
        // nothing and leaves the status untouched.
        if (!FirmwareIdleAnimationAvailable ||
            !FirmwareIdleAnimationSpatialSupported ||
            DeviceAdapter is not { IsConnected: true } adapter)
        {
            return;
        }

        var result = await adapter
            .PreviewFirmwareIdleAnimationConfigurationAsync(BuildFirmwareIdleAnimationConfiguration())
            .ConfigureAwait(true);

        // A failed preview leaves the previous status text in place.
        if (result.Success)
        {
            FirmwareIdleAnimationStatus = DeviceLedStrings.FirmwareIdle_StatusPreviewed;
        }
    }

    /// <summary>Writes the current animation settings to saved device settings.</summary>
    [RelayCommand]
    public async Task SaveFirmwareIdleAnimationAsync()
    {
        if (!FirmwareIdleAnimationAvailable ||
            !FirmwareIdleAnimationSpatialSupported ||
            DeviceAdapter is not { IsConnected: true } adapter)
        {
            return;
        }

        var result = await adapter
            .SetFirmwareIdleAnimationConfigurationAsync(BuildFirmwareIdleAnimationConfiguration())
            .ConfigureAwait(true);

        if (!result.Success)
        {
            return;
        }

        // Settings are re-read from the device after a successful write so the controls show what
        // the device actually stored; on failure nothing is re-read and the status stays
        // unchanged.
        await HydrateFirmwareIdleAnimationAsync().ConfigureAwait(true);

        FirmwareIdleAnimationStatus = DeviceLedStrings.FirmwareIdle_StatusSaved;
    }

    [ObservableProperty]
    public partial LedPaletteCardViewModel? SelectedBasicPalette { get; set; }

    [ObservableProperty]
    public partial bool IsBasicSolidColorMode { get; set; }

    [ObservableProperty]
    public partial Color BasicSolidColor { get; set; }

    [ObservableProperty]
    public partial bool IsSpotterAlertEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsPitLimiterAlertEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsAbsAlertEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsTractionControlAlertEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsLowFuelAlertEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsDrsAlertEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsFlagsAlertEnabled { get; set; }

    /// <summary>Sidebar coordinator (<see cref="LedSidebarViewModel"/>).</summary>
    public LedSidebarViewModel Sidebar { get; }
    /// <summary>Source catalogue navigation for channel-LED effect and flag assets.</summary>
    public CatalogNavigationViewModel CatalogNavigation { get; }
    /// <summary>Multi-rule editor for Live View.</summary>
    public LedRulesWorkspaceViewModel RulesWorkspace { get; }
    /// <summary>Painting view for the selected individual-LED owner.</summary>
    public LedRulePaintingViewModel? Painting { get; private set; }
    /// <summary>Inspection for the selected individual-LED owner's layer.</summary>
    public LedPhaseLayerInspectionViewModel? PhaseLayerInspection { get; private set; }

    /// <summary>
    /// A depth counter rather than a flag, so overlapping Begin calls keep the edit active until
    /// the matching last End.
    /// </summary>
    internal bool IsBasicColorEditActive => _basicColorEditDepth > 0;

    public void BeginBasicColorEdit()
    {
        _basicColorEditDepth++;
    }

    public void EndBasicColorEdit()
    {
        // Only the outermost End call proceeds: a stray End at depth zero is ignored, and nested
        // Begin/End pairs just unwind the counter.
        if (_basicColorEditDepth == 0 || --_basicColorEditDepth > 0)
        {
            return;
        }

        // Any throttled frame still queued is dropped before the final commit, so a late
        // intermediate color cannot land after the settled one.
        _basicColorFrameScheduler.Cancel();

        if (!_basicColorEditPending)
        {
            return;
        }

        // The pending flag is cleared before committing, so a second outermost End without new
        // edits writes nothing.
        _basicColorEditPending = false;
        // The color is captured once, so the lambda stores the value at the end of the gesture,
        // not whatever the property holds when the callback runs.
        var finalColor = BasicSolidColor;
        UpdateBasicLedSettings(settings => settings.BasicLedSolidColor = new RgbColor(finalColor.R, finalColor.G, finalColor.B));
    }

    /// <summary>
    /// Whether the advanced LED sections are visible. They collapse away in <see cref="IsExpressMode"/>.
    /// </summary>
    public bool IsAdvancedVisible => !IsExpressMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdvancedVisible))]
    public partial bool IsExpressMode { get; set; }

    /// <summary>
    /// Live telemetry drives the preview only when enabled and preview is not hidden; otherwise the shared
    /// <see cref="_previewService"/> falls back to <see cref="IdlePreviewTelemetrySource"/>.
    /// </summary>
    private void ApplyLivePreviewState(bool enabled)
    {
        // Hiding the preview overrides the enabled flag and always takes the idle branch, which
        // also releases the live source.
        if (enabled && !_isPreviewHidden)
        {
            if (_telemetryDispatcher == null)
            {
                // No dispatcher available. Leave the preview service's current source untouched.
                return;
            }

            // One live source is reused across repeated enables and is only recreated after the
            // disable branch disposes it.
            _liveTelemetrySource ??= new LiveTelemetrySource(_telemetryDispatcher);
            _previewService.TelemetrySource = _liveTelemetrySource;
        }
        else
        {
            // A fresh idle source is assigned before the live one is disposed, so the preview
            // service never holds a disposed source.
            _previewService.TelemetrySource = new IdlePreviewTelemetrySource();
            _liveTelemetrySource?.Dispose();
            _liveTelemetrySource = null;
        }
    }
}
