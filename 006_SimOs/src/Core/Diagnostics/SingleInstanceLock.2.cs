using System.Globalization;
using System.IO;
using System.Threading;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// The outcome of trying to take the single-instance lock at startup.
/// </summary>
public enum SingleInstanceOutcome
{
    /// <summary>This process took the lock and owns the directory.</summary>
    Acquired,

    /// <summary>A deliberate restart whose predecessor did not exit within its wait limit.</summary>
    HandoffTimedOut,

    /// <summary>
    /// Another instance owns the lock and this process was not a restart: it
    /// forwards its ordinary launch arguments to the running instance and exits.
    /// </summary>
    ForwardToRunningInstance,
}

/// <summary>
/// The single-instance gate: one named mutex.
/// </summary>
public sealed class SingleInstanceLock : IDisposable
{
    public const string HandoffLogFileName = "instance-handoff.log";

    private readonly Mutex _mutex;

    public SingleInstanceLock(string name)
    {
        _mutex = new Mutex(initiallyOwned: false, name);
    }

    public bool IsHeld { get; private set; }

    /// <summary>
    /// The single-instance check, with the restart handoff slotted in before a
    /// normal launch-forwarding failure.
    /// </summary>
    /// <remarks>
    /// A relaunched instance waits on the mutex for up to
    /// <paramref name="handoffWaitLimit"/> instead of failing at once, so its
    /// predecessor has time to exit; any other launch tries once.
    /// </remarks>
    /// <param name="isRestartHandoff">True when this process was relaunched by a deliberate restart.</param>
    /// <param name="handoffWaitLimit">How long a restart handoff waits for the predecessor's exit.</param>
    public SingleInstanceOutcome Acquire(bool isRestartHandoff, TimeSpan handoffWaitLimit)
    {
        try
        {
            // A zero timeout makes an ordinary launch fail at once instead of blocking behind a
            // running instance.
            IsHeld = _mutex.WaitOne(isRestartHandoff ? handoffWaitLimit : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // A previous instance ended without releasing - taking it over is
            // safe: the kernel only transfers ownership once that process is gone.
            IsHeld = true;
        }

        // The abandoned-mutex case also arrives here with the lock held.
        if (IsHeld) return SingleInstanceOutcome.Acquired;
        // Only a restart can time out; any other launch that finds the lock taken forwards
        // instead.
        return isRestartHandoff ? SingleInstanceOutcome.HandoffTimedOut : SingleInstanceOutcome.ForwardToRunningInstance;
    }

    /// <summary>
    /// Releases the instance gate so the successor relaunched by the deliberate
    /// restart can take it. Only a held lock is released.
    /// </summary>
    public void Release()
    {
        // ReleaseMutex throws when the calling thread does not own the mutex, so an unheld lock is
        // left alone.
        if (!IsHeld) return;
        IsHeld = false;
        _mutex.ReleaseMutex();
    }

    /// <summary>The evidence line for a handoff that lost the gate to another instance.</summary>
    public static string DescribeNotAcquired(DateTimeOffset at, int processId, SingleInstanceOutcome outcome,
        int? awaitedProcessId, TimeSpan waited)
    {
        var awaited = awaitedProcessId?.ToString(CultureInfo.InvariantCulture) ?? "none";
        // The invariant culture and fixed format keep log lines identical across machine locales.
        return string.Create(CultureInfo.InvariantCulture,
            $"{at:yyyy-MM-ddTHH:mm:ss.fffzzz} pid {processId} {outcome}: awaited pid {awaited}, waited {waited.TotalSeconds:0.000} s; " +
            $"forwarded to the running instance and exited");
    }

    /// <summary>
    /// Appends a line to <see cref="HandoffLogFileName"/>. A disk failure is
    /// swallowed: the log is a diagnostic, not the contract.
    /// </summary>
    public static void AppendToHandoffLog(string directory, string line)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The log only ever grows; each call appends one line.
            File.AppendAllText(Path.Combine(directory, HandoffLogFileName), line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Dispose() => _mutex.Dispose();
}
