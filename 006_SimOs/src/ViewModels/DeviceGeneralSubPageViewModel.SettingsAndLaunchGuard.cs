/*
 * Holds the page's bindable settings for clutch, encoders, LEDs, Smart Controls and Launch Guard,
 * and derives visibility flags from the current device adapter's type and capabilities.
 * RefreshLaunchGuardForce mirrors the adapter's forced button-mode deadline as a countdown and
 * keeps a one-second timer alive only while that deadline exists. Timer ticks are sent back to the
 * UI dispatcher before they touch bound properties. ToggleLaunchGuardForceAsync starts or stops
 * the force on the adapter. ResolveLaunchGuardStatusState folds adapter state, the enabled toggle
 * and telemetry freshness into one status.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Threading.Channels;
using System.ComponentModel.DataAnnotations;

namespace SimOs.ViewModels;

public partial class DeviceGeneralSubPageViewModel : ViewModelBase
{
    [ObservableProperty]
    private Clutch? _currentMasterClutch;

    /// <summary>
    /// Each set runs ValidateBitePointValue and reports errors through the data-error interface. It
    /// also raises a change for EffectiveBitePointValue, so views bound to the derived value update
    /// with it.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [NotifyPropertyChangedFor(nameof(EffectiveBitePointValue))]
    [CustomValidation(typeof(DeviceGeneralSubPageViewModel), nameof(ValidateBitePointValue))]
    private double _bitePointValue;

    [ObservableProperty]
    private byte _encoderPushButtonActivationMode;

    [ObservableProperty]
    private int _encoderCount;

    [ObservableProperty]
    private double _pulseWidth;

    [ObservableProperty]
    private double _clutch1DzMin;

    [ObservableProperty]
    private double _clutch1DzMax;

    [ObservableProperty]
    private double _clutch2DzMin;

    [ObservableProperty]
    private double _clutch2DzMax;

    [ObservableProperty]
    private bool _leftButtonIsPressed;

    [ObservableProperty]
    private bool _rightButtonIsPressed;

    /// <summary>
    /// One change notification refreshes all three derived source flags, so the radio-style
    /// bindings stay consistent.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLedSourceAuto), nameof(IsLedSourceSimOs), nameof(IsLedSourceSimHub))]
    private LedSourceMode _currentLedSourceMode;

    [ObservableProperty]
    private bool _launchGuardEnabled;

    [ObservableProperty]
    private int _launchGuardSpeedKmh;

    [ObservableProperty]
    private bool _ledAnimationEnabled;

    /// <summary>
    /// Defaults to white; a change re-evaluates both the black check and the warning flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnimationColorBlack))]
    [NotifyPropertyChangedFor(nameof(ShowAnimationColorWarning))]
    private Color _ledAnimationColor = Colors.White;

    /// <summary>
    /// Alpha is ignored, so a fully transparent colour with zero RGB still counts as black.
    /// </summary>
    public bool IsAnimationColorBlack => LedAnimationColor.R == 0 && LedAnimationColor.G == 0 && LedAnimationColor.B == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLedAnimationPreviewNotice))]
    private string _ledAnimationPreviewNotice = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartupAnimation))]
    private bool _startupAnimationPreviewSupported;

    internal Task StartupAnimationSupportRefreshTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    private bool _smartControlsLocalFeedbackEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSmartControlsStatus))]
    private string _smartControlsStatusText = string.Empty;

    internal Task SmartControlsRefreshTask { get; private set; } = Task.CompletedTask;
    internal Task SmartControlsWriteTask { get; private set; } = Task.CompletedTask;

    public bool HasSmartControlsStatus => SmartControlsStatusText.Length > 0;

    /// <summary>
    /// All three conditions must hold: a SimOs USB adapter, reported support, and a non-null
    /// SmartControls object.
    /// </summary>
    public bool ShowSmartControls => DeviceAdapter is SimOsUsbDeviceAdapter adapter && adapter.SupportsSmartControls && adapter.SmartControls is not null;

    /// <summary>
    /// A null SmartControls or capabilities object makes the pattern fail, so the toggle is hidden
    /// rather than erroring.
    /// </summary>
    public bool ShowSmartControlsLocalFeedback => DeviceAdapter is SimOsUsbDeviceAdapter adapter
        && adapter.SmartControls?.Capabilities is SmartControlsCapabilities capabilities
        && capabilities.HasLeds;

    public bool HasLedAnimationPreviewNotice => LedAnimationPreviewNotice.Length > 0;

    /// <summary>
    /// Constant false, which makes ShowAnimationColorWarning false whatever colour is chosen.
    /// </summary>
    public bool StartupAnimationSettingsAvailable => false;

    public bool ShowAnimationColorWarning => StartupAnimationSettingsAvailable && IsAnimationColorBlack;

    internal Task LedAnimationPreviewTask { get; private set; } = Task.CompletedTask;

    public bool SupportsRuntimeClutchSettings => RuntimeClutchAdapter is not null;

    private IRuntimeClutchSettingsAdapter? RuntimeClutchAdapter
    {
        get
        {
            // A null adapter gives null from the conditional call, which is not true, so this also
            // covers the no-device case.
            if (DeviceAdapter?.HasCapability<RuntimeClutchCapability>() != true)
            {
                return null;
            }

            // The capability alone is not enough; an adapter that declares it but does not
            // implement the interface still yields null.
            return DeviceAdapter as IRuntimeClutchSettingsAdapter;
        }
    }

    /// <summary>
    /// Needs the clutch card, a SimOs USB adapter whose wheel settings snapshot has loaded, and a
    /// clutch mode the guard can hold.
    /// </summary>
    public bool ShowLaunchGuard => ShowClutchCard
        && DeviceAdapter is SimOsUsbDeviceAdapter { WheelSettingsSnapshot: not null } && LaunchGuardModeSupported;

    /// <summary>
    /// The guard can only hold a dual or single clutch mode; while it holds or forces button mode
    /// the wheel reports ButtonMode, so an engaged or forced guard also counts.
    /// </summary>
    public bool LaunchGuardModeSupported =>
        CurrentClutchMode is ClutchMode.Separate or ClutchMode.Combined
        || DeviceAdapter is SimOsUsbDeviceAdapter { IsLaunchGuardEngaged: true }
            or SimOsUsbDeviceAdapter { LaunchGuardForcedUntilUtc: not null };

    [ObservableProperty]
    private bool _launchGuardForceActive;

    [ObservableProperty]
    private string _launchGuardForceText = string.Empty;

    [ObservableProperty]
    private string _launchGuardForceButtonText = string.Empty;

    internal void RefreshLaunchGuardForce()
    {
        // With no forced deadline, the timer is torn down and the text falls back to the hint. The
        // hint shows the fixed force duration truncated to whole seconds.
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter || adapter.LaunchGuardForcedUntilUtc is not { } until)
        {
            _launchGuardForceTimer?.Dispose();
            _launchGuardForceTimer = null;
            LaunchGuardForceActive = false;
            LaunchGuardForceText = string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.LaunchGuard_Force_Hint, (int)SimOsUsbDeviceAdapter.LaunchGuardForceDuration.TotalSeconds);
            LaunchGuardForceButtonText = DeviceGeneralStrings.LaunchGuard_Force_Start;
            return;
        }

        // Rounds up, so 4.2 s remaining shows 5 and the display reaches 0 only at expiry. The
        // clamp keeps it at 0 if the adapter still reports a deadline that has passed.
        int remainingSeconds = Math.Max(0, (int)Math.Ceiling((until - LaunchGuardForceTimeProvider.GetUtcNow()).TotalSeconds));
        LaunchGuardForceActive = true;
        LaunchGuardForceText = string.Format(CultureInfo.CurrentCulture, DeviceGeneralStrings.LaunchGuard_Force_Countdown, remainingSeconds);
        LaunchGuardForceButtonText = DeviceGeneralStrings.LaunchGuard_Force_Stop;

        // Created only once per active force, and later refreshes reuse it. It first fires after
        // one second and then every second until the deadline clears and the branch above disposes
        // it.
        _launchGuardForceTimer ??= LaunchGuardForceTimeProvider.CreateTimer(OnLaunchGuardForceTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void OnLaunchGuardForceTick(object? state)
    {
        // Ticks arrive off the UI thread, so the refresh is posted to the dispatcher. If there is
        // no Application, the refresh runs directly on the calling thread.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            UiThreadPost.Run(dispatcher, RefreshLaunchGuardForce);
            return;
        }
        RefreshLaunchGuardForce();
    }

    [RelayCommand]
    private async Task ToggleLaunchGuardForceAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter)
        {
            return;
        }

        // An existing deadline means a force is running, so the command acts as Stop.
        if (adapter.LaunchGuardForcedUntilUtc is not null)
        {
            await adapter.StopLaunchGuardForceAsync();
            return;
        }

        // A false result means the force was not applied. A danger snackbar is shown for five
        // seconds, or nothing appears if no snackbar service is set.
        if (!await adapter.ForceLaunchGuardButtonModeAsync())
        {
            _snackbarService?.Show(DeviceGeneralStrings.LaunchGuard_Force_Header, DeviceGeneralStrings.LaunchGuard_Force_Failed, Wpf.Ui.Controls.ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Exceptions are caught and only their message is logged, so leaving the page continues even
    /// if the device cannot end the force.
    /// </summary>
    private async Task StopLaunchGuardForceOnLeaveAsync(SimOsUsbDeviceAdapter adapter)
    {
        try
        {
            await adapter.StopLaunchGuardForceAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError("Launch Guard could not end the forced button mode for device {DeviceId}: {Message}", adapter.Id, ex.Message);
        }
    }

    public bool ShowGenericDeviceNotice => DeviceAdapter is SimOsUsbDeviceAdapter { IsGenericDevice: true };

    public bool ShowDeclaredDisplay => DeviceAdapter is IDeclaredDisplayDevice { AcceptsDeclaredDisplay: true };

    [ObservableProperty]
    private DisplayType _declaredDisplayType;

    internal Task DeclaredDisplayApplyTask { get; private set; } = Task.CompletedTask;
    public bool ShowClutchCard => DeviceAdapter?.HasCapability<ClutchCapability>() == true;

    private bool IsLaunchGuardTelemetryLive
    {
        get
        {
            // Telemetry counts as live only when a dispatcher exists, its current frame is not
            // null, and it is not marked stale.
            if (_telemetryDispatcher is { } dispatcher
                && dispatcher.GetCurrentFrame() is { IsNull: false } &&
                !dispatcher.IsStale)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Check order matters. SimHub control of the LEDs outranks an engaged guard. An engaged guard
    /// reports Active even when LaunchGuardEnabled is false. WaitingForTelemetry is reached only
    /// when the guard is enabled but telemetry is not live.
    /// </summary>
    private LaunchGuardStatusState ResolveLaunchGuardStatusState()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter)
        {
            return LaunchGuardStatusState.Off;
        }
        if (!LaunchGuardModeSupported)
        {
            return LaunchGuardStatusState.Off;
        }
        if (adapter.LedSourceMode == LedSourceMode.ForceSimHub
            || adapter.LedActiveSource == LedActiveSource.SimHub)
        {
            return LaunchGuardStatusState.SimHub;
        }
        if (adapter.IsLaunchGuardEngaged)
        {
            return LaunchGuardStatusState.Active;
        }
        if (!LaunchGuardEnabled)
        {
            return LaunchGuardStatusState.Off;
        }
        if (!IsLaunchGuardTelemetryLive)
        {
            return LaunchGuardStatusState.WaitingForTelemetry;
        }
        return LaunchGuardStatusState.Armed;
    }
}
