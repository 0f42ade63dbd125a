/*
 * Declares the host's limits and timings and the per-launch WorkerInstance, which bundles a worker
 * process, its control pipe and channel, outbox, cancellation, readiness and probe state. Every
 * launch creates a new instance, so per-instance state such as SentFonts and LastControlReply
 * starts fresh after a relaunch. WatchExit ties the process handle to a one-shot thread-pool
 * callback that sets Exited and reports the exit. Dispose cancels, completes, terminates and
 * closes everything and fails any probe still pending.
 */
namespace SimOs.Core.Display.RenderWorker;

using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading.Channels;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Logging;

public sealed partial class RenderWorkerHost
{
	/// <summary>
	/// 63 slot events plus slotsChanged make 64 handles, the most WaitHandle.WaitAny accepts in
	/// CollectLoop.
	/// </summary>
	private const int MaxSlots = 63;
	private const uint ExitCodeProtocolMismatch = 11u;
	private const uint ExitCodeTerminated = 1u;
	/// <summary>
	/// Caps the images in one layout message at 48 MiB of the 64 MiB message limit.
	/// </summary>
	private const long MaxBrokeredImageBytes = 48L * 1024 * 1024;
	/// <summary>
	/// Subtracted in BuildLayoutMessage along with the measured message size before fonts get the
	/// rest.
	/// </summary>
	private const int LayoutMessageMarginBytes = 256 * 1024;

