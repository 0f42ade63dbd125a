/*
 * Renders one dashboard picture out of process by opening a worker slot, sending it the layout,
 * publishing a single frame request, and turning the first returned frame into a frozen Bgra32
 * bitmap. RenderAsync returns null at once when there is no host or isolation is off. Otherwise it
 * serializes callers through a one-permit semaphore, so only one slot is open at a time.
 * RenderPixelsAsync waits on a single completion source that is settled by whichever comes first:
 * a frame, the three-second deadline, cancellation, the host stopping, or the layout being
 * rejected. It then unhooks everything and disposes the slot.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Diagnostics;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;
using SimOs.Models;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Renders a single dashboard picture in the render worker through a worker frame slot. Returns null when the worker
/// is unavailable, isolation is turned off, or no frame arrives in time.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IWorkerSnapshotRenderer))]
public sealed class WorkerSnapshotRenderer : IWorkerSnapshotRenderer, IDisposable
{
    /// <summary>
    /// The deadline is measured on the injected TimeProvider, so substituting a test clock also
    /// controls the timeout.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(3);
    private readonly ILoggerAdapter<WorkerSnapshotRenderer> _logger;
    private readonly IRenderWorkerHost? _host;
    private readonly Func<bool> _isIsolationEnabled;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _serial = new(1, 1);

    /// <summary>As the container builds it: isolation follows the app's setting, which is on unless turned off.</summary>
    public WorkerSnapshotRenderer(
        ILoggerAdapter<WorkerSnapshotRenderer> logger,
        IRenderWorkerHost? host = null,
        ApplicationCore? applicationCore = null)
        : this(logger, host, () => applicationCore?.AppConfiguration?.IsolateDashboardRendering != false, TimeProvider.System)
    {
    }

    /// <summary>
    /// The isolation predicate is evaluated on every call, not once at construction.
    /// </summary>
    internal WorkerSnapshotRenderer(
        ILoggerAdapter<WorkerSnapshotRenderer> logger,
        IRenderWorkerHost? host,
        Func<bool> isIsolationEnabled,
        TimeProvider timeProvider)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _host = host;
        _isIsolationEnabled = isIsolationEnabled ?? throw new ArgumentNullException(nameof(isIsolationEnabled));
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public async Task<BitmapSource?> RenderAsync(DashboardLayout layout, int width, int height, TelemetryData telemetry, IDashboardImageSource images, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(telemetry);
        IRenderWorkerHost? host = _host;
        // Because the setting is read per call, turning isolation off takes effect from the next
        // picture.
        if (host is null || !_isIsolationEnabled())
        {
            return null;
        }
        // The wait sits outside the try, so cancellation while queued throws without releasing a
        // permit it never took.
        await _serial.WaitAsync(cancellationToken);
        try
        {
            byte[]? pixels = await RenderPixelsAsync(host, layout, width, height, telemetry, images, cancellationToken);
            if (pixels is null)
            {
                return null;
            }
            // The stride is four bytes per pixel. For example, 800×480 gives a stride of 3200 and
            // needs 1,536,000 bytes. Freeze makes the bitmap usable from other threads.
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            _serial.Release();
        }
    }

    public void Dispose()
        => _serial.Dispose();

    private static bool HasStopped(RenderWorkerState state)
        => state is RenderWorkerState.Unavailable or RenderWorkerState.GaveUp;

    /// <summary>One slot, one picture. Once opened, the slot is closed on every exit, success or not.</summary>
    private async Task<byte[]?> RenderPixelsAsync(IRenderWorkerHost host, DashboardLayout layout, int width, int height, TelemetryData telemetry, IDashboardImageSource? images, CancellationToken cancellationToken)
    {
        if (HasStopped(host.State))
        {
            return null;
        }
        IRenderWorkerSlot slot;
        try
        {
            // Any failure to open a slot is logged and mapped to null, so the caller gets no
            // picture rather than an exception.
            slot = host.OpenSlot(width, height, SharedFramePixelFormat.Bgra32);
        }
        catch (Exception exception)
        {
            _logger.LogError("The render worker could not open a slot for a dashboard picture: {0}", exception.Message);
            return null;
        }
        // Continuations run asynchronously, so the thread raising a frame or event does not go on
        // to run the awaiting caller inline.
        TaskCompletionSource<byte[]?> outcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The initial liveness call and a LivenessChanged event can arrive together, and this gate
        // keeps their Publish calls from overlapping.
        Lock publishGate = new();
        FrameRequest request = new()
        {
            HostUtcTicks = _time.GetUtcNow().UtcTicks,
            HostTimestamp = System.Diagnostics.Stopwatch.GetTimestamp(),
            Telemetry = telemetry
        };
        using CancellationTokenSource deadline = new(Limit, _time);
        using CancellationTokenRegistration deadlineRegistration = deadline.Token.Register(() => outcome.TrySetResult(null));
        using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() => outcome.TrySetCanceled(cancellationToken));
        // The pixels are copied into an array that belongs to this call before the slot is
        // disposed. The first frame wins, and later ones are ignored by TrySetResult.
        slot.SetFrameHandler(frame => outcome.TrySetResult(frame.Pixels.ToArray()));
        // Handlers are attached before SetLayout, so no transition after that point is missed.
        host.StateChanged += OnStateChanged;
        slot.LivenessChanged += OnLivenessChanged;
        try
        {
            slot.SetLayout(layout, images);
            // The current liveness and host state are replayed after subscribing. This covers a
            // slot that is already live and a host that stopped before the handlers were attached.
            OnLivenessChanged(slot.IsLive);
            OnStateChanged(host.State);
            return await outcome.Task;
        }
        finally
        {
            // Unhooking and disposing run on every exit, including a timeout and cancellation.
            slot.LivenessChanged -= OnLivenessChanged;
            host.StateChanged -= OnStateChanged;
            slot.SetFrameHandler(null);
            slot.Dispose();
        }

        void OnStateChanged(RenderWorkerState state)
        {
            if (HasStopped(state))
            {
                outcome.TrySetResult(null);
            }
        }

        void OnLivenessChanged(bool live)
        {
            // A rejected layout ends the wait with null whether or not the slot is live.
            if (slot.LayoutRejected)
            {
                outcome.TrySetResult(null);
                return;
            }
            // Nothing is published while the slot is down or after the outcome is already settled.
            // When the slot becomes live again, the same request is sent again.
            if (!live || outcome.Task.IsCompleted)
            {
                return;
            }
            lock (publishGate)
            {
                slot.Publish(request);
            }
        }
    }
}
