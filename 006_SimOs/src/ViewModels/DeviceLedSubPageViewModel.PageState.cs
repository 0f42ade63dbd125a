/*
 * Holds the page state for the LED sub-page view model: the brightness editor flyout and its
 * summary text, the telemetry processing toggle, alerts whose telemetry is unavailable, LED dot
 * positions built from a map, and the profile, status, recovery-offer and live-preview properties.
 * Services come from injected fields and fall back to App.GetService when those are null.
 * EnsureAppConfigurationSubscription subscribes to configuration changes once. Those changes feed
 * SyncTelemetrySourceId, which also subscribes to the telemetry manager the first time it finds
 * one. DetachTelemetryManager undoes that second subscription so a later sync can attach again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using MessagePack;
using SimOs.Core;
using SimOs.Core.Conditions;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Display;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Visualizer;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Modes;
using SimOs.Models;
using SimOs.Services;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using SkiaSharp;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

public partial class DeviceLedSubPageViewModel : IExternalLedImportTarget
{
    [ObservableProperty]
    public partial bool IsHighPowerDraw { get; set; }

    // === LED Brightness Editor (compact button + flyout) ===

    /// <summary>
    /// Whether global brightness config is available for the current device.
    /// </summary>
    public bool ShowLedBrightness =>
        DeviceAdapter?.GetCapability<LedCapability>()?.SupportsBrightness == true;

    /// <summary>
    /// Changing this flag also raises a change for LedBrightnessEditorButtonText, so the button
    /// label flips whenever the flyout opens or closes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LedBrightnessEditorButtonText))]
    public partial bool IsLedBrightnessEditorOpen { get; set; }

    public string LedBrightnessEditorButtonText
    {
        // While open the button shows the Brightness_Done string, and while closed the
        // Brightness_Adjust string.
        get => IsLedBrightnessEditorOpen
            ? Resources.Strings.DeviceLedStrings.Brightness_Done
            : Resources.Strings.DeviceLedStrings.Brightness_Adjust;
    }

    public string LedBrightnessSummary
    {
        get
        {
            // Capacity 4 matches the most segments this getter can add. For example, a device
            // without brightness support and without a matrix limit yields only the telemetry and
            // buttons segments.
            var segments = new List<string>(capacity: 4);
            // The overall limit segment is added only when the device's LED capability reports
            // brightness support, using the value shown by Translate.ToDisplay.
            if (ShowLedBrightness)
                segments.Add(string.Format(CultureInfo.CurrentCulture,
                    Resources.Strings.DeviceLedStrings.Brightness_Summary_LimitFormat,
                    Translate.ToDisplay(CurrentLedBrightness)));
            // The telemetry and button groups are always listed, whatever the device supports.
            segments.Add(FormatGroupBrightness(
                Resources.Strings.DeviceLedStrings.Brightness_Telemetry,
                TelemetryLedBrightnessPercent));
            segments.Add(FormatGroupBrightness(
                Resources.Strings.DeviceLedStrings.Brightness_Buttons,
                ButtonLedBrightnessPercent));
            if (ShowsMatrixBrightnessLimit)
                segments.Add(FormatGroupBrightness(
                    Resources.Strings.DeviceLedStrings.Brightness_Matrix,
                    MatrixLedBrightnessPercent));
            // Segments are joined with the localized separator, in the fixed order limit,
            // telemetry, buttons, matrix.
            return string.Join(Resources.Strings.DeviceLedStrings.Brightness_Summary_Separator, segments);
        }
    }

    /// <summary>
    /// Formats with the current culture, so how the double percent is rendered depends on the
    /// GroupFormat resource string and the user's locale.
    /// </summary>
    private static string FormatGroupBrightness(string label, double percent) =>
        string.Format(CultureInfo.CurrentCulture,
            Resources.Strings.DeviceLedStrings.Brightness_Summary_GroupFormat,
            label,
            percent);

    [RelayCommand]
    private void ToggleLedBrightnessEditor()
    {
        IsLedBrightnessEditorOpen = !IsLedBrightnessEditorOpen;
    }

    // === Telemetry Processing Control ===

    /// <summary>
    /// True when full telemetry processing is enabled.
    /// </summary>
    public bool IsTelemetryProcessingEnabled
    {
            // Default true: when AppConfiguration is unavailable (e.g. design-time),
            // assume the normal runtime default with telemetry processing on.
            get => ResolveApplicationCore()?.AppConfiguration?.TelemetryEnabled ?? true;
        // The setter returns early when the configuration or processing service can't be resolved,
        // or when the value already matches, so no change events are raised in those cases.
        set
        {
            var appConfig = ResolveApplicationCore()?.AppConfiguration;
            var service = ResolveTelemetryProcessing();
            if (appConfig == null || service == null || appConfig.TelemetryEnabled == value) return;
            // The returned task is discarded, so the change notifications below fire right away
            // instead of after the async call completes.
            _ = service.SetEnabledAsync(value);
            // ShowsLedWorkspace and ShowsLedMapNotice are notified alongside the flag because they
            // are raised whenever it changes here.
            OnPropertyChanged(nameof(IsTelemetryProcessingEnabled));
            OnPropertyChanged(nameof(ShowsLedWorkspace));
            OnPropertyChanged(nameof(ShowsLedMapNotice));
        }
    }

    // === Service lookup ===
    //
    // Falls back to a direct App.GetService lookup when the VM was constructed with null services.

    private ApplicationCore? ResolveApplicationCore() => _applicationCore ?? App.GetService<ApplicationCore>();

    /// <summary>
    /// Like ResolveApplicationCore, this prefers the injected instance and only asks the
    /// application's service provider when that field is null.
    /// </summary>
    private ITelemetryProcessingService? ResolveTelemetryProcessing() => _telemetryProcessing ?? App.GetService<ITelemetryProcessingService>();

    private void EnsureAppConfigurationSubscription()
    {
        // The stored configuration marks the subscription as done, so repeated calls never attach
        // the handler twice.
        if (_subscribedAppConfig != null) return;
        var appConfig = ResolveApplicationCore()?.AppConfiguration;
        // When the configuration isn't available yet, nothing is recorded, so a later call can
        // still subscribe.
        if (appConfig == null) return;
        _subscribedAppConfig = appConfig;
        appConfig.PropertyChanged += OnAppConfigurationPropertyChanged;
    }

    /// <summary>
    /// The two property checks are independent, so each matching property name triggers its own
    /// refresh.
    /// </summary>
    private void OnAppConfigurationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppConfiguration.TelemetryEnabled))
        {
            OnPropertyChanged(nameof(IsTelemetryProcessingEnabled));
            OnPropertyChanged(nameof(ShowsLedWorkspace));
            OnPropertyChanged(nameof(ShowsLedMapNotice));
        }

        if (e.PropertyName == nameof(AppConfiguration.SelectedTelemetryApi))
            SyncTelemetrySourceId();
    }

    private void SyncTelemetrySourceId()
    {
        var core = ResolveApplicationCore();
        var telemetry = core?.GameTelemetryManager;
        // The telemetry manager is subscribed lazily, on the first sync where it exists and
        // implements INotifyPropertyChanged. The stored reference prevents duplicate handlers.
        if (_subscribedTelemetryManager == null && telemetry is INotifyPropertyChanged npc)
        {
            _subscribedTelemetryManager = npc;
            npc.PropertyChanged += OnTelemetryManagerPropertyChanged;
        }
        // Either argument may be null when the core or manager is missing.
        // AutoTelemetrySource.ResolveGameKey combines the selected API with the auto-detected game
        // key.
        RulesWorkspace.TelemetrySourceId = AutoTelemetrySource.ResolveGameKey(
            core?.AppConfiguration?.SelectedTelemetryApi,
            telemetry?.AutoGameKey);
    }

    private void OnTelemetryManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only AutoGameKey changes matter here; every other property change is ignored.
        if (e.PropertyName != nameof(IGameTelemetryManager.AutoGameKey)) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // The sync runs inline when there is no WPF dispatcher or the event is already on the UI
        // thread. Otherwise it is queued with BeginInvoke so the rules workspace is updated on the
        // UI thread.
        if (dispatcher == null || dispatcher.CheckAccess())
            SyncTelemetrySourceId();
        else
            dispatcher.BeginInvoke((Action)SyncTelemetrySourceId);
    }

    private void DetachTelemetryManager()
    {
        // Unsubscribes and clears the field, so the next SyncTelemetrySourceId call can attach to
        // a manager again.
        if (_subscribedTelemetryManager != null)
        {
            _subscribedTelemetryManager.PropertyChanged -= OnTelemetryManagerPropertyChanged;
            _subscribedTelemetryManager = null;
        }
    }

    private void OnRulesWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A telemetry source change refreshes the alert properties, then returns without touching
        // painting state.
        if (e.PropertyName == nameof(LedRulesWorkspaceViewModel.TelemetrySourceId))
        {
            NotifyUnavailableAlertsChanged();
            return;
        }

        // An owner change refreshes the owner choice and coverage text first, then resyncs
        // painting focus, assignment kinds and preview colors. Other property names fall through
        // with no effect.
        if (e.PropertyName == nameof(LedRulesWorkspaceViewModel.SelectedOwner))
        {
            OnPropertyChanged(nameof(SelectedPaintingOwnerChoice));
            OnPropertyChanged(nameof(PaintingOwnerCoverageSummary));
            SyncPaintingPresentationFocus();
            RefreshPaintingAssignmentKinds();
            RefreshPaintingPreviewColors();
        }
    }

    private void NotifyUnavailableAlertsChanged()
    {
        // All three are raised together because HasUnavailableAlerts and UnavailableAlertMessage
        // are both derived from UnavailableAlertSummary.
        OnPropertyChanged(nameof(UnavailableAlertSummary));
        OnPropertyChanged(nameof(HasUnavailableAlerts));
        OnPropertyChanged(nameof(UnavailableAlertMessage));
    }

    /// <summary>
    /// Comma-separated names of alerts whose telemetry is currently unavailable.
    /// </summary>
    public string UnavailableAlertSummary
    {
        get
        {
            var names = new List<string>();
            // Only driving-alert editors that flag unavailable telemetry are listed, in
            // RuleEditors order. For example, two such editors named A and B give "A, B", and none
            // gives an empty string.
            foreach (var editor in RulesWorkspace.RuleEditors)
                if (editor.Source == RuleSource.DrivingAlert && editor.IsTelemetryUnavailable)
                    names.Add(editor.RuleName);
            return string.Join(", ", names);
        }
    }

    /// <summary>
    /// Recomputes the summary on every read, so it stays in step with the editors without any
    /// cached state.
    /// </summary>
    public bool HasUnavailableAlerts => UnavailableAlertSummary.Length > 0;

    public string UnavailableAlertMessage
    {
        get
        {
            // The summary is read once. An empty summary yields an empty message rather than a
            // formatted sentence with no names.
            var summary = UnavailableAlertSummary;
            return summary.Length == 0
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture,
                    Resources.Strings.DeviceLedStrings.Basic_Alerts_Unavailable,
                    summary);
        }
    }
    private static bool HasSameMapProjection(LedMap? first, LedMap? second)
    {
        // True only when both maps are non-null, their Ids match ordinally, and they share the
        // same Clusters instance. Two maps with equal content but separate cluster lists count as
        // different, and null paired with null gives false.
        return first is { } firstMap &&
               second is { } secondMap &&
               string.Equals(firstMap.Id, secondMap.Id, StringComparison.Ordinal) &&
               ReferenceEquals(firstMap.Clusters, secondMap.Clusters);
    }

    private static IReadOnlyList<LedDotDisplayInfo>? BuildLedDotPositions(LedMap? map)
    {
        // A null map produces null rather than an empty list.
        if (map is not { } value)
        {
            return null;
        }

        var dots = new List<LedDotDisplayInfo>();
        foreach (var cluster in value.Clusters)
        {
            foreach (var led in cluster.Groups)
            {
                // Groups without positions are skipped, and each usable position of a group
                // becomes its own dot, so one group can produce several dots.
                if (!led.HasPositions)
                {
                    continue;
                }

                foreach (var position in led.Positions)
                {
                    if (!IsUsablePaintingPosition(position))
                    {
                        continue;
                    }

                    // Each dot starts white and carries the group name, with coordinates taken
                    // directly from the position.
                    dots.Add(new LedDotDisplayInfo(
                        position.X,
                        position.Y,
                        Colors.White, // Default white
                        led.Name));
                }
            }
        }

        // An empty result is returned as null, so callers only need a null check to tell there is
        // nothing to draw.
        return dots.Count == 0 ? null : dots;
    }

    // === Visualizer Mode ===

    [ObservableProperty]
    public partial LedVisualizerMode LedVisualizerMode { get; set; }

    // === Profiles ===

    /// <summary>Currently-loaded LED profile. Null until a profile is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedProfile))]
    [NotifyPropertyChangedFor(nameof(ShowsNoProfileSelected))]
    [NotifyPropertyChangedFor(nameof(CanDeleteProfile))]
    [NotifyPropertyChangedFor(nameof(CanSaveProfile))]
    [NotifyPropertyChangedFor(nameof(CanRevertProfile))]
    [NotifyPropertyChangedFor(nameof(CanIdentifyPaintingLed))]
    [NotifyPropertyChangedFor(nameof(SelectedProfileShortId))]
    [NotifyCanExecuteChangedFor(nameof(SaveProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowProfileFileCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyProfileIdCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(PublishProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    public partial LedProfile? SelectedProfile { get; set; }

    /// <summary>Profiles available for the current device.</summary>
    [ObservableProperty]
    public partial ObservableCollection<LedProfile> AvailableProfiles { get; set; } = [];

    /// <summary>Text the user typed in the New Profile name box.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateProfile))]
    [NotifyCanExecuteChangedFor(nameof(CreateProfileCommand))]
    public partial string NewProfileName { get; set; }


    // === Status ===

    /// <summary>Show a brief snackbar (auto-hides after 2s) for transient confirmations.</summary>
    private void ShowSnackbar(string title, string message, ControlAppearance appearance = ControlAppearance.Info)
    {
        // Does nothing when no snackbar service is present. The icon argument is null and the
        // timeout is fixed at two seconds.
        _snackbarService?.Show(title, message, appearance, null, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Loading changes also refresh the map status text and the workspace and notice visibility
    /// that depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LedMapStatus))]
    [NotifyPropertyChangedFor(nameof(ShowsLedWorkspace))]
    [NotifyPropertyChangedFor(nameof(ShowsLedMapNotice))]
    public partial bool IsLoading { get; set; }

    /// <summary>
    /// Changing the message refreshes HasStatusMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    public partial string StatusMessage { get; set; }

    /// <summary>
    /// Unsaved changes also drive CanRevertProfile and the can-execute state of RevertCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRevertProfile))]
    [NotifyCanExecuteChangedFor(nameof(RevertCommand))]
    public partial bool HasUnsavedChanges { get; set; }

    // === Reconnect Recovery Offer ===

    /// <summary>
    /// Non-null while the user is being offered to restore after a reconnect.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecoveryOffer))]
    [NotifyPropertyChangedFor(nameof(CanRestoreRecovery))]
    public partial DeviceLedRecoveryOffer? RecoveryOffer { get; set; }

    /// <summary>
    /// Becomes true as soon as any offer is set, even one whose CanRestore is false.
    /// </summary>
    public bool HasRecoveryOffer => RecoveryOffer != null;

    /// <summary>
    /// True when the current recovery offer can be restored.
    /// </summary>
    public bool CanRestoreRecovery => RecoveryOffer?.CanRestore == true;

    // === Live Preview ===

    /// <summary>
    /// True when LED visualization is enabled.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLivePreviewEnabled { get; set; }

    public bool ParkedLedAnimationAvailable => false;
}
