/*
 * Streams analog samples from the wheel by asking it to stream the chosen channels with request
 * 0xE8, then repeating that request in a background loop while reports arrive on the transport
 * event. StartAsync records the channels and decimation under a lock, subscribes to reports, sends
 * the first request and starts the renewal loop; StopAsync reverses each step and switches the
 * channels off. OnReport reads the same locked fields to drop frames from any other setup and to
 * count reports lost between sequence numbers. State is kept as an int so it can be read and
 * swapped without the lock.
 */
using SimOs.Core.Devices.Protocol;

namespace SimOs.Core.Devices.Analog;

/// <summary>
/// A decoded batch of samples. <see cref="AnalogSampleBatch.IsNewTimeline"/> marks the
/// first batch of a recording; later batches continue it and may carry a gap count.
/// </summary>
public sealed record AnalogSampleBatch(
    AnalogCaptureSources Sources,
    IReadOnlyList<AnalogSample> Samples,
    bool IsNewTimeline,
    int? TriggerIndex = null,
    int DroppedSamples = 0,
    int LostReports = 0,
    bool HasButtonStates = false)
{
    /// <summary>The firmware skipped samples (<see cref="DroppedSamples"/>) or reports were lost entirely (<see cref="LostReports"/>) before this batch.</summary>
    public bool HasGap => DroppedSamples > 0 || LostReports > 0;
}

/// <summary>
/// Streams analog samples from the wheel through <see cref="IAnalogTransport"/> and renews the
/// request every <see cref="RenewInterval"/>.
/// </summary>
public sealed class AnalogStreamSampleSource : IAnalogSampleSource
{
    public static readonly TimeSpan RenewInterval = TimeSpan.FromSeconds(1);

    private readonly IAnalogTransport _transport;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();

    /// <summary>
    /// The decimation factor and channels that incoming frames must match; both are written by
    /// Start and Stop under _gate and read by OnReport.
    /// </summary>
    private byte _every = 1;
    private AnalogCaptureSources _sources;
    private bool _hasLast;
    private ushort _lastSequence;
    private int _state;
    private CancellationTokenSource? _keepalive;
    private Task _keepaliveTask = Task.CompletedTask;

    public AnalogStreamSampleSource(IAnalogTransport transport, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _transport = transport;
        _timeProvider = timeProvider;
    }

    public event EventHandler<AnalogSampleBatch>? SamplesReceived;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Stored as an int so Volatile and Interlocked can be used on it.
    /// </summary>
    public AnalogSampleSourceState State => (AnalogSampleSourceState)Volatile.Read(ref _state);

    public async Task StartAsync(AnalogCaptureInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Clutches stream decimated like a clutch capture; analog buttons send every sample.
        var every = input.IsClutch ? AnalogCaptureSampleSource.ClutchEvery : (byte)1;
        lock (_gate)
        {
            _sources = input.Source;
            _every = every;
            // Clearing this makes the next accepted frame start a new timeline instead of counting
            // lost reports against a sequence from an earlier run.
            _hasLast = false;
        }

        SetState(AnalogSampleSourceState.Starting);
        // Subscribing before the request goes out means reports the wheel sends right after
        // accepting it are not missed.
        _transport.AnalogStreamReportReceived += OnReport;
        try
        {
            await EnableAsync(input.Source, every, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            SetState(AnalogSampleSourceState.Failed);
            throw;
        }

        var keepalive = new CancellationTokenSource();
        _keepalive = keepalive;
        _keepaliveTask = KeepAliveAsync(input.Source, every, keepalive.Token);
        SetState(AnalogSampleSourceState.Streaming);
    }

    public async Task StopAsync()
    {
        // The exchange hands the keepalive source to a single caller, so a second StopAsync finds
        // null and does not cancel or dispose it again.
        var keepalive = Interlocked.Exchange(ref _keepalive, null);
        AnalogCaptureSources sources;
        lock (_gate)
        {
            sources = _sources;
            // Once this is None, OnReport rejects every frame that names channels, even one that
            // is already in flight.
            _sources = AnalogCaptureSources.None;
        }

        _transport.AnalogStreamReportReceived -= OnReport;
        if (keepalive is not null)
        {
            await keepalive.CancelAsync().ConfigureAwait(false);
            // The loop is awaited before disposal so it cannot send another renewal after the
            // channels are switched off.
            await _keepaliveTask.ConfigureAwait(false);
            keepalive.Dispose();
        }

        // A stopped source switches its channels back off so the wheel stops streaming.
        if (sources != AnalogCaptureSources.None)
        {
            // CancellationToken.None lets the switch-off request go out no matter how the caller
            // cancels.
            await _transport.RequestAnalogAsync(
                0xE8,
                AnalogStreamProtocol.BuildRequestPayload(AnalogCaptureSources.None, 0),
                CancellationToken.None).ConfigureAwait(false);
        }

        SetState(AnalogSampleSourceState.Idle);
    }

    private async Task EnableAsync(AnalogCaptureSources sources, byte every, CancellationToken cancellationToken)
    {
        var reply = await _transport.RequestAnalogAsync(
            0xE8, AnalogStreamProtocol.BuildRequestPayload(sources, every), cancellationToken).ConfigureAwait(false)
            ?? throw new AnalogTransportException("The wheel did not answer 0xE8.");
        // The reply must parse, report streaming as active, and repeat the exact channels and
        // decimation that were sent; anything else counts as a refusal.
        if (!AnalogStreamProtocol.TryParseReply(reply, out var status) ||
            !status.IsActive ||
            status.Sources != sources ||
            status.Every != every)
        {
            throw AnalogCaptureClient.Refused(reply, 0xE8);
        }
    }

    private async Task KeepAliveAsync(AnalogCaptureSources sources, byte every, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // The delay runs on the injected TimeProvider, so a fake clock controls when
                // renewals happen.
                await Task.Delay(RenewInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
                await EnableAsync(sources, every, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (AnalogTransportException)
        {
            // A refused renewal ends the loop and leaves the state Failed, while cancellation ends
            // it quietly.
            SetState(AnalogSampleSourceState.Failed);
        }
    }

    private void OnReport(object? sender, byte[] report)
    {
        if (!AnalogStreamProtocol.TryParseFrame(report, out var frame))
        {
            return;
        }

        AnalogSampleBatch batch;
        lock (_gate)
        {
            // Frames from an earlier or different request are ignored.
            if (frame.Sources != _sources || frame.Every != _every)
            {
                return;
            }

            // LostReports wraps in ushort arithmetic: last 65535, new 1 gives 1 (only sequence 0
            // is missing); consecutive sequences give 0.
            batch = _hasLast
                ? new AnalogSampleBatch(
                    frame.Sources,
                    frame.Samples,
                    IsNewTimeline: false,
                    DroppedSamples: frame.Dropped,
                    LostReports: unchecked((ushort)(frame.Sequence - _lastSequence - 1)),
                    HasButtonStates: true)
                : new AnalogSampleBatch(frame.Sources, frame.Samples, IsNewTimeline: true, HasButtonStates: true);

            _hasLast = true;
            _lastSequence = frame.Sequence;
        }

        // The event is raised after the lock is released, so handlers do not run while holding
        // _gate.
        SamplesReceived?.Invoke(this, batch);
    }

    private void SetState(AnalogSampleSourceState state)
    {
        // Exchange returns the old value, so the event fires only on a real change, for example
        // not for Failed to Failed.
        if (Interlocked.Exchange(ref _state, (int)state) != (int)state)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
