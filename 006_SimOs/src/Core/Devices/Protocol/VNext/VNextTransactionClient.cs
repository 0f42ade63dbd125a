/*
 * Runs request/response transactions with a device over fixed-size reports, one request at a time.
 * ExecuteAsync encodes a request into fragments, writes them through the supplied delegate and
 * waits on a per-request channel. OnTransactionReport, fed by the caller with incoming report
 * bodies, reassembles fragments and either routes a completed response to that channel or raises
 * NotificationReceived. _gate guards all shared state. BeginSession, EndSession and Dispose each
 * increment a session epoch, which lets in-flight work detect that its session is gone and return
 * null. No request can succeed before BeginSession.
 */
using System.Threading.Channels;

namespace SimOs.Core.Devices.Protocol.VNext;

public sealed record VNextTransactionResult(
    VNextStatus Status,
    byte Flags,
    uint SettingsRevision,
    byte[] Payload)
{
    /// <summary>
    /// Bit 1 of the response flags. For example, flags 0x06 sets both this and RebootRequested.
    /// </summary>
    public bool HasSnapshot => (Flags & 2) != 0;
    /// <summary>
    /// True when bit 2 or bit 3 is set, that is, any flags value containing 0x04 or 0x08.
    /// </summary>
    public bool RebootRequested => (Flags & 0b001100) != 0;
}

public sealed class VNextTransactionClient : IDisposable
{
    private readonly Func<byte[], CancellationToken, Task<bool>> _writeReportAsync;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _responseTimeout;
    private readonly TimeSpan _verifiedTimeout;
    private readonly int _sendAttempts;
    /// <summary>
    /// Guards every mutable field below. It is never held across an await or while session tokens
    /// are cancelled.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes ExecuteAsync so only one request is in flight, matching the single active request
    /// id and channel.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly VNextAssembler _assembler = new();
    /// <summary>
    /// Channel of the request in flight; null when none is waiting, in which case incoming
    /// responses are dropped.
    /// </summary>
    private Channel<VNextMessage>? _activeResponses;
    /// <summary>
    /// Cancelled when its session ends or is replaced, which aborts every operation linked to it.
    /// </summary>
    private CancellationTokenSource? _sessionLifetime;
    /// <summary>
    /// Starts at 1 and wraps back to 1 after uint.MaxValue, so 0 is never issued; 0 means no active
    /// request.
    /// </summary>
    private uint _nextRequestId = 1;
    private uint _activeRequestId;
    private byte _activeTargetCommand;
    private uint _sessionId;
    private uint _settingsRevision;
    /// <summary>
    /// Operations capture this at admission and give up once it no longer matches.
    /// </summary>
    private long _sessionEpoch;
    private bool _hasSession;
    private bool _disposed;
    /// <summary>
    /// Counts operations past the admission check; when Dispose finds any, the last of them
    /// disposes _operationLock.
    /// </summary>
    private int _admittedOperations;

    /// <summary>
    /// Defaults are 1500 ms per response wait, 6 s once the device reports Pending, and 3 send
    /// attempts.
    /// </summary>
    public VNextTransactionClient(
        Func<byte[], CancellationToken, Task<bool>> writeReportAsync,
        TimeProvider timeProvider,
        TimeSpan? responseTimeout = null,
        TimeSpan? verifiedTimeout = null,
        int sendAttempts = 3)
    {
        _writeReportAsync = writeReportAsync;
        _timeProvider = timeProvider;
        _responseTimeout = responseTimeout ?? TimeSpan.FromMilliseconds(1500);
        _verifiedTimeout = verifiedTimeout ?? TimeSpan.FromSeconds(6);
        _sendAttempts = sendAttempts;
    }

    /// <summary>
    /// Raised outside _gate, on the thread calling OnTransactionReport, and only while the session
    /// that received the notification is still current.
    /// </summary>
    public event Action<VNextMessage>? NotificationReceived;

    public bool HasSession
    {
        get
        {
            lock (_gate)
            {
                return _hasSession;
            }
        }
    }

