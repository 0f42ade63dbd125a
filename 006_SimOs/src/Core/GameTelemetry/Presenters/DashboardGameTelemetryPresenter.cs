using System.Buffers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Devices.Core;
using SimOs.Core.Display;
using SimOs.Core.Display.IdleScreens;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.Logging;
using SimOs.Core.Diagnostics;
using SimOs.Core.Dashboard.Triggers;
using SimOs.Display.Contracts;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry.Presenters;

/// <summary>
/// Manages dashboard display lifecycle and sends telemetry frames to DisplayHandler.exe with embedded rendering.
/// </summary>
internal class DashboardGameTelemetryPresenter : ObservableRecipient, IGameTelemetryPresenter, IDashboardScreenPreview, IDisposable
{
    // Timer periods for idle refresh, keyframe fallback, keepalive and the stats log.
    private const int IdleRefreshIntervalMs = 5000;     // idle screen refresh period
    private const int KeyframeIntervalMs = 2000;         // keyframe fallback period
    private const int KeepaliveIntervalMs = 1000;        // repeat last frame if no new frame in 1s
    private const int StatsLogIntervalMs = 60_000;       // Presenter render stats interval for field diagnostics
    private const int MaxDisplayDetectionAttempts = 10;
    private const int DisplayDetectionRetryDelayMs = 1000;
    private const int ExitCodeDisplayOccupied = 10;
    private static readonly TimeSpan GiveUpCycleResetWindow = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan NativeSizeReportTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan NativeSizeReportPollInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>Maximum restart-exhaustion cycles per discovery episode before the
    /// display is declared unavailable. One silent re-discovery runs on the first
    /// cycle; a second cycle within the reset window means the handler keeps dying
    /// during startup and further retries cannot succeed.</summary>
    private const int MaxGiveUpCycles = 2;

    /// <summary>Outcome of the display discovery retry loop.</summary>
    private enum DisplayDiscoveryOutcome
    {
        /// <summary>A display device was found.</summary>
        Found,

        /// <summary>All attempts were made; no display was found.</summary>
        Exhausted,

        /// <summary>Discovery stopped because the presenter stopped processing.</summary>
        Abandoned
    }
    /// <summary>
    /// The brightness sent when no level has been requested but one has already been sent.
    /// With neither, the presenter waits for a requested level instead of assuming one.
    /// </summary>
    private const byte DefaultBrightness = byte.MaxValue;

    /// <summary>
    /// The read of the device's saved dashboard selection, started at construction.
    /// </summary>
    internal Task DeviceLayoutRead { get; }

    /// <summary>
    /// The read of the device's saved idle screen selection, started at construction.
    /// </summary>
    internal Task DeviceIdleScreenRead { get; }

    /// <summary>The read of the device's saved display options, started at construction.</summary>
    internal Task DeviceDisplaySettingsRead { get; }

    private readonly object _activationGate = new();
    private readonly object _brightnessLock = new();
    private readonly System.Diagnostics.Stopwatch _keyframeStopwatch = new();
    private readonly SemaphoreSlim _displayLifecycleLock = new(1, 1);
    private readonly object _pendingInitializationLock = new();
    private readonly TelemetryFeedRateGate _rateGate = new();
    private readonly IUsbDeviceAdapter _adapter;
    private readonly IdleScreenLibrary? _idleScreenLibrary;
    private readonly string? _deviceSuffix;
    private readonly TelemetryDispatcher _dispatcher;
    private readonly IDisplayHandlerProcess _displayProcess;
    private readonly ISharedFrameProducer _frameProducer;
    private readonly ILoggerAdapter<DashboardGameTelemetryPresenter> _logger;
    private readonly string _sharedMemoryName;
    private readonly ITouchInputService _touchInputService;
    private readonly IDashboardInputRouter? _inputRouter;
    private readonly DashboardTriggerCoordinator? _triggerCoordinator;
    private readonly StartupGuard? _startupGuard;
    private readonly Dispatcher _uiDispatcher;
    private DisplayDeviceInfo? _displayInfo;
    /// <summary>
    /// The display's self-reported screen configuration and the device path it was reported
    /// on, kept so a restarted pipeline on the same path starts with the detected panel
    /// rather than the compiled-in wheel table. Null until the first session on
    /// this device has detected its panel.
    /// </summary>
    private ScreenConfiguration? _detectedScreenConfig;
    private string? _detectedScreenPath;
    /// <summary>
    /// Layout id saved on the device, used when the running feed has no layout binding of
    /// its own.
    /// </summary>
    internal string? DeviceLayoutId
    {
        get => _deviceLayoutId;
        set
        {
            // An unchanged value returns early, so ApplyFeedLayout and its activation record run
            // only on a real change.
            if (string.Equals(_deviceLayoutId, value, StringComparison.Ordinal))
                return;
            _deviceLayoutId = value;
            ApplyFeedLayout();
        }
    }

    private string? _deviceLayoutId;
    /// <summary>The layout instance last handed to the trigger coordinator, so the
    /// binding can be refreshed when that instance changes rather than only when the
    /// feed computing it does.</summary>
    private DashboardLayout? _appliedFeedLayout;
    /// <summary>
    /// The layout this presenter has recorded as running and its preformatted
    /// description for the crash-boundary activation record, or null when no
    /// activation has been recorded for this device yet.
    /// </summary>
    private DashboardLayout? _recordedDashboardLayout;
    private string? _recordedDashboardDescription;
    private bool _dashboardActivationRecorded;
    private string? _recordedDashboardSlot;
    private bool _disposed;
    private SharedFrameConfiguration? _frameConfig;
    private bool _isDisplayInitialized;
    /// <summary>Whether a page preview currently holds the LED surface.</summary>
    private volatile bool _isShowingPreview;
    private volatile bool _renderNextFrame;
    private bool _hasDisplayProcessGivenUp;
    /// <summary>True while an active trigger surface is shown on the idle screen instead of
    /// the idle content. Idle dimming and idle redraws defer to that surface.</summary>
    private bool _idleSurfaceWasVisible;
    private long _framesRendered;
    private long _framesSkipped;
    private long _framesWritten;
    private ITimer? _idleRefreshTimer;
    private bool _isIdle;
    private Timer? _keepaliveTimer;
    private Timer? _statsLogTimer;
    private int _pendingRenderCount;
    private long _lastFrameWriteTimestampMs;
    private byte? _lastRequestedBrightness;
    private bool _shouldProcess = true;
    /// <summary>
    /// Restart-exhaustion cycles observed in the current discovery episode. The first
    /// exhaustion cycle runs one silent re-discovery; a second within
    /// <see cref="GiveUpCycleResetWindow"/> gives up.
    /// </summary>
    private int _giveUpCycleCount;
    private long _lastGiveUpCycleTimestamp;
    private byte? _sentBrightness;
    private bool? _lastRequestedTouchEnabled;
    private int? _lastRequestedTargetFps;
    /// <summary>
    /// True once this presenter has relinquished pipeline ownership. Teardown then leaves the
    /// display process and its frame producer untouched.
    /// </summary>
    private bool _pipelineReleased;
    /// <summary>
    /// Set once the render service has been disposed, so its disposal runs exactly once.
    /// </summary>
    private bool _renderServiceDisposed;
    /// <summary>
    /// The shutdown queued by <see cref="DisablePresenter"/>, so a later enable runs after it.
    /// </summary>
    private Task? _pendingShutdown;
    /// <summary>
    /// A display pipeline left running by an earlier presenter, offered to
    /// <see cref="InitializeDisplayCoreAsync"/> exactly once.
    /// </summary>
    private ParkedDisplayState? _adoptedState;
    /// <summary>
    /// Display-return probe, run on a timer while the display is given up.
    /// </summary>
    private ITimer? _displayRediscoveryTimer;
    private int _rediscoveryInitInFlight;
    /// <summary>
    /// The in-flight or most recently started display-initialization task, so teardown can
    /// wait for it and the latest state decision never overlaps the previous one.
    /// </summary>
    private Task? _pendingInitialization;
    /// <summary>
    /// Cancels the pending initialization's discovery waits at teardown.
    /// </summary>
    private CancellationTokenSource? _initCancellation;
    /// <summary>
    /// Caller-supplied probe substituted for HID enumeration by the return watcher,
    /// so tests do not enumerate the host's real HID devices. Null in production.
    /// </summary>
    internal Func<bool>? DisplayReturnProbe { get; set; }
    /// <summary>
    /// Caller-supplied probe substituted for HID enumeration by display discovery,
    /// so tests do not enumerate the host's real HID devices.
    /// Null in production.
    /// </summary>
    internal Func<string, DisplayDeviceInfo?>? DisplayDiscoveryProbe { get; set; }
    /// <summary>
    /// Clock for the discovery retry delay and elapsed-time gates. Tests substitute a
    /// provider they control so retry behaviour does not depend on the wall clock.
    /// </summary>
    internal TimeProvider TimeProvider { get; set; } = TimeProvider.System;
    /// <summary>Cadence of the display-return probe while given up.</summary>
    internal TimeSpan DisplayRediscoveryInterval { get; set; } = TimeSpan.FromSeconds(60);

