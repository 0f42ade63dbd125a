/*
 * Carries the host's side of the control exchange with a launched render worker. Per instance, a
 * send loop drains the outbox onto the pipe and a read loop decodes replies and hands them to
 * handlers, which update slot state under gate. Slots are opened and given layouts on the current
 * ready instance; layouts are built off-thread and dropped when a newer version supersedes them. A
 * stall timer terminates a ready worker that leaves requests unanswered or stops completing
 * frames, and the exit callback routes into HandleFailure, which asks the restart policy whether
 * to schedule a relaunch. A collector thread drains slot results, and disposal finishes off-thread
 * with shutdown, slot release and profile removal.
 */
namespace SimOs.Core.Display.RenderWorker;

using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Logging;
using MessagePack;
using Microsoft.Win32.SafeHandles;
using System.IO.Pipes;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

public sealed partial class RenderWorkerHost
{
	/// <summary>
	/// Sends queued messages in order until the outbox is completed or Stop is cancelled; the
	/// outbox is single-reader, so this loop drains it on its own. Cancellation and disposal end
	/// the loop silently, while any other send error terminates the worker.
	/// </summary>
	private async Task SendLoopAsync(WorkerInstance instance)
	{
		try
		{
			await foreach (ControlMessage message in instance.Outbox.Reader.ReadAllAsync(instance.Stop.Token).ConfigureAwait(false))
			{
				await instance.Channel!.SendAsync(message, instance.Stop.Token)
					.ConfigureAwait(false);
			}
		}
		catch (Exception exception) when (
			exception is OperationCanceledException or ObjectDisposedException)
		{
			// Disposal or failure ended the exchange.
		}
		catch (Exception exception)
		{
			this.logger.LogWarning("Sending to the render worker failed: {0}", exception.Message);
			// Terminating instead of just returning lets the exit watcher registered by
			// RunWorkerAsync run OnWorkerExited and from there HandleFailure.
			instance.Worker.Terminate();
		}
	}

	/// <summary>
	/// Reads until the worker closes its side, a read fails, or Stop is cancelled. An orderly close
	/// gives the worker ExitGrace to exit on its own before it is killed. A read or decode failure
	/// kills it at once. Cancellation returns without either step, because Stop is only cancelled
	/// by WorkerInstance.Dispose, which is already tearing the instance down.
	/// </summary>
	private async Task ReadLoopAsync(WorkerInstance instance)
	{
		bool ended = false;

		try
		{
			while (true)
			{
				ControlMessage? message = await instance.Channel!.ReceiveAsync(instance.Stop.Token)
					.ConfigureAwait(false);

				if (message is null)
				{
					// Orderly end of stream: the worker closed its side.
					ended = true;
					break;
				}

				this.Dispatch(instance, message);
			}
		}
		catch (Exception) when (instance.Stop.IsCancellationRequested)
		{
			return;
		}
		catch (Exception exception)
		{
			this.logger.LogWarning("The render worker sent an invalid control message: {0}", exception.Message);
		}

		// A no-op once Ready has completed; before that it makes a handshake still waiting in
		// HandshakeAsync fail at once instead of at its timeout.
		instance.Ready.TrySetException(
			new IOException("The render worker closed its control pipe."));

		if (ended)
		{
			instance.TerminateAfter(this.Time, ExitGrace);
		}
		else
		{
			instance.Worker.Terminate();
		}
	}

	/// <summary>
	/// Runs on the read loop, so messages from one instance are handled one at a time and in
	/// arrival order.
	/// </summary>
	private void Dispatch(WorkerInstance instance, ControlMessage message)
	{
		switch (message)
		{
			case ReadyMessage readyMessage:
				// This only releases HandshakeAsync's wait, which validates the message and then
				// calls OnReady; a repeated Ready is ignored by TrySetResult.
				instance.Ready.TrySetResult(readyMessage);
				break;

			case LogMessage logMessage:
				this.LogWorkerText(logMessage.Level, "[RenderWorker] ", logMessage.Text);
				break;

			case SlotOpenedMessage opened:
				this.OnSlotOpened(instance, opened);
				break;

			case LayoutAppliedMessage applied:
				this.OnLayoutApplied(instance, applied);
				break;

			case ProbeResultMessage probeResult:
				TaskCompletionSource<ProbeResultMessage>? probe;

				// Results pair with requests in FIFO order: ProbeAsync enqueues and posts under
				// this same gate, so the nth result completes the nth pending probe. A result with
				// no pending probe is dropped.
				lock (this.gate)
				{
					instance.Probes.TryDequeue(out probe);
				}

				probe?.TrySetResult(probeResult);
				break;

			default:
				// The type name goes through LogWorkerText so it shares the sanitizing and rate
				// budget of worker log text.
				this.LogWorkerText((int)LogLevel.Warning, "The render worker sent an unexpected message: ",
					message.GetType().Name);
				break;
		}
	}

