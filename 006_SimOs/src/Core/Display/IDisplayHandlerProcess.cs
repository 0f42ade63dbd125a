/*
 * Contract for a display handler process. It starts with a config and stops, reports whether it is
 * running, its process id and its parked state, and raises events when the process exits or
 * restarts run out.
 */
namespace SimOs.Core.Display;

public interface IDisplayHandlerProcess : IAsyncDisposable
{
    bool IsRunning { get; }

    int? ProcessId { get; }

    bool IsParked { get; }

    int ParkedExitCode { get; }

    event Action<int>? ProcessExited;

    event Action? RestartsExhausted;

    Task<bool> StartAsync(DisplayHandlerStartupConfig config, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    void NotifyDisplayReturned();
}