    public DashboardGameTelemetryPresenter(IUsbDeviceAdapter adapter, TelemetryDispatcher dispatcher, IDisplayHandlerProcess displayProcess, ISharedFrameProducer frameProducer, IDashboardRenderService renderService, ITouchInputService touchInputService, ILoggerAdapter<DashboardGameTelemetryPresenter> logger, string sharedMemoryName, string? deviceSuffix, DashboardTriggerCoordinator? triggerCoordinator = null, ParkedDisplayState? adoptedState = null, StartupGuard? startupGuard = null, IDashboardInputRouter? inputRouter = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(displayProcess);
        ArgumentNullException.ThrowIfNull(frameProducer);
        ArgumentNullException.ThrowIfNull(renderService);
        ArgumentNullException.ThrowIfNull(touchInputService);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(sharedMemoryName);

        _adapter = adapter;
        _adapter.PropertyChanged += OnAdapterIdChanged;
        _dispatcher = dispatcher;
        _displayProcess = displayProcess;
        _frameProducer = frameProducer;
        RenderService = renderService;
        _touchInputService = touchInputService;
        _logger = logger;
        _sharedMemoryName = sharedMemoryName;
        _deviceSuffix = deviceSuffix;
        _triggerCoordinator = triggerCoordinator;
        _adoptedState = adoptedState;
        _startupGuard = startupGuard;
        _inputRouter = inputRouter;

        // Track device page changes to update dashboard background
        if (RenderService is IDeviceDashboardRenderTarget skiaRender
            && _triggerCoordinator is not null)
        {
            // The page index is forwarded for the lifetime of the coordinator. There is no
            // matching unsubscribe.
            _triggerCoordinator.ScreenChanged += idx =>
                skiaRender.ActiveScreenIndex = idx;
        }
        // When there is no application dispatcher, this falls back to the constructing thread's
        // dispatcher, so UI-thread work is marshalled there.
        _uiDispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        _dispatcher.FrameEmitted += OnTelemetryFrame;
        _displayProcess.RestartsExhausted += OnDisplayProcessRestartsExhausted;

        // Listen for idle screen changes to repaint immediately while idle
        _idleScreenLibrary = _adapter.DisplayBundle?.IdleScreenLibrary;
        if (_idleScreenLibrary is not null)
            _idleScreenLibrary.Changed += RedrawIdleScreen;

        // Start every device read this presenter performs.
        DeviceLayoutRead = Task.Run(ReadDeviceLayoutAsync);
        DeviceIdleScreenRead = Task.Run(ReadDeviceIdleScreenAsync);
        DeviceDisplaySettingsRead = Task.Run(ReadDeviceDisplaySettingsAsync);

        // Initialize the dashboard display.
        Task.Run(InitializeDisplayAsync);
    }

    private async Task ReadDeviceLayoutAsync()
    {
        // Read failures are logged, not thrown, because these tasks are exposed for awaiting and
        // one is awaited during initialization.
        try
        {
            var read = _adapter.DisplayBundle?.DeviceLayoutSource;
            if (read is null)
                return;
            var id = await read();
            // Set-only: a layout chosen before the read completed is kept.
            if (!string.IsNullOrEmpty(id) && _deviceLayoutId is null)
                DeviceLayoutId = id;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to read the device's dashboard selection: " + ex.Message);
        }
    }

    private async Task ReadDeviceIdleScreenAsync()
    {
        try
        {
            var read = _adapter.DisplayBundle?.DeviceIdleScreenSource;
            if (read is null)
                return;
            ApplyIdleScreenSelection(await read());
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to read the device's idle screen selection: " + ex.Message);
        }
    }

    private async Task ReadDeviceDisplaySettingsAsync()
    {
        try
        {
            var read = _adapter.DisplayBundle?.DeviceDisplaySettingsSource;
            if (read is null)
                return;
            var selection = await read();
            // Each setting fills only a value still unset, so a request made before the read
            // completes is kept.
            if (_lastRequestedBrightness is null)
                _lastRequestedBrightness = selection.Brightness;
            if (_lastRequestedTouchEnabled is null)
                _lastRequestedTouchEnabled = selection.TouchEnabled;
            if (_lastRequestedTargetFps is null)
                _lastRequestedTargetFps = selection.TargetFps;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to read the device's display settings: " + ex.Message);
        }
    }

    /// <summary>
    /// Gets the dashboard render service.
    /// </summary>
    public IDashboardRenderService RenderService { get; }

    /// <summary>
    /// Gets the wheel adapter this presenter drives.
    /// </summary>
    public IUsbDeviceAdapter Adapter => _adapter;

    /// <summary>
    /// Gets this device's trigger coordinator.
    /// </summary>
    public DashboardTriggerCoordinator? TriggerCoordinator => _triggerCoordinator;

    /// <summary>
    /// Gets the shared frame configuration.
    /// </summary>
    public SharedFrameConfiguration? FrameConfig
    {
        get => _frameConfig;
        private set => _frameConfig = value;
    }

    /// <summary>
    /// Gets whether the display is initialized and ready to receive frames.
    /// </summary>
    public bool IsDisplayInitialized
    {
        get => _isDisplayInitialized;
        private set => SetProperty(ref _isDisplayInitialized, value);
    }

    /// <summary>True once the display process has exhausted its restart budget.</summary>
    public bool HasDisplayProcessGivenUp
    {
        get => _hasDisplayProcessGivenUp;
        private set => SetProperty(ref _hasDisplayProcessGivenUp, value);
    }

    /// <summary>True while the telemetry feed is idle.</summary>
    public bool IsIdle
    {
        get => _isIdle;
        private set => SetProperty(ref _isIdle, value);
    }

    /// <summary>Why the display was last declared unavailable.</summary>
    public DisplayUnavailableReason UnavailableReason { get; private set; }

    /// <summary>
    /// Raised once when the give-up state is entered; not raised again while it lasts.
    /// </summary>
    public event Action? DisplayProcessGaveUp;

    /// <summary>
    /// Display type detected from HID protocol (V1/V2).
    /// </summary>
    public DisplayType? DetectedDisplayType { get; private set; }

    /// <summary>
    /// Whether the detected display has a touch layer. Null until detection completes.
    /// </summary>
    public bool? DetectedDisplayHasTouch { get; private set; }

    /// <summary>True when the presenter is healthy enough for an on-demand dashboard preview.</summary>
    public bool CanShowPreview =>
        _shouldProcess && IsDisplayInitialized && !HasDisplayProcessGivenUp
        && !_pipelineReleased && !_adapter.DashboardPresenterSuppressed;

    /// <summary>True while a page preview holds the LED surface.</summary>
    public bool IsShowingPreview => _isShowingPreview;

    /// <param name="layoutKey">The dashboard to show (the page preview).</param>
    /// <param name="telemetry">The preview's telemetry.</param>
    /// <returns>True when the preview frame was rendered and sent.</returns>
    public bool ShowPreviewFrame(string layoutKey, TelemetryData telemetry)
    {
        System.ArgumentNullException.ThrowIfNull(telemetry);
        if (!CanShowPreview)
            return false;
        if (!_isShowingPreview)
        {
            _isShowingPreview = true;
            _logger.LogInformation(
                "Display page preview holds the {AdapterId} screen", _adapter.Id);
        }
        // The preview rebinds the feed layout. EndPreview calls ApplyFeedLayout to restore the
        // running binding.
        if (!string.Equals(RenderService.FeedLayoutId, layoutKey, StringComparison.Ordinal))
            RenderService.FeedLayoutId = layoutKey;
        var rendered = RenderService.RenderFrame(
            telemetry, _frameProducer, default, default);
        if (rendered)
            RecordFrameWritten();
        return rendered;
    }

