using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// The process-lifetime mutex that keeps two simulators from running at once, and the outcome attached to each way of not getting
/// it.
/// </summary>
public sealed class SingleInstanceLock : IDisposable
{
    /// <summary>
    /// The file, in the files directory, of launches that did not get the slot.
    /// </summary>
    public const string HandoffLogFileName = "instance-handoff.log";

    private readonly Mutex _mutex;

    public SingleInstanceLock(string name)
    {
        // Not owned on construction, so creating the lock never takes the slot. Processes using
        // the same name share one mutex.
        _mutex = new Mutex(initiallyOwned: false, name);
    }

    /// <summary>Whether this process owns the mutex and still needs <see cref="Release"/> on shutdown.</summary>
    public bool IsHeld { get; private set; }

    /// <summary>
    /// Tries to take the slot, waiting out <paramref name="handoffWaitLimit"/> when this launch is part of a restart handoff.
    /// </summary>
    /// <param name="isRestartHandoff">
    /// Whether this launch passed <c>SafeStartCommandLine.AfterProcessSwitch</c>. An ordinary launch gets one poll that never blocks.
    /// A handoff launch gets the wait, because it may arrive while the instance it replaces is still shutting down.
    /// </param>
    /// <remarks>
    /// <c>AbandonedMutexException</c> means the previous holder died without releasing it, so it counts as acquired.
    /// </remarks>
    public SingleInstanceOutcome Acquire(bool isRestartHandoff, TimeSpan handoffWaitLimit)
    {
        try
        {
            // TimeSpan.Zero makes this a poll that returns at once.
            IsHeld = _mutex.WaitOne(isRestartHandoff ? handoffWaitLimit : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The abandoned mutex's ownership passes to this thread, so Release must still run.
            IsHeld = true;
        }

        if (IsHeld)
        {
            return SingleInstanceOutcome.Acquired;
        }

        // A handoff that timed out and an ordinary launch refused by a running instance are kept
        // apart for the handoff log.
        return isRestartHandoff ? SingleInstanceOutcome.HandoffTimedOut : SingleInstanceOutcome.ForwardToRunningInstance;
    }

    /// <summary>Releases the mutex when this process owns it. Safe to call more than once, and when nothing is held.</summary>
    public void Release()
    {
        if (!IsHeld)
        {
            return;
        }

        // Cleared first so a repeat call returns early. ReleaseMutex must run on the thread that
        // acquired the mutex, or it throws.
        IsHeld = false;
        _mutex.ReleaseMutex();
    }

    /// <summary>
    /// The one line that is written when this process did not get the slot.
    /// </summary>
    /// <remarks>
    /// <paramref name="waited"/> is how long the launch waited for the mutex.
    /// </remarks>
    public static string DescribeNotAcquired(DateTimeOffset at, int processId, SingleInstanceOutcome outcome, int? awaitedProcessId, TimeSpan waited)
    {
        // "none" when the launch carried no valid --after-pid.
        string awaited = awaitedProcessId?.ToString(CultureInfo.InvariantCulture) ?? "none";
        IFormatProvider formatProvider = CultureInfo.InvariantCulture;
        // Invariant formatting keeps the log stable across locales. A 2.5 s wait prints as "waited
        // 2.500 s".
        return string.Create(formatProvider, $"{at:yyyy-MM-ddTHH:mm:ss.fffzzz} pid {processId} {outcome}: awaited pid {awaited}, waited {waited.TotalSeconds:0.000} s; forwarded to the running instance and exited");
    }

    /// <summary>Appends one line to the handoff log in <paramref name="directory"/>, creating the directory when it does not exist.</summary>
    /// <remarks>
    /// I/O and access errors are swallowed: an unwritable files directory must not stop this process from exiting.
    /// </remarks>
    public static void AppendToHandoffLog(string directory, string line)
    {
        try
        {
            _ = Directory.CreateDirectory(directory);
            // AppendAllText creates the file on first use, and each call adds exactly one line.
            File.AppendAllText(Path.Combine(directory, HandoffLogFileName), line + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The handoff log is best effort.
        }
    }

    public void Dispose()
    {
        // Closes the handle without releasing. Call Release first while IsHeld, or the next launch
        // sees the mutex as abandoned.
        _mutex.Dispose();
    }
}
