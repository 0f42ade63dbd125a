/*
 * A poller reads telemetry frames from a queue, and the dispatcher raises FrameEmitted for each
 * one together with a property bag recomputed from that frame. The frame handler, ClearCache and
 * the emit methods share the current frame and bag under one lock, and the poller's generation
 * number lets the handler drop frames whose generation is no longer current. Non-null frames also
 * go to an optional recording manager and rearm a two-second timer whose expiry sets IsStale,
 * which is then published to StaleStateChanged by one publisher at a time. A second lock guards
 * the presenter list that the enable, disable, LED and brightness methods walk.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Models;
using SimOs.Services;

namespace SimOs.Core.GameTelemetry;

public sealed class TelemetryDispatcher : IAsyncDisposable
{
    /// <summary>
    /// At 100 ns per tick, 166666 ticks is about 16.7 ms, roughly 60 frames per second; this value
    /// is passed to the poller as its frame interval.
    /// </summary>
    private static readonly TimeSpan FrameInterval = new TimeSpan(166666);

    private readonly TelemetryPoller<TelemetryData> _poller;
    private readonly IAsyncFrameAwareQueue<TelemetryData> _queue;
    private readonly RecordingManager? _recordingManager;
    /// <summary>
    /// Guards the current frame, the bag, registry and provider, and IsStale, which are touched by
    /// the frame handler, ClearCache, the stale timer and the emit methods.
    /// </summary>
    private readonly object _frameStateLock = new();
    private readonly object _presenterLock = new();
    /// <summary>
    /// Guards the last published stale value and the flag that lets only one thread publish at a
    /// time.
    /// </summary>
    private readonly object _staleNotifyLock = new();

    private readonly List<IGameTelemetryPresenter> _presenters = [];

    /// <summary>
    /// Each non-null frame pushes the timer deadline this far ahead; if no such frame arrives in
    /// time, OnStaleTimeout marks the feed stale.
    /// </summary>
    private readonly TimeSpan _staleTimeout = TimeSpan.FromSeconds(2);

    private CancellationTokenSource? _cts;
    private TelemetryData? _currentFrame;
    /// <summary>
    /// Replaced by a new source every time a frame finishes, so FrameProcessedTask completes when
    /// the next frame finishes.
    /// </summary>
    private TaskCompletionSource<bool> _frameProcessedSource = CreateFrameProcessedSource();
    private Task? _dispatchTask;
    private Timer? _staleTimer;
    /// <summary>
    /// True while a thread is running PublishStaleState's delivery loop.
    /// </summary>
    private bool _staleNotifying;
    /// <summary>
    /// The value last delivered to StaleStateChanged; the loop stops once it equals IsStale.
    /// </summary>
    private bool _notifiedStale;
    /// <summary>
    /// Built together on first use by EnsureTelemetryBag and reused for every frame after that.
    /// </summary>
    private PropertyBag? _telemetryBag;
    private PropertyRegistry? _telemetryRegistry;
    private TelemetryPropertyProvider? _telemetryProvider;

    public TelemetryFeedRates FeedRates { get; set; } = new TelemetryFeedRates();

    public string? FeedLayoutId { get; set; }

    /// <summary>
    /// True when no frame has been received within the stale timeout.
    /// Presenters use this to decide whether to render or show a placeholder.
    /// </summary>
    public bool IsStale { get; private set; }

    /// <summary>
    /// False while presenters are paused (sim not actively sending telemetry).
    /// Primary polling and storage loops idle while false.
    /// </summary>
    public bool PresentersEnabled { get; private set; } = true;

    /// <summary>
    /// The volatile read picks up the latest source; awaiting it completes when the next frame
    /// handler finishes, including handlers that returned early on a generation mismatch.
    /// </summary>
    internal Task FrameProcessedTask => Volatile.Read(ref _frameProcessedSource).Task;

    public TelemetryDispatcher(IAsyncFrameAwareQueue<TelemetryData> queue, RecordingManager? recordingManager = null)
    {
        _queue = queue;
        _recordingManager = recordingManager;
        // The poller is given a factory for empty frames and a callback that reads
        // PresentersEnabled.
        _poller = new TelemetryPoller<TelemetryData>(queue, FrameInterval, () => new TelemetryData { IsNull = true }, () => PresentersEnabled);
    }

    public event Action? PresentersReenabled;
    public event Action? PresentersChanged;

    public async ValueTask DisposeAsync()
    {
        // Presenters are disabled first, then the dispatch loop is stopped, and only then are the
        // token source, timer, presenter list and poller released.
        await DisableAllPresentersAsync().ConfigureAwait(false);
        Stop();
        try { _cts?.Dispose(); } catch (ObjectDisposedException) { }
        if (_staleTimer != null) { try { await _staleTimer.DisposeAsync(); } catch (ObjectDisposedException) { } }
        lock (_presenterLock) { _presenters.Clear(); }
        _poller.Dispose();
    }

    public event Action<TelemetryData, PropertyBag, PropertyRegistry>? FrameEmitted;

    public event Action<bool>? StaleStateChanged;

    public void ClearCache()
    {
        bool staleChanged;
        lock (_frameStateLock)
        {
            // These steps run under the frame lock, the same lock the handler takes before it
            // stores a frame.
            _poller.ClearCache();
            _currentFrame = null;
            staleChanged = SetStale(true);
            // The timer is disarmed so it does not fire again for a feed that is already marked
            // stale.
            _staleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        // Subscribers are notified outside the lock, so handlers that call back into the
        // dispatcher don't run while it is held.
        if (staleChanged)
        {
            PublishStaleState();
        }
    }

    public void Start()
    {
        // A second Start is ignored while the loop is still running; a finished or stopped loop is
        // replaced.
        if (_dispatchTask is { IsCompleted: false })
        {
            return;
        }

        _cts = new CancellationTokenSource();
        // The flag and the last published value are both reset to false, so no notification is
        // needed and later changes are compared against false.
        IsStale = false;
        lock (_staleNotifyLock) { _notifiedStale = false; }
        // The timer is created disarmed; the frame handler arms it on each non-null frame.
        _staleTimer = new Timer(_ => OnStaleTimeout(), null, Timeout.Infinite, Timeout.Infinite);
        _dispatchTask = _poller.StartAsync(async (frame, generation) =>
        {
            try
            {
                // DashboardOffline frames are reduced to an empty frame for presentation, but the
                // unmodified frame is still the one recorded below.
                TelemetryData freshFrame = PrepareFrameForPresentation(frame);

                PropertyBag bag;
                PropertyRegistry registry;
                lock (_frameStateLock)
                {
                    // Generation is checked again at each step because the current generation can
                    // change in between; an early return still reaches the finally block.
                    if (generation != _poller.CurrentGeneration) { return; }
                    _currentFrame = freshFrame;
                    EnsureTelemetryBag();
                    // BeginFrame, the provider update and ComputeChanges run in this order on the
                    // one shared bag, inside the lock.
                    _telemetryBag!.BeginFrame();
                    _telemetryProvider!.SetTelemetry(freshFrame);
                    _telemetryProvider.Update(_telemetryBag);
                    _telemetryBag.ComputeChanges();

                    bag = _telemetryBag;
                    registry = _telemetryRegistry!;
                }

                if (generation != _poller.CurrentGeneration) { return; }

                // While presenters are disabled, the frame still updates the current frame and the
                // bag, but FrameEmitted is not raised.
                if (PresentersEnabled)
                {
                    FrameEmitted?.Invoke(freshFrame, bag, registry);
                }

                // Record frame if not stale
                if (_recordingManager is not null && !frame.IsNull && generation == _poller.CurrentGeneration)
                {
                    await _recordingManager.RecordFrameAsync(frame);
                }

                bool staleChanged = false;
                lock (_frameStateLock)
                {
                    if (generation != _poller.CurrentGeneration) { return; }
                    // Only real frames clear the stale flag and push the deadline forward; empty
                    // frames leave the timer running so it can expire.
                    if (!frame.IsNull)
                    {
                        staleChanged = SetStale(false);
                        _staleTimer?.Change(_staleTimeout, Timeout.InfiniteTimeSpan);
                    }
                }
                if (staleChanged)
                {
                    PublishStaleState();
                }
            }
            finally
            {
                // Completes FrameProcessedTask whether the frame was presented, dropped or threw.
                SignalFrameProcessed();
            }
        }, _cts.Token);
    }

    /// <summary>
    /// The new source is installed before the old one completes, so a waiter that reads
    /// FrameProcessedTask again after waking gets the next frame's task, not the finished one.
    /// </summary>
    private void SignalFrameProcessed() =>
        Interlocked.Exchange(ref _frameProcessedSource, CreateFrameProcessedSource())
            .TrySetResult(true);

    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not resume inline inside
    /// SignalFrameProcessed on the dispatch thread.
    /// </summary>
    private static TaskCompletionSource<bool> CreateFrameProcessedSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void EnsureTelemetryBag()
    {
        // The registry serves as the "already built" marker; every caller holds the frame lock, so
        // the three fields are built only once.
        if (_telemetryRegistry is not null) { return; }
        var (provider, metadata) = TelemetryPropertyProvider.Create();
        _telemetryRegistry = PropertyRegistry.Build(metadata);
        _telemetryProvider = provider;
        _telemetryBag = _telemetryRegistry.CreateBag();
    }

    /// <summary>
    /// Returns whether the flag actually changed, which decides whether PublishStaleState runs;
    /// every caller holds the frame lock.
    /// </summary>
    private bool SetStale(bool value)
    {
        if (IsStale == value)
        {
            return false;
        }

        IsStale = value;
        return true;
    }

    /// <summary>
    /// Timer callback that runs on a thread-pool thread, so it takes the frame lock just as the
    /// handler does.
    /// </summary>
    private void OnStaleTimeout()
    {
        bool staleChanged;
        lock (_frameStateLock)
        {
            staleChanged = SetStale(true);
        }
        if (staleChanged)
        {
            PublishStaleState();
        }
    }

    /// <summary>
    /// Merges concurrent changes into one loop: the first caller becomes the publisher and keeps
    /// delivering the latest IsStale while it differs from the last value delivered, and later
    /// callers return at once and rely on that loop. For example, if the flag goes true and then
    /// false while a subscriber is still running, the loop delivers true, then false on the next
    /// pass, then exits.
    /// </summary>
    private void PublishStaleState()
    {
        lock (_staleNotifyLock)
        {
            if (_staleNotifying)
            {
                return;
            }
            _staleNotifying = true;
        }

        bool publishing = true;
        try
        {
            while (true)
            {
                bool value;
                lock (_staleNotifyLock)
                {
                    value = IsStale;
                    if (value == _notifiedStale)
                    {
                        _staleNotifying = false;
                        publishing = false;
                        return;
                    }

                    _notifiedStale = value;
                }

                // With no subscribers the value still counts as delivered, and the next pass
                // exits.
                Action<bool>? handler = StaleStateChanged;
                if (handler is null)
                {
                    continue;
                }

                // Each subscriber is called on its own, so one that throws doesn't stop the
                // others.
                foreach (Delegate subscriber in handler.GetInvocationList())
                {
                    try
                    {
                        ((Action<bool>)subscriber)(value);
                    }
                    catch (Exception)
                    {
                        // Don't let one bad subscriber break the enter/exit lifecycle.
                    }
                }
            }
        }
        finally
        {
            // Clears the publisher flag if the loop is left by an exception rather than by its
            // normal return, so later changes can still be published.
            if (publishing)
            {
                lock (_staleNotifyLock)
                {
                    _staleNotifying = false;
                }
            }
        }
    }

    public void Stop()
    {
        // Cancellation is signalled, then the loop gets up to two seconds to finish; a timeout or
        // any failure is ignored, and the task reference is dropped so Start can run again.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        if (_dispatchTask is not null)
        {
            try { _dispatchTask.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { } catch (Exception) { }
            _dispatchTask = null;
        }
        // The stale timer is disposed and cleared; Start creates a new one.
        try { _staleTimer?.Dispose(); } catch (ObjectDisposedException) { }
        _staleTimer = null;
    }

    /// <summary>
    /// Returns the stored reference without locking or snapshotting, empty frames included;
    /// GetFreshFrame and SnapshotCurrentFrame return snapshots instead.
    /// </summary>
    public TelemetryData? GetCurrentFrame() => _currentFrame;

    /// <summary>
    /// Returns the current frame only if fresh telemetry is flowing.
    /// Returns null when stale so callers don't serve stale data.
    /// </summary>
    public TelemetryData? GetFreshFrame()
    {
        lock (_frameStateLock)
        {
            TelemetryData? frame = _currentFrame;
            return !IsStale && frame is { IsNull: false } ? frame.Snapshot() : null;
        }
    }

    /// <summary>
    /// The frame and the bag are snapshotted under the same lock so both describe the same frame;
    /// the registry is returned as it is.
    /// </summary>
    internal (TelemetryData? frame, PropertyBag? bag, PropertyRegistry? registry) SnapshotCurrentFrame()
    {
        lock (_frameStateLock)
        {
            return (
                _currentFrame?.Snapshot(),
                _telemetryBag?.Snapshot(),
                _telemetryRegistry);
        }
    }

    /// <summary>
    /// Pushes an empty frame through the bag and raises FrameEmitted whatever PresentersEnabled,
    /// the generation or the stale state may be.
    /// </summary>
    public void EmitStaticFrame()
    {
        TelemetryData frame = new TelemetryData { IsNull = true };
        PropertyBag bag;
        PropertyRegistry registry;
        lock (_frameStateLock)
        {
            _currentFrame = frame;
            EnsureTelemetryBag();
            _telemetryBag!.BeginFrame();
            _telemetryProvider!.SetTelemetry(frame);
            _telemetryProvider.Update(_telemetryBag);
            _telemetryBag.ComputeChanges();
            bag = _telemetryBag;
            registry = _telemetryRegistry!;
        }
        FrameEmitted?.Invoke(frame, bag, registry);
    }

    public void TurnOffLeds()
    {
        lock (_presenterLock)
        {
            foreach (var p in _presenters)
            {
                if (p is LedGameTelemetryPresenter led)
                {
                    led.TurnOffLeds();
                }
            }
        }
    }

    /// <summary>
    /// Copies the LED presenters under the lock and awaits them one by one outside it, since await
    /// is not allowed inside a lock statement.
    /// </summary>
    public async Task TurnOffLedsAsync()
    {
        List<LedGameTelemetryPresenter> snapshot;
        lock (_presenterLock)
        {
            snapshot = [];
            foreach (var p in _presenters)
            {
                if (p is LedGameTelemetryPresenter led)
                {
                    snapshot.Add(led);
                }
            }
        }

        foreach (var led in snapshot)
        {
            await led.TurnOffLedsAsync();
        }
    }

    /// <summary>
    /// Only dashboard presenters receive the brightness; presenters of other kinds are skipped.
    /// </summary>
    public void SetDisplayBrightness(byte brightness)
    {
        lock (_presenterLock)
        {
            foreach (var p in _presenters)
            {
                if (p is DashboardGameTelemetryPresenter dashboard)
                {
                    dashboard.SetBrightness(brightness);
                }
            }
        }
    }

    /// <summary>
    /// Sends a caller-supplied frame through the same preparation and bag update as the poller
    /// path, but without generation checks, recording, stale tracking or the PresentersEnabled
    /// check.
    /// </summary>
    public void EmitFrame(TelemetryData frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        TelemetryData freshFrame = PrepareFrameForPresentation(frame);
        PropertyBag? bag;
        PropertyRegistry? registry;
        lock (_frameStateLock)
        {
            _currentFrame = freshFrame;
            EnsureTelemetryBag();
            _telemetryBag!.BeginFrame();
            _telemetryProvider!.SetTelemetry(freshFrame);
            _telemetryProvider.Update(_telemetryBag);
            _telemetryBag.ComputeChanges();

            bag = _telemetryBag;
            registry = _telemetryRegistry;
        }

        FrameEmitted?.Invoke(freshFrame, bag, registry!);
    }

    /// <summary>
    /// Strips a "dashboard offline" marker frame down to an offline-shaped frame, so presenters don't render
    /// its SimType-only content. A System display-off marker is already offline-shaped and passes through.
    /// </summary>
    private static TelemetryData PrepareFrameForPresentation(TelemetryData frame) =>
        frame.DrivingState == TelemetryDrivingState.DashboardOffline
            ? new TelemetryData { IsNull = true, SimId = frame.SimId, DrivingState = TelemetryDrivingState.DashboardOffline }
            : frame;

    /// <summary>
    /// Adding a presenter that is already registered does nothing and raises no PresentersChanged;
    /// the event is raised outside the lock.
    /// </summary>
    public void RegisterPresenter(IGameTelemetryPresenter presenter)
    {
        var added = false;
        lock (_presenterLock)
        {
            if (!_presenters.Contains(presenter))
            {
                _presenters.Add(presenter);
                added = true;
            }
        }

        if (added)
        {
            PresentersChanged?.Invoke();
        }
    }

    public IReadOnlyList<IGameTelemetryPresenter> GetPresenters()
    {
        lock (_presenterLock)
        {
            // Returns a copy, so callers can enumerate it without holding the lock.
            return [.. _presenters];
        }
    }

    /// <summary>
    /// Removing a presenter that is not registered raises no event.
    /// </summary>
    public void UnregisterPresenter(IGameTelemetryPresenter presenter)
    {
        var removed = false;
        lock (_presenterLock)
        {
            removed = _presenters.Remove(presenter);
        }

        if (removed)
        {
            PresentersChanged?.Invoke();
        }
    }

    /// <summary>
    /// Clears the flag before disabling presenters, so the poller callback sees false; presenters
    /// are called while the lock is held.
    /// </summary>
    public void DisableAllPresenters()
    {
        PresentersEnabled = false;
        lock (_presenterLock)
        {
            foreach (var presenter in _presenters)
            {
                presenter.DisablePresenter();
            }
        }

        PresentersChanged?.Invoke();
    }

    /// <summary>
    /// Takes a snapshot of the list under the lock and awaits each presenter outside it; unlike
    /// DisableAllPresenters, it raises no PresentersChanged.
    /// </summary>
    public async Task DisableAllPresentersAsync()
    {
        PresentersEnabled = false;
        IGameTelemetryPresenter[] snapshot;
        lock (_presenterLock)
        {
            snapshot = _presenters.ToArray();
        }
        foreach (var presenter in snapshot)
        {
            await presenter.DisablePresenterAsync();
        }
    }

    /// <summary>
    /// PresentersChanged is raised on every call, PresentersReenabled only when the flag goes from
    /// false to true: Enable after Disable raises both, and a second Enable raises only
    /// PresentersChanged.
    /// </summary>
    public void EnableAllPresenters()
    {
        var wasDisabled = !PresentersEnabled;
        PresentersEnabled = true;
        lock (_presenterLock)
        {
            foreach (var presenter in _presenters)
            {
                presenter.EnablePresenter();
            }
        }

        PresentersChanged?.Invoke();
        if (wasDisabled)
        {
            PresentersReenabled?.Invoke();
        }
    }

    /// <summary>
    /// Sends the call to the enable or disable path, and each of those raises PresentersChanged.
    /// </summary>
    public void SetPresentersEnabled(bool enabled)
    {
        if (enabled)
        {
            EnableAllPresenters();
        }
        else
        {
            DisableAllPresenters();
        }
    }
}
