using CommunityToolkit.Mvvm.ComponentModel;
using SimOs;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core;
using SimOs.Core.Dashboard.Data;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Events;

namespace SimOs.Core.GameTelemetry.Playback;

/// <summary>
/// Core playback engine for loading and replaying recorded telemetry data.
/// Designed to be UI-agnostic for testing and reuse.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, false, null, null)]
public partial class PlaybackEngine : ObservableObject, IAsyncDisposable
{
    private readonly IAsyncFrameAwareQueue<TelemetryData> _telemetryQueue;
    private readonly TimeProvider _timeProvider;

    private CancellationTokenSource? _cts;
    private int _currentFrameIndex;

    /// <summary>
    /// Identifies the play the background task belongs to, so a stale task cannot alter the
    /// state of a play that started after it.
    /// </summary>
    private int _playSequence;

    /// <summary>
    /// The recording being played back, when it is held on disk rather than in memory.
    /// </summary>
    private RecordingSpool? _spool;

    /// <summary>
    /// Frames being played back, when the recording is held in memory.
    /// </summary>
    private IReadOnlyList<TelemetryData>? _frames;

    private bool _isLiveMode;
    private bool _isSeeking;
    private TelemetryDispatcher? _liveDispatcher;
    private Task? _playbackTask;

    /// <summary>
    /// Scales recorded time by wall-clock time. 1.0 plays at the recorded rate; 2.0 plays twice as fast.
    /// </summary>
    private double _playbackRate = 1.0;

    [ObservableProperty]
    public partial PlaybackState CurrentState { get; private set; } = PlaybackState.Stopped;

    [ObservableProperty]
    public partial TimeSpan CurrentPosition { get; private set; } = TimeSpan.Zero;

    [ObservableProperty]
    public partial double PlaybackPositionSeconds { get; set; }

    /// <summary>
    /// Gets the total duration of the telemetry data.
    /// </summary>
    [ObservableProperty]
    public partial TimeSpan Duration { get; private set; } = TimeSpan.Zero;

