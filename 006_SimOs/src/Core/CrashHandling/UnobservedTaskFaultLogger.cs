using SimOs.Core.Logging;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Logs a faulted task that nobody awaited, then marks it observed so it cannot end the process.
/// </summary>
public static class UnobservedTaskFaultLogger
{
    public static void Log(ILoggerAdapter logger, UnobservedTaskExceptionEventArgs e)
    {
        foreach (var exception in e.Exception.Flatten().InnerExceptions)
        {
            logger.LogError(exception, "A task faulted and nothing observed it");
        }

        e.SetObserved();
    }
}