	// Worker-supplied text is sanitized and rate-limited before it is logged.
	private const int MaxLogTextLength = 2000;
	/// <summary>
	/// Applied per one-second window: with 60 entries inside one second, the first 50 are logged
	/// and the other 10 are dropped.
	/// </summary>
	private const int MaxLogsPerSecond = 50;
	/// <summary>
	/// The entry that would be the 301st of a minute produces one warning in its place; later ones
	/// are dropped until the minute window restarts.
	/// </summary>
	private const int MaxLogsPerMinute = 300;

	/// <summary>
	/// Truncates to MaxLogTextLength characters and turns every control character, Unicode format
	/// character and U+2028/U+2029 separator into a space, so a worker entry stays on one log line.
	/// Null or empty input gives an empty string. Example: "a\r\nb" becomes "a  b".
	/// </summary>
	internal static string SanitizeWorkerText(string? text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}

		// string.Create writes straight into the new string's buffer, so the truncated, replaced
		// text needs no intermediate copy.
		return string.Create(Math.Min(text.Length, MaxLogTextLength), text, static (span, source) =>
		{
			for (int i = 0; i < span.Length; i++)
			{
				char c = source[i];
				// The unsigned subtraction tests both separators with one compare: characters
				// below U+2028 wrap to large values, so only U+2028 (0) and U+2029 (1) are within
				// 1.
				span[i] = char.IsControl(c) ||
					CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format ||
					(uint)(c - '\u2028') <= ('\u2029' - '\u2028')
					? ' '
					: c;
			}
		});
	}

	/// <summary>
	/// Checks the per-second and per-minute budgets under logGate, then logs the sanitized text at
	/// the worker-given level. The context prefix comes from host code and is not sanitized.
	/// </summary>
	internal void LogWorkerText(int level, string context, string text)
	{
		string? safeText;

		lock (this.logGate)
		{
			long now = this.Time.GetTimestamp();

			// A count of zero marks a window not yet started, so the first entry opens it;
			// otherwise the window restarts once its span has elapsed since its start.
			if (this.logsInMinute is 0 ||
				this.Time.GetElapsedTime(this.logMinuteStart, now) >= TimeSpan.FromMinutes(1))
			{
				this.logMinuteStart = now;
				this.logsInMinute = 0;
				this.logMinuteSuppressed = false;
			}

			if (this.logsInWindow is 0 ||
				this.Time.GetElapsedTime(this.logWindowStart, now) >= TimeSpan.FromSeconds(1))
			{
				this.logWindowStart = now;
				this.logsInWindow = 0;
			}

			// The per-second check runs first, and an entry it rejects is not counted toward the
			// minute: 60 calls in one second leave logsInMinute at 50.
			if (++this.logsInWindow > MaxLogsPerSecond)
			{
				return;
			}

			if (++this.logsInMinute > MaxLogsPerMinute)
			{
				if (this.logMinuteSuppressed)
				{
					return;
				}

				this.logMinuteSuppressed = true;
				this.logger.LogWarning(
					"The render worker logged {0} entries within a minute; its further log text is dropped until the minute ends.",
					MaxLogsPerMinute);
				return;
			}

			// The text is built under the lock but logged after it is released, so a slow logger
			// does not hold other callers at the rate check.
			safeText = context + SanitizeWorkerText(text);
		}

		// The text is data, never a format string.
		switch (level)
		{
			// The level arrives as an int from the worker; Information and any value not listed
			// fall to the default case.
			case (int)LogLevel.Trace:
				this.logger.LogTrace("{0}", safeText);
				break;
			case (int)LogLevel.Debug:
				this.logger.LogDebug("{0}", safeText);
				break;
			case (int)LogLevel.Warning:
				this.logger.LogWarning("{0}", safeText);
				break;
			case (int)LogLevel.Error:
				this.logger.LogError("{0}", safeText);
				break;
			case (int)LogLevel.Critical:
				this.logger.LogCritical("{0}", safeText);
				break;
			default:
				this.logger.LogInformation("{0}", safeText);
				break;
		}
	}

	/// <summary>
	/// Called by HandshakeAsync after the Ready message passed the version and AppContainer checks.
	/// Under gate it ignores an instance that is no longer current, marks it ready, records success
	/// with the policy, restarts the stall clocks, opens every existing slot on it, and creates the
	/// stall timer on the first ready. The timer is then reused across relaunches. Logging and the
	/// state event run after gate is released.
	/// </summary>
	private void OnReady(WorkerInstance instance, ReadyMessage ready)
	{
		lock (this.gate)
		{
			if (this.disposed || !ReferenceEquals(this.current, instance))
			{
				return;
			}

			instance.IsReady = true;
			// Volatile because WorkerIsLessPrivilegedAppContainer reads it without taking gate.
			this.workerIsLessPrivilegedAppContainer =
				ready.IsAppContainer && ready.IsLessPrivilegedAppContainer;
			this.policy.RecordReady();
			this.state = RenderWorkerState.Ready;

			long now = this.Time.GetTimestamp();

			// Resetting both clocks gives the new worker StallGrace before CheckForStall can count
			// missing frames against it.
			this.graceStart = now;
			Volatile.Write(ref this.lastCompletion, now);

			foreach (RenderWorkerSlot slot in this.slots)
			{
				this.OpenOnWorker(instance, slot);
			}

			// Fires every StallCheckInterval (250 ms) on the host's TimeProvider; passing the host
			// as state lets the lambda be static.
			this.stallTimer ??= this.Time.CreateTimer(
				static state => ((RenderWorkerHost)state!).CheckForStall(),
				this,
				StallCheckInterval,
				StallCheckInterval);
		}

		this.logger.LogInformation(
			"The render worker (pid {0}) is ready in a less privileged AppContainer.",
			ready.ProcessId);

		this.RaiseStateChanged(RenderWorkerState.Ready);
	}

	/// <summary>
	/// Called under gate. Skips disposed slots and slots whose open already went to this instance,
	/// so OnReady and the open queued by OpenSlot together post one open per instance. It creates
	/// the slot's shared objects with the slot DACL, posts the open, and clears the slot's progress
	/// so liveness waits for this instance's replies. It then wakes the collector and sends the
	/// layout if one is prepared.
	/// </summary>
	private void OpenOnWorker(WorkerInstance instance, RenderWorkerSlot slot)
	{
		if (slot.IsDisposed || ReferenceEquals(slot.OpenSentOn, instance))
		{
			return;
		}

		try
		{
			// When creation fails, no open is posted and OpenSentOn stays unchanged, so the next
			// OnReady tries this slot again.
			slot.EnsureObjects(this.prefix, this.slotSddl!);
		}
		catch (Exception exception)
		{
			// Other slots and the worker are unaffected.
			this.logger.LogError(
				"Render slot {0} could not create its shared memory: {1}",
				slot.Id,
				exception.Message);

			return;
		}

		instance.Post(slot.PrepareOpen());
		slot.OpenSentOn = instance;
		slot.OpenedOn = null;
		slot.AppliedOn = null;
		// Starts the reply deadline that HasUnansweredControlRequest checks; OnSlotOpened clears
		// it.
		slot.OpenPendingSince = this.Time.GetTimestamp();
		slot.LayoutPendingSince = null;
		// Wakes the collector so its wait set includes this slot's result event, now that the slot
		// has objects.
		this.slotsChanged.Set();

		this.SendLayout(instance, slot);
	}

	/// <summary>
	/// Called under gate. Posts only to a ready instance that this slot's open went to, and skips a
	/// version this instance already has or has passed: with version 4 sent, a repeated 4 is
	/// skipped and a 5 is posted.
	/// </summary>
	private void SendLayout(WorkerInstance instance, RenderWorkerSlot slot)
	{
		SetLayoutMessage? message = slot.LayoutMessage;

		if (message is null || !instance.IsReady || !ReferenceEquals(slot.OpenSentOn, instance) ||
			(ReferenceEquals(slot.LayoutSentOn, instance) && slot.LayoutSentVersion >= message.LayoutVersion))
		{
			return;
		}

		// SentFonts belongs to the instance, so a relaunched worker starts with an empty record.
		instance.Post(instance.SentFonts.Unsent(message));
		slot.LayoutSentOn = instance;
		slot.LayoutSentVersion = message.LayoutVersion;
		// ??= keeps the earliest unanswered send time: when version 5 follows an unanswered 4, the
		// deadline still runs from 4.
		slot.LayoutPendingSince ??= this.Time.GetTimestamp();

		this.LayoutPostedForTest?.Invoke(slot);
	}

	/// <summary>
	/// Serializes the layout to JSON with its brokered images and measures the encoded message. The
	/// space left under the 64 MiB limit, less LayoutMessageMarginBytes, is offered to the system
	/// font broker. Example: a 10 MiB message leaves 64 − 0.25 − 10 = 53.75 MiB for fonts. Returns
	/// null when layout and images alone leave no room.
	/// </summary>
	private SetLayoutMessage? BuildLayoutMessage(
		int slotId,
		int version,
		DashboardLayout layout,
		IDashboardImageSource? images)
	{
		string json = DashboardLayoutJson.Serialize(layout);
		SetLayoutMessage message = new(slotId, version, json, CollectImages(layout, images));
		long encoded = MessagePackSerializer.Serialize<ControlMessage>(
			message,
			RenderProtocol.TrustedOptions).Length;
		long fontBudget = 64L * 1024 * 1024 - LayoutMessageMarginBytes - encoded;

		if (fontBudget < 0)
		{
			return null;
		}

		BrokeredFontSelection selection = this.systemFonts.Select(layout, json, fontBudget, warning =>
			this.logger.LogWarning("{0}", warning));

		// An empty font selection is sent as null Fonts, while AdmittedFamilies is always set from
		// the selection.
		return message with
		{
			Fonts = selection.Files.Length is 0 ? null : selection.Files,
			AdmittedFamilies = selection.Families
		};
	}

	/// <summary>
	/// Runs on the thread pool from SetLayout. The message is built outside gate, and the built-in
	/// fallback replaces a layout that exceeds the limit. Under gate it is kept only if the slot
	/// still asks for this version, and it is sent at once to a ready current worker.
	/// </summary>
	private void PrepareLayout(
		RenderWorkerSlot slot,
		DashboardLayout layout,
		IDashboardImageSource? images,
		int version)
	{
		SetLayoutMessage message;
		SetLayoutMessage? prepared;

		try
		{
			prepared = this.BuildLayoutMessage(slot.Id, version, layout, images);

			if (prepared is not null)
			{
				message = prepared;
			}
			else
			{
				this.logger.LogError(
					"A layout for render slot {0} exceeds the {1} MiB render worker message limit; the slot shows the fallback layout.",
					slot.Id,
					64);

				// The fallback is built with no image source, so CollectImages reads from the
				// host's own image store.
				message = this.BuildLayoutMessage(
					slot.Id,
					version,
					BuiltInDashboardLayouts.Fallback,
					null) ?? throw new InvalidOperationException(
					"The fallback layout exceeds the render worker message limit.");
			}
		}
		catch (Exception exception)
		{
			this.logger.LogError(
				"The layout '{0}' could not be prepared for the render worker: {1}",
				layout.Name,
				exception.Message);

			lock (this.gate)
			{
				// Clears the pending time only if no newer version was requested meanwhile, so the
				// stall check does not wait on a message that was never sent.
				if (slot.LayoutVersion == version)
				{
					slot.LayoutPendingSince = null;
				}
			}

			return;
		}

		lock (this.gate)
		{
			if (this.disposed || slot.IsDisposed || slot.LayoutVersion != version)
			{
				// Superseded or gone; the newer layout has its own message.
				return;
			}

			slot.LayoutMessage = message;

			if (this.current is { IsReady: true } instance)
			{
				this.SendLayout(instance, slot);
			}
		}
	}

	/// <summary>
	/// Reads each image the layout references, from the given source or else the host's file store.
	/// Missing images are skipped, and images from a caller's source must also pass
	/// DashboardImageBytes.IsAcceptable. Images are admitted in order while the total stays within
	/// MaxBrokeredImageBytes. One that would exceed it is skipped with a warning, and later smaller
	/// ones may still fit: of 30, 20 and 10 MiB, the 20 MiB image is skipped and 40 MiB is sent.
	/// </summary>
	private BrokeredImage[] CollectImages(DashboardLayout layout, IDashboardImageSource? source)
	{
		IDashboardImageSource imageSource = source ?? this.images;
		var list = new List<BrokeredImage>();
		long totalBytes = 0;

		foreach (DashboardImageReference reference in DashboardImageReferences.Collect(layout))
		{
			byte[]? data = reference.Kind is DashboardImageKind.BackgroundImage
				? imageSource.ReadBackgroundImage(reference.Key)
				: imageSource.ReadComponentImage(reference.Key);

			if (data is null || source is not null && !DashboardImageBytes.IsAcceptable(data))
			{
				continue;
			}

			if (totalBytes + data.Length > MaxBrokeredImageBytes)
			{
				this.logger.LogWarning(
					"The dashboard image '{0}' was not sent to the render worker; the layout's images exceed {1} MiB.",
					reference.Key,
					MaxBrokeredImageBytes >> 20);

				continue;
			}

			totalBytes += data.Length;
			list.Add(new BrokeredImage(reference.Kind, reference.Key, data));
		}

		return [.. list];
	}

	/// <summary>
	/// Handles the open reply only from the current instance for a known slot. Under gate it
	/// records the reply time, clears the open deadline, and marks the slot open on success, which
	/// restarts the stall grace; liveness is then recomputed. Logging, the slot's result report and
	/// liveness events run after gate is released.
	/// </summary>
	private void OnSlotOpened(WorkerInstance instance, SlotOpenedMessage opened)
	{
		RenderWorkerSlot slot;
		List<RenderWorkerSlot> changed;

		lock (this.gate)
		{
			if (!ReferenceEquals(this.current, instance) ||
				this.FindSlot(opened.SlotId) is not { } found)
			{
				return;
			}

			slot = found;
			instance.LastControlReply = this.Time.GetTimestamp();
			slot.OpenPendingSince = null;

			if (opened.Error is null)
			{
				slot.OpenedOn = instance;
				this.graceStart = this.Time.GetTimestamp();
			}

			changed = this.UpdateLiveness();
		}

		if (opened.Error is not null)
		{
			this.LogWorkerText((int)LogLevel.Error, $"The render worker could not open slot {opened.SlotId}: ", opened.Error);
		}

		// The slot receives the error text sanitized, the same way it is logged.
		slot.ReportOpenResult(opened.Error is null ? null : SanitizeWorkerText(opened.Error));
		RaiseLivenessChanged(changed);
	}

	/// <summary>
	/// Handles a layout reply only from the current instance for a known slot, records the reply
	/// time, and updates the slot's applied or rejected version before liveness is recomputed.
	/// Events and logging run after gate is released.
	/// </summary>
	private void OnLayoutApplied(WorkerInstance instance, LayoutAppliedMessage applied)
	{
		List<RenderWorkerSlot> changed;
		RenderWorkerSlot? rejected = null;

		lock (this.gate)
		{
			if (!ReferenceEquals(this.current, instance) ||
				this.FindSlot(applied.SlotId) is not { } slot)
			{
				return;
			}

			instance.LastControlReply = this.Time.GetTimestamp();
			// A reply older than the last version sent means a newer layout is still outstanding,
			// so its deadline restarts now: with 5 sent, a reply for 4 sets it to now and a reply
			// for 5 clears it.
			slot.LayoutPendingSince = applied.LayoutVersion < slot.LayoutSentVersion
				? this.Time.GetTimestamp()
				: null;

			// Only a reply for the slot's current version counts; a late success for a superseded
			// version leaves the slot not live until the current version applies.
			if (applied.Error is null && applied.LayoutVersion == slot.LayoutVersion)
			{
				slot.AppliedOn = instance;
				slot.AppliedVersion = applied.LayoutVersion;
				slot.RejectedLayoutVersion = 0;
				this.graceStart = this.Time.GetTimestamp();
			}
			else if (applied.Error is not null && applied.LayoutVersion == slot.LayoutVersion)
			{
				// Rejected: the slot keeps the previous layout. Report it once per version.
				rejected = slot.RejectedLayoutVersion != applied.LayoutVersion ? slot : null;
				slot.RejectedLayoutVersion = applied.LayoutVersion;
			}

			changed = this.UpdateLiveness();

			// A rejection does not change liveness, so the slot is added here so its listeners
			// still hear of it once per version.
			if (rejected is not null && !changed.Contains(rejected))
			{
				changed.Add(rejected);
			}
		}

		if (applied.Error is not null)
		{
			this.LogWorkerText((int)LogLevel.Warning, $"The render worker did not apply layout version {applied.LayoutVersion} to slot {applied.SlotId}: ", applied.Error);
		}

		RaiseLivenessChanged(changed);
	}

	private RenderWorkerSlot? FindSlot(int slotId)
	{
		foreach (RenderWorkerSlot slot in this.slots)
		{
			if (slot.Id == slotId)
			{
				return slot;
			}
		}

		return null;
	}

	/// <summary>
	/// Called under gate. A slot is live on the worker only when the host is undisposed and Ready,
	/// the current instance is ready, and that instance both opened the slot and applied its
	/// current layout version. Returns the slots whose state changed so callers raise events after
	/// releasing gate.
	/// </summary>
	private List<RenderWorkerSlot> UpdateLiveness()
	{
		var changed = new List<RenderWorkerSlot>();
		long now = this.Time.GetTimestamp();
		WorkerInstance? instance = this.current;

		foreach (RenderWorkerSlot slot in this.slots)
		{
			bool worker = !this.disposed && this.state == RenderWorkerState.Ready && instance is not null &&
				instance.IsReady && ReferenceEquals(slot.OpenedOn, instance) &&
				ReferenceEquals(slot.AppliedOn, instance) && slot.AppliedVersion == slot.LayoutVersion;

			if (slot.UpdateLive(worker, now))
			{
				changed.Add(slot);
			}
		}

		return changed;
	}

	/// <summary>
	/// Runs on the thread pool from the one-shot exit wait. An exit with the protocol-mismatch code
	/// before ready makes the failure unrecoverable. The exit is logged only when Stop was not
	/// cancelled, because a cancelled Stop means the host is already disposing the instance.
	/// </summary>
	private void OnWorkerExited(WorkerInstance instance)
	{
		// Callback context: every exception is contained here.
		try
		{
			bool unrecoverable = instance.Unrecoverable;
			bool hasExitCode = instance.Worker.TryGetExitCode(out uint code);

			if (!instance.IsReady && hasExitCode && code == ExitCodeProtocolMismatch)
			{
				this.logger.LogError(
					"The render worker refused the app's protocol version {0}.",
					3);

				unrecoverable = true;
			}

			if (!instance.Stop.IsCancellationRequested)
			{
				this.logger.LogWarning(
					"The render worker (pid {0}) exited with code {1}.",
					instance.Worker.ProcessId,
					code);
			}

			this.HandleFailure(instance, unrecoverable);
		}
		catch (Exception exception)
		{
			this.logger.LogError("Handling the render worker exit failed: {0}", exception);
		}
	}

	/// <summary>
	/// Takes a specific instance on exit, or null when launch failed before any instance existed.
	/// An instance is handled once through Ended, and only while it is still current; a null call
	/// is ignored while a worker is current. Records the failure, sets the state the policy
	/// decides, and schedules a relaunch when that state is Restarting. The instance is disposed
	/// and events are raised after gate is released.
	/// </summary>
	private void HandleFailure(WorkerInstance? instance, bool unrecoverable)
	{
		RenderWorkerState notify;
		List<RenderWorkerSlot> changed;

		lock (this.gate)
		{
			if (this.disposed)
			{
				return;
			}

			if (instance is not null)
			{
				if (instance.Ended)
				{
					return;
				}

				instance.Ended = true;

				if (!ReferenceEquals(this.current, instance))
				{
					return;
				}

				this.current = null;
			}
			else if (this.current is not null)
			{
				return;
			}

			this.policy.RecordFailure();
			RenderWorkerRestartDecision decision = this.policy.Decide(unrecoverable);
			this.state = decision.Outcome;
			changed = this.UpdateLiveness();

			if (decision.Outcome is RenderWorkerState.Restarting)
			{
				// Disposing the old timer first keeps at most one relaunch pending.
				this.relaunchTimer?.Dispose();
				this.relaunchTimer = this.Time.CreateTimer(
					static state => ((RenderWorkerHost)state!).OnRelaunchDue(),
					this,
					decision.Delay,
					Timeout.InfiniteTimeSpan);

				this.logger.LogWarning("The render worker is relaunched in {0} ms.", decision.Delay.TotalMilliseconds);
			}
			else if (decision.Outcome is RenderWorkerState.Unavailable)
			{
				this.logger.LogError("The render worker cannot be started; dashboards render in the app.");
			}
			else
			{
				this.logger.LogError(
					"The render worker failed {0} times in a row and is not relaunched.",
					this.policy.ConsecutiveFailures);
			}

			notify = this.state;
		}

		instance?.Dispose();
		RaiseLivenessChanged(changed);
		this.RaiseStateChanged(notify);
	}

	/// <summary>
	/// Proceeds only while still Restarting and undisposed, so a disposal between scheduling and
	/// firing cancels the relaunch.
	/// </summary>
	private void OnRelaunchDue()
	{
		lock (this.gate)
		{
			if (this.disposed || this.state != RenderWorkerState.Restarting)
			{
				return;
			}

			this.state = RenderWorkerState.Starting;
			this.startTask = Task.Run(this.RunWorkerAsync);
		}

		this.RaiseStateChanged(RenderWorkerState.Starting);
	}

	/// <summary>
	/// Two phases, each rechecking under gate that the current worker is ready. An overdue open or
	/// layout reply ends the worker first; otherwise a missing frame completion is judged.
	/// Termination happens outside gate, and the exit callback then handles the failure.
	/// </summary>
	private void CheckForStall()
	{
		LaunchedWorker? stalled = null;

		// Unanswered open or layout requests end the worker first; a missing frame completion
		// is checked only after the grace since the last progress.
		lock (this.gate)
		{
			if (this.disposed || this.state is not RenderWorkerState.Ready ||
				this.current is not { IsReady: true } instance)
			{
				return;
			}

			long now = this.Time.GetTimestamp();

			if (HasUnansweredControlRequest(instance, now))
			{
				stalled = instance.Worker;
			}
		}

		if (stalled is not null)
		{
			this.logger.LogWarning(
				"The render worker (pid {0}) answered no slot or layout request for {1} s and is ended.",
				stalled.ProcessId,
				ControlReplyLimit.TotalSeconds);

			stalled.Terminate();
			return;
		}

		lock (this.gate)
		{
			if (this.disposed || this.state is not RenderWorkerState.Ready ||
				this.current is not { IsReady: true } instance)
			{
				return;
			}

			long now = this.Time.GetTimestamp();

			// Frames are judged only after StallGrace (1 s) since the last progress and StallLimit
			// (2 s) without a completed frame. Even then, only a slot with an overdue request ends
			// the worker: an idle worker with nothing requested is left alone.
			if (this.Time.GetElapsedTime(this.graceStart, now) < StallGrace ||
				this.Time.GetElapsedTime(Volatile.Read(ref this.lastCompletion), now) < StallLimit)
			{
				return;
			}

			foreach (RenderWorkerSlot slot in this.slots)
			{
				if (slot.HasOverdueRequest(this.Time, now, StallLimit))
				{
					stalled = instance.Worker;
					break;
				}
			}
		}

		if (stalled is not null)
		{
			this.logger.LogWarning(
				"The render worker (pid {0}) completed no frame for {1} s and is ended.",
				stalled.ProcessId,
				StallLimit.TotalSeconds);

			stalled.Terminate();
		}
	}

	/// <summary>
	/// Only slots whose open went to this instance count. A pending open or layout is overdue per
	/// ControlReplyDeadline, given the instance's last reply and ControlReplyLimit (5 s); one
	/// overdue slot is enough.
	/// </summary>
	private bool HasUnansweredControlRequest(WorkerInstance current, long now)
	{
		foreach (RenderWorkerSlot slot in this.slots)
		{
			if (!ReferenceEquals(slot.OpenSentOn, current))
			{
				continue;
			}

			if (slot.OpenPendingSince is { } opened &&
				ControlReplyDeadline.IsOverdue(
					opened,
					current.LastControlReply,
					now,
					ControlReplyLimit,
					this.Time) ||
				slot.LayoutPendingSince is { } layout &&
				ControlReplyDeadline.IsOverdue(
					layout,
					current.LastControlReply,
					now,
					ControlReplyLimit,
					this.Time))
			{
				return true;
			}
		}

		return false;
	}

	// Transfer threads --------------------------------------------------------------------

	private void EnsureCollector()
	{
		// Called under gate from OpenSlot, so the thread is created once. It is a background
		// thread and does not keep the process alive.
		if (this.collector is not null)
		{
			return;
		}

		this.collector = new(this.CollectLoop) { IsBackground = true, Name = "render-collector" };
		this.collector.Start();
	}

	/// <summary>
	/// Waits on slotsChanged plus each slot's result event. On slotsChanged it rebuilds the wait
	/// set from slots that have objects and releases retired slots' objects, which is done here
	/// because this thread holds their handles in its wait set. A signalled slot is collected
	/// first, then every other slot is polled once. A failure is logged and slotsChanged is set so
	/// the next pass rebuilds the wait set; the loop ends when a wake finds the host disposed.
	/// </summary>
	private void CollectLoop()
	{
		RenderWorkerSlot[] current = [];
		var waits = new WaitHandle[] { this.slotsChanged };

		while (true)
		{
			try
			{
				int index = WaitHandle.WaitAny(waits);

				if (index == 0)
				{
					List<RenderWorkerSlot> retiringSlots;

					lock (this.gate)
					{
						if (this.disposed)
						{
							break;
						}

						current = [.. this.slots.Where(slot => slot.HasObjects)];
						retiringSlots = [.. this.retiring];
						this.retiring.Clear();
					}

					foreach (RenderWorkerSlot retired in retiringSlots)
					{
						retired.ReleaseObjects();
					}

					waits =
					[
						this.slotsChanged,
						.. current.Select(slot => slot.ResultEvent)
					];

					continue;
				}

				int resultIndex = index - 1;
				current[resultIndex].Collect();

				// Drain rotated so no slot starves another's pane.
				for (int offset = 1; offset < current.Length; offset++)
				{
					// Example with 4 slots where slot 2 signalled: it collects 2, then checks 3, 0
					// and 1.
					RenderWorkerSlot slot = current[(resultIndex + offset) % current.Length];

					if (slot.ResultEvent.WaitOne(0))
					{
						slot.Collect();
					}
				}
			}
			catch (Exception exception)
			{
				this.logger.LogError("The render collector failed: {0}", exception);
				this.slotsChanged.Set();
			}
		}
	}

	// Teardown ----------------------------------------------------------------------------

	private void FinishDispose(WorkerInstance? instance, List<RenderWorkerSlot> slots)
	{
		try
		{
			if (instance is not null)
			{
				if (instance.IsReady)
				{
					instance.Post(new ShutdownMessage());
				}

				if (!instance.Exited.Wait(ExitGrace))
				{
					instance.Worker.Terminate();
					instance.Exited.Wait(ExitGrace);
				}

				instance.Dispose();
			}

			// Give a start-up in progress time to end before slot resources are released.
			if (!this.startTask.Wait(HandshakeTimeout))
			{
				this.logger.LogWarning("The render worker start-up did not end during disposal.");
			}

			// A still-running collector may hold a handle's wait set; leave it running
			// rather than closing handles it is waiting on.
			if (this.collector is null || this.collector.Join(ExitGrace))
			{
				foreach (RenderWorkerSlot slot in slots)
				{
					slot.ReleaseObjects();
				}

				this.slotsChanged.Dispose();
			}

			this.RemoveProfile();
		}
		catch (Exception exception)
		{
			this.logger.LogError("Disposing the render worker host failed: {0}", exception);
		}
		finally
		{
			this.disposal.TrySetResult();
		}
	}

	/// <summary>
	/// Takes the profile under gate and clears it, so a profile is removed only once. The profile
	/// is always disposed. With DeleteProfileOnDispose, the folder ACE is removed only if this host
	/// added it, then the profile is deleted and a nonzero result is logged as hex.
	/// </summary>
	private void RemoveProfile()
	{
		AppContainerProfile? profile;
		bool addedAce;

		lock (this.gate)
		{
			profile = this.profile;
			addedAce = this.folderAceAdded;
			this.profile = null;
		}

		if (profile is null)
		{
			return;
		}

		using (profile)
		{
			if (!this.options.DeleteProfileOnDispose)
			{
				return;
			}

			if (addedAce && Path.GetDirectoryName(this.options.WorkerPath) is { } folder)
			{
				try
				{
					AppContainerProfile.RemoveFolderAccess(folder, profile.Sid);
				}
				catch (Exception exception)
				{
					this.logger.LogWarning(
						"The render worker folder access could not be removed: {0}",
						exception.Message);
				}
			}

			int profileResult = AppContainerProfile.Delete(profile.Name);

			if (profileResult != 0)
			{
				this.logger.LogWarning(
					"The AppContainer profile '{0}' could not be deleted (0x{1:X8}).",
					profile.Name,
					profileResult);
			}
		}
	}

	// Notification ------------------------------------------------------------------------

	private void RaiseStateChanged(RenderWorkerState state) => this.StateChanged?.Invoke(state);

	/// <summary>
	/// Called after gate is released, so liveness handlers can call back into the host.
	/// </summary>
	private static void RaiseLivenessChanged(List<RenderWorkerSlot> changed)
	{
		foreach (RenderWorkerSlot slot in changed)
		{
			slot.RaiseLivenessChanged();
		}
	}
}
