/*
 * Closes every running SimHub instance through a process host and can later relaunch the
 * executable that a close reported. Restart acts only on a path that Close remembered, and clears
 * that path first.
 */
using System.ComponentModel;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Services;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// Closes the running SimHub and, when asked, starts the executable it closed back up.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IWheelCheckSimHub))]
public sealed class WheelCheckSimHub : IWheelCheckSimHub
{
    readonly ISimHubProcessHost _host;
    string? _closedExePath;

    public WheelCheckSimHub(ILoggerAdapter<SimHubProcessCoordinator> logger)
    {
        _host = new SimHubProcessHost(logger);
    }

    public bool IsRunning() => _host.IsRunning();

    public bool Close()
    {
        var running = _host.CloseAll(out var exePath);
        // Keeps the first non-null path until Restart clears it.
        _closedExePath ??= exePath;
        return running;
    }

    public void Restart()
    {
        var exePath = _closedExePath;
        _closedExePath = null;

        // Skipped when no path was remembered or SimHub is already running again.
        if (exePath is null || _host.IsRunning())
            return;

        try
        {
            _host.Start(exePath);
        }
        catch (Win32Exception)
        {
            // A failed relaunch is left alone.
        }
        catch (InvalidOperationException)
        {
        }
    }
}
