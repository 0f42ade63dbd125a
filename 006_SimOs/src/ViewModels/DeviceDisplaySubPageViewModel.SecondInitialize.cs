/*
 * Asynchronously initializes the device display subpage. It clears live preview, marks
 * initialization in progress, subscribes to configuration, presenter, dashboard and idle-screen
 * sources, then resolves the USB adapter for the bound device view model. With no adapter it falls
 * back to preview-only mode. Otherwise it loads persisted display settings (or defaults), seeds a
 * profile, and copies a settings snapshot into bound properties and a fresh draft. It then detects
 * the screen kind from the dashboard presenter, pushes settings to it, and renders the preview
 * before applying the idle screen.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using SimOs.Core.GameTelemetry.Presenters;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Shared;
using SimOs.Models.Interfaces;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display.Preview;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Dashboard.Models;
using ISessionManager = SimOs.Models.Dashboard.ISessionManager;
using SessionManager = SimOs.Core.Dashboard.Session.SessionManager;
namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Singleton, false, null, null)]
public partial class DeviceDisplaySubPageViewModel : ViewModelBase
{
    /// <summary>
    /// Async device display initialization - called from Loaded event.
    /// </summary>
    async Task InitializeAsync()
    {
        IsLivePreviewOn = false;
        // Stays true through every assignment below, including the early return, because only the
        // finally block clears it.
        _isInitializing = true;
        SampleTelemetryGenerator.LoadAsync();
        EnsureAppConfigurationSubscription();
        EnsurePresentersSubscription();
        EnsureDashboardManagerSubscription();
        EnsureDashboardTrustSubscription();
        EnsureIdleScreenLibrarySubscription();

        try
        {
            if (DeviceViewModel is not null)
            {
                // Removing before adding keeps exactly one handler attached when this method runs
                // more than once.
                DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
                DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;
                var deviceManager = ResolveDeviceManagerService();
                // A missing device manager or unknown adapter id leaves DeviceAdapter null and
                // leads to preview-only mode.
                DeviceAdapter = deviceManager?.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
            }

            // When DeviceViewModel is null, DeviceAdapter is not reassigned, so any adapter from
            // an earlier run is kept.
            if (DeviceAdapter is null)
            {
                InitializePreviewOnly();
                return;
            }

            HasDisplay = DashboardDisplaySupport.HasDashboardDisplay(DeviceAdapter);

            // Load settings from database
            _deviceSettings = await _devicePersistence.LoadDeviceSettingsAsync(
                DeviceAdapter.Id);

            // If no settings exist, create defaults
            _deviceSettings ??= DeviceSettings.CreateDefault(DeviceAdapter.Id);

            // Runs after the defaulting step, so seeding always has a settings object and adapter
            // id available.
            await SeedDefaultProfileAsync(DeviceAdapter.Id);

            var snapshot = DisplaySettingsSnapshot.FromSettings(_deviceSettings);
            IsDisplayEnabled = snapshot.DisplayEnabled;
            DisplayBrightness = snapshot.Brightness;
            DisplayTargetFps = snapshot.TargetFps;
            IsTouchEnabled = snapshot.TouchEnabled;
            // Older stored layout and colorway ids are mapped to their current pair before they
            // are assigned.
            var (layoutId, colorwayId) = DashboardColorways.MigrateLegacySelection(snapshot.DashboardLayoutId, snapshot.DashboardColorwayId);
            SelectedLayoutId = layoutId;
            SelectedColorwayId = colorwayId;
            MjpegEnabled = snapshot.MjpegEnabled;
            PartialUpdatesEnabled = snapshot.PartialUpdatesEnabled;
            // Detaches the previous draft so its events stop reaching this view model once it is
            // replaced.
            Draft.Changed -= OnDraftChanged;
            Draft = new DisplaySettingsDraft(snapshot);
            Draft.Changed += OnDraftChanged;
            // Invoked by hand because the new draft has not raised Changed yet, so dependent state
            // is synced to the snapshot now.
            OnDraftChanged(Draft, EventArgs.Empty);
            _idleScreenSelection = snapshot.IdleSelection;
            RebuildIdleScreenOptions();

            var presenter = FindDashboardPresenter();

            if (presenter is not null)
            {
                // Only cleared here; with no presenter the flag keeps whatever value it already
                // had.
                DisplaySettingsUnavailable = false;
            }

            SubscribeToPresenterGiveUp(presenter);
            RefreshPhysicalDisplayState(presenter);

            IsMProScreen = DeviceAdapter?.DisplayBundle?.FrameProducer.IsMpro ?? false;
            ScreenFeatures = DeviceAdapter?.DisplayBundle?.FrameProducer.VoCoreFeatures;
            // An MPro frame producer counts as VoCore even when no presenter was found.
            IsVoCoreScreen = presenter?.DetectedDisplayType == DisplayType.VoCore || IsMProScreen;
            IsUsbd480NxScreen = presenter?.DetectedDisplayType == DisplayType.Usbd480Nx;

            if (presenter is not null && _deviceSettings != null)
            {
                await ApplyDisplaySettingsDeltaAsync(presenter);
            }

            if (_dashboardManager is not null)
            {
                RefreshAvailableLayouts();

                // An empty saved layout falls back to the dashboard manager's current layout, but
                // only if any layouts are available.
                if (string.IsNullOrEmpty(SelectedLayoutId) && AvailableLayouts.Count > 0)
                {
                    SelectedLayoutId = _dashboardManager.CurrentLayout.Id;
                }
            }

            // The != false test treats a missing presenter or unknown touch info as touch-capable,
            // so only an explicit false turns touch off.
            var presenterHasDashboardTouch = presenter?.DetectedDisplayHasTouch != false;
            var dashboardHasNativeTouch = HasDisplay && DashboardDisplaySupport.OffersDashboardTouch(DeviceAdapter) && presenterHasDashboardTouch;
            SupportsTouchInput = dashboardHasNativeTouch;

            RenderPreview();
            SubscribeToActiveRenderService();
            ApplyIdleScreenToDisplay(); // after profile apply so the saved idle screen wins
            NotifyWheelPreviewAvailability();
        }
        finally
        {
            _isInitializing = false;
        }
    }
}

/// <summary>
/// Holds the text shown on a recovery card, with each field already formatted as a string.
/// </summary>
public sealed record RecoveryCardText(
    string CurrentFirmwareVersion,
    string Firmware,
    string Build,
    string ResetReason,
    string FailedBoots,
    string Reason);
