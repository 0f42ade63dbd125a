using System;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Touch input service that receives touch events from the Display Handler
/// via named pipe.
/// </summary>
/// <remarks>
/// The pipe name carries an optional device suffix so that each device can be
/// given its own pipe.
/// </remarks>
public sealed class TouchInputService : ITouchInputService, IAsyncDisposable
{
    /// <summary>
    /// Base name for the named pipe. The device suffix is appended to create a unique pipe name.
    /// </summary>
    private const string BasePipeName = "LandeTor_DashboardTouch";

    /// <summary>
    /// Tracks the effective pipe name for this instance (with device suffix if applicable).
    /// </summary>
    private string _pipeName = BasePipeName;

    private readonly ILogger<TouchInputService> _logger;
    private CancellationTokenSource? _cts;
    private volatile bool _isDisposed;

    // Pipe connection state
    private NamedPipeClientStream? _pipeClient;
    private Task? _readTask;
    /// <summary>
    /// Reused for every event, so reads must stay one at a time; the read loop is the only caller.
    /// </summary>
    private readonly byte[] _eventBuffer = new byte[24];

    /// <summary>
    /// Event raised when a touch event is received from the Display Handler.
    /// </summary>
    public event Action<TouchEvent>? TouchReceived;

    /// <summary>
    /// Whether the pipe connection is currently active.
    /// </summary>
    public bool IsConnected => _pipeClient?.IsConnected ?? false;

    /// <summary>
    /// Gets the number of touch events received since the service started.
    /// </summary>
    public long EventsReceived { get; private set; }

