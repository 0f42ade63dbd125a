using SimOs.Core.Diagnostics;
using SimOs.Core.Logging;
using System.Diagnostics;

namespace SimOs.Services;

/// <summary>
/// Handles Windows session end (logoff/shutdown/restart). Records that the session is ending
/// and runs the teardown under a wall-clock budget, powering down the devices first so that
/// the rest of the teardown can never starve that step.
/// </summary>
[ServiceRegistration]
public sealed class SessionEndCoordinator
{
    private readonly ILoggerAdapter<SessionEndCoordinator> _logger;
    private readonly ExitReasonRecorder? _exitReasons;
    private readonly RunLifetimeMonitor? _runLifetime;
    /// <summary>
    /// Held as an int, not a bool, so Interlocked and Volatile can act on it; 0 means running and 1
    /// means the session is ending.
    /// </summary>
    private int _sessionEnding;

    public SessionEndCoordinator(
        ILoggerAdapter<SessionEndCoordinator> logger,
        ExitReasonRecorder? exitReasons = null,
        RunLifetimeMonitor? runLifetime = null)
    {
        _logger = logger;
        _exitReasons = exitReasons;
        _runLifetime = runLifetime;
    }

    /// <summary>True once Windows has signalled session end (logoff/shutdown/restart).</summary>
    public bool IsSessionEnding => Volatile.Read(ref _sessionEnding) != 0;

    /// <summary>
    /// Called when Windows signals session end. Raises the flag, records the exit reason and
    /// records the run's exit.
    /// </summary>
    public void MarkSessionEnding(string reason)
    {
        // The flag is raised first, so readers of IsSessionEnding see it even if recording the
        // reason or the exit throws.
        Interlocked.Exchange(ref _sessionEnding, 1);
        _exitReasons?.Record(ExitReason.SessionEnd, reason);
        _logger.LogInformation("Session end signalled by Windows ({Reason})", reason);
        _runLifetime?.RecordExit(0);
    }

    /// <summary>
    /// Runs the session-end teardown under a total wall-clock budget, in two phases:
    /// first the device power-down, then the rest of the teardown with whatever is left of the
    /// budget. Each phase is cancelled once its slice is used up; if nothing is left after the
    /// power-down, the remaining teardown is skipped.
    /// </summary>
    /// <param name="powerDownDevices">The power-down of the connected devices.</param>
    /// <param name="remainingTeardown">Everything else SimOS does to wind down gracefully.</param>
    /// <param name="devicePowerDownBudget">Wall-clock slice for the device power-down.</param>
    /// <param name="totalBudget">Hard wall-clock budget for both phases together.</param>
    public async Task RunTeardownAsync(
        Func<CancellationToken, Task> powerDownDevices,
        Func<CancellationToken, Task> remainingTeardown,
        TimeSpan devicePowerDownBudget,
        TimeSpan totalBudget)
    {
        // Both phases are measured from this one timestamp, so time spent powering down is taken
        // out of the total budget.
        var startedAt = Stopwatch.GetTimestamp();
        _logger.LogInformation("Session end teardown started - powering down devices first");

        try
        {
            await RunStageWithinBudgetAsync(powerDownDevices, devicePowerDownBudget);
            _logger.LogInformation("Session end device power-down complete after {Elapsed} ms", (int)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Session end device power-down exceeded its {Budget} ms budget", (int)devicePowerDownBudget.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError("Session end device power-down failed: {Message}", ex.Message);
        }

        // The remainder is whatever the first phase left. With a 5 s total and a power-down that
        // took 4.2 s, the teardown gets 0.8 s.
        var remainingBudget = totalBudget - Stopwatch.GetElapsedTime(startedAt);
        // This also covers a total budget that is smaller than the device slice. The teardown is
        // skipped rather than given a zero or negative wait.
        if (remainingBudget <= TimeSpan.Zero)
        {
            _logger.LogWarning("Session end budget spent on devices - skipping the remaining teardown");
            return;
        }

        try
        {
            await RunStageWithinBudgetAsync(remainingTeardown, remainingBudget);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Session end host teardown exceeded the remaining budget");
        }
        catch (Exception ex)
        {
            _logger.LogError("Session end host teardown failed: {Message}", ex.Message);
        }

        _logger.LogInformation("Session end teardown complete after {Elapsed} ms", (int)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
    }

    /// <summary>
    /// The wait blocks the calling thread instead of using Task.WhenAny, so the budget is enforced
    /// even when no continuation can get scheduled during session end.
    /// </summary>
    private static async Task RunStageWithinBudgetAsync(Func<CancellationToken, Task> action, TimeSpan budget)
    {
        using var cts = new CancellationTokenSource();
        // The action starts before the wait begins, so the time it spends running synchronously
        // before its first await is not counted against the budget.
        var stage = action(cts.Token);
        // If the task has already completed, the wait handle is never created.
        if (!stage.IsCompleted && !((IAsyncResult)stage).AsyncWaitHandle.WaitOne(budget))
        {
            // The token is cancelled before the exception is thrown, so a stage that watches it
            // can stop. A stage that ignores the token just keeps running after it has been
            // abandoned.
            cts.Cancel();
            throw new OperationCanceledException(cts.Token);
        }

        await stage;
    }
}
