using SimOs.Core.Logging;


namespace SimOs.Core.Display;


/// <summary>
/// Retains a replugged device's presentation pipeline (and the in-memory launcher/manifest state
/// it renders from) across a USB unplug/replug cycle, so the re-enumerated device can adopt the
/// existing stream instead of re-running the content-load flow. If nothing claims an entry within
/// the grace period, the pipeline is disposed as a true teardown. While parked, a keepalive repeats
/// the last rendered frame.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class DisplayBundleParkingLot : IAsyncDisposable
{
    private readonly Lock _lock = new();
    private readonly Dictionary<Guid, ParkedEntry> _entries = [];
    private readonly ILoggerAdapter<DisplayBundleParkingLot> _logger;
    private readonly TimeSpan _grace;
    private readonly TimeSpan _keepaliveInterval;
    private readonly TimeProvider _timeProvider;
    private bool _disposed;


    public DisplayBundleParkingLot(ILoggerAdapter<DisplayBundleParkingLot> logger)
        : this(logger, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(1), TimeProvider.System)
    {
    }

    internal DisplayBundleParkingLot(ILoggerAdapter<DisplayBundleParkingLot> logger, TimeSpan grace, TimeSpan keepaliveInterval, TimeProvider timeProvider)
    {
        _logger = logger;
        _grace = grace;
        _keepaliveInterval = keepaliveInterval;
        _timeProvider = timeProvider;
    }


    /// <summary>
    /// Parks a live pipeline under the device's identity and starts its grace timer + keepalive.
    /// If the pipeline isn't producing frames yet, there is nothing worth parking — it is disposed
    /// immediately instead.
    /// </summary>
    public void Park(Guid deviceId, ParkedDisplayState state)
    {
        ParkedEntry? superseded = null;
        ParkedEntry entry;

        // Timer creation happens under the lock, so a tick cannot look up this device before the
        // entry is stored.
        using (_lock.EnterScope())
        {
            // Once the lot is disposed, parking no longer retains anything. The bundle is disposed
            // in the background, so it never leaks.
            if (_disposed || !state.Bundle.FrameProducer.IsInitialized)
            {
                DisposeBundleInBackground(state.Bundle);
                return;
            }

            // A second park for the same device replaces the older entry. Its timer is stopped
            // under the lock, and its bundle is disposed after the lock is released.
            if (_entries.Remove(deviceId, out superseded))
                superseded.Timer.Dispose();

            entry = new ParkedEntry(state, _timeProvider);
            // The static lambda receives its state as a tuple, so the callback captures nothing.
            // The entry passed in is the one the tick later compares by reference.
            entry.Timer = _timeProvider.CreateTimer(static obj =>
            {
                var (lot, id, e) = ((DisplayBundleParkingLot lot, Guid id, ParkedEntry e))obj!;
                lot.OnKeepaliveTick(id, e);
            }, (this, deviceId, entry), _keepaliveInterval, _keepaliveInterval);

            _entries[deviceId] = entry;
        }

        if (superseded is not null)
            DisposeBundleInBackground(superseded.State.Bundle);

        _logger.LogInformation("Parked display pipeline for device {DeviceId} (grace {GraceSeconds}s)", deviceId, (int)_grace.TotalSeconds);
    }

    /// <summary>
    /// Claims a parked pipeline for a replugged device, stopping its grace timer. Returns false
    /// when nothing is parked for this device. The caller takes ownership of the returned state.
    /// </summary>
    public bool TryAdopt(Guid deviceId, out ParkedDisplayState? state)
    {
        ParkedEntry? removed;

        using (_lock.EnterScope())
        {
            // The timer is stopped inside the lock. After this, a tick already in flight cannot
            // find the entry, so it will not dispose the adopted bundle.
            if (_entries.Remove(deviceId, out removed))
                removed.Timer.Dispose();
        }

        if (removed is not null)
        {
            state = removed.State;
            _logger.LogInformation("Display pipeline for device {DeviceId} adopted from parking", deviceId);
            return true;
        }

        state = null;
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        List<ParkedEntry> remaining;

        using (_lock.EnterScope())
        {
            if (_disposed)
                return;
            _disposed = true;

            // A snapshot is taken so that the awaits after the lock run without holding it. A
            // second call returns early.
            remaining = [.. _entries.Values];
            _entries.Clear();
        }

        foreach (var entry in remaining)
        {
            entry.Timer.Dispose();
            // A failure disposing one bundle is logged and does not stop the rest from being
            // disposed.
            try
            {
                await entry.State.Bundle.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error disposing parked display bundle: {Message}", ex.Message);
            }
        }
    }

    private void OnKeepaliveTick(Guid deviceId, ParkedEntry entry)
    {
        // Expiry is checked on the keepalive tick rather than by a separate timer, so a parked
        // pipeline is disposed up to one keepalive interval after the grace period ends.
        if (entry.ElapsedSinceParked >= _grace)
        {
            var expired = false;

            using (_lock.EnterScope())
            {
                // A tick can race with a re-park or adoption of the same device. The reference
                // check removes only this exact entry, so a newer entry parked under the same id
                // survives.
                if (_entries.TryGetValue(deviceId, out var current) && ReferenceEquals(current, entry))
                {
                    _entries.Remove(deviceId);
                    expired = true;
                }
            }

            // The timer is disposed even when the entry was already replaced or adopted. The
            // bundle is then left alone, because its new owner holds it.
            entry.Timer.Dispose();

            if (expired)
            {
                _logger.LogInformation("Parked display pipeline for device {DeviceId} expired unclaimed; disposing", deviceId);
                DisposeBundleInBackground(entry.State.Bundle);
            }

            return;
        }

        try
        {
            entry.State.Bundle.RenderService.RepeatLastFrame(entry.State.Bundle.FrameProducer);
        }
        catch (Exception ex)
        {
            _logger.LogError("Parked display keepalive failed: {Message}", ex.Message);
        }
    }

    private void DisposeBundleInBackground(DisplayServiceBundle bundle)
    {
        // Disposal runs fire-and-forget, so callers and timer callbacks never wait on it. Errors
        // are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await bundle.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error disposing display bundle: {Message}", ex.Message);
            }
        });
    }


    private sealed class ParkedEntry(ParkedDisplayState state, TimeProvider timeProvider)
    {
        /// <summary>
        /// The timestamp comes from the injected TimeProvider, so the grace period follows the same
        /// clock as the timer.
        /// </summary>
        private readonly long _parkedAtTimestamp = timeProvider.GetTimestamp();

        public ParkedDisplayState State { get; } = state;
        public ITimer Timer { get; set; } = null!;
        public TimeSpan ElapsedSinceParked => timeProvider.GetElapsedTime(_parkedAtTimestamp);
    }
}