    /// <summary>
    /// Creates a new TouchInputService instance.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    public TouchInputService(ILogger<TouchInputService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Starts the background task that connects to the named pipe and receives touch events.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await StartAsync(null, cancellationToken);
    }

    /// <summary>
    /// Starts the background task with an optional device suffix for pipe naming.
    /// </summary>
    /// <param name="deviceSuffix">
    /// Optional device suffix. If null/empty, uses base pipe name.
    /// If provided, uses {BasePipeName}_{deviceSuffix}.
    /// </param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    public async Task StartAsync(string? deviceSuffix, CancellationToken cancellationToken = default)
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(TouchInputService));
        }

        // A second start is ignored rather than replacing the running loop; only StopAsync clears
        // the task, so a restart must come after a stop.
        if (_readTask != null)
        {
            _logger.LogWarning("TouchInputService is already running");
            return;
        }

        // An empty suffix counts like null, so the base pipe name is used rather than one ending
        // in an underscore.
        _pipeName = string.IsNullOrEmpty(deviceSuffix) 
            ? BasePipeName 
            : $"{BasePipeName}_{deviceSuffix}";

        // Linked so that either the caller's token or StopAsync can end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _logger.LogInformation("Starting touch input service for pipe: {PipeName}", _pipeName);

        _readTask = Task.Run(() => ReadLoopAsync(_cts.Token), _cts.Token);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Stops the read loop and waits for it to complete.
    /// </summary>
    public async Task StopAsync()
    {
        // Swapping the source out first means that concurrent or repeated stops cancel and dispose
        // it only once.
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts == null)
        {
            return;
        }

        _logger.LogInformation("Stopping touch input service");

        await cts.CancelAsync();

        if (_readTask != null)
        {
            try
            {
                // Cancellation may not end a read blocked on the pipe, so the wait is capped at
                // two seconds; the pipe is disposed afterwards in either case.
                await _readTask.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException)
            {
                // Expected when canceled
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Touch read task did not complete in time");
            }
            // Cleared even after a timeout, so a later start can launch a new loop while the old
            // one may still be winding down.
            _readTask = null;
        }

        DisconnectPipe();

        cts.Dispose();
        _logger.LogInformation("Touch input service stopped. Events received: {Count}", EventsReceived);
    }

    /// <summary>
    /// Disposes resources asynchronously.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // Set before stopping so that the read loop's condition fails and a concurrent start
        // throws.
        _isDisposed = true;
        await StopAsync();

        // StopAsync has already taken and disposed the source, so this usually finds null.
        Interlocked.Exchange(ref _cts, null)?.Dispose();
    }

    /// <summary>
    /// Main read loop for the pipe.
    /// Handles connection, reading, and reconnection.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // Runs until cancelled or disposed, reconnecting after each failure, so a display process
        // that restarts is picked up again.
        while (!ct.IsCancellationRequested && !_isDisposed)
        {
            try
            {
                // Ensure connected
                if (!IsConnected)
                {
                    if (!await TryConnectAsync(ct))
                    {
                        // Wait before retry
                        await Task.Delay(1000, ct);
                        // Skips reading until a connection succeeds; with one attempt every two
                        // seconds plus the one-second pause, a missing server is retried about
                        // every three seconds.
                        continue;
                    }
                }

                // Read next event
                await TryReadEventAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (System.IO.IOException ioEx)
            {
                _logger.LogDebug("Touch pipe disconnected: {Message}", ioEx.Message);
                // A broken or closed pipe is expected when the server exits, so it is logged at
                // debug level and reconnected at once without a delay.
                DisconnectPipe();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in touch read loop");
                DisconnectPipe();
                // The pause stops an error that keeps recurring from spinning the loop; if
                // cancellation arrives during the delay, the exception ends the loop.
                await Task.Delay(1000, ct);
            }
        }
    }

    /// <summary>
    /// Attempts to connect to the touch pipe.
    /// </summary>
    private async Task<bool> TryConnectAsync(CancellationToken ct)
    {
        try
        {
            _pipeClient = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.In,
                PipeOptions.Asynchronous);

            _logger.LogDebug("Attempting to connect to touch pipe: {PipeName}", _pipeName);

            // Connect with short timeout to allow retries
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps each connect attempt at two seconds so the loop can notice cancellation and log
            // retries.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));

            try
            {
                await _pipeClient.ConnectAsync(timeoutCts.Token);
                _logger.LogInformation("Connected to touch pipe");
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout, will retry
                DisconnectPipe();
                // A timeout counts as a failed attempt. Cancellation by the caller is not caught
                // here and is rethrown by the outer catch's filter path to end the loop.
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Failed to connect to touch pipe: {Message}", ex.Message);
            DisconnectPipe();
            return false;
        }
    }

    /// <summary>
    /// Attempts to read a single 24-byte touch event from the pipe.
    /// </summary>
    private async Task<bool> TryReadEventAsync(CancellationToken ct)
    {
        if (_pipeClient is null || !_pipeClient.IsConnected)
        {
            return false;
        }

        int totalRead = 0;
        // A pipe read may return fewer bytes than asked for, so reading continues until the whole
        // 24-byte frame is in the buffer.
        while (totalRead < 24)
        {
            int read = await _pipeClient.ReadAsync(
                _eventBuffer.AsMemory(totalRead, 24 - totalRead),
                ct);

            // A zero-byte read means the server closed its end; throwing lets the loop dispose the
            // pipe and reconnect.
            if (read == 0)
            {
                // Pipe closed by server
                throw new System.IO.IOException("Pipe closed by server");
            }

            totalRead += read;
        }

        // Parse the touch event
        var evt = TouchEvent.Deserialize(_eventBuffer);
        // Counted even when no dispatcher exists to deliver the event.
        EventsReceived++;

        // Raise event on UI thread
        var dispatcher = Application.Current?.Dispatcher;
        // With no application or a dispatcher shutting down, the event is dropped, but the read
        // still counts as a success.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return true;
        }

        // Posted without waiting, so a slow handler never blocks the pipe reader; evt is captured,
        // not the buffer, so the next read cannot change it.
        dispatcher.BeginInvoke(() =>
        {
            try
            {
                TouchReceived?.Invoke(evt);
            }
            catch (Exception ex)
            {
                // Handler errors are logged here because nothing awaits the posted call.
                _logger.LogError(ex, "Error in touch event handler");
            }
        });

        return true;
    }

    /// <summary>
    /// Disconnects the pipe.
    /// </summary>
    private void DisconnectPipe()
    {
        if (_pipeClient != null)
        {
            try
            {
                _pipeClient.Dispose();
            }
            catch
            {
                // Ignore dispose errors
            }
            // Nulling the field makes IsConnected false, which sends the loop back to connecting.
            _pipeClient = null;
        }
    }
}