    /// <summary>
    /// Initializes a new instance of the <see cref="PlaybackEngine"/> class.
    /// </summary>
    public PlaybackEngine(IAsyncFrameAwareQueue<TelemetryData> telemetryQueue, TimeProvider? timeProvider = null)
    {
        _telemetryQueue = telemetryQueue;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event EventHandler<PlaybackStateChangedEventArgs>? PlaybackStateChanged;

    public event EventHandler<TelemetryFrameEventArgs>? FrameEmitted;

    public event EventHandler? PlaybackCompleted;

    /// <summary>
    /// Sets the live dispatcher to source telemetry from.
    /// </summary>
    public void SetLiveDispatcher(TelemetryDispatcher dispatcher)
    {
        if(_liveDispatcher != null)
        {
            _liveDispatcher.FrameEmitted -= OnLiveFrameEmitted;
        }

        _liveDispatcher = dispatcher;
        _liveDispatcher.FrameEmitted += OnLiveFrameEmitted;
    }

    /// <summary>
    /// Sets whether the engine is in live telemetry mode.
    /// </summary>
    public void SetLiveMode(bool isLive)
    {
        _isLiveMode = isLive;
        if(_isLiveMode)
        {
            Stop();
        }
    }

    /// <summary>
    /// Handles live frames by updating UI and forwarding.
    /// </summary>
    private void OnLiveFrameEmitted(TelemetryData? frame, PropertyBag bag, PropertyRegistry registry)
    {
        if(_isLiveMode && frame is not null && !frame.IsNull)
        {
            Duration = frame.ElapsedTime;
            CurrentPosition = frame.ElapsedTime;
            FrameEmitted?.Invoke(this, new TelemetryFrameEventArgs(frame));
        }
    }

    /// <summary>
    /// Starts playback from the current position.
    /// </summary>
    public void Play()
    {
        // Nothing to play without a recording of either kind.
        if (_spool is null && (_frames is null || _frames.Count == 0))
        {
            return;
        }

        if(CurrentState == PlaybackState.Playing)
        {
            return;
        }

        SetState(PlaybackState.Playing);

        // Bumping the sequence before the task starts makes any loop still running from an earlier
        // play see a mismatch and stop touching state.
        var sequence = Interlocked.Increment(ref _playSequence);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var spool = _spool;
        // An in-memory recording uses the absolute-clock loop; a spool uses the segment loop,
        // which waits from gap to gap.
        _playbackTask = spool is null
            ? Task.Run(async () => await PlaybackLoop(token))
            : Task.Run(async () => await SegmentPlaybackLoop(spool, sequence, token));
    }

    /// <summary>
    /// Loads a recording that lives on disk.
    /// </summary>
    /// <param name="spool">
    /// Recording to play back; it is read in place rather than copied.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="spool"/> is <see langword="null"/>.
    /// </exception>
    public void LoadRecording(RecordingSpool spool)
    {
        ArgumentNullException.ThrowIfNull(spool);

        _spool = spool;
        _frames = null;
        Duration = spool.Duration;
        CurrentPosition = TimeSpan.Zero;
        _currentFrameIndex = 0;
    }

    /// <summary>
    /// Loads test or debug frames into the engine, skipping the recording pipeline.
    /// The engine still applies playback timing, so tests can exercise both.
    /// </summary>
    public void LoadFrames(IReadOnlyList<TelemetryData> frames)
    {
        _spool = null;
        _frames = frames;
        Duration = frames.Count > 0 ? frames[^1].ElapsedTime : TimeSpan.Zero;
        CurrentPosition = TimeSpan.Zero;
        _currentFrameIndex = 0;
    }

    /// <summary>
    /// Sets the playback speed. Recorded time is divided by the rate as it is played back.
    /// </summary>
    public void SetPlaybackRate(double rate)
    {
        // Zero, negative and NaN rates all fall back to 1.0, so the scaled waits never divide by
        // zero or go negative.
        _playbackRate = rate > 0 ? rate : 1.0;
    }

    /// <summary>
    /// Pauses playback.
    /// </summary>
    public void Pause()
    {
        if(CurrentState != PlaybackState.Playing)
        {
            return;
        }

        // Pause keeps the frame index and position, so the next Play resumes where this one left
        // off.
        _cts?.Cancel();
        SetState(PlaybackState.Paused);
    }

    /// <summary>
    /// Stops playback.
    /// </summary>
    public void Stop()
    {
        // Stop cancels even when nothing is playing, which is why SetLiveMode can call it
        // unconditionally.
        _cts?.Cancel();
        _currentFrameIndex = 0;
        CurrentPosition = TimeSpan.Zero;
        SetState(PlaybackState.Stopped);
    }

    /// <summary>
    /// Seeks to the specified position and updates the queue.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        if (_spool is not null)
        {
            // Position within the spool is read out during playback; reloading per frame
            // would pay a disk read for every scrub tick.
            CurrentPosition = position < TimeSpan.Zero
                ? TimeSpan.Zero
                : position > Duration ? Duration : position;
            return;
        }

        if(_frames == null || _frames.Count == 0)
        {
            return;
        }

        // find frame at or after position
        int index = _frames.Count - 1;
        for(int i = 0; i < _frames.Count; i++)
        {
            if(_frames[i].ElapsedTime >= position)
            {
                index = i;
                break;
            }
        }

        _currentFrameIndex = index;
        CurrentPosition = _frames[index].ElapsedTime;
        // The chosen frame goes out at once so a scrub shows the new spot while paused.
        EnqueueFrameAsync(_frames[index]);
    }

