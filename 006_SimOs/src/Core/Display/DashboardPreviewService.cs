/*
 * Drives a live dashboard preview bitmap from telemetry, choosing per frame between an
 * out-of-process render worker and rendering on the UI thread. It can also mirror the result to an
 * attached physical display through a shared-memory frame producer and a display handler process.
 * Owners call RequestEnabled and ReleaseEnabled; turning IsEnabled on initializes the Skia render
 * service and subscribes OnTelemetryFrame to the TelemetryDispatcher. Each telemetry frame is
 * first offered to RouteThroughWorker, which publishes a request to the worker slot and picks a
 * RenderRoute. Worker and Warming leave drawing to the worker, whose frames arrive on OnSlotFrame,
 * are double-buffered under _workerFrameGate and posted to the UI thread by PostFrame, while
 * Fallback and InProcess render through RenderInApp. Initialize, AttachDisplayAsync and
 * DetachDisplayAsync each reopen the worker slot at the current shape, which resets frame counters
 * and puts the route back to Warming or InProcess.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Logging;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Flags;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Rendering.Frames;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Display.RenderWorker;
using SimOs.Core.Display.Preview;
using SimOs.Core.Led.Profiles;
using SimOs.Display.Contracts;
using SimOs.Models;
using SimOs.Services;
using SimOs.Services.Sharing;

namespace SimOs.Core.Display;

/// <summary>
/// Dashboard preview service for real-time dashboard visualization.
/// Subscribes to TelemetryDispatcher and renders frames for UI preview.
/// Supports both Skia and Bitmap rendering layers.
/// </summary>
[ServiceRegistration(Lifetime.Scoped)]
public sealed partial class DashboardPreviewService : ObservableObject, IDisposable
{
    /// <summary>
    /// Shape used whenever Initialize is called without one, including the lazy initializations in
    /// RenderFrame, RenderIdleFrame and OnIsEnabledChanged.
    /// </summary>
    public const int DefaultWidth = 800;
    public const int DefaultHeight = 480;

    private readonly ILoggerAdapter<DashboardPreviewService> _logger;
    private readonly TelemetryDispatcher _dispatcher;
    private readonly IDashboardManager? _dashboardManager;
    private readonly SkiaDashboardLayerCompositor? _skiaCompositor;
    private readonly DeviceDashboardPropertyFeed _deviceFeed;
    private readonly Dispatcher _uiDispatcher;
    /// <summary>
    /// A second compositor, built only when a worker host exists, so the fallback render service
    /// composes with its own instance rather than the in-app service's.
    /// </summary>
    private readonly SkiaDashboardLayerCompositor? _fallbackCompositor;
    /// <summary>
    /// These two builders exist only with a worker host; FillWorkerRequest dereferences them with
    /// '!', and it is reached only through RouteThroughWorker, which returns InProcess first when
    /// _workerHost is null.
    /// </summary>
    private readonly SceneSnapshotBuilder? _scene;
    private readonly DeviceSnapshotBuilder? _deviceSnapshot;
    private readonly ICarProfileResolver _carProfiles;
    private readonly TimeProvider _time;
    /// <summary>
    /// Tracks worker publish, completion and render frame numbers; DecideWorkerRoute reads its
    /// verdict and marks stalls, and OpenWorkerSlot resets it.
    /// </summary>
    private readonly WorkerStallDetector _stall;
    private readonly IRenderWorkerHost? _workerHost;
    private readonly ApplicationCore? _applicationCore;
    private readonly IDashboardTrust? _trust;
    private readonly SessionEndCoordinator? _sessionEndCoordinator;

    /// <summary>
    /// Owners currently asking for the preview; being a set, asking twice with the same owner
    /// counts once, so a single ReleaseEnabled removes it.
    /// </summary>
    private readonly HashSet<object> _enabledOwners = new();
    private readonly Lock _enabledOwnersLock = new();
    /// <summary>
    /// Serializes route decisions, layout sends and publishes to the slot against the route reset
    /// done when a slot is reopened.
    /// </summary>
    private readonly Lock _publishGate = new();
    /// <summary>
    /// Guards the slot reference, both worker frame buffers with their pending and reading indices,
    /// the frame counters, the frame shape and _workerWroteDisplay.
    /// </summary>
    private readonly Lock _workerFrameGate = new();
    /// <summary>
    /// One request object reused for every publish; FillWorkerRequest overwrites its fields under
    /// _publishGate before each Publish call.
    /// </summary>
    private readonly FrameRequest _request = new();
    private readonly List<DirtyRegion> _dirtyRegions = new();
    /// <summary>
    /// Double buffer for worker frames: OnWorkerFrame fills whichever one PostFrame is not reading.
    /// OpenWorkerSlot sizes both to width*height*4 when isolated (800x480 gives 1,536,000 bytes)
    /// and to zero otherwise.
    /// </summary>
    private readonly byte[][] _workerFrames = { Array.Empty<byte>(), Array.Empty<byte>() };
    /// <summary>
    /// Worker pixels converted to the display's pixel format; reallocated only when the required
    /// length changes.
    /// </summary>
    private byte[] _physicalPixels = Array.Empty<byte>();

    /// <summary>
    /// How long DecideWorkerRoute waits for a slot to go live (in Warming, or in InProcess before
    /// the worker was ever ready) before moving on.
    /// </summary>
    private static readonly TimeSpan WorkerWarmingLimit = TimeSpan.FromSeconds(1);
    private static readonly IReadOnlyDictionary<string, int> NoCycleStates = new Dictionary<string, int>();

    /// <summary>
    /// Substituted for null telemetry frames so an idle preview still draws a dashboard.
    /// </summary>
    private static readonly SimOs.Models.TelemetryData IdleSampleTelemetry = SampleRaceState.Create();

    private bool _disposed;
    private IDashboardRenderService? _renderService;
    private int _lastActiveScreenIndex;
    /// <summary>
    /// Zero or one; one means an in-app render is queued or running on the UI thread, and further
    /// telemetry frames are dropped until it finishes.
    /// </summary>
    private int _pendingRenderCount;

    // Renders the plain fallback dashboard while the isolated route cannot.
    private SkiaDashboardRenderService? _fallbackRenderService;

    // Physical display attachment.
    private ISharedFrameProducer? _physicalFrameProducer;
    private IDisplayHandlerProcess? _physicalDisplayProcess;

    // Preview isolation state.
    private IRenderWorkerSlot? _workerSlot;
    private DashboardLayout? _sentLayout;
    private CarProfileSnapshot? _car;
    private WriteableBitmap? _workerBitmap;
    private bool _isolated;
    private bool _workerWroteDisplay;
    /// <summary>
    /// Set when the warming timer was started while the route was InProcess, so later frames keep
    /// that start time instead of restarting it.
    /// </summary>
    private bool _inProcessUntilLive;
    private int _workerFrameWidth;
    private int _workerFrameHeight;
    /// <summary>
    /// Frame number of the buffer waiting in _pendingWorkerFrame; TryTakePendingFrame compares it
    /// with _lastInAppFrame.
    /// </summary>
    private long _pendingWorkerFrameNumber;
    /// <summary>
    /// Index of the buffer waiting to be drawn, or -1 when none.
    /// </summary>
    private int _pendingWorkerFrame = -1;
    /// <summary>
    /// Index of the buffer PostFrame is currently copying from, or -1; OnWorkerFrame never writes
    /// into it.
    /// </summary>
    private int _readingWorkerFrame = -1;
    /// <summary>
    /// Zero or one; one while a PostFrame dispatch is queued, so a burst of worker frames queues
    /// only one post.
    /// </summary>
    private int _workerFramePostQueued;
    /// <summary>
    /// Highest worker frame number accepted; older or repeated frames are ignored.
    /// </summary>
    private long _lastDeliveredFrame;
    /// <summary>
    /// Highest slot publish number already covered by an in-app render; worker frames numbered at
    /// or below it are stale and dropped.
    /// </summary>
    private long _lastInAppFrame;
    private long _warmingSince;
    /// <summary>
    /// Timestamp and flag that limit the routing-failure log to one entry per
    /// RoutingFailureLogInterval.
    /// </summary>
    private long _routingFailureLoggedAt;
    private bool _routingFailureLogged;
    private static readonly TimeSpan RoutingFailureLogInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Stored as an int so SetWorkerRoute can swap it with Interlocked.Exchange; volatile so
    /// WorkerRoute reads are current on any thread.
    /// </summary>
    private volatile int _workerRoute = (int)RenderRoute.InProcess;

    #region Observable Properties

    /// <summary>
    /// The bitmap last produced by either route; cleared when the preview is disabled or disposed.
    /// </summary>
    [ObservableProperty]
    private WriteableBitmap? _currentFrame;

    /// <summary>
    /// Changing it runs OnIsEnabledChanged, which subscribes to or unsubscribes from telemetry.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isPhysicalDisplayConnected;

    public int PreviewWidth { get; private set; } = DefaultWidth;
    public int PreviewHeight { get; private set; } = DefaultHeight;
    public bool IsInitialized => _renderService?.IsInitialized ?? false;

    /// <summary>Preview-configuration access to bitmap shape modes.</summary>
    public SkiaDashboardRenderService? SkiaRenderService => _renderService as SkiaDashboardRenderService;

    // Whether an isolated route exists on this machine at all.
    internal bool IsIsolationAvailable => _workerHost != null;

    // Where the preview currently stands - the worker slot frame, the fallback
    // slot frame, or the preview's own in-app render.
    internal RenderRoute WorkerRoute => (RenderRoute)_workerRoute;

    #endregion

    /// <summary>
    /// Only the logger and dispatcher are required. Without a SkiaPodRendererRegistry no compositor
    /// exists and Initialize reports false; without a worker host there is no fallback compositor
    /// or snapshot builder and the preview always renders in the app.
    /// </summary>
    public DashboardPreviewService(
        ILoggerAdapter<DashboardPreviewService> logger,
        TelemetryDispatcher dispatcher,
        IDashboardManager? dashboardManager = null,
        SkiaPodRendererRegistry? skiaPodRegistry = null,
        IFlagIndicatorManager? flagManager = null,
        IPopupManager? popupManager = null,
        IOverlayManager? overlayManager = null,
        ICarProfileResolver? carProfiles = null,
        IRenderWorkerHost? workerHost = null,
        ApplicationCore? applicationCore = null,
        TimeProvider? timeProvider = null,
        IDashboardTrust? trust = null,
        SessionEndCoordinator? sessionEndCoordinator = null)
    {
        _logger          = logger ?? throw new ArgumentNullException(nameof(logger));
        _dispatcher      = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _dashboardManager = dashboardManager;
        _deviceFeed      = new DeviceDashboardPropertyFeed();
        _carProfiles     = carProfiles ?? LovelyCarDataProfileLoader.Shared;
        _skiaCompositor  = skiaPodRegistry != null
            ? new SkiaDashboardLayerCompositor(
                skiaPodRegistry,
                flagManager,
                popupManager,
                overlayManager,
                carProfiles: _carProfiles,
                propertyFeed: _deviceFeed)
            : null;
        // Uses the WPF application's dispatcher, or the constructing thread's dispatcher when
        // there is no current Application.
        _uiDispatcher    = System.Windows.Application.Current?.Dispatcher
                           ?? Dispatcher.CurrentDispatcher;
        _workerHost      = workerHost;
        _applicationCore = applicationCore;
        _trust           = trust;
        _sessionEndCoordinator = sessionEndCoordinator;

        // Every warming and stall timestamp comes from this provider, so a substitute clock
        // controls the route timing.
        _time = timeProvider ?? TimeProvider.System;
        _stall = new WorkerStallDetector(_time);
        if (workerHost != null)
        {
            _fallbackCompositor = skiaPodRegistry != null
                ? new SkiaDashboardLayerCompositor(
                    skiaPodRegistry,
                    flagManager,
                    popupManager,
                    overlayManager,
                    carProfiles: _carProfiles,
                    propertyFeed: _deviceFeed)
                : null;
            _scene = new SceneSnapshotBuilder(popupManager, overlayManager, flagManager);
            _deviceSnapshot = new DeviceSnapshotBuilder(_deviceFeed);
        }
    }

    #region Public Methods

    /// <summary>
    /// Teardown order matters: owners are dropped and IsEnabled cleared first so no new telemetry
    /// renders, the physical display is released before its renderers, and the worker slot is
    /// closed before the render services it feeds.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        lock (_enabledOwnersLock)
        {
            _enabledOwners.Clear();
        }
        // Going false raises OnIsEnabledChanged, which unsubscribes from the dispatcher and clears
        // CurrentFrame.
        IsEnabled = false;
        IsPhysicalDisplayConnected = false;

        // Detach from the device before composition is disposed. The async
        // releases run on the thread pool rather than the dispatcher.
        ISharedFrameProducer? producer = Interlocked.Exchange(ref _physicalFrameProducer, null);
        IDisplayHandlerProcess? process = Interlocked.Exchange(ref _physicalDisplayProcess, null);
        if (producer != null || process != null)
        {
            try
            {
                // Blocks until both releases finish; any failure is logged and not rethrown so the
                // rest of Dispose still runs.
                Task.Run(async () =>
                {
                    if (producer != null) await producer.DisposeAsync();
                    if (process != null) await process.DisposeAsync();
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error disposing physical display resources: " + ex.Message);
            }
        }

        IRenderWorkerSlot? slot;
        // Clearing the field under the gate makes OnWorkerFrame's reference check reject any frame
        // still arriving from this slot.
        lock (_workerFrameGate)
        {
            slot = _workerSlot;
            _workerSlot = null;
        }
        slot?.SetFrameHandler(null);
        slot?.Dispose();
        _scene?.Dispose();
        _fallbackRenderService?.Dispose();
        _fallbackRenderService = null;

        _renderService?.Dispose();
        _renderService = null;
        CurrentFrame = null;
    }

    /// <summary>
    /// Ignored once disposed; the owner is any object the caller later passes to ReleaseEnabled.
    /// </summary>
    public void RequestEnabled(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (_disposed) return;

        bool anyOwner;
        lock (_enabledOwnersLock)
        {
            _enabledOwners.Add(owner);
            anyOwner = _enabledOwners.Count > 0;
        }

        if (anyOwner)
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Only removal of the last owner turns the preview off; removing an owner that was never added
    /// still clears IsEnabled if the set is empty.
    /// </summary>
    public void ReleaseEnabled(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        bool noOwners;
        lock (_enabledOwnersLock)
        {
            _enabledOwners.Remove(owner);
            noOwners = _enabledOwners.Count == 0;
        }

        if (noOwners)
        {
            IsEnabled = false;
        }
    }

    /// <summary>
    /// Rebuilds the in-app render service at the given shape, decides whether the preview is
    /// isolated, rebuilds the fallback service and reopens the worker slot. Any exception is logged
    /// and reported as false.
    /// </summary>
    public bool Initialize(int width = DefaultWidth, int height = DefaultHeight)
    {
        if (_disposed)
            return false;

        try
        {
            PreviewWidth = width;
            PreviewHeight = height;

            // Read the active screen before the old service is disposed, so a re-created service
            // keeps showing the same screen.
            if (_renderService is SkiaDashboardRenderService priorSkia)
            {
                _lastActiveScreenIndex = priorSkia.ActiveScreenIndex;
            }

            // The prior render service is disposed on the UI thread.
            var priorRenderService = _renderService;
            // Invoke blocks until the UI thread has disposed the old service.
            _uiDispatcher.Invoke(() => priorRenderService?.Dispose());

            // A factory created with no providers, so log calls from the inner service produce no
            // output.
            var loggerFactory = LoggerFactory.Create(_ => { });
            var skiaCompositor = _skiaCompositor
                                 ?? throw new InvalidOperationException(
                                     "A SkiaPodRendererRegistry is required to initialize the preview render service.");
            _renderService = new SkiaDashboardRenderService(
                new LoggerAdapter<SkiaDashboardRenderService>(loggerFactory),
                skiaCompositor,
                _dashboardManager,
                deviceFeed: _deviceFeed,
                trust: _trust);

            if (_renderService is SkiaDashboardRenderService skiaReinit)
            {
                skiaReinit.ActiveScreenIndex = _lastActiveScreenIndex;
            }

            if (!_renderService.InitializeForPreview(width, height))
            {
                _logger.LogError("Failed to initialize render service for preview");
                return false;
            }

            // A missing configuration counts as isolation allowed; without a worker host the
            // preview is never isolated.
            _isolated = IsIsolationAvailable
                        && (_applicationCore?.AppConfiguration?.IsolateDashboardRendering ?? true);
            // Must follow the _isolated assignment, since ReplaceFallbackRenderService builds a
            // service only when isolated.
            if (!ReplaceFallbackRenderService(width, height))
            {
                _logger.LogError("Failed to initialize the plain fallback render service for preview");
                return false;
            }

            OpenWorkerSlot(width, height);

            _logger.LogInformation(
                "Dashboard preview service initialized: {Width}x{Height}",
                width, height);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error initializing dashboard preview service: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Creates the display process used when the preview connects a physical
    /// display.
    /// </summary>
    internal DisplayHandlerProcess CreateDisplayProcess(string suffix) =>
        new(new LoggerAdapter<DisplayHandlerProcess>(LoggerFactory.Create(_ => { })),
            suffix,
            isSessionEnding: () => _sessionEndCoordinator?.IsSessionEnding ?? false);

    /// <summary>
    /// Attach a physical display device for real-time dashboard output
    /// </summary>
    public async Task AttachDisplayAsync(DisplayDeviceInfo displayInfo)
    {
        if (_disposed)
            return;

        // Dispose any existing attachment
        await DetachDisplayAsync();

        try
        {
            // Create frame producer
            string suffix = "prev_" + Guid.NewGuid().ToString("N")[..8];

            // Two display types use fixed presets; the third derives its configuration from the
            // device's screen. Any other type yields null and the attach is abandoned.
            var frameConfig = displayInfo.DisplayType switch
            {
                DisplayType.VoCore      => SharedFrameConfiguration.Presets.VoCoreBgra32,
                DisplayType.Usbd480     => SharedFrameConfiguration.Presets.Usbd480Bgra32,
                DisplayType.Usbd480Nx   => SharedFrameConfiguration.FromScreen(ScreenConfigurations.ForDisplay(displayInfo)),
                _ => null
            };

            if (frameConfig == null)
            {
                _logger.LogError("Unknown display type: {Type}", displayInfo.DisplayType);
                return;
            }

            // Give the preview producer its own segment, distinguishable by name.
            string sharedMemoryName = $"LandeTor_Preview_{suffix}";
            // A record copy with only the segment name changed; the handler config below reads
            // that same name.
            frameConfig = frameConfig with { SharedMemoryName = sharedMemoryName };

            var producer = new SharedFrameProducer(suffix);
            DisplayHandlerProcess process = CreateDisplayProcess(suffix);

            if (!await producer.InitializeAsync(frameConfig))
            {
                _logger.LogError("Failed to initialize frame producer for preview display");
                await producer.DisposeAsync();
                return;
            }

            // Start DisplayHandler
            var handlerConfig = new DisplayHandlerStartupConfig
            {
                DisplayPath = displayInfo.DevicePath,
                DisplayType = displayInfo.DisplayType,
                Width = frameConfig.Width,
                Height = frameConfig.Height,
                PixelFormat = frameConfig.PixelFormat,
                TargetFps = frameConfig.TargetFps,
                SharedMemoryName = frameConfig.SharedMemoryName
            };

            if (!await process.StartAsync(handlerConfig))
            {
                _logger.LogError("Failed to start DisplayHandler for preview display");
                await producer.DisposeAsync();
                await process.DisposeAsync();
                return;
            }

            // Without a render service there is nothing to re-initialize, so one is created first
            // at the device's frame size.
            if (_renderService == null)
            {
                Initialize(frameConfig.Width, frameConfig.Height);
            }

            // Both services are re-bound on the UI thread. A missing in-app service counts as
            // failure, while a missing fallback service counts as success.
            if (!await _uiDispatcher.InvokeAsync(() =>
                    (_renderService?.Initialize(frameConfig) ?? false)
                    && (_fallbackRenderService?.Initialize(frameConfig) ?? true)))
            {
                _logger.LogError("Failed to re-initialize render service for preview display");
                await producer.DisposeAsync();
                await process.DisposeAsync();
                return;
            }

            // The isolated route's slot is opened only once the physical output
            // exists, so the worker renders the shape the display reads.
            OpenWorkerSlot(frameConfig.Width, frameConfig.Height);

            // The producer becomes visible to OnWorkerFrame and RenderInApp only after every step
            // above has succeeded.
            _physicalFrameProducer = producer;
            _physicalDisplayProcess = process;
            IsPhysicalDisplayConnected = true;

            _logger.LogInformation(
                "Preview display connected: {Type} at {Path}",
                displayInfo.DisplayType, displayInfo.DevicePath);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error attaching display to preview: " + ex.Message);
            await DetachDisplayAsync();
        }
    }

    /// <summary>
    /// Detach physical display device
    /// </summary>
    public async Task DetachDisplayAsync()
    {
        // Exchange hands each resource to exactly one caller, so a detach racing Dispose releases
        // it only once.
        ISharedFrameProducer? producer = Interlocked.Exchange(ref _physicalFrameProducer, null);
        IDisplayHandlerProcess? process = Interlocked.Exchange(ref _physicalDisplayProcess, null);

        IsPhysicalDisplayConnected = false;

        if (producer != null)
        {
            await producer.DisposeAsync();
        }

        if (process != null)
        {
            await process.DisposeAsync();
        }

        // Puts both services back to the stored preview shape and reopens the slot at it, unless
        // the service is disposed or was never initialized.
        if (_renderService != null && !_disposed)
        {
            await _uiDispatcher.InvokeAsync(() =>
            {
                _renderService.InitializeForPreview(PreviewWidth, PreviewHeight);
                _fallbackRenderService?.InitializeForPreview(PreviewWidth, PreviewHeight);
            });
            OpenWorkerSlot(PreviewWidth, PreviewHeight);
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The most recent telemetry frame emitted by the dispatcher.
    /// </summary>
    public TelemetryData? LatestTelemetry { get; private set; }

    /// <summary>
    /// Runs on the telemetry dispatcher's thread. LatestTelemetry is recorded even while the
    /// preview is disabled.
    /// </summary>
    private void OnTelemetryFrame(TelemetryData frame, PropertyBag bag, PropertyRegistry registry)
    {
        LatestTelemetry = frame;

        if (!IsEnabled || _renderService == null || _disposed)
            return;

        // With nothing published for a dashboard yet, a preview still has to
        // show something.
        var renderTelemetry = frame.IsNull ? IdleSampleTelemetry : frame;

        // The render worker owns the preview while it renders or warms up.
        RenderRoute route = TryRouteThroughWorker(renderTelemetry);
        if (route is RenderRoute.Worker or RenderRoute.Warming)
            return;

        // Drops this frame when an in-app render is already queued; the lock-free flag is cleared
        // by EndRender in the finally below.
        if (!TryBeginRender())
            return;

        // One frame may be composed at a time. Dispatcher invokes are not
        // coalescing: when telemetry arrives faster than this thread can
        // render, each pending invoke renders a complete frame in turn, and a
        // backlog grows that keeps rendering long after the source has gone
        // quiet. If the thread is already rendering, this frame is dropped -
        // the next one to arrive renders instead, with current data.
        _uiDispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            try
            {
                if (!IsEnabled || _disposed)
                    return;

                WriteableBitmap? bitmap = RenderInApp(renderTelemetry, route);
                if (bitmap != null)
                {
                    CurrentFrame = bitmap;
                }
            }
            finally
            {
                EndRender();
            }
        });
    }

    /// <summary>
    /// Succeeds only on a 0-to-1 transition: with one render queued the counter is 1 and every
    /// caller until EndRender gets false.
    /// </summary>
    private bool TryBeginRender() => Interlocked.CompareExchange(ref _pendingRenderCount, 1, 0) == 0;

    private void EndRender() => Interlocked.Exchange(ref _pendingRenderCount, 0);

    /// <summary>
    /// Records a frame the render worker finished, so it can be drawn on the UI
    /// thread by <see cref="TryTakePendingFrame"/> and posted there.
    /// </summary>
    internal void OnWorkerFrame(IRenderWorkerSlot source, RenderWorkerFrame frame)
    {
        using (_workerFrameGate.EnterScope())
        {
            if (_disposed || !ReferenceEquals(source, _workerSlot)
                || WorkerRoute != RenderRoute.Worker
                || frame.FrameNumber <= _lastDeliveredFrame
                || frame.FrameNumber <= _lastInAppFrame
                || frame.Pixels.Length != _workerFrames[0].Length)
                return;

            // Writes into the buffer not being read; with no read in progress that is buffer 0. An
            // untaken pending frame is overwritten, so the newest one wins.
            int slot = _readingWorkerFrame == 0 ? 1 : 0;
            frame.Pixels.CopyTo(_workerFrames[slot]);
            _pendingWorkerFrame = slot;
            _pendingWorkerFrameNumber = frame.FrameNumber;

            // Dirty regions are usable only when the display already holds the immediately
            // previous worker frame: after frame 41 was written, frame 42 continues, but frame 44
            // following a drop does not and is written whole.
            bool continues = _workerWroteDisplay && frame.FrameNumber == _lastDeliveredFrame + 1;
            _lastDeliveredFrame = frame.FrameNumber;

            var producer = Volatile.Read(ref _physicalFrameProducer);
            if (producer != null)
            {
                // Records whether this write reached the display, which decides whether the next
                // frame continues and whether RenderInApp must force a full frame.
                _workerWroteDisplay = WriteWorkerFrameToDisplay(producer, _workerFrames[slot], frame, continues);
            }
        }
    }

    /// <summary>
    /// Takes the frame to draw, marking its slot in use until <see cref="PostFrame"/>
    /// has read it. Returns false when there is nothing to draw, or when the
    /// worker output is no longer the frame to show.
    /// </summary>
    internal bool TryTakePendingFrame(out ReadOnlyMemory<byte> bgra)
    {
        // Returns the pending buffer and marks it as being read, so OnWorkerFrame writes the other
        // one until PostFrame releases it.
        using (_workerFrameGate.EnterScope())
        {
            if (_pendingWorkerFrame < 0)
            {
                bgra = default;
                return false;
            }

            // The pending frame is discarded when the route has left Worker or an in-app render
            // already covered its publish number.
            if (WorkerRoute != RenderRoute.Worker || _pendingWorkerFrameNumber <= _lastInAppFrame)
            {
                _pendingWorkerFrame = -1;
                bgra = default;
                return false;
            }

            _readingWorkerFrame = _pendingWorkerFrame;
            _pendingWorkerFrame = -1;
            bgra = _workerFrames[_readingWorkerFrame];
            return true;
        }
    }

    /// <summary>
    /// Binds the preview's fallback service (the plain-fallback output for an
    /// isolated preview) to the current dimensions and fallback layout, or
    /// retires it when no fallback is wanted. The previous service is disposed
    /// first. Returns false when the service could not be initialized.
    /// </summary>
    private bool ReplaceFallbackRenderService(int width, int height)
    {
        // The old service is detached first, so a failed rebuild leaves no fallback service and
        // TryRouteThroughWorker then falls back to InProcess.
        var prior = _fallbackRenderService;
        _fallbackRenderService = null;
        if (prior != null)
        {
            _uiDispatcher.Invoke(prior.Dispose);
        }

        // Not isolated, or no compositor: no fallback service is needed and that still counts as
        // success.
        if (!_isolated || _fallbackCompositor == null)
            return true;

        var loggerFactory = LoggerFactory.Create(_ => { });
        var service = new SkiaDashboardRenderService(
            new LoggerAdapter<SkiaDashboardRenderService>(loggerFactory),
            _fallbackCompositor,
            _dashboardManager,
            deviceFeed: _deviceFeed)
        {
            FixedLayout = BuiltInDashboardLayouts.Fallback
        };

        if (!service.InitializeForPreview(width, height))
        {
            service.Dispose();
            return false;
        }

        _fallbackRenderService = service;
        return true;
    }

    /// <summary>
    /// Opens a fresh frame slot at the given shape and binds the worker frame
    /// handler to it.
    /// </summary>
    private void OpenWorkerSlot(int width, int height)
    {
        IRenderWorkerSlot? slot;
        lock (_workerFrameGate)
        {
            slot = _workerSlot;
            _workerSlot = null;
            // Buffers are sized here because OnWorkerFrame rejects any frame whose length differs;
            // a non-isolated preview gets empty buffers.
            int length = _isolated ? width * height * 4 : 0;
            _workerFrames[0] = new byte[length];
            _workerFrames[1] = new byte[length];
            _workerFrameWidth = width;
            _workerFrameHeight = height;
            _pendingWorkerFrame = -1;
            _readingWorkerFrame = -1;
            // Counters restart from zero, so frames from the new slot are compared only with each
            // other.
            _lastDeliveredFrame = 0;
            _lastInAppFrame = 0;
            _workerWroteDisplay = false;
        }

        // The old slot's frames belong to the previous shape or unknown worker
        // generation; nothing may draw or write one after this point.
        slot?.SetFrameHandler(null);
        slot?.Dispose();

        lock (_publishGate)
        {
            _sentLayout = null;
            _stall.Reset();
            _warmingSince = _time.GetTimestamp();
            // An isolated preview starts Warming, so no in-app frames render until the worker goes
            // live or the warming window expires.
            SetWorkerRoute(_isolated ? RenderRoute.Warming : RenderRoute.InProcess);
        }

        if (!_isolated || _workerHost == null)
            return;

        // The publish gate stays clear of the open.
        IRenderWorkerSlot openSlot;
        try
        {
            openSlot = _workerHost.OpenSlot(width, height, SharedFramePixelFormat.Bgra32);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "The render worker could not open a slot; the dashboard preview renders in the app: {0}",
                ex.Message);
            SetWorkerRoute(RenderRoute.InProcess);
            return;
        }

        // The handler captures openSlot so OnWorkerFrame can compare it with _workerSlot; frames
        // arriving before the assignment below fail that comparison and are dropped.
        openSlot.SetFrameHandler(frame => OnSlotFrame(openSlot, frame));
        lock (_workerFrameGate)
        {
            _workerSlot = openSlot;
        }
    }

    /// <summary>
    /// Picks the route for a telemetry frame; a routing fault falls back to
    /// rendering in the app.
    /// </summary>
    private RenderRoute TryRouteThroughWorker(TelemetryData telemetry)
    {
        try
        {
            return RouteThroughWorker(telemetry);
        }
        catch (Exception ex)
        {
            // A snapshot or presentation fault must not stop the preview.
            // Route the frame to in-app rendering instead.
            long now = _time.GetTimestamp();
            if (!_routingFailureLogged || _time.GetElapsedTime(_routingFailureLoggedAt, now) >= RoutingFailureLogInterval)
            {
                _routingFailureLogged = true;
                _routingFailureLoggedAt = now;
                _logger.LogError("Error sending a dashboard preview frame to the render worker; the frame renders in the app: {0}", ex.Message);
            }

            RenderRoute fallback = _fallbackRenderService == null ? RenderRoute.InProcess : RenderRoute.Fallback;
            SetWorkerRoute(fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Returns InProcess when there is no slot, host or Skia service. Otherwise, under
    /// _publishGate, it sends a changed layout, checks liveness and stalls, decides the route,
    /// fills and publishes the request, and records the route.
    /// </summary>
    private RenderRoute RouteThroughWorker(TelemetryData telemetry)
    {
        var slot = Volatile.Read(ref _workerSlot);
        if (slot == null || _workerHost == null
            || _renderService is not SkiaDashboardRenderService inProcess)
            return RenderRoute.InProcess;

        // Without a physical display the preview layout is used; with one, the
        // frame layout the display shows.
        var state = _workerHost.State;
        var layout = Volatile.Read(ref _physicalFrameProducer) == null
            ? inProcess.ResolvePreviewOrFrameLayout()
            : inProcess.ResolveFrameLayout();

        using (_publishGate.EnterScope())
        {
            // An unavailable worker or no resolvable layout sends this frame in-app without
            // publishing anything.
            if (state == RenderWorkerState.Unavailable || layout == null)
            {
                SetWorkerRoute(RenderRoute.InProcess);
                return RenderRoute.InProcess;
            }

            // A new dashboard: (re)send it.
            if (!ReferenceEquals(layout, _sentLayout))
            {
                slot.SetLayout(layout);
                _sentLayout = layout;
                // Sending a layout restarts the warming window while still Warming, giving the
                // worker the full limit to render it.
                if (WorkerRoute == RenderRoute.Warming)
                    _warmingSince = _time.GetTimestamp();
                _logger.LogInformation(
                    "Dashboard {0} sent to the render worker preview at {1}x{2}.",
                    layout.Id, slot.Width, slot.Height);
            }

            // A slot that is not live or rejected its layout skips the stall check and gets an
            // OnTime verdict.
            bool live = slot.IsLive && !slot.LayoutRejected;
            var verdict = live
                ? _stall.Check(
                    slot.LastPublishedFrame,
                    slot.LastCompletedFrame,
                    slot.LastRenderedFrame,
                    slot.LiveSinceTimestamp,
                    state == RenderWorkerState.Ready)
                : WorkerStallVerdict.OnTime;

            RenderRoute route = DecideWorkerRoute(state, slot, live, verdict);
            // Called on every frame, before FillWorkerRequest reads the active screen for the
            // worker.
            inProcess.ResetPodCycleStatesForCarChange(telemetry);

            // The worker renders the same active pod chosen for this frame.
            FillWorkerRequest(inProcess, telemetry);
            long previous = slot.LastPublishedFrame;
            // A publish that returns a number no higher than before did not advance; on the Worker
            // route that counts as a stall and moves the frame to Fallback, or InProcess without a
            // fallback service.
            if (slot.Publish(_request) <= previous && route == RenderRoute.Worker)
            {
                _stall.MarkStalled();
                route = _fallbackRenderService == null ? RenderRoute.InProcess : RenderRoute.Fallback;
            }

            SetWorkerRoute(route);
            return route;
        }
    }

    /// <summary>
    /// Picks the preview's route for a worker slot with a sent dependency set,
    /// wall-clock bounded at every step: never-ready → in-app, restart or
    /// give-up or rejected or stalled → fallback, live and unstalled → worker,
    /// otherwise warming until the worker goes live or the window runs out.
    /// </summary>
    private RenderRoute DecideWorkerRoute(
        RenderWorkerState state,
        IRenderWorkerSlot slot,
        bool live,
        WorkerStallVerdict verdict)
    {
        RenderRoute current = WorkerRoute;
        bool everLive = _workerHost!.EverReady;
        if (current != RenderRoute.InProcess)
        {
            // The InProcess warming marker only applies while the route stays InProcess.
            _inProcessUntilLive = false;
        }
        // Before the worker has ever been ready, a restart or an InProcess route stays InProcess
        // rather than falling back.
        if (!everLive)
        {
            if (state == RenderWorkerState.Restarting || current == RenderRoute.InProcess)
                return RenderRoute.InProcess;
        }

        if (state == RenderWorkerState.Restarting || state == RenderWorkerState.GaveUp ||
            slot.LayoutRejected)
        {
            _stall.MarkStalled();
            return RenderRoute.Fallback;
        }

        if (verdict == WorkerStallVerdict.Stalled)
            return RenderRoute.Fallback;

        // Leaving Fallback needs a Recovered verdict from the stall detector; merely being live is
        // not enough.
        if (current == RenderRoute.Fallback)
            return verdict == WorkerStallVerdict.Recovered ? RenderRoute.Worker : RenderRoute.Fallback;

        if (live)
            return RenderRoute.Worker;

        // Worker output stopped being live mid-run: treat it as a stall.
        if (current == RenderRoute.Worker)
        {
            _stall.MarkStalled();
            return RenderRoute.Fallback;
        }

        if (current == RenderRoute.InProcess)
        {
            if (!_inProcessUntilLive)
            {
                _inProcessUntilLive = true;
                _warmingSince = _time.GetTimestamp();
            }
        }
        else if (current != RenderRoute.Warming)
        {
            _warmingSince = _time.GetTimestamp();
        }

        // Within the window the route is kept: InProcess stays InProcess and anything else waits
        // as Warming.
        if (_time.GetElapsedTime(_warmingSince) < WorkerWarmingLimit)
            return current == RenderRoute.InProcess ? RenderRoute.InProcess : RenderRoute.Warming;

        if (!everLive)
            return RenderRoute.InProcess;

        _stall.MarkStalled();
        return RenderRoute.Fallback;
    }

    /// <summary>
    /// Fills the shared request with host timestamps, the active screen, the telemetry and a scene
    /// snapshot. It is called only from RouteThroughWorker under _publishGate, where _scene and
    /// _deviceSnapshot are known to exist.
    /// </summary>
    private void FillWorkerRequest(SkiaDashboardRenderService inProcess, TelemetryData telemetry)
    {
        // Wall clock and stopwatch from the host at frame time.
        _request.HostUtcTicks = _time.GetUtcNow().UtcTicks;
        // Stopwatch ticks, independent of the injected TimeProvider used for HostUtcTicks.
        _request.HostTimestamp = Stopwatch.GetTimestamp();
        _request.ActiveScreenIndex = inProcess.ActiveScreenIndex;
        _request.Telemetry = telemetry;

        // The dashboard's cycle choice lives on the manager until a frame
        // renders; without one there is nothing to cycle on.
        var cycleStates = _dashboardManager is DashboardManager managed
            ? managed.GetCycleStates()
            : NoCycleStates;

        // Without a DashboardManager the measurement preferences take their default value.
        var measurement = _dashboardManager is DashboardManager preferencesManager
            ? preferencesManager.GetMeasurementPreferences()
            : default;
        _request.NumericLength = 0;
        _request.StringLength = 0;
        _request.Scene = _scene!.Build(
            cycleStates,
            measurement,
            _deviceSnapshot!.Capture(),
            ResolveCar(telemetry));
    }

    /// <summary>
    /// Cached per sim and car, compared ignoring case, so the profile lookup runs only when the car
    /// changes.
    /// </summary>
    private CarProfileSnapshot ResolveCar(TelemetryData telemetry)
    {
        string simId = telemetry.SimId;
        string carId = telemetry.CarPath;
        if (_car == null
            || !string.Equals(_car.SimId, simId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_car.CarId, carId, StringComparison.OrdinalIgnoreCase))
        {
            _car = new CarProfileSnapshot
            {
                SimId = simId,
                CarId = carId,
                FallbackCarId = telemetry.CarNameShort,
                Profile = _carProfiles.ResolveProfile(simId, carId, telemetry.CarNameShort)
            };
        }

        return _car;
    }

    /// <summary>
    /// Renders a telemetry frame for the chosen local route: the plain fallback
    /// service for the fallback route, otherwise the in-app render service.
    /// With a physical display attached the frame is also written to it.
    /// </summary>
    private WriteableBitmap? RenderInApp(TelemetryData telemetry, RenderRoute route)
    {
        var producer = _physicalFrameProducer;
        if (route == RenderRoute.Fallback && _fallbackRenderService is { } fallback)
        {
            lock (_workerFrameGate)
            {
                // Held under _workerFrameGate so the worker cannot write to the display between
                // this update and the fallback's own write.
                _lastInAppFrame = Math.Max(_lastInAppFrame, _workerSlot?.LastPublishedFrame ?? 0);
                if (producer == null)
                {
                    return fallback.RenderFrameForPreview(telemetry);
                }

                if (_workerWroteDisplay)
                {
                    // The physical output holds worker-delivered pixels, so the
                    // fallback's diff base must become those pixels and the full
                    // shape must win - otherwise an unchanged background would
                    // render empty over the display.
                    fallback.FrameRenderer.RequireFullFrame();
                    _workerWroteDisplay = false;
                }

                return fallback.RenderFrameWithPreview(telemetry, producer);
            }
        }

        if (_renderService is not { } inProcess)
            return null;

        // With a display attached, the Skia service writes to it under the same gate and forces a
        // full frame if worker pixels are on the display.
        if (producer != null && (_renderService as SkiaDashboardRenderService) is { } skia)
        {
            lock (_workerFrameGate)
            {
                _lastInAppFrame = Math.Max(_lastInAppFrame, _workerSlot?.LastPublishedFrame ?? 0);
                if (_workerWroteDisplay)
                {
                    skia.FrameRenderer.RequireFullFrame();
                    _workerWroteDisplay = false;
                }
                return skia.RenderFrameWithPreview(telemetry, producer);
            }
        }

        using (_workerFrameGate.EnterScope())
        {
            _lastInAppFrame = Math.Max(_lastInAppFrame, _workerSlot?.LastPublishedFrame ?? 0);
        }

        // Without a display it renders for the preview only; with one it also writes the frame to
        // the producer.
        return producer == null
            ? inProcess.RenderFrameForPreview(telemetry)
            : inProcess.RenderFrameWithPreview(telemetry, producer);
    }

    /// <summary>
    /// Called on the slot's thread. Errors from OnWorkerFrame are logged and the frame dropped; a
    /// pending frame queues one PostFrame unless a post is already queued.
    /// </summary>
    private void OnSlotFrame(IRenderWorkerSlot source, RenderWorkerFrame frame)
    {
        try
        {
            OnWorkerFrame(source, frame);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error handling a render worker frame for the dashboard preview: {0}", ex.Message);
            return;
        }

        if (Volatile.Read(ref _pendingWorkerFrame) >= 0
            && Interlocked.Exchange(ref _workerFramePostQueued, 1) == 0)
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Render, PostFrame);
        }
    }

    /// <summary>
    /// Runs on the UI thread. Clearing the queued flag first lets a frame arriving during this call
    /// queue another post rather than being missed.
    /// </summary>
    internal void PostFrame()
    {
        Volatile.Write(ref _workerFramePostQueued, 0);
        if (!IsEnabled)
            return;

        if (_disposed || !TryTakePendingFrame(out var bgra))
            return;

        try
        {
            int width, height;
            lock (_workerFrameGate)
            {
                width = _workerFrameWidth;
                height = _workerFrameHeight;
            }

            // A buffer from a different shape than the current one is not drawn.
            if (bgra.Length != width * height * 4)
                return;

            // The bitmap is recreated only when the shape changes; otherwise its pixels are
            // overwritten in place.
            if (_workerBitmap == null
                || _workerBitmap.PixelWidth != width || _workerBitmap.PixelHeight != height)
            {
                _workerBitmap = SkiaDashboardRenderService.CreatePreviewBitmap(bgra.Span, width, height);
            }
            else
            {
                WritePreviewPixels(_workerBitmap, bgra.Span, width, height);
            }

            CurrentFrame = _workerBitmap;
        }
        finally
        {
            // Releases the buffer so OnWorkerFrame may write into it again, even when drawing was
            // skipped or threw.
            lock (_workerFrameGate)
            {
                _readingWorkerFrame = -1;
            }
        }
    }

    /// <summary>
    /// Copies the whole BGRA buffer into the bitmap with a stride of width*4, pinning the span for
    /// the native copy.
    /// </summary>
    private static unsafe void WritePreviewPixels(
        WriteableBitmap bitmap,
        ReadOnlySpan<byte> bgra,
        int width,
        int height)
    {
        fixed (byte* source = &bgra.GetPinnableReference())
        {
            bitmap.WritePixels(
                new System.Windows.Int32Rect(0, 0, width, height),
                (nint)source,
                bgra.Length,
                width * 4);
        }
    }

    /// <summary>
    /// Called from OnWorkerFrame under _workerFrameGate. Returns false when the producer's
    /// configured size differs from the worker frame; otherwise it converts premultiplied BGRA to
    /// the display's format, sets dirty regions and returns the producer's write result.
    /// </summary>
    private unsafe bool WriteWorkerFrameToDisplay(
        ISharedFrameProducer producer,
        byte[] bgra,
        RenderWorkerFrame frame,
        bool continues)
    {
        int width = _workerFrameWidth;
        int height = _workerFrameHeight;
        SharedFrameConfiguration? configuration = producer.Configuration;
        // With no producer configuration the frame is treated as Bgra32 and the size check is
        // skipped.
        SharedFramePixelFormat format = configuration?.PixelFormat ?? SharedFramePixelFormat.Bgra32;
        if (configuration != null && (configuration.Width != width || configuration.Height != height))
            return false;

        int destinationLength = FramePixelConverter.FrameBytes(width, height, format);
        if (_physicalPixels.Length != destinationLength)
            _physicalPixels = new byte[destinationLength];

        fixed (byte* source = bgra)
        {
            using var sourceMap = new global::SkiaSharp.SKPixmap(
                new global::SkiaSharp.SKImageInfo(
                    width,
                    height,
                    global::SkiaSharp.SKColorType.Bgra8888,
                    global::SkiaSharp.SKAlphaType.Premul),
                (nint)source,
                width * 4);
            FramePixelConverter.Convert(sourceMap, format, _physicalPixels);
        }

        // The regions list stays empty when the frame does not continue the display's previous
        // worker frame or is marked as a full frame.
        _dirtyRegions.Clear();
        if (continues && !frame.FullFrame)
        {
            foreach (var region in frame.DirtyRegions)
                _dirtyRegions.Add(region);
        }

        producer.SetDirtyRegions(_dirtyRegions);
        return producer.TryWriteFrame(_physicalPixels);
    }

    /// <summary>
    /// Logs only actual changes, and a move to Fallback as a warning.
    /// </summary>
    private void SetWorkerRoute(RenderRoute route)
    {
        RenderRoute old = (RenderRoute)Interlocked.Exchange(ref _workerRoute, (int)route);
        if (old == route)
            return;

        if (route == RenderRoute.Fallback)
            _logger.LogWarning("Dashboard preview frames moved from {0} to the plain fallback dashboard.", old);
        else
            _logger.LogInformation("Dashboard preview frames moved from {0} to {1}.", old, route);
    }

    /// <summary>
    /// Synchronous render of one telemetry frame; Invoke blocks until the UI thread has finished. A
    /// disabled preview always renders in-app.
    /// </summary>
    public void RenderFrame(TelemetryData telemetry)
    {
        if (_renderService == null || _disposed)
            return;

        if (!IsInitialized)
        {
            Initialize(DefaultWidth, DefaultHeight);
        }

        // A hidden preview does not route through the worker.
        RenderRoute route = IsEnabled ? TryRouteThroughWorker(telemetry) : RenderRoute.InProcess;
        if (route is RenderRoute.Worker or RenderRoute.Warming)
            return;

        _uiDispatcher.Invoke(() =>
        {
            var bitmap = RenderInApp(telemetry, route);
            if (bitmap != null)
            {
                CurrentFrame = bitmap;
            }
        });
    }

    /// <summary>
    /// Renders the idle screen synchronously on the UI thread, bypassing routing and the worker.
    /// </summary>
    public void RenderIdleFrame()
    {
        if (_renderService == null || _disposed)
            return;

        if (!IsInitialized)
        {
            Initialize(DefaultWidth, DefaultHeight);
        }

        _uiDispatcher.Invoke(() =>
        {
            var bitmap = _renderService.RenderIdleScreenForPreview();
            if (bitmap != null)
            {
                CurrentFrame = bitmap;
            }
        });
    }

    /// <summary>
    /// The generated setter calls this only when the value changes, so each enable adds the handler
    /// once and each disable removes it.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        if (value)
        {
            if (!IsInitialized)
            {
                Initialize(DefaultWidth, DefaultHeight);
            }

            _dispatcher.FrameEmitted += OnTelemetryFrame;
            _logger.LogInformation("Dashboard preview enabled");
        }
        else
        {
            _dispatcher.FrameEmitted -= OnTelemetryFrame;
            CurrentFrame = null;
            _logger.LogInformation("Dashboard preview disabled");
        }
    }

    #endregion
}
