using System.Buffers;
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry.AccBroadcasting;

/// <summary>Holds one registration with Assetto Corsa's broadcasting service and keeps it fed.</summary>
internal sealed class AccBroadcastingClient : IAsyncDisposable
{
    public const string DisplayName = "IXTADOR simOS";
    /// <summary>
    /// The update interval asked of ACC at registration, in milliseconds.
    /// </summary>
    public const int UpdateIntervalMs = 250;

    /// <summary>How long the link may stay quiet before the registration is sent again.</summary>
    public static TimeSpan SilenceTimeout { get; } = TimeSpan.FromSeconds(10);

    /// <summary>The least time between two entry list requests made for cars whose identity is unknown
    /// or out of date. ACC answers the whole grid in a single entry list.</summary>
    public static TimeSpan EntryListRequestInterval { get; } = TimeSpan.FromSeconds(1);

    private readonly IAccBroadcastingTransport _transport;
    private readonly AccBroadcastingSettings _settings;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerAdapter _logger;
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _stopping = new();

    // Position and timing arrive with every update, the identity of the car only with the entry list.
    // Both are kept apart under the gate and joined at publication, so the published field stays
    // immutable and can be read without a lock.
    private readonly Dictionary<ushort, AccEntryListCar> _identities = new();
    private readonly Dictionary<ushort, AccRealtimeCarUpdate> _updates = new();
    private AccBroadcastingField _field = AccBroadcastingField.Empty;

    private AccBroadcastingClientState _state;
    private Task _receiveLoop = Task.CompletedTask;
    private ITimer? _silenceTimer;
    /// <summary>
    /// A TimeProvider timestamp, compared only through GetElapsedTime.
    /// </summary>
    private long _lastReceiveTimestamp;
    /// <summary>
    /// Null means no entry list request is pending, so the next unknown car may ask at once.
    /// </summary>
    private long? _lastEntryListRequestTimestamp;
    /// <summary>
    /// Only meaningful while Connected; it is sent back with every request and with the unregister.
    /// </summary>
    private int _connectionId;
    private int _trackMeters;
    private bool _disposed;