    /// <summary>Returns the LED surface to the display source.</summary>
    public void EndPreview()
    {
        if (!_isShowingPreview)
            return;
        _isShowingPreview = false;
        // The next telemetry frame is forced to render, so the preview image does not stay when
        // telemetry is unchanged.
        _renderNextFrame = true;
        _logger.LogInformation(
            "Display page preview returned the {AdapterId} screen", _adapter.Id);
        ApplyFeedLayout();
        RedrawIdleScreen();
    }

    /// <summary>The most recently requested display state, for assertions that the value
    /// the UI holds reaches the display stack.</summary>
    internal (byte? Brightness, bool? TouchEnabled, int? TargetFps) RequestedDisplayState =>
        (_lastRequestedBrightness, _lastRequestedTouchEnabled, _lastRequestedTargetFps);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _shouldProcess = false;
        LogProcessingStopped("Dispose");
        _dispatcher.FrameEmitted -= OnTelemetryFrame;
        _adapter.PropertyChanged -= OnAdapterIdChanged;
        _displayProcess.RestartsExhausted -= OnDisplayProcessRestartsExhausted;
        if (_idleScreenLibrary is not null)
            _idleScreenLibrary.Changed -= RedrawIdleScreen;
        StopIdleRefreshTimer();
        StopKeepaliveTimer();
        StopDisplayRediscoveryTimer();
        _triggerCoordinator?.Dispose();
        CancelPendingInitialization();
        // Shutdown runs unawaited. It takes the lifecycle lock, so it runs after any
        // initialization holding that lock.
        Task.Run(ShutdownAsync);
    }

    /// <summary>
    /// Releases pipeline ownership so a successor presenter can take it over. Teardown of
    /// this presenter then leaves the display process and frame producer running.
    /// </summary>
    public void ReleasePipelineOwnership()
    {
        _pipelineReleased = true;
        // The brightness is re-evaluated with the release in effect, which lifts the idle dim-to-0
        // for the successor.
        ApplyBrightness(resend: false);
        if (IsDisplayInitialized)
            _logger.LogInformation(
                "Dashboard pipeline ownership released for adapter {AdapterId}; shutdown leaves the display process running",
                _adapter.Id);
    }

    public void DisablePresenter()
    {
        _shouldProcess = false;
        LogProcessingStopped("DisablePresenter");
        _dispatcher.FrameEmitted -= OnTelemetryFrame;
        StopIdleRefreshTimer();
        StopKeepaliveTimer();
        StopDisplayRediscoveryTimer();
        CancelPendingInitialization();
        _pendingShutdown = Task.Run(ShutdownAsync);
    }

    public async Task DisablePresenterAsync()
    {
        _shouldProcess = false;
        LogProcessingStopped("DisablePresenterAsync");
        _dispatcher.FrameEmitted -= OnTelemetryFrame;
        StopIdleRefreshTimer();
        StopKeepaliveTimer();
        StopDisplayRediscoveryTimer();
        CancelPendingInitialization();
        await ShutdownAsync();
    }

    public void EnablePresenter()
    {
        if (_shouldProcess)
            return;
        _shouldProcess = true;
        LogProcessingStarted("EnablePresenter");
        _dispatcher.FrameEmitted += OnTelemetryFrame;
        // A retired presenter has no screen, so turning it back on must establish one. A queued
        // shutdown is waited out first. An initialization already underway or already finished
        // is left alone.
        var shutdown = _pendingShutdown;
        Task.Run(async () =>
        {
            if (shutdown is not null)
                await shutdown;
            await RestartInitializationAsync();
        });
    }

    public void SetBrightness(byte brightness)
    {
        _lastRequestedBrightness = brightness;
        ApplyBrightness(resend: true);
    }

    /// <summary>
    /// Applies a saved idle-screen selection to the render service, re-evaluates the
    /// brightness and redraws the idle screen when it is showing.
    /// </summary>
    /// <param name="selection">The saved idle screen options.</param>
    public void ApplyIdleScreenSelection(IdleScreenSelection selection)
    {
        selection.ApplyTo(RenderService);
        ApplyBrightness(resend: false);
        RedrawIdleScreen();
    }

    private void ApplyBrightness(bool resend = false)
    {
        lock (_brightnessLock)
        {
            // Idle with a cleared display -> 0; otherwise the requested level. With no
            // requested level, the default is sent only once a level has been sent before.
            var dimForIdle = _isIdle && !_idleSurfaceWasVisible && !_pipelineReleased
                && RenderService.IdleBehavior == IdleBehavior.ClearDisplay;
            // This picks the brightness to send. Idle with a cleared display gives 0. Otherwise it
            // is the requested level. With no requested level, it is DefaultBrightness only when
            // some level was already sent, and null (send nothing) before that.
            byte? desired = dimForIdle ? (byte)0 : _lastRequestedBrightness ?? (_sentBrightness.HasValue ? DefaultBrightness : (byte?)null);
            // Nothing is sent when there is no level, or when the producer is not initialized. An
            // unchanged level is skipped unless this is a resend, and a resend still never repeats
            // the idle 0.
            if (desired is not { } b || (b == _sentBrightness && (dimForIdle || !resend)) || !_frameProducer.IsInitialized)
                return;
            _frameProducer.SetBrightness(b);
            _sentBrightness = b;
        }
    }

    public async Task SetDisplayEnabledAsync(bool enabled)
    {
        if (enabled && !IsDisplayInitialized)
        {
            // A retired presenter has no screen to resume. Turning display back on means
            // bringing one up. An initialization that is already underway is
            // left to it.
            var wasProcessing = _shouldProcess;
            _shouldProcess = true;
            LogProcessingStarted("SetDisplayEnabledAsync");
            // Removing the handler before adding it keeps it from being attached twice when
            // processing was already on.
            _dispatcher.FrameEmitted -= OnTelemetryFrame;
            _dispatcher.FrameEmitted += OnTelemetryFrame;
            await RestartInitializationAsync();
            // If bringing the display up failed and the presenter was off before, the handler is
            // detached again to restore the off state.
            if (!IsDisplayInitialized && !wasProcessing)
            {
                _shouldProcess = false;
                _dispatcher.FrameEmitted -= OnTelemetryFrame;
            }
        }
        else if (!enabled)
        {
            // Tear the screen down and stop processing.
            await DisablePresenterAsync();
        }
    }

    public Task SetTargetFpsAsync(int fps)
    {
        _lastRequestedTargetFps = fps;
        // Before the pipeline exists, the fps is only stored. StartDisplayPipelineAsync applies it
        // later.
        if (_frameConfig is null) return Task.CompletedTask;
        _frameConfig = _frameConfig with { TargetFps = fps };
        if (IsDisplayInitialized)
        {
            // The cast to byte keeps only the low 8 bits, so values above 255 wrap.
            _frameProducer.SetFps((byte)fps);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the requested touch state and passes it to the frame producer when it is ready.
    /// </summary>
    public void SetTouchEnabled(bool enabled)
    {
        _lastRequestedTouchEnabled = enabled;
        if (_frameProducer.IsInitialized)
        {
            _frameProducer.SetTouchEnabled(enabled);
        }
    }
    /// <summary>
    /// Applies MJPEG/partial-update feature toggles and, if the display
    /// is already up, cycles disable→enable so the handler is respawned with them.
    /// </summary>
    public async Task SetPerformanceTogglesAsync(bool mjpegEnabled, bool partialUpdatesEnabled)
    {
        if (_adapter.DisplayMjpegEnabled == mjpegEnabled
            && _adapter.DisplayPartialUpdatesEnabled == partialUpdatesEnabled)
            return;
        _adapter.DisplayMjpegEnabled = mjpegEnabled;
        _adapter.DisplayPartialUpdatesEnabled = partialUpdatesEnabled;
        // With the display down, the toggles are stored and take effect on the next start. With it
        // up, a full off and on cycle respawns the handler with them.
        if (!IsDisplayInitialized) return;
        await SetDisplayEnabledAsync(false);
        await SetDisplayEnabledAsync(true);
    }

    // ---- Display initialization ----

    /// <summary>
    /// Starts display initialization and returns its task. While one is still running, that
    /// one is returned instead of starting another.
    /// </summary>
    private Task InitializeDisplayAsync()
    {
        CancellationTokenSource cancellation;
        var completion = new TaskCompletionSource();
        lock (_pendingInitializationLock)
        {
            // While an initialization is unfinished, callers share its task instead of starting a
            // second one. This keeps the discovery and pipeline start single-flight.
            if (_pendingInitialization is { IsCompleted: false })
                return _pendingInitialization;
            cancellation = new CancellationTokenSource();
            _initCancellation = cancellation;
            // The task is published inside the lock before the work starts. A concurrent caller
            // then always sees it and joins it rather than racing.
            _pendingInitialization = completion.Task;
        }
        // The work runs unawaited. Callers wait on the completion source, which
        // RunInitializeDisplayAsync always completes in its finally block, even on an early return
        // or an exception.
        _ = RunInitializeDisplayAsync(cancellation, completion);
        return completion.Task;
    }

    /// <summary>
    /// Turns the latest screen-state decision into an initialization, waiting out any
    /// previous one first. A toggle that flips state repeatedly while an initialization is
    /// still finishing must leave the dashboard matching the last request, not whichever
    /// initialization happened to run.
    /// </summary>
    private async Task RestartInitializationAsync()
    {
        Task? previous;
        lock (_pendingInitializationLock)
            previous = _pendingInitialization;
        if (previous is { IsCompleted: false })
            await previous;
        // The state is re-checked after the wait. A toggle that switched off or already brought
        // the display up while the previous run finished must not start another.
        if (_disposed || !_shouldProcess || IsDisplayInitialized)
            return;
        await InitializeDisplayAsync();
    }

    private void LogProcessingStopped(string cause) =>
        _logger.LogInformation(
            "Dashboard presenter stopped for adapter {AdapterId} (cause {Cause}, display initialized {Initialized}, pipeline released {Released})",
            _adapter.Id, cause, IsDisplayInitialized, _pipelineReleased);

    private void LogProcessingStarted(string cause) =>
        _logger.LogInformation(
            "Dashboard presenter started for adapter {AdapterId} (cause {Cause}, display initialized {Initialized})",
            _adapter.Id, cause, IsDisplayInitialized);

    private void CancelPendingInitialization()
    {
        lock (_pendingInitializationLock)
            _initCancellation?.Cancel();
    }

    private async Task RunInitializeDisplayAsync(
        CancellationTokenSource cts,
        TaskCompletionSource completion)
    {
        try
        {
            if (_disposed || !_shouldProcess)
                return;
            // Off means off: no handler spawned, no discovery retried.
            if (!_adapter.IsDisplayEnabled)
            {
                _logger.LogInformation(
                    "Display initialization skipped because the display is disabled for this device");
                return;
            }

            // The connection generation is captured before the long LED wait. A reconnect during
            // the wait changes it and aborts this now-stale initialization.
            var generation = _adapter.ConnectionGeneration;
            // Cold start of a dashboard wheel: wait for the LED startup prerequisite before
            // discovering the display. Adopting a parked pipeline skips the wait.
            if (_adapter.Wheel is { SupportsDashboard: true } && _adoptedState == null)
            {
                _logger.LogInformation(
                    "Waiting up to {Seconds}s for the LED startup prerequisite before cold display discovery",
                    (int)LedStartupReadiness.DefaultWait.TotalSeconds);
                var readinessOutcome = await WaitForColdStartupPrerequisiteAsync(cts.Token);
                _logger.LogInformation(
                    "Cold display discovery prerequisite resolved as {Outcome}", readinessOutcome);
            }
            // A removal, disable or reconnect during that wait ends this initialization.
            if (_disposed || !_shouldProcess || !_adapter.IsDisplayEnabled
                || _adapter.ConnectionGeneration != generation)
                return;
            // The device's saved display settings are applied when the pipeline starts.
            await DeviceDisplaySettingsRead;
            // The lifecycle lock serializes this run with ShutdownAsync. The conditions are
            // checked again inside the lock, because a shutdown may have run while this run waited
            // for it.
            await _displayLifecycleLock.WaitAsync();
            try
            {
                if (_disposed || !_shouldProcess || !_adapter.IsDisplayEnabled
                    || _adapter.ConnectionGeneration != generation)
                    return;
                await InitializeDisplayCoreAsync();
            }
            finally
            {
                _displayLifecycleLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error waiting for the display startup prerequisite: " + ex.Message);
        }
        finally
        {
            // Release and detach at once so a later cancel never reaches a disposed source.
            CancellationTokenSource? releasable = null;
            lock (_pendingInitializationLock)
            {
                // The source is disposed only if it is still the current one. A newer
                // initialization may have replaced it, and that source is not this run's to
                // dispose.
                if (ReferenceEquals(_initCancellation, cts))
                {
                    _initCancellation = null;
                    releasable = cts;
                }
            }
            // The source is disposed outside the lock after being detached.
            // CancelPendingInitialization can then never call Cancel on a disposed source.
            releasable?.Dispose();
            // TrySetResult always completes the task, including after a caught exception. Awaiters
            // and RestartInitializationAsync therefore never hang.
            completion.TrySetResult();
        }
    }

    private async Task<LedStartupReadinessOutcome> WaitForColdStartupPrerequisiteAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _adapter.WaitForLedStartupAsync(
                LedStartupReadiness.DefaultWait, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at teardown becomes an outcome rather than an exception. The caller
            // then logs it and re-checks its state instead of logging an error.
            return LedStartupReadinessOutcome.Canceled;
        }
    }

    private async Task InitializeDisplayCoreAsync()
    {
        try
        {
            IsIdle = false;

            // A pipeline left running by an earlier presenter is adopted instead of
            // spawning a new one.
            if (TryAdoptParkedPipeline())
                return;

            // If display is already initialized, shut it down first
            if (IsDisplayInitialized)
            {
                await ShutdownCoreAsync();
            }

            if (!DashboardDisplaySupport.HasDashboardDisplay(_adapter))
            {
                _logger.LogInformation("Wheel does not support dashboard display");
                return;
            }

            // Find the display device on the same USB hub/chain as the wheel, retrying for
            // it to become discoverable.
            var deviceId = _adapter.Device?.DeviceId;
            var discovery = await FindDisplayWithRetryAsync(deviceId);
            _displayInfo = discovery.Info;

            if (discovery.Outcome is DisplayDiscoveryOutcome.Abandoned)
            {
                _logger.LogDebug(
                    "Display discovery for adapter {AdapterId} abandoned before its retry budget was spent",
                    _adapter.Id);
                return;
            }
            if (_displayInfo == null)
            {
                _logger.LogWarning("No display device found on same USB hub as wheel after retries. {Correlation}",
                    UsbTreeWalker.DescribeDisplayCorrelation(deviceId));
                EnterDisplayUnavailable(DisplayUnavailableReason.NotConnected);
                return;
            }

            _logger.LogInformation("Found {DisplayType} display at {Path}", _displayInfo.DisplayType, _displayInfo.DevicePath);
            DetectedDisplayType = _displayInfo.DisplayType;
            DetectedDisplayHasTouch = _displayInfo.HasTouch;

            // Start the display pipeline with an initial screen config. If the handler
            // self-reports a different panel, the pipeline is torn down and rebuilt once
            // with the detected config. A config detected earlier on the same device path
            // is used as the initial assumption.
            var initialConfig = _detectedScreenPath == _displayInfo.DevicePath && _detectedScreenConfig is not null
                ? _detectedScreenConfig
                : ScreenConfigurations.ForDisplay(_displayInfo);
            if (!await StartDisplayPipelineAsync(_displayInfo, initialConfig))
                return;

            // This runs after the pipeline is up because the native size is reported by the
            // running handler. Null means keep the current config.
            var detectedConfig = await DetectScreenConfigurationAsync(_displayInfo, initialConfig);
            if (detectedConfig is not null)
            {
                _logger.LogInformation(
                    "Display handler reported a {NativeW}x{NativeH} panel; restarting with screen config {Id}",
                    detectedConfig.NativeWidth, detectedConfig.NativeHeight, detectedConfig.Id);
                // The detected config is cached before the restart, so later sessions on this path
                // start with it and skip a second rebuild.
                _detectedScreenConfig = detectedConfig;
                _detectedScreenPath = _displayInfo.DevicePath;
                // The process is stopped before the producer is disposed, so the handler is not
                // left reading shared memory that has been torn down.
                await _displayProcess.StopAsync();
                await _frameProducer.DisposeAsync();
                // This is the one rebuild with the detected config. Its result is not detected
                // again, so it cannot loop.
                if (!await StartDisplayPipelineAsync(_displayInfo, detectedConfig))
                    return;
            }

            var frameConfig = _frameConfig;
            if (frameConfig is null)
            {
                _logger.LogError("Display pipeline started without a frame configuration");
                return;
            }

            // Initialize the render service on the UI thread
            var initialized = await _uiDispatcher.InvokeAsync(() => RenderService.Initialize(frameConfig));
            if (!initialized)
            {
                _logger.LogError("Failed to initialize dashboard render service");
                return;
            }

            // The display is marked initialized only after the render service succeeds. Frame,
            // keepalive and idle handlers all gate on this flag.
            IsDisplayInitialized = true;
            HasDisplayProcessGivenUp = false;

            // Start keepalive timer now that the pipeline is ready
            StartKeepaliveTimer();

            // Restore saved brightness
            ApplyBrightness(resend: true);

            // Restore saved touch state
            if (_lastRequestedTouchEnabled is { } savedTouch)
            {
                _frameProducer.SetTouchEnabled(savedTouch);
            }

            if (RenderService is IDeviceDashboardRenderTarget skiaService)
            {
                skiaService.SetDeviceContext(_adapter);
            }

            _logger.LogInformation("Dashboard display initialized: {Width}x{Height} @ {Fps}fps",
                frameConfig.Width, frameConfig.Height, frameConfig.TargetFps);

            SizeInputRouterToFrame(frameConfig);

            // Start touch input service for this wheel's display (only if it has touch)
            if (DashboardDisplaySupport.OffersDashboardTouch(_adapter))
            {
                try
                {
                    _touchInputService.TouchReceived += OnTouchReceived;
                    await _touchInputService.StartAsync(_deviceSuffix);
                    _logger.LogInformation("Touch input service started (suffix: {Suffix})",
                        _deviceSuffix ?? "(default)");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to start touch input service: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error initializing dashboard display: " + ex.Message);
        }
    }

    private async Task<bool> StartDisplayPipelineAsync(DisplayDeviceInfo displayInfo,
        ScreenConfiguration screenConfig)
    {
        _logger.LogInformation(
            "Using screen config {Id}: render {Width}x{Height} (native {NativeW}x{NativeH}, portrait={IsPortrait})",
            screenConfig.Id,
            screenConfig.RenderWidth, screenConfig.RenderHeight,
            screenConfig.NativeWidth, screenConfig.NativeHeight, screenConfig.IsPortrait);

        // Create shared frame config
        _frameConfig = SharedFrameConfiguration.FromScreen(screenConfig, _sharedMemoryName);
        if (_lastRequestedTargetFps is { } savedFps)
            _frameConfig = _frameConfig with { TargetFps = savedFps };

        // Initialize the frame producer (creates shared memory)
        if (!await _frameProducer.InitializeAsync(_frameConfig))
        {
            _logger.LogError("Failed to initialize frame producer");
            return false;
        }

        // Start the DisplayHandler process
        var startupConfig = new DisplayHandlerStartupConfig
        {
            DisplayPath = displayInfo.DevicePath,
            DisplayType = displayInfo.DisplayType,
            Width = _frameConfig.Width,
            Height = _frameConfig.Height,
            PixelFormat = _frameConfig.PixelFormat,
            TargetFps = _frameConfig.TargetFps,
            SharedMemoryName = _frameConfig.SharedMemoryName,
            MjpegEnabled = _adapter.DisplayMjpegEnabled,
            PartialUpdatesEnabled = _adapter.DisplayPartialUpdatesEnabled
        };

        if (!await _displayProcess.StartAsync(startupConfig))
        {
            _logger.LogError("Failed to start DisplayHandler process");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Waits for the display handler to report its panel's native size and resolves the
    /// matching screen configuration. Returns null when no size was reported in time, the
    /// handler stopped, or the resolved configuration is the current one.
    /// </summary>
    private async Task<ScreenConfiguration?> DetectScreenConfigurationAsync(
        DisplayDeviceInfo displayInfo, ScreenConfiguration current)
    {
        var start = TimeProvider.GetTimestamp();
        var detected = _frameProducer.DetectedNativeSize;
        while (detected is null
            && _displayProcess.IsRunning
            && !_disposed && _shouldProcess
            && TimeProvider.GetElapsedTime(start) < NativeSizeReportTimeout)
        {
            // The delay uses the injected TimeProvider so tests can advance time. The loop also
            // stops if the handler exits or the presenter stops.
            await Task.Delay(NativeSizeReportPollInterval, TimeProvider);
            detected = _frameProducer.DetectedNativeSize;
        }

        if (detected is not { } size)
            return null;

        var resolved = ScreenConfigurations.Resolve(
            displayInfo.DisplayType, size.Width, size.Height);
        // Returning null when the resolved Id equals the current one prevents a needless teardown
        // and restart.
        return resolved.Id == current.Id ? null : resolved;
    }

    /// <summary>
    /// Picks up a display pipeline parked by an earlier presenter. Returns false, leaving
    /// nothing adopted, when there is none to adopt and the caller should go through
    /// discovery and spawn as normal.
    /// </summary>
    private bool TryAdoptParkedPipeline()
    {
        var parked = _adoptedState;
        // The parked state is cleared before it is checked, so adoption is attempted at most once,
        // whether or not it succeeds.
        _adoptedState = null;
        // Adoption needs a live producer. Without one, the caller falls through to normal
        // discovery and spawn.
        if (parked is null || !_frameProducer.IsInitialized)
            return false;
        var config = parked.FrameConfig ?? _frameProducer.Configuration;
        if (config is null)
            return false;
        if (_lastRequestedTargetFps is { } savedFps)
        {
            config = config with { TargetFps = savedFps };
            // The saved fps overrides the parked one on both the config and the running producer.
            _frameProducer.SetFps((byte)savedFps);
        }

        FrameConfig = config;
        DetectedDisplayType = parked.DisplayType;
        IsDisplayInitialized = true;
        HasDisplayProcessGivenUp = false;
        StartKeepaliveTimer();
        // Re-apply the presenter's own targets to the adopted pipeline.
        ApplyBrightness(resend: true);
        if (_lastRequestedTouchEnabled is { } savedTouch)
            _frameProducer.SetTouchEnabled(savedTouch);
        if (RenderService is IDeviceDashboardRenderTarget skiaService)
            skiaService.SetDeviceContext(_adapter);
        SizeInputRouterToFrame(config);
        if (DashboardDisplaySupport.OffersDashboardTouch(_adapter))
            _touchInputService.TouchReceived += OnTouchReceived;
        _logger.LogInformation(
            "Adopted parked display pipeline: {Width}x{Height} @ {Fps}fps",
            FrameConfig.Width, FrameConfig.Height, FrameConfig.TargetFps);
        return true;
    }

    private void StartDisplayRediscoveryTimer()
    {
        StopDisplayRediscoveryTimer();
        _displayRediscoveryTimer = TimeProvider.CreateTimer(
            _ => OnDisplayRediscoveryTick(), null, DisplayRediscoveryInterval, DisplayRediscoveryInterval);
        _logger.LogInformation("Watching for the display to return (probe every {Seconds}s)",
            (int)DisplayRediscoveryInterval.TotalSeconds);
    }

    private void StopDisplayRediscoveryTimer()
    {
        _displayRediscoveryTimer?.Dispose();
        _displayRediscoveryTimer = null;
    }

    private void OnDisplayRediscoveryTick()
    {
        // The probe stops itself once the presenter is stopped, disposed, disabled or no longer
        // given up.
        if (_disposed || !_shouldProcess || !HasDisplayProcessGivenUp || !_adapter.IsDisplayEnabled)
        {
            StopDisplayRediscoveryTimer();
            return;
        }

        bool present;
        try
        {
            present = DisplayReturnProbe?.Invoke()
                ?? UsbTreeWalker.FindDisplayOnSameHub(_adapter.Device?.DeviceId) is not null;
        }
        catch (Exception ex)
        {
            _logger.LogError("Display return probe failed: " + ex.Message);
            return;
        }
        if (!present)
            return;

        // This gate lets only one reinitialization run from the probe at a time. Later ticks
        // return until the flag is cleared in the finally block.
        if (Interlocked.CompareExchange(ref _rediscoveryInitInFlight, 1, 0) != 0)
            return;
        _logger.LogInformation("Display device returned; attempting display reinitialization");
        _displayProcess.NotifyDisplayReturned();
        _ = Task.Run(async () =>
        {
            try
            {
                await InitializeDisplayAsync();
                if (IsDisplayInitialized)
                    StopDisplayRediscoveryTimer();
            }
            finally
            {
                Interlocked.Exchange(ref _rediscoveryInitInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Looks for the display on the wheel's USB hub, retrying a fixed number of times.
    /// Stops early when the presenter stops processing.
    /// </summary>
    private async Task<(DisplayDiscoveryOutcome Outcome, DisplayDeviceInfo? Info)>
        FindDisplayWithRetryAsync(string? deviceId)
    {
        // Attempts are counted from 1. The delay is skipped after the last attempt, so a full miss
        // costs about 9 delays of DisplayDetectionRetryDelayMs (about 9 s).
        for (var attempt = 1; attempt <= 10; attempt++)
        {
            // Stopping is checked before each probe, so a disable during retries reports Abandoned
            // rather than Exhausted. Abandoned does not enter the unavailable state.
            if (_disposed || !_shouldProcess)
                return (DisplayDiscoveryOutcome.Abandoned, null);
            var found = DisplayDiscoveryProbe is not null
                ? DisplayDiscoveryProbe(deviceId!)
                : UsbTreeWalker.FindDisplayOnSameHub(deviceId);
            if (found is not null)
            {
                if (attempt > 1)
                    _logger.LogInformation("Found display on attempt {Attempt}", attempt);
                return (DisplayDiscoveryOutcome.Found, found);
            }

            if (attempt < 10)
            {
                _logger.LogInformation("Display not found on attempt {Attempt}/{MaxAttempts}, retrying in {Delay}ms...",
                    attempt, MaxDisplayDetectionAttempts, DisplayDetectionRetryDelayMs);
                await Task.Delay(TimeSpan.FromMilliseconds(DisplayDetectionRetryDelayMs), TimeProvider);
            }
        }

        return (DisplayDiscoveryOutcome.Exhausted, null);
    }

    private async Task ShutdownAsync()
    {
        // Serialized with initialization: an initialization still in
        // flight must not create a display process and frame producer after this shutdown.
        await _displayLifecycleLock.WaitAsync();
        try
        {
            if (IsDisplayInitialized)
            {
                await ShutdownCoreAsync();
            }
            // Final disposal of the render service, on the UI thread. A released pipeline
            // skips this.
            if (_disposed && !_pipelineReleased && !_renderServiceDisposed)
            {
                _renderServiceDisposed = true;
                try
                {
                    _uiDispatcher.Invoke(() => RenderService.Dispose());
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error disposing the dashboard render service: " + ex.Message);
                }
            }
        }
        finally
        {
            _displayLifecycleLock.Release();
        }
    }

    private async Task ShutdownCoreAsync()
    {
        try
        {
            _logger.LogInformation("Shutting down dashboard display");

            // The flag is cleared first, so in-flight frame and timer callbacks see the display as
            // down and stop writing while teardown proceeds.
            IsDisplayInitialized = false;
            StopIdleRefreshTimer();
            StopKeepaliveTimer();
            // A released pipeline is left to its successor: no clear, process stop, or
            // producer dispose.
            if (_pipelineReleased)
            {
                // The touch handler is still detached, so this presenter's router stops receiving
                // events that now belong to the successor.
                _touchInputService.TouchReceived -= OnTouchReceived;
                _logger.LogInformation("Display pipeline ownership released; leaving the process and producer running");
                return;
            }
            // Stop touch before the frame producer so touch callbacks do not reach a
            // disposed producer.
            try
            {
                // The handler is detached before the service stops, so no event reaches this
                // presenter during the stop.
                _touchInputService.TouchReceived -= OnTouchReceived;
                await _touchInputService.StopAsync();
                _logger.LogInformation("Touch input service stopped");
            }
            catch (Exception ex)
            {
                _logger.LogError("Error stopping touch input service: " + ex.Message);
            }

            // The screen is cleared through the producer before the shutdown notice and process
            // stop, so the last image sent is blank.
            _uiDispatcher.Invoke(() => RenderService.Clear(_frameProducer));

            _frameProducer.NotifyShutdown();
            await _displayProcess.StopAsync();
            await _frameProducer.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error shutting down dashboard display: " + ex.Message);
        }
    }

    // ---- Frame processing ----

    private void OnTelemetryFrame(TelemetryData frame, PropertyBag bag, PropertyRegistry registry)
    {
        // Frames are dropped while a preview owns the surface or after give-up. The preview and
        // rediscovery paths then own the screen.
        if (!_shouldProcess || !IsDisplayInitialized || _frameConfig is null || _hasDisplayProcessGivenUp
            || _isShowingPreview)
            return;

        try
        {
            var frameIsNull = frame.IsNull;

            // Idle state transition
            if (frameIsNull && !_isIdle)
            {
                IsIdle = true;
                _triggerCoordinator?.ResetTelemetryEvents();
                StartIdleRefreshTimer();
                _keyframeStopwatch.Stop();
                _logger.LogInformation("Dashboard entering idle state");
                // Evaluate trigger polls before rendering; an active surface is drawn
                // instead of the idle content.
                var overlayImmediately = _triggerCoordinator?.EvaluateUltraLinkFrame(bag, registry) ?? false;
                // This records whether a trigger surface replaces the idle content.
                // ApplyBrightness reads it to avoid dimming to 0 under a visible surface.
                _idleSurfaceWasVisible = overlayImmediately;

                ApplyBrightness();
                QueueIdleRender(frame, overlayImmediately);
                return;
            }

            // Active state
            if (!frameIsNull && _isIdle)
            {
                IsIdle = false;
                StopIdleRefreshTimer();
                _keyframeStopwatch.Restart();
                ApplyBrightness();
                _logger.LogInformation("Dashboard exiting idle state");
            }

            // While idle, only a change in surface visibility causes a render. Steady idle
            // repaints come from the refresh timer.
            if (_isIdle)
            {
                if (_triggerCoordinator?.EvaluateUltraLinkFrame(bag, registry) ?? false)
                {
                    _idleSurfaceWasVisible = true;
                    ApplyBrightness();
                    QueueIdleRender(frame, true);
                }
                else if (_idleSurfaceWasVisible)
                {
                    _idleSurfaceWasVisible = false;
                    ApplyBrightness();
                    QueueIdleRender(frame, false);
                }
                return;
            }

            ApplyFeedLayout();
            // Feed rates: a refresh over the feed's ceiling is dropped before it
            // reaches the display, leaving the previously displayed frame in place.
            var refreshTicks = TimeProvider.GetUtcNow().UtcTicks;
            // Frames dropped by the feed-rate gate still count as skipped. The displayed frame
            // stays until the next frame that passes.
            if (!_rateGate.ShouldPass(refreshTicks, _dispatcher.FeedRates.DisplayRateHz))
            {
                Interlocked.Increment(ref _framesSkipped);
                return;
            }

            EnsureKeyframeTimerStarted();

            _triggerCoordinator?.EvaluateFrame(frame, bag, registry);

            // Every KeyframeIntervalMs (2000 ms) a render is forced even with no change, so the
            // display never goes longer than that without a full frame.
            var shouldKeyframe = _keyframeStopwatch.ElapsedMilliseconds >= KeyframeIntervalMs;
            var hasBoundTelemetryChanged = RenderService.HasBoundTelemetryChanged(bag, registry);
            var hasActiveAnimations = RenderService.HasActiveAnimations;
            // Active trigger surfaces must draw even while the bound telemetry is unchanged.
            var hasActiveSurfaces = _triggerCoordinator?.HasActiveSurfaces ?? false;

            // The frame is skipped only when nothing would change the image. _renderNextFrame
            // forces one render after a preview ends.
            if (!hasBoundTelemetryChanged && !shouldKeyframe && !hasActiveAnimations && !hasActiveSurfaces && !_renderNextFrame)
            {
                Interlocked.Increment(ref _framesSkipped);
                return;
            }

            if (shouldKeyframe)
            {
                _keyframeStopwatch.Restart();
            }

            // Track rendered frames
            Interlocked.Increment(ref _framesRendered);

            // With only one render in flight, a backlog on the UI thread drops frames instead of
            // queuing them.
            if (!TryBeginRender())
                return;

            _renderNextFrame = false;
            double[]? numericSnapshot = null;
            string[]? stringSnapshot = null;
            var queued = false;

            try
            {
                // Snapshot the bag's numeric and string slots from pooled arrays.
                var slotCount = bag.NumericSlotCount;
                // Rent may return a larger array, so every use is sliced to slotCount.
                var snapshot = ArrayPool<double>.Shared.Rent(slotCount);
                numericSnapshot = snapshot;
                bag.CopyNumericTo(snapshot.AsSpan(0, slotCount));

                var stringSnap = ArrayPool<string>.Shared.Rent(slotCount);
                stringSnapshot = stringSnap;
                bag.CopyStringTo(stringSnap.AsSpan(0, slotCount));

                // Off-thread path for render services that support it.
                if (RenderService is IOffThreadFrameTarget off &&
                    off.TryRenderFrameOffUiThread(frame, _frameProducer, snapshot.AsSpan(0, slotCount),
                        stringSnap.AsSpan(0, slotCount), out var renderedOffThread))
                {
                    if (renderedOffThread)
                        RecordFrameWritten();
                    // The off-thread path returns with queued false, so the finally block returns
                    // both rentals and releases the render slot.
                    return;
                }

                // Fallback to UI-thread rendering. This callback owns the rentals and
                // returns them after rendering.
                _uiDispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    try
                    {
                        // State may have changed between queueing and running, so it is re-checked
                        // on the UI thread before drawing.
                        if (!_shouldProcess || !IsDisplayInitialized || _hasDisplayProcessGivenUp || _isShowingPreview)
                            return;

                        var rendered = RenderService.RenderFrame(frame, _frameProducer,
                            snapshot.AsSpan(0, slotCount), stringSnap.AsSpan(0, slotCount));
                        if (rendered)
                            RecordFrameWritten();
                    }
                    finally
                    {
                        ArrayPool<double>.Shared.Return(snapshot);
                        // String slots are cleared on return so pooled arrays do not keep
                        // telemetry strings alive.
                        ArrayPool<string>.Shared.Return(stringSnap, clearArray: true);
                        EndRender();
                    }
                });
                // Ownership of the rentals and the render slot passes to the queued callback only
                // after BeginInvoke succeeds. If it throws, the finally block releases them here.
                queued = true;
            }
            finally
            {
                if (!queued)
                {
                    if (numericSnapshot is not null)
                        ArrayPool<double>.Shared.Return(numericSnapshot);
                    if (stringSnapshot is not null)
                        ArrayPool<string>.Shared.Return(stringSnapshot, clearArray: true);
                    EndRender();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error processing telemetry frame for dashboard: " + ex.Message);
        }
    }
    /// <summary>
    /// Binds the render service to the running feed's layout, falling back to the device
    /// layout, and hands a changed layout instance to the trigger coordinator.
    /// </summary>
    private void ApplyFeedLayout()
    {
        // The feed's own selection when it has one, otherwise the device's.
        var binding = _dispatcher.FeedLayoutId ?? _deviceLayoutId;
        // The feed's own layout wins over the device layout. A null from both clears the binding.
        if (!string.Equals(RenderService.FeedLayoutId, binding, StringComparison.Ordinal))
            RenderService.FeedLayoutId = binding;
        var running = RenderService.FeedLayout;
        // The coordinator is updated when the layout instance changes, not only its id, so a
        // reloaded layout with the same id is rebound.
        if (!ReferenceEquals(running, _appliedFeedLayout))
        {
            _appliedFeedLayout = running;
            if (running is not null)
                _triggerCoordinator?.SetLayout(running);
        }
        RecordDashboardActivation(RenderService.FeedLayout ?? RenderService.CurrentLayout);
    }

    /// <summary>
    /// Records the running dashboard with the startup guard, or clears the record when the
    /// layout is built in or unnamed. Unchanged layouts and descriptions are skipped.
    /// </summary>
    private void RecordDashboardActivation(DashboardLayout? layout)
    {
        if (_startupGuard == null)
            return;
        lock (_activationGate)
        {
            // The key is read from the adapter's current id, so the record follows id changes.
            var slot = StartupGuard.DashboardKey(_adapter.Id);
            MoveRecordedDashboardLocked(slot);

            if (_dashboardActivationRecorded && ReferenceEquals(layout, _recordedDashboardLayout))
                return;
            _recordedDashboardLayout = layout;

            // Built-in or unnamed layouts produce no description, and that clears the record.
            var description = layout is not null && !layout.IsBuiltIn && !string.IsNullOrWhiteSpace(layout.Name)
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resources.Strings.ShellStrings.SafeMode_Activation_DashboardFormat,
                    layout.Name)
                : null;

            // The record is skipped when the layout instance changed but the formatted description
            // is the same, so the guard is not rewritten needlessly.
            if (_dashboardActivationRecorded
                && string.Equals(description, _recordedDashboardDescription, StringComparison.Ordinal))
                return;
            _dashboardActivationRecorded = true;
            _recordedDashboardDescription = description;
            _recordedDashboardSlot = slot;
            if (description == null)
                _startupGuard.ClearActivation(slot);
            else
                _startupGuard.RecordActivation(slot, description);
        }
    }

    /// <summary>
    /// Moves the activation record to the adapter's new id when that id changes.
    /// </summary>
    private void OnAdapterIdChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IUsbDeviceAdapter.Id) || _startupGuard == null)
            return;
        lock (_activationGate)
            MoveRecordedDashboardLocked(StartupGuard.DashboardKey(_adapter.Id));
    }

    private void MoveRecordedDashboardLocked(string slot)
    {
        if (_startupGuard == null || _recordedDashboardSlot is not { } previous
            || string.Equals(previous, slot, StringComparison.Ordinal))
            return;
        _startupGuard.MoveActivation(previous, slot);
        _recordedDashboardSlot = slot;
    }

    /// <summary>
    /// Lock-free single-in-flight gate for queued render work. Returns true when the
    /// caller has reserved the slot the caller must hold until its queued work
    /// finishes; false when another render is already in progress.
    /// </summary>
    private bool TryBeginRender()
        => Interlocked.CompareExchange(ref _pendingRenderCount, 1, 0) == 0;

    private void EndRender()
        => Interlocked.Exchange(ref _pendingRenderCount, 0);

    private void EnsureKeyframeTimerStarted()
    {
        if (!_keyframeStopwatch.IsRunning)
            _keyframeStopwatch.Restart();
    }

    private void StartIdleRefreshTimer()
    {
        StopIdleRefreshTimer();
        _idleRefreshTimer = TimeProvider.CreateTimer(
            OnIdleRefreshTimerTick,
            null,
            TimeSpan.FromMilliseconds(IdleRefreshIntervalMs),
            TimeSpan.FromMilliseconds(IdleRefreshIntervalMs));
    }

    private void StopIdleRefreshTimer()
    {
        _idleRefreshTimer?.Dispose();
        _idleRefreshTimer = null;
    }

    private void OnIdleRefreshTimerTick(object? state)
    {
        if (!_shouldProcess || !IsDisplayInitialized || !_isIdle || _hasDisplayProcessGivenUp)
            return;

        try
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (!_shouldProcess || !IsDisplayInitialized || !_isIdle || _hasDisplayProcessGivenUp)
                    return;
                // Preview owns the screen: repeat the displayed frame rather than draw the
                // idle screen over it.
                if (_isShowingPreview)
                    RenderService.RepeatLastFrame(_frameProducer);
                else
                    RenderService.RenderIdleScreen(_frameProducer);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("Error refreshing idle screen: " + ex.Message);
        }
    }

    private bool IsShowingIdleScreen =>
        _shouldProcess && IsDisplayInitialized && _isIdle
        && !_idleSurfaceWasVisible
        && !_hasDisplayProcessGivenUp
        && !_isShowingPreview;

    /// <summary>
    /// Re-renders the currently displayed idle screen so a change to the idle
    /// library takes effect immediately rather than on the next timer tick.
    /// No-op when idle rendering is not active.
    /// </summary>
    private void RedrawIdleScreen()
    {
        // The render slot is taken before dispatching. If the redraw is skipped, EndRender must
        // run on every path.
        if (!IsShowingIdleScreen || !TryBeginRender())
            return;

        // On the UI thread the redraw runs inline. Queueing it would delay the repaint past the
        // caller's change.
        if (_uiDispatcher.CheckAccess())
        {
            try { RenderService.RenderIdleScreen(_frameProducer); }
            finally { EndRender(); }
            return;
        }

        try
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                try
                {
                    // The state is re-checked inside the callback, because idle may have ended or
                    // a preview started while it waited.
                    if (IsShowingIdleScreen)
                        RenderService.RenderIdleScreen(_frameProducer);
                }
                finally
                {
                    EndRender();
                }
            });
        }
        catch
        {
            EndRender();
            throw;
        }
    }

    private void QueueIdleRender(TelemetryData frame, bool hasActiveSurface)
    {
        if (!TryBeginRender())
            return;

        try
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                try
                {
                    // A preview that took the surface meanwhile is not overwritten.
                    if (!_shouldProcess || !IsDisplayInitialized || _hasDisplayProcessGivenUp
                        || _isShowingPreview)
                        return;

                    // The surface is drawn only if the trigger coordinator still reports it active
                    // when the callback runs. Otherwise the idle screen is drawn.
                    if (hasActiveSurface && (_triggerCoordinator?.HasActiveSurfaces ?? false))
                    {
                        RenderService.RenderFrame(frame, _frameProducer, default, default);
                        return;
                    }

                    if (_isIdle)
                        RenderService.RenderIdleScreen(_frameProducer);
                }
                finally
                {
                    EndRender();
                }
            });
        }
        catch
        {
            EndRender();
            throw;
        }
    }

    private void StartKeepaliveTimer()
    {
        StopKeepaliveTimer();
        // This stamps the write time before the timer exists. Without it, a stale or zero
        // timestamp would make the first tick repeat a frame at once, before anything real was
        // drawn.
        RecordFrameWritten();
        // The first keepalive tick fires one interval after start. Each tick repeats the last
        // frame only if nothing was written in the last KeepaliveIntervalMs (1000 ms). For
        // example, a frame written at 10 400 ms suppresses the tick at 11 000 ms, and the tick at
        // 12 000 ms repeats it.
        _keepaliveTimer = new Timer(OnKeepaliveTimerTick, null, KeepaliveIntervalMs, KeepaliveIntervalMs);
        StartStatsLogTimer();
    }

    private void StopKeepaliveTimer()
    {
        _keepaliveTimer?.Dispose();
        _keepaliveTimer = null;
        StopStatsLogTimer();
    }

    private void StartStatsLogTimer()
    {
        StopStatsLogTimer();
        _statsLogTimer = new Timer(OnStatsLogTimerTick, null, StatsLogIntervalMs, StatsLogIntervalMs);
    }

    private void StopStatsLogTimer()
    {
        _statsLogTimer?.Dispose();
        _statsLogTimer = null;
    }

    private void OnStatsLogTimerTick(object? state)
    {
        if (!_shouldProcess || !IsDisplayInitialized || _isIdle || _hasDisplayProcessGivenUp)
            return;

        try
        {
            _logger.LogInformation(
                "Presenter render stats: rendered={FramesRendered} skipped={FramesSkipped} written={FramesWritten} pendingRender={PendingRenderCount}",
                Interlocked.Read(ref _framesRendered),
                Interlocked.Read(ref _framesSkipped),
                Interlocked.Read(ref _framesWritten),
                Volatile.Read(ref _pendingRenderCount));
        }
        catch (Exception ex)
        {
            _logger.LogError("Error logging presenter render stats: " + ex.Message);
        }
    }

    private void OnKeepaliveTimerTick(object? state)
    {
        if (!ShouldSendKeepalive(Environment.TickCount64))
            return;

        try
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // The check is repeated on the UI thread, because a real frame may have been
                // written while the keepalive waited at Background priority.
                if (!ShouldSendKeepalive(Environment.TickCount64))
                    return;

                if (RenderService.RepeatLastFrame(_frameProducer))
                    RecordFrameWritten();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("Error sending keepalive frame: " + ex.Message);
        }
    }

    private bool ShouldSendKeepalive(long nowMs)
    {
        if (!_shouldProcess || !IsDisplayInitialized || _isIdle || _hasDisplayProcessGivenUp)
            return false;

        var lastWriteMs = Interlocked.Read(ref _lastFrameWriteTimestampMs);
        return nowMs - lastWriteMs >= KeepaliveIntervalMs;
    }

    private void RecordFrameWritten()
    {
        Interlocked.Exchange(ref _lastFrameWriteTimestampMs, Environment.TickCount64);
        Interlocked.Increment(ref _framesWritten);
    }

    /// <summary>
    /// Responds to the display process exhausting its restart budget: stops the idle and
    /// keepalive timers, tries one re-discovery on the first cycle of an episode, and
    /// otherwise declares the display unavailable.
    /// </summary>
    private async void OnDisplayProcessRestartsExhausted()
    {
        StopIdleRefreshTimer();
        StopKeepaliveTimer();
        // Cycle budget: a new episode starts after the reset window. One re-discovery runs
        // on the first cycle unless the handler reported the display as occupied.
        if (_giveUpCycleCount == 0
            || TimeProvider.GetElapsedTime(_lastGiveUpCycleTimestamp) >= GiveUpCycleResetWindow)
            _giveUpCycleCount = 0;
        _giveUpCycleCount++;
        _lastGiveUpCycleTimestamp = TimeProvider.GetTimestamp();
        // Re-discovery runs only on cycle 1 of MaxGiveUpCycles (2). It is skipped when the handler
        // exited with the occupied code, because another owner holds the display and a retry
        // cannot take it.
        if (_giveUpCycleCount < MaxGiveUpCycles
            && _displayProcess.ParkedExitCode != ExitCodeDisplayOccupied)
        {
            _logger.LogWarning(
                "Display process for adapter {AdapterId} exhausted its restart budget (cycle {Cycle}/{Max}); attempting one re-discovery before giving up",
                _adapter.Id, _giveUpCycleCount, MaxGiveUpCycles);
            // This awaits the shared initialization task. If one is already running, that run's
            // result decides whether the display recovered.
            await InitializeDisplayAsync();
            if (IsDisplayInitialized)
                return;
        }

        if (HasDisplayProcessGivenUp)
        {
            // Already given up; subscribers saw the entry already.
            _logger.LogWarning("Display process for adapter {AdapterId} remains unavailable after cycle {Cycle}",
                _adapter.Id, _giveUpCycleCount);
        }
        else
        {
            _logger.LogError(
                "Display process for adapter {AdapterId} exhausted its restart budget after {Cycle} cycle(s); watching for the display to return every {Seconds}s",
                _adapter.Id, _giveUpCycleCount, (int)DisplayRediscoveryInterval.TotalSeconds);
        }
        // This is reached after a failed re-discovery or when the budget is spent. The reason
        // comes from the handler's parked exit code, so an occupied display reports InUse.
        EnterDisplayUnavailable(MapUnavailableReason(_displayProcess.ParkedExitCode));
    }

    /// <summary>
    /// Marks this presenter as unavailable for rendering, records why, raises
    /// <see cref="DisplayProcessGaveUp"/> on the first entry and arms the return watcher.
    /// </summary>
    private void EnterDisplayUnavailable(DisplayUnavailableReason reason)
    {
        var firstGiveUp = !HasDisplayProcessGivenUp;
        // The event is raised only on the first entry. The return probe is re-armed on every
        // entry.
        HasDisplayProcessGivenUp = true;
        UnavailableReason = reason;
        if (firstGiveUp)
            DisplayProcessGaveUp?.Invoke();
        StartDisplayRediscoveryTimer();
    }

    /// <summary>
    /// Maps a handler exit code to the reason the display is unavailable.
    /// </summary>
    private static DisplayUnavailableReason MapUnavailableReason(int exitCode) =>
        exitCode switch
        {
            ExitCodeDisplayOccupied => DisplayUnavailableReason.InUse,
            2 or 3 => DisplayUnavailableReason.NotConnected,
            _ => DisplayUnavailableReason.HandlerFailure,
        };

    /// <summary>
    /// Re-sizes the input router to the active frame's dimensions, so touch coordinates
    /// map onto the frame actually shown after a screen-config change.
    /// </summary>
    private void SizeInputRouterToFrame(SharedFrameConfiguration frameConfig)
    {
        if (_inputRouter != null)
            _inputRouter.DisplaySize = new System.Windows.Size(frameConfig.Width, frameConfig.Height);
    }

    private void OnTouchReceived(TouchEvent evt)
    {
        // Touches that arrive before initialization or after shutdown are dropped.
        if (!_shouldProcess || !IsDisplayInitialized)
        {
            return;
        }

        _inputRouter?.ProcessTouchEvent(evt);
    }
}
