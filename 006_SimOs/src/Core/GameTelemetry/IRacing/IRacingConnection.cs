/*
 * Turns the live shared-memory reader into an endless, pull-based feed of telemetry samples and
 * tracks the connection state around it. GetDataFeed loops until Dispose cancels the shared token.
 * On each pass it reopens the reader if it is closed, yields one sample per new frame, and
 * otherwise waits; after 30 s without a frame it drops and reopens the mapping. SetConnected
 * raises Connected and Disconnected only when the state changes, on whichever thread runs the feed
 * or calls Dispose.
 */
namespace SimOs.Core.GameTelemetry.IRacing;

public sealed class IRacingConnection : IDisposable
{
    private const int DataWaitMs = 250;
    private const int RetryDelayMs = 500;
    /// <summary>
    /// Measured against Environment.TickCount64, so 30000 means 30 s since the last yielded frame.
    /// The check is skipped while _lastFrameTicks is 0.
    /// </summary>
    private const int StaleFrameTimeoutMs = 30000;

    private readonly IRacingLiveDataReader _reader;
    private readonly CancellationTokenSource _stop = new();
    private bool _isConnected;
    private long _lastFrameTicks;

    public IRacingConnection()
        : this(new IRacingLiveDataReader())
    {
    }

    public IRacingConnection(IRacingLiveDataReader reader)
    {
        _reader = reader;
    }

    public event Action? Connected;
    public event Action? Disconnected;

    public bool IsConnected => _isConnected;

    /// <summary>
    /// This is a lazy iterator, so nothing runs until it is enumerated. The finally block closes
    /// the reader when the loop ends by cancellation or when the consumer disposes the enumerator
    /// early.
    /// </summary>
    public IEnumerable<IRacingDataSample> GetDataFeed()
    {
        var token = _stop.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!_reader.IsOpen && !_reader.TryOpen())
                {
                    SetConnected(false);
                    Wait(token, RetryDelayMs);
                    continue;
                }

                if (_reader.TryReadFrame(out var frame) && frame is not null)
                {
                    _lastFrameTicks = Environment.TickCount64;
                    SetConnected(true);
                    yield return new IRacingDataSample
                    {
                        IsConnected = true,
                        Telemetry = frame,
                        SessionData = _reader.SessionData
                    };

                    continue;
                }

                // Frames have stopped while the mapping stayed open, so closing forces TryOpen on
                // the next pass. Disconnecting zeroes _lastFrameTicks, so this fires once per
                // silence rather than on every pass.
                if (_lastFrameTicks != 0 &&
                    Environment.TickCount64 - _lastFrameTicks > StaleFrameTimeoutMs)
                {
                    SetConnected(false);
                    _reader.Close();
                    Wait(token, RetryDelayMs);
                    continue;
                }

                if (!_reader.IsSimRunning)
                {
                    SetConnected(false);
                    Wait(token, RetryDelayMs);
                    continue;
                }

                // With no new frame yet, block up to 250 ms for the data event or cancellation
                // instead of spinning. The result is ignored because the next pass rereads the
                // frame anyway.
                _ = _reader.WaitForData(DataWaitMs, token);
            }
        }
        finally
        {
            _reader.Close();
            SetConnected(false);
        }
    }

    public void Dispose()
    {
        try
        {
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A second Dispose finds the source already disposed and returns without raising
            // Disconnected again.
            return;
        }

        SetConnected(false);
        _stop.Dispose();
    }

    private static void Wait(CancellationToken token, int milliseconds)
    {
        try
        {
            // Wakes early when Dispose cancels the token. If the source is already disposed the
            // handle throws, and a 1 ms sleep stands in so the loop does not spin.
            _ = token.WaitHandle.WaitOne(milliseconds);
        }
        catch (ObjectDisposedException)
        {
            Thread.Sleep(1);
        }
    }

    private void SetConnected(bool connected)
    {
        if (_isConnected == connected)
        {
            return;
        }

        _isConnected = connected;
        if (connected)
        {
            Connected?.Invoke();
            return;
        }

        // Clearing the frame time on each drop means the stale timeout only restarts from the next
        // frame received.
        _lastFrameTicks = 0;
        Disconnected?.Invoke();
    }
}

/// <summary>
/// One element of a feed. Both the live connection and the file replay set IsConnected to true and
/// attach the session data that is current at that frame.
/// </summary>
public sealed class IRacingDataSample
{
    public bool IsConnected { get; init; }
    public IRacingTelemetrySample Telemetry { get; init; } = new();
    public IRacingSessionData SessionData { get; init; } = new();
}
