/*
 * Launches the render worker as a suspended process inside an AppContainer and a job object, and
 * resumes it only after it has joined the job and passed the caller's confinement check. Launch
 * first creates and configures the job, then builds a two-entry attribute list carrying the
 * security capabilities and the all-application-packages opt-out, and then creates the process. On
 * success, ownership of the process and job handles moves into a LaunchedWorker. On any failure,
 * the finally block kills the half-built process and closes the job. LaunchedWorker's Terminate
 * and TryGetExitCode swallow ObjectDisposedException, so they can still be called after Dispose.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// The operating-system work of spawning the render worker: placing it under a less privileged AppContainer, confining it
/// with a job object (kill-on-close is its own suicide switch), and resuming it.
/// </summary>
internal static class WorkerProcessLauncher
{
    /// <summary>A ceiling, not an allocation.</summary>
    private const ulong ProcessMemoryLimitBytes = 1024UL * 1024 * 1024;

    /// <summary>Handles, both clipboard directions, system parameters, global atoms and desktop switching.</summary>
    private const uint UiRestrictions = 0x6F;

    public static unsafe LaunchedWorker Launch(string workerPath, string pipeName, IntPtr appContainerSid, Func<SafeProcessHandle, bool> isConfined)
    {
        // The callback is validated before any handle exists, so a null argument leaves nothing to
        // clean up.
        ArgumentNullException.ThrowIfNull(isConfined);
        // The child's working directory is the worker's own folder. A path whose folder cannot be
        // determined fails here, before any kernel object is created.
        string workerDirectory = Path.GetDirectoryName(workerPath) ?? throw new ArgumentException("The worker path has no folder.", nameof(workerPath));
        // For example, workerPath C:\w\r.exe with pipe p1 gives "C:\w\r.exe" --pipe p1 followed by
        // a NUL. The pipe name is inserted unquoted.
        string commandLine = $"\"{workerPath}\" --pipe {pipeName}\0";
        SafeKernelHandle job = new(RenderWorkerNative.CreateJobObjectW(0, null));
        if (job.IsInvalid)
        {
            // The error code is read before Dispose, so closing the handle cannot overwrite it.
            int lastError = Marshal.GetLastPInvokeError();
            job.Dispose();
            throw new Win32Exception(lastError, "CreateJobObject failed.");
        }
        // While this is non-null, the method still owns the job and the finally block closes it.
        // It is cleared only once the job has been handed to LaunchedWorker.
        SafeKernelHandle? jobToTransfer = job;
        SafeProcessHandle? process = null;
        IntPtr thread = 0, attributeList = 0;
        try
        {
            // Limits are applied before the process exists, so they are already in force when it
            // joins the job.
            ConfigureJob(job);
            nint size = 0;
            // This call uses a zero buffer only to learn the size needed for two attributes. Its
            // expected false return is ignored.
            RenderWorkerNative.InitializeProcThreadAttributeList(0, 2, 0, ref size);
            attributeList = Marshal.AllocHGlobal(size);
            if (!RenderWorkerNative.InitializeProcThreadAttributeList(attributeList, 2, 0, ref size))
            {
                // The list was never initialized, so it is freed here and zeroed. That keeps the
                // finally block from calling DeleteProcThreadAttributeList on it.
                Marshal.FreeHGlobal(attributeList);
                attributeList = 0;
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "InitializeProcThreadAttributeList failed.");
            }

            // The list stores the address of this stack local, which stays valid because
            // CreateProcessW reads it later in the same method frame.
            RenderWorkerNative.SecurityCapabilities caps = new() { AppContainerSid = appContainerSid };
            if (!RenderWorkerNative.UpdateProcThreadAttribute(attributeList, 0, RenderWorkerNative.PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES, (IntPtr)(&caps), (nuint)sizeof(RenderWorkerNative.SecurityCapabilities), 0, 0))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "UpdateProcThreadAttribute failed.");
            }
            // Opting out of ALL_APPLICATION_PACKAGES makes the worker a less privileged AppContainer.
            uint all = RenderWorkerNative.PROCESS_CREATION_ALL_APPLICATION_PACKAGES_OPT_OUT;
            if (!RenderWorkerNative.UpdateProcThreadAttribute(attributeList, 0, RenderWorkerNative.PROC_THREAD_ATTRIBUTE_ALL_APPLICATION_PACKAGES_POLICY, (IntPtr)(&all), (nuint)sizeof(uint), 0, 0))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "UpdateProcThreadAttribute failed for the all application packages policy.");
            }

            RenderWorkerNative.StartupInfoEx startup = new() { AttributeList = attributeList };
            // Cb is set to the size of the extended structure, which together with
            // EXTENDED_STARTUPINFO_PRESENT makes CreateProcessW read AttributeList.
            startup.StartupInfo.Cb = (uint)sizeof(RenderWorkerNative.StartupInfoEx);
            RenderWorkerNative.ProcessInformation information;
            // CREATE_NO_WINDOW: the worker gets no console host of its own.
            fixed (char* command = commandLine)
            {
                // CREATE_SUSPENDED keeps the worker from running any code until it is in the job
                // and its confinement has been checked.
                if (!RenderWorkerNative.CreateProcessW(workerPath, command, 0, 0, false, RenderWorkerNative.EXTENDED_STARTUPINFO_PRESENT | RenderWorkerNative.CREATE_NO_WINDOW | RenderWorkerNative.CREATE_SUSPENDED, 0, workerDirectory, &startup, out information))
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateProcess failed.");
                }
            }
            // The process handle is wrapped at once, so the finally block can terminate the
            // process if any later step throws.
            process = new SafeProcessHandle(information.Process, ownsHandle: true);
            thread = information.Thread;
            if (!RenderWorkerNative.AssignProcessToJobObject(job, process))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "AssignProcessToJobObject failed.");
            }
            // The check runs against the real suspended process. A false result throws, and the
            // finally block kills the process before it ever runs.
            if (!isConfined(process))
            {
                throw new WorkerConfinementException("The suspended render worker does not run in a less privileged AppContainer.");
            }
            // ResumeThread signals failure by returning uint.MaxValue, which is (DWORD)-1.
            if (RenderWorkerNative.ResumeThread(thread) == uint.MaxValue)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "ResumeThread failed.");
            }
            LaunchedWorker launched = new(process, job, information.ProcessId);
            // Clearing both locals hands ownership to the returned object, so the finally block
            // neither kills the process nor closes the job.
            process = null;
            jobToTransfer = null;
            return launched;
        }
        finally
        {
            // The primary thread handle is needed only to resume the thread, so it is closed on
            // every path.
            if (thread != 0) RenderWorkerNative.CloseHandle(thread);
            if (attributeList != 0)
            {
                RenderWorkerNative.DeleteProcThreadAttributeList(attributeList);
                Marshal.FreeHGlobal(attributeList);
            }
            // A partially built worker must not outlive a failed launch.
            if (process != null)
            {
                RenderWorkerNative.TerminateProcess(process, 1);
                process.Dispose();
            }
            // On failure the job is closed as well. Because of kill-on-close, this also ends
            // anything that had joined it.
            jobToTransfer?.Dispose();
        }
    }

    private static unsafe void ConfigureJob(SafeKernelHandle job)
    {
        RenderWorkerNative.JobObjectExtendedLimitInformation limits = new();
        limits.BasicLimitInformation.LimitFlags =
            RenderWorkerNative.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE |
            RenderWorkerNative.JOB_OBJECT_LIMIT_ACTIVE_PROCESS |
            RenderWorkerNative.JOB_OBJECT_LIMIT_DIE_ON_UNHANDLED_EXCEPTION |
            RenderWorkerNative.JOB_OBJECT_LIMIT_PROCESS_MEMORY;
        // The worker itself counts as the one active process, so any further process created
        // inside the job is refused.
        limits.BasicLimitInformation.ActiveProcessLimit = 1;
        // The per-process memory cap is 1 GiB (1024 × 1024 × 1024 bytes).
        limits.ProcessMemoryLimit = (nuint)ProcessMemoryLimitBytes;
        if (!RenderWorkerNative.SetInformationJobObject(job, RenderWorkerNative.JobObjectExtendedLimitInformationClass, &limits, (uint)sizeof(RenderWorkerNative.JobObjectExtendedLimitInformation)))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "SetInformationJobObject failed.");
        }
        RenderWorkerNative.JobObjectBasicUiRestrictions ui = new() { UiRestrictionsClass = UiRestrictions };
        // A failure here propagates to Launch, whose finally block closes the job that was just
        // configured.
        if (!RenderWorkerNative.SetInformationJobObject(job, RenderWorkerNative.JobObjectBasicUiRestrictionsClass, &ui, (uint)sizeof(RenderWorkerNative.JobObjectBasicUiRestrictions)))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "SetInformationJobObject failed for the UI restrictions.");
        }
    }
}

/// <summary>The worker process did not get the AppContainer confinement it was launched for.</summary>
internal sealed class WorkerConfinementException : Exception
{
    public WorkerConfinementException() { }
    public WorkerConfinementException(string message) : base(message) { }
    public WorkerConfinementException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>A launched, confined worker and the job object that owns it.</summary>
internal sealed class LaunchedWorker : IDisposable
{
    public LaunchedWorker(SafeProcessHandle process, SafeKernelHandle job, int processId)
    {
        Process = process;
        Job = job;
        ProcessId = processId;
    }

    public SafeProcessHandle Process { get; }

    public SafeKernelHandle Job { get; }

    public int ProcessId { get; }

    public void Terminate(uint exitCode = 1)
    {
        try
        {
            // ObjectDisposedException is swallowed, so calling Terminate after Dispose does
            // nothing instead of throwing.
            RenderWorkerNative.TerminateProcess(Process, exitCode);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public bool TryGetExitCode(out uint exitCode)
    {
        // The out value is 0 whenever false is returned because the handle was already disposed.
        exitCode = 0;
        try
        {
            return RenderWorkerNative.GetExitCodeProcess(Process, out exitCode);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>Closing the job kills the worker and everything it might have spawned.</summary>
    public void Dispose()
    {
        // The job is closed before the process handle, so kill-on-close ends the worker while its
        // handle is still open.
        Job.Dispose();
        Process.Dispose();
    }
}