    /// <summary>
    /// Updates playback state.
    /// </summary>
    protected void SetState(PlaybackState state)
    {
        // Repeated transitions are dropped so listeners see each state change once.
        if(CurrentState == state)
        {
            return;
        }

        CurrentState = state;
        PlaybackStateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(state));
    }

    /// <summary>
    /// Queues a telemetry frame and signals UI update.
    /// </summary>
    public Task EnqueueFrameAsync(TelemetryData frame)
    {
        _telemetryQueue.AddOrUpdate(frame);
        FrameEmitted?.Invoke(this, new TelemetryFrameEventArgs(frame));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads a segment and resolves to nothing once <paramref name="segment"/> is past the end,
    /// which lets the playback loop keep one read in flight without special-casing the last one.
    /// </summary>
    private static Task<IReadOnlyList<TelemetryData>> ReadAheadAsync(RecordingSpool spool, int segment, CancellationToken token)
    {
        return segment >= spool.SegmentCount
            ? Task.FromResult((IReadOnlyList<TelemetryData>)Array.Empty<TelemetryData>())
            : spool.LoadSegmentAsync(segment, token);
    }

    /// <summary>
    /// The first frame in <paramref name="frames"/> at or after <paramref name="position"/>, or
    /// <c>frames.Count</c> when every frame is earlier than it.
    /// </summary>
    private static int IndexAtOrAfter(IReadOnlyList<TelemetryData> frames, TimeSpan position)
    {
        for (int i = 0; i < frames.Count; i++)
        {
            if (frames[i].ElapsedTime >= position)
            {
                return i;
            }
        }

        return frames.Count;
    }

    /// <summary>
    /// Plays a recording that lives on disk, one segment at a time.
    /// </summary>
    /// <remarks>
    /// Only the segments actually played are read, and the next one is read while the current
    /// one is played, so only a segment or two of frames is held in memory at once.
    /// </remarks>
    private async Task SegmentPlaybackLoop(RecordingSpool spool, int sequence, CancellationToken token)
    {
        // Only the segment holding the current position is read before the first frame, and the
        // next one starts loading at once.
        var segment = spool.SegmentIndexFor(CurrentPosition);
        var frames = await spool.LoadSegmentAsync(segment, token);
        var ahead = ReadAheadAsync(spool, segment + 1, token);
        var index = IndexAtOrAfter(frames, CurrentPosition);
        var reachedTheEnd = false;
        var lastPosition = CurrentPosition;

        // The sequence check stops this loop once a later Play has begun, even though its token
        // was never cancelled.
        while (!token.IsCancellationRequested && Volatile.Read(ref _playSequence) == sequence)
        {
            // A seek moves the position away from the last frame played, so playback continues
            // from the segment holding the new position.
            var position = CurrentPosition;
            if (position != lastPosition)
            {
                segment = spool.SegmentIndexFor(position);
                frames = await spool.LoadSegmentAsync(segment, token);
                ahead = ReadAheadAsync(spool, segment + 1, token);
                index = IndexAtOrAfter(frames, position);
                lastPosition = position;
            }

            if (index >= frames.Count)
            {
                // A segment that ends past the current position on the last segment means playback
                // finished, unlike a cancellation.
                if (segment + 1 >= spool.SegmentCount)
                {
                    reachedTheEnd = true;
                    break;
                }

                segment++;
                // The read-ahead started for this segment is awaited, and the following read
                // begins right away so one read is always in flight.
                frames = await ahead;
                ahead = ReadAheadAsync(spool, segment + 1, token);
                index = 0;
                continue;
            }

            var frame = frames[index];
            await EnqueueFrameAsync(frame);
            CurrentPosition = frame.ElapsedTime;
            lastPosition = frame.ElapsedTime;

            // Waits here are gap to gap, so the time spent reading and enqueuing adds up across
            // frames, unlike the in-memory loop.
            var wait = await NextFrameWaitAsync(frames, index, ahead);
            if (wait > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(wait, _timeProvider, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a wait exits without any state change; Pause or Stop has
                    // already set the state.
                    return;
                }
            }

            index++;
        }

        // Completion is only reported by the loop of the current play, and only when the last
        // frame was really reached.
        if (!reachedTheEnd || Volatile.Read(ref _playSequence) != sequence)
        {
            return;
        }

        SetState(PlaybackState.Stopped);
        PlaybackCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// How long to wait before the frame after <paramref name="index"/> is due, reading the next
    /// segment's first frame when <paramref name="index"/> is the last one in the loaded segment.
    /// </summary>
    private async Task<TimeSpan> NextFrameWaitAsync(
        IReadOnlyList<TelemetryData> frames,
        int index,
        Task<IReadOnlyList<TelemetryData>> ahead)
    {
        var current = frames[index].ElapsedTime;
        if (index + 1 < frames.Count)
        {
            return ScaleToRate(frames[index + 1].ElapsedTime - current);
        }

        var next = await ahead;
        // After the last segment the read-ahead yields nothing, so the final frame has no wait.
        return next.Count == 0 ? TimeSpan.Zero : ScaleToRate(next[0].ElapsedTime - current);
    }

    /// <summary>
    /// Recorded time elapses faster by the playback rate, so the wait before the next frame
    /// shrinks by the same factor.
    /// </summary>
    private TimeSpan ScaleToRate(TimeSpan gap)
    {
        return gap <= TimeSpan.Zero
            ? TimeSpan.Zero
            : TimeSpan.FromTicks((long)(gap.Ticks / _playbackRate));
    }

    /// <summary>
    /// Main playback loop: enqueues frames at their original timestamps.
    /// </summary>
    private async Task PlaybackLoop(CancellationToken token)
    {
        // Frames are not delayed by their gap from the previous one: each is due at an
        // absolute time measured from playback start, so read and enqueue time are not
        // added on top of every gap.
        var anchoredRate = _playbackRate;
        var startTimestamp = _timeProvider.GetTimestamp();
        // Playback resumes from the frame at the current index, so the clock counts from that
        // frame's time and not from zero.
        var startPosition = _frames is { Count: > 0 } && _currentFrameIndex < _frames.Count
            ? _frames[_currentFrameIndex].ElapsedTime
            : TimeSpan.Zero;
        var playingIndex = _currentFrameIndex;
        while (_frames != null && _currentFrameIndex < _frames.Count && !token.IsCancellationRequested)
        {
            // A seek moves the index away from the frame this loop expected, so the clock
            // restarts from the frame it chose.
            if (_currentFrameIndex != playingIndex)
            {
                playingIndex = _currentFrameIndex;
                startTimestamp = _timeProvider.GetTimestamp();
                startPosition = _frames[playingIndex].ElapsedTime;
            }

            var frame = _frames[playingIndex];

            // Fire a frame
            EnqueueFrameAsync(frame);

            CurrentPosition = frame.ElapsedTime;

            // A speed change restarts the clock at the current position, so the new rate
            // takes effect from the same point instead of compressing a gap already waited.
            if (anchoredRate != _playbackRate)
            {
                anchoredRate = _playbackRate;
                startTimestamp = _timeProvider.GetTimestamp();
                startPosition = frame.ElapsedTime;
            }

            // The frame is due at its recorded time divided by the rate; only the remainder
            // of that is waited out.
            if (_currentFrameIndex + 1 < _frames.Count)
            {
                var dueAt = TimeSpan.FromTicks((long)((_frames[_currentFrameIndex + 1].ElapsedTime - startPosition).Ticks / anchoredRate));
                // Time already spent is subtracted, so at rate 2.0 a frame recorded 4 s after the
                // start is due 2 s in, however long earlier frames took.
                var delay = dueAt - _timeProvider.GetElapsedTime(startTimestamp);
                if (delay > TimeSpan.Zero)
                {
                    try
                    {
                        // Round up so the frame is never enqueued before its timestamp.
                        await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(delay.TotalMilliseconds)), _timeProvider, token);
                    }
                    catch
                    {
                        // Any failure of the wait, cancellation included, ends the loop.
                        break;
                    }
                }
            }

            // A seek during the wait has already placed the index, so it is only advanced when
            // it still points at the frame just played.
            Interlocked.CompareExchange(ref _currentFrameIndex, playingIndex + 1, playingIndex);
            playingIndex++;
        }

        // Pause and Stop cancel this loop and set the state themselves, so only a loop that
        // was not cancelled marks playback stopped.
        if (!token.IsCancellationRequested)
        {
            SetState(PlaybackState.Stopped);
        }
    }

    /// <summary>
    /// Called whenever the value of the <see cref="CurrentPosition"/> property changes.
    /// </summary>
    /// <param name="value">The value of the <see cref="CurrentPosition"/> property after the change.</param>
    partial void OnCurrentPositionChanged(TimeSpan value)
    {
        // While a seek is driving the position, the seconds property is not written back, so the
        // two properties cannot call each other in a loop.
        if (!_isSeeking)
        {
            // The 1 ms tolerance drops updates that differ only by rounding between TimeSpan and
            // seconds.
            if (Math.Abs(PlaybackPositionSeconds - value.TotalSeconds) > 0.001)
            {
                PlaybackPositionSeconds = value.TotalSeconds;
            }
        }
    }

    /// <summary>
    /// Called whenever the value of the <see cref="PlaybackPositionSeconds"/> property changes.
    /// </summary>
    /// <param name="value">The value of the <see cref="PlaybackPositionSeconds"/> property after the change.</param>
    partial void OnPlaybackPositionSecondsChanged(double value)
    {
        // Only a change of more than 1 ms from the current position counts as a user seek, so
        // echoes of playback updates do not seek.
        if(Math.Abs(CurrentPosition.TotalSeconds - value) > 0.001)
        {
            _isSeeking = true;
            Seek(TimeSpan.FromSeconds(value));
            _isSeeking = false;
        }
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if(_cts is not null)
        {
            await _cts.CancelAsync();
        }

        if(_playbackTask is not null)
        {
            try
            {
                // Waiting for the loop to finish means no frame is enqueued after disposal
                // returns.
                await _playbackTask;
            }
            catch(OperationCanceledException)
            {
                // intentional
            }

            _playbackTask = null;
        }

        _cts?.Dispose();
        _cts = null;
    }
}
