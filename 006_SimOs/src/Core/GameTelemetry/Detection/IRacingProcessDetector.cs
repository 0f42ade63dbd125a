/*
 * Reports whether the iRacing sim is running by looking up processes with its fixed name; a failed
 * lookup is logged and reported as not running.
 */
using System.Diagnostics;
using SimOs;
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Checks whether iRacing's sim process is running.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IIRacingProcessDetector))]
public sealed class IRacingProcessDetector : IIRacingProcessDetector
{
    private const string SimProcessName = "iRacingSim64DX11";
    private readonly ILoggerAdapter<IRacingProcessDetector> _logger;

    public IRacingProcessDetector(ILoggerAdapter<IRacingProcessDetector> logger) => _logger = logger;

    public bool IsRunning()
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(SimProcessName);

            foreach (Process process in processes)
            {
                // The returned processes are only counted, so each is disposed before the count is
                // read; the array's Length stays valid after disposal.
                process.Dispose();
            }

            return processes.Length > 0;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Failed to check for a running iRacing process: {Error}", e.Message);
            return false;
        }
    }
}
