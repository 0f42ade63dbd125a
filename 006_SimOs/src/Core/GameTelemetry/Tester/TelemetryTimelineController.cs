using SimOs.Models;
using System.Threading;

namespace SimOs.Core.GameTelemetry.Tester;

public sealed class TelemetryTimelineController : IAsyncDisposable
{
    public TelemetryTimelineController(IAsyncFrameAwareQueue<TelemetryData> telemetryQueue)
        : this(telemetryQueue, TimeProvider.System)
    {
    }

    private readonly IAsyncFrameAwareQueue<TelemetryData> _telemetryQueue;
    private readonly TimeProvider _timeProvider;
    private readonly List<TelemetryData> _frames = new ();

    private CancellationTokenSource? _cts;
    private int _currentIndex;
    private TimeSpan _lastElapsedTime;
    private long _liveRecordingStartTimestamp;
    private Task? _liveRecordingTask;
    private CancellationTokenSource? _liveRecordingCts;

    /// <summary>
    /// TimeProvider is injectable so live-recording elapsed times can be driven by a fake clock.
    /// </summary>
    internal TelemetryTimelineController(IAsyncFrameAwareQueue<TelemetryData> telemetryQueue, TimeProvider timeProvider)
    {
        _telemetryQueue = telemetryQueue;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// The playback-axis time of the frame currently being displayed — the live
    /// elapsed timeline while recording, otherwise the session timeline. This is
    /// what should drive a playhead so it stays true to whichever axis the
    /// scrubber is on.
    /// </summary>
    private TimeSpan CurrentFrameTime
    {
        get
        {
            lock (_frames)
                return _frames.Count == 0
                    ? TimeSpan.Zero
                    : GetFrameTime(_frames[Math.Clamp(_currentIndex, 0, _frames.Count - 1)]);
        }
    }

    /// <summary>
    /// Current playback position in the displayed timeline (live-relative when
    /// recording, session-based when editing). Exposed read-only so consumers
    /// can poll the position without subscribing to events.
    /// Returns <see cref="TimeSpan.Zero"/> when empty.
    /// </summary>
    public TimeSpan CurrentTime => CurrentFrameTime;

    /// <summary>Read-only copy of all loaded frames, independent of playback position.</summary>
    public IReadOnlyList<TelemetryData> Frames { get { lock (_frames) return _frames.ToArray(); } }

    public TimeSpan Duration { get; private set; } = TimeSpan.Zero;

    public double PlaybackRate { get; private set; } = 1.0;

    public bool IsPlaying => _cts is not null && !_cts.IsCancellationRequested;

    public bool IsLiveRecording { get; private set; }

    public event Action<TelemetryData>? FrameEmitted;

    public event Action<TimeSpan>? TimelinePositionChanged;

    public event Action<bool>? LiveRecordingChanged;

    /// <summary>Time of a frame on the active axis: elapsed time while recording, otherwise session time.</summary>
    private TimeSpan GetFrameTime(TelemetryData frame) =>
        IsLiveRecording ? frame.ElapsedTime : frame.SessionTime;

    /// <summary>
    /// Duration is taken from the last frame, so frames are expected in ascending time order on the
    /// active axis.
    /// </summary>
    public void LoadFrames(IEnumerable<TelemetryData> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // Pause any in-flight playback so it can't index a stale, newly-cleared list.
        Pause();
        _frames.Clear();
        _frames.AddRange(frames);
        // Total length on the playback axis: live-relative when recording, otherwise
        // the session timeline. The two axes have very different scales, so mixing
        // them pins the playhead to the end.
        Duration = _frames.Count > 0
            ? GetFrameTime(_frames[^1])
            : TimeSpan.Zero;
        _currentIndex = 0;
        TimelinePositionChanged?.Invoke(CurrentTime);
    }

    /// <summary>
    /// Snap a raw rate value to the nearest preset tier.
    /// </summary>
    public void SetPlaybackRate(double rate)
    {
        // Zero or a negative rate would divide the frame delay by zero or reverse it in PlayAsync.
        if (rate <= 0)
            throw new ArgumentOutOfRangeException(nameof(rate));

        // Snap to nearest preset tier: 0.25, 0.5, 1.0, 2.0 (x), or keep any value from 3 up.
        // This prevents accumulated floating-point drift.
        var snapped = rate switch
        {
            < 0.3 => 0.25d,
            < 0.75 => 0.5d,
            < 1.5 => 1.0d,
            < 3.0 => 2.0d,
            _ => rate
        };
        // For example, 0.6 snaps to 0.5, 1.2 snaps to 1.0 and 4 stays at 4.
        PlaybackRate = snapped;
    }

    public void Seek(TimeSpan timestamp)
    {
        if (_frames.Count == 0)
            return;

        // Picks the first frame at or after the timestamp. A time past the end selects the last
        // frame instead of -1.
        lock (_frames)
        {
            _currentIndex = _frames.FindIndex(f => GetFrameTime(f) >= timestamp);
            if (_currentIndex < 0)
                _currentIndex = _frames.Count - 1;
        }

        TimelinePositionChanged?.Invoke(CurrentTime);
    }

    public async Task StepForwardAsync()
    {
        if (_frames.Count == 0)
            return;

        _currentIndex = Math.Min(_currentIndex + 1, _frames.Count - 1);
        TelemetryData frame;
        lock (_frames)
            frame = _frames[_currentIndex];
        FrameEmitted?.Invoke(frame);
        TimelinePositionChanged?.Invoke(GetFrameTime(frame));
        await Task.CompletedTask;
    }

    public async Task StepBackAsync()
    {
        if (_frames.Count == 0)
            return;

        _currentIndex = Math.Max(_currentIndex - 1, 0);
        TelemetryData frame;
        lock (_frames)
            frame = _frames[_currentIndex];
        FrameEmitted?.Invoke(frame);
        TimelinePositionChanged?.Invoke(GetFrameTime(frame));
        await Task.CompletedTask;
    }

    public async Task PlayAsync(CancellationToken token = default)
    {
        if (_frames.Count == 0 || IsPlaying)
            return;

        // Linking means both Pause() and the caller's token stop the loop. IsPlaying reads this
        // source.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var ct = _cts.Token;

        while (_currentIndex < _frames.Count - 1 && !ct.IsCancellationRequested)
        {
            TelemetryData frame, nextFrame;
            lock (_frames)
            {
                frame = _frames[_currentIndex];
                nextFrame = _frames[_currentIndex + 1];
            }

            // Each frame is shown before waiting its gap, so the final frame is sent only after
            // the loop, below.
            _telemetryQueue.AddOrUpdate(frame);
            TimelinePositionChanged?.Invoke(GetFrameTime(frame));

            var delta = GetFrameTime(nextFrame) - GetFrameTime(frame);
            // Out-of-order timestamps fall back to a 60 Hz gap so Task.Delay never receives a
            // negative delay.
            if (delta < TimeSpan.Zero)
                delta = TimeSpan.FromSeconds(1.0 / 60.0);

            // For example, a 16.7 ms gap at 2x becomes about 8.3 ms.
            var adjustedDelta = TimeSpan.FromTicks((long)(delta.Ticks / PlaybackRate));
            try
            {
                await Task.Delay(adjustedDelta, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;
            }

            _currentIndex++;
        }

        // Only sent when playback ran to the end uncancelled. A pause leaves the current frame
        // unsent.
        if (_currentIndex == _frames.Count - 1 && !ct.IsCancellationRequested)
        {
            TelemetryData lastFrame;
            lock (_frames)
                lastFrame = _frames[_currentIndex];
            _telemetryQueue.AddOrUpdate(lastFrame);
            TimelinePositionChanged?.Invoke(GetFrameTime(lastFrame));
        }

        // Marks this playback as finished so IsPlaying clears and a later PlayAsync can start.
        if (_cts is not null && _cts.Token == ct)
            _cts.Cancel();
    }

    public void Pause()
    {
        _cts?.Cancel();
    }

    /// <summary>Stop playback and return to the beginning of the timeline.</summary>
    public void Rewind()
    {
        Pause();
        _currentIndex = 0;
        TimelinePositionChanged?.Invoke(CurrentTime);
    }

    public void StartLiveRecording()
    {
        if (IsLiveRecording)
            return;

        Pause();
        IsLiveRecording = true;
        LiveRecordingChanged?.Invoke(true);
        _liveRecordingStartTimestamp = _timeProvider.GetTimestamp();
        _lastElapsedTime = TimeSpan.Zero;
        // Playback is stopped above. Recording has its own source, so Pause() leaves recording
        // running.
        var cts = new CancellationTokenSource();
        _liveRecordingCts = cts;
        _liveRecordingTask = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var data = await _telemetryQueue.DequeueAsync(cts.Token).ConfigureAwait(false);
                    if (data is null || data.IsNull)
                        continue;

                    // The elapsed time is measured from StartLiveRecording, so recorded frames
                    // share an axis that starts at zero.
                    var currentTime = _timeProvider.GetElapsedTime(_liveRecordingStartTimestamp);
                    data.ElapsedTime = currentTime;
                    data.ElapsedTimeDelta = currentTime - _lastElapsedTime;
                    _lastElapsedTime = currentTime;

                    // Seek, playback, stepping and Frames take the same lock, so none reads a
                    // half-done append.
                    lock (_frames)
                    {
                        _frames.Add(data);
                        Duration = currentTime;
                    }

                    FrameEmitted?.Invoke(data);
                    TimelinePositionChanged?.Invoke(data.ElapsedTime);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        Pause();
        StopLiveRecording();
        _cts?.Dispose();
        _liveRecordingCts?.Dispose();

        await Task.CompletedTask;
    }

    public void StopLiveRecording()
    {
        if (!IsLiveRecording)
            return;

        IsLiveRecording = false;
        // Cancelling ends the pending DequeueAsync with OperationCanceledException, which breaks
        // the recording loop.
        _liveRecordingCts?.Cancel();
        _liveRecordingTask = null;
        LiveRecordingChanged?.Invoke(false);
    }
}
