/*
 * Wraps `System.Diagnostics.Process` to count, close and launch the app's processes by process
 * name. Closing tries the main window first, then kills the process, and reports whether every
 * process exited. It also declares a value record pairing a device GUID with a device type name.
 */
using System.Diagnostics;
using System.IO;
using SimOs.Core.Logging;

namespace SimOs.Core.Installer.Services;

internal sealed class SimHubProcessHost : ISimHubProcessHost
{
    /// <summary>
    /// `GetProcessesByName` expects the name without `.exe`.
    /// </summary>
    private const string SimHubProcessName = "SimHubWPF";

    private readonly ILoggerAdapter<SimHubProcessCoordinator> _logger;

    public SimHubProcessHost(ILoggerAdapter<SimHubProcessCoordinator> logger)
    {
        _logger = logger;
    }

    public bool IsRunning()
    {
        try
        {
            // Only the count is needed, so each handle is disposed at once. A lookup failure is
            // logged and treated as not running.
            var processes = Process.GetProcessesByName(SimHubProcessName);
            foreach (var process in processes)
            {
                process.Dispose();
            }

            return processes.Length > 0;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Failed to check for a running SimHub process: {0}", exception.Message);
            return false;
        }
    }

    public bool CloseAll(out string? executablePath)
    {
        executablePath = null;
        var closedAll = true;

        // Outside any `try`, so a lookup failure here propagates to the caller, unlike in
        // `IsRunning`.
        var processes = Process.GetProcessesByName(SimHubProcessName);
        foreach (var process in processes)
        {
            try
            {
                // Keeps the first readable path. Reading another process's module can throw; that
                // is logged and closing continues.
                executablePath ??= process.MainModule?.FileName;
            }
            catch (Exception exception)
            {
                _logger.LogWarning("Could not read the SimHub executable path: {0}", exception.Message);
            }

            try
            {
                // `CloseMainWindow` returns false when there is no main window, which leads
                // straight to `Kill`. Otherwise the process gets 5 s to exit before being killed.
                if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                {
                    process.Kill();
                }

                // A second 5 s wait confirms exit, so one process can take up to 10 s. A process
                // still alive afterwards makes the result false.
                if (!process.WaitForExit(5000))
                {
                    closedAll = false;
                }
            }
            catch (Exception exception)
            {
                closedAll = false;
                _logger.LogWarning("Failed to close a SimHub process: {0}", exception.Message);
            }
            finally
            {
                process.Dispose();
            }
        }

        return closedAll;
    }

    public bool Start(string executablePath)
    {
        // A missing file returns false before launching. `Process.Start` exceptions propagate, and
        // the coordinator catches them.
        if (!File.Exists(executablePath))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty
        };

        // Launched through the shell from its own folder. A null handle counts as not started.
        // Disposing the handle does not stop the launched process.
        using var process = Process.Start(startInfo);
        return process is not null;
    }
}

internal readonly record struct SimHubDeviceIdentity(Guid DeviceGuid, string DeviceTypeName);
