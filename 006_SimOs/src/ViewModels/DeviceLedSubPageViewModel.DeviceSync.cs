using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models.Data;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using SimOs.Views.Pages.Device;

namespace SimOs.ViewModels;

/// <summary>
/// Device LED configuration page.
/// </summary>
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    private void OnDeviceAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsConnected")
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                _ = dispatcher.InvokeAsync(OnDeviceConnectionChanged);
            }
            else
            {
                OnDeviceConnectionChanged();
            }

            return;
        }

        if (e.PropertyName is "UltralinkConfig" or "UltralinkStatus")
        {
            // Ultralink state can arrive on a USB callback thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, RefreshUltraLinkPreview);
            }
            else
            {
                RefreshUltraLinkPreview();
            }

            return;
        }

        if (e.PropertyName == nameof(SimOsUsbDeviceAdapter.CurrentLedBrightness)
            || e.PropertyName == nameof(SimOsUsbDeviceAdapter.IsHighPowerDraw))
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                UiThreadPost.Run(dispatcher, SyncLedBrightnessFromAdapter);
            }
            else
            {
                SyncLedBrightnessFromAdapter();
            }

            return;
        }

        // Hydrate only when the wheel or selected profile changes while visible.
        if (e.PropertyName != nameof(SimOsUsbDeviceAdapter.Wheel)
            && e.PropertyName != nameof(SimOsUsbDeviceAdapter.SelectedLedProfileId))
        {
            return;
        }

        // While suspended for read-only navigation, wheel and profile changes are ignored.
        if (_isSuspendedForReadOnlyNavigation)
        {
            return;
        }

        // Hydration is always queued to the dispatcher, even from the UI thread, so it runs after
        // the current property-change notification has finished.
        _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(
            async () => await HydrateForCurrentWheelAsync());
    }

    /// <summary>
    /// Device connect/disconnect: refreshes the connection-dependent state and, once the
    /// device goes away, cancels a pending Identify pause and releases the live profile override.
    /// </summary>
    private void OnDeviceConnectionChanged()
    {
        OnPropertyChanged(nameof(IsPreviewDeviceDisconnected));
        OnPropertyChanged(nameof(CanIdentifyPaintingLed));
        if (DeviceAdapter?.IsConnected == true)
        {
            // Hardware is authoritative again: rule-computed LEDs supersede any painted
            // override after a reconnect.
            PublishLiveProfileOverride();
            return;
        }

        // Unblock any pending "Identify" pause so a screenshot capture awaiting a
        // post-pause frame fails fast instead of hanging when the device drops.
        Interlocked.Exchange(ref _pendingPause, null)?.TrySetCanceled();
        // Un-tint rule-computed LEDs in the shared visualizer and listings once
        // the device — the only thing rendering them — is gone.
        ReleaseLiveProfileOverride();
    }

    internal void RefreshUltraLinkDrivenGroups()
    {
        // Only wheels whose mode LEDs are driven by Ultralink resolve driven encoders; otherwise
        // an empty list clears ownership and both sidebar group sets.
        var drivenEncoders = UltraLinkModeLeds.DrivesModeLeds(DeviceAdapter?.Wheel)
            ? ResolveUltraLinkDrivenEncoders()
            : [];
        var drivenGroups = UltraLinkModeLeds.DrivenGroupIds(drivenEncoders);
        // The workspace is given an owner only when preferences, an adapter and at least one
        // driven group all exist; in every other case any previous ownership is cleared.
        if (_lightingPreferences is not null && DeviceAdapter is { } adapter && drivenGroups.Count > 0)
        {
            RulesWorkspace.SetUltraLinkLightingOwner(
                adapter.LightingPreferenceDeviceId,
                _lightingPreferences,
                drivenGroups,
                _navigationService is null ? null : ConfigureUltraLinkLightingCommand);
        }
        else
        {
            RulesWorkspace.ClearUltraLinkLightingOwner();
        }

        var drivenPreference = DeviceAdapter is { } drivenAdapter
            ? _lightingPreferences?.GetCachedOrDefault(drivenAdapter.LightingPreferenceDeviceId)
            : null;
        // With no cached preference, Ultralink lighting counts as enabled, matching the default
        // snapshot used below and in WithUltraLinkOverlay.
        var drivenEnabled = drivenPreference?.Enabled ?? true;
        Sidebar.SetUltraLinkDrivenGroups(drivenEnabled ? drivenGroups : []);
        var overriddenGroups = Array.Empty<string>();
        if (drivenEnabled && LedMap is { } map && drivenEncoders.Count > 0)
        {
            var effectivePreference = drivenPreference
                ?? new UltraLinkLightingSnapshot(
                    DeviceAdapter?.LightingPreferenceDeviceId ?? Guid.Empty,
                    Enabled: true,
                    0,
                    0,
                    []);
            overriddenGroups = drivenEncoders
                .Where(encoder => UltraLinkLightingOverlay.IsCurrentlyOverridden(
                    map, encoder, DeviceAdapter?.Wheel, effectivePreference))
                .Select(encoder => encoder.GroupId)
                .ToArray();
        }
        Sidebar.SetUltraLinkOverriddenGroups(overriddenGroups);
    }

    [RelayCommand]
    private async Task ConfigureUltraLinkLightingAsync(string? groupId)
    {
        if (DeviceViewModel is not { } deviceViewModel || _navigationService is null)
        {
            return;
        }

        var target = new DevicePageNavigationTarget(
            deviceViewModel,
            DevicePageSection.UltraLink)
        {
            OpenUltraLinkLighting = true,
            UltraLinkLightingGroupId = groupId
        };
        // When the unified device page for this same device view model is already showing, the
        // Ultralink lighting section is opened in place instead of navigating again.
        if (_navigationService.GetNavigationControl()?.CurrentContent is UnifiedDevicePage unifiedPage
            && ReferenceEquals(unifiedPage.ViewModel.DeviceViewModel, deviceViewModel))
        {
            await unifiedPage.OpenUltraLinkLightingAsync(target);
            return;
        }

        _navigationService.NavigateWithHierarchy(
            typeof(UnifiedDevicePage),
            target);
    }

    private void OnLightingPreferenceChanged(UltraLinkLightingSnapshot snapshot)
    {
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher
            && !dispatcher.CheckAccess())
        {
            // Re-enters itself on the UI thread so the device id check and the preview refresh
            // always run there.
            _ = dispatcher.InvokeAsync(() => OnLightingPreferenceChanged(snapshot));
            return;
        }

        // Snapshots for other devices are ignored.
        if (DeviceAdapter?.LightingPreferenceDeviceId == snapshot.DeviceId)
        {
            RefreshUltraLinkPreview();
        }
    }

    /// <summary>
    /// Recomputes every Ultralink-sensitive observable and, unless the page is
    /// suspended, redraws the visualizer preview and schedules a live preview.
    /// </summary>
    private void RefreshUltraLinkPreview()
    {
        RefreshUltraLinkDrivenGroups();
        if (_isSuspendedForReadOnlyNavigation)
        {
            // RefreshUltraLinkDrivenGroups updated the observables and the ownership
            // registry while the page stayed suspended; don't redraw the editor here.
            return;
        }

        RecomputeVisualizerPreview();
        ScheduleLivePreview();
    }

    internal LedProfile WithUltraLinkOverlay(LedProfile profile)
    {
        if (LedMap is not { } map || DeviceAdapter is not { } adapter)
        {
            return profile;
        }

        return UltraLinkLightingOverlay.BuildProfile(
            profile,
            map,
            ResolveUltraLinkDrivenEncoders(),
            adapter.Wheel,
            adapter.LightingPreferenceDeviceId,
            _lightingPreferences);
    }

    private IReadOnlyList<UltraLinkDrivenEncoder> ResolveUltraLinkDrivenEncoders()
    {
        if (LedMap is not { } map)
        {
            return [];
        }

        return UltraLinkModeLeds.ResolveDrivenEncoders(
            map,
            DeviceAdapter?.UltralinkConfig,
            DeviceAdapter?.UltralinkStatus,
            DeviceAdapter?.Wheel);
    }

    private FirmwareIdleAnimationConfiguration BuildFirmwareIdleAnimationConfiguration()
    {
        return new FirmwareIdleAnimationConfiguration(
            FirmwareIdleEffect,
            FirmwareIdleColorTheme,
            (byte)Math.Clamp(FirmwareIdleBrightnessStep, 1, 10),
            FirmwareIdleAnimationSpatialSupported);
    }

    private async Task HydrateFirmwareIdleAnimationAsync()
    {
        // Re-entrancy guard: a second hydration while one is awaiting the device returns
        // immediately instead of racing to write the same properties.
        if (_isLoadingFirmwareIdleAnimation)
        {
            return;
        }

        var adapter = DeviceAdapter;
        if (adapter == null)
        {
            FirmwareIdleAnimationAvailable = false;
            FirmwareIdleAnimationSpatialSupported = false;
            FirmwareIdleAnimationStatus = null;
            return;
        }

        _isLoadingFirmwareIdleAnimation = true;
        try
        {
            var configuration = await adapter.GetFirmwareIdleAnimationConfigurationAsync().ConfigureAwait(true);
            // A null or invalid configuration hides the idle animation controls rather than
            // showing stale values.
            if (configuration == null || !configuration.IsValid)
            {
                FirmwareIdleAnimationAvailable = false;
                FirmwareIdleAnimationSpatialSupported = false;
                FirmwareIdleAnimationStatus = null;
                return;
            }

            FirmwareIdleEffect = configuration.Effect;
            FirmwareIdleColorTheme = configuration.ColorTheme;
            FirmwareIdleBrightnessStep = configuration.BrightnessStep;
            FirmwareIdleAnimationAvailable = true;
            FirmwareIdleAnimationSpatialSupported = configuration.SpatialSupported;
            FirmwareIdleAnimationStatus = null;
        }
        finally
        {
            _isLoadingFirmwareIdleAnimation = false;
        }
    }

    /// <summary>
    /// Rehydrates every wheel-sensitive collection and binding when the active wheel
    /// changes (including the initial connect): brightness state, the firmware idle
    /// animation, the LED map and its bindings, the profiles and the region map.
    /// </summary>
    private async Task HydrateForCurrentWheelAsync()
    {
        if (DeviceAdapter is not { } simOsAdapter)
        {
            return;
        }

        var liveBrightness = simOsAdapter.CurrentLedBrightness;
        // The live value is recorded as an expected echo before being assigned, so the brightness
        // change handler can recognise it as coming from the device and not push it back.
        _pendingLedBrightnessDeviceEchoes.Add(liveBrightness);
        CurrentLedBrightness = liveBrightness;
        IsHighPowerDraw = simOsAdapter.IsHighPowerDraw;

        // Firmware idle state is loaded before the LED map so brightness and idle controls are
        // current even when the wheel has no LED map.
        await HydrateFirmwareIdleAnimationAsync().ConfigureAwait(true);

        var newKey = simOsAdapter.Wheel?.LedMapKey;
        var keyChanged = !string.Equals(LedMapKey, newKey, StringComparison.Ordinal);
        LedMapKey = newKey;
        // A wheel without a LED map key clears the map and stops here; profiles, Ultralink groups
        // and the region map are left untouched in that case.
        if (LedMapKey == null)
        {
            LedMap = null;
            if (DeviceAdapter is { } idleAdapter)
            {
                ConfigureBrightnessLimits(idleAdapter);
            }
            NotifyLedMapStatusChanged();
            RefreshRecoveryOffer();
            return;
        }

        // The map and its child view models are reloaded only on a key change or when no map is
        // loaded yet, so a profile-selection change for the same wheel keeps the existing editor
        // state.
        if (keyChanged || LedMap == null)
        {
            LedMap = _ledMaps?.TryGetLedMap(LedMapKey);
            // TryGetLedMap can return nothing for an unknown key; the sidebar, grid and rules then
            // keep whatever they last loaded.
            if (LedMap.HasValue)
            {
                Sidebar.LoadFromLedMap(LedMap.Value);
                PerLedGrid.LoadFromLedMap(LedMap.Value);
                RulesWorkspace.LoadFromLedMap(LedMap.Value);
                // The palettes tab is offered the same cluster names and group ids as the rule card.
                PaletteManager.SetTargetOptions([.. LedMap.Value.Clusters.Select(cluster => cluster.Name)], LedMap.Value.GroupIds.ToArray());
            }
        }

        if (DeviceAdapter is { } hydratedAdapter)
        {
            ConfigureBrightnessLimits(hydratedAdapter);
        }
        NotifyLedMapStatusChanged();
        RefreshUltraLinkDrivenGroups();
        await LoadProfilesAsync();

        // Surface the concrete wheel family to the regions so the visualizer can
        // draw the wheel outline. This only fires once a wheel is connected.
        var wheelType = simOsAdapter.Wheel?.WheelType;
        if (wheelType.HasValue)
        {
            var map = _regionMapRegistry.GetMapForWheelType(wheelType.Value);
            // A missing region map keeps the previous RegionMap rather than clearing it, and only
            // logs.
            if (map != null)
            {
                RegionMap = map;
            }
            else
            {
                _logger?.LogInformation(
                    "No region map is installed for wheel type {0}. The LED visualizer renders without a wheel outline.",
                    wheelType.Value);
            }
        }

        // Recovery banner refreshes per-wheel.
        RefreshRecoveryOffer();
    }

    private void OnFirmwareGateStatusChanged(object? sender, FirmwareGateStatusChangedEventArgs e)
    {
        // Reload once the gate lifts — only when the change concerns the adapter this
        // page is rendering.
        if (e.Adapter != null && !ReferenceEquals(e.Adapter, DeviceAdapter))
        {
            return;
        }

        _ = ReloadProfilesWhenFirmwareGateAllowsAsync();
    }

    private async Task ReloadProfilesWhenFirmwareGateAllowsAsync()
    {
        var adapter = DeviceAdapter;
        if (adapter == null || _firmwareGate == null)
        {
            return;
        }

        var verdict = await _firmwareGate.EvaluateAsync(adapter);
        if (verdict.IsWalled)
        {
            return;
        }

        if (System.Windows.Application.Current == null)
        {
            return;
        }

        // The outer await waits for the dispatcher hop and the inner one for LoadProfilesAsync.
        // The adapter is compared again on the UI thread because the page may have switched
        // devices while the gate was being evaluated.
        await await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            ReferenceEquals(DeviceAdapter, adapter) ? LoadProfilesAsync() : Task.CompletedTask);
    }

    public void Cleanup()
    {
        // Both flags stay set after cleanup, so work started before departure can tell the page
        // has gone.
        _isCleanedUp = true;
        // Release the external-import target claim (only if it is still ours).
        _ledImportRoute?.Release(this);
        if (_ledProfileImportService != null)
        {
            _ledProfileImportService.ProfileImported -= OnProfileImported;
        }

        // Cleanup means departure, so the navigation suspension latch stays set.
        _isNavigationSuspended = true;

        // Cancel any in-flight basic colour frame before disposing.
        _basicColorFrameScheduler.Cancel();
        // Drop a queued Identify pause on departure.
        Interlocked.Exchange(ref _pendingPause, null)?.TrySetCanceled();
        ReleaseLiveProfileOverride();
        // Leaving the page removes it as the Ultralink lighting owner.
        RulesWorkspace.ClearUltraLinkLightingOwner();
        if (DeviceViewModel != null)
        {
            DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        }

        if (_firmwareGate != null)
        {
            _firmwareGate.StatusChanged -= OnFirmwareGateStatusChanged;
        }

        _livePreviewDebounce.Stop();
        _previewService.RulesEvaluated -= OnRulesEvaluated;
        if (_telemetryDispatcher != null)
        {
            _telemetryDispatcher.StaleStateChanged -= OnTelemetryStaleStateChanged;
        }
        if (_subscribedAppConfig != null)
        {
            _subscribedAppConfig.PropertyChanged -= OnAppConfigurationPropertyChanged;
            _subscribedAppConfig = null;
        }
        DetachTelemetryManager();

        // Unsubscribe from service events
        _previewService.BufferChanged -= OnPreviewBufferChanged;
        _previewService.SnapshotChanged -= OnPreviewSnapshotChanged;

        _pausedInspectionService?.Dispose();

        // Unsubscribe from child control events
        Sidebar.BaseColorsChanged -= OnProfileEdited;
        Sidebar.QuickPaletteChanged -= OnQuickPaletteChanged;
        Sidebar.EditSessionStarted -= OnEditSessionStarted;
        Sidebar.EditSessionEnded -= OnEditSessionEnded;
        PerLedGrid.PerLedEdited -= OnProfileEdited;
        PerLedGrid.EditSessionStarted -= OnEditSessionStarted;
        PerLedGrid.EditSessionEnded -= OnEditSessionEnded;
        if (Painting is not null)
        {
            Painting.EditSessionStarted -= OnEditSessionStarted;
            Painting.EditSessionEnded -= OnEditSessionEnded;
            Painting.PropertyChanged -= OnPaintingPropertyChanged;
        }

        if (PhaseLayerInspection is { } phaseLayerInspection)
        {
            phaseLayerInspection.EditSessionStarted -= OnEditSessionStarted;
            phaseLayerInspection.EditSessionEnded -= OnEditSessionEnded;
            phaseLayerInspection.PropertyChanged -= OnPhaseLayerInspectionPropertyChanged;
            phaseLayerInspection.Dispose();
            PhaseLayerInspection = null;
        }
        DetachPaintingFlagEditor();

        RulesWorkspace.RuleEditors.CollectionChanged -= OnRuleEditorsCollectionChanged;
        RulesWorkspace.RuleChanged -= OnProfileEdited;
        RulesWorkspace.EditSessionStarted -= OnEditSessionStarted;
        RulesWorkspace.EditSessionEnded -= OnEditSessionEnded;
        RulesWorkspace.PropertyChanged -= OnRulesWorkspacePropertyChanged;

        // Release the live telemetry subscription, if any.
        _liveTelemetrySource?.Dispose();
        _liveTelemetrySource = null;

        // The preview service is disposed only after its event handlers have been removed.
        _previewService.Dispose();

        Sidebar.PropertyChanged -= OnSidebarPropertyChanged;
        var adapter = DeviceAdapter;
        if (adapter != null)
        {
            // The adapter is read once into a local so the handler is removed from the same
            // instance that is checked for null.
            adapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        }

        if (_lightingPreferences != null)
        {
            _lightingPreferences.Changed -= OnLightingPreferenceChanged;
        }

        RegionMap = null;
    }

    /// <summary>
    /// Whether the profile is compatible with the detected wheel. Profiles with an
    /// empty WheelKey (the "[Any]" user item) and profiles with "All" are always
    /// compatible; otherwise the keys must match case-insensitively.
    /// </summary>
    private static bool IsProfileCompatible(LedProfile profile, string wheelKey) =>
        string.IsNullOrEmpty(profile.WheelKey)
        || profile.WheelKey.Equals(wheelKey, StringComparison.OrdinalIgnoreCase)
        || profile.WheelKey.Equals("All", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Seeds bounded sidebar UI preferences and the basic/expert mode toggle from
    /// the device settings — the hydration mirror of PersistSettingAsync.
    /// </summary>
    private void SeedSidebarFromSettings()
    {
        if (_deviceSettings is null)
        {
            return;
        }

        // Bumping the attempt counter makes any basic-mode save still in flight from earlier state
        // count as outdated once seeding starts.
        Interlocked.Increment(ref _basicPersistenceAttempt);
        // While this flag is set, OnSidebarPropertyChanged skips persisting, so restoring values
        // does not write them straight back.
        _isSeedingSidebar = true;
        try
        {
            // A fresh DeviceSettings supplies the shipped default width, used when the stored
            // width is zero or negative.
            var shippedDefaultWidth = new SimOs.Core.Devices.Persistence.DeviceSettings { DeviceId = Guid.Empty }.LedSidebarWidth;
            var requestedWidth = _deviceSettings.LedSidebarWidth > 0
                ? _deviceSettings.LedSidebarWidth
                : shippedDefaultWidth;
            var width = ClampSidebarWidth(requestedWidth);
            // The clamped width is written back into the settings so an out-of-range stored value
            // is corrected.
            _deviceSettings.LedSidebarWidth = width;
            Sidebar.SidebarWidth = width;
            Sidebar.IsRailCollapsed = _deviceSettings.LedSidebarCollapsed;
            // Restore the operator's persistent quick palette.
            Sidebar.LoadQuickPalette(_deviceSettings.QuickPaletteColors);
            IsExpressMode = _deviceSettings.ExpressMode;
            IsBasicSolidColorMode = _deviceSettings.BasicLedUseSolidColor;
            BasicSolidColor = Color.FromRgb(
                _deviceSettings.BasicLedSolidColor.R,
                _deviceSettings.BasicLedSolidColor.G,
                _deviceSettings.BasicLedSolidColor.B);
            InitializeSolidColourwayIndex();
            IsSpotterAlertEnabled = _deviceSettings.BasicLedSpotterEnabled;
            IsPitLimiterAlertEnabled = _deviceSettings.BasicLedPitLimiterEnabled;
            IsAbsAlertEnabled = _deviceSettings.BasicLedAbsEnabled;
            IsTractionControlAlertEnabled = _deviceSettings.BasicLedTractionControlEnabled;
            IsLowFuelAlertEnabled = _deviceSettings.BasicLedLowFuelEnabled;
            IsDrsAlertEnabled = _deviceSettings.BasicLedDrsEnabled;
            IsFlagsAlertEnabled = _deviceSettings.BasicLedFlagsEnabled;
            ParkedLedAnimation = _deviceSettings.ParkedLedAnimation;
            TelemetryLedBrightnessPercent = _deviceSettings.TelemetryLedBrightnessPercent;
            ButtonLedBrightnessPercent = _deviceSettings.GetButtonLedBrightnessPercent(
                DeviceAdapter?.Wheel?.WheelType);
            MatrixLedBrightnessPercent = _deviceSettings.MatrixLedBrightnessPercent;
            if (DeviceAdapter is { } seededAdapter)
            {
                ConfigureBrightnessLimits(seededAdapter);
            }
        }
        finally
        {
            _isSeedingSidebar = false;
        }

        // Runs after the seeding flag is cleared and is forced, so the restored basic-mode state
        // is applied even if it matches what the page already held.
        ApplyBasicLedRuntimeState(refreshOutput: true);
    }

    /// <summary>
    /// Selects the basic colourway: the saved palette card if still present; otherwise the
    /// conventional BasicUI default, then whatever ships first.
    /// </summary>
    private void InitializeSolidColourwayIndex()
    {
        var saved = PaletteManager.BuiltInPalettes.FirstOrDefault(card =>
            card.Palette.Id == _deviceSettings?.BasicLedPaletteId);
        if (saved is null)
        {
            saved = PaletteManager.BuiltInPalettes.FirstOrDefault(card =>
                card.Palette.Name == "Thermal Shift")
                ?? PaletteManager.BuiltInPalettes.FirstOrDefault();
        }

        SelectedBasicPalette = saved;
    }

    private void OnTelemetryStaleStateChanged(bool isStale) => QueueParkedLedAnimationUpdate(isStale);

    /// <summary>
    /// The most recent parked-animation reconciliation.
    /// </summary>
    internal Task? ParkedLedAnimationTask { get; private set; }

    private void QueueParkedLedAnimationUpdate(bool isStale)
    {
        // Record the latest requested state synchronously; the generation lets a
        // running reconciliation notice that it has been superseded.
        if (!ParkedLedAnimationAvailable)
        {
            return;
        }

        // Each call bumps the generation before starting a new reconciliation, so an older
        // ApplyParkedLedAnimationAsync still awaiting USB can see it has been superseded and stop
        // rather than leave the animation playing.
        var generation = Interlocked.Increment(ref _parkedLedAnimationGeneration);
        ParkedLedAnimationTask = ApplyParkedLedAnimationAsync(isStale, generation);
    }

    private async Task ApplyParkedLedAnimationAsync(bool isStale, int generation)
    {
        var adapter = DeviceAdapter;
        // The animation plays only when telemetry is stale and the user chose Breathing; every
        // other combination resolves to disabling it.
        var shouldPlay = isStale && ParkedLedAnimation == ParkedLedAnimationMode.Breathing;
        if (adapter?.IsConnected != true)
        {
            return;
        }

        await adapter.SetLedAnimationEnabledAsync(shouldPlay);
        // The adapter flag is set only after the device call completes, so it reflects what was
        // sent rather than what was requested.
        adapter.LedAnimationEnabled = shouldPlay;
        if (!shouldPlay)
        {
            return;
        }

        // Telemetry can turn off or reconnect while either USB transition is in flight.
        // Honor that newest interpretation instead of requiring another notification.
        if (generation != Volatile.Read(ref _parkedLedAnimationGeneration)
            || _telemetryDispatcher?.IsStale != true
            || ParkedLedAnimation != ParkedLedAnimationMode.Breathing)
        {
            await adapter.SetLedAnimationEnabledAsync(false);
            adapter.LedAnimationEnabled = false;
            return;
        }

        await adapter.PlayLedAnimationAsync();

        // Same check again after PlayLedAnimationAsync, because the state can change during that
        // await too; without it a stale-then-fresh flip during play would leave the wheel
        // animating.
        if (generation != Volatile.Read(ref _parkedLedAnimationGeneration)
            || _telemetryDispatcher?.IsStale != true
            || ParkedLedAnimation != ParkedLedAnimationMode.Breathing)
        {
            await adapter.SetLedAnimationEnabledAsync(false);
            adapter.LedAnimationEnabled = false;
        }
    }

    /// <summary>
    /// Persists the sidebar UI preferences (width, collapsed state) and the last
    /// colour tab selections whenever the user changes them.
    /// </summary>
    private void OnSidebarPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_deviceSettings is null || _isSeedingSidebar)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(LedSidebarViewModel.SidebarWidth):
            {
                var width = ClampSidebarWidth(Sidebar.SidebarWidth);
                // An out-of-range width is corrected first; setting it raises this handler again
                // with the clamped value, and that second pass does the save.
                if (Sidebar.SidebarWidth != width)
                {
                    Sidebar.SidebarWidth = width;
                    break;
                }

                PersistSettingAsync(settings => settings.LedSidebarWidth = width);
                break;
            }

            case nameof(LedSidebarViewModel.IsRailCollapsed):
                // The value is captured now, not read inside the lambda, so the save stores the
                // state at the time of the change.
                var railCollapsed = Sidebar.IsRailCollapsed;
                PersistSettingAsync(settings => settings.LedSidebarCollapsed = railCollapsed);
                break;
            case nameof(LedSidebarViewModel.SolidColor):
            case nameof(LedSidebarViewModel.LastGradient):
                // A colour selection changed which tab is active — persist the new
                // selection. Suppressed during a profile load.
                if (!_isLoadingProfile)
                {
                    // Inside a live-edit window the save is deferred until it closes.
                    if (_liveEditDepth > 0)
                    {
                        _lastTabSelectionsPersistPending = true;
                        break;
                    }

                    PersistLastTabSelections();
                }
                break;
        }
    }
}
