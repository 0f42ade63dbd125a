/*
 * Holds the host's public surface and launch path: opening slots starts the first launch, and
 * probing, disposal, slot layouts and slot closing go through it. RunWorkerAsync prepares
 * AppContainer security once, launches the worker with a fresh named pipe, registers the exit
 * watcher and runs the handshake. The handshake checks the pipe client's process id, starts the
 * send and read loops, sends Hello and validates Ready before calling OnReady. A failure before an
 * instance exists goes to HandleFailure with no instance, and is unrecoverable when the worker
 * file is missing. Public methods change state under gate and raise events after releasing it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.RenderWorker;

// The runtime lifecycle of the render worker: launching it, the named control pipe, liveness
// supervision (dashboards render in the app while the worker is unavailable), and the
// policy-driven restart. gate guards all mutable state; control messages travel through an
// unbounded outbox drained by a send loop.
public sealed partial class RenderWorkerHost : IRenderWorkerHost, IDisposable
{
	private readonly RenderWorkerHostOptions options;
	private readonly ILoggerAdapter<RenderWorkerHost> logger;
	private readonly RenderWorkerRestartPolicy policy;
	private readonly FileDashboardImageSource images;
	private readonly SystemFontBroker systemFonts = new(SystemFontResolver.Installed, 8, 32L * 1024 * 1024);
	private readonly string prefix;
	private readonly string cultureName;
	private readonly string uiCultureName;
	private readonly NumberFormatSnapshot numberFormat;

	private readonly object gate = new();
	private readonly object logGate = new();
	private readonly List<RenderWorkerSlot> slots = [];

	// Slots closed while the collector runs; it releases their objects on its next pass.
	private readonly List<RenderWorkerSlot> retiring = [];
	/// <summary>
	/// Wakes the collector to rebuild its wait set; being auto-reset, several sets before it wakes
	/// lead to a single pass.
	/// </summary>
	private readonly AutoResetEvent slotsChanged = new(false);
	private readonly TaskCompletionSource disposal =
		new(TaskCreationOptions.RunContinuationsAsynchronously);

	private RenderWorkerState state;
	private WorkerInstance? current;
	private Task startTask = Task.CompletedTask;
	private AppContainerProfile? profile;
	private bool folderAceAdded;
	private string? pipeSddl;
	private string? slotSddl;
	private ITimer? relaunchTimer;
	private ITimer? stallTimer;
	private Thread? collector;
	private int nextSlotId;
	private int launchCount;
	private bool disposed;
	private long graceStart;
	private long lastCompletion;
	/// <summary>
	/// long.MinValue means no handler failure has been logged yet.
	/// </summary>
	private long lastHandlerFailureLog = long.MinValue;
	private long logWindowStart;
	private int logsInWindow;
	private long logMinuteStart;
	private int logsInMinute;
	private bool logMinuteSuppressed;
	private volatile bool workerIsLessPrivilegedAppContainer;

	public RenderWorkerHost(
		RenderWorkerHostOptions options,
		ILoggerAdapter<RenderWorkerHost> logger)
	{
		this.options = options ?? throw new ArgumentNullException(nameof(options));
		this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

		this.policy = new(options.TimeProvider);
		this.images = new(
			options.AppBaseDirectory,
			options.DocumentsDashboardsDirectory,
			logger,
			new DashboardAssetStore(options.DocumentsDashboardsDirectory, SafeFile.WriteAllBytesAtomicAsync, logger));

		// Four random bytes give 8 hex characters, so pipe and slot object names differ between
		// host instances.
		this.prefix = $"LandeTor_RenderWorker_{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4))}";

		// Captured once and sent in every Hello, so a relaunched worker gets the same culture.
		this.cultureName = CultureInfo.CurrentCulture.Name;
		this.uiCultureName = CultureInfo.CurrentUICulture.Name;
		this.numberFormat = NumberFormatSnapshot.From(CultureInfo.CurrentCulture.NumberFormat);
	}

	public event Action<RenderWorkerState>? StateChanged;

	internal event Action<RenderWorkerSlot>? LayoutPostedForTest;

	public RenderWorkerState State
	{
		get
		{
			lock (this.gate)
			{
				return this.state;
			}
		}
	}

	internal bool WorkerIsLessPrivilegedAppContainer => this.workerIsLessPrivilegedAppContainer;

	// Completes once disposal has finished tearing down the worker.
	internal Task Disposal => this.disposal.Task;

	internal TimeProvider Time => this.options.TimeProvider;

	public bool EverReady
	{
		get
		{
			lock (this.gate)
			{
				return this.policy.EverReady;
			}
		}
	}

	/// <summary>
	/// Validates size and format, adds the slot and makes sure the collector runs. Opening the
	/// first slot in the default state starts the launch. If a worker is already ready, the slot is
	/// opened on it from the thread pool; otherwise OnReady opens it later.
	/// </summary>
	public IRenderWorkerSlot OpenSlot(
		int width,
		int height,
		SharedFramePixelFormat format)
	{
		if (width <= 0 || height <= 0 || width > ushort.MaxValue || height > ushort.MaxValue)
		{
			throw new ArgumentOutOfRangeException(nameof(width), $"A {width}x{height} slot is not supported.");
		}

		if (!Enum.IsDefined(format))
		{
			throw new ArgumentOutOfRangeException(nameof(format));
		}

		long frameBytes =
			(long)width * height * SharedFramePixelFormatHelpers.GetBytesPerPixel(format);

		// The limit is 1,073,741,823 bytes: at 4 bytes per pixel 16384x16384 (1,073,741,824) is
		// rejected, while 3840x2160 (33,177,600) passes.
		if (frameBytes > int.MaxValue / 2)
		{
			throw new ArgumentOutOfRangeException(nameof(width), $"A {width}x{height} frame is too large.");
		}

		bool launchNow = false;
		WorkerInstance? ready = null;
		RenderWorkerSlot slot;

		lock (this.gate)
		{
			ObjectDisposedException.ThrowIf(this.disposed, this);

			if (this.slots.Count >= MaxSlots)
			{
				throw new InvalidOperationException(
					$"The render worker holds the most slots it can, {MaxSlots}.");
			}

			slot = new(this, ++this.nextSlotId, width, height, format);
			this.slots.Add(slot);
			this.EnsureCollector();

			// The default state means no launch has started yet; only then does opening a slot
			// start one.
			if (this.state == default)
			{
				this.state = RenderWorkerState.Starting;
				this.startTask = Task.Run(this.RunWorkerAsync);
				launchNow = true;
			}
			else if (this.current is { } instance && instance.IsReady)
			{
				ready = instance;
			}
		}

		if (launchNow)
		{
			this.RaiseStateChanged(RenderWorkerState.Starting);
		}
		else if (ready is not null)
		{
			// The recheck drops the open if the current worker changed meanwhile; the new worker's
			// OnReady opens the slot instead.
			_ = Task.Run(() =>
			{
				lock (this.gate)
				{
					if (!this.disposed && ReferenceEquals(this.current, ready))
					{
						this.OpenOnWorker(ready, slot);
					}
				}
			});
		}

		return slot;
	}

	/// <summary>
	/// Throws unless a worker is ready. The reply is matched FIFO in Dispatch. Cancelling only
	/// abandons the wait: the queued entry stays and still takes its reply, and Dispose fails any
	/// entry left.
	/// </summary>
	public Task<ProbeResultMessage> ProbeAsync(
		string? filePath,
		string? devicePath,
		CancellationToken cancellationToken)
	{
		var result =
			new TaskCompletionSource<ProbeResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

		lock (this.gate)
		{
			ObjectDisposedException.ThrowIf(this.disposed, this);
			WorkerInstance? instance = this.current;

			if (instance is null || !instance.IsReady)
			{
				throw new InvalidOperationException("The render worker is not ready.");
			}

			instance.Probes.Enqueue(result);
			instance.Post(new ProbeMessage(filePath ?? string.Empty, devicePath ?? string.Empty));
		}

		return result.Task.WaitAsync(cancellationToken);
	}

	/// <summary>
	/// Under gate it marks the host disposed, detaches the current worker, stops both timers,
	/// gathers active and retiring slots into one list, marks each disposed and not live, and sets
	/// Stopped. The remaining teardown runs on the thread pool.
	/// </summary>
	public void Dispose()
	{
		WorkerInstance? instance;
		List<RenderWorkerSlot> allSlots;

		lock (this.gate)
		{
			if (this.disposed)
			{
				return;
			}

			this.disposed = true;
			instance = this.current;
			this.current = null;
			this.relaunchTimer?.Dispose();
			this.relaunchTimer = null;
			this.stallTimer?.Dispose();
			this.stallTimer = null;

			List<RenderWorkerSlot> retiringSlots = this.retiring;
			int capacity = this.slots.Count + retiringSlots.Count;
			allSlots = new List<RenderWorkerSlot>(capacity);
			// SetCount sizes the list so both spans can be copied into it in place: active slots
			// first, then retiring ones.
			CollectionsMarshal.SetCount(allSlots, capacity);
			Span<RenderWorkerSlot> destination = CollectionsMarshal.AsSpan(allSlots);
			int offset = 0;

			Span<RenderWorkerSlot> active = CollectionsMarshal.AsSpan(this.slots);
			active.CopyTo(destination.Slice(offset, active.Length));
			offset += active.Length;

			Span<RenderWorkerSlot> retired = CollectionsMarshal.AsSpan(retiringSlots);
			retired.CopyTo(destination.Slice(offset, retired.Length));
			offset += retired.Length;

			this.slots.Clear();
			this.retiring.Clear();

			foreach (RenderWorkerSlot slot in allSlots)
			{
				slot.MarkDisposed();
				slot.UpdateLive(false, this.Time.GetTimestamp());
			}

			this.state = RenderWorkerState.Stopped;
		}

		// The collector sees disposed on this wake and exits, which lets FinishDispose's join
		// succeed.
		this.slotsChanged.Set();

		// Graceful end, kill after a grace, then wait for the exit so the worker holds no
		// mapping or handle when its resources are released; disposal never blocks.
		_ = Task.Run(() => this.FinishDispose(instance, allSlots));
	}

	// Test hooks --------------------------------------------------------------------------

	internal void KillWorkerForTest()
	{
		lock (this.gate)
		{
			this.current?.Worker.Terminate();
		}
	}

	internal bool WithWorkerProcessForTest(Action<SafeProcessHandle> action)
	{
		lock (this.gate)
		{
			if (this.current is null)
			{
				return false;
			}

			action(this.current.Worker.Process);
			return true;
		}
	}

	internal bool TryGetWorkerProcessTimes(out TimeSpan kernel, out TimeSpan user)
	{
		kernel = TimeSpan.Zero;
		user = TimeSpan.Zero;

		lock (this.gate)
		{
			if (this.current is not { } instance || instance.Worker.Process.IsClosed ||
				!RenderWorkerNative.GetProcessTimes(
					instance.Worker.Process,
					out _,
					out _,
					out long kernelTicks,
					out long userTicks))
			{
				return false;
			}

			kernel = TimeSpan.FromTicks(kernelTicks);
			user = TimeSpan.FromTicks(userTicks);
			return true;
		}
	}

	// Per-slot control plane --------------------------------------------------------------

	internal void SetLayout(
		RenderWorkerSlot slot,
		DashboardLayout layout,
		IDashboardImageSource? images)
	{
		// Setting the same layout and image source references again is a no-op. Otherwise the
		// version is bumped and liveness recomputed, which takes the slot off the worker until
		// that version applies, and the message is prepared on the thread pool.
		List<RenderWorkerSlot> changed;
		int version;

		lock (this.gate)
		{
			if (this.disposed || slot.IsDisposed || ReferenceEquals(slot.Layout, layout) &&
				ReferenceEquals(slot.Images, images))
			{
				return;
			}

			slot.Layout = layout;
			slot.Images = images;
			version = slot.NextLayoutVersion();
			changed = this.UpdateLiveness();
		}

		RaiseLivenessChanged(changed);

		// Images are packaged off the calling thread; a newer layout supersedes an in-flight
		// one and nothing is sent once the slot is gone.
		_ = Task.Run(() => this.PrepareLayout(slot, layout, images, version));
	}

	internal void CloseSlot(RenderWorkerSlot slot)
	{
		// Marks the slot disposed and removes it, tells the current ready worker if the slot's
		// open went to it, and takes the slot off the worker. Its objects are released by the
		// collector when one runs and the host is undisposed, otherwise here.
		List<RenderWorkerSlot> changed;
		bool releaseInline = false;

		lock (this.gate)
		{
			if (slot.IsDisposed)
			{
				return;
			}

			slot.MarkDisposed();

			if (!this.slots.Remove(slot))
			{
				return;
			}

			if (this.current is { IsReady: true } instance && ReferenceEquals(slot.OpenSentOn, instance))
			{
				instance.Post(new CloseSlotMessage(slot.Id));
			}

			slot.UpdateLive(false, this.Time.GetTimestamp());
			changed = [slot];

			if (this.collector is not null && !this.disposed)
			{
				this.retiring.Add(slot);
			}
			else
			{
				releaseInline = true;
			}
		}

		// The collector waits on each slot's handle; removal must not touch those wait sets.
		this.slotsChanged.Set();

		if (releaseInline)
		{
			slot.ReleaseObjects();
		}

		RaiseLivenessChanged(changed);
	}

	// Supervision -------------------------------------------------------------------------

	internal void OnFrameCompleted() =>
		Volatile.Write(ref this.lastCompletion, this.Time.GetTimestamp());

	internal void ReportDroppedRequest(int slotId, Exception exception) =>
		this.logger.LogWarning("Render slot {0} dropped a frame request it could not encode: {1}", slotId, exception.Message);

	// Log once per interval so a permanently broken handler cannot spam the log.
	internal void ReportHandlerFailure(int slotId, Exception exception)
	{
		// One interval is shared by all slots: a failure in slot 2 within a minute of one logged
		// for slot 1 is not logged.
		long now = this.Time.GetTimestamp();
		long last = Volatile.Read(ref this.lastHandlerFailureLog);

		if (last != long.MinValue &&
			this.Time.GetElapsedTime(last, now) < HandlerFailureLogInterval)
		{
			return;
		}

		Volatile.Write(ref this.lastHandlerFailureLog, now);
		this.logger.LogError("The frame handler of render slot {0} failed: {1}", slotId, exception);
	}

	// Worker lifecycle --------------------------------------------------------------------

	private static void CancelQuietly(CancellationTokenSource source)
	{
		// Timer callbacks and Dispose may reach a source that has already been disposed.
		try
		{
			source.Cancel();
		}
		catch (ObjectDisposedException)
		{
			// The source has already been disposed.
		}
	}

	/// <summary>
	/// Runs on the thread pool for each launch and relaunch. Disposal between launch and publishing
	/// disposes the new instance at once.
	/// </summary>
	private async Task RunWorkerAsync()
	{
		try
		{
			this.PrepareSecurity();
		}
		catch (UnauthorizedAccessException exception)
		{
			this.logger.LogError(
				"The render worker folder could not be opened to the AppContainer: {0}",
				exception.Message);

			this.HandleFailure(null, unrecoverable: true);
			return;
		}
		catch (Exception exception)
		{
			this.logger.LogError("The render worker AppContainer could not be prepared: {0}", exception.Message);
			// A missing worker file makes the failure unrecoverable, so the policy does not
			// schedule relaunches.
			this.HandleFailure(null, unrecoverable: !File.Exists(this.options.WorkerPath));
			return;
		}

		WorkerInstance instance;

		try
		{
			instance = this.Launch();
		}
		catch (WorkerConfinementException exception)
		{
			this.logger.LogError("The render worker was stopped before it ran: {0}", exception.Message);

			this.HandleFailure(null, unrecoverable: true);
			return;
		}
		catch (Exception exception)
		{
			this.logger.LogError("The render worker could not be launched: {0}", exception.Message);
			this.HandleFailure(null, unrecoverable: !File.Exists(this.options.WorkerPath));
			return;
		}

		lock (this.gate)
		{
			if (this.disposed)
			{
				instance.Dispose();
				return;
			}

			this.current = instance;
		}

		// Registered only once the instance is current, so its exit reaches HandleFailure as the
		// current worker.
		instance.WatchExit(this.OnWorkerExited);

		try
		{
			await this.HandshakeAsync(instance).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			if (!instance.Stop.IsCancellationRequested)
			{
				this.logger.LogWarning(
					"The render worker (pid {0}) did not complete its start-up: {1}",
					instance.Worker.ProcessId,
					exception.Message);
			}

			// Killing the worker lets its exit callback carry out the failure handling.
			instance.Worker.Terminate();
		}
	}

	// Launch authorization -----------------------------------------------------------------

	private void PrepareSecurity()
	{
		// Prepared once; a relaunch uses exactly the same pipe DACL.
		if (this.pipeSddl is not null)
		{
			// Prepared once, so a relaunch reuses the same profile and DACLs.
			return;
		}

		AppContainerProfile profile = this.profile ?? AppContainerProfile.CreateOrOpen(
			this.options.ProfileName);

		lock (this.gate)
		{
			this.profile = profile;
		}

		bool folderAdded = AppContainerProfile.EnsureFolderAccess(
			Path.GetDirectoryName(this.options.WorkerPath)
				?? throw new InvalidOperationException("The worker path has no folder."),
			profile.Sid);

		string user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
			?? throw new InvalidOperationException("The current user has no SID.");

		lock (this.gate)
		{
			this.folderAceAdded = folderAdded;
			// The slot DACL omits the AppContainer entry only under the test option; the pipe DACL
			// always includes it.
			this.slotSddl = this.options.OmitAppContainerAceForTest
				? KernelObjectSecurity.BuildSddl(user, null)
				: KernelObjectSecurity.BuildSddl(user, profile.SidString);
			this.pipeSddl = KernelObjectSecurity.BuildSddl(user, profile.SidString);
		}
	}

	private WorkerInstance Launch()
	{
		// Each launch gets a new pipe name from the counter; the pipe is disposed if the launch
		// throws.
		int id = Interlocked.Increment(ref this.launchCount);
		string pipeName = $"{this.prefix}_ctl{id}";

		NamedPipeServerStream pipe = KernelObjectSecurity.CreatePipe(pipeName, this.pipeSddl!);

		try
		{
			// The Ready handshake re-verifies the token independently.
			var worker = WorkerProcessLauncher.Launch(
				this.options.WorkerPath,
				pipeName,
				this.profile!.SidPointer,
				this.options.ConfinementCheckForTest
					?? (static process =>
					{
						// DangerousAddRef keeps the process handle from being closed while its raw
						// value is used.
						bool addRef = false;
						process.DangerousAddRef(ref addRef);

						try
						{
							return AppContainerToken.IsLessPrivilegedAppContainer(
								process.DangerousGetHandle());
						}
						finally
						{
							if (addRef)
							{
								process.DangerousRelease();
							}
						}
					}));

			return new WorkerInstance(worker, pipe);
		}
		catch
		{
			pipe.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Both the connection wait and the Ready wait end after HandshakeTimeout (10 s) or when Stop
	/// is cancelled. A protocol mismatch or a worker outside a less privileged AppContainer marks
	/// the instance unrecoverable and kills it.
	/// </summary>
	private async Task HandshakeAsync(WorkerInstance instance)
	{
		// Start-up is bounded: a peer must not be able to keep the host waiting forever.
		using (CancellationTokenSource acceptTimeout = new())
		using (this.Time.CreateTimer(
			static state => CancelQuietly((CancellationTokenSource)state!),
			acceptTimeout,
			HandshakeTimeout,
			Timeout.InfiniteTimeSpan))
		using (CancellationTokenSource accept = CancellationTokenSource.CreateLinkedTokenSource(
			acceptTimeout.Token, instance.Stop.Token))
		{
			await instance.Pipe.WaitForConnectionAsync(accept.Token).ConfigureAwait(false);
		}

		// Only the process this host launched may hold the control pipe; any other client ends the
		// start-up.
		if (!RenderWorkerNative.GetNamedPipeClientProcessId(
				instance.Pipe.SafePipeHandle,
				out uint clientPid) ||
			clientPid != instance.Worker.ProcessId)
		{
			throw new InvalidOperationException(
				$"The control pipe client is not the launched worker (pid {instance.Worker.ProcessId}).");
		}

		instance.Channel = new(instance.Pipe, RenderProtocol.UntrustedOptions);
		// Started without awaiting; both run for the instance's lifetime and end when Stop is
		// cancelled.
		this.SendLoopAsync(instance);
		this.ReadLoopAsync(instance);

		instance.Post(this.CreateHello());

		ReadyMessage ready;
		using (CancellationTokenSource readyTimeout = new())
		using (this.Time.CreateTimer(
			static state => CancelQuietly((CancellationTokenSource)state!),
			readyTimeout,
			HandshakeTimeout,
			Timeout.InfiniteTimeSpan))
		using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(
			readyTimeout.Token, instance.Stop.Token))
		{
			ready = await instance.Ready.Task.WaitAsync(wait.Token).ConfigureAwait(false);
		}

		// An unrecoverable instance that is killed tells HandleFailure not to relaunch.
		if (ready.ProtocolVersion != 3)
		{
			this.logger.LogError(
				"The render worker speaks protocol version {0}; the app speaks {1}.",
				ready.ProtocolVersion,
				3);

			instance.Unrecoverable = true;
			instance.Worker.Terminate();
			return;
		}

		if (!ready.IsAppContainer || !ready.IsLessPrivilegedAppContainer)
		{
			this.logger.LogError(
				"The render worker (pid {0}) does not run in a less privileged AppContainer and is stopped.",
				ready.ProcessId);

			instance.Unrecoverable = true;
			instance.Worker.Terminate();
			return;
		}

		this.OnReady(instance, ready);
	}

	private HelloMessage CreateHello()
	{
		// Reads each font file from FontDirectory, skipping unreadable ones, and keeps names and
		// bytes in parallel arrays at matching indexes.
		var fonts = new DirectoryDashboardFontSource(this.options.FontDirectory);
		var names = new List<string>(fonts.FileNames.Count);
		var files = new List<byte[]>(fonts.FileNames.Count);

		foreach (string name in fonts.FileNames)
		{
			byte[]? bytes = fonts.Read(name);

			if (bytes is not null)
			{
				names.Add(name);
				files.Add(bytes);
			}
		}

		return new(
			3,
			this.cultureName,
			this.uiCultureName,
			[.. names],
			[.. files],
			this.numberFormat);
	}
}
