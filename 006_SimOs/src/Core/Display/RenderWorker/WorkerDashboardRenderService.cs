using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Frames;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;
using SimOs.Models;

namespace SimOs.Core.Display.RenderWorker;

public sealed class WorkerDashboardRenderService :
    IDashboardRenderService,
    IDeviceDashboardRenderTarget,
    IOffThreadFrameTarget
{
    private static readonly TimeSpan WarmingLimit = TimeSpan.FromSeconds(1);

    // Shared, read-only empty cycle-state view used when no DashboardManager is present.
    private static readonly IReadOnlyDictionary<string, int> NoCycleStates = new Dictionary<string, int>();

    private readonly ILoggerAdapter<WorkerDashboardRenderService> _logger;
    private readonly SkiaDashboardRenderService _inProcess;
    private readonly SkiaDashboardRenderService _fallback;
    private readonly IRenderWorkerHost _host;
    private readonly IDashboardManager _dashboardManager;
    private readonly SceneSnapshotBuilder _scene;
    private readonly DeviceSnapshotBuilder _device;
    private readonly ICarProfileResolver _carProfiles;
    private readonly TimeProvider _time;
    private readonly Dispatcher? _uiDispatcher;
    private readonly WorkerStallDetector _stall;

    private IRenderWorkerSlot? _slot;
    private SharedFrameConfiguration? _config;
    private ISharedFrameProducer? _producer;
    private IDashboardHitTestMap? _hitTestMap;
    private DashboardLayout? _sentLayout;

    private readonly FrameRequest _request = new();
    private CarProfileSnapshot? _car;

    // The last frame the device received, whoever wrote it.
    private byte[] _lastFrame = [];
    private readonly List<DirtyRegion> _dirtyRegions = [];
    private bool _hasLastFrame;
    private FrameWriter _lastWriter = FrameWriter.None;

    // The last worker frame delivered, and the worker frame number at the last in-app write:
    // worker frames at or below either are not presented.
    private long _lastDeliveredFrame;
    private long _lastInProcessWriteFrame;

    // In preview mode the dashboard preview is fed through a preview-sized slot of its own.
    // Whenever that slot is out of the picture, the preview is composed in the app.
    private bool _previewMode;
    private bool _previewRequestFilled;
    private bool _inProcessUntilLive;
    private long _warmingSince;
    private long _previewFloor;
    private WriteableBitmap? _workerPreview;
    private byte[] _previewPixels = [];
    private long _shownPreviewFrame;
    private int _previewWidth;
    private int _previewHeight;
    private int _activeScreenIndex;
    private int _previewPosted;
    private bool _slotRefused;
    private volatile int _route;
    private volatile int _previewSource;
    private volatile bool _workerAnimations;
    private readonly Lock _producerGate = new();
    private Action? _previewFrameUpdated;
    private bool _disposed;

    public WorkerDashboardRenderService(
        ILoggerAdapter<WorkerDashboardRenderService> logger,
        SkiaDashboardRenderService inProcess,
        SkiaDashboardRenderService fallback,
        IRenderWorkerHost host,
        IDashboardManager dashboardManager,
        SceneSnapshotBuilder scene,
        DeviceSnapshotBuilder device,
        ICarProfileResolver carProfiles,
        TimeProvider timeProvider,
        Dispatcher? uiDispatcher)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _inProcess = inProcess ?? throw new ArgumentNullException(nameof(inProcess));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _dashboardManager = dashboardManager;
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _carProfiles = carProfiles ?? throw new ArgumentNullException(nameof(carProfiles));
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _uiDispatcher = uiDispatcher;
        _stall = new WorkerStallDetector(_time);
    }

    /// <summary>
    /// Raised for every display's dashboard preview frame, wherever it is composed.
    /// </summary>
    public event Action? PreviewFrameUpdated
    {
        add
        {
            _previewFrameUpdated += value;
            _inProcess.PreviewFrameUpdated += value;
            _fallback.PreviewFrameUpdated += value;
        }
        remove
        {
            _previewFrameUpdated -= value;
            _inProcess.PreviewFrameUpdated -= value;
            _fallback.PreviewFrameUpdated -= value;
        }
    }

    /// <summary>
    /// Which path is composing the frames right now — see <see cref="RenderRoute"/>.
    /// </summary>
    public RenderRoute Route => (RenderRoute)_route;

    public bool IsInitialized => _inProcess.IsInitialized;

    public bool HasActiveAnimations => Route switch
    {
        // The worker owns the animation state while it composes, and reports it back with
        // every frame it returns.
        RenderRoute.Worker => _workerAnimations,
        RenderRoute.Fallback => _fallback.HasActiveAnimations,
        _ => _inProcess.HasActiveAnimations,
    };

    public string DashboardStyle
    {
        get => _inProcess.DashboardStyle;
        set => _inProcess.DashboardStyle = value;
    }

    public IdleBehavior IdleBehavior
    {
        get => _inProcess.IdleBehavior;
        set => _inProcess.IdleBehavior = value;
    }

    public Guid? CustomIdleScreenId
    {
        get => _inProcess.CustomIdleScreenId;
        set => _inProcess.CustomIdleScreenId = value;
    }

    public string? PreviewLayoutId
    {
        get => _inProcess.PreviewLayoutId;
        set => _inProcess.PreviewLayoutId = value;
    }

    public string? FeedLayoutId
    {
        get => _inProcess.FeedLayoutId;
        set => _inProcess.FeedLayoutId = value;
    }

    public DashboardLayout? FeedLayout => _inProcess.FeedLayout;

    public DashboardLayout? CurrentLayout => _inProcess.CurrentLayout;

    public bool PreviewRequested
    {
        get => _inProcess.PreviewRequested;
        set
        {
            // The in-app fallback presenter follows the same setting.
            _inProcess.PreviewRequested = value;
            _fallback.PreviewRequested = value;
        }
    }

    public WriteableBitmap? LatestPreviewFrame => (FrameWriter)_previewSource switch
    {
        FrameWriter.Worker => _workerPreview,
        FrameWriter.Fallback => _fallback.LatestPreviewFrame,
        _ => _inProcess.LatestPreviewFrame,
    };

    public IDashboardHitTestMap? HitTestMap
    {
        get => Volatile.Read(ref _hitTestMap);
        set
        {
            Volatile.Write(ref _hitTestMap, value);
            _inProcess.HitTestMap = value;
        }
    }

    public int ActiveScreenIndex
    {
        get => _activeScreenIndex;
        set
        {
            _activeScreenIndex = value;
            _inProcess.ActiveScreenIndex = value;
            _fallback.ActiveScreenIndex = value;
        }
    }

    public bool Initialize(SharedFrameConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        ObjectDisposedException.ThrowIf(_disposed, this);

        IRenderWorkerSlot? previous;
        // The slot is detached under the gate first, so a late frame from the old slot fails the
        // ReferenceEquals check in OnWorkerFrame.
        using (_producerGate.EnterScope())
        {
            previous = _slot;
            _slot = null;
            _lastWriter = FrameWriter.None;
        }
        _slotRefused = false;
        SetRoute(RenderRoute.Warming);

        var initialized = _inProcess.Initialize(config);

        // The plain fallback renders one discarded frame up front, so it is ready before
        // it is needed.
        if (_fallback.Initialize(config))
        {
            // A preview request is switched off for the warm-up frame so that it produces no
            // preview image, then restored.
            var confirmedOnly = _fallback.PreviewRequested;
            _fallback.PreviewRequested = false;
            _fallback.RenderFrame(TelemetryData.PreviewData(), DiscardingFrameProducer.Instance);
            _fallback.PreviewRequested = confirmedOnly;
        }
        else
        {
            initialized = false;
        }

        using (_producerGate.EnterScope())
        {
            _config = config;
            // _lastFrame is sized to the output frame. Worker frames and in-app pixels of any
            // other length are never stored as the last frame.
            _lastFrame = new byte[FramePixelConverter.FrameBytes(config.Width, config.Height, config.PixelFormat)];
            _previewPixels = [];
            _hasLastFrame = false;
            _lastWriter = FrameWriter.None;
            _lastDeliveredFrame = 0;
            _lastInProcessWriteFrame = 0;
            _workerAnimations = false;
        }

        if (previous is not null)
        {
            // The handler is detached before disposing, so no frame from the old slot runs after
            // this point.
            previous.SetFrameHandler(null);
            previous.Dispose();
        }

        _sentLayout = null;
        _stall.Reset();
        _warmingSince = _time.GetTimestamp();

        IRenderWorkerSlot slot;
        try
        {
            slot = _host.OpenSlot(config.Width, config.Height, config.PixelFormat);
        }
        catch (Exception ex)
        {
            // No slot is not a dead display: this display renders its dashboard in the app.
            _slotRefused = true;
            _logger.LogError("The render worker could not open a slot; this display renders its dashboard in the app: {0}",
                ex.Message);
            // _slot stays null with _slotRefused set, which sends every later frame down the
            // in-app path.
            return initialized;
        }

        slot.SetFrameHandler(new RenderWorkerFrameHandler(frame => OnWorkerFrame(slot, frame)));
        using (_producerGate.EnterScope())
        {
            _slot = slot;
        }

        return initialized;
    }

    /// <summary>
    /// Turns this service into a render target for preview-only surfaces that do not own a
    /// device, such as the Layout Studio and the Dashboard Editor. Both the worker slot and
    /// the in-app renderers are sized to the requested preview surface.
    /// </summary>
    public bool InitializeForPreview(int width, int height)
    {
        var initialized = _inProcess.InitializeForPreview(width, height);

        // The plain fallback follows the preview surface, so failing to come up there
        // fails the initialization the same way the output-sized one does.
        if (!_fallback.InitializeForPreview(width, height))
        {
            initialized = false;
        }

        IRenderWorkerSlot? previous;
        using (_producerGate.EnterScope())
        {
            previous = _slot;
            _slot = null;
            _previewMode = true;
            _previewRequestFilled = false;
            _previewWidth = width;
            _previewHeight = height;
            // The preview buffer is BGRA32 at the preview size, because the preview slot is always
            // opened as BGRA32. For example, 400x240 needs 384,000 bytes.
            _previewPixels = new byte[width * height * SharedFramePixelFormat.Bgra32.GetBytesPerPixel()];
            _previewFloor = 0;
            _shownPreviewFrame = 0;
            _lastDeliveredFrame = 0;
            _previewSource = (int)FrameWriter.None;
        }

        // A studio or editor replaces a device's slot: what that slot showed must not be
        // what this surface reports or presents.
        if (previous is not null)
        {
            previous.SetFrameHandler(null);
            previous.Dispose();
        }

        _slotRefused = false;
        _sentLayout = null;
        _stall.Reset();
        _warmingSince = _time.GetTimestamp();
        SetRoute(RenderRoute.Warming);

        IRenderWorkerSlot slot;
        try
        {
            // A preview is BGRA32 over the preview surface, whatever the display this
            // process also renders for uses.
            slot = _host.OpenSlot(width, height, SharedFramePixelFormat.Bgra32);
        }
        catch (Exception ex)
        {
            // No preview slot means no preview through the worker for this surface; the
            // in-app renderers replace it, so the surface still works.
            _slotRefused = true;
            _logger.LogError(
                "The render worker could not open a slot; the dashboard preview renders in the app: {0}", ex.Message);
            return initialized;
        }

        slot.SetFrameHandler(new RenderWorkerFrameHandler(frame => OnWorkerPreviewFrame(slot, frame)));
        slot.LivenessChanged += live => OnPreviewSlotLivenessChanged(slot, live);
        using (_producerGate.EnterScope())
        {
            _slot = slot;
        }

        return initialized;
    }

    public bool RenderFrame(
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer,
        ReadOnlySpan<double> telemetrySnapshot = default,
        ReadOnlySpan<string> telemetryStringSnapshot = default)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(frameProducer);

        return RenderFrameCore(telemetry, frameProducer, telemetrySnapshot, telemetryStringSnapshot,
            offUiThread: false, out _);
    }

    /// <summary>
    /// Attempts the worker's frame without ever rendering on the caller's thread — the
    /// device background loop's hot-path entry. The worker path itself is submission and
    /// acknowledgement only, so it blocks nothing; when the calling thread would have to
    /// render one of the in-app frames this answers <c>false</c>, the device background
    /// loop's cue to render through the render dispatcher instead.
    /// </summary>
    public bool TryRenderFrameOffUiThread(
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer,
        ReadOnlySpan<double> telemetrySnapshot,
        ReadOnlySpan<string> telemetryStringSnapshot,
        out bool written)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(frameProducer);

        // The fallback and in-app routes render on the calling thread: not handled here,
        // nothing written.
        if (Route is RenderRoute.Fallback or RenderRoute.InProcess)
        {
            written = false;
            return false;
        }

        bool handled;
        using (_producerGate.EnterScope())
        {
            // RenderFrameCore takes the same gate again for publishing. Lock is re-entrant on one
            // thread, so nesting is allowed here.
            written = RenderFrameCore(telemetry, frameProducer, telemetrySnapshot, telemetryStringSnapshot,
                offUiThread: true, out handled);
        }

        return handled;
    }

    private bool RenderFrameCore(
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer,
        ReadOnlySpan<double> telemetrySnapshot,
        ReadOnlySpan<string> telemetryStringSnapshot,
        bool offUiThread,
        out bool handled)
    {
        handled = true;

        var slot = _slot;
        // A refused slot still proceeds, down to the in-app path. Only a slot that has not been
        // opened yet, or a disposed service, produces nothing.
        if ((slot is null && !_slotRefused) || _disposed)
        {
            return false;
        }

        // The worker frame handler reads the producer from another thread. This is the producer
        // that the next worker frame is written to.
        Volatile.Write(ref _producer, frameProducer);

        // A change of car returns the pod cycle states to their defaults before the frame
        // is assembled, so the worker receives the reset state.
        _inProcess.ResetPodCycleStatesForCarChange(telemetry);

        var state = _host.State;

        // No worker — and the in-app path then *is* the renderer, not a fallback: a render
        // worker failure never removes the ability to render. A preview surface that never
        // received a slot lands here too.
        //
        // On the device background loop this route answers "not handled", so the frame is
        // rendered through the render dispatcher instead of here.
        if (slot is null || state == RenderWorkerState.Unavailable)
        {
            if (offUiThread)
            {
                handled = false;
                return false;
            }

            SetRoute(RenderRoute.InProcess);
            return RenderInProcess(slot, telemetry, frameProducer, telemetrySnapshot, telemetryStringSnapshot);
        }

        var produced = _inProcess.ResolveFrameLayout();
        // Layouts are compared by reference, so an equal but rebuilt layout is still sent again.
        if (produced is not null && !ReferenceEquals(produced, _sentLayout))
        {
            // A layout is submitted whenever a different layout instance is produced.
            slot.SetLayout(produced);
            _sentLayout = produced;

            if (_route == (int)RenderRoute.Warming)
            {
                // While warming, a new layout restarts the warm-up clock.
                _warmingSince = _time.GetTimestamp();
            }

            LogSentLayout(slot, produced);
        }

        // Without a produced layout, the worker counts as not live whatever the slot reports.
        var live = produced is not null && slot.IsLive && !slot.LayoutRejected;
        var verdict = live
            ? _stall.Check(slot.LastPublishedFrame, slot.LastCompletedFrame, slot.LastRenderedFrame,
                slot.LiveSinceTimestamp, state == RenderWorkerState.Ready)
            : WorkerStallVerdict.OnTime;
        var route = DecideRoute(state, slot, live, verdict);

        if (produced is not null)
        {
            using (_producerGate.EnterScope())
            {
                FillRequest(telemetry, telemetrySnapshot, telemetryStringSnapshot);

                // A request the slot did not accept on the worker route marks the worker
                // stalled, and this frame goes to the fallback.
                var floor = slot.LastPublishedFrame;
                // Publish returns the newest published frame number. A result no higher than the
                // number read just before means this request was not taken. For example, a floor
                // of 41 and a return of 41 means nothing new went out.
                if (slot.Publish(_request) <= floor && route == RenderRoute.Worker)
                {
                    _stall.MarkStalled();
                    route = RenderRoute.Fallback;
                }
            }
        }

        SetRoute(route);

        switch (route)
        {
            case RenderRoute.Worker:
                return true;

            case RenderRoute.InProcess:
                if (offUiThread)
                {
                    // The in-app path cannot run off the render dispatcher.
                    handled = false;
                    return false;
                }
                return RenderInProcess(slot, telemetry, frameProducer, telemetrySnapshot, telemetryStringSnapshot);

            case RenderRoute.Fallback:
                if (offUiThread)
                {
                    // The fallback presenter renders too; off the render dispatcher the
                    // frame goes back, as the in-process path does.
                    handled = false;
                    return false;
                }

                using (_producerGate.EnterScope())
                {
                    BeginInProcessWrite(slot, _fallback, FrameWriter.Fallback);
                    var wrote = _fallback.RenderFrame(telemetry, frameProducer, telemetrySnapshot,
                        telemetryStringSnapshot);
                    EndInProcessWrite(_fallback, FrameWriter.Fallback, wrote);
                    return wrote;
                }

            default:
                return false;
        }
    }

    /// <summary>
    /// Decides the route for the next frame. Within the warm-up window the worker is given
    /// time to come up; past it a settled configuration without a live worker shows the
    /// plain fallback, while an unconfirmed configuration takes the in-process path.
    /// </summary>
    private RenderRoute DecideRoute(RenderWorkerState state, IRenderWorkerSlot slot, bool live, WorkerStallVerdict verdict)
    {
        var previous = Route;
        // EverReady latches, so once true it stays true for the session.
        var configurationSettled = _host.EverReady;

        // This latch only has meaning while the route stays InProcess. Any other route clears it,
        // so the next stay on the in-app route starts a fresh warm-up.
        if (previous != RenderRoute.InProcess)
        {
            _inProcessUntilLive = false;
        }

        // Configuration never confirmed: this device renders in the app. EverReady latches,
        // so one good launch restores protected rendering for the session.
        if (!configurationSettled && (state == RenderWorkerState.Restarting || previous == RenderRoute.InProcess))
        {
            return RenderRoute.InProcess;
        }

        // A worker that is restarting, has given up, or rejects the layout gets the plain
        // fallback.
        if (state is RenderWorkerState.Restarting or RenderWorkerState.GaveUp || slot.LayoutRejected)
        {
            _stall.MarkStalled();
            return RenderRoute.Fallback;
        }

        if (verdict == WorkerStallVerdict.Stalled)
        {
            return RenderRoute.Fallback;
        }

        if (previous == RenderRoute.Fallback)
        {
            // Only a worker whose frame sequence has moved on again leaves the fallback.
            return verdict == WorkerStallVerdict.Recovered ? RenderRoute.Worker : RenderRoute.Fallback;
        }

        if (live)
        {
            return RenderRoute.Worker;
        }

        // Live earlier, silent now.
        if (previous == RenderRoute.Worker)
        {
            _stall.MarkStalled();
            return RenderRoute.Fallback;
        }

        // In-app routed and not yet live: the warm-up clock starts once from here.
        if (previous == RenderRoute.InProcess)
        {
            if (!_inProcessUntilLive)
            {
                _inProcessUntilLive = true;
                _warmingSince = _time.GetTimestamp();
            }
        }
        else if (previous != RenderRoute.Warming)
        {
            _warmingSince = _time.GetTimestamp();
        }

        // Within the warm-up window the worker is waited on.
        if (_time.GetElapsedTime(_warmingSince) < WarmingLimit)
        {
            // An in-app route stays in the app during the window, so frames do not leave the
            // device blank.
            return previous == RenderRoute.InProcess ? RenderRoute.InProcess : RenderRoute.Warming;
        }

        // Past the window with configuration not yet confirmed: this frame renders in the app.
        if (!configurationSettled)
        {
            return RenderRoute.InProcess;
        }

        // Past the window without a live worker and with configuration settled: the plain
        // fallback is the floor.
        _stall.MarkStalled();
        return RenderRoute.Fallback;
    }

    private bool RenderInProcess(
        IRenderWorkerSlot? slot,
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer,
        ReadOnlySpan<double> telemetrySnapshot,
        ReadOnlySpan<string> telemetryStringSnapshot)
    {
        using (_producerGate.EnterScope())
        {
            BeginInProcessWrite(slot, _inProcess, FrameWriter.InProcess);
            var wrote = _inProcess.RenderFrame(telemetry, frameProducer, telemetrySnapshot, telemetryStringSnapshot);
            EndInProcessWrite(_inProcess, FrameWriter.InProcess, wrote);
            return wrote;
        }
    }

    private void FillRequest(TelemetryData telemetry, ReadOnlySpan<double> numeric, ReadOnlySpan<string> strings)
    {
        _request.HostUtcTicks = _time.GetUtcNow().UtcTicks;
        _request.HostTimestamp = Stopwatch.GetTimestamp();
        _request.ActiveScreenIndex = _activeScreenIndex;
        _request.Telemetry = telemetry;

        // The arrays only grow and are reused. NumericLength and StringLength mark the valid part,
        // so old entries beyond those lengths are ignored.
        if (_request.Numeric.Length < numeric.Length)
        {
            _request.Numeric = new double[numeric.Length];
        }
        numeric.CopyTo(_request.Numeric);
        _request.NumericLength = numeric.Length;

        if (_request.Strings.Length < strings.Length)
        {
            _request.Strings = new string?[strings.Length];
        }
        strings.CopyTo(_request.Strings);
        _request.StringLength = strings.Length;

        // Cycle states are read here and carried across in the snapshot — the worker never
        // touches the DashboardManager.
        var cycleStates = _dashboardManager is DashboardManager manager
            ? manager.GetCycleStates()
            : NoCycleStates;

        // The measurement preferences travel with the scene snapshot too, for the same reason.
        var measurementPreferences = _dashboardManager is DashboardManager preferenceOwner
            ? preferenceOwner.GetMeasurementPreferences()
            : default;

        _request.Scene = _scene.Build(cycleStates, measurementPreferences, _device.Capture(), ResolveCar(telemetry));
    }

    private CarProfileSnapshot ResolveCar(TelemetryData telemetry)
    {
        var simId = telemetry.SimId;
        var carId = telemetry.CarPath;

        // The profile is resolved again only when the sim or car changes, ignoring case. Otherwise
        // the cached snapshot instance is reused.
        if (_car is null
            || !string.Equals(_car.SimId, simId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_car.CarId, carId, StringComparison.OrdinalIgnoreCase))
        {
            _car = new CarProfileSnapshot
            {
                SimId = simId,
                CarId = carId,
                FallbackCarId = telemetry.CarNameShort,
                Profile = _carProfiles.ResolveProfile(simId, carId, telemetry.CarNameShort),
            };
        }

        return _car;
    }

    private void BeginInProcessWrite(IRenderWorkerSlot? slot, SkiaDashboardRenderService source, FrameWriter writer)
    {
        // Math.Max keeps this floor from moving backwards when a slot is replaced or is absent,
        // which reads as 0.
        _lastInProcessWriteFrame = Math.Max(_lastInProcessWriteFrame, slot?.LastPublishedFrame ?? 0);
        _previewSource = (int)writer;

        // The delivered frame is not the previous frame of whoever is writing now, so dirty
        // rectangles recorded by another writer must not be trusted: take a full frame.
        if (_lastWriter != writer)
        {
            source.FrameRenderer.RequireFullFrame();

            // Hit targets follow the visible dashboard only; the fallback has none.
            if (writer == FrameWriter.Fallback)
            {
                // An empty hit map is published so touches cannot land on components of a
                // dashboard that is no longer shown.
                Volatile.Read(ref _hitTestMap)?.PublishFrame([]);
            }
        }
    }

    private void EndInProcessWrite(SkiaDashboardRenderService source, FrameWriter writer, bool wrote)
    {
        if (!wrote)
        {
            // Nothing new is on the device, and the source's cache is out of step with
            // it: the next in-app frame must not offer a dirty rectangle for it.
            _lastWriter = FrameWriter.None;
            return;
        }

        var pixels = source.FramePixels;
        // A pixel buffer of another size is not stored, so RepeatLastFrame and thumbnails keep the
        // previous frame.
        if (pixels.Length == _lastFrame.Length)
        {
            pixels.CopyTo(_lastFrame);
            _hasLastFrame = true;
        }

        _lastWriter = writer;
    }

    private void OnWorkerFrame(IRenderWorkerSlot source, RenderWorkerFrame frame)
    {
        using (_producerGate.EnterScope())
        {
            // Only the live slot, on the worker route, for a frame newer than anything the
            // device has shown, and only while a producer is attached.
            if (!ReferenceEquals(source, _slot)
                || Route != RenderRoute.Worker
                || frame.FrameNumber <= _lastDeliveredFrame
                || frame.FrameNumber <= _lastInProcessWriteFrame
                || frame.Pixels.Length != _lastFrame.Length
                || Volatile.Read(ref _producer) is not { } producer)
            {
                return;
            }

            // The dirty rectangles are only trustworthy against the frame the device shows
            // now: the worker wrote it and this frame directly follows it.
            var deltaAllowed = _lastWriter == FrameWriter.Worker
                && frame.FrameNumber == _lastDeliveredFrame + 1;
            _dirtyRegions.Clear();
            if (deltaAllowed && !frame.FullFrame)
            {
                foreach (var region in frame.DirtyRegions)
                {
                    _dirtyRegions.Add(region);
                }
            }

            producer.SetDirtyRegions(_dirtyRegions);
            var wrote = producer.TryWriteFrame(frame.Pixels);
            // The frame number advances even when the producer refuses the write, so the same
            // frame is never offered twice.
            _lastDeliveredFrame = frame.FrameNumber;

            // The worker's own animation report, relayed through the slot.
            _workerAnimations = frame.HasActiveAnimations;

            if (!wrote)
            {
                // The producer refused the frame; the next frame must be a full one.
                _lastWriter = FrameWriter.None;
                return;
            }

            frame.Pixels.CopyTo(_lastFrame);
            _hasLastFrame = true;
            _lastWriter = FrameWriter.Worker;

            ReplayHitRegions(frame.HitRegions);

            // The device's output frame is also the dashboard preview.
            if (PreviewRequested && _config is { } config)
            {
                var size = config.Width * config.Height * SharedFramePixelFormat.Bgra32.GetBytesPerPixel();
                if (_previewPixels.Length != size)
                {
                    _previewPixels = new byte[size];
                }

                FramePixelConverter.ToBgra32(frame.Pixels, config.Width, config.Height, config.PixelFormat, _previewPixels);

                // Only one preview update is queued at a time. Later frames just overwrite
                // _previewPixels, and the queued update picks up the newest pixels.
                if (Interlocked.Exchange(ref _previewPosted, 1) == 0)
                {
                    PostPreview();
                }
            }
        }
    }

    /// <summary>
    /// Draws the worker's preview frame on the UI thread, so the bitmap is never touched
    /// off it.
    /// </summary>
    internal void ShowWorkerPreviewFrame()
    {
        using (_producerGate.EnterScope())
        {
            // Cleared before the bitmap is redrawn, so a frame arriving meanwhile always
            // re-posts instead of being dropped behind this update.
            Volatile.Write(ref _previewPosted, 0);

            if (_disposed || !_previewMode || !AcceptsWorkerPreview()
                || _lastDeliveredFrame < _previewFloor
                || _lastDeliveredFrame == _shownPreviewFrame)
            {
                // Nothing newer for the current layout than what is already shown.
                return;
            }

            if (_workerPreview is null || _workerPreview.PixelWidth != _previewWidth
                || _workerPreview.PixelHeight != _previewHeight)
            {
                _workerPreview = SkiaDashboardRenderService.CreatePreviewBitmap(_previewPixels, _previewWidth, _previewHeight);
            }
            else
            {
                SkiaDashboardRenderService.CopyIntoPreviewBitmap(_workerPreview, _previewPixels, _previewWidth, _previewHeight);
            }
            _shownPreviewFrame = _lastDeliveredFrame;
            _previewSource = (int)FrameWriter.Worker;
        }

        _previewFrameUpdated?.Invoke();
    }

    private void ReplayHitRegions(IReadOnlyList<ComponentHitRegion> regions)
    {
        Volatile.Read(ref _hitTestMap)?.PublishFrame(regions);
    }

    /// <summary>
    /// Marshals the preview update to the UI thread at Render priority.
    /// </summary>
    private void PostPreview() => _uiDispatcher?.BeginInvoke(
        DispatcherPriority.Render, new Action(UpdateWorkerPreview));

    /// <summary>
    /// Renders the preview through the worker's preview slot, falling back to the in-app
    /// renderers whenever the worker cannot provide it. Returns null on the worker route
    /// while no frame of the current layout has been shown yet.
    /// </summary>
    private WriteableBitmap? RenderPreviewThroughWorker(TelemetryData telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        var slot = _slot;
        if (_disposed || (slot is null && !_slotRefused))
        {
            return null;
        }

        var state = _host.State;
        var produced = _inProcess.ResolvePreviewOrFrameLayout();

        // No slot, no worker, or no layout: the preview is composed in the app.
        if (slot is null || state == RenderWorkerState.Unavailable || produced is null)
        {
            SetRoute(RenderRoute.InProcess);
            return RenderPreviewInApp(_inProcess, FrameWriter.InProcess, telemetry);
        }

        // A layout change supersedes the previous frames, so the image is held back until
        // one of the new layout's own frames has been delivered.
        if (!ReferenceEquals(produced, _sentLayout))
        {
            using (_producerGate.EnterScope())
            {
                // Frames up to the current published number were requested under the old layout.
                // The floor is the first number the new layout can produce, and both preview
                // handlers drop anything below it.
                _previewFloor = slot.LastPublishedFrame + 1;
                _sentLayout = produced;
                _warmingSince = _time.GetTimestamp();

                if (Route is RenderRoute.Worker or RenderRoute.Fallback)
                {
                    // Start the worker's watchdog over and treat it as warming.
                    _stall.Reset();
                    SetRoute(RenderRoute.Warming);
                }

                slot.SetLayout(produced);
                _logger.LogInformation("Dashboard {0} sent to the render worker preview at {1}x{2}.",
                    produced.Id, slot.Width, slot.Height);
            }
        }

        var live = slot.IsLive && !slot.LayoutRejected;
        var verdict = live
            ? _stall.Check(slot.LastPublishedFrame, slot.LastCompletedFrame, slot.LastRenderedFrame,
                slot.LiveSinceTimestamp, state == RenderWorkerState.Ready)
            : WorkerStallVerdict.OnTime;
        var route = DecideRoute(state, slot, live, verdict);

        using (_producerGate.EnterScope())
        {
            _inProcess.ShowPreviewFlag(telemetry);
            // Preview requests carry no numeric or string snapshot. Both lengths are zero.
            FillRequest(telemetry, [], []);
            _previewRequestFilled = true;

            var floor = slot.LastPublishedFrame;
            if (slot.Publish(_request) <= floor && route == RenderRoute.Worker)
            {
                _stall.MarkStalled();
                route = RenderRoute.Fallback;
            }
        }

        SetRoute(route);

        switch (route)
        {
            case RenderRoute.Worker:
                using (_producerGate.EnterScope())
                {
                    // Returns null until a frame of the current layout has been shown, so no frame
                    // from the previous layout is displayed.
                    if (_workerPreview is null || _shownPreviewFrame < _previewFloor)
                    {
                        return null;
                    }

                    _previewSource = (int)FrameWriter.Worker;
                    return _workerPreview;
                }

            case RenderRoute.Fallback:
                return RenderPreviewInApp(_fallback, FrameWriter.Fallback, telemetry);

            case RenderRoute.InProcess:
                return RenderPreviewInApp(_inProcess, FrameWriter.InProcess, telemetry);

            default:
                return null;
        }
    }

    private WriteableBitmap? RenderPreviewInApp(
        SkiaDashboardRenderService source, FrameWriter writer, TelemetryData telemetry)
    {
        _previewSource = (int)writer;
        return source.RenderFrameForPreview(telemetry);
    }

    private bool AcceptsWorkerPreview() => Route is RenderRoute.Worker or RenderRoute.Warming;

    /// <summary>
    /// The preview slot's half of the frame contract. Frames below the layout floor belong
    /// to a previous layout and are dropped.
    /// </summary>
    private void OnWorkerPreviewFrame(IRenderWorkerSlot source, RenderWorkerFrame frame)
    {
        using (_producerGate.EnterScope())
        {
            if (!ReferenceEquals(source, _slot)
                || !AcceptsWorkerPreview()
                || frame.FrameNumber < _previewFloor
                || frame.FrameNumber <= _lastDeliveredFrame
                || frame.Pixels.Length != _previewPixels.Length)
            {
                return;
            }

            frame.Pixels.CopyTo(_previewPixels);
            _lastDeliveredFrame = frame.FrameNumber;
            _workerAnimations = frame.HasActiveAnimations;
        }

        if (Interlocked.Exchange(ref _previewPosted, 1) == 0)
        {
            _uiDispatcher?.BeginInvoke(DispatcherPriority.Render, new Action(ShowWorkerPreviewFrame));
        }
    }

    /// <summary>
    /// When the preview slot comes back live, the last request is published again so the
    /// worker draws the current preview.
    /// </summary>
    private void OnPreviewSlotLivenessChanged(IRenderWorkerSlot source, bool live)
    {
        if (!live)
        {
            return;
        }

        using (_producerGate.EnterScope())
        {
            // The request is published again only if one was filled at least once. Otherwise the
            // worker would receive an empty request.
            if (!_disposed && _previewRequestFilled && ReferenceEquals(source, _slot) && AcceptsWorkerPreview())
            {
                source.Publish(_request);
            }
        }
    }

    /// <summary>
    /// The preview is taken on the UI thread only while the worker produced the current
    /// presentation.
    /// </summary>
    private void UpdateWorkerPreview()
    {
        using (_producerGate.EnterScope())
        {
            // Cleared first: a frame arriving mid-update re-posts instead of hiding behind
            // the flag this very update just consumed.
            Volatile.Write(ref _previewPosted, 0);

            // The device preview is taken only from a frame the worker actually wrote, at the
            // output size.
            if (_disposed
                || _lastWriter != FrameWriter.Worker
                || _config is not { } config
                || _previewPixels.Length != config.Width * config.Height * SharedFramePixelFormat.Bgra32.GetBytesPerPixel())
            {
                return;
            }

            if (_workerPreview is null
                || _workerPreview.PixelWidth != config.Width
                || _workerPreview.PixelHeight != config.Height)
            {
                _workerPreview = SkiaDashboardRenderService.CreatePreviewBitmap(_previewPixels, config.Width, config.Height);
            }
            else
            {
                SkiaDashboardRenderService.CopyIntoPreviewBitmap(_workerPreview, _previewPixels, config.Width, config.Height);
            }
            _previewSource = (int)FrameWriter.Worker;
        }

        _previewFrameUpdated?.Invoke();
    }

    public bool HasBoundTelemetryChanged(
        PropertyBag telemetryBag,
        PropertyRegistry telemetryRegistry) => Route == RenderRoute.Fallback
            ? _fallback.HasBoundTelemetryChanged(telemetryBag, telemetryRegistry)
            : _inProcess.HasBoundTelemetryChanged(telemetryBag, telemetryRegistry);

    /// <summary>
    /// Renders the idle screen into the frame the device is about to consume.
    /// </summary>
    public bool RenderIdleScreen(ISharedFrameProducer frameProducer)
    {
        using (_producerGate.EnterScope())
        {
            BeginInProcessWrite(_slot, _inProcess, FrameWriter.InProcess);
            frameProducer.SetDirtyRegions([]);
            var wrote = _inProcess.RenderIdleScreen(frameProducer);
            EndInProcessWrite(_inProcess, FrameWriter.InProcess, wrote);
            return wrote;
        }
    }

    /// <summary>
    /// Re-publishes the last frame the device received, without dirty regions.
    /// </summary>
    public bool RepeatLastFrame(ISharedFrameProducer frameProducer)
    {
        ArgumentNullException.ThrowIfNull(frameProducer);

        using (_producerGate.EnterScope())
        {
            if (!_hasLastFrame)
            {
                return false;
            }

            frameProducer.SetDirtyRegions([]);
            return frameProducer.TryWriteFrame(_lastFrame);
        }
    }

    public void Clear(ISharedFrameProducer frameProducer)
    {
        using (_producerGate.EnterScope())
        {
            // Clearing is itself a frame change: its rectangles must not ride along on the
            // next dashboard frame, and the dashboard underneath it must take a full frame.
            BeginInProcessWrite(_slot, _inProcess, FrameWriter.InProcess);
            frameProducer.SetDirtyRegions([]);
            _inProcess.Clear(frameProducer);

            // The device is not showing a dashboard frame any more: what the worker next
            // renders cannot be described by rectangles recorded against it.
            EndInProcessWrite(_inProcess, FrameWriter.InProcess, wrote: true);
        }
    }

    public bool RenderTestPattern(ISharedFrameProducer frameProducer)
    {
        using (_producerGate.EnterScope())
        {
            // The test pattern paints the whole output frame, so it carries no dirty regions.
            BeginInProcessWrite(_slot, _inProcess, FrameWriter.InProcess);
            frameProducer.SetDirtyRegions([]);
            var wrote = _inProcess.RenderTestPattern(frameProducer);
            EndInProcessWrite(_inProcess, FrameWriter.InProcess, wrote);
            return wrote;
        }
    }

    public WriteableBitmap? RenderFrameForPreview(TelemetryData telemetry)
    {
        // Preview mode renders through the worker's preview slot.
        return _previewMode
            ? RenderPreviewThroughWorker(telemetry)
            : _inProcess.RenderFrameForPreview(telemetry);
    }

    public WriteableBitmap RenderIdleScreenForPreview() => _inProcess.RenderIdleScreenForPreview();

    public WriteableBitmap RenderIdleScreenSnapshot() => _inProcess.RenderIdleScreenSnapshot();

    public WriteableBitmap? RenderFrameWithPreview(
        TelemetryData telemetry,
        ISharedFrameProducer frameProducer)
    {
        using (_producerGate.EnterScope())
        {
            BeginInProcessWrite(_slot, _inProcess, FrameWriter.InProcess);
            var preview = _inProcess.RenderFrameWithPreview(telemetry, frameProducer);
            // A null preview means nothing was written, which resets the writer to None.
            EndInProcessWrite(_inProcess, FrameWriter.InProcess, wrote: preview is not null);
            return preview;
        }
    }

    /// <summary>
    /// Downscaled snapshot of the frame the device last consumed — whatever wrote it.
    /// Null when no frame has been written since the last initialization. The pixels are
    /// copied under the gate, and the thumbnail is created outside it.
    /// </summary>
    public WriteableBitmap? CaptureLastFrameThumbnail(int maxWidth, int maxHeight)
    {
        byte[] bgra;
        int width, height;

        using (_producerGate.EnterScope())
        {
            if (!_hasLastFrame || _config is null || maxWidth <= 0 || maxHeight <= 0)
            {
                return null;
            }

            width = _config.Width;
            height = _config.Height;
            // The conversion to BGRA32 happens under the gate, because a worker frame could
            // otherwise overwrite _lastFrame partway through the read.
            bgra = new byte[width * height * SharedFramePixelFormat.Bgra32.GetBytesPerPixel()];
            FramePixelConverter.ToBgra32(_lastFrame, width, height, _config.PixelFormat, bgra);
        }

        return SkiaDashboardRenderService.CreateThumbnail(bgra, width, height, maxWidth, maxHeight);
    }

    public void SetDeviceContext(IUsbDeviceAdapter adapter, DeviceSettings? settings = null)
    {
        // Both presenters follow the device.
        _inProcess.SetDeviceContext(adapter, settings);
        _fallback.SetDeviceContext(adapter, settings);
    }

    public void Dispose()
    {
        IRenderWorkerSlot? slot;
        using (_producerGate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            slot = _slot;
            _slot = null;
            _producer = null;
        }

        // No more frames can reach a producer that is about to be torn down.
        slot?.SetFrameHandler(null);
        slot?.Dispose();
        _scene.Dispose();
        _inProcess.Dispose();
        _fallback.Dispose();
    }

    private void SetRoute(RenderRoute route)
    {
        // Interlocked.Exchange gives each route change exactly one log line, even when several
        // threads set the route at once.
        var previous = (RenderRoute)Interlocked.Exchange(ref _route, (int)route);
        if (previous == route)
        {
            return;
        }

        if (route == RenderRoute.Fallback)
        {
            _logger.LogWarning("Dashboard frames moved from {0} to the plain fallback dashboard.", previous);
        }
        else
        {
            _logger.LogInformation("Dashboard frames moved from {0} to {1}.", previous, route);
        }
    }

    private void LogSentLayout(IRenderWorkerSlot slot, DashboardLayout layout)
    {
        var config = _config;
        if (config is null)
        {
            return;
        }

        _logger.LogInformation(
            "Dashboard {0} sent to the render worker at {1}x{2} on {3} (frame configuration {4}x{5}).",
            layout.Id, slot.Width, slot.Height, config.SharedMemoryName, config.Width, config.Height);
    }

    /// <summary>
    /// Who wrote the device's last presented frame, or whose frame the preview shows.
    /// </summary>
    private enum FrameWriter
    {
        None,
        Worker,
        Fallback,
        InProcess,
    }

    /// <summary>
    /// A producer that accepts and drops every frame, used to warm up the fallback renderer.
    /// </summary>
    private sealed class DiscardingFrameProducer : ISharedFrameProducer
    {
        /// <summary>
        /// Every call does nothing and reports success, so the warm-up render never touches a real
        /// device.
        /// </summary>
        public static DiscardingFrameProducer Instance { get; } = new();

        public bool IsInitialized => true;

        public bool IsConsumerConnected => false;

        public bool IsMpro => false;

        public SharedFrameConfiguration? Configuration => null;

        public FrameProducerStats Stats { get; } = new();

        public Task<bool> InitializeAsync(SharedFrameConfiguration config, CancellationToken cancellationToken = default)
            => Task.FromResult(true);

        public Task<bool> WriteFrameAsync(ReadOnlyMemory<byte> frameData, CancellationToken cancellationToken = default)
            => Task.FromResult(true);

        public bool TryWriteFrame(ReadOnlySpan<byte> frameData) => true;

        public void NotifyShutdown()
        {
        }

        public void SetBrightness(byte brightness)
        {
        }

        public void SetTouchEnabled(bool enabled)
        {
        }

        public void SetFps(byte fps)
        {
        }

        public void SetDirtyRegions(IReadOnlyList<DirtyRegion> regions)
        {
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
