using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services.Helper;
using SimOs.Shared;

namespace SimOs.Services;

/// <summary>
/// Starts the elevated helper on first use and keeps one session with it until the app exits,
/// so a run asks for administrator permission once. Requests go one at a time over the pipe
/// that the helper serves: one JSON request line, one JSON reply line.
/// </summary>
public sealed class HelperProcessClient(ILoggerAdapter<HelperProcessClient> logger)
{
    private const int ErrorCancelled = 1223;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public async Task<HelperResult> ExecuteAsync(
        HelperCommand command,
        IProgress<ProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_pipe is not { IsConnected: true })
                await StartAsync(cancellationToken).ConfigureAwait(false);

            string? line;
            try
            {
                await _writer!.WriteLineAsync(JsonSerializer.Serialize(command.ToRequest(), HelperClientJsonContext.Default.HelperPipeRequest)).ConfigureAwait(false);
                line = await _reader!.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                line = null;
            }
            catch (OperationCanceledException)
            {
                // A reply still on its way would answer the next request: the session ends here.
                Close();
                throw;
            }

            if (line == null)
                throw SessionEnded();

            var response = JsonSerializer.Deserialize(line, HelperClientJsonContext.Default.HelperPipeResponse)
                ?? throw new InvalidDataException("The helper sent an empty reply.");
            return new HelperResult(response.Status == "ok", response.RebootRequired ?? false, response.Message, response.ErrorCode ?? 0);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Closing the pipe ends the helper's session: it restores the services it stopped and exits.
    /// </summary>
    public async Task ShutdownAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _pipe?.Dispose();
            if (_process != null)
                await _process.WaitForExitAsync().ConfigureAwait(false);
        }
        finally
        {
            Close();
            _gate.Release();
        }
    }

    private async Task StartAsync(CancellationToken cancellationToken)
    {
        Close();
        var pipeName = $"LandeTor_Helper_{Guid.NewGuid():N}";
        try
        {
            _process = Process.Start(HelperLaunch.StartInfo(pipeName));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            throw new HelperElevationDeclinedException("Administrator permission was denied by the user.", ex);
        }

        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(ConnectTimeout);
            await _pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
        }
        _reader = new StreamReader(_pipe, Encoding.UTF8);
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
        logger.LogInformation("Started the elevated helper {Path} (pid {Pid})", HelperLaunch.ExecutablePath, _process?.Id ?? 0);
    }

    /// <summary>
    /// The helper closed the pipe: its exit code tells a refused verification from a failure.
    /// </summary>
    private Exception SessionEnded()
    {
        int? exitCode = _process != null && _process.WaitForExit(ExitWait) ? _process.ExitCode : null;
        Close();
        logger.LogWarning("The elevated helper ended its session (exit code {ExitCode})", exitCode?.ToString() ?? "unknown");
        return exitCode == HelperExitCodes.ServerVerificationRefused
            ? new HelperVerificationRefusedException("The helper could not verify this application and refused it.")
            : new IOException($"The elevated helper ended its session (exit code {exitCode?.ToString() ?? "unknown"}).");
    }

    private void Close()
    {
        // The reader and writer only wrap the pipe; disposing them would flush into a broken one.
        _pipe?.Dispose();
        _process?.Dispose();
        _writer = null;
        _reader = null;
        _pipe = null;
        _process = null;
    }
}