    public AccBroadcastingClient(IAccBroadcastingTransport transport, AccBroadcastingSettings settings, TimeProvider timeProvider, ILoggerAdapter logger)
    {
        _transport = transport;
        _settings = settings;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Where the registration stands.</summary>
    public AccBroadcastingClientState State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>The feed as of the last datagram, as gauges read it. Empty before ACC has agreed to the
    /// registration, and again once ACC has gone quiet.</summary>
    public AccBroadcastingField Field => Volatile.Read(in _field);

    /// <summary>The receive loop.</summary>
    public Task Completion
    {
        get
        {
            lock (_gate)
            {
                return _receiveLoop;
            }
        }
    }

    /// <summary>Starts the receive loop and sends the registration, returning once it has been sent.
    /// The entry list and track data are requested only once ACC answers with a successful
    /// <see cref="AccRegistrationResult"/>; a link that stays quiet registers again on its own.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_state != AccBroadcastingClientState.Created)
            {
                throw new InvalidOperationException("The client has already started.");
            }

            _state = AccBroadcastingClientState.Registering;
            // Starting the silence clock now gives ACC a full SilenceTimeout to answer the first
            // registration.
            _lastReceiveTimestamp = _timeProvider.GetTimestamp();
            // Captured under the gate so the loop never reads the source after DisposeAsync has
            // released it.
            var stoppingToken = _stopping.Token;
            _silenceTimer = _timeProvider.CreateTimer(OnSilenceTimer, null, SilenceTimeout, SilenceTimeout);
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(stoppingToken));
        }

        // Sent outside the gate; a reply may already be handled by the receive loop before this
        // returns.
        await SendAsync(EncodeRegister(), cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        int? connectionId;
        Task receiveLoop;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set first so the receive loop, the timer and a second dispose all see the client as
            // finished.
            _disposed = true;

            // A connected client unregisters, so the registration is not left standing.
            connectionId = _state == AccBroadcastingClientState.Connected ? _connectionId : null;
            _state = AccBroadcastingClientState.Stopped;
            ClearFieldLocked();
            _silenceTimer?.Dispose();
            _silenceTimer = null;
            receiveLoop = _receiveLoop;
        }

        if (connectionId is { } registered)
        {
            // Sent before the loop is cancelled, while the transport is still open; a failure is
            // only logged.
            await SendQuietlyAsync(Encode(output => AccBroadcastingCodec.WriteUnregister(output, registered)));
        }

        // Cancel, then wait for the loop, then dispose the transport it may still be using.
        await _stopping.CancelAsync();
        await receiveLoop;
        _transport.Dispose();
        _stopping.Dispose();
    }

    private static byte[] Encode(Action<ArrayBufferWriter<byte>> write)
    {
        var output = new ArrayBufferWriter<byte>();
        write(output);
        return output.WrittenSpan.ToArray();
    }

    /// <summary>Describes a failure by its exception type and message.</summary>
    private static string DescribeFailure(Exception ex)
        => $"{ex.GetType().Name}: {ex.Message}";

    private byte[] EncodeRegister()
        => Encode(output => AccBroadcastingCodec.WriteRegister(output, DisplayName, _settings.ConnectionPassword, UpdateIntervalMs, _settings.CommandPassword));

    // ---- Inbound ------------------------------------------------------------

    private async Task ReceiveLoopAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var datagram = await _transport.ReceiveAsync(stoppingToken);
                // Replies are built under the gate but sent after it is released, so no await
                // happens while locked.
                var replies = Handle(datagram.Span, out var stop);
                if (replies is not null)
                {
                    foreach (var reply in replies)
                    {
                        await SendAsync(reply, stoppingToken);
                    }
                }

                if (stop)
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Nothing restarts the loop, so stop reporting the link as alive.
            _logger.LogWarning($"ACC broadcasting stopped receiving: {DescribeFailure(ex)}");
            lock (_gate)
            {
                // Refused is kept, so the reason for a refusal is not masked by a later failure.
                if (_state is AccBroadcastingClientState.Registering or AccBroadcastingClientState.Connected)
                {
                    _state = AccBroadcastingClientState.Stopped;
                }

                ClearFieldLocked();
                _silenceTimer?.Dispose();
                _silenceTimer = null;
            }
        }
    }

    private List<byte[]>? Handle(ReadOnlySpan<byte> datagram, out bool stop)
    {
        stop = false;

        var message = AccBroadcastingCodec.Decode(datagram);

        lock (_gate)
        {
            // A datagram that arrives after disposal ends the loop without changing any state.
            if (_disposed)
            {
                stop = true;
                return null;
            }

            // Any datagram, even one ignored below, counts as a sign of life for the silence
            // timer.
            _lastReceiveTimestamp = _timeProvider.GetTimestamp();

            switch (message)
            {
                case AccRegistrationResult registration:
                    return HandleRegistrationLocked(registration, out stop);

                default:
                    return null;

                // Grid messages are dropped unless registration has succeeded, so a stale feed
                // cannot fill the field.
                case AccEntryList entryList when _state == AccBroadcastingClientState.Connected:
                    HandleEntryListLocked(entryList);
                    return null;

                case AccEntryListCar carIdentity when _state == AccBroadcastingClientState.Connected:
                    _identities[carIdentity.CarIndex] = carIdentity;
                    PublishFieldLocked();
                    return null;

                case AccTrackData track when _state == AccBroadcastingClientState.Connected:
                    // A length of zero or less is stored as 0, meaning unknown.
                    _trackMeters = track.TrackMeters > 0 ? track.TrackMeters : 0;
                    PublishFieldLocked();
                    return null;

                case AccRealtimeCarUpdate carUpdate when _state == AccBroadcastingClientState.Connected:
                    return HandleCarUpdateLocked(carUpdate);
            }
        }
    }

    private List<byte[]>? HandleRegistrationLocked(AccRegistrationResult registration, out bool stop)
    {
        stop = false;
        // A duplicate or late answer, or one arriving after a refusal, is ignored.
        if (_state != AccBroadcastingClientState.Registering)
        {
            return null;
        }

        if (!registration.Success)
        {
            // A refusal ends the link: the timer and the receive loop stop and the reason is logged once.
            _state = AccBroadcastingClientState.Refused;
            _silenceTimer?.Dispose();
            _silenceTimer = null;
            stop = true;
            _logger.LogWarning($"ACC refused the broadcasting registration: {registration.ErrorMessage}");
            return null;
        }

        _state = AccBroadcastingClientState.Connected;
        _connectionId = registration.ConnectionId;

        // The entry list is requested below, so car updates need not ask for it again right away.
        _lastEntryListRequestTimestamp = _timeProvider.GetTimestamp();

        _logger.LogInformation($"ACC broadcasting connected on port {_settings.Port} (connection {_connectionId}).");

        // Ask for the entry list first, then for the track data.
        var connectionId = _connectionId;
        return
        [
            Encode(output => AccBroadcastingCodec.WriteRequestEntryList(output, connectionId)),
            Encode(output => AccBroadcastingCodec.WriteRequestTrackData(output, connectionId)),
        ];
    }

    private void HandleEntryListLocked(AccEntryList entryList)
    {
        // Cars missing from the list have left the grid, so both their identity and timing are
        // dropped.
        var listed = new HashSet<ushort>(entryList.CarIndexes);
        RemoveUnlisted(_identities, listed);
        RemoveUnlisted(_updates, listed);
        PublishFieldLocked();
    }

    private List<byte[]>? HandleCarUpdateLocked(AccRealtimeCarUpdate carUpdate)
    {
        _updates[carUpdate.CarIndex] = carUpdate;
        PublishFieldLocked();

        // A car that is unknown or whose driver count has changed asks for the entry list again,
        // at most once in each EntryListRequestInterval.
        if (_identities.TryGetValue(carUpdate.CarIndex, out var known)
            && known.Drivers.Count == carUpdate.DriverCount)
        {
            return null;
        }

        var now = _timeProvider.GetTimestamp();
        // For example, with a 1 s interval, updates 0.4 s apart from new cars produce a single
        // request.
        if (_lastEntryListRequestTimestamp is { } last
            && _timeProvider.GetElapsedTime(last, now) < EntryListRequestInterval)
        {
            return null;
        }

        _lastEntryListRequestTimestamp = now;
        var connectionId = _connectionId;
        return [Encode(output => AccBroadcastingCodec.WriteRequestEntryList(output, connectionId))];
    }

    /// <summary>When ACC has said nothing for <see cref="SilenceTimeout"/>, the field is cleared so the
    /// last grid is not shown as if it were live, and the registration is sent again.</summary>
    private void OnSilenceTimer(object? state)
    {
        lock (_gate)
        {
            if (_state is not (AccBroadcastingClientState.Registering or AccBroadcastingClientState.Connected))
            {
                return;
            }

            // The timer fires every SilenceTimeout, so this check measures the actual gap since
            // the last datagram.
            if (_timeProvider.GetElapsedTime(_lastReceiveTimestamp) < SilenceTimeout)
            {
                return;
            }

            if (_state == AccBroadcastingClientState.Connected)
            {
                _logger.LogInformation("ACC broadcasting went silent; registering again.");
            }

            _state = AccBroadcastingClientState.Registering;
            // Restarts the clock so the new registration gets a full timeout before it is sent
            // again.
            _lastReceiveTimestamp = _timeProvider.GetTimestamp();

            ClearFieldLocked();
        }

        // Not awaited: a timer callback cannot await, and send failures are already caught and
        // logged.
        SendQuietlyAsync(EncodeRegister());
    }

    // ---- Published field ----------------------------------------------------

    private void ClearFieldLocked()
    {
        _identities.Clear();
        _updates.Clear();
        _trackMeters = 0;
        // Clearing the pending request lets the first unknown car after reconnection ask straight
        // away.
        _lastEntryListRequestTimestamp = null;
        Volatile.Write(ref _field, AccBroadcastingField.Empty);
    }

    private void PublishFieldLocked()
    {
        var cars = new List<AccBroadcastCar>(_updates.Count);
        foreach (var (carIndex, update) in _updates)
        {
            // A car is published only once both its timing and its identity are known.
            if (_identities.TryGetValue(carIndex, out var identity))
            {
                cars.Add(new AccBroadcastCar(update, identity));
            }
        }

        // Sorted by the car's index so the field is stable between publications.
        cars.Sort(static (a, b) => a.Update.CarIndex.CompareTo(b.Update.CarIndex));
        Volatile.Write(ref _field, new AccBroadcastingField(cars, _trackMeters));
    }

    private static void RemoveUnlisted<TValue>(Dictionary<ushort, TValue> cars, HashSet<ushort> listed)
    {
        // Iterates a copy of the keys because removing while enumerating the dictionary would
        // throw.
        foreach (var carIndex in new List<ushort>(cars.Keys))
        {
            if (!listed.Contains(carIndex))
            {
                cars.Remove(carIndex);
            }
        }
    }

    // ---- Outbound -----------------------------------------------------------

    private async ValueTask SendAsync(byte[] datagram, CancellationToken cancellationToken)
    {
        await _transport.SendAsync(datagram, cancellationToken);
    }

    private async Task SendQuietlyAsync(byte[] datagram)
    {
        try
        {
            await _transport.SendAsync(datagram, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogDebug($"ACC broadcasting send failed: {DescribeFailure(ex)}");
        }
    }
}
