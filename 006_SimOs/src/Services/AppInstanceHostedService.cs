using SimOs.Core.Logging;
using SimOs.Services.Sharing;

using System.IO;
using System.IO.Pipes;

using Microsoft.Extensions.Hosting;

namespace SimOs.Services;

/// <summary>
/// Listens on a private named pipe for a second launch that asks the running
/// instance to show its window or to take a file for import.
/// </summary>
public sealed class AppInstanceHostedService : IAppInstanceHostedService, IHostedService, IDisposable, IAsyncDisposable
{
    // HResult of ERROR_NO_DATA (232), the pipe error for a client that has
    // connected and departed before the listener is ready for it. Anything else
    // out of an accept wait — ObjectDisposedException once the pipe is torn
    // down — is handled by its own catch.
    private const int ErrorNoDataHResult = unchecked((int)0x800700E8);

    /// <summary>
    /// The longest a peer may take to deliver its message, from its connection to
    /// the end of the read. The accept loop handles one client at a time, so one
    /// that connects and falls silent without disconnecting would otherwise
    /// occupy the listener for as long as it held the pipe.
    /// </summary>
    internal static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    private readonly IMainWindowActivator _activator;
    private readonly IImportCandidateQueue _importCandidates;
    private readonly ILoggerAdapter<AppInstanceHostedService> _logger;
    private readonly string _pipeName;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Cancelled once at teardown; it ends both the accept wait and any read in progress.
    /// </summary>
    private readonly CancellationTokenSource _stopSource = new();
    /// <summary>
    /// Guards _pipeServer so that replacing and detaching the server never run together.
    /// </summary>
    private readonly object _serverGate = new();

    private NamedPipeServerStream? _pipeServer;
    /// <summary>
    /// 0 or 1, set by Interlocked so that start and teardown each run at most once.
    /// </summary>
    private int _started;
    private int _disposed;

    public AppInstanceHostedService(
        IMainWindowActivator activator,
        IImportCandidateQueue importCandidates,
        ILoggerAdapter<AppInstanceHostedService> logger)
        : this(AppInstanceChannel.PipeName, activator, importCandidates, logger)
    {
    }

    internal AppInstanceHostedService(
        string pipeName,
        IMainWindowActivator activator,
        IImportCandidateQueue importCandidates,
        ILoggerAdapter<AppInstanceHostedService> logger,
        TimeProvider? timeProvider = null)
    {
        _pipeName = pipeName;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _activator = activator;
        _importCandidates = importCandidates;
        _logger = logger;
    }

