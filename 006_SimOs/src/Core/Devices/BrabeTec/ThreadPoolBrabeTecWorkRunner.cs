namespace SimOs.Core.Devices.BrabeTec;

/// <summary>
/// Production <see cref="IBrabeTecWorkRunner"/> implementation that dispatches with the
/// <see cref="Task.Run{TResult}(Func{Task{TResult}})"/> overload — work is queued
/// to the thread pool.
/// </summary>
public sealed class ThreadPoolBrabeTecWorkRunner : IBrabeTecWorkRunner
{
    /// <inheritdoc />
    public Task<T> RunAsync<T>(Func<Task<T>> work) => Task.Run(work);
}
