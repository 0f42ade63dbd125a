/*
 * Runs a shutdown delegate on the thread pool, waits up to a limit, then calls release whether or
 * not it finished. On a live dispatcher thread the wait pumps a nested message loop so UI work the
 * task queues can still run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SimOs.Core.Diagnostics;

public static class ExitCompletion
{
    public static bool Complete(Func<Task> stop, TimeSpan limit, Action release)
    {
        var completed = Wait(Task.Run(stop), limit);
        release();
        return completed;
    }

    private static bool Wait(Task task, TimeSpan limit)
    {
        var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
        // An already finished task, a thread without a dispatcher, or a dispatcher shutting down
        // gets a plain blocking wait.
        if (task.IsCompleted || dispatcher is null || dispatcher.HasShutdownStarted)
            return WaitBlocking(task, limit);

        var frame = new DispatcherFrame();
        // This timer constructor starts the timer, which ends the frame at the limit; the
        // continuation ends it sooner, on the dispatcher thread, when the task finishes.
        var deadline = new DispatcherTimer(limit, DispatcherPriority.Send, delegate { frame.Continue = false; }, dispatcher);
        _ = task.ContinueWith(
            _ => dispatcher.BeginInvoke(DispatcherPriority.Send, new Func<bool>(() => frame.Continue = false)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            Dispatcher.PushFrame(frame);
        }
        catch (InvalidOperationException)
        {
            return WaitBlocking(task, limit);
        }
        finally
        {
            deadline.Stop();
        }

        return task.IsCompleted;
    }

    private static bool WaitBlocking(Task task, TimeSpan limit)
    {
        try
        {
            return task.Wait(limit);
        }
        catch (AggregateException)
        {
            // A faulted task has still finished, so it counts as completed.
            return true;
        }
    }
}