    /// <summary>
    /// Whether the channel has been started and not yet torn down. Stopping turns
    /// this off just as much as disposal does.
    /// </summary>
    public bool IsListening => Volatile.Read(ref _started) == 1 && Volatile.Read(ref _disposed) == 0;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            // Already started; a second StartAsync must not open a second server.
            return Task.CompletedTask;
        }

        try
        {
            // Fails if another process already holds the name, for example a copy already running.
            _pipeServer = AppInstanceChannel.CreateServer(_pipeName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Could not create the channel. The rest of the app, and every other
            // hosted service, starts regardless.
            _logger.LogError("Instance activation listener could not open {PipeName}: {Message}", _pipeName, ex.Message);
            // Not listening, so IsListening must report false.
            Interlocked.Exchange(ref _started, 0);
            return Task.CompletedTask;
        }

        // Capture the reference for the background loop.
        var server = _pipeServer;

        // Task.Run so the listen loop does not hold up host startup.
        _ = Task.Run(() => ListenAsync(server, _stopSource.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await ShutDownAsync();
    }

    /// <summary>
    /// Tears the listener down so server.WaitForConnectionAsync returns and
    /// _pipeServer is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ShutDownAsync();
    }

    /// <summary>
    /// Synchronous teardown for callers that cannot await.
    /// </summary>
    public void Dispose()
    {
        // Only the caller that wins BeginShutDown disposes, so the sync and async paths never
        // dispose twice.
        if (!BeginShutDown(out var server))
        {
            return;
        }

        server?.Dispose();
        _stopSource.Dispose();
    }

    private async Task ShutDownAsync()
    {
        if (!BeginShutDown(out var server))
        {
            return;
        }

        if (server != null)
        {
            await server.DisposeAsync();
        }

        _stopSource.Dispose();
    }

    /// <summary>Signals the listen loop and detaches the server so exactly one caller tears it down.</summary>
    private bool BeginShutDown(out NamedPipeServerStream? server)
    {
        server = null;
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            // Only the first caller tears down.
            return false;
        }

        // Cancellation comes before the server is detached so the loop sees the token as it wakes.
        _stopSource.Cancel();

        // Detach under the same lock ReplaceServer uses so exactly one
        // teardown wins.
        lock (_serverGate)
        {
            server = _pipeServer;
            _pipeServer = null;
        }

        return true;
    }

    /// <summary>
    /// Replaces a server whose client was connected and gone before the loop learned
    /// of it — IOException 232. Once that happens no later connection will reach the
    /// old one either.
    /// </summary>
    /// <returns>
    /// The server the loop should wait on next, or <c>null</c> when the instance has
    /// been disposed or a new server could not be opened; the loop stops in either
    /// case.
    /// </returns>
    private NamedPipeServerStream? ReplaceServer(NamedPipeServerStream stale)
    {
        lock (_serverGate)
        {
            // Checked under the lock: once BeginShutDown has detached the server, no new one may
            // be created that nothing would dispose.
            if (Volatile.Read(ref _disposed) == 1)
            {
                // Disposed in the gap; nothing is left to wait on.
                return null;
            }

            // Dispose under the same lock BeginShutDown uses to detach the server.
            stale.Dispose();
            try
            {
                var fresh = AppInstanceChannel.CreateServer(_pipeName);
                _pipeServer = fresh;
                return fresh;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The name has been taken since the old server was released, or the
                // channel could not be opened. The running instance has lost its
                // channel, as when it never opens at all.
                _logger.LogError(
                    "Instance activation listener could not reopen {PipeName}: {Message}",
                    _pipeName,
                    ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// The accept loop, internal so a test can run it against a private pipe without
    /// the host. It serves one request at a time; a failure within a request is
    /// contained in ServeRequestAsync.
    /// </summary>
    internal async Task ListenAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Returns with a client connected, or throws; each outcome below decides whether
                // the loop goes on.
                await server.WaitForConnectionAsync(cancellationToken);
            }
            catch (IOException ex) when (ex.HResult == ErrorNoDataHResult)
            {
                // A client connected and left before this wait was signalled. No
                // further connection reaches this server, so it is replaced.
                var replacement = ReplaceServer(server);
                if (replacement == null)
                {
                    break;
                }

                server = replacement;
                continue;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // The server has been torn down.
                break;
            }
            catch (IOException ex)
            {
                // The only thing this loop can do about a channel it can no
                // longer accept connections on is stop listening — the running
                // instance still works, only activation is lost.
                _logger.LogWarning(
                    "Instance activation listener stopped accepting requests: {Message}",
                    ex.Message);
                break;
            }

            // Never throws, since ServeRequestAsync contains its own failures, so one bad request
            // cannot end the loop.
            await ServeRequestAsync(server, cancellationToken);

            try
            {
                // Frees the single instance for the next client; without it WaitForConnectionAsync
                // fails on a pipe still connected.
                server.Disconnect();
            }
            catch (ObjectDisposedException)
            {
                // Nothing serves the activation channel once its server is torn
                // down, so there is no one left to wait on.
                break;
            }
            catch (InvalidOperationException)
            {
                // The pipe is no longer connected.
                break;
            }
        }
    }

    private async Task ServeRequestAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        try
        {
            // A peer that connects and stalls must not hold the loop forever. The
            // deadline covers the whole read, not each buffer of it.
            using var readDeadline = new CancellationTokenSource(ReadTimeout, _timeProvider);
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, readDeadline.Token);
            // Returns at most MaxBytes + 1 bytes; anything over MaxBytes is rejected by TryParse
            // as too long.
            var bytes = await ReadMessageAsync(server, readCancellation.Token);
            var message = AppInstanceMessage.TryParse(bytes, out var rejection, out var importPathRefused);

            if (message == null)
            {
                _logger.LogWarning(
                    "Rejected an instance message of {ByteCount} bytes: {Reason}",
                    bytes.Length,
                    rejection);

                // A refused import path still came from a second launch: raise the
                // window for it.
                if (importPathRefused)
                {
                    _activator.ActivateMainWindow();

                    // Then refuse out loud: the user who launched the file still has to
                    // find out why nothing appeared.
                    _importCandidates.ReportRefusedPath();
                }

                return;
            }

            // Enqueuing a file does not activate the window here; only a plain request, or a
            // refused path, raises it.
            if (message is { Type: AppInstanceMessageType.OpenImportCandidate, Path: { } candidate })
            {
                _logger.LogInformation("A second launch offered an LED profile file for import");
                _importCandidates.Enqueue(candidate);
            }
            else
            {
                _logger.LogInformation("A second launch asked for the main window");
                _activator.ActivateMainWindow();
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Rejected an instance message that was not sent within {Seconds} seconds",
                ReadTimeout.TotalSeconds);
        }
        catch (OperationCanceledException)
        {
            // Shutdown; nothing to report.
        }
        catch (Exception ex)
        {
            _logger.LogError("Instance activation request failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Reads to EOF, up to one byte past the cap, so an oversized message reaches the
    /// parser as oversized rather than truncated into something that parses.
    /// </summary>
    /// <remarks>
    /// On a byte-mode pipe a single read may return only what has arrived so far,
    /// while a message is free to be sent in several writes; reading to EOF keeps a
    /// write boundary inside one message from being taken for the end of it.
    /// </remarks>
    private static async Task<byte[]> ReadMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        // A buffer of 4097 bytes: filling all of them means the peer sent more than 4096.
        var buffer = new byte[AppInstanceMessage.MaxBytes + 1];
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken);
            if (read == 0)
            {
                break;
            }

            filled += read;
        }

        // An empty array when the peer closed without writing; it is rejected as not being a JSON
        // object.
        return buffer[..filled];
    }
}
