using System.Diagnostics;
using SimOs;
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Checks whether a supported game's process is running by querying the registered process
/// names for that game key.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameProcessDetector))]
public sealed class GameProcessDetector : IGameProcessDetector
{
    private readonly ILoggerAdapter<GameProcessDetector> _logger;
    private readonly IProcessSource _processSource;

    /// <summary>
    /// Guards the attached game, which FindFirstRunning reads, releases and replaces.
    /// </summary>
    private readonly object _attachedGate = new();
    private AttachedGame? _attached;

    public GameProcessDetector(ILoggerAdapter<GameProcessDetector> logger)
        : this(logger, new SystemProcessSource()) { }

    internal GameProcessDetector(ILoggerAdapter<GameProcessDetector> logger, IProcessSource processSource)
    {
        _logger = logger;
        _processSource = processSource;
    }

    public bool IsRunning(string gameKey)
    {
        var processNames = GameDefinition.GetByKey(gameKey)?.ProcessNames;

        // An unknown key, or one with no process names, counts as not running.
        return processNames is { Length: > 0 } && IsAnyRunning(processNames);
    }

    /// <summary>
    /// Returns the key of the first game, in preference order, whose process is running, or
    /// null when none is. While the process attached on an earlier call belongs to the first
    /// key and has not exited, it is returned without enumerating the process table again.
    /// </summary>
    public string? FindFirstRunning(IReadOnlyList<string> gameKeys)
    {
        lock (_attachedGate)
        {
            try
            {
                var attached = _attached;
                // Only the first key can use the fast path. If a lower-preference game is
                // attached, the process table is enumerated again, so a higher-preference game
                // that starts later is still found.
                if (attached is not null
                    && gameKeys.Count > 0
                    && gameKeys[0] == attached.GameKey
                    && !attached.Process.HasExited)
                {
                    return attached.GameKey;
                }

                // The old handle is released before the new scan, so at most one handle is ever
                // retained.
                ReleaseAttached();
                return Attach(gameKeys);
            }
            catch (Exception e)
            {
                // After a failure nothing stays attached, and the next call scans from scratch.
                ReleaseAttached();
                _logger.LogWarning("Failed to check for a running game process: {Error}", e.Message);
                return null;
            }
        }
    }

    private string? Attach(IReadOnlyList<string> gameKeys)
    {
        IReadOnlyList<IProcessHandle> processes = _processSource.GetProcesses();
        AttachedGame? attached = null;

        try
        {
            attached = FindFirst(gameKeys, processes);
            return attached?.GameKey;
        }
        finally
        {
            // Every handle that is not being retained must be released; the attached one
            // stays alive and is disposed by the next ReleaseAttached.
            foreach (IProcessHandle process in processes)
            {
                // Reference equality keeps exactly the matched handle alive, even when other
                // processes share its name.
                if (attached is null || !ReferenceEquals(process, attached.Process))
                {
                    process.Dispose();
                }
            }

            // This is set in the finally block, so the retained handle is always recorded even if
            // matching throws partway through.
            _attached = attached;
        }
    }

    private static AttachedGame? FindFirst(IReadOnlyList<string> gameKeys, IReadOnlyList<IProcessHandle> processes)
    {
        // Keys are checked in the caller's order and then by each key's process-name order. The
        // first match ends the search.
        foreach (string gameKey in gameKeys)
        {
            var processNames = GameDefinition.GetByKey(gameKey)?.ProcessNames;
            if (processNames is null)
            {
                continue;
            }

            foreach (string processName in processNames)
            {
                foreach (IProcessHandle process in processes)
                {
                    // Process names are compared without regard to case.
                    if (string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new AttachedGame(gameKey, process);
                    }
                }
            }
        }

        return null;
    }

    private void ReleaseAttached()
    {
        _attached?.Process.Dispose();
        _attached = null;
    }

    internal bool IsAnyRunning(IReadOnlyList<string> processNames)
    {
        try
        {
            foreach (string processName in processNames)
            {
                // Handles are disposed before the count is checked. Only the array length is used
                // afterwards.
                Process[] processes = Process.GetProcessesByName(processName);

                foreach (Process process in processes)
                {
                    process.Dispose();
                }

                if (processes.Length > 0)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Failed to check for a running game process: {Error}", e.Message);
            return false;
        }
    }

    /// <param name="Process">
    /// Retained while attached and disposed when released.
    /// </param>
    private sealed record AttachedGame(string GameKey, IProcessHandle Process);
}

/// <summary>
/// Enumerates the system process table.
/// </summary>
internal sealed class SystemProcessSource : IProcessSource
{
    /// <summary>
    /// Each Process is wrapped in a handle, and the caller owns and must dispose every handle
    /// returned.
    /// </summary>
    public IReadOnlyList<IProcessHandle> GetProcesses()
    {
        Process[] processes = Process.GetProcesses();
        var handles = new IProcessHandle[processes.Length];
        for (int i = 0; i < processes.Length; i++)
        {
            handles[i] = new SystemProcessHandle(processes[i]);
        }

        return handles;
    }
}

internal sealed class SystemProcessHandle : IProcessHandle
{
    private readonly Process _process;

    public SystemProcessHandle(Process process)
    {
        _process = process;
    }

    public string ProcessName => _process.ProcessName;

    public bool HasExited => _process.HasExited;

    public void Dispose() => _process.Dispose();
}
