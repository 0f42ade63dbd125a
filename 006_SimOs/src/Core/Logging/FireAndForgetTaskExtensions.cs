namespace SimOs.Core.Logging;

/// <summary>
/// Starts work that nobody awaits: a fault is logged under the operation's name instead of going
/// unobserved, and a cancellation is left alone.
/// </summary>
public static class FireAndForgetTaskExtensions
{
    public static void FireAndForget(this Task task, ILoggerAdapter logger, string operation)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(logger);
        task.ContinueWith(
            t => logger.LogError(t.Exception!.GetBaseException(), "{0} failed", operation),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
