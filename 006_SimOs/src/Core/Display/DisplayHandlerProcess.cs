// Launcher for the display handler program (SimOS.DisplayHandler.exe in <app>/display/), which reads
// the shared frames and drives the wheel screen. The handler itself is not in this repository, so
// the command line Launch passes it (its option names and value forms) is a stand-in, written from
// DisplayHandlerStartupConfig, and need not be the one the handler reads.
using System.Diagnostics;
using System.Globalization;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Starts and watches one display handler process. An unexpected exit restarts it until the
/// restart budget is spent; then the process is parked with its last exit code and
/// <see cref="RestartsExhausted"/> is raised. Where no handler is installed, StartAsync reports
/// that and returns false.
/// </summary>
public sealed class DisplayHandlerProcess : IDisplayHandlerProcess
{
    private const string HandlerFileName = "SimOS.DisplayHandler.exe";
    private const int MaxRestarts = 3;
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);

    private readonly ILoggerAdapter<DisplayHandlerProcess> _logger;
    private readonly string _deviceSuffix;
    private readonly Func<bool> _isSessionEnding;
    private readonly object _gate = new();
    private Process? _process;
    private DisplayHandlerStartupConfig? _config;
    private int _restarts;
    private bool _stopping;
    private bool _disposed;

    public DisplayHandlerProcess(ILoggerAdapter<DisplayHandlerProcess> logger, string deviceSuffix, Func<bool>? isSessionEnding = null)
    {
        _logger = logger;
        _deviceSuffix = deviceSuffix ?? string.Empty;
        _isSessionEnding = isSessionEnding ?? (() => false);
    }

    /// <summary>Where the handler is expected: the display folder next to the app.</summary>
    public static string HandlerPath => Path.Combine(AppContext.BaseDirectory, "display", HandlerFileName);

    public bool IsRunning
    {
        get
        {
            lock (_gate)
                return _process is { } process && !HasExited(process);
        }
    }

    public int? ProcessId
    {
        get
        {
            lock (_gate)
                return _process is { } process && !HasExited(process) ? process.Id : null;
        }
    }

    public bool IsParked { get; private set; }

    public int ParkedExitCode { get; private set; }

    public event Action<int>? ProcessExited;

    public event Action? RestartsExhausted;

    public async Task<bool> StartAsync(DisplayHandlerStartupConfig config, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (_disposed)
            return false;

        if (!File.Exists(HandlerPath))
        {
            _logger.LogWarning("The display handler is not installed ({Path}); the wheel screen gets no frames", HandlerPath);
            return false;
        }

        await StopAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _config = config;
            _restarts = 0;
            _stopping = false;
            IsParked = false;
            ParkedExitCode = 0;
        }
        return Launch();
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        Process? process;
        lock (_gate)
        {
            _stopping = true;
            process = _process;
            _process = null;
        }
        if (process is null)
            return;

        try
        {
            if (!HasExited(process))
            {
                process.Kill(entireProcessTree: true);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(StopTimeout);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            _logger.LogWarning("Display handler {Suffix} did not stop cleanly: {Message}", _deviceSuffix, ex.Message);
        }
        finally
        {
            process.Exited -= OnProcessExited;
            process.Dispose();
        }
    }

    public void NotifyDisplayReturned()
    {
        lock (_gate)
        {
            IsParked = false;
            _restarts = 0;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
    }

    private bool Launch()
    {
        DisplayHandlerStartupConfig? config;
        lock (_gate)
            config = _config;
        if (config is null || _disposed)
            return false;

        var startInfo = new ProcessStartInfo(HandlerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(HandlerPath)!,
        };
        // Stand-in command line: the handler's own options are not in the repository.
        var args = startInfo.ArgumentList;
        args.Add("--display-path"); args.Add(config.DisplayPath);
        args.Add("--display-type"); args.Add(config.DisplayType.ToString());
        args.Add("--width"); args.Add(config.Width.ToString(CultureInfo.InvariantCulture));
        args.Add("--height"); args.Add(config.Height.ToString(CultureInfo.InvariantCulture));
        args.Add("--pixel-format"); args.Add(config.PixelFormat.ToString());
        args.Add("--fps"); args.Add(config.TargetFps.ToString(CultureInfo.InvariantCulture));
        args.Add("--shared-memory"); args.Add(config.SharedMemoryName);
        args.Add("--suffix"); args.Add(_deviceSuffix);
        args.Add("--mjpeg"); args.Add(config.MjpegEnabled ? "1" : "0");
        args.Add("--partial-updates"); args.Add(config.PartialUpdatesEnabled ? "1" : "0");
        args.Add("--ipc-timeout-ms"); args.Add(config.IpcTimeoutMs.ToString(CultureInfo.InvariantCulture));
        args.Add("--parent-pid"); args.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += OnProcessExited;
        try
        {
            if (!process.Start())
            {
                process.Dispose();
                _logger.LogError("Display handler {Suffix} did not start", _deviceSuffix);
                return false;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            process.Exited -= OnProcessExited;
            process.Dispose();
            _logger.LogError(ex, "Display handler {Suffix} could not be started", _deviceSuffix);
            return false;
        }

        lock (_gate)
        {
            _process = process;
            _stopping = false;
        }
        _logger.LogInformation("Display handler {Suffix} started (pid {Pid}) for {Display}", _deviceSuffix, process.Id, config.DisplayPath);
        return true;
    }

    private async void OnProcessExited(object? sender, EventArgs e)
    {
        if (sender is not Process process)
            return;

        int exitCode;
        bool restart;
        bool exhausted = false;
        lock (_gate)
        {
            if (!ReferenceEquals(process, _process))
                return;
            exitCode = process.ExitCode;
            _process = null;
            restart = !_stopping && !_disposed && !_isSessionEnding() && exitCode != DisplayHandlerExitCodes.Success;
            if (restart && _restarts >= MaxRestarts)
            {
                restart = false;
                exhausted = true;
                IsParked = true;
                ParkedExitCode = exitCode;
            }
            else if (restart)
            {
                _restarts++;
            }
        }
        process.Exited -= OnProcessExited;
        process.Dispose();

        _logger.LogWarning("Display handler {Suffix} exited with code {Code}", _deviceSuffix, exitCode);
        ProcessExited?.Invoke(exitCode);

        if (exhausted)
        {
            _logger.LogError("Display handler {Suffix} exhausted its {Max} restarts; parked with exit code {Code}", _deviceSuffix, MaxRestarts, exitCode);
            RestartsExhausted?.Invoke();
            return;
        }
        if (!restart)
            return;

        await Task.Delay(RestartDelay).ConfigureAwait(false);
        lock (_gate)
        {
            if (_stopping || _disposed)
                return;
        }
        Launch();
    }

    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }
}
