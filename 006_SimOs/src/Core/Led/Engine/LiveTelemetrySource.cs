/*
 * Keeps the latest telemetry frame as an immutable publication and raises FrameChanged at most
 * about 30 times per second. Each dispatcher frame is snapshotted and swapped in atomically with a
 * rising revision, then triggers an emit attempt. An optional animation timer also triggers emits
 * so effects keep moving without new frames. Readers get a copy of the publication's input stamped
 * with the time elapsed since construction, which is marked Stale once the packet is over 2
 * seconds old. Dispose stops the timer and unsubscribes from the dispatcher.
 */
using SimOs.Core.Dashboard.Data;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Effects;
using SimOs.Models;

namespace SimOs.Core.Led.Engine;

/// <summary>
/// Raises <see cref="FrameChanged"/> at the LED preview's ~30Hz cadence, both for
/// incoming telemetry frames and for animation ticks while animation is enabled.
/// </summary>
public sealed class LiveTelemetrySource : IPreviewEvaluationSource, IPreviewTelemetrySource, IDisposable
{
    /// <summary>
    /// 1000 / 30 gives about 33.3 ms between emits.
    /// </summary>
    private static readonly TimeSpan ThrottleInterval = TimeSpan.FromMilliseconds(1000.0 / 30.0);
    private static readonly PropertyRegistry EmptyRegistry = PropertyRegistry.Build(Array.Empty<SimOs.Core.Dashboard.Data.PropertyMetadata>());

    private readonly TelemetryDispatcher _dispatcher;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Origin for EffectTime, so animation phase counts from construction rather than from any one
    /// frame.
    /// </summary>
    private readonly long _phaseOriginTimestamp;
    private long _lastEmitTimestamp;
    /// <summary>
    /// Set to 1 while an emit runs, so overlapping emit calls are dropped rather than queued.
    /// </summary>
    private int _emitting;
    private System.Threading.ITimer? _animationTimer;
    private bool _disposed;
    /// <summary>
    /// The initial revision is 0 and ReceivedAt is null, so readers get empty, Unavailable input
    /// until the first frame arrives.
    /// </summary>
    private LiveTelemetryPublication _publication = new(
        new PreviewEvaluationInput(new TelemetryData { IsNull = true }, EmptyRegistry.CreateBag(), EmptyRegistry, null, LedPreviewInputState.Unavailable),
        0,
        0);

    public LiveTelemetrySource(TelemetryDispatcher dispatcher, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _phaseOriginTimestamp = _timeProvider.GetTimestamp();
        // Backdated by two intervals (about 66.7 ms), so the first emit after construction is not
        // throttled.
        _lastEmitTimestamp = _timeProvider.GetTimestamp() - (long)(ThrottleInterval.TotalSeconds * _timeProvider.TimestampFrequency * 2);
        _dispatcher.FrameEmitted += OnDispatcherFrameEmitted;
    }

    public TelemetryData Current => Volatile.Read(ref _publication).Input.Telemetry.Snapshot();
    public long InputRevision => Volatile.Read(ref _publication).Revision;

    internal LiveTelemetryPublication CurrentPublication => Volatile.Read(ref _publication);

    /// <summary>
    /// Captures the current publication together with its uncopied input, for
    /// callers that consume the input immediately.
    /// </summary>
    internal (PreviewEvaluationInput Input, LiveTelemetryPublication Publication) Capture()
    {
        var publication = CurrentPublication;
        // The input is not snapshotted here, so it shares the publication's objects and must not
        // be held or changed.
        return (CreateInput(publication, copy: false), publication);
    }

    public PreviewEvaluationInput CurrentInput
    {
        get
        {
            var publication = CurrentPublication;
            return CreateInput(publication);
        }
    }

    public bool AnimationEnabled
    {
        get => _animationTimer != null;
        set
        {
            // Enabling again replaces the running timer. Its first tick comes one interval after
            // the set.
            _animationTimer?.Dispose();
            _animationTimer = value
                ? _timeProvider.CreateTimer(OnAnimationTick, null, ThrottleInterval, ThrottleInterval)
                : null;
        }
    }

    public event EventHandler? FrameChanged;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _animationTimer?.Dispose();
        _animationTimer = null;
        _dispatcher.FrameEmitted -= OnDispatcherFrameEmitted;
    }

    private void OnDispatcherFrameEmitted(TelemetryData frame, PropertyBag bag, PropertyRegistry registry)
    {
        // The frame is snapshotted because the dispatcher passes its own objects.
        var snapshot = frame.Snapshot();
        // With no subscriber the property bag is not snapshotted, and the input is marked
        // Unavailable instead of Available.
        var publishConditionBag = FrameChanged is not null;
        var conditionBag = publishConditionBag ? bag.Snapshot() : null;
        var timestamp = _timeProvider.GetTimestamp();
        var input = new PreviewEvaluationInput(
            snapshot,
            conditionBag,
            registry,
            _timeProvider.GetUtcNow(),
            snapshot.IsNull || !publishConditionBag ? LedPreviewInputState.Unavailable : LedPreviewInputState.Available);
        // The compare-and-swap loop retries if another frame was published between the read and
        // the swap, so every frame gets a distinct revision.
        LiveTelemetryPublication current, updated;
        do
        {
            current = CurrentPublication;
            updated = new LiveTelemetryPublication(input, timestamp, current.Revision + 1);
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(ref _publication, updated, current), current));
        TryEmit();
    }

    private void OnAnimationTick(object? state) => TryEmit();

    private PreviewEvaluationInput CreateInput(
        LiveTelemetryPublication publication,
        bool copy = true)
    {
        var input = publication.Input;
        var effectTime = _timeProvider.GetElapsedTime(_phaseOriginTimestamp);
        // Dispatcher frames always set ReceivedAt, so only the initial publication reaches this
        // branch. It gets a fresh empty bag each time.
        if (input.ReceivedAt is null)
        {
            var empty = new PreviewEvaluationInput(
                new TelemetryData { IsNull = true },
                EmptyRegistry.CreateBag(),
                EmptyRegistry,
                null,
                LedPreviewInputState.Unavailable,
                effectTime);
            return empty;
        }

        // Only available input can go stale; it turns Stale once its packet is more than 2 seconds old
        // at read time.
        if (input.State != LedPreviewInputState.Available
            || _timeProvider.GetElapsedTime(publication.PacketTimestamp) <= TimeSpan.FromSeconds(2))
        {
            var output = input with { EffectTime = effectTime };
            return copy ? output.Snapshot() : output;
        }

        var stale = input with
        {
            State = LedPreviewInputState.Stale,
            EffectTime = effectTime,
        };
        return copy ? stale.Snapshot() : stale;
    }

    private void TryEmit()
    {
        if (_disposed || FrameChanged is null) return;
        if (Interlocked.Exchange(ref _emitting, 1) != 0) return;
        try
        {
            var now = _timeProvider.GetTimestamp();
            // A call within the interval is dropped, not deferred. The stored publication is
            // already current, so the next frame or animation tick delivers it.
            if (_timeProvider.GetElapsedTime(_lastEmitTimestamp, now) < ThrottleInterval) return;
            // The timestamp is updated before invoking, so the interval counts from the start of
            // each emit.
            _lastEmitTimestamp = now;
            FrameChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // The flag is released even if a handler throws.
            Volatile.Write(ref _emitting, 0);
        }
    }
}

/// <summary>An immutable preview input stamped with its packet timestamp and revision.</summary>
internal sealed record LiveTelemetryPublication(
    PreviewEvaluationInput Input,
    long PacketTimestamp,
    long Revision);
