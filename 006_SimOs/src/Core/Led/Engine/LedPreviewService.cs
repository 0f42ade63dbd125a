/*
 * Maintains a live LED colour buffer for a profile and map, re-evaluating the rule engine whenever
 * the profile, map, draft context, telemetry source or telemetry frame changes. Every such change
 * takes `_stateGate`, bumps `_stateRevision` and asks for a recompute. A single draining thread
 * then snapshots the requested state and runs `RecomputeCore` outside the lock. A frame is
 * committed only if the revision it captured is still current, after which snapshot, activity and
 * buffer events fire, followed by any pending send task. `FrozenPreviewTimeProvider` pins time so
 * that a captured frame can be evaluated again in isolation.
 */
namespace SimOs.Core.Led.Engine;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SimOs;
using global::SimOs.Core.Dashboard.Data;
using global::SimOs.Core.Led.Profiles;
using global::SimOs.Models;
using global::SimOs.Models.Data.Commands.Led;

/// <summary>Owns the rule state machine and keeps the live LED buffer current.</summary>
[ServiceRegistration(Lifetime.Singleton, false, null, null)]
public sealed class LedEnginePreviewService : IDisposable
{
    /// <summary>
    /// Rule engine that writes colours into the working buffers; it also raises `FrameDiagnosed`
    /// while diagnostics are requested.
    /// </summary>
    private readonly LedRuleEngine _engine;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards every mutable field below; evaluation and event raising happen outside it.
    /// </summary>
    private readonly object _stateGate = new();
    private IPreviewTelemetrySource _telemetrySource;
    private LedProfile? _profile;
    private LedMap? _map;
    private bool _expressModeOnly;
    private LedPreviewContext? _context;
    private PreviewEvaluationInput? _inputOverride;
    /// <summary>
    /// Published buffer, overwritten in place by each commit and replaced only when the LED count
    /// changes.
    /// </summary>
    private RgbColor[] _output = [];
    /// <summary>
    /// `_layer`, `_touched` and `_workingOutput` are scratch arrays sized to `map.ProfileLedCount`
    /// and reused across frames by the single draining thread.
    /// </summary>
    private RgbColor[] _layer = [];
    private bool[] _touched = [];
    private RgbColor[] _workingOutput = [];
    private LedRuleFrameDiagnostics? _frameDiagnostics;
    private bool _diagnosticsRequested;
    /// <summary>
    /// Wall-clock timestamp of the last live draft evaluation, used to advance `_effectTime` by
    /// real elapsed time.
    /// </summary>
    private long _lastEvaluationTimestamp;
    private bool _hasEvaluationTimestamp;
    private TimeSpan _effectTime;
    /// <summary>
    /// Bumped on every input change; an evaluation that captured an older value is discarded
    /// instead of committed.
    /// </summary>
    private long _stateRevision;
    /// <summary>
    /// Last `InputRevision` seen from a live source, so frames that carry the same input do not
    /// invalidate work in flight.
    /// </summary>
    private long _observedInputRevision;
    /// <summary>
    /// Starts true so that the first committed frame always raises `BufferChanged`.
    /// </summary>
    private bool _forceNotify = true;
    private bool _recomputePending;
    /// <summary>
    /// 1 while some thread is running the drain loop in `RequestRecompute`, 0 otherwise; changed
    /// only with Interlocked/Volatile.
    /// </summary>
    private int _draining;
    private bool _disposed;
    /// <summary>
    /// Live publication and revision of the last committed frame, compared later by
    /// `IsCurrentPublication`.
    /// </summary>
    private LiveTelemetryPublication? _acceptedSourcePublication;
    private long _acceptedStateRevision;
    private long _publicationSequence;
    /// <summary>
    /// One-shot profile and map from `Recompute`, consumed by the next drain pass.
    /// </summary>
    private LedProfile? _pendingProfile;
    private LedMap? _pendingMap;
    /// <summary>
    /// Profile, map and task of a pending `RecomputeForSendAsync`; they take precedence over
    /// pending and current state.
    /// </summary>
    private LedProfile? _explicitProfile;
    private LedMap? _explicitMap;
    private TaskCompletionSource<LedPreviewSendResult>? _explicitCompletion;
    /// <summary>
    /// Map of the last notified frame; a change in its `Clusters` reference forces a
    /// `BufferChanged` even when the colours are identical.
    /// </summary>
    private LedMap? _notifiedMap;
    private LedPreviewFrameSnapshot? _currentSnapshot;
    /// <summary>
    /// Subscribes to the source; a live source gets animation enabled and its current input
    /// revision recorded, so it does not count as a change.
    /// </summary>
    public LedEnginePreviewService(LedRuleEngine engine, IPreviewTelemetrySource? telemetrySource = null, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _telemetrySource = telemetrySource ?? new IdlePreviewTelemetrySource();
        _telemetrySource.FrameChanged += OnTelemetryFrameChanged;
        if (_telemetrySource is LiveTelemetrySource live)
        {
            _observedInputRevision = live.InputRevision;
            live.AnimationEnabled = true;
        }
    }

