using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using SimOs.Core;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Display;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Dashboard.Triggers;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Diagnostics;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsMediaColors = System.Windows.Media.Colors;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Devices.Adapters
{
	/// <summary>
	///     Base class for all USB device adapters.
	/// </summary>
	public abstract class UsbDeviceAdapterBase : ObservableObject, IUsbDeviceAdapter, IDisposable, IAsyncDisposable, IBasicLedProfileState, ILedProfileTarget, IDeclaredDisplayDevice
	{
		private const string NotConnectedText = "Not Connected";

		protected readonly LedMapRegistry LedMaps;
		protected readonly ApplicationCore ApplicationCore;
		protected readonly ILoggerAdapter Logger;
		protected readonly IThreadContextAwareSnackbarService SnackbarService;
		protected CancellationTokenSource CancellationTokenSource;

		private volatile bool _disposed;

		private string _firmwareVersion;
		private string _wheelVersion;
		private double? _bitePoint;
		private Clutch? _masterClutch;
		private ClutchMode? _currentClutchMode;
		private ClutchMode? _previousClutchMode;
		private Guid _id;
		private bool _isConnected;
		private IJoystickDevice _joystick;
		private IUsbDeviceApi _device;
		private string _usbTreePath;
		private bool _notifiedDeviceUpdate;
		private Wheel? _wheel;
		private DeviceViewModel _deviceViewModel;

		private readonly List<IDeviceCapability> _capabilities = new();
		private readonly object _capabilitiesLock = new();
		private readonly List<IGameTelemetryPresenter> _receivers = new();
		private readonly object _receiversLock = new();
		private readonly object _ledOutputOwnershipGate = new();
		private readonly SemaphoreSlim _semaphore = new(1, 1);
		private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
		private readonly IxtadorCcReplySlotGuard _replySlotGuard = new();

		/// <summary>
		/// Dispatcher for UI thread operations.
		/// Cached to ensure thread-safe access from background threads.
		/// </summary>
		protected Dispatcher Dispatcher { get; } = Application.Current.Dispatcher;

		/// <summary>
		/// Gets or sets whether the basic telemetry LED profile is enabled for this device.
		/// When enabled, simOS falls back to a generated RPM-aware profile when no custom profile is active.
		/// </summary>
		public bool IsBasicLedProfileEnabled { get; set; } = true;

		/// <summary>
		/// Gets or sets the browser-managed settings used by the generated Express profile.
		/// Adapters synchronize the saved device settings into this object when they connect.
		/// </summary>
		public BasicLedProfileSettings BasicLedProfileSettings { get; set; } = new();

		// Latest live profile plus its channel-local revision. The adapter epoch
		// identifies the connection that owns this state; the write gate serializes
		// LED-channel publications without holding an adapter-wide lock across USB I/O.
		private LiveProfileState _liveProfileState = new(null, 0, null, 0);

		/// <summary>
		/// Pairs the epoch counter with a connection generation, so an epoch from an earlier
		/// connection never matches even if the counters coincide.
		/// </summary>
		internal readonly record struct LedOutputEpoch(long Value, int ConnectionGeneration);

		private sealed record LiveProfileState(
			LedProfile? Profile,
			long Revision,
			object? Owner,
			int ConnectionGeneration);

		// Serializes LED frame writes from the presenter queue and manual LED output.
		private readonly SemaphoreSlim _manualLedWriteGate = new(1, 1);

		private static readonly string[] RejectedRequestCodes =
		[
			"0x00000057",
			"0x0000007A"
		];

		public bool IsDisplayEnabled { get; set; } = true;

		public bool DisplayMjpegEnabled { get; set; } = true;

		public bool DisplayPartialUpdatesEnabled { get; set; } = true;

		internal Task WriteFailurePromotion { get; private set; } = Task.CompletedTask;

		protected UsbDeviceAdapterBase(
			ILoggerAdapter logger,
			IThreadContextAwareSnackbarService snackbarService,
			ApplicationCore applicationCore,
			LedMapRegistry? ledMaps = null,
			TimeProvider? timeProvider = null,
			IFirmwareGate? firmwareGate = null)
		{
			_timeProvider = timeProvider ?? TimeProvider.System;
			_ledStartup = new LedStartupReadinessSignal(_timeProvider);
			LedBrightnessLimits = new LedBrightnessLimits(() => Wheel?.LedMapKey);
			Id = Guid.CreateVersion7();
			Logger = logger;
			SnackbarService = snackbarService;
			ApplicationCore = applicationCore;
			LedMaps = ledMaps ?? App.GetService<LedMapRegistry>();
			CancellationTokenSource = new CancellationTokenSource();
			// Application.Current must exist. The view models are created on the UI thread, and
			// the constructor blocks until that is done.
			Dispatcher.Invoke(() =>
			{
				DeviceViewModel = new DeviceViewModel();
				ConnectionStatus = new ConnectionStatusViewModel();
			});
			SetNotConnectedStatus();
			LedBrightnessLimits.Changed += OnLedBrightnessLimitsChanged;
			_firmwareGate = firmwareGate ?? App.GetService<IFirmwareGate>();
			if (_firmwareGate != null)
			{
				_firmwareGate.Track(this);
				// Seeding from the first evaluation means a later in-scope event attaches
				// presenters only if this adapter started or became walled.
				_gateWalled = _firmwareGate.Evaluate(this).IsWalled ? 1 : 0;
				_firmwareGate.StatusChanged += OnFirmwareGateStatusChanged;
			}
		}

		public abstract Task SetMasterClutchAsync(Clutch clutch);

		public abstract Task SetClutchModeAsync(ClutchMode clutchMode);

		public abstract Task SetBitePointAsync(double? bitePoint);

		public abstract Task SetDeadzonesAsync(Clutch clutch, int min, int max);

		public abstract Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default);

		public virtual Task SetFirmwareFile(string filePath) => Task.CompletedTask;

		public virtual Task FlashDevice(bool isAutomatic) => Task.CompletedTask;

		public virtual void SetProgress(IProgress<ProgressReport> progress)
		{
		}

		/// <summary>
		/// Sends manual LED colors while the caller still owns the manual LED override.
		/// </summary>
		internal async Task<LedFrameSendOutcome> SendOwnedManualLedDataAsync(
			object owner,
			int connectionGeneration,
			RgbColor[] colors,
			Func<bool>? isContextCurrent = null)
		{
			if (!await TryEnterLedWriteGateAsync().ConfigureAwait(false))
				return LedFrameSendOutcome.Skipped;
			try
			{
				// Ownership is checked after the gate is entered. An owner that lost the override
				// while queued behind another frame writes nothing.
				if (!IsCurrentManualLedOverrideOwner(owner, connectionGeneration) ||
					(isContextCurrent is not null && !isContextCurrent()))
					return LedFrameSendOutcome.Skipped;
				return await LedMessageSender.SendLedDataAsync(
					this,
					colors,
					LedWriteRole.Startup,
					() => IsCurrentManualLedOverrideOwner(owner, connectionGeneration) &&
						(isContextCurrent is null || isContextCurrent())).ConfigureAwait(false);
			}
			finally
			{
				ExitLedWriteGate();
			}
		}

		private async Task<bool> TryEnterLedWriteGateAsync()
		{
			if (!_disposed)
			{
				try
				{
					await _manualLedWriteGate.WaitAsync().ConfigureAwait(false);
					// WaitAsync throws ObjectDisposedException once Dispose has disposed the gate.
					// A write that acquired the gate before disposal is caught by this second
					// check.
					if (!_disposed)
						return true;
					// Disposal nulled the USB device while this write waited behind the
					// previous one. Its presenter was removed intentionally; drop the frame
					// quietly.
					ExitLedWriteGate();
				}
				catch (ObjectDisposedException)
				{
				}
			}
			// The dropped-write message is logged at most once per adapter.
			if (Interlocked.Exchange(ref _ledWriteAfterDisposeLogged, 1) == 0)
				Logger.LogDebug("LED write dropped for device {DeviceId}: the adapter is disposed", Id);
			return false;
		}

		private void ExitLedWriteGate()
		{
			try
			{
				// Dispose also disposes this gate, so a release after disposal is ignored.
				_manualLedWriteGate.Release();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Sends the queue's latest colors behind the ownership predicate confirmed
		/// by the manager epoch recorded at enqueue time.
		/// </summary>
		internal async Task<LedFrameSendOutcome> SendQueuedLedFrameAsync(
			RgbColor[] colors,
			LedFrameWindow[] windows,
			int windowCount,
			LedWriteRole role,
			LedOutputEpoch? outputEpoch)
		{
			if (!await TryEnterLedWriteGateAsync().ConfigureAwait(false))
				return LedFrameSendOutcome.Skipped;
			try
			{
				// A null epoch means no predicate: the frame is sent whenever the gate is entered.
				// The predicate is checked once here and passed on so the sender can check it
				// again.
				Func<bool>? isCurrent = outputEpoch is LedOutputEpoch expected
					? () => IsCurrentLedOutputEpoch(expected)
					: null;
				if (isCurrent is not null && !isCurrent())
					return LedFrameSendOutcome.Skipped;
				return await LedMessageSender.SendLedWindowsAsync(
					this,
					colors,
					windows,
					windowCount,
					role,
					isCurrent).ConfigureAwait(false);
			}
			finally
			{
				ExitLedWriteGate();
			}
		}

		/// <summary>
		/// Stores one LED channel's profile and advances only that channel's revision.
		/// The caller-provided owner and managed generation must both be current; a
		/// failed generation check publishes nothing.
		/// </summary>
		internal bool TryPublishLiveLedProfile(
			object owner,
			int connectionGeneration,
			LedProfile profile,
			bool takeOwnership)
		{
			ArgumentNullException.ThrowIfNull(owner);
			ArgumentNullException.ThrowIfNull(profile);

			// Fast-path rejection. The same test repeats under the gate, because connection state
			// can change between the two checks.
			if (!IsConnected || ConnectionGeneration != connectionGeneration)
				return false;

			lock (_ledOutputOwnershipGate)
			{
				if (!IsConnected || ConnectionGeneration != connectionGeneration)
					return false;

				LiveProfileState current = Volatile.Read(ref _liveProfileState);
				// Without takeOwnership, only the current owner may publish. A LiveLedProfile set,
				// or a release, clears the owner and makes such publishes fail.
				if (!takeOwnership && current.Owner != owner)
					return false;

				LiveProfileState next = new(
					profile,
					checked(current.Revision + 1),
					owner,
					connectionGeneration);
				Volatile.Write(ref _liveProfileState, next);
				_ledOutputEpoch++;
			}

			// The IsConnected setter bumps the epoch under the gate but stores the flag outside
			// it. A disconnect can therefore land after the locked check, so the profile just
			// published is released again.
			if (IsConnected && ConnectionGeneration == connectionGeneration)
				return true;

			TryReleaseLiveLedProfile(owner, connectionGeneration);
			return false;
		}

		/// <summary>
		/// Releases the caller's live LED profile without rendering the next profile.
		/// Callers refresh outside the ownership gate so the deferred reacquisition may lock again.
		/// </summary>
		internal bool TryReleaseLiveLedProfile(object owner, int connectionGeneration)
		{
			return TryReleaseLiveLedProfile(owner, connectionGeneration, out _);
		}

		private bool TryReleaseLiveLedProfile(
			object owner,
			int connectionGeneration,
			out LedOutputEpoch outputEpoch)
		{
			ArgumentNullException.ThrowIfNull(owner);

			lock (_ledOutputOwnershipGate)
			{
				LiveProfileState current = Volatile.Read(ref _liveProfileState);
				if (current.Owner != owner || current.ConnectionGeneration != connectionGeneration)
				{
					outputEpoch = default;
					return false;
				}

				// A released state has no owner and generation 0, so IsCurrentLiveLedProfileOwner
				// is false for every caller.
				LiveProfileState next = new(null, checked(current.Revision + 1), null, 0);
				Volatile.Write(ref _liveProfileState, next);
				// The returned epoch is the value after this increment. RefreshLedProfileForEpoch
				// renders only if nothing bumps the epoch again before it runs.
				outputEpoch = new LedOutputEpoch(++_ledOutputEpoch, connectionGeneration);
			}
			return true;
		}

		internal bool TryReleaseLiveLedProfileAndRefresh(object owner, int connectionGeneration)
		{
			if (!TryReleaseLiveLedProfile(owner, connectionGeneration, out LedOutputEpoch outputEpoch))
				return false;
			RefreshLedProfileForEpoch(outputEpoch);
			return true;
		}

		internal bool IsCurrentLiveLedProfileOwner(object owner, int connectionGeneration)
		{
			LiveProfileState current = Volatile.Read(ref _liveProfileState);
			return IsConnected &&
				ConnectionGeneration == connectionGeneration &&
				current.Owner == owner &&
				current.ConnectionGeneration == connectionGeneration;
		}

		/// <summary>
		/// True while a Manual LED Lab page or guided test owns live hardware output.
		/// </summary>
		public bool ManualLedOverrideActive
		{
			get
			{
				lock (_ledOutputOwnershipGate)
					return _legacyManualLedOverrideActive || _manualLedOverrideOwner is not null;
			}
			set
			{
				bool notify;
				lock (_ledOutputOwnershipGate)
				{
					// The legacy flag and the owner object are separate. The notification fires
					// only when their combined value flips, and is raised outside the gate.
					bool wasOwned = _legacyManualLedOverrideActive || _manualLedOverrideOwner is not null;
					bool changed = _legacyManualLedOverrideActive != value;
					_legacyManualLedOverrideActive = value;
					// The epoch moves only when the legacy flag itself changes, so setting the
					// same value twice leaves queued frames valid.
					if (changed)
						_ledOutputEpoch++;
					notify = wasOwned != (_legacyManualLedOverrideActive || _manualLedOverrideOwner is not null);
				}
				if (notify)
					OnPropertyChanged(nameof(ManualLedOverrideActive));
			}
		}

		internal bool TryAcquireManualLedOverride(object owner, int connectionGeneration)
		{
			ArgumentNullException.ThrowIfNull(owner);
			if (!IsConnected || ConnectionGeneration != connectionGeneration)
				return false;

			bool notify;
			lock (_ledOutputOwnershipGate)
			{
				// Acquisition fails while the legacy flag is set, which
				// SuppressLedPresenterCoreAsync does while an external source owns the LEDs.
				if (_legacyManualLedOverrideActive)
					return false;
				notify = !_legacyManualLedOverrideActive && _manualLedOverrideOwner is null;
				// A second owner replaces the first without a check. The first owner then fails
				// IsCurrentManualLedOverrideOwner.
				_manualLedOverrideOwner = owner;
				_manualLedOverrideGeneration = connectionGeneration;
				_ledOutputEpoch++;
			}
			if (notify)
				OnPropertyChanged(nameof(ManualLedOverrideActive));

			// A concurrent disconnect can pass only one side of the locked check above.
			if (IsConnected && ConnectionGeneration == connectionGeneration)
				return true;

			TryReleaseManualLedOverride(owner, connectionGeneration);
			return false;
		}

		internal bool IsCurrentManualLedOverrideOwner(object owner, int connectionGeneration)
		{
			lock (_ledOutputOwnershipGate)
			{
				return !_legacyManualLedOverrideActive &&
					IsConnected &&
					ConnectionGeneration == connectionGeneration &&
					_manualLedOverrideOwner == owner &&
					_manualLedOverrideGeneration == connectionGeneration;
			}
		}

		internal bool TryReleaseManualLedOverride(object owner, int connectionGeneration)
		{
			return TryReleaseManualLedOverride(owner, connectionGeneration, out _);
		}

		private bool TryReleaseManualLedOverride(
			object owner,
			int connectionGeneration,
			out LedOutputEpoch outputEpoch)
		{
			ArgumentNullException.ThrowIfNull(owner);
			bool notify;
			lock (_ledOutputOwnershipGate)
			{
				// Release must name the generation recorded at acquire, so an owner from an
				// earlier connection cannot release a newer claim.
				if (_manualLedOverrideOwner != owner || _manualLedOverrideGeneration != connectionGeneration)
				{
					outputEpoch = default;
					return false;
				}
				_manualLedOverrideOwner = null;
				outputEpoch = new LedOutputEpoch(++_ledOutputEpoch, connectionGeneration);
				// With the legacy flag still set, ManualLedOverrideActive stays true, so no change
				// is raised.
				notify = !_legacyManualLedOverrideActive;
			}
			if (notify)
				OnPropertyChanged(nameof(ManualLedOverrideActive));
			return true;
		}

		internal bool TryReleaseManualLedOverrideAndRefresh(object owner, int connectionGeneration)
		{
			if (!TryReleaseManualLedOverride(owner, connectionGeneration, out LedOutputEpoch outputEpoch))
				return false;
			RefreshLedProfileForEpoch(outputEpoch);
			return true;
		}

		internal void RefreshLedProfileIfManualOutputAvailable()
		{
			LedOutputEpoch outputEpoch;
			lock (_ledOutputOwnershipGate)
			{
				if (_legacyManualLedOverrideActive ||
					_manualLedOverrideOwner is not null ||
					!IsConnected)
				{
					return;
				}
				// The current epoch is captured without bumping it. A refresh from here is still
				// voided by any ownership change that happens before it runs.
				outputEpoch = new LedOutputEpoch(_ledOutputEpoch, ConnectionGeneration);
			}
			RefreshLedProfileForEpoch(outputEpoch);
		}

		internal bool IsCurrentLedOutputEpoch(LedOutputEpoch outputEpoch)
		{
			lock (_ledOutputOwnershipGate)
			{
				// Any publish, release, override change or connection change bumps _ledOutputEpoch
				// and voids queued frames. Example: a frame queued at epoch 5 is skipped once a
				// manual override moves the epoch to 6.
				return IsConnected &&
					ConnectionGeneration == outputEpoch.ConnectionGeneration &&
					_ledOutputEpoch == outputEpoch.Value &&
					!_legacyManualLedOverrideActive &&
					_manualLedOverrideOwner is null;
			}
		}

		/// <summary>
		/// Gets the last sent LED colors (sent directly to device, after translation).
		/// Used for software-based cross-channel interference sender filter.
		/// </summary>
		public ReadOnlySpan<RgbColor> LastSentLedColors => _lastSentLedColors;
		public long LastLedSendTimestampTicks => _lastLedSendTimestampTicks;

		internal void RecordLedSend(ReadOnlySpan<RgbColor> colors)
		{
			// The buffer is reused while the LED count stays the same. A count change, or a null
			// after InvalidateLedCache, allocates a fresh one.
			if (_lastSentLedColors == null || _lastSentLedColors.Length != colors.Length)
				_lastSentLedColors = new RgbColor[colors.Length];
			colors.CopyTo(_lastSentLedColors);
			_lastLedSendTimestampTicks = DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// Invalidate the LED cache (e.g., when profile changes).
		/// Called by derived classes when they detect profile updates.
		/// </summary>
		internal void InvalidateLedCache() => _lastSentLedColors = null;


		private long _ledProfileRevision;
		private RgbColor[]? _lastSentLedColors;
		private long _lastLedSendTimestampTicks;
		private long _ledOutputEpoch;
		private int _ledWriteAfterDisposeLogged;
		private bool _legacyManualLedOverrideActive;
		private object? _manualLedOverrideOwner;
		private int _manualLedOverrideGeneration;


		/// <summary>
		/// Gets or sets the active LED profile currently used by this adapter.
		/// </summary>
		public LedProfile? LiveLedProfile
		{
			get => Volatile.Read(ref _liveProfileState).Profile;
			set
			{
				// Adapter-level setter retained for unit tests and the single device's
				// engine write actions. The service's writes are channel-scoped through
				// the manager's exact owner proof.
				lock (_ledOutputOwnershipGate)
				{
					LiveProfileState state = Volatile.Read(ref _liveProfileState);
					// This setter clears the channel owner and generation. Any channel that held
					// the profile loses ownership and must publish again with takeOwnership.
					LiveProfileState next = new(
						value,
						checked(state.Revision + 1),
						null,
						0);
					Volatile.Write(ref _liveProfileState, next);
					_ledOutputEpoch++;
				}
			}
		}

		internal (LedProfile? Profile, long Revision) CurrentLiveLedProfile
		{
			get
			{
				LiveProfileState state = Volatile.Read(ref _liveProfileState);
				return (state.Profile, state.Revision);
			}
		}

		/// <summary>
		/// Increments the <see cref="LedProfileRevision"/> counter without clearing the cached
		/// colors or resetting the active profile. Used by diagnostic/refresh code paths that
		/// need a revision bump but don't want to disturb the throttle's "already sent this frame"
		/// short-circuit.
		/// </summary>
		private void NotifyLedProfileRefreshed()
		{
			Interlocked.Increment(ref _ledProfileRevision);
			OnPropertyChanged(nameof(LedProfileRevision));
		}

		/// <summary>
		/// Applies persisted per-device LED settings before the presenter is constructed.
		/// </summary>
		internal void ApplyPersistedLedState(DeviceSettings settings)
		{
			// A missing saved id keeps the current selection rather than clearing it.
			if (settings.SelectedLedProfileId.HasValue)
				SelectedLedProfileId = settings.SelectedLedProfileId;
			ApplyLedBrightnessLimits(settings);

			IsBasicLedProfileEnabled = settings.ExpressMode;
			BasicLedProfileSettings = new BasicLedProfileSettings
			{
				PaletteId = settings.BasicLedPaletteId,
				UseSolidColor = settings.BasicLedUseSolidColor,
				SolidColor = settings.BasicLedSolidColor,
				SpotterEnabled = settings.BasicLedSpotterEnabled,
				PitLimiterEnabled = settings.BasicLedPitLimiterEnabled,
				AbsEnabled = settings.BasicLedAbsEnabled,
				TractionControlEnabled = settings.BasicLedTractionControlEnabled,
				LowFuelEnabled = settings.BasicLedLowFuelEnabled,
				DrsEnabled = settings.BasicLedDrsEnabled,
				FlagsEnabled = settings.BasicLedFlagsEnabled
			};
			// Cleared so the Express profile is rebuilt from the new settings.
			CachedBasicLedProfile = null;
		}

		internal void ApplyLedBrightnessLimits(DeviceSettings settings)
		{
			// Limits are first configured without a map, then again with the wheel's LED map when
			// one is registered.
			LedBrightnessLimits.Configure(
				settings.TelemetryLedBrightnessPercent,
				settings.GetButtonLedBrightnessPercent(Wheel?.WheelType),
				settings.MatrixLedBrightnessPercent);
			if (Wheel is { LedMapKey: string mapKey } &&
				LedMaps?.TryGetLedMap(mapKey) is { } map)
			{
				LedBrightnessLimits.Configure(
					map,
					settings.TelemetryLedBrightnessPercent,
					settings.GetButtonLedBrightnessPercent(Wheel?.WheelType),
					settings.MatrixLedBrightnessPercent);
			}
		}

		internal void ApplyPersistedEnabledFlags(DeviceSettings settings)
		{
			// A missing saved value means enabled.
			IsDisplayEnabled = settings.DisplayEnabled ?? true;
			DisplayMjpegEnabled = settings.DisplayMjpegEnabled ?? true;
			DisplayPartialUpdatesEnabled = settings.DisplayPartialUpdatesEnabled ?? true;
			// Only the suppression flag is set here; no presenter is removed. Other modes leave an
			// existing suppression in place.
			if (settings.LedSourceMode == LedSourceMode.ForceSimHub)
				SetDashboardPresenterSuppressed(true);
		}

		/// <summary>
		/// Refreshes the LED profile for this device after saving a new configuration
		/// Checks for updates including profile revision changes
		/// </summary>
		public async Task RefreshLedProfileAsync()
		{
			// The generation is captured up front, so a reconnect during the retries does not mark
			// the new connection's producer as exhausted.
			int connectionGeneration = _ledStartup.Generation;

			// Force LED presenters to reload their profile on next application
			NotifyLedProfileRefreshed();

			try
			{
				// Force immediate application of LED colors after profile change
				// Get the LedGameTelemetryPresenter and reset its cached profile state
				// Then force an immediate update

				// Each entry is a delay before the corresponding attempt.
				var attemptDelaysMs = new[] { 300, 700, 1000, 1500 };
				List<SimOs.Core.GameTelemetry.Presenters.LedGameTelemetryPresenter> ledPresenters;
				lock (_receiversLock)
				{
					ledPresenters = _receivers.OfType<SimOs.Core.GameTelemetry.Presenters.LedGameTelemetryPresenter>().ToList();
				}

				int totalLedPresenters = 0;
				foreach (var ledPresenter in ledPresenters)
				{
					totalLedPresenters++;
					ledPresenter.ResetActiveProfile();

					var attempt = 0;
					foreach (int delayMs in attemptDelaysMs)
					{
						attempt++;
						try
						{
							await Task.Delay(TimeSpan.FromMilliseconds(delayMs), _timeProvider).ConfigureAwait(false);
						}
						catch (TaskCanceledException)
						{
							return;
						}

						// Ensure we're still connected before applying
						if (!IsConnected || !Wheel.HasValue)
						{
							Logger.LogWarning("[LED init] Aborting retry {Attempt}. Adapter {AdapterId} no longer connected",
								attempt, Id);
							return;
						}

						Logger.LogInformation("[LED init] Retry {Attempt}/{Total} after {DelayMs}ms for adapter {AdapterId}",
							attempt, attemptDelaysMs.Length, delayMs, Id);
						await ledPresenter.ApplyStaticColorsAsync().ConfigureAwait(false);
					}
				}

				Logger.LogDebug("[LED init] RefreshLedProfileAsync complete. {Count} LED presenter(s) refreshed for adapter {AdapterId}",
					totalLedPresenters, Id);
			}
			finally
			{
				_ledStartup.NoteProducerExhausted(connectionGeneration);
			}
		}

		#region Connection Status Methods

		/// <summary>
		/// Updates connection status to indicate device is connecting
		/// </summary>
		protected void SetConnectingStatus()
		{
			Dispatcher.Invoke(() =>
			{
				ConnectionStatus.ConnectionString = "Connecting...";
				ConnectionStatus.ConnectionStatusIconColor = new SolidColorBrush(WindowsMediaColors.Orange);
				ConnectionStatus.IsConnectionStatusIconFilled = true;
			});
		}

		/// <summary>
		/// Updates connection status to indicate device is connected
		/// </summary>
		protected void SetConnectedStatus()
		{
			Dispatcher.Invoke(() =>
			{
				ConnectionStatus.ConnectionString = "Connected";
				ConnectionStatus.ConnectionStatusIconColor = new SolidColorBrush(WindowsMediaColors.LimeGreen);
				ConnectionStatus.IsConnectionStatusIconFilled = true;
			});
		}

		/// <summary>
		/// Updates connection status to indicate device is not connected
		/// </summary>
		protected void SetNotConnectedStatus()
		{
			// Avoid redundant status updates that can swallow UI thread (rapid dispatcher invokes)
			if (ConnectionStatus.ConnectionString == NotConnectedText) return;
			Dispatcher.Invoke(() =>
			{
				ConnectionStatus.ConnectionString = NotConnectedText;
				ConnectionStatus.ConnectionStatusIconColor = new SolidColorBrush(WindowsMediaColors.Red);
				ConnectionStatus.IsConnectionStatusIconFilled = true;
			});
		}

		/// <summary>
		/// Updates connection status to indicate firmware update mode
		/// </summary>
		protected void SetFirmwareUpdateStatus()
		{
			Dispatcher.Invoke(() =>
			{
				ConnectionStatus.ConnectionString = DeviceFirmwareStrings.Connection_FirmwareUpdate;
				ConnectionStatus.ConnectionStatusIconColor = new SolidColorBrush(WindowsMediaColors.DodgerBlue);
				ConnectionStatus.IsConnectionStatusIconFilled = true;
			});
		}

		/// <summary>
		/// Updates connection status to indicate device has a connection fault
		/// </summary>
		protected void SetConnectionFaultStatus()
		{
			Dispatcher.Invoke(() =>
			{
				ConnectionStatus.ConnectionString = "Connection Fault";
				ConnectionStatus.ConnectionStatusIconColor = new SolidColorBrush(WindowsMediaColors.DarkRed);
				ConnectionStatus.IsConnectionStatusIconFilled = true;
			});
		}

		#endregion
		/// <summary>
		/// Event triggered when teardown is requested. Uses async delegates to properly
		/// handle async cleanup operations like UltraLink LED turnoff delays.
		/// </summary>
		public event Func<Task> TearDown;

		/// <summary>
		/// Event triggered when the device registers encoders
		/// </summary>
		public event Func<int, Task> RegisterEncoders;

		/// <summary>
		/// Gets or sets the unique identifier for the device.
		/// </summary>
		public Guid Id
		{
			get => _id;
			set => SetProperty(ref _id, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether the device is connected.
		/// </summary>
		public bool IsConnected
		{
			get => _isConnected;
			private set
			{
				bool changed = _isConnected != value;
				if (changed)
				{
					// The startup signal is updated only on a real transition, so repeated writes
					// of the same value leave ConnectionGeneration untouched.
					if (value)
						_ledStartup.Begin();
					else
						_ledStartup.Invalidate();
					// The epoch bump voids LED frames queued under the previous connection state.
					lock (_ledOutputOwnershipGate)
						_ledOutputEpoch++;
				}
				SetProperty(ref _isConnected, value);
				if (changed)
					OnPropertyChanged(nameof(IsDisconnected));
				if (value)
				{
					SetConnectedStatus();
				}
				else
				{
					SetNotConnectedStatus();
				}

				if (DeviceViewModel != null)
				{
					DeviceViewModel.Connected = value;
				}
			}
		}

		/// <summary>
		/// Monotonic connection identity: invalidates a stalled presenter once per
		/// genuine disconnect transition.
		/// </summary>
		public int ConnectionGeneration => _ledStartup.Generation;

		public LedStartupReadinessOutcome? ObservedLedStartup => ResolveLedStartup();

		public Task<LedStartupReadinessOutcome> WaitForLedStartupAsync(
			TimeSpan timeout,
			CancellationToken cancellationToken = default)
		{
			LedStartupReadinessOutcome? observed = ResolveLedStartup();
			// An already-resolved outcome completes immediately and ignores the timeout.
			return observed is { } outcome
				? Task.FromResult(outcome)
				: _ledStartup.WaitAsync(timeout, cancellationToken);
		}

		internal void NoteLedStartupWrite(int connectionGeneration)
		{
			_ledStartup.NoteQualifyingWrite(connectionGeneration);
		}

		private LedStartupReadinessOutcome? ResolveLedStartup()
		{
			// Ready wins even after disposal. A disposed adapter otherwise reports Canceled before
			// any wheel checks.
			if (_ledStartup.Observed == LedStartupReadinessOutcome.Ready)
				return LedStartupReadinessOutcome.Ready;
			if (_disposed)
				return LedStartupReadinessOutcome.Canceled;
			// A null wheel, a wheel without a dashboard, or a disabled display gives NotRequired,
			// checked before LED support.
			if (Wheel is not { SupportsDashboard: true } || !IsDisplayEnabled)
				return LedStartupReadinessOutcome.NotRequired;
			if (Wheel is not { SupportsLed: true } ||
				_ledPresenterSuppressed ||
				(_firmwareGate?.Evaluate(this).IsWalled ?? false))
			{
				return LedStartupReadinessOutcome.Unavailable;
			}
			return _ledStartup.Observed;
		}

		/// <summary>
		/// Gets the <see cref="IJoystickDevice"/> associated with this device.
		/// </summary>
		public IJoystickDevice Joystick
		{
			get => _joystick;
			private set => SetProperty(ref _joystick, value);
		}

		/// <summary>
		/// Gets the USB device interface connected to this adapter.
		/// </summary>
		public IUsbDeviceApi Device
		{
			get => _device;
			private set => SetProperty(ref _device, value);
		}

		/// <summary>
		/// Gets a value indicating whether the device is ready to flash firmware
		/// </summary>
		public bool IsReadyToFlash { get; }

		public bool IsDisconnected => !IsConnected;

		/// <summary>
		/// Gets the normalized USB topology path of the connected device (e.g., "2-8-2").
		/// Populated during device initialization, empty if path cannot be determined.
		/// This provides a more efficient alternative to parsing DevicePath at runtime.
		/// </summary>
		public string UsbTreePath
		{
			get => _usbTreePath;
			private set => SetProperty(ref _usbTreePath, value);
		}

		/// <summary>
		/// Gets or sets the ConnectionState of the connection
		/// </summary>
		public ConnectionStatusViewModel ConnectionStatus { get; private set; }

		/// <summary>
		/// Gets or sets whether the user has already been notified about a device update.
		/// </summary>
		public bool NotifiedDeviceUpdate
		{
			get => _notifiedDeviceUpdate;
			set => SetProperty(ref _notifiedDeviceUpdate, value);
		}

		/// <summary>
		/// Gets or sets the last device firmware (CDC) version.
		/// </summary>
		public string FirmwareVersion
		{
			get => _firmwareVersion;
			set => SetProperty(ref _firmwareVersion, value);
		}

		public string WheelVersion
		{
			get => _wheelVersion;
			set => SetProperty(ref _wheelVersion, value);
		}

		public double? BitePoint
		{
			get => _bitePoint;
			set => SetProperty(ref _bitePoint, value);
		}

		public Clutch? MasterClutch
		{
			get => _masterClutch;
			set
			{
				SetProperty(ref _masterClutch, value);
				if (Joystick != null && value.HasValue)
					Joystick.MasterClutch = value.Value;
			}
		}

		public ClutchMode? CurrentClutchMode
		{
			get => _currentClutchMode;
			set
			{
				// PreviousClutchMode is overwritten even when the value does not change.
				PreviousClutchMode = _currentClutchMode;
				SetProperty(ref _currentClutchMode, value);
				OnPropertyChanged(nameof(PreviousClutchMode));
				OnPropertyChanged(nameof(IsInDualClutchMode));
				OnPropertyChanged(nameof(IsInCalibrationMode));
				OnPropertyChanged(nameof(IsSingleClutchMode));
				if (Joystick != null && value.HasValue)
					Joystick.ClutchMode = value.Value;
			}
		}

		public ClutchMode? PreviousClutchMode
		{
			get => _previousClutchMode;
			set => SetProperty(ref _previousClutchMode, value);
		}

		/// <summary>
		/// A null mode counts as single clutch.
		/// </summary>
		public bool IsSingleClutchMode => CurrentClutchMode != ClutchMode.Combined;

		public bool IsInDualClutchMode => CurrentClutchMode is ClutchMode.Separate or ClutchMode.Launch;

		public bool IsInCalibrationMode => CurrentClutchMode == ClutchMode.Auto;

		/// <summary>
		/// Whether this device's wheel models are listed in the firmware gate registry.
		/// UltraWheel overrides to return true; telemetry and futures wheels stay
		/// walled out of the gate and empty-state lists.
		/// </summary>
		public virtual bool IsFirmwareGateInScope => false;

		/// <summary>
		/// Returns true when this adapter talks over the IXTADOR-CC protocol (UltraWheel,
		/// Formula V2, VGS IO, UltraLink). Gates bare IXTADOR-CC write-response correlation:
		/// legacy serial adapters keep their existing per-message response contracts.
		/// </summary>
		protected virtual bool UsesIxtadorCcTransport => false;

		/// <summary>
		/// Fires just before a USB write waits for the write lock.
		/// Startup readiness and LED provenance subscribe.
		/// </summary>
		internal event Action? WriterWaiting;

		#region LED (MiniDisplay) Methods

		/// <summary>
		/// Indicates if this device adapter accepts a declared full-screen display.
		/// Default is false — user can manually add Dashboard capability instead.
		/// </summary>
		public virtual bool AcceptsDeclaredDisplay => false;

		/// <summary>
		/// The display type declared by the user via the UI picker
		/// (e.g., DisplayType.DisplaySmall, DisplayType.DisplayLarge).
		/// </summary>
		public DisplayType DeclaredDisplayType { get; private set; }

		/// <summary>
		/// Sets the declared display type, registers the Dashboard capability,
		/// and starts the display service if type changed.
		/// </summary>
		public async Task SetDeclaredDisplayTypeAsync(DisplayType displayType)
		{
			var changed = DeclaredDisplayType != displayType;
			DeclaredDisplayType = displayType;

			// Capabilities are registered again even when the type is unchanged.
			if (AcceptsDeclaredDisplay)
				RegisterCapabilities();

			if (changed)
				OnPropertyChanged(nameof(DeclaredDisplayType));

			if (!AcceptsDeclaredDisplay)
				return;

			if (SimOs.Core.Devices.Core.DashboardDisplaySupport.HasDashboardDisplay(this))
				EnsureDashboardPresenter();
			else
				await RemoveDashboardPresenterAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Registers a Dashboard capability using the declared display type,
		/// but only if the user has selected a type.
		/// </summary>
		protected void RegisterDeclaredDisplayCapability()
		{
			if (!AcceptsDeclaredDisplay || DeclaredDisplayType == DisplayType.None)
				return;

			RegisterCapability(new DisplayCapability { DisplayType = DeclaredDisplayType });
		}

		/// <summary>
		/// Gets the Wheel model of the connected device
		/// </summary>
		public Wheel? Wheel
		{
			get => _wheel;
			protected set
			{
				if (EqualityComparer<Wheel?>.Default.Equals(_wheel, value)) return;

				_wheel = value;

				if (DeviceViewModel != null)
				{
					Dispatcher.Invoke(() =>
					{
						// A null wheel clears the name but keeps the previous images and height.
						DeviceViewModel.Name = value?.Name;
						// Update display image if Wheel model is available
						if (value != null)
						{
							DeviceViewModel.Source = ApplicationCore.GetImageResource(value.Value.ImageSource);
							DeviceViewModel.Logo = ApplicationCore.GetImageResource(value.Value.NameImageSource);
							DeviceViewModel.LogoHeight = value.Value.Height;
						}
					});
				}

				OnPropertyChanged(nameof(Wheel));
			}
		}

		/// <inheritdoc />
		public System.Nullable<Guid> SelectedLedProfileId { get; set; }
		/// <inheritdoc />
		public LedProfile? CachedBasicLedProfile { get; set; }
		/// <summary>
		/// Gets a revision counter that increments whenever the active profile changes.
		/// Used by diagnostic tools to detect profile updates and refresh UI.
		/// </summary>
		public long LedProfileRevision => Interlocked.Read(ref _ledProfileRevision);

		public LedBrightnessLimits LedBrightnessLimits { get; }

		/// <summary>
		/// Called only after telemetry or manual brightness has actually changed.
		/// Adapters may firmware-push limits that are independent of that cadence.
		/// </summary>
		protected virtual void OnLedBrightnessLimitsChanged()
		{
		}

		/// <summary>
		/// Device ViewModel for UI representation
		/// </summary>
		public DeviceViewModel DeviceViewModel
		{
			get => _deviceViewModel;
			set => SetProperty(ref _deviceViewModel, value);
		}

		/// <summary>
		/// Populates the <see cref="DeviceViewModel"/> with current device information.
		/// </summary>
		public virtual void PopulateDeviceViewModel()
		{
			if (DeviceViewModel == null)
				return;

			DeviceViewModel.AdapterId = Id;
			DeviceViewModel.Connected = IsConnected;
		}

		/// <summary>
		/// Connects to the device asynchronously.
		/// </summary>
		/// <returns>True if connection successful; otherwise, false.</returns>
		public virtual async Task<bool> ConnectAsync()
		{
			if (Device == null)
			{
				SetNotConnectedStatus();
				IsConnected = false;
				return false;
			}

			if (Device.IsConnected)
			{
				SetConnectedStatus();
				IsConnected = true;
				return true;
			}


			await Device.ConnectAsync().ConfigureAwait(false);

			// Device may have been detached (set to null) between checks on another
			// thread during shutdown (background task finishing after cancel)
			if (Device == null)
				return IsConnected = false;

			return IsConnected = Device.IsConnected;
		}

		/// <summary>
		/// Disconnects from the device asynchronously.
		/// </summary>
		/// <returns>True if disconnect successful; otherwise, false.</returns>
		public virtual async Task<bool> DisconnectAsync(bool shouldTearDown = false)
		{
			if (Device == null)
			{
				if (shouldTearDown)
					await TearDownAsync().ConfigureAwait(false);
				IsConnected = false;
				SetNotConnectedStatus();

				// Cleanup receivers to prevent memory leaks when device is disconnected
				await CleanupReceiversAsync().ConfigureAwait(false);
				return true;
			}

			if (!Device.IsConnected)
			{
				if (shouldTearDown)
					await TearDownAsync().ConfigureAwait(false);
				IsConnected = false;
				SetNotConnectedStatus();

				// Cleanup receivers to prevent memory leaks when device is disconnected
				await CleanupReceiversAsync().ConfigureAwait(false);
				return true;
			}

			try
			{
				await Device.DisconnectAsync().ConfigureAwait(false);
				// Device can be nulled during the await. A null then counts as disconnected.
				IsConnected = Device?.IsConnected ?? false;
			}
			catch
			{
				IsConnected = false;
			}
			finally
			{
				// Always cleanup receivers, even if disconnect fails
				await CleanupReceiversAsync().ConfigureAwait(false);
			}

			// On this path teardown follows receiver cleanup. On the two early-return paths it
			// runs before cleanup.
			if (shouldTearDown)
				await TearDownAsync().ConfigureAwait(false);

			return !IsConnected;
		}

		/// <summary>
		/// Gets a value indicating whether the adapter is in early initialization phase.
		/// During early initialization, capabilities are not yet registered.
		/// </summary>
		public bool IsInEarlyInit { get; private set; }

		/// <summary>
		/// Early initialization phase for device adapter.
		/// Handles USB communication, device identification, and firmware version reading.
		/// Capabilities are NOT initialized in this phase - they are initialized in InitFullAsync.
		/// </summary>
		/// <param name="deviceApi">Device communication API.</param>
		/// <param name="joystickDevice">Optional joystick device.</param>
		/// <returns>A task representing the asynchronous operation.</returns>
		public virtual Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice joystickDevice = null)
		{
			SetConnectingStatus();
			Device = deviceApi;
			Joystick = joystickDevice;
			// The cached clutch state is replayed right after the joystick is set, so values
			// chosen while detached reach the new joystick.
			ReplayClutchStateToJoystick();

			// Extract USB topology path from device ID for stable identification
			// Format: "usb#vid_0483&pid_5741#337234533137#{guid}" -> normalized single-char format
			Logger.LogInformation("Attaching to device with id: " + Device.DeviceId);
			Logger.LogInformation("Detected device serial number as: " + Device.SerialNumber);

			UsbTreePath = UsbTreeWalker.GetNormalizedTreePath(Device.DeviceId);
			if (!string.IsNullOrEmpty(UsbTreePath))
			{
				Logger.LogInformation("USB tree path: " + UsbTreePath);
			}

			IsInEarlyInit = true;
			// Capabilities are NOT initialized in early init phase
			return Task.CompletedTask;
		}

		/// <summary>
		/// Pushes cached clutch state to the newly attached joystick.
		/// Preserves state across reconnects where clutch was set before joystick attachment.
		/// </summary>
		private void ReplayClutchStateToJoystick()
		{
			if (Joystick == null) return;

			if (CurrentClutchMode is { } mode)
				Joystick.ClutchMode = mode;
			if (MasterClutch is { } clutch)
				Joystick.MasterClutch = clutch;
		}

		/// <summary>
		/// Continues device adapter initialization after early phase completion.
		/// Initializes the joystick and device capabilities.
		/// Called after UI has rendered, adapter has been added to collections,
		/// and firmware version has been read.
		/// </summary>
		public virtual async Task ContinueInitAsync()
		{
			// The joystick is initialized only when both product and vendor ids are known.
			if (Joystick != null && Device is { ProductId: not null, VendorId: not null })
				await Joystick.InitializeAsync(IntPtr.Zero, (int)Device.ProductId.Value, (int)Device.VendorId.Value).ConfigureAwait(false);

			RegisterCapabilities();

			IsInEarlyInit = false;
			Logger.LogInformation("Device adapter initialization complete.");
		}

		/// <summary>
		/// Reads data from the device asynchronously.
		/// </summary>
		/// <param name="needsSpecificResponse">Indicates if a specific response is needed.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>Result of the read operation, including response data and success status.</returns>
		public virtual async Task<UsbCommandResult> ReadAsync(bool needsSpecificResponse = false, CancellationToken cancellationToken = default)
		{
			if (Device is { IsConnected: true })
			{
				await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
				try
				{
					return await Device.ReadAsync(cancellationToken).ConfigureAwait(false);
				}
				finally
				{
					_semaphore.Release();
				}
			}
			else
			{
				IsConnected = false;
				return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
			}
		}

		/// <summary>
		/// Writes data to the device asynchronously.
		/// </summary>
		/// <param name="body">Body to be written.</param>
		/// <param name="writeRaw">Indicates if raw writing is performed.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>Result of the write operation, including response data and success status.</returns>
		public virtual async Task<UsbCommandResult> WriteAsync(byte[] body, bool writeRaw = false, CancellationToken cancellationToken = default)
		{
			IUsbDeviceApi device = Device;
			int connectionGeneration = ConnectionGeneration;
			if (device is not { IsConnected: true })
			{
				if (ReferenceEquals(Device, device) && ConnectionGeneration == connectionGeneration)
					IsConnected = false;
				return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
			}

			if (!RequiresReplySlotGuard(body))
			{
				return await WriteUnguardedAsync(
					body, writeRaw, device, connectionGeneration, cancellationToken).ConfigureAwait(false);
			}
			// A guarded frame whose command code cannot be read falls back to an unguarded write
			// rather than failing.
			if (!IxtadorCcTransport.TryGetCommandCode(body, out byte command))
			{
				return await WriteUnguardedAsync(
					body, writeRaw, device, connectionGeneration, cancellationToken).ConfigureAwait(false);
			}

			return await _replySlotGuard.RunGuardedAsync(async () =>
			{
				if (!ReferenceEquals(Device, device) || ConnectionGeneration != connectionGeneration)
					return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
				// The Stage write's response may already have landed at the transport. Claim
				// its unread reply slot atomically before the next command can write.
				Volatile.Write(ref _outstandingIxtadorCcCommand, command);
				return await WriteUnguardedAsync(
					body, writeRaw, device, connectionGeneration, cancellationToken).ConfigureAwait(false);
			}, cancellationToken).ConfigureAwait(false);
		}

		private async Task<UsbCommandResult> WriteUnguardedAsync(
			byte[] body,
			bool writeRaw,
			IUsbDeviceApi device,
			int connectionGeneration,
			CancellationToken cancellationToken)
		{
			if (device.IsConnected)
			{
				WriterWaiting?.Invoke();
				await _writeSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
				UsbCommandResult result;
				try
				{
					if (!ReferenceEquals(Device, device) ||
						ConnectionGeneration != connectionGeneration ||
						!device.IsConnected)
					{
						return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
					}
					// Cancellation is checked after the lock is acquired, so a caller canceled
					// while queued never writes.
					cancellationToken.ThrowIfCancellationRequested();
					result = await device.WriteAsync(body, writeRaw, cancellationToken).ConfigureAwait(false);
					CountFailedWrite(result);
				}
				finally
				{
					try
					{
						_writeSemaphore.Release();
					}
					catch (ObjectDisposedException)
					{
						// The adapter disposed while this slow USB write was in
						// flight; there is nothing left to serialize against.
					}
				}

				// Promotion starts after the write lock is released and runs on the thread pool.
				// The caller gets the failed result without waiting for the disconnect.
				if (IsTransportWriteFailure(result) &&
					ReferenceEquals(Device, device) &&
					ConnectionGeneration == connectionGeneration)
				{
					BeginWriteFailurePromotion(result, device, connectionGeneration);
				}
				return result;
			}

			if (ReferenceEquals(Device, device) && ConnectionGeneration == connectionGeneration)
				IsConnected = false;
			return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
		}

		/// <summary>
		/// Transport writes that failed for a reason other than being superseded.
		/// A healthy device should keep this at zero during bounded driver runs.
		/// </summary>
		public long FailedWriteCount => Interlocked.Read(ref _failedWriteCount);

		private long _failedWriteCount;
		private int _writeFailurePromotionActive;

		private void CountFailedWrite(UsbCommandResult result)
		{
			// Exact string comparison. A superseded write is excluded only while its message text
			// stays identical to this literal.
			if (!result.Success && result.Message != "Request superseded by a newer one.")
				Interlocked.Increment(ref _failedWriteCount);
		}

		/// <summary>
		/// Bare IXTADOR-CC (63-byte frame, report id 0x00) over HID Interrupt OUT.
		/// The IN endpoint is shared by every command, and nothing else in the
		/// wire format names the command a response answers. One command is
		/// therefore in flight at a time, matching the device's own queue ceiling
		/// of 16 pending results (so no reply is ever dropped either).
		/// </summary>
		private bool RequiresReplySlotGuard(byte[] body) =>
			UsesIxtadorCcTransport && IxtadorCcTransport.IsCommandFrame(body);

		// Code of the command whose reply the caller will read. Cleared with the
		// guard when that reply is consumed.
		private const int NoOutstandingIxtadorCcCommand = -1;
		private int _outstandingIxtadorCcCommand = NoOutstandingIxtadorCcCommand;

		/// <summary>
		/// Overlapping replies are impossible only if the slot stays claimed until
		/// the single IN read that can consume that reply. A timeout waits for that
		/// read instead of returning while unread bytes remain on the wire; waiting
		/// typically costs no additional timeout window because the device proved idle.
		/// </summary>
		/// <param name="command">Code of the command whose reply the caller will
		/// read. That reply is the only one this method clears the claim for.</param>
		protected bool TryNotifyIxtadorCcReplyConsumed(byte command)
		{
			// Only the claim owner may clear its own slot. A presenter whose
			// command was superseded reads a reply that never cleared the guard;
			// consuming unconditionally would clear the next command's claim too.
			if (Volatile.Read(ref _outstandingIxtadorCcCommand) != command)
				return false;
			Volatile.Write(ref _outstandingIxtadorCcCommand, NoOutstandingIxtadorCcCommand);
			_replySlotGuard.NotifyReplyConsumed();
			return true;
		}

		internal bool HasOutstandingIxtadorCcReply => _replySlotGuard.HasOutstandingReply;

		/// <summary>
		/// Separates a dead transport from a device's explicit rejection of a
		/// request, which retries and firmware updates must not interpret as a
		/// cable/hub fault.
		/// </summary>
		internal static bool IsTransportWriteFailure(UsbCommandResult result)
		{
			string? message = result.Message;
			// A successful result, or a failed one with no message, is never a transport failure.
			if (result.Success || string.IsNullOrEmpty(message))
				return false;
			// Rejection codes are checked first. A message that contains both a rejected code and
			// "WriteFile" counts as a rejection, not a dead transport. Matching is a
			// case-insensitive substring search.
			if (RejectedRequestCodes.Any(code => message.Contains(
					code, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}
			return message.Contains("WriteFile", StringComparison.OrdinalIgnoreCase) ||
				message.Contains("Send failure:", StringComparison.OrdinalIgnoreCase);
		}

		private void BeginWriteFailurePromotion(
			UsbCommandResult result,
			IUsbDeviceApi device,
			int connectionGeneration)
		{
			// A WheelPresence probe runs on the gate timer thread, which must not
			// disconnect the adapter or propagate an exception; at most one
			// promotion is in flight.
			if (Interlocked.Exchange(ref _writeFailurePromotionActive, 1) != 0)
				return;

			WriteFailurePromotion = Task.Run(async () =>
			{
				try
				{
					await PromoteWriteFailureAsync(result, device, connectionGeneration)
						.ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Logger.LogError("Error handling USB write failure: {Message}", ex.Message);
				}
				finally
				{
					Volatile.Write(ref _writeFailurePromotionActive, 0);
				}
			});
		}

		private async Task PromoteWriteFailureAsync(
			UsbCommandResult result,
			IUsbDeviceApi device,
			int connectionGeneration)
		{
			Logger.LogError("USB write failed for adapter {AdapterId}: {Message}",
				Id, result.Message ?? string.Empty);

			// The promotion is valid only if this exact attachment is still the
			// adapter's connection. If reconnect or intentional teardown already
			// replaced it, the failing device is no longer authoritative.
			if (!ReferenceEquals(Device, device) || ConnectionGeneration != connectionGeneration)
			{
				Logger.LogDebug(
					"USB write failure teardown skipped for adapter {AdapterId}: the connection changed",
					Id);
				return;
			}

			try
			{
				await DisconnectAsync(shouldTearDown: true).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Logger.LogError("Error handling USB write failure: {Message}", ex.Message);
			}

			// If another teardown, reconnect, or device detach won the race, the
			// write failure must not turn that replacement connection into a fault.
			if (IsConnected && ConnectionGeneration != connectionGeneration)
			{
				Logger.LogDebug(
					"USB write failure teardown skipped for adapter {AdapterId}: the connection changed",
					Id);
				return;
			}

			SetConnectionFaultStatus();
		}

		/// <summary>
		/// Writes data and reads the response from the device asynchronously.
		/// </summary>
		/// <param name="body">Data to be sent to the device.</param>
		/// <param name="writeRaw">If true, sends raw bytes without SimOs framing.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>Result of the write/read, including response data and success status.</returns>
		public virtual async Task<UsbCommandResult> WriteAndReadAsync(byte[] body, bool writeRaw = false, CancellationToken cancellationToken = default)
		{
			IUsbDeviceApi device = Device;
			int connectionGeneration = ConnectionGeneration;
			if (device is not { IsConnected: true })
			{
				IsConnected = false;
				return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
			}

			if (!RequiresReplySlotGuard(body))
				return await WriteAndReadUnguardedAsync(
					body, writeRaw, device, connectionGeneration, cancellationToken).ConfigureAwait(false);
			// Hold the claim through this call's own response. The wait covers a
			// prior presenter's command and cannot consume that presenter's reply.
			UsbCommandResult res = await _replySlotGuard.RunGuardedAsync(
				() => WriteAndReadUnguardedAsync(
					body, writeRaw, device, connectionGeneration, cancellationToken),
				cancellationToken).ConfigureAwait(false);
			// The claim is released only after this call has read its own response, whatever that
			// result was.
			_replySlotGuard.NotifyReplyConsumed();
			return res;
		}

		private async Task<UsbCommandResult> WriteAndReadUnguardedAsync(
			byte[] body,
			bool writeRaw,
			IUsbDeviceApi device,
			int connectionGeneration,
			CancellationToken cancellationToken)
		{
			if (!device.IsConnected)
			{
				if (ReferenceEquals(Device, device) && ConnectionGeneration == connectionGeneration)
					IsConnected = false;
				return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
			}

			WriterWaiting?.Invoke();

			// Lock order is _semaphore, then _writeSemaphore. ReadAsync takes only _semaphore, so
			// no stray read can run between this write and its response. Taking the two locks in
			// the opposite order anywhere else could deadlock.
			await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				await _writeSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
				try
				{
					if (!ReferenceEquals(Device, device) ||
						ConnectionGeneration != connectionGeneration ||
						!device.IsConnected)
					{
						if (ReferenceEquals(Device, device) &&
							ConnectionGeneration == connectionGeneration)
						{
							IsConnected = false;
						}
						return new UsbCommandResult(false, null, 0, "Device Unavailable.", false);
					}
					var writeResult = await device.WriteAsync(body, writeRaw, cancellationToken).ConfigureAwait(false);
					CountFailedWrite(writeResult);
					if (!writeResult.Success)
						return writeResult;
					return await PumpExpectedCommandResponseAsync(
						body, device, connectionGeneration, cancellationToken).ConfigureAwait(false);
				}
				finally
				{
					_writeSemaphore.Release();
				}
			}
			finally
			{
				_semaphore.Release();
			}
		}

		private const int WriteAndReadDeadlineMilliseconds = 750;

		private async Task<UsbCommandResult> PumpExpectedCommandResponseAsync(
			byte[] request,
			IUsbDeviceApi device,
			int connectionGeneration,
			CancellationToken cancellationToken)
		{
			var deadline = Stopwatch.StartNew();
			UsbCommandResult lastRead = UsbCommandResult.Timeout();
			bool rejectedResponse = false;
			// A do-while always reads at least once, even if the deadline has already passed. The
			// deadline is checked only between reads, so one slow read can run past 750 ms.
			do
			{
				if (!ReferenceEquals(Device, device) ||
					ConnectionGeneration != connectionGeneration ||
					!device.IsConnected)
				{
					if (ReferenceEquals(Device, device) &&
						ConnectionGeneration == connectionGeneration)
					{
						IsConnected = false;
					}
					return UsbCommandResult.DeviceUnavailable();
				}
				lastRead = await device.ReadAsync(cancellationToken).ConfigureAwait(false);
				// A timed-out read retries without counting as a rejection. A failed read, or one
				// that matches the request, returns at once. Any other reply is discarded.
				if (lastRead.TimedOut)
					continue;
				if (!lastRead.Success || IsExpectedCommandResponse(request, lastRead))
					return lastRead;
				rejectedResponse = true;
			}
			while (deadline.ElapsedMilliseconds < WriteAndReadDeadlineMilliseconds);

			// Example: two non-matching replies and then the deadline give "No matching command
			// response received.". Only timeouts return the last timeout result.
			return rejectedResponse
				? UsbCommandResult.Fail("No matching command response received.")
				: lastRead;
		}

		private static bool IsExpectedCommandResponse(byte[] request, UsbCommandResult response)
		{
			// A request with no known command id, or a reply with no data, is accepted as a match.
			var expected = TryGetLegacyResponseExpectation(request);
			if (expected is null || response.Data is null)
				return true;

			return expected.Value.Matches(response.Data);
		}

		private static LegacyResponseExpectation? TryGetLegacyResponseExpectation(byte[] request)
		{
			byte? commandId = TryGetLegacyCommandId(request);
			if (commandId is not { } command)
				return null;

			return command switch
			{
				0x70 => new LegacyResponseExpectation(13, [0x70]),
				0x80 => new LegacyResponseExpectation(2, [0x80]),
				0x81 => new LegacyResponseExpectation(4, [0x81]),
				0x82 => new LegacyResponseExpectation(2, [0x82]),
				0x83 => new LegacyResponseExpectation(2, [0x83, 0x82]),
				0x8A => new LegacyResponseExpectation(3, [0x82]),
				0x84 => new LegacyResponseExpectation(2, [0x84, 0x85]),
				0x8B => new LegacyResponseExpectation(2, [0x85]),
				0x85 => new LegacyResponseExpectation(2, [0x85]),
				0x86 => new LegacyResponseExpectation(3, [0x86, 0x87]),
				0x87 => new LegacyResponseExpectation(3, [0x87]),
				0x88 => new LegacyResponseExpectation(3, [0x88, 0x89]),
				0x89 => new LegacyResponseExpectation(3, [0x89]),
				0x8C => new LegacyResponseExpectation(2, [0x8C]),
				0x8D => new LegacyResponseExpectation(2, [0x8D, 0x8C]),
				0x8E => new LegacyResponseExpectation(5, [0x8E]),
				0x8F => new LegacyResponseExpectation(5, [0x8F]),
				0x90 => new LegacyResponseExpectation(3, [0x90]),
				_ => null
			};
		}

		private static byte? TryGetLegacyCommandId(byte[] request)
		{
			// A frame that starts with 0x00 and has at least two bytes is identified by its second
			// byte. For example, { 0x00, 0x81, ... } gives 0x81.
			if (request is [0x00, _, ..])
				return request[1];

			// Short commands are the CHA commands captured in simok.txt:
			// GetCommand is c0 01 00 00 01 40, while stop heartbeat is c0 03 01.
			if (request.Length is > 0 and <= 64)
				return request[0];

			return null;
		}

		private readonly record struct LegacyResponseExpectation(int MinimumLength, byte[] EchoCommands)
		{
			public bool Matches(byte[] response)
			{
				// Length is checked before status. For example, with expectation (2, [0x83,
				// 0x82]), { 0x82, x } matches but { 0x82 } does not.
				if (response.Length < MinimumLength)
					return false;

				byte responseStatus = response[0];
				// Status 0x00 or 0x03 matches any request whatever its echo list. Any other first
				// byte must appear in EchoCommands.
				if (responseStatus is 0x00 or 0x03)
					return true;

				return EchoCommands.Contains(response[0]);
			}
		}

		#endregion

		#region Display Methods

		/// <summary>
		/// Gets the display service bundle (if device has a display).
		/// Contains display process, frame producer, render service, and touch input service.
		/// </summary>
		public DisplayServiceBundle DisplayBundle { get; private set; }

		/// <summary>
		/// Gets all registered capabilities.
		/// </summary>
		public IReadOnlyList<IDeviceCapability> Capabilities
		{
			get
			{
				lock (_capabilitiesLock)
				{
					// Returns a copy, so callers can enumerate it while capabilities change.
					return [.. _capabilities];
				}
			}
		}

		/// <summary>
		/// Gets whether this device has a specific capability.
		/// </summary>
		public bool HasCapability<T>() where T : class, IDeviceCapability
		{
			lock (_capabilitiesLock)
			{
				return _capabilities.OfType<T>().Any();
			}
		}

		/// <summary>
		/// Gets a capability by type, or null if not present.
		/// </summary>
		public T GetCapability<T>() where T : class, IDeviceCapability
		{
			lock (_capabilitiesLock)
			{
				return _capabilities.OfType<T>().FirstOrDefault();
			}
		}

		#endregion

		/// <summary>
		/// Disposes resources used by the adapter.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual ValueTask DisposeAsyncCore() => ValueTask.CompletedTask;

		public async ValueTask DisposeAsync()
		{
			// Derived async cleanup runs before the synchronous dispose.
			await DisposeAsyncCore().ConfigureAwait(false);
			Dispose();
		}

		/// <summary>
		/// Releases the adapter's presenters, locks, USB device and joystick.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			ReleaseUnmanagedResources();
			if (!disposing)
				return;

			// The flag is set first, so queued LED writes and gate events drop out before the
			// locks they use are disposed.
			_disposed = true;
			// Presenters are removed before the semaphores and the device are disposed, since they
			// may still write through them.
			CleanupReceivers();
			_ledStartup.Dispose();
			if (_firmwareGate != null)
			{
				_firmwareGate.StatusChanged -= OnFirmwareGateStatusChanged;
				_firmwareGate.Untrack(this);
			}
			TearDown = null;
			RegisterEncoders = null;
			if (CancellationTokenSource != null)
			{
				CancellationTokenSource.Cancel();
				CancellationTokenSource.Dispose();
				CancellationTokenSource = null;
			}
			try
			{
				if (_semaphore.CurrentCount == 0)
					_semaphore.Release();
				_semaphore.Dispose();
				if (_writeSemaphore.CurrentCount == 0)
					_writeSemaphore.Release();
				_writeSemaphore.Dispose();
			}
			catch
			{
			}
			try
			{
				_ledPresenterCreationLock.Dispose();
			}
			catch
			{
			}
			try
			{
				_outputOwnershipLock.Dispose();
			}
			catch
			{
			}
			try
			{
				_manualLedWriteGate.Dispose();
			}
			catch
			{
			}
			_replySlotGuard.Dispose();
			Joystick?.Dispose();
			Joystick = null;
			// The device is disposed and detached last. Pending writes then fail their Device
			// reference checks.
			Device?.Dispose();
			Device = null;
		}

		private void ReleaseUnmanagedResources()
		{
		}

		/// <summary>
		/// Captures and registers Receivers from the DisplayServiceBundle.
		/// Call this after the bundle is initialized in ContinueInitAsync.
		/// Cleans up any existing receivers first to prevent stacking on reconnection.
		/// </summary>
		public async Task CaptureReceiversAsync()
		{
			await CleanupReceiversAsync().ConfigureAwait(false);
			await CaptureReceiversInternalAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Synchronous wrapper for CaptureReceiversAsync.
		/// Required for IUsbDeviceAdapter interface compatibility.
		/// </summary>
		public void CaptureReceivers()
		{
			CleanupReceivers();

			// Run synchronously since interface requires void
			Task.Run(() => CaptureReceiversInternalAsync()).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Internal method that captures receivers without cleanup.
		/// Called by CaptureReceiversAsync after cleanup.
		/// </summary>
		private async Task CaptureReceiversInternalAsync()
		{
			var dispatcher = ResolveTelemetryDispatcher();
			bool telemetryActive = dispatcher?.PresentersEnabled == true;
			// The dashboard needs active telemetry and an enabled display as well as display
			// support.
			bool displayActive = DashboardDisplaySupport.HasDashboardDisplay(this) &&
				telemetryActive &&
				IsDisplayEnabled;

			if (Wheel == null)
			{
				// Even without a wheel yet, register the dashboard presenter if the device
				// has a display. This keeps lightweight/UI-test adapters consistent with
				// real adapters that create the panel before wheel discovery finishes.
				if (displayActive)
					EnsureDashboardPresenter();
				return;
			}

			// Capture LED profile presenter (unless firmware gate walls this device)
			if (Wheel.Value.SupportsLed && telemetryActive)
				await EnsureLedPresenterAsync().ConfigureAwait(false);

			// Capture Dashboard
			if (displayActive)
				EnsureDashboardPresenter();

			if (dispatcher != null)
				await CaptureAdditionalReceiversAsync(dispatcher, telemetryActive).ConfigureAwait(false);
		}

		protected virtual SimOs.Core.GameTelemetry.TelemetryDispatcher? ResolveTelemetryDispatcher() =>
			App.GetService<SimOs.Core.GameTelemetry.Feeds.ITelemetryFeedResolver>()?.DispatcherFor(this);

		/// <summary>
		/// Lets a device register telemetry presenters outside the common LED/display pair.
		/// </summary>
		protected virtual Task CaptureAdditionalReceiversAsync(
			SimOs.Core.GameTelemetry.TelemetryDispatcher dispatcher,
			bool telemetryActive)
			=> Task.CompletedTask;

		protected void RegisterTelemetryPresenter(
			SimOs.Core.GameTelemetry.TelemetryDispatcher dispatcher,
			SimOs.Core.GameTelemetry.Presenters.IGameTelemetryPresenter presenter)
		{
			lock (_receiversLock)
			{
				_receivers.Add(presenter);
				dispatcher.RegisterPresenter(presenter);
			}
		}

		/// <summary>
		/// Returns false after startup begins tearing the properly closed dependency
		/// span back down. Later close events must not resurrect presenters whose
		/// services were disposed by the unwind.
		/// </summary>
		public virtual bool CanHostPresenters => !_disposed;

		// Set while an external source owns the LEDs; recovery reuses the normal
		// presenter creation path.
		private volatile bool _ledPresenterSuppressed;
		private readonly SemaphoreSlim _ledPresenterCreationLock = new(1, 1);
		private readonly SemaphoreSlim _outputOwnershipLock = new(1, 1);
		private long _outputOwnershipRequestId;
		/// <summary>
		/// Both disposal and external ownership block LED presenter creation.
		/// </summary>
		private bool CanHostLedPresenter => CanHostPresenters && !_ledPresenterSuppressed;

		/// <summary>
		/// True while an external source owns the LEDs and the LED presenter is removed.
		/// </summary>
		public bool LedPresenterSuppressed => _ledPresenterSuppressed;
		private volatile bool _dashboardPresenterSuppressed;

		private bool CanHostDashboardPresenter =>
			CanHostPresenters && !_dashboardPresenterSuppressed;

		public bool DashboardPresenterSuppressed => _dashboardPresenterSuppressed;

		private void SetDashboardPresenterSuppressed(bool suppressed)
		{
			if (_dashboardPresenterSuppressed == suppressed)
				return;
			_dashboardPresenterSuppressed = suppressed;
			OnPropertyChanged(nameof(DashboardPresenterSuppressed));
		}

		/// <summary>
		/// Creates and registers the device's LED profile presenter if this device
		/// supports LEDs and the firmware gate is not walling it out. Idempotent: no-op
		/// if a presenter already exists or capabilities aren't ready. Extracted from
		/// <see cref="CaptureReceiversInternalAsync"/> so a walled-in device that
		/// transitions to in-scope mid-session can attach its presenter without a full
		/// CaptureReceiversAsync call.
		/// </summary>
		public async Task EnsureLedPresenterAsync()
		{
			if (!CanHostLedPresenter || Wheel is not { SupportsLed: true })
				return;

			await _ledPresenterCreationLock.WaitAsync().ConfigureAwait(false);
			try
			{
			if (!CanHostLedPresenter)
				return;

			if (_firmwareGate is { } gate && gate.Evaluate(this).IsWalled)
			{
				Logger?.LogDebug("{DeviceId} walled by firmware gate. Skipping LED presenter", Id);
				return;
			}

			var dispatcher = ResolveTelemetryDispatcher();
			if (dispatcher?.PresentersEnabled != true)
				return;

			lock (_receiversLock)
			{
				// Presenter construction happens outside _receiversLock, so the duplicate check is
				// repeated before the add.
				if (_receivers.Any(r => r is LedGameTelemetryPresenter))
					return;
			}

			var profileManager = App.GetService<SimOs.Core.Led.Profiles.IProfileManager>();

			// With no saved selection, the first profile for this wheel in ProfileOrdering order
			// becomes the selection. An empty list leaves it null.
			if (SelectedLedProfileId == null && profileManager != null && !string.IsNullOrEmpty(Wheel.Value.LedMapKey))
			{
				foreach (var profile in profileManager
					.ListProfilesForWheel(Wheel.Value.LedMapKey)
					.Order(SimOs.Core.Led.Profiles.ProfileOrdering.Comparer))
				{
					SelectedLedProfileId = profile.Id;
					break;
				}
			}

			var ruleEngine = App.GetService<SimOs.Core.Led.Engine.LedRuleEngine>();
			var defaultProfileBuilder = App.GetService<SimOs.Core.Led.Profiles.Defaults.IDefaultProfileBuilder>();
			var basicComposer = App.GetService<SimOs.Core.Led.Profiles.Defaults.BasicLedProfileComposer>();
			var ledPresenter = new SimOs.Core.GameTelemetry.Presenters.LedGameTelemetryPresenter(
				this, Logger, dispatcher,
				profileManager,
				ruleEngine,
				defaultProfileBuilder,
				null,
				basicComposer,
				LedMaps,
				App.GetService<SimOs.Core.Led.Encoders.UltraLinkLightingPreferenceService>(),
				App.GetService<StartupGuard>());
			lock (_receiversLock)
			{
				if (_receivers.Any(r => r is LedGameTelemetryPresenter))
					return;
				_receivers.Add(ledPresenter);
				dispatcher.RegisterPresenter(ledPresenter);
			}
			}
			finally
			{
				try { _ledPresenterCreationLock.Release(); }
				catch (ObjectDisposedException) { }
			}
		}

		public Task SuppressLedPresenterForExternalSourceAsync() =>
			RunOutputOwnershipTransitionAsync(
				"LEDs to external source",
				SuppressLedPresenterCoreAsync);

		public Task RestoreLedPresenterForSimOsAsync() =>
			RunOutputOwnershipTransitionAsync(
				"LEDs to simOS",
				RestoreLedPresenterCoreAsync);

		public Task SuppressDashboardPresenterForExternalSourceAsync() =>
			RunOutputOwnershipTransitionAsync(
				"screen to external source",
				SuppressDashboardPresenterCoreAsync);

		public Task RestoreDashboardPresenterForSimOsAsync() =>
			RunOutputOwnershipTransitionAsync(
				"screen to simOS",
				RestoreDashboardPresenterCoreAsync);

		internal Task ApplyLedSourceOwnershipAsync(LedSourceMode mode) =>
			RunOutputOwnershipTransitionAsync(
				$"LED source {mode}",
				() => ApplyLedSourceOwnershipCoreAsync(mode));

		/// <summary>
		/// Coalesces overlapping save/disconnect/automation transitions for this device;
		/// a request superseded while it was queued is skipped.
		/// </summary>
		private async Task RunOutputOwnershipTransitionAsync(
			string transition,
			Func<Task> apply)
		{
			// The request id is taken before waiting, so only the newest queued request runs.
			// Example: A (1) is running while B (2) and C (3) wait; B sees 3 and skips, and C
			// runs. A running transition is never interrupted.
			long requestId = Interlocked.Increment(ref _outputOwnershipRequestId);
			Logger?.LogInformation(
				"Output ownership transition {Transition} queued for {DeviceId} as request {RequestId}",
				transition,
				Id,
				requestId);
			await _outputOwnershipLock.WaitAsync().ConfigureAwait(false);
			try
			{
				if (Interlocked.Read(ref _outputOwnershipRequestId) != requestId)
				{
					Logger?.LogInformation(
						"Output ownership transition {Transition} for {DeviceId} was superseded before request {RequestId} started",
						transition,
						Id,
						requestId);
					return;
				}
				Logger?.LogInformation(
					"Output ownership transition {Transition} for {DeviceId} started as request {RequestId}",
					transition,
					Id,
					requestId);
				await apply().ConfigureAwait(false);
				Logger?.LogInformation(
					"Output ownership transition {Transition} for {DeviceId} finished as request {RequestId}",
					transition,
					Id,
					requestId);
			}
			finally
			{
				try { _outputOwnershipLock.Release(); }
				catch (ObjectDisposedException) { }
			}
		}

		private async Task ApplyLedSourceOwnershipCoreAsync(LedSourceMode mode)
		{
			if (mode == LedSourceMode.ForceSimHub)
			{
				// Hardware LEDs and the physical wheel display remain with
				// SimHub. A stopped SimHub remains externally owned and unhosted
				// until its device-scoped external-source watcher confirms that
				// the complete process is running again.
				await SuppressLedPresenterCoreAsync().ConfigureAwait(false);
				await SuppressDashboardPresenterCoreAsync().ConfigureAwait(false);
			}
			else
			{
				await RestoreLedPresenterCoreAsync().ConfigureAwait(false);
				// Outside ForceSimHub, the screen is reclaimed for ForceSimOs, or when it is still
				// suppressed from an earlier transition.
				if (mode == LedSourceMode.ForceSimOs ||
					_dashboardPresenterSuppressed)
				{
					await RestoreDashboardPresenterCoreAsync().ConfigureAwait(false);
				}
			}
		}

		private async Task SuppressLedPresenterCoreAsync()
		{
			// Both flags are set before waiting on the creation lock. An EnsureLedPresenterAsync
			// already inside rechecks CanHostLedPresenter, and a later one returns early.
			_ledPresenterSuppressed = true;
			// Setting the legacy override bumps the LED epoch, which voids queued frames and
			// blocks manual override acquisition until restore.
			ManualLedOverrideActive = true;
			await _ledPresenterCreationLock.WaitAsync().ConfigureAwait(false);
			try
			{
				RemoveLedPresenters();
			}
			finally
			{
				try { _ledPresenterCreationLock.Release(); }
				catch (ObjectDisposedException) { }
			}
		}

		private async Task RestoreLedPresenterCoreAsync()
		{
			// Suppression must be cleared first, or EnsureLedPresenterAsync returns without
			// creating the presenter.
			_ledPresenterSuppressed = false;
			ManualLedOverrideActive = false;
			await EnsureLedPresenterAsync().ConfigureAwait(false);
		}

		private async Task SuppressDashboardPresenterCoreAsync()
		{
			// The flag goes up before output is turned off. Disabling is never blocked by the
			// flag, but a concurrent enable is.
			SetDashboardPresenterSuppressed(true);
			await SetDashboardDisplayOutputAsync(false).ConfigureAwait(false);
			if (Wheel?.WheelType is not { } wheelType)
				return;
			await ReleaseScreenToExternalSourceAsync(wheelType).ConfigureAwait(false);
		}

		private async Task RestoreDashboardPresenterCoreAsync()
		{
			// The screen stays external only when the claim reports unavailable and the process is
			// running. With no ownership service, the claim reports unavailable and restore still
			// proceeds unless the process is running.
			if (Wheel?.WheelType is { } wheelType &&
				await ClaimScreenFromExternalSourceAsync(wheelType).ConfigureAwait(false) ==
					SimHubScreenHandoffOutcome.SimHubUnavailable &&
				IsSimHubRunning())
			{
				// SimHub is running and still holds the screen. Do not create a
				// concurrent simOS consumer; a later transition retries once
				// SimHub has stopped.
				return;
			}
			SetDashboardPresenterSuppressed(false);
			EnsureDashboardPresenter();
			await SetDashboardDisplayOutputAsync(true).ConfigureAwait(false);
		}

		protected async Task ApplyPersistedLedSourceOwnershipAsync()
		{
			if (!(Wheel?.SupportsLed == true ||
				DashboardDisplaySupport.HasDashboardDisplay(this)))
			{
				return;
			}
			IDevicePersistence? persistence = ResolveDevicePersistence();
			if (persistence is null)
				return;
			DeviceSettings? settings = await persistence.LoadDeviceSettingsAsync(Id).ConfigureAwait(false);
			// Auto leaves ownership to the runtime default, so nothing is applied.
			if (settings is null || settings.LedSourceMode == LedSourceMode.Auto)
				return;
			Logger?.LogInformation(
				"Applying the saved LED source {Mode} to {DeviceId} in simOS",
				settings.LedSourceMode,
				Id);
			await ApplyLedSourceOwnershipAsync(settings.LedSourceMode).ConfigureAwait(false);
		}

		protected virtual IDevicePersistence? ResolveDevicePersistence() =>
			App.GetService<IDevicePersistence>();

		public virtual bool IsSimHubRunning() =>
			App.GetService<ISimHubProcessCoordinator>()?.IsSimHubRunning() == true;

		protected virtual async Task ReleaseScreenToExternalSourceAsync(WheelType wheelType)
		{
			var owner = App.GetService<ISimHubScreenOwnershipService>();
			if (owner is null)
				return;
			var outcome = await owner.ReturnScreenToSimHubAsync(wheelType).ConfigureAwait(false);
			Logger?.LogInformation(
				"Handing the {DeviceId} screen back to SimHub finished as {Outcome}",
				Id,
				outcome);
		}

		protected virtual async Task<SimHubScreenHandoffOutcome> ClaimScreenFromExternalSourceAsync(WheelType wheelType)
		{
			var owner = App.GetService<ISimHubScreenOwnershipService>();
			if (owner is null)
				return SimHubScreenHandoffOutcome.SimHubUnavailable;
			var outcome = await owner.TakeScreenFromSimHubAsync(wheelType).ConfigureAwait(false);
			Logger?.LogInformation(
				"Taking the {DeviceId} screen from SimHub finished as {Outcome}",
				Id,
				outcome);
			return outcome;
		}

		internal Task SetDashboardOutputForTestAsync(bool enabled) =>
			SetDashboardDisplayOutputAsync(enabled);

		protected virtual async Task SetDashboardDisplayOutputAsync(bool enabled)
		{
			// Disabling is awaited so output is off before the screen is released. Enabling is
			// fire-and-forget.
			if (enabled && !CanHostDashboardPresenter)
			{
				Logger?.LogInformation(
					"{DeviceId} display output stays off while an external source owns the screen",
					Id);
				return;
			}
			DashboardGameTelemetryPresenter? presenter;
			lock (_receiversLock)
			{
				presenter = _receivers
					.OfType<DashboardGameTelemetryPresenter>()
					.FirstOrDefault();
			}
			if (presenter is null)
				return;

			if (!enabled)
				await presenter.SetDisplayEnabledAsync(false).ConfigureAwait(false);
			else
				presenter.SetDisplayEnabledAsync(true).FireAndForget(Logger, "SetDisplayEnabledAsync");
		}

		/// <summary>
		/// Creates a device-capable canvas presenter that renders device data through
		/// IDashboardSource producers (IXTADOR, ALMS-RC, Basic, Calibration).
		/// Call after CaptureReceiversAsync when the DisplayServiceBundle is ready.
		/// </summary>
		public void EnsureDashboardPresenter()
		{
			if (!CanHostDashboardPresenter ||
				!DashboardDisplaySupport.HasDashboardDisplay(this))
				return;
			if (!IsDisplayEnabled)
			{
				Logger?.LogInformation(
					"{DeviceId} display is disabled. Skipping Dashboard presenter",
					Id);
				return;
			}
			if (_firmwareGate is { } gate && gate.Evaluate(this).IsWalled)
			{
				Logger?.LogDebug("{DeviceId} walled by firmware gate. Skipping Dashboard presenter", Id);
				return;
			}

			var dispatcher = ResolveTelemetryDispatcher();
			if (dispatcher?.PresentersEnabled != true)
				return;

			lock (_receiversLock)
			{
				// The bundle, coordinator and presenter are all created under _receiversLock, so
				// two concurrent calls cannot each create a display bundle.
				if (_receivers.Any(r => r is DashboardGameTelemetryPresenter))
					return;
				var displayService = App.GetService<IDisplayServiceFactory>();
				var dashboardLogger = App.GetService<ILoggerAdapter<DashboardGameTelemetryPresenter>>();
				if (displayService is null || dashboardLogger is null) return;

				// A parked bundle from an earlier connection is reused. Otherwise a new one is
				// created for this device id.
				var parked = TryAdoptParkedBundle();
				DisplayBundle = parked?.Bundle ?? displayService.CreateForDevice(Id);

				var triggerCoordinator = new DashboardTriggerCoordinator(
					App.GetService<IOverlayManager>(),
					DisplayBundle.PopupManager,
					DisplayBundle.FlagManager);
				triggerCoordinator.AttachUltraLinkDevice(this);
				var propertyFeed = DisplayBundle.PropertyFeed;
				if (propertyFeed is not null)
				{
					triggerCoordinator.UltraLinkModeNamesChanged += propertyFeed.SetUltraLinkModeNames;
					// Forced renderers display device truth, not the UI's no-link display
					// zero, so they need the parsed name+value metadata too.
					triggerCoordinator.UltraLinkModeValueLinksChanged += propertyFeed.SetUltraLinkModeValueLinks;
				}

				// Load UltraLink mode names from persistence (populates ViewModel + ModeDisplayHelpers)
				LoadUltraLinkModeNames(triggerCoordinator);

				var dashboardManager = App.GetService<IDashboardManager>();
				if (dashboardManager is not null)
				{
					triggerCoordinator.SetLayout(dashboardManager.CurrentLayout);
					triggerCoordinator.SubscribeLayoutChanges(dashboardManager);
				}

				var presenter = new DashboardGameTelemetryPresenter(
					this, dispatcher,
					DisplayBundle.DisplayProcess,
					DisplayBundle.FrameProducer,
					DisplayBundle.RenderService,
					DisplayBundle.TouchInputService,
					dashboardLogger,
					DisplayBundle.SharedMemoryName,
					DisplayBundle.DeviceSuffix,
					triggerCoordinator,
					parked,
					App.GetService<StartupGuard>(),
					DisplayBundle.InputRouter);
				_receivers.Add(presenter);
				dispatcher.RegisterPresenter(presenter);
			}
		}

		/// <summary>Loads UltraLink mode names from persistence and configures the coordinator and ViewModel.</summary>
		private void LoadUltraLinkModeNames(DashboardTriggerCoordinator coordinator)
		{
			var persistence = App.GetService<IDevicePersistence>();
			if (persistence is null) return;

			Task.Run(async () =>
			{
				try
				{
					await coordinator.AttachUltraLinkModeNamesAsync(persistence, Id)
						.ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Logger?.LogError("Error loading UltraLink mode names: {Message}", ex.Message);
				}
			});
		}

		/// <summary>
		/// Adopts the parked display bundle for this device if one exists and the
		/// underlying pipeline is still healthy; otherwise disposes any stale parked
		/// entry and reports null so the caller creates a fresh bundle.
		/// </summary>
		private ParkedDisplayState? TryAdoptParkedBundle()
		{
			var lot = ResolveParkingLot();
			if (lot is null || !lot.TryAdopt(Id, out var parked) || parked is null)
				return null;

			// A parked bundle is adopted only while its frame producer is initialized and its
			// display process is running. A stale one is disposed on the thread pool.
			if (parked.Bundle.FrameProducer.IsInitialized && parked.Bundle.DisplayProcess.IsRunning)
			{
				Logger?.LogInformation("Adopting parked display pipeline for device {DeviceId}", Id);
				return parked;
			}

			Logger?.LogInformation(
				"Parked display pipeline for device {DeviceId} is no longer running; starting fresh",
				Id);
			Task.Run(async () =>
			{
				try { await parked.Bundle.DisposeAsync().ConfigureAwait(false); }
				catch (Exception ex) { Logger?.LogError("Error disposing stale parked display bundle: {Message}", ex.Message); }
			});
			return null;
		}

		#region Firmware Gate

		/// <summary>
		/// App-scope gate that walls this device's LED presenter / dashboard
		/// presenter out of the presenter stack. Injected via constructor so tests
		/// and older call sites can opt in/out without reaching for DI.
		/// </summary>
		private readonly IFirmwareGate _firmwareGate;
		private readonly LedStartupReadinessSignal _ledStartup;
		private readonly TimeProvider _timeProvider;

		/// <summary>
		/// Whether the last <see cref="IFirmwareGate.Evaluate"/> call reported walled-in.
		/// Updated on every StatusChanged event so reconnect / teardown can react.
		/// </summary>
		private int _gateWalled; // 0 = in-scope, 1 = walled-in. Interlocked.

		/// <summary>
		/// React to firmware-gate status changes.
		/// </summary>
		private void OnFirmwareGateStatusChanged(object? sender, FirmwareGateStatusChangedEventArgs e)
		{
			if (_disposed)
				return;
			// An event naming another adapter is ignored. A null adapter applies to every tracked
			// adapter.
			if (e?.Adapter is not null && !ReferenceEquals(e.Adapter, this)) return;

			var gate = _firmwareGate;
			if (gate is null) return;

			// Each walled evaluation tears down presenters again, even if the adapter was already
			// walled.
			if (gate.Evaluate(this).IsWalled)
			{
				Volatile.Write(ref _gateWalled, 1);
				TearDownPresentersForWalledGarden();
				return;
			}

			// Was walled, now in-scope. Attach presenters if we're still connected.
			if (IsConnected && Interlocked.Exchange(ref _gateWalled, 0) == 1)
			{
				_ = Task.Run(EnsureLedPresenterAsync);
				EnsureDashboardPresenter();
			}
		}

		/// <summary>
		/// Tear down registered presenters on the walled transition.
		/// Also sends one all-zero color frame so firmware-persisted bright colors
		/// visibly clear.
		/// </summary>
		private void TearDownPresentersForWalledGarden()
		{
			// The LED count is read before cleanup. The blank frame is sent after the presenters
			// are gone, so none can overwrite it.
			int? presenterCount = null;
			if (Wheel is { SupportsLed: true, LedMapKey: { Length: > 0 } mapKey })
			{
				var ledMap = LedMaps?.TryGetLedMap(mapKey);
				if (ledMap is not null) presenterCount = ledMap.Value.ProfileLedCount;
			}

			CleanupReceivers();

			if (presenterCount is > 0)
			{
				try
				{
					LedMessageSender.SendLedData(this, new RgbColor[presenterCount.Value]);
				}
				catch (Exception ex)
				{
					Logger?.LogDebug("Walled-garden zero-frame send failed (best-effort): {Message}", ex.Message);
				}
			}
		}

		#endregion

		/// <summary>
		/// Finalizer for <see cref="UsbDeviceAdapterBase"/>.
		/// </summary>
		~UsbDeviceAdapterBase()
		{
			Dispose(false);
		}

		/// <summary>
		/// Asynchronously tears down encoder registrations and related state.
		/// </summary>
		/// <returns>A task that completes when teardown has finished.</returns>
		private async Task TearDownAsync()
		{
			// Use async delegate to properly await cleanup operations (e.g., UltraLink LED turnoff delay)
			// before proceeding with device disconnection.
			try
			{
				// Teardown errors are caught so disconnect still completes.
				await TearDown.RaiseAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				var sb = new StringBuilder();
				sb.AppendLine($"Failed to tear down: {ex.Message}\r\nStackTrace:\r\n{ex.StackTrace}\r\n");
				var innerExCount = 0;
				for (var e = ex.InnerException; e != null; e = e.InnerException)
					sb.AppendLine($"Inner Exception #{++innerExCount}: {e.Message}\r\nStackTrace:\r\n{e.StackTrace}\r\n");
			}
		}

		/// <summary>
		/// Raises <see cref="RegisterEncoders"/> with the number of encoders found.
		/// </summary>
		protected Task OnRegisterEncodersAsync(int encoderCount) =>
			RegisterEncoders.RaiseAsync(encoderCount);

		/// <summary>
		/// Returns the allowed value closest to <paramref name="value"/> and whether it matched exactly.
		/// </summary>
		protected static (byte Value, bool IsExact) ClampToNearest(byte value)
		{
			// Example: 30 gives 25 (distance 5 against 15), not exact. 35 ties between 25 and 45
			// and keeps 25, because only a strictly smaller distance replaces it. 0 gives 7, and
			// 255 gives 45.
			byte[] allowedValues = [7, 8, 25, 45];
			int closestDistance = 255;
			byte closest = 0;
			bool isExact = false;
			foreach (byte candidate in allowedValues)
			{
				int distance = Math.Abs(value - candidate);
				if (distance == 0)
				{
					closest = candidate;
					isExact = true;
					break;
				}
				if (distance < closestDistance)
				{
					closestDistance = distance;
					closest = candidate;
				}
			}
			return (closest, isExact);
		}

		/// <summary>
		/// Registers a capability with the adapter.
		/// </summary>
		protected void RegisterCapability(IDeviceCapability capability)
		{
			lock (_capabilitiesLock)
			{
				// There is no duplicate check: adding the same capability twice lists it twice.
				_capabilities.Add(capability);
			}
			NotifyCapabilitiesChanged();
		}

		/// <summary>
		/// Clears all capabilities.
		/// </summary>
		protected void ClearCapabilities()
		{
			lock (_capabilitiesLock)
			{
				_capabilities.Clear();
			}
			NotifyCapabilitiesChanged();
		}

		private void NotifyCapabilitiesChanged()
		{
			var vm = DeviceViewModel;
			if (vm is not null)
			{
				unchecked
				{
					// unchecked: the revision wraps on overflow instead of throwing.
					vm.CapabilityRevision++;
				}
			}
		}

		/// <summary>
		/// Registers capabilities for this device.
		/// Override in derived classes.
		/// </summary>
		protected virtual void RegisterCapabilities()
		{
			// Default implementation does nothing
		}

		/// <summary>
		/// Cleanup presenters and their message registrations when the device disconnects.
		/// This prevents memory leaks by unregistering from WeakReferenceMessenger and cleaning up presenter-specific resources.
		/// </summary>
		internal async Task CleanupReceiversAsync()
		{
			var parkingLot = ResolveParkingLot();
			bool parkBundle = parkingLot is not null && DisplayBundle is not null;
			// The bundle is detached before it is parked or disposed, so a new presenter cannot
			// pick it up mid-teardown.
			var (frameConfig, displayType) = await UnregisterPresentersFromDispatcherAsync(parkBundle).ConfigureAwait(false);

			// Bundle disposal loads native media-source/decoder libraries. Do it off
			// the WPF thread so normal page navigation cannot trigger modal .NET ILI
			// loader dialogs or hardware decoder work while the UI is settling.
			var bundle = DisplayBundle;
			if (bundle is not null)
			{
				DisplayBundle = null;
				if (parkBundle)
				{
					parkingLot!.Park(Id, new ParkedDisplayState(bundle, frameConfig, displayType));
				}
				else
				{
					await DisposeDisplayBundleAsync(bundle).ConfigureAwait(false);
				}
			}
		}

		internal void CleanupReceivers()
		{
			var parkingLot = ResolveParkingLot();
			bool parkBundle = parkingLot is not null && DisplayBundle is not null;
			var (frameConfig, displayType) = UnregisterPresentersFromDispatcher(parkBundle);

			if (DisplayBundle is not null)
			{
				var bundleToDispose = DisplayBundle;
				DisplayBundle = null;

				if (parkBundle)
				{
					parkingLot!.Park(Id, new ParkedDisplayState(bundleToDispose, frameConfig, displayType));
				}
				else
				{
					Task.Run(() => DisposeDisplayBundleAsync(bundleToDispose));
				}
			}
		}

		private static async Task DisposeDisplayBundleAsync(DisplayServiceBundle bundle)
		{
			try
			{
				await bundle.DisposeAsync().ConfigureAwait(false);
			}
			catch (Exception)
			{
				// Device-mode service lifetime is advisory; dispose cannot resurrect USB ownership.
			}
		}

		/// <summary>
		/// Resolves the app-scope parking lot, or null when the container cannot
		/// supply one (designer sessions, isolated unit-test hosts). A null lot keeps
		/// the direct dispose path, which existing device-detach unit tests rely on.
		/// </summary>
		private static DisplayBundleParkingLot? ResolveParkingLot()
		{
			try
			{
				return App.GetService<DisplayBundleParkingLot>();
			}
			catch (ObjectDisposedException)
			{
				return null;
			}
		}

		/// <summary>
		/// Disables every registered presenter, drops it from the dispatcher and the
		/// adapter's own collection, and returns the frame configuration (plus the
		/// display type that was ACTUALLY pushed to hardware) captured from any
		/// DashboardGameTelemetryPresenter involved.
		/// </summary>
		private (SharedFrameConfiguration? FrameConfig, UsbTreeWalker.DisplayType? DisplayType) UnregisterPresentersFromDispatcher(
			bool releaseDashboardPipeline)
		{
			return UnregisterPresentersFromDispatcherAsync(releaseDashboardPipeline, awaitLaunchGuardRestore: false)
				.GetAwaiter().GetResult();
		}

		private async Task<(SharedFrameConfiguration? FrameConfig, UsbTreeWalker.DisplayType? DisplayType)>
			UnregisterPresentersFromDispatcherAsync(
				bool releaseDashboardPipeline,
				bool awaitLaunchGuardRestore = true)
		{
			TelemetryDispatcher? dispatcher = null;
			try
			{
				dispatcher = ResolveTelemetryDispatcher();
			}
			catch (ObjectDisposedException)
			{
				// App is shutting down — DI container already disposed
			}
			SharedFrameConfiguration? frameConfig = null;
			UsbTreeWalker.DisplayType? displayType = null;
			List<IGameTelemetryPresenter> receiversToDispose;

			lock (_receiversLock)
			{
				foreach (var receiver in _receivers)
				{
					if (releaseDashboardPipeline)
					{
						if (receiver is DashboardGameTelemetryPresenter dashboard)
						{
							// Frame config and display type are captured before pipeline ownership
							// is released. With several dashboard presenters, the last one wins.
							frameConfig = dashboard.FrameConfig;
							displayType = dashboard.DetectedDisplayType;
							dashboard.ReleasePipelineOwnership();
						}
					}
				}

				receiversToDispose = _receivers.ToList();
				_receivers.Clear();
			}

			foreach (var receiver in receiversToDispose)
			{
				try
				{
					// Presenters are disabled outside _receiversLock, in this order: disable,
					// dispose, messenger unregister, dispatcher unregister.
					if (awaitLaunchGuardRestore &&
						receiver is ILaunchGuardLifecyclePresenter launchGuardedPresenter)
					{
						await launchGuardedPresenter.DisablePresenterAsync().ConfigureAwait(false);
					}
					else
					{
						receiver.DisablePresenter();
					}
				}
				catch (Exception ex)
				{
					Logger?.LogError("Error disabling presenter during cleanup: {Message}", ex.Message);
				}

				// Unregister from WeakReferenceMessenger to prevent memory leaks
				if (receiver is IDisposable disposable)
					disposable.Dispose();

				WeakReferenceMessenger.Default.Unregister<TelemetryDataReceivedMessage>(receiver);

				// Unregister from TelemetryDispatcher to prevent hot-path dispatch to
				// a disposed presenter in its await window (see DisplayTest crash stack)
				dispatcher?.UnregisterPresenter(receiver);
			}

			return (frameConfig, displayType);
		}

		/// <summary>
		/// Removes only the Dashboard presenter while leaving LED presentation, USB
		/// capabilities, settings, and this device's reusable frame pipeline intact.
		/// </summary>
		private async Task RemoveDashboardPresenterAsync()
		{
			TelemetryDispatcher? dispatcher = null;
			try
			{
				dispatcher = ResolveTelemetryDispatcher();
			}
			catch (ObjectDisposedException)
			{
				// App is shutting down; the DI container has already been disposed.
			}

			List<IGameTelemetryPresenter> presenters;
			lock (_receiversLock)
			{
				presenters = _receivers
					.Where(receiver => receiver is DashboardGameTelemetryPresenter)
					.ToList();
				foreach (var presenter in presenters) _receivers.Remove(presenter);
			}

			foreach (var presenter in presenters)
			{
				try
				{
					presenter.DisablePresenter();
				}
				catch (Exception ex)
				{
					Logger?.LogError("Error disabling the dashboard presenter: {Message}", ex.Message);
				}

				if (presenter is IDisposable disposable)
					disposable.Dispose();

				WeakReferenceMessenger.Default.Unregister<TelemetryDataReceivedMessage>(presenter);
				dispatcher?.UnregisterPresenter(presenter);
			}

			// This path always disposes the bundle and never parks it.
			var bundle = DisplayBundle;
			if (bundle is not null)
			{
				DisplayBundle = null;
				await DisposeDisplayBundleAsync(bundle).ConfigureAwait(false);
			}
		}

		private void RemoveLedPresenters()
		{
			TelemetryDispatcher? dispatcher = null;
			try { dispatcher = ResolveTelemetryDispatcher(); }
			catch (ObjectDisposedException) { }
			lock (_receiversLock)
			{
				// The list is copied so presenters can be removed while iterating.
				foreach (var presenter in _receivers
					.Where(receiver => receiver is LedGameTelemetryPresenter)
					.ToList())
				{
					try { presenter.DisablePresenter(); }
					catch (Exception ex)
					{
						Logger?.LogError(
							"Error disabling LED presenter during suppression: {Message}",
							ex.Message);
					}
					if (presenter is IDisposable disposable)
						disposable.Dispose();
					WeakReferenceMessenger.Default.Unregister<TelemetryDataReceivedMessage>(presenter);
					dispatcher?.UnregisterPresenter(presenter);
					_receivers.Remove(presenter);
				}
			}
		}

		internal System.Windows.Media.Imaging.WriteableBitmap? CaptureDashboardThumbnail(int maxWidth, int maxHeight)
		{
			DashboardGameTelemetryPresenter? presenter;
			lock (_receiversLock)
			{
				presenter = _receivers
					.OfType<DashboardGameTelemetryPresenter>()
					.FirstOrDefault();
			}
			return presenter?.RenderService.CaptureLastFrameThumbnail(maxWidth, maxHeight);
		}

		/// <summary>
		/// Refreshes LED profile after configuration changes, unless manual or
		/// external output currently owns the LEDs.
		/// </summary>
		public virtual void RefreshLedProfile() => RefreshLedProfileIfManualOutputAvailable();

		internal virtual void RefreshLedProfileForEpoch(LedOutputEpoch outputEpoch)
		{
			if (!IsCurrentLedOutputEpoch(outputEpoch))
				return;
			RefreshLedProfileCore(outputEpoch);
		}

		private void RefreshLedProfileCore(LedOutputEpoch? outputEpoch)
		{
			lock (_receiversLock)
			{
				foreach (var receiver in _receivers)
				{
					if (receiver is SimOs.Core.GameTelemetry.Presenters.LedGameTelemetryPresenter ledPresenter)
					{
						// Static colors are applied under _receiversLock, so presenters cannot be
						// added or removed mid-refresh.
						ledPresenter.ResetActiveProfile();
						ledPresenter.ApplyStaticColors(outputEpoch);
					}
				}
			}
			NotifyLedProfileRefreshed();
		}
	}

}
