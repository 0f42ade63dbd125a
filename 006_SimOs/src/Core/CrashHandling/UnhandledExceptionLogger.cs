using SimOs.Core.Logging;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Logs an exception that nothing handled and puts the log on disk, since the process may end next.
/// </summary>
public static class UnhandledExceptionLogger
{
    public static void Log(ILoggerAdapter logger, ApplicationLogWriter logWriter, Exception exception)
    {
        logger.LogCritical(exception, "Unhandled {ExceptionType}: {Message}", exception.GetType().FullName, exception.Message);
        logWriter.Flush();
    }
}