    /// <summary>
    /// With a captured frame, time is frozen at its `EvaluatedAt` and the frame's scheduling engine
    /// is cloned when present, otherwise this engine is. The copy has no telemetry source and so
    /// falls back to the idle one.
    /// </summary>
    public LedEnginePreviewService CreateIsolated(LedPreviewFrameSnapshot? capturedFrame = null)
    {
        var time = capturedFrame is null ? _timeProvider : new FrozenPreviewTimeProvider(capturedFrame.EvaluatedAt);
        return new LedEnginePreviewService(capturedFrame?.SchedulingEngine?.CreateIsolated(time) ?? _engine.CreateIsolated(time), timeProvider: time);
    }

    /// <summary>Gets or replaces the source captured by the next ordered evaluation.</summary>
    public IPreviewTelemetrySource TelemetrySource
    {
        get { lock (_stateGate) return _telemetrySource; }
        // Detaches from the old source and stops its animation before attaching the new one; the
        // recompute runs after the lock is released because it evaluates and raises events.
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_stateGate)
            {
                if (ReferenceEquals(_telemetrySource, value) || _disposed) return;
                _telemetrySource.FrameChanged -= OnTelemetryFrameChanged;
                if (_telemetrySource is LiveTelemetrySource old)
                {
                    old.AnimationEnabled = false;
                }
                _telemetrySource = value;
                _telemetrySource.FrameChanged += OnTelemetryFrameChanged;
                if (value is LiveTelemetrySource incoming)
                {
                    _observedInputRevision = incoming.InputRevision;
                    incoming.AnimationEnabled = true;
                }
                _stateRevision++;
                _forceNotify = true;
            }
            TryReactiveRecompute();
        }
    }

    /// <summary>Gets or sets the profile used by the next ordered recompute.</summary>
    public LedProfile? Profile
    {
        get { lock (_stateGate) return _profile; }
        set
        {
            TaskCompletionSource<LedPreviewSendResult>? explicitCompletion;
            // Replacing the profile drops any draft context, input override, pending one-shot
            // state and snapshot, and cancels an outstanding send task outside the lock.
            lock (_stateGate) { explicitCompletion = ClearExplicitLocked(); _profile = value; _context = null; _inputOverride = null; _pendingProfile = null; _pendingMap = null; CurrentSnapshot = null; _stateRevision++; _forceNotify = true; }
            explicitCompletion?.TrySetCanceled();
            TryReactiveRecompute();
        }
    }

    /// <summary>Gets or sets the map used by the next ordered recompute.</summary>
    public LedMap? Map
    {
        get { lock (_stateGate) return _map; }
        set
        {
            TaskCompletionSource<LedPreviewSendResult>? explicitCompletion;
            lock (_stateGate) { explicitCompletion = ClearExplicitLocked(); _map = value; _context = null; _inputOverride = null; _pendingProfile = null; _pendingMap = null; CurrentSnapshot = null; _stateRevision++; _forceNotify = true; }
            explicitCompletion?.TrySetCanceled();
            TryReactiveRecompute();
        }
    }

    /// <summary>Gets or sets whether normal/resting rule sets are excluded.</summary>
    public bool ExpressModeOnly
    {
        get { lock (_stateGate) return _expressModeOnly; }
        set
        {
            lock (_stateGate)
            {
                // An unchanged value returns early, so in-flight work is not invalidated for
                // nothing.
                if (_expressModeOnly == value) return;
                _expressModeOnly = value;
                _stateRevision++;
                _forceNotify = true;
            }
            TryReactiveRecompute();
        }
    }

    /// <summary>Returns the most recently evaluated buffer without allocation.</summary>
    public IReadOnlyList<RgbColor> CurrentBuffer { get { lock (_stateGate) return _output; } }

    /// <summary>Returns the latest complete frame context without overlapping in-place buffer mutations.</summary>
    public LedPreviewFrameSnapshot? CurrentSnapshot { get { lock (_stateGate) return _currentSnapshot; } private set => _currentSnapshot = value; }

    /// <summary>
    /// Pairs the snapshot with its publication number under one lock; pass that number to
    /// `IsCurrentPublication` to test whether the snapshot is still newest.
    /// </summary>
    public (LedPreviewFrameSnapshot? Snapshot, long Version) CaptureCurrentSnapshot() { lock (_stateGate) return (_currentSnapshot, _publicationSequence); }

    public bool HasInputOverride { get { lock (_stateGate) return _inputOverride is not null; } }

    /// <summary>
    /// True only when no later commit happened, no state changed since the accepted frame, and, for
    /// a live source, the source still holds the publication that frame sampled.
    /// </summary>
    public bool IsCurrentPublication(long publicationVersion)
    {
        lock (_stateGate) return !_disposed && publicationVersion == _publicationSequence && _acceptedStateRevision == _stateRevision
            && (_acceptedSourcePublication is null || _telemetrySource is not LiveTelemetrySource live || ReferenceEquals(live.CurrentPublication, _acceptedSourcePublication));
    }

    /// <summary>
    /// Like IsCurrentPublication for a frame computed from the input override, which no live
    /// source publication can supersede.
    /// </summary>
    public bool IsCurrentInputOverridePublication(long publicationVersion)
    {
        lock (_stateGate) return !_disposed && _inputOverride is not null && publicationVersion == _publicationSequence && _acceptedStateRevision == _stateRevision;
    }

    /// <summary>
    /// Turning diagnostics on subscribes to the engine's per-frame diagnostics, so that snapshots
    /// carry them along with an isolated scheduling engine for replay.
    /// </summary>
    public bool DiagnosticsRequested
    {
        get { lock (_stateGate) return _diagnosticsRequested; }
        set
        {
            lock (_stateGate)
            {
                if (_diagnosticsRequested == value) return;
                _diagnosticsRequested = value; _stateRevision++; _forceNotify = true;
                if (value) _engine.FrameDiagnosed += OnFrameDiagnosed; else _engine.FrameDiagnosed -= OnFrameDiagnosed;
            }
            TryReactiveRecompute();
        }
    }

    /// <summary>
    /// Raised on the draining thread after the buffer changes, outside the lock, with a cloned
    /// buffer. Order per frame: `SnapshotChanged`, `RulesEvaluated`, `BufferChanged`.
    /// </summary>
    public event EventHandler? BufferChanged;
    public event EventHandler<LedPreviewFrameSnapshot>? SnapshotChanged;
    public event EventHandler<LedPreviewActivityEventArgs>? RulesEvaluated;

    /// <summary>Updates profile/map state and requests an asynchronous buffer update.</summary>
    public void SetProfileAndMap(LedProfile profile, LedMap map)
    {
        ArgumentNullException.ThrowIfNull(profile);
        TaskCompletionSource<LedPreviewSendResult>? explicitCompletion;
        lock (_stateGate) { explicitCompletion = ClearExplicitLocked(); _profile = profile; _map = map; _context = null; _inputOverride = null; _pendingProfile = null; _pendingMap = null; CurrentSnapshot = null; _stateRevision++; _forceNotify = true; }
        explicitCompletion?.TrySetCanceled();
        TryReactiveRecompute();
    }

    /// <summary>Evaluates one immutable authoring input. The input is never reconstructed from live telemetry.</summary>
    public void SetDraft(LedProfile profile, LedMap map, LedPreviewContext context, PreviewEvaluationInput? input = null)
    {
        ArgumentNullException.ThrowIfNull(profile); ArgumentNullException.ThrowIfNull(context);
        // The context must name a device and match the map and profile exactly, e.g. a map with Id
        // "A" needs `context.MapId` "A" (ordinal), and a revision of zero or more.
        if (string.IsNullOrWhiteSpace(context.DeviceId) || !string.Equals(map.Id, context.MapId, StringComparison.Ordinal) || profile.Id != context.ProfileId || context.Revision < 0L)
        {
            throw new ArgumentException("The preview context must identify the evaluated device, map and profile.", nameof(context));
        }
        TaskCompletionSource<LedPreviewSendResult>? explicitCompletion;
        lock (_stateGate)
        {
            // For the same device, map and profile a lower revision is rejected; an equal revision
            // is accepted and evaluated again.
            if (_context is { } current && current.DeviceId == context.DeviceId && current.MapId == context.MapId
                && current.ProfileId == context.ProfileId && context.Revision < current.Revision)
            {
                throw new ArgumentOutOfRangeException(nameof(context), "The draft revision cannot move backwards.");
            }
            explicitCompletion = ClearExplicitLocked();
            var sameContext = _context is { } active && active.DeviceId == context.DeviceId && active.MapId == context.MapId
                              && active.ProfileId == context.ProfileId;
            // A missing effect time is filled in. Within the same context it continues from the
            // current snapshot or the accumulated clock; a new context starts at the telemetry
            // session time, e.g. SessionTime 12 s gives EffectTime 12 s.
            if (input is not null && input.EffectTime is null) input = input with { EffectTime = sameContext ? _currentSnapshot?.EffectTime ?? _effectTime : input.Telemetry.SessionTime };
            // A different context restarts the animation clock. Switching between override and
            // live input in the same context only drops the timestamp, so the time spent in the
            // other mode is not added.
            if (_context != context)
            {
                _effectTime = TimeSpan.Zero; _hasEvaluationTimestamp = false;
            }
            else if (_inputOverride is null != input is null)
            {
                _hasEvaluationTimestamp = false;
            }
            // The stored override is a snapshot of the input, so later changes by the caller do
            // not affect evaluation.
            _context = context; _inputOverride = input?.Snapshot(); if (input?.EffectTime is { } time) _effectTime = time;
            _profile = profile; _map = map; _pendingProfile = null; _pendingMap = null;
            _stateRevision++; _forceNotify = true;
        }
        explicitCompletion?.TrySetCanceled();
        TryReactiveRecompute();
    }

    /// <summary>Runs the canonical ordered evaluation synchronously for tests and diagnostics.</summary>
    public ReadOnlySpan<RgbColor> Recompute(LedProfile profile, LedMap map)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Loads a one-shot profile and map and clears any draft context, so the next drain
        // evaluates without a snapshot.
        TaskCompletionSource<LedPreviewSendResult>? explicitCompletion; lock (_stateGate) { explicitCompletion = ClearExplicitLocked(); _context = null; _inputOverride = null; _hasEvaluationTimestamp = false; _effectTime = TimeSpan.Zero; CurrentSnapshot = null; _pendingProfile = profile; _pendingMap = map; _stateRevision++; _forceNotify = true; }
        explicitCompletion?.TrySetCanceled();
        // When another thread is already draining, `RequestRecompute` returns at once, so the
        // returned span can still hold an earlier frame.
        RequestRecompute(); lock (_stateGate) return _output;
    }

    public void Dispose()
    {
        TaskCompletionSource<LedPreviewSendResult>? explicitCompletion;
        lock (_stateGate)
        {
            if (_disposed) return;
            _disposed = true; explicitCompletion = ClearExplicitLocked(); _stateRevision++; _forceNotify = true; _recomputePending = false;
            _telemetrySource.FrameChanged -= OnTelemetryFrameChanged;
            _engine.FrameDiagnosed -= OnFrameDiagnosed;
            if (_telemetrySource is LiveTelemetrySource live)
            {
                live.AnimationEnabled = false;
            }
        }
        explicitCompletion?.TrySetCanceled();
    }

    /// <summary>Queues the requested immutable profile and awaits the newest computed LED frame for sender use.</summary>
    public Task<LedPreviewSendResult> RecomputeForSendAsync(LedProfile profile, LedMap map)
    {
        // Continuations run asynchronously, so awaiting code does not execute inline on the
        // draining thread that completes the task.
        ArgumentNullException.ThrowIfNull(profile);
        var completion = new TaskCompletionSource<LedPreviewSendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<LedPreviewSendResult>? superseded;
        lock (_stateGate)
        {
            if (_disposed) return Task.FromCanceled<LedPreviewSendResult>(new CancellationToken(true));
            // A newer send replaces any earlier one, whose task is cancelled after the lock is
            // released.
            superseded = ClearExplicitLocked(); _context = null; _inputOverride = null; _hasEvaluationTimestamp = false; _effectTime = TimeSpan.Zero; CurrentSnapshot = null; _pendingProfile = null; _pendingMap = null; _explicitProfile = profile; _explicitMap = map; _explicitCompletion = completion; _stateRevision++; _forceNotify = true;
        }
        superseded?.TrySetCanceled(); RequestRecompute(); return completion.Task;
    }

    /// <summary>
    /// Caller must hold `_stateGate`; the task is returned so the caller can complete or cancel it
    /// after releasing the lock.
    /// </summary>
    private TaskCompletionSource<LedPreviewSendResult>? ClearExplicitLocked()
    {
        var completion = _explicitCompletion; _explicitCompletion = null; _explicitProfile = null; _explicitMap = null; return completion;
    }

    /// <summary>Shared by send-for-update and the event-driven recompute orchestrator.</summary>
    private void RecomputeCore(LedProfile profile, LedMap map, LedPreviewContext? context, PreviewEvaluationInput? inputOverride, IPreviewTelemetrySource source, bool expressModeOnly, long revision, TaskCompletionSource<LedPreviewSendResult>? explicitCompletion)
    {
        LiveTelemetryPublication? sourcePublication = null;
        PreviewEvaluationInput input;
        // Input precedence: the draft override first, then a live capture, which also records the
        // sampled publication, then an evaluation source, then bare telemetry with no bag or
        // registry.
        if (inputOverride is not null) input = inputOverride;
        else if (source is LiveTelemetrySource liveSource) (input, sourcePublication) = liveSource.Capture();
        else input = (source as IPreviewEvaluationSource)?.CurrentInput ?? new PreviewEvaluationInput(source.Current, null!, null!, null, LedPreviewInputState.Available);
        // Draft frames freeze their input so the snapshot does not change with the source; a live
        // capture is left as returned.
        if (context is not null && sourcePublication is null) input = input.Snapshot();
        var count = map.ProfileLedCount;
        // Scratch buffers follow the map's LED count and are reallocated only when it changes.
        if (_workingOutput.Length != count) { _workingOutput = new RgbColor[count]; _layer = new RgbColor[count]; _touched = new bool[count]; }
        LedRuleEvaluationResult? ruleEvaluation = null;
        LedPreviewFrameSnapshot? snapshot;
        // A draft whose input lacks a bag or registry is not evaluated. It yields an all-black
        // frame marked `MissingContext`, with `EvaluatedAt` set to `DateTimeOffset.MinValue`.
        if (context is not null && (input.Bag is null || input.Registry is null))
        {
            var frameContext = context;
            Array.Clear(_workingOutput);
            snapshot = new(frameContext, DateTimeOffset.MinValue, input.ReceivedAt, LedPreviewInputState.MissingContext, LedPreviewDeliveryState.Computed, Array.AsReadOnly((RgbColor[])_workingOutput.Clone()), null!) {
                EffectTime = input.EffectTime ?? _effectTime, EvaluationInput = input with { EffectTime = input.EffectTime ?? _effectTime }
            };
        }
        else
        {
            _frameDiagnostics = null;
            TimeSpan? evaluationTime = null;
            // For live draft input the clock uses the frame's own effect time when given,
            // otherwise it adds real elapsed time. E.g. 2.00 s plus 50 ms between evaluations
            // gives 2.05 s. The revision is checked first so stale work does not advance the
            // clock.
            if (context is not null && inputOverride is null)
            {
                var timestamp = _timeProvider.GetTimestamp();
                lock (_stateGate)
                {
                    if (_disposed || revision != _stateRevision) return;
                    if (input.EffectTime is { } frameTime)
                    {
                        _effectTime = frameTime;
                    }
                    else if (_hasEvaluationTimestamp)
                    {
                        _effectTime += _timeProvider.GetElapsedTime(_lastEvaluationTimestamp, timestamp);
                    }
                    evaluationTime = _effectTime; _lastEvaluationTimestamp = timestamp; _hasEvaluationTimestamp = true;
                }
            }
            else if (context is not null)
            {
                evaluationTime = input.EffectTime ?? _effectTime;
            }
            var normalized = input with { EffectTime = evaluationTime ?? input.EffectTime };
            // The engine fills `_workingOutput` using `_layer` and `_touched`, and the callback
            // captures the rule activity result. Without a context the input state is reported as
            // `Available`.
            _engine.Apply(profile, map, normalized.Telemetry, normalized.Bag, normalized.Registry, _workingOutput, _layer, _touched, expressModeOnly, evaluationTime, context is null ? LedPreviewInputState.Available : input.State, result => ruleEvaluation = result);
            snapshot = context is null ? null : new(context, _engine.LastEvaluatedAt, input.ReceivedAt, input.State, LedPreviewDeliveryState.Computed, Array.AsReadOnly((RgbColor[])_workingOutput.Clone()), _frameDiagnostics) {
                // An isolated engine frozen at this evaluation's time is attached only when
                // diagnostics are requested, so `CreateIsolated` can replay the frame.
                EffectTime = evaluationTime ?? TimeSpan.Zero, EvaluationInput = normalized, SchedulingEngine = _diagnosticsRequested ? _engine.CreateIsolated(new FrozenPreviewTimeProvider(_engine.LastEvaluatedAt)) : null
            };
        }
        long completionVersion;
        bool output;
        lock (_stateGate)
        {
            // A result whose revision was overtaken during evaluation is dropped without
            // committing anything.
            if (_disposed || revision != _stateRevision) return;
            // The live source published newer data after capture, so the revision is bumped and
            // the drain loop runs another pass with fresh input.
            if (sourcePublication is not null && source is LiveTelemetrySource sampledSource
                && !ReferenceEquals(sampledSource.CurrentPublication, sourcePublication))
            {
                _stateRevision++; _recomputePending = true; return;
            }
            if (_output.Length != count) { _output = new RgbColor[count]; _forceNotify = true; }
            // Notification is skipped only for a live source without a pending send, when the map
            // clusters are unchanged and the bytes match. E.g. two identical live frames commit
            // but raise no `BufferChanged`.
            output = _forceNotify || source is not LiveTelemetrySource || explicitCompletion is not null
                            || _notifiedMap is not { Clusters: var previousClusters } || !ReferenceEquals(map.Clusters, previousClusters)
                     || !MemoryMarshal.AsBytes(_output.AsSpan(0, count)).SequenceEqual(MemoryMarshal.AsBytes(_workingOutput.AsSpan(0, count)));
            if (output)
            {
                _forceNotify = false;
                _notifiedMap = map;
            }
            // The buffer and snapshot are committed and the publication number increases even when
            // no `BufferChanged` follows.
            Array.Copy(_workingOutput, _output, count);
            CurrentSnapshot = snapshot;
            _acceptedSourcePublication = sourcePublication; _acceptedStateRevision = revision;
            completionVersion = ++_publicationSequence;
        }
        // Snapshots exist only for draft frames; handlers may change state, which the next check
        // detects.
        if (snapshot is not null)
        {
            SnapshotChanged?.Invoke(this, snapshot);
        }
        // Each event is raised only while this frame is still current, because an earlier handler
        // may have changed inputs.
        if (!IsCurrentRevision(revision, source as LiveTelemetrySource, sourcePublication))
        {
            return;
        }

        if (ruleEvaluation is not null)
        {
            RulesEvaluated?.Invoke(this, new LedPreviewActivityEventArgs(ruleEvaluation, completionVersion));
        }

        if (!IsCurrentRevision(revision, source as LiveTelemetrySource, sourcePublication))
        {
            return;
        }

        if (output)
        {
            // Receives a clone, so handlers never see later in-place writes to `_output`.
            BufferChanged?.Invoke(this, new LedPreviewBufferChangedEventArgs(map, Array.AsReadOnly((RgbColor[])_workingOutput.Clone()), completionVersion));
        }

        if (!IsCurrentRevision(revision, source as LiveTelemetrySource, sourcePublication))
        {
            return;
        }

        // The send task completes only if it is still the registered one and the revision still
        // holds; it receives its own copy of the buffer.
        if (explicitCompletion is not null)
        {
            RgbColor[]? completionOutput = null;
            lock (_stateGate)
            {
                if (!_disposed && revision == _stateRevision && ReferenceEquals(_explicitCompletion, explicitCompletion))
                {
                    completionOutput = (RgbColor[])_output.Clone(); ClearExplicitLocked();
                }
            }

            if (completionOutput is not null)
            {
                explicitCompletion.TrySetResult(new(completionOutput, completionVersion));
            }
        }
    }

    /// <summary>
    /// A stale revision forces the next commit to notify. A superseded live publication bumps the
    /// revision and schedules another pass.
    /// </summary>
    private bool IsCurrentRevision(long revision, LiveTelemetrySource? source, LiveTelemetryPublication? publication)
    {
        lock (_stateGate)
        {
            if (_disposed || revision != _stateRevision)
            {
                _forceNotify = true; return false;
            }
            if (publication is not null && source is not null && !ReferenceEquals(source.CurrentPublication, publication))
            {
                _stateRevision++; _forceNotify = true; _recomputePending = true; return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Reactive updates need both a profile and a map; `Recompute` and `RecomputeForSendAsync` call
    /// `RequestRecompute` directly and skip this check.
    /// </summary>
    private void TryReactiveRecompute() { lock (_stateGate) { if (_disposed || _profile is null || _map is null) return; } RequestRecompute(); }

    /// <summary>
    /// Sets the pending flag and lets exactly one thread drain; other callers return at once, and
    /// their request is picked up by the running loop.
    /// </summary>
    private void RequestRecompute()
    {
        lock (_stateGate)
        {
            if (_disposed) return;
            _recomputePending = true;
        }

        if (Interlocked.CompareExchange(ref _draining, 1, 0) != 0)
        {
            return;
        }

        try
        {
            while (true)
            {
                LedProfile? requestedProfile;
                LedMap? requestedMap;
                LedPreviewContext? requestedContext;
                PreviewEvaluationInput? requestedInput;
                IPreviewTelemetrySource requestedSource;
                bool requestedExpressModeOnly;
                long requestedRevision;
                TaskCompletionSource<LedPreviewSendResult>? explicitCompletion;
                lock (_stateGate)
                {
                    // The flag is checked and the drain flag cleared under the same lock that
                    // setters use, so a request made just after this still starts a new drainer.
                    if (_disposed || !_recomputePending) { Volatile.Write(ref _draining, 0); return; }
                    _recomputePending = false;
                    // Precedence is send request, then one-shot `Recompute` values, then current
                    // state; the one-shot values are used only once.
                    requestedProfile = _explicitProfile ?? _pendingProfile ?? _profile;
                    requestedMap = _explicitMap ?? _pendingMap ?? _map;
                    _pendingProfile = null; _pendingMap = null;
                    requestedContext = _context;
                    requestedInput = _inputOverride;
                    requestedSource = _telemetrySource;
                    requestedExpressModeOnly = _expressModeOnly;
                    requestedRevision = _stateRevision;
                    explicitCompletion = _explicitCompletion;
                }
                // With no profile or map nothing is evaluated, and the next pass exits because the
                // pending flag is now clear.
                if (requestedProfile is not null && requestedMap is { } map)
                    RecomputeCore(requestedProfile, map, requestedContext, requestedInput, requestedSource, requestedExpressModeOnly, requestedRevision, explicitCompletion);
            }
        }
        catch (Exception ex)
        {
            // On failure the pending send task is faulted and the drain flag released, so later
            // requests can drain; the exception then propagates to this caller.
            TaskCompletionSource<LedPreviewSendResult>? failed;
            lock (_stateGate)
            {
                failed = ClearExplicitLocked();
                Volatile.Write(ref _draining, 0);
            }

            failed?.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Ignores events from a replaced source or while an input override is active. A live source
    /// invalidates work only when its input revision changed; other sources always invalidate and
    /// force a notification.
    /// </summary>
    private void OnTelemetryFrameChanged(object? sender, EventArgs e)
    {
        lock (_stateGate)
        {
            if (_disposed || !ReferenceEquals(sender, _telemetrySource) || _inputOverride is not null) return;
            if (sender is LiveTelemetrySource liveSource)
            {
                var revision = liveSource.InputRevision;
                if (revision != _observedInputRevision) { _observedInputRevision = revision; _stateRevision++; }
            }
            else { _stateRevision++; _forceNotify = true; }
        }
        TryReactiveRecompute();
    }

    /// <summary>
    /// Holds the latest diagnostics; `RecomputeCore` clears this before `Apply` and reads it into
    /// the snapshot afterwards.
    /// </summary>
    private void OnFrameDiagnosed(object? sender, LedRuleFrameDiagnostics frame) => _frameDiagnostics = frame;

}

/// <summary>
/// Time stands still: timestamps are the captured UtcTicks at a frequency of `TicksPerSecond`, so
/// elapsed time between any two timestamps is zero and `GetUtcNow` never moves.
/// </summary>
internal sealed class FrozenPreviewTimeProvider : TimeProvider
{
    private readonly DateTimeOffset _capturedAt;
    public FrozenPreviewTimeProvider(DateTimeOffset capturedAt) => _capturedAt = capturedAt;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => _capturedAt.UtcTicks;
    public override DateTimeOffset GetUtcNow() => _capturedAt;
}
