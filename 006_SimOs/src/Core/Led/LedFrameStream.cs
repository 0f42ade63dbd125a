using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Exceptions;
using System.ComponentModel;

namespace SimOs.Core.Led;

/// <summary>
/// Carries one device's LED stream from frames produced per frame tick to the frames written to
/// the device. A burst of unwritten frames collapses into the newest one ("latest frame wins"),
/// so the device sees the current colours, never the intermediate ones.
/// </summary>
/// <remarks>
/// Failed writes surface in the log rather than by escaping the drain task; no caller waits on
/// that task.
/// </remarks>
internal sealed class LedFrameStream : IDisposable
{
    /// <summary>Superseded frames reported as LED backpressure every this many frames.</summary>
    private const int BacklogWarningThreshold = 32;

    private readonly IUsbDeviceAdapter _adapter;
    private readonly ILoggerAdapter _logger;

    /// <summary>
    /// The newest pending live frame, waiting while a drain is already in flight. Required
    /// frames stay in <see cref="_required"/> so startup, shutdown, and other required writes
    /// are not collaterally discarded.
    /// </summary>
    private QueuedFrame? _live;

    /// <summary>The write being performed by the single drain task, or <see langword="null"/> when idle.</summary>
    private QueuedFrame? _active;

    /// <summary>
    /// The colours the device currently holds, for diffing against the next frame — or
    /// <see langword="null"/> when nothing is known to have reached it.
    /// </summary>
    private RgbColor[]? _deviceFrame;

    /// <summary>The lock over the queued frames and the device's known colours.</summary>
    private readonly object _sync = new();

    /// <summary>
    /// Required frames in submission order. A required frame at the back is replaced by a newer
    /// one of the same kind, while distinct startup, manual, and shutdown commands survive.
    /// </summary>
    private readonly LinkedList<QueuedFrame> _required = [];

    /// <summary>
    /// The window boundaries for the frame being drained. Grows to the largest frame seen and
    /// never shrinks, so a device allocates it at most once; only the device's own drain task
    /// uses it.
    /// </summary>
    private LedFrameWindow[] _windows = [];

    /// <summary>
    /// Frames superseded since the write last completed, and whether the backlog has been
    /// reported for the current stretch. Read and written under the lock.
    /// </summary>
    private int _supersededLiveFrames;
    private bool _backlogReported;

    public LedFrameStream(IUsbDeviceAdapter adapter, ILoggerAdapter logger)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(logger);

        _adapter = adapter;
        _logger = logger;

