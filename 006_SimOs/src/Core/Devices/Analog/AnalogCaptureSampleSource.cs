using SimOs.Core.Devices.Protocol;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Analog;

public sealed class AnalogCaptureSampleSource : IAnalogSampleSource
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    public const byte ClutchEvery = 4;

    private readonly AnalogCaptureClient _client;
    private CancellationTokenSource? _run;
    private int _state;

    public AnalogCaptureSampleSource(IAnalogTransport transport, TimeProvider timeProvider)
    {
        _client = new AnalogCaptureClient(transport, timeProvider);
    }

    public event EventHandler<AnalogSampleBatch>? SamplesReceived;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Read with Volatile because SetState may run on a poll continuation on another thread.
    /// </summary>
    public AnalogSampleSourceState State => (AnalogSampleSourceState)Volatile.Read(ref _state);

    public static AnalogCaptureRequest RequestFor(AnalogCaptureInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var capacity = (ushort)AnalogCaptureProtocol.Capacity(input.Source);

        // Clutch inputs never use the button trigger, even when one is set. A button capture
        // passes a third of capacity as its last argument; capacity 3000 gives 1000.
        if (!input.IsClutch && input.TriggerButton > 0)
        {
            return new AnalogCaptureRequest(input.Source, 1, capacity,
                AnalogCaptureTrigger.Press, (byte)input.TriggerButton,
                (ushort)(capacity / 3));
        }

        // Without a trigger button the capture starts at once.
        return new AnalogCaptureRequest(input.Source, ClutchEvery, capacity,
            AnalogCaptureTrigger.None, 0, 0);
    }

    public async Task StartAsync(AnalogCaptureInput input, CancellationToken cancellationToken)
    {
        var request = RequestFor(input);
        // StopAsync reaches the run through the field until this run ends.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancels any run still in progress before this one takes the field, so StopAsync only
        // ever reaches the newest run.
        CancelQuietly(Interlocked.Exchange(ref _run, run));
        try
        {
            SetState(AnalogSampleSourceState.Starting);
            var status = await _client.ArmAsync(request, run.Token).ConfigureAwait(false);
            // The state comes from the arm reply itself, so a wheel that starts at once shows
            // Recording before the first poll.
            SetState(StateOf(status));

            // The poll reports what each one saw, so "waiting for a trigger" can
            // stand for several ticks instead of flickering.
            status = await _client.WaitForCompleteAsync(PollInterval, polled => SetState(StateOf(polled)), run.Token)
                .ConfigureAwait(false);

            SetState(AnalogSampleSourceState.Reading);
            var samples = await _client.ReadSamplesAsync(status, run.Token).ConfigureAwait(false);
            // Only a triggered capture has a trigger position.
            var logicalStart = request.Trigger != AnalogCaptureTrigger.None
                ? (int?)status.TriggerIndex
                : null;
            SamplesReceived?.Invoke(this, new AnalogSampleBatch(
                status.Sources, samples, true, logicalStart, 0, 0, false));
            SetState(AnalogSampleSourceState.Idle);
        }
        catch (OperationCanceledException)
        {
            // Job cancel, or our own StopAsync. Either way the board may still be
            // armed; the catch does not swallow the cancel, it just disarms the
            // board before rethrowing, unless a newer run has already taken the board.
            if (ReferenceEquals(Volatile.Read(ref _run), run))
            {
                await _client.CancelAsync(CancellationToken.None).ConfigureAwait(false);
                SetState(AnalogSampleSourceState.Idle);
            }
            throw;
        }
        catch (AnalogTransportException)
        {
            SetState(AnalogSampleSourceState.Failed);
            throw;
        }
        finally
        {
            // Clears the field only if it still holds this run; a newer StartAsync may already
            // have replaced it.
            Interlocked.CompareExchange(ref _run, null, run);
        }
    }

    public Task StopAsync()
    {
        // By contract a stop on an idle source succeeds. The board is disarmed by
        // whoever is waiting on it, not here, because that is the caller that
        // knows the cancel was ours.
        CancelQuietly(Volatile.Read(ref _run));
        return Task.CompletedTask;
    }

    private static AnalogSampleSourceState StateOf(AnalogCaptureStatus status) => status.State switch
    {
        AnalogCaptureState.Complete => AnalogSampleSourceState.Reading,
        AnalogCaptureState.WaitingForTrigger => AnalogSampleSourceState.WaitingForTrigger,
        _ => AnalogSampleSourceState.Recording,
    };

    private static void CancelQuietly(CancellationTokenSource? source)
    {
        // Each run's source is disposed when its StartAsync ends, so a late stop or a replacing
        // start may find it already disposed.
        try { source?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private void SetState(AnalogSampleSourceState state)
    {
        // StateChanged fires only on an actual change, so repeated polls in the same state stay
        // quiet.
        if (Interlocked.Exchange(ref _state, (int)state) != (int)state)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