	// Pre-ready handshakes are deliberately short.
	private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10.0);

	// Runtime supervision: a ready worker must make visible control-plane progress.
	private static readonly TimeSpan StallCheckInterval = TimeSpan.FromMilliseconds(250.0);
	private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(2.0);
	private static readonly TimeSpan StallGrace = TimeSpan.FromSeconds(1.0);
	/// <summary>
	/// A ready worker gets 5 s to answer an open or layout request, counted by
	/// ControlReplyDeadline.
	/// </summary>
	private static readonly TimeSpan ControlReplyLimit = TimeSpan.FromSeconds(5.0);

	/// <summary>
	/// Used for the worker's orderly exit after closing its pipe, for the waits during disposal,
	/// and for joining the collector.
	/// </summary>
	private static readonly TimeSpan ExitGrace = TimeSpan.FromSeconds(2.0);
	private static readonly TimeSpan HandlerFailureLogInterval = TimeSpan.FromMinutes(1.0);

	private sealed class WorkerInstance : IDisposable
	{
		public WorkerInstance(LaunchedWorker worker, NamedPipeServerStream pipe)
		{
			this.Worker = worker;
			this.Pipe = pipe;
		}

		public LaunchedWorker Worker { get; }
		public NamedPipeServerStream Pipe { get; }
		public ControlChannel? Channel { get; set; }
		/// <summary>
		/// Unbounded, so Post neither blocks nor fails while the outbox is open; SingleReader
		/// matches the one send loop.
		/// </summary>
		public Channel<ControlMessage> Outbox { get; } = System.Threading.Channels.Channel.CreateUnbounded<ControlMessage>(
			new()
			{
				SingleReader = true
			});

		public CancellationTokenSource Stop { get; } = new();
		public ManualResetEventSlim Exited { get; } = new(false);
		public bool IsReady { get; set; }
		/// <summary>
		/// Continuations run asynchronously so completing Ready from the read loop does not run the
		/// handshake inline on that loop.
		/// </summary>
		public TaskCompletionSource<ReadyMessage> Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
		public ConcurrentQueue<TaskCompletionSource<ProbeResultMessage>> Probes { get; } = new();
		public SentFontFamilies SentFonts { get; } = new();
		public bool Ended { get; set; }
		public bool Unrecoverable { get; set; }

		// Timestamp of the last control reply from the worker.
		public long? LastControlReply { get; set; }

		private RegisteredWaitHandle? exitWait;
		private ProcessWaitHandle? exitHandle;
		private ITimer? terminateTimer;

		// The callback runs on the ThreadPool; Dispose must not block waiting for itself.
		private int exitCallbackThreadId;

		/// <summary>
		/// After Dispose completes the writer, TryWrite fails and the message is dropped.
		/// </summary>
		public void Post(ControlMessage message) => this.Outbox.Writer.TryWrite(message);

		/// <summary>
		/// The registration runs once. It records its thread id before setting Exited and calling
		/// back, so a Dispose reached from that callback can tell it is on that thread.
		/// </summary>
		public void WatchExit(Action<WorkerInstance> onExited)
		{
			this.exitHandle = new(this.Worker.Process);

			this.exitWait = ThreadPool.RegisterWaitForSingleObject(
				this.exitHandle,
				static (state, _) =>
				{
					var (instance, callback) = ((WorkerInstance, Action<WorkerInstance>))state!;
					Volatile.Write(ref instance.exitCallbackThreadId, Environment.CurrentManagedThreadId);
					instance.Exited.Set();
					callback(instance);
				},
				(this, onExited),
				Timeout.Infinite,
				executeOnlyOnce: true);
		}

		/// <summary>
		/// Kills the worker after the delay. A later call replaces and disposes the earlier timer,
		/// so only the newest deadline stays armed.
		/// </summary>
		public void TerminateAfter(TimeProvider time, TimeSpan delay, uint exitCode = ExitCodeTerminated)
		{
			ITimer timer = time.CreateTimer(
				static state =>
				{
					var (worker, code) = ((LaunchedWorker, uint))state!;
					worker.Terminate(code);
				},
				(this.Worker, exitCode),
				delay,
				Timeout.InfiniteTimeSpan);

			// A close path or normal disposal may publish the same deadline concurrently.
			Interlocked.Exchange(ref this.terminateTimer, timer)?.Dispose();
		}

		/// <summary>
		/// Cancels Stop first so the send and read loops treat the errors caused by the closes that
		/// follow as an expected end, then completes the outbox, stops the terminate timer and the
		/// exit wait, and kills and closes the process and pipe.
		/// </summary>
		public void Dispose()
		{
			RenderWorkerHost.CancelQuietly(this.Stop);
			this.Outbox.Writer.TryComplete();
			Interlocked.Exchange(ref this.terminateTimer, null)?.Dispose();
			this.UnregisterExitWait();
			this.Worker.Terminate();
			this.Worker.Dispose();
			this.exitHandle?.Dispose();
			this.Pipe.Dispose();
			this.Channel?.Dispose();

			while (this.Probes.TryDequeue(out TaskCompletionSource<ProbeResultMessage>? pending))
			{
				pending.TrySetException(new IOException("The render worker ended."));
			}
		}

		// Waiting for the unregistration would deadlock when the wait callback itself calls
		// Dispose (a worker that exits on its own).
		private void UnregisterExitWait()
		{
			RegisteredWaitHandle? wait = this.exitWait;

			if (wait is null)
			{
				return;
			}

			// On the callback's own thread, Unregister(null) returns without waiting; waiting
			// there would block on the callback that is running.
			if (Volatile.Read(ref this.exitCallbackThreadId) == Environment.CurrentManagedThreadId)
			{
				wait.Unregister(null);
				return;
			}

			using var unregistered = new ManualResetEvent(false);

			if (wait.Unregister(unregistered))
			{
				unregistered.WaitOne();
			}
		}
	}

	// A process handle usable for wait registration.
	private sealed class ProcessWaitHandle : WaitHandle
	{
		/// <summary>
		/// Wraps the raw process handle without owning it, so disposing this wrapper leaves the
		/// handle that Worker owns open.
		/// </summary>
		public ProcessWaitHandle(Microsoft.Win32.SafeHandles.SafeProcessHandle process)
		{
			this.SafeWaitHandle = new(process.DangerousGetHandle(), false);
		}
	}
}
