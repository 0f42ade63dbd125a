namespace SimOs.Services;

/// <summary>
/// Coalesces a one-shot async operation so that exactly one task runs no matter how
/// many times it is requested, and every request observes that same task.
/// </summary>
internal sealed class SingleRunAsyncOperation
{
    private readonly Lazy<Task> _task;

    public SingleRunAsyncOperation(Func<Task> operation)
    {
        // ExecutionAndPublication lets only one caller run the operation. A faulted task is cached
        // as well, so a failed run is never retried.
        _task = new Lazy<Task>(operation, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Task RunAsync() => _task.Value;
}