        // One subscription for the device's lifetime, detached only on dispose.
        _adapter.PropertyChanged += OnAdapterPropertyChanged;
    }

    public void Dispose() => _adapter.PropertyChanged -= OnAdapterPropertyChanged;

    /// <summary>True while a write for this device is in flight.</summary>
    public bool IsSending => Volatile.Read(in _active) is not null;

    /// <summary>
    /// Queues <paramref name="colors"/> as the newest live frame. A frame still waiting behind
    /// the in-flight write is replaced outright; any required <see cref="QueuedFrame.ForceFull"/>
    /// flag the superseded frame carried must survive the swap, or a frame discarded this way
    /// could fall back to an incremental diff.
    ///
    /// <paramref name="colors"/> is copied before returning, so the caller may reuse its buffer
    /// as soon as this returns.
    /// </summary>
    /// <param name="forceFull">Repaints the whole frame, for frames that arrive outside the normal per-frame cadence and so diff against nothing.</param>
    /// <returns><see langword="true"/> when the frame was queued; <see langword="false"/> while manual control owns the LEDs.</returns>
    public bool Submit(ReadOnlySpan<RgbColor> colors, bool forceFull = false)
    {
        // Checked again inside the lock: the takeover can complete between this check and the
        // frame being queued, and automatic LEDs must not overwrite manual control.
        if (_adapter.ManualLedOverrideActive)
        {
            return false;
        }

        // Copied before taking the lock so the caller's buffer is free on return and the lock is
        // not held for the copy.
        var frame = new QueuedFrame(colors.ToArray(), Completion: null, forceFull);
        (QueuedFrame? frameToDrain, int backlogFrames, int requiredFrames) = (null, 0, 0);

        lock (_sync)
        {
            if (_adapter.ManualLedOverrideActive)
            {
                return false;
            }

            // Whoever finds _active null claims it under the lock, which is what keeps one drain
            // per device.
            if (_active is null)
            {
                // Idle: this frame goes out now and nothing is left waiting behind it.
                _active = frame;
                frameToDrain = frame;
            }
            else
            {
                if (_live is not null)
                {
                    // A frame still waiting its turn is replaced. "Latest frame wins", but a
                    // full-repaint request the superseded frame carried must not be lost.
                    _supersededLiveFrames++;
                    // The count keeps rising past the threshold, but the warning fires only once
                    // until the drain goes idle.
                    if (_supersededLiveFrames >= BacklogWarningThreshold && !_backlogReported)
                    {
                        // Reported once per stretch, so a long backlog does not log repeatedly.
                        _backlogReported = true;
                        backlogFrames = _supersededLiveFrames;
                        requiredFrames = _required.Count;
                    }
                    // A record copy rather than a mutation, since the new frame may already be
                    // referenced nowhere else but is immutable by design.
                    frame = frame with { ForceFull = frame.ForceFull || _live.ForceFull };
                }

                _live = frame;
            }
        }

        // Logging happens outside the lock so the logger never runs while _sync is held.
        if (backlogFrames > 0)
        {
            _logger.LogWarning(
                "LED frame backlog on device {DeviceId}: {Superseded} live frames superseded before a write completed, {Required} required frames queued",
                _adapter.Id,
                backlogFrames,
                requiredFrames);
        }

        if (frameToDrain is not null)
        {
            // Deliberately not awaited: the drain lives on the shared thread pool so the caller
            // does not wait on device I/O; failures are logged.
            _ = DrainAsync(frameToDrain);
        }

        return true;
    }

    /// <summary>
    /// Queues <paramref name="colors"/> as an ordered commit that must reach the device even
    /// when it matches the running diff state. Required frames are stored separately from the
    /// replaceable live stream so startup, manual takeover, and shutdown commands cannot
    /// overwrite one another.
    /// </summary>
    /// <param name="colors">The rendered colours; copied before returning.</param>
    /// <param name="role">The write's ownership.</param>
    /// <param name="outputEpoch">The output generation the write belongs to, if any.</param>
    public void SendRequired(
        ReadOnlySpan<RgbColor> colors,
        LedWriteRole role = LedWriteRole.Startup,
        UsbDeviceAdapterBase.LedOutputEpoch? outputEpoch = null)
    {
        var frame = new QueuedFrame(
            colors.ToArray(),
            Completion: null,
            ForceFull: true,
            Role: role,
            OutputEpoch: outputEpoch);

        // Null means a drain is already running and will pick this frame up from _required in
        // order.
        if (EnqueueRequired(frame) is { } send)
        {
            // As Submit: the drain lives on the shared thread pool and failures are logged.
            _ = DrainAsync(send);
        }
    }

    /// <summary>
    /// Queues a required frame and completes only when the device accepts it.
    /// </summary>
    /// <param name="colors">The rendered colours; copied before returning.</param>
    /// <param name="role">The write's ownership.</param>
    public Task SendRequiredAsync(RgbColor[] colors, LedWriteRole role = LedWriteRole.Startup)
    {
        ArgumentNullException.ThrowIfNull(colors);

        // Continuations run asynchronously so an awaiting caller never resumes inline on the drain
        // task while it holds or is about to take the lock.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var frame = new QueuedFrame(
            colors.ToArray(),
            completion,
            ForceFull: true,
            Role: role);

        if (EnqueueRequired(frame) is { } send)
        {
            // As Submit: the drain lives on the shared thread pool and failures are logged.
            _ = DrainAsync(send);
        }

        // Completed by the drain once this frame's write has finished.
        return completion.Task;
    }

    private static bool AreEqual(RgbColor[] left, RgbColor[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (int index = 0; index < left.Length; index++)
        {
            if (left[index].R != right[index].R
                || left[index].G != right[index].G
                || left[index].B != right[index].B)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Frames someone awaits are never replaced, so every awaited task is completed by its own
    /// write; role and epoch must match so one owner's write never swallows another's.
    /// </summary>
    private static bool CanReplace(QueuedFrame queued, QueuedFrame newer) =>
        queued.Completion is null
            && newer.Completion is null
            && queued.Role == newer.Role
            && queued.OutputEpoch == newer.OutputEpoch;

    /// <summary>
    /// Appends a required write, coalescing it with the newest queued required frame of the
    /// exact same write kind. Distinct kinds and different output generations survive in order.
    /// </summary>
    private QueuedFrame? EnqueueRequired(QueuedFrame frame)
    {
        // A required write is a safety action, so neither branch looks at
        // ManualLedOverrideActive (a shutdown frame must still reach the device under takeover).
        lock (_sync)
        {
            // Live colours were rendered before this decision and are now stale. Drop them
            // rather than emit them after the required output they were produced before.
            _live = null;

            if (_active is null)
            {
                _active = frame;
                return frame;
            }

            // Only the tail is compared, so a same-kind frame behind a different kind is appended
            // rather than merged, keeping submission order.
            LinkedListNode<QueuedFrame>? tail = _required.Last;
            if (tail is not null && CanReplace(tail.Value, frame))
            {
                tail.Value = frame;
            }
            else
            {
                _required.AddLast(frame);
            }

            return null;
        }
    }

    /// <summary>
    /// The next required write ahead of any live frame, or the newest live frame
    /// when none is required. A live frame identical to the colours that just reached the
    /// device is dropped.
    /// </summary>
    private QueuedFrame? TakeNext(RgbColor[] rendered, bool reachedDevice)
    {
        // Required frames always go first and in order; the live frame waits until the list is
        // empty.
        LinkedListNode<QueuedFrame>? required = _required.First;
        if (required is not null)
        {
            _required.RemoveFirst();
            return required.Value;
        }

        if (_live is { } live)
        {
            _live = null;
            // Skipped only after a successful write; after a failure the same colours are retried.
            if (reachedDevice && AreEqual(live.Colors, rendered))
            {
                return null;
            }

            return live;
        }

        return null;
    }

    private void OnAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other adapter property changes leave the stream alone.
        if (e.PropertyName != nameof(IUsbDeviceAdapter.ManualLedOverrideActive))
        {
            return;
        }

        lock (_sync)
        {
            // Take-over and release both put their own required frames in place, so any stale
            // live frame must not follow them. Releasing rebaselines the diff too: the device no
            // longer holds whatever the diff state last described.
            _deviceFrame = null;

            // On release the live frame is kept; only takeover must stop automatic frames.
            if (_adapter.ManualLedOverrideActive)
            {
                _live = null;
            }
        }
    }

    /// <summary>
    /// Plans the windows for <paramref name="frame"/> against the colours the device is known to
    /// hold. The stream is drained by one task at a time, so the plan is stored on the stream
    /// and reused instead of allocating per frame.
    /// </summary>
    /// <remarks>
    /// When nothing has changed, a single commit window is planned so the write still happens.
    /// </remarks>
    private int PlanWindows(QueuedFrame frame)
    {
        RgbColor[]? previous;
        lock (_sync)
        {
            // A forced frame diffs against nothing and repaints whole; a forced frame is one
            // that arrived outside the normal per-frame cadence.
            previous = frame.ForceFull ? null : _deviceFrame;
        }

        int ledCount = frame.Colors.Length;
        int maxWindows = LedFramePlanner.MaxWindows(ledCount);
        // The buffer is only replaced while no other code reads it, because this runs on the
        // single drain task.
        if (_windows.Length < maxWindows)
        {
            _windows = new LedFrameWindow[maxWindows];
        }

        int written = previous is null
            ? LedFramePlanner.PlanFull(ledCount, _windows)
            : LedFramePlanner.Plan(previous, frame.Colors, _windows);
        // Zero windows means the colours match the device, yet the write must still go out, e.g.
        // for a required frame or an awaited completion.
        return written == 0 ? LedFramePlanner.PlanCommit(ledCount, _windows) : written;
    }

    /// <summary>
    /// Writes <paramref name="frame"/>, then keeps writing whatever arrived behind it until the
    /// queue is empty. Owns <see cref="_active"/> for its whole run; exits by clearing it, so no
    /// second drain can ever start while one is live. Failures surface in the log rather than by
    /// escaping the task, since no caller awaits it.
    /// </summary>
    private async Task DrainAsync(QueuedFrame frame)
    {
        while (true)
        {
            bool reachedDevice = false;
            try
            {
                int written = PlanWindows(frame);
                // Typed adapters also receive the output epoch; the generic sender gets only the
                // role.
                var outcome = _adapter is UsbDeviceAdapterBase typed
                    ? await typed
                        .SendQueuedLedFrameAsync(
                            frame.Colors,
                            _windows,
                            written,
                            frame.Role,
                            frame.OutputEpoch)
                        .ConfigureAwait(false)
                    : await LedMessageSender.SendLedWindowsAsync(
                            _adapter,
                            frame.Colors,
                            _windows,
                            written,
                            frame.Role)
                        .ConfigureAwait(false);

                if (outcome == LedFrameSendOutcome.Failed)
                {
                    _logger.LogError("LED frame write failed: device reported an unsuccessful write");
                    frame.Completion?.TrySetException(
                        new LedFrameWriteException("LED frame write reported failure."));
                }
                else if (outcome == LedFrameSendOutcome.Success)
                {
                    // Only a successful write counts as the colours the device now holds.
                    reachedDevice = true;
                    frame.Completion?.TrySetResult();
                }
                else
                {
                    // Any outcome other than Failed or Success still completes the awaiter, but
                    // the device colours are treated as unknown.
                    frame.Completion?.TrySetResult();
                }
            }
            catch (Exception exception)
            {
                _logger.LogError("LED frame write failed: {Message}", exception.Message);
                frame.Completion?.TrySetException(exception);
            }

            // Runs after every attempt, including a thrown write, so _active is always either
            // handed on or cleared and the stream never stalls.
            lock (_sync)
            {
                // The device now holds what was rendered, or nothing and so the diff
                // baseline has to go, which forces a full repaint next time.
                _deviceFrame = reachedDevice ? frame.Colors : null;

                // Before TakeNext: an override starting while a frame is mid-write could
                // otherwise let the live frame be promoted and write straight over manual control.
                if (_adapter.ManualLedOverrideActive)
                {
                    _live = null;
                }

                QueuedFrame? next = TakeNext(frame.Colors, reachedDevice);
                if (next is null)
                {
                    // Cleared under the same lock that Submit and EnqueueRequired use to test it,
                    // so a frame queued just before this is picked up and one queued after starts
                    // a new drain.
                    _active = null;

                    // A new stretch starts with the next superseded frame.
                    _supersededLiveFrames = 0;
                    _backlogReported = false;
                    return;
                }

                frame = next;
                _active = next;
            }
        }
    }

    // A queued frame. Role and OutputEpoch decide which queued required frames may replace
    // one another.
    private sealed record QueuedFrame(
        RgbColor[] Colors,
        TaskCompletionSource? Completion,
        bool ForceFull,
        LedWriteRole Role = LedWriteRole.Startup,
        UsbDeviceAdapterBase.LedOutputEpoch? OutputEpoch = null);
}