    public uint SettingsRevision
    {
        get
        {
            lock (_gate)
            {
                return _settingsRevision;
            }
        }
    }

    /// <summary>
    /// Starts a new session, discarding partial reassembly and orphaning any in-flight request. Its
    /// channel is completed and its linked token cancelled, so it returns null. Does nothing after
    /// Dispose.
    /// </summary>
    public void BeginSession(uint sessionId, uint settingsRevision)
    {
        CancellationTokenSource? replacedSessionLifetime;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            replacedSessionLifetime = _sessionLifetime;
            _sessionLifetime = new CancellationTokenSource();
            _sessionEpoch++;
            _sessionId = sessionId;
            _settingsRevision = settingsRevision;
            _hasSession = true;
            _assembler.Reset();
            _activeResponses?.Writer.TryComplete();
            _activeResponses = null;
            _activeRequestId = 0;
            _activeTargetCommand = 0;
        }

        // Cancelling after leaving _gate keeps token callbacks, which run synchronously, from
        // executing under the lock.
        replacedSessionLifetime?.Cancel();
        replacedSessionLifetime?.Dispose();
    }

    /// <summary>
    /// Same teardown as BeginSession but leaves no session, so ExecuteAsync returns null and
    /// incoming reports are ignored until the next BeginSession.
    /// </summary>
    public void EndSession()
    {
        CancellationTokenSource? replacedSessionLifetime;
        lock (_gate)
        {
            replacedSessionLifetime = _sessionLifetime;
            _sessionLifetime = null;
            _sessionEpoch++;
            _hasSession = false;
            _assembler.Reset();
            _activeResponses?.Writer.TryComplete();
            _activeResponses = null;
            _activeRequestId = 0;
            _activeTargetCommand = 0;
        }

        replacedSessionLifetime?.Cancel();
        replacedSessionLifetime?.Dispose();
    }

    /// <summary>
    /// The body must be exactly ReportSize (63) bytes with a valid envelope header. Nothing leaves
    /// this method until a whole message has been assembled.
    /// </summary>
    public void OnTransactionReport(ReadOnlySpan<byte> reportBody)
    {
        VNextMessage? message = null;
        VNextMessage? notification = null;
        Channel<VNextMessage>? responses = null;
        long notificationEpoch = 0;

        lock (_gate)
        {
            if (!_hasSession || reportBody.Length != VNextWire.ReportSize ||
                !VNextWire.HeaderIsValid(reportBody))
            {
                return;
            }

            var header = VNextWire.HeaderFrom(reportBody);
            // Notifications need only a matching session id. A response must also carry the
            // nonzero request id and target command of the request in flight, so late replies to
            // an earlier request are dropped.
            if (header.SessionId != _sessionId ||
                (header.Kind != VNextKind.Notification &&
                 (header.Kind != VNextKind.Response || _activeResponses == null ||
                  header.RequestId == 0 || header.RequestId != _activeRequestId ||
                  header.TargetCommand != _activeTargetCommand)))
            {
                return;
            }

            var accepted = _assembler.Accept(reportBody);
            // Fragments that fail to assemble, and every fragment of a message except the one
            // completing it, end here.
            if (accepted != VNextCodecResult.Ok || !_assembler.Complete)
            {
                return;
            }

            message = _assembler.TakeMessage();
            // Any complete message, whether notification or response, updates the revision sent in
            // the next request header.
            _settingsRevision = message.Header.SettingsRevision;
            notificationEpoch = _sessionEpoch;
            if (message.Header.Kind == VNextKind.Notification)
            {
                notification = message;
            }
            else
            {
                responses = _activeResponses;
            }
        }

        if (notification != null)
        {
            // Rechecked because the session may change between leaving _gate and raising the
            // event.
            if (IsCurrentSession(notificationEpoch))
            {
                NotificationReceived?.Invoke(notification);
            }
            return;
        }

        // If the request has finished meanwhile, its channel is completed, the write fails and the
        // message is dropped.
        responses?.Writer.TryWrite(message!);
    }

    /// <summary>
    /// Returns the device's final response. Returns null when there is no session, the client is
    /// disposed, encoding or a write fails, all attempts time out, or the session changes.
    /// Cancelling cancellationToken throws OperationCanceledException instead.
    /// </summary>
    public async Task<VNextTransactionResult?> ExecuteAsync(
        byte targetCommand,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        CancellationTokenSource operationLifetime;
        long epoch;
        lock (_gate)
        {
            if (_disposed || !_hasSession || _sessionLifetime == null)
            {
                return null;
            }

            epoch = _sessionEpoch;
            // Linking to the session token lets a session change abort both the wait for
            // _operationLock and any response wait.
            operationLifetime = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _sessionLifetime.Token);
            // Counted under _gate together with the disposed check, so Dispose sees every
            // operation that got this far.
            _admittedOperations++;
        }

        try
        {
            using (operationLifetime)
            {
                try
                {
                    await _operationLock.WaitAsync(operationLifetime.Token).ConfigureAwait(false);
                    try
                    {
                        var responses = Channel.CreateUnbounded<VNextMessage>();
                        uint requestId;
                        VNextHeader header;
                        lock (_gate)
                        {
                            // The session may have changed while this call waited for
                            // _operationLock.
                            if (!_hasSession || _sessionEpoch != epoch)
                            {
                                return null;
                            }

                            requestId = _nextRequestId;
                            _nextRequestId = _nextRequestId == uint.MaxValue
                                ? 1
                                : _nextRequestId + 1;
                            _activeRequestId = requestId;
                            _activeTargetCommand = targetCommand;
                            _activeResponses = responses;
                            // Requests carry status Ok, flags 0 and the latest known settings
                            // revision.
                            header = new VNextHeader(
                                VNextKind.Request,
                                VNextStatus.Ok,
                                targetCommand,
                                0,
                                _sessionId,
                                requestId,
                                _settingsRevision);
                        }

                        try
                        {
                            var encode = VNextWire.TryEncode(
                                header,
                                payload.Span,
                                out var reportBodies);
                            if (encode != VNextCodecResult.Ok)
                            {
                                return null;
                            }

                            var reports = new byte[reportBodies.Length][];
                            for (var index = 0; index < reportBodies.Length; index++)
                            {
                                // Each 63-byte body goes after a two-byte prefix of 0 and 2,
                                // giving 65-byte packets for the write delegate.
                                var report = new byte[VNextWire.ReportSize + 2];
                                report[0] = 0;
                                report[1] = 2;
                                reportBodies[index].CopyTo(report, 2);
                                reports[index] = report;
                            }

                            var result = await RunAttemptsAsync(
                                responses,
                                reports,
                                epoch,
                                operationLifetime.Token).ConfigureAwait(false);
                            // A result that arrives after the session changed is discarded.
                            return IsCurrentSession(epoch) ? result : null;
                        }
                        finally
                        {
                            lock (_gate)
                            {
                                // Active state is cleared only if it still belongs to this
                                // request; a session change will already have reset it.
                                if (_sessionEpoch == epoch &&
                                    ReferenceEquals(_activeResponses, responses))
                                {
                                    _activeRequestId = 0;
                                    _activeTargetCommand = 0;
                                    _activeResponses = null;
                                }
                            }
                            // Completing the channel makes any late TryWrite from
                            // OnTransactionReport fail.
                            responses.Writer.TryComplete();
                        }
                    }
                    finally
                    {
                        _operationLock.Release();
                    }
                }
                catch (OperationCanceledException) when (
                    !cancellationToken.IsCancellationRequested &&
                    !IsCurrentSession(epoch))
                {
                    return null;
                }
            }
        }
        finally
        {
            // If Dispose ran while operations were admitted, the last one to leave disposes the
            // semaphore.
            bool disposeOperationLock;
            lock (_gate)
            {
                _admittedOperations--;
                disposeOperationLock = _disposed && _admittedOperations == 0;
            }

            if (disposeOperationLock)
            {
                _operationLock.Dispose();
            }
        }
    }

    /// <summary>
    /// Each attempt writes every fragment, then waits for responses. A timeout moves on to the next
    /// attempt. Busy waits one response timeout and resends, except on the last attempt, where Busy
    /// is returned. Pending keeps waiting without resending, and any other status is returned. With
    /// defaults and no reply, three 1.5 s waits pass and null is returned.
    /// </summary>
    private async Task<VNextTransactionResult?> RunAttemptsAsync(
        Channel<VNextMessage> responses,
        byte[][] packets,
        long epoch,
        CancellationToken cancellationToken)
    {
        var sawPending = false;
        // Set on the first Pending and never moved. Later Pending replies and later attempts share
        // one 6 s window measured from that first Pending.
        var verifiedDeadline = 0L;

        for (var attempt = 1; attempt <= _sendAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentSession(epoch))
            {
                return null;
            }

            foreach (var packet in packets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentSession(epoch))
                {
                    return null;
                }

                if (!await _writeReportAsync(packet, cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }
            }

            while (true)
            {
                if (!IsCurrentSession(epoch))
                {
                    return null;
                }

                var timeout = _responseTimeout;
                if (sawPending)
                {
                    // Converts remaining timestamp units to TimeSpan ticks. For example, with a
                    // frequency of 1,000,000 and 2,000,000 units left, this gives 20,000,000
                    // ticks, or 2 s.
                    var remaining = TimeSpan.FromTicks(Math.Max(0,
                        verifiedDeadline - _timeProvider.GetTimestamp()) *
                        TimeSpan.TicksPerSecond / _timeProvider.TimestampFrequency);
                    if (remaining <= TimeSpan.Zero)
                    {
                        return null;
                    }
                    timeout = remaining;
                }

                var response = await WaitForResponseAsync(
                        responses,
                        timeout,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!IsCurrentSession(epoch))
                {
                    return null;
                }
                if (response == null)
                {
                    break;
                }

                // Pending neither uses up an attempt nor triggers a resend.
                if (response.Header.Status == VNextStatus.Pending)
                {
                    if (!sawPending)
                    {
                        sawPending = true;
                        verifiedDeadline = _timeProvider.GetTimestamp() +
                            (long)(_verifiedTimeout.TotalSeconds *
                                   _timeProvider.TimestampFrequency);
                    }
                    continue;
                }

                if (response.Header.Status == VNextStatus.Busy && attempt < _sendAttempts)
                {
                    await Task.Delay(_responseTimeout, _timeProvider, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }

                return new VNextTransactionResult(
                    response.Header.Status,
                    response.Header.Flags,
                    response.Header.SettingsRevision,
                    response.Payload);
            }
        }

        return null;
    }

    /// <summary>
    /// Ends any session as EndSession does and marks the client disposed; repeated calls do
    /// nothing. The semaphore is disposed here only when no operation is admitted.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? replacedSessionLifetime;
        bool disposeOperationLock;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            replacedSessionLifetime = _sessionLifetime;
            _sessionLifetime = null;
            _sessionEpoch++;
            _hasSession = false;
            _assembler.Reset();
            _activeResponses?.Writer.TryComplete();
            _activeResponses = null;
            _activeRequestId = 0;
            _activeTargetCommand = 0;
            disposeOperationLock = _admittedOperations == 0;
        }

        replacedSessionLifetime?.Cancel();
        replacedSessionLifetime?.Dispose();
        if (disposeOperationLock)
        {
            _operationLock.Dispose();
        }
    }

    private bool IsCurrentSession(long epoch)
    {
        lock (_gate)
        {
            return _hasSession && _sessionEpoch == epoch;
        }
    }

    /// <summary>
    /// Returns the next response, or null when the timeout on _timeProvider's clock expires or the
    /// channel is completed. Throws instead if cancellationToken is cancelled.
    /// </summary>
    private async Task<VNextMessage?> WaitForResponseAsync(
        Channel<VNextMessage> responses,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var timeoutSource = new CancellationTokenSource(timeout, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeoutSource.Token);
        try
        {
            return await responses.Reader.ReadAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }
}
