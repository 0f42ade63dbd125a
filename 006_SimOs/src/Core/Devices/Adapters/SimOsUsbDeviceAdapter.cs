/*
 * Adapts a USB wheel running simOS to the application's device interfaces: it holds the wheel's
 * settings, diagnostics and UltraLink state as observable properties and tracks requests still
 * waiting for a device reply. Many capability flags parse FirmwareVersion and compare it with a
 * minimum version. Most of these flags return false when the version cannot be parsed, but
 * FirmwareIsUnknownOrReaches returns true in that case. Each request/reply pair has a nullable
 * TaskCompletionSource, and single-slot semaphores make callers of one request kind wait their
 * turn. UltraLink replies can be tied to a session through CaptureUltraLinkSession and
 * IsCurrentUltraLinkSession, which share _snapshotResponseGate with the snapshot override state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Devices.Analog;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.Logging;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Devices.Protocol.VNext;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Adapters;

[DeviceAdapterFor("IXTADOR GT-MAX32 - simOS", "IXTADOR Hyper P1", "IXTADOR X-29", "IXTADOR Hyper SL", "IXTADOR Formula Pro Elite V2", "IXTADOR GXL Pro V2", "IXTADOR Hyper P1 Rev B", "IXTADOR Formula Pro Elite v1 simOS", "IXTADOR Formula Pro Elite v1 simOS", "IXTADOR Interlock 01", "IXTADOR GXL V1 simOS", "IXTADOR Artemis", "IXTADOR X-29 Plus+", "IXTADOR simOS device")]
public partial class SimOsUsbDeviceAdapter : UsbDeviceAdapterBase, IUsbDeviceAdapter, INotifyPropertyChanged, IDisposable, IUltraLinkStateSource, IInputModeStateSource, IRuntimeClutchSettingsAdapter, ILaunchGuardDevice, IOnWheelConfigurationWatch, IWheelTypeSwitchTarget, IEepromReadTransport, IEncoderPulseSource, IAnalogTransport {
	private const int SettingsFragmentChunkSize = 58;

	private const int HealthTableDebugIntervalSeconds = 60;

	private const string BuiltInDefaultProfileAuthor = "Contoso Racing";

	/// <summary>
	/// Two retry policies share one clock. The clutch policy is built from _timeProvider alone. The
	/// current-profile policy, built in the constructor, gets its own resend interval and
	/// confirmation timeout, and its delay delegate runs Task.Delay against the same _timeProvider,
	/// so a substituted clock controls its waits too.
	/// </summary>
	private readonly SimOs.Core.Devices.Protocol.IxtadorCcSetRetryPolicy _clutchSettingRetryPolicy;

	private readonly SimOs.Core.Devices.Protocol.IxtadorCcSetRetryPolicy _currentProfileRetryPolicy;

	private readonly TimeProvider _timeProvider;

	private readonly ITaskDialogService _taskDialogService;

	private readonly UltraLinkLightingPreferenceService _lightingPreferences;

	/// <summary>
	/// When this is null, LightingPreferenceDeviceId falls back to the adapter's Id. It is read
	/// under _snapshotResponseGate.
	/// </summary>
	private Guid? _lightingPreferenceDeviceId;

	private readonly VNextTransactionClient _vnextClient;

	/// <summary>
	/// The generation and the device it belongs to are compared together by
	/// IsCurrentUltraLinkSession. A session counts as current only while both still match.
	/// </summary>
	private long _ultralinkSessionGeneration;

	private IUsbDeviceApi? _ultralinkSessionDevice;

	private int _configurationWatchHolders;

	private ITimer? _configurationWatchTimer;

	/// <summary>
	/// Each nullable TaskCompletionSource here stands for one request waiting on a device reply.
	/// The analog reply also keeps the command byte it expects in _analogReplyCommand.
	/// </summary>
	private TaskCompletionSource<VNextProtocolCaps>? _capsCompletionSource;

	private TaskCompletionSource<byte[]>? _eepromReadCompletionSource;

	private TaskCompletionSource<byte[]>? _analogReplyCompletionSource;

	private byte _analogReplyCommand;

	/// <summary>
	/// Every SemaphoreSlim in this class is created with an initial and maximum count of one, so it
	/// admits one holder at a time. Unlike a lock statement, it can be awaited with WaitAsync
	/// across an await.
	/// </summary>
	private readonly SemaphoreSlim _settingsRequestLock = new SemaphoreSlim(1, 1);

	private readonly SemaphoreSlim _snapshotRequestLock = new SemaphoreSlim(1, 1);

	private readonly SemaphoreSlim _clutchSettingWriteLock = new SemaphoreSlim(1, 1);

	private Wheel? _catalogWheel;

	private bool _disarmRestartNoticePending;

	private Task? _commandProcessingLoop;

	private byte[]? _settingsReassemblyBuffer;

	private int _settingsReceivedFragmentCount;

	private TaskCompletionSource<EepromSettings>? _settingsCompletionSource;

	private TaskCompletionSource<WheelSettingsSnapshot>? _snapshotCompletionSource;

	private bool _legacySnapshotModeUncertain;

	private int _republishNextUltralinkStatus;

	/// <summary>
	/// These revision counters are copied into each captured UltraLinkSession along with the
	/// generation. IsCurrentUltraLinkSession ignores them, so a session stays current when only a
	/// revision changes.
	/// </summary>
	private long _ultralinkStateRevision;

	private long _ultralinkModeRevision;

	private long _lastLiveModeRevision;

	private long _lastAuthoritativeModeRevision;

	private long _snapshotRequestModeRevision;

	private UltraLinkSession _snapshotRequestSession;

	private WheelTypeCorrection? _pendingWheelTypeCorrection;

	/// <summary>
	/// An AsyncLocal value follows the async call chain that set it. Concurrent handlers therefore
	/// each see their own incoming session and do not overwrite one another's.
	/// </summary>
	private readonly AsyncLocal<UltraLinkSession?> _incomingVNextSession = new AsyncLocal<UltraLinkSession?>();

	private PendingClutchSettingWrite _pendingClutchSettingWrite;

	private PendingSettingWrite _pendingSettingWrite;

	private readonly object _pendingClutchSettingGate = new object();

	private readonly object _pendingSettingWriteGate = new object();

	private TaskCompletionSource? _bodySerialReadCompletion;

	private TaskCompletionSource<byte[]>? _currentProfileCompletionSource;

	/// <summary>
	/// Internal and mutable, so code in the same assembly can shorten the 750 ms default wait for
	/// an idle-animation reply.
	/// </summary>
	internal TimeSpan FirmwareIdleReplyTimeout = TimeSpan.FromMilliseconds(750.0);

	private TaskCompletionSource<byte[]>? _firmwareIdleAnimationCompletionSource;

	private byte _firmwareIdleAnimationExpectedCommand;

	private readonly SemaphoreSlim _firmwareIdleAnimationRequestLock = new SemaphoreSlim(1, 1);

	private readonly object _firmwareIdleAnimationGate = new object();

	private TaskCompletionSource<HealthSnapshot>? _healthReportCompletionSource;

	private int _healthTableLogged;

	private long _lastHealthTableDebugTimestamp;

	private int _encoderModeDefaultWriteActive;

	/// <summary>
	/// RunContinuationsAsynchronously makes the code that awaits these tasks resume elsewhere, not
	/// inline on the thread that completes them. Without it, a slow awaiter could stall the code
	/// that signals firmware-version arrival or settled initialization.
	/// </summary>
	private readonly TaskCompletionSource _firmwareVersionObserved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

	private readonly TaskCompletionSource _initializationSettled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

	/// <summary>
	/// System.Threading.Lock is a dedicated lock type. The configuration-watch gate uses it in
	/// place of a plain object monitor.
	/// </summary>
	private readonly Lock _configurationWatchGate = new Lock();

	private readonly HealthReportAssembler _healthReportAssembler = new HealthReportAssembler();

	private readonly object _snapshotResponseGate = new object();

	private SimOs.Shared.Devices.IoHealthReport? _ioHealth;

	private SimOs.Shared.Devices.WatchdogDiagnostics? _lastWatchdogDiagnostics;

	private SimOs.Shared.Devices.CrashDiagnostics? _lastCrashDiagnostics;

	private SimOs.Shared.Devices.I2cDiagnostics? _lastI2cDiagnostics;

	private SimOs.Shared.Devices.UsbDiagnostics? _lastUsbDiagnostics;

	private SimOs.Shared.Devices.LedDiagnostics? _lastLedDiagnostics;

	private SimOs.Shared.Devices.HealthSnapshot? _lastHealthSnapshot;

	/// <summary>
	/// The snapshot state starts with four null values, both runtime-override flags false and a
	/// final 0L. SetSnapshotOverrideState replaces it as a whole value and never edits it in place.
	/// </summary>
	private WheelSnapshotState _wheelSnapshotState = new WheelSnapshotState(null, null, null, null, false, false, 0L);

	private readonly object _buttonDebugGate = new object();

	private readonly SemaphoreSlim _buttonDebugRequestLock = new SemaphoreSlim(1, 1);

	private readonly SemaphoreSlim _eepromReadLock = new SemaphoreSlim(1, 1);

	private readonly SemaphoreSlim _analogRequestLock = new SemaphoreSlim(1, 1);

	private SimOs.Shared.Devices.RawInputFrame? _lastRawInputFrame;

	private SimOs.Shared.Devices.UltraLinkNumbering? _ultraLinkNumbering;

	private SimOs.Shared.Devices.SmartControlsSnapshot? _smartControls;

	private ushort? _persistedSettingsSchema;

	private SimOs.Shared.Devices.DesktopConfig? _desktopConfig;

	private WheelType _wheelType;

	private string? _bodySerial;

	private double? _pulseWidth;

	private double _clutch1DzMin;

	private double _clutch1DzMax;

	private double _clutch2DzMin;

	private double _clutch2DzMax;

	private byte _encoderPushButtonActivationMode;

	private byte _encoderCount;

	private LedBrightness _currentLedBrightness;

	private bool _settingsSupported;

	private bool _ledAnimationSupported;

	private bool _ledAnimationEnabled;

	private byte _ledAnimationRed;

	private byte _ledAnimationGreen;

	private byte _ledAnimationBlue;

	private LedSourceMode _ledSourceMode;

	private LedActiveSource _ledActiveSource;

	private bool _ledSourceModeSupported;

	private TaskCompletionSource<ButtonDebugRecord>? _buttonDebugReply;

	private TaskCompletionSource<LedSourceMode>? _ledSourceModeReply;

	private TaskCompletionSource? _ioHealthReply;

	private readonly object _ioHealthGate = new object();

	private byte _buttonDebugExpectedIndex;

	private int _healthStreamHolders;

	private ushort _healthStreamIntervalMilliseconds;

	private readonly object _streamHoldersGate = new object();

	private int _rawInputCaptureHolders;

	private int _desktopControlCaptureHolders;

	private UltralinkConfig? _ultralinkConfig;

	private long _ultralinkConfigSeq;

	private UltraLinkCaptureSnapshot? _capture;

	private PowerEstimateSnapshot? _estimatedPower;

	private DateTime? _lastPowerUpdate;

	private PowerCalibration _calibration;

	public DeviceLogReader LogReader { get; } = new DeviceLogReader();

	/// <summary>
	/// By default each call builds a new ManufacturingModeSetting and reads IsEnabled, so the
	/// answer is never cached. The setter is internal, which lets assembly code replace the probe
	/// that the WheelTypeChange properties consult.
	/// </summary>
	internal Func<bool> ManufacturingModeProbe { get; set; } = () => new ManufacturingModeSetting(null, null).IsEnabled;

	public Task InitializationSettled => _initializationSettled.Task;

	private IReadOnlyList<ButtonModeSetting>? _buttonModes;

	private bool _buttonModeUpdatePending;

	private bool _ioHealthDiagnosticsEnabled;

	private bool _ioHealthDiagnosticsEnabling;

	private DateTimeOffset? _ioHealthRestartedUntil;

	private PowerLimit _limit;

	private DateTime? _limitUpdatedAt;

	private IProgress<ProgressReport>? _firmwareProgress;

	private SimOsDeviceInteractionService? _deviceInteractionService;

	private IAppDialogService? _appDialogService;

	private SimOsFirmwareUpdateManager? _firmwareUpdateManager;

	private string? _defaultProfileAuthor;

	private bool _isApplyingFlashDefaultProfile;

	/// <summary>
	/// Launch guard speed is bounded to 5–150 km/h, and the field below starts at 35.
	/// </summary>
	private const int MinimumLaunchGuardSpeedKmh = 5;

	private const int MaximumLaunchGuardSpeedKmh = 150;

	internal const string OnWheelConfigurationRefusalMessage = "The wheel is being configured on the wheel and owns this setting.";

	internal const string SmartControlsUnsupportedMessage = "Smart controls need firmware 2.1.10 or later.";

	internal const string DesktopInputUnsupportedMessage = "Desktop input needs firmware 2.1.9 or later.";

	internal const string SettingsStoreBusyRefusalMessage = "The wheel is not accepting this change right now. Try again in a moment.";

	/// <summary>
	/// The current-profile reply is four bytes long, with the profile index at byte 2 and the
	/// reboot flag at byte 3.
	/// </summary>
	private const int CurrentProfileReplyProfileIndex = 2;

	private const int CurrentProfileReplyRebootIndex = 3;

	private const int CurrentProfileReplyLength = 4;

	/// <summary>
	/// 31 is binary 11111, so an encoder mode mask fits in the low five bits.
	/// </summary>
	private const byte MaximumEncoderModeMask = 31;

	/// <summary>
	/// Encoder pulse width is bounded to 10–250 ms. Both limits fit in a byte.
	/// </summary>
	private const byte MinimumEncoderPulseWidthMilliseconds = 10;

	private const byte MaximumEncoderPulseWidthMilliseconds = 250;

	private int _buttonModesRestartGeneration = -1;

	private int _launchGuardSpeedKmh = 35;

	private int _logNextIoHealthAtInformation = 1;

	private const int UltralinkWriteLogBytes = 8;

	private ILaunchGuardLifecyclePresenter? _launchGuardPresenter;

	/// <summary>
	/// The device, generation and both revisions are read under _snapshotResponseGate, so the
	/// returned session is one consistent snapshot. A caller can later hand it to
	/// IsCurrentUltraLinkSession to test whether the session has since changed.
	/// </summary>
	internal SimOsUsbDeviceAdapter.UltraLinkSession CaptureUltraLinkSession()
	{
		lock (_snapshotResponseGate)
		{
			return new SimOsUsbDeviceAdapter.UltraLinkSession(_ultralinkSessionDevice, _ultralinkSessionGeneration, _ultralinkModeRevision, _ultralinkStateRevision);
		}
	}

	/// <summary>
	/// Returns true only when the session's device is non-null, is the same reference as the
	/// current device and has the same generation. For example, a session captured at generation 4
	/// stops being current once the generation becomes 5, even if the device object is unchanged.
	/// </summary>
	private bool IsCurrentUltraLinkSession(UltraLinkSession session)
	{
		if (session.Device is not null && session.Device == _ultralinkSessionDevice)
		{
			return session.Generation == _ultralinkSessionGeneration;
		}
		return false;
	}

	/// <summary>
	/// A null argument keeps that flag's current value. For example, with both flags false, passing
	/// (true, null) changes only the clutch flag, so one notification is raised. If nothing
	/// changes, the method returns before writing anything.
	/// </summary>
	private void SetSnapshotOverrideState(bool? clutchMode, bool? bitePoint)
	{
		bool clutchModeChanged;
		bool bitePointChanged;
		lock (_snapshotResponseGate)
		{
			WheelSnapshotState wheelSnapshotState = _wheelSnapshotState;
			bool clutchModeOverride = clutchMode ?? wheelSnapshotState.ClutchModeIsRuntimeOverride;
			bool bitePointOverride = bitePoint ?? wheelSnapshotState.BitePointIsRuntimeOverride;
			clutchModeChanged = clutchModeOverride != wheelSnapshotState.ClutchModeIsRuntimeOverride;
			bitePointChanged = bitePointOverride != wheelSnapshotState.BitePointIsRuntimeOverride;
			if (!clutchModeChanged && !bitePointChanged)
			{
				return;
			}
			// The with expression builds a new state value. Volatile.Write publishes it, so code
			// reading _wheelSnapshotState without the gate sees either the whole old value or the
			// whole new one.
			Volatile.Write(ref _wheelSnapshotState, wheelSnapshotState with
			{
				ClutchModeIsRuntimeOverride = clutchModeOverride,
				BitePointIsRuntimeOverride = bitePointOverride
			});
		}
		// Notifications are raised after the lock is released, so PropertyChanged handlers never
		// run while _snapshotResponseGate is held.
		if (clutchModeChanged)
		{
			OnPropertyChanged("ClutchModeIsRuntimeOverride");
		}
		if (bitePointChanged)
		{
			OnPropertyChanged("BitePointIsRuntimeOverride");
		}
	}

	/// <summary>
	/// Only the logger, snackbar service, firmware update manager and application core are
	/// required. A missing TimeProvider becomes the system clock, and that same clock drives both
	/// retry policies and the vNext client.
	/// </summary>
	public SimOsUsbDeviceAdapter(ILoggerAdapter<SimOsUsbDeviceAdapter> logger, IThreadContextAwareSnackbarService snackbarService, SimOsFirmwareUpdateManager simOsFirmwareUpdateManager, ApplicationCore applicationCore, ITaskDialogService? taskDialogService = null, LedMapRegistry? ledMaps = null, TimeProvider? timeProvider = null, UltraLinkLightingPreferenceService? lightingPreferences = null)
		: base(logger, snackbarService, applicationCore, ledMaps, timeProvider, null)
	{
		SimOsFirmwareUpdateManager = simOsFirmwareUpdateManager;
		_timeProvider = timeProvider ?? TimeProvider.System;
		_lightingPreferences = lightingPreferences;
		_taskDialogService = taskDialogService;
		_clutchSettingRetryPolicy = new SimOs.Core.Devices.Protocol.IxtadorCcSetRetryPolicy(_timeProvider);
		_currentProfileRetryPolicy = new SimOs.Core.Devices.Protocol.IxtadorCcSetRetryPolicy(CurrentProfileResendInterval, IxtadorCcTransport.SetConfirmationTimeout, (TimeSpan duration, CancellationToken cancellationToken) => Task.Delay(duration, _timeProvider, cancellationToken), _timeProvider);
		// The vNext client sends packets through WriteVNextPacketAsync. Its notifications are
		// routed to OnVNextNotification from the moment the adapter is constructed.
		_vnextClient = new VNextTransactionClient(WriteVNextPacketAsync, _timeProvider, null, null, 3);
		_vnextClient.NotificationReceived += OnVNextNotification;
	}

	public override bool IsFirmwareGateInScope => true;

	protected override bool UsesIxtadorCcTransport => true;

	public bool IsGenericDevice { get; private set; }

	public override bool AcceptsDeclaredDisplay => IsGenericDevice;

	/// <summary>
	/// Like most gates below, this returns false when FirmwareVersion is null or cannot be parsed,
	/// so unknown firmware is treated as lacking the feature.
	/// </summary>
	private bool FirmwareSupportsUltraLink
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= UltraLinkMinimumFirmware;
			}
			return false;
		}
	}

	public bool SupportsButtonModes
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= ButtonModesMinimumFirmware;
			}
			return false;
		}
	}

	public bool SupportsSmartControls
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= SmartControlsMinimumFirmware;
			}
			return false;
		}
	}

	public bool ReportsOnWheelConfiguration
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= OnWheelConfigurationReportMinimumFirmware;
			}
			return false;
		}
	}

	/// <summary>
	/// UltraLink mode selection needs the vNext protocol as well as new enough firmware. A
	/// qualifying version on a non-vNext connection still yields false.
	/// </summary>
	public bool SupportsUltraLinkModeSelection
	{
		get
		{
			if (UsesVNextProtocol && Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= UltraLinkModeSelectionMinimumFirmware;
			}
			return false;
		}
	}

	/// <summary>
	/// ToArray copies the filtered list once per read, so callers get a fixed list even if
	/// FirmwareVersion changes later.
	/// </summary>
	public IReadOnlyList<WheelType> SelectableWheelTypes => PickerWheelTypes.Where(StoresWheelType).ToArray();

	/// <summary>
	/// On firmware older than ProfileSelectionMinimumFirmware, only wheel types whose byte value is
	/// 15 or lower are storable: value 15 passes and 16 is refused. Unknown firmware makes
	/// FirmwareLacksProfileSelection false, so every type is accepted.
	/// </summary>
	public bool StoresWheelType(WheelType wheelType)
	{
		if (FirmwareLacksProfileSelection)
		{
			return (byte)wheelType <= 15;
		}
		return true;
	}

	private bool FirmwareLacksProfileSelection
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware < ProfileSelectionMinimumFirmware;
			}
			return false;
		}
	}

	/// <summary>
	/// This is the reverse of the other gates: an unparseable version counts as meeting the floor
	/// and returns true.
	/// </summary>
	private bool FirmwareIsUnknownOrReaches(Version floor)
	{
		if (!Version.TryParse(FirmwareVersion, out var firmware))
		{
			return true;
		}
		return firmware >= floor;
	}

	private bool FirmwareIsBelowUltraLinkFloor
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware < UltraLinkForcedOffBelow;
			}
			return false;
		}
	}

	public IxtadorCcProtocolMode IxtadorCcProtocolMode { get; private set; }

	public VNextProtocolCaps? VNextProtocolCaps { get; private set; }

	public bool AllowsAppModeEepromRead => VNextProtocolCaps?.AllowsAppModeEepromRead ?? false;

	public bool SupportsRestartIntoRecovery => VNextProtocolCaps?.SupportsRestartIntoRecovery ?? false;

	public bool SupportsWheelTypeInitialization => VNextProtocolCaps?.SupportsWheelTypeInitialization ?? false;

	/// <summary>
	/// Outside manufacturing mode, this property and WheelTypeChangeInitializesSettings are both
	/// false. Inside it, exactly one is true, chosen by SupportsWheelTypeInitialization, which is
	/// false while no vNext capabilities are known.
	/// </summary>
	public bool WheelTypeChangeKeepsSettings
	{
		get
		{
			if (ManufacturingModeProbe())
			{
				return !SupportsWheelTypeInitialization;
			}
			return false;
		}
	}

	public bool WheelTypeChangeInitializesSettings
	{
		get
		{
			if (ManufacturingModeProbe())
			{
				return SupportsWheelTypeInitialization;
			}
			return false;
		}
	}

	/// <summary>
	/// A capability value reported by the device takes precedence. Only when the capabilities are
	/// absent or do not report the value does the firmware version decide, and unknown firmware
	/// then gives false.
	/// </summary>
	public bool EncoderSlotsFollowLabels
	{
		get
		{
			bool? slotsInLabelOrder = VNextProtocolCaps?.EncoderSlotsInLabelOrder;
			if (!slotsInLabelOrder.HasValue)
			{
				if (Version.TryParse(FirmwareVersion, out var firmware))
				{
					return firmware >= EncoderLabelOrderMinimumFirmware;
				}
				return false;
			}
			return slotsInLabelOrder.GetValueOrDefault();
		}
	}

	public bool UltraLinkClockwiseIsUpperButton
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= UltraLinkClockwiseUpperButtonMinimumFirmware;
			}
			return false;
		}
	}

	/// <summary>
	/// Read under _snapshotResponseGate, the same lock CaptureUltraLinkSession takes.
	/// </summary>
	public Guid LightingPreferenceDeviceId
	{
		get
		{
			lock (_snapshotResponseGate)
			{
				return _lightingPreferenceDeviceId ?? Id;
			}
		}
	}

	/// <summary>
	/// Needs the vNext protocol and settings schema 7 or higher. A null schema makes the lifted
	/// &gt;= comparison false, so desktop input is treated as absent until the schema is known.
	/// </summary>
	private bool SettingsCarryDesktopInput
	{
		get
		{
			if (UsesVNextProtocol)
			{
				return PersistedSettingsSchema >= 7;
			}
			return false;
		}
	}

	/// <summary>
	/// The diagnostic and snapshot properties below have private setters that go through
	/// SetProperty with their own property name. Only the adapter updates them, and callers observe
	/// changes through PropertyChanged.
	/// </summary>
	public SimOs.Shared.Devices.IoHealthReport? IoHealth
	{
		get
		{
			return _ioHealth;
		}
		private set
		{
			SetProperty(ref _ioHealth, value, "IoHealth");
		}
	}

	public SimOs.Shared.Devices.WatchdogDiagnostics? LastWatchdogDiagnostics
	{
		get
		{
			return _lastWatchdogDiagnostics;
		}
		private set
		{
			SetProperty(ref _lastWatchdogDiagnostics, value, "LastWatchdogDiagnostics");
		}
	}

	public SimOs.Shared.Devices.CrashDiagnostics? LastCrashDiagnostics
	{
		get
		{
			return _lastCrashDiagnostics;
		}
		private set
		{
			SetProperty(ref _lastCrashDiagnostics, value, "LastCrashDiagnostics");
		}
	}

	public SimOs.Shared.Devices.I2cDiagnostics? LastI2cDiagnostics
	{
		get
		{
			return _lastI2cDiagnostics;
		}
		private set
		{
			SetProperty(ref _lastI2cDiagnostics, value, "LastI2cDiagnostics");
		}
	}

	public SimOs.Shared.Devices.UsbDiagnostics? LastUsbDiagnostics
	{
		get
		{
			return _lastUsbDiagnostics;
		}
		private set
		{
			SetProperty(ref _lastUsbDiagnostics, value, "LastUsbDiagnostics");
		}
	}

	public SimOs.Shared.Devices.LedDiagnostics? LastLedDiagnostics
	{
		get
		{
			return _lastLedDiagnostics;
		}
		private set
		{
			SetProperty(ref _lastLedDiagnostics, value, "LastLedDiagnostics");
		}
	}

	public SimOs.Shared.Devices.HealthSnapshot? LastHealthSnapshot
	{
		get
		{
			return _lastHealthSnapshot;
		}
		private set
		{
			SetProperty(ref _lastHealthSnapshot, value, "LastHealthSnapshot");
		}
	}

	public SimOs.Shared.Devices.RawInputFrame? LastRawInputFrame
	{
		get
		{
			return _lastRawInputFrame;
		}
		private set
		{
			SetProperty(ref _lastRawInputFrame, value, "LastRawInputFrame");
		}
	}

	public UltraLinkNumbering? UltraLinkNumbering
	{
		get
		{
			return _ultraLinkNumbering;
		}
		private set
		{
			SetProperty(ref _ultraLinkNumbering, value, "UltraLinkNumbering");
		}
	}

	public SmartControlsSnapshot? SmartControls
	{
		get
		{
			return _smartControls;
		}
		private set
		{
			SetProperty(ref _smartControls, value, "SmartControls");
		}
	}

	public ushort? PersistedSettingsSchema
	{
		get
		{
			return _persistedSettingsSchema;
		}
		private set
		{
			SetProperty(ref _persistedSettingsSchema, value, "PersistedSettingsSchema");
		}
	}

	public DesktopConfig? DesktopConfig
	{
		get
		{
			return _desktopConfig;
		}
		private set
		{
			SetProperty(ref _desktopConfig, value, "DesktopConfig");
		}
	}

	/// <summary>
	/// Every vNext-only gate, such as SupportsUltraLinkModeSelection and SettingsCarryDesktopInput,
	/// depends on this comparison.
	/// </summary>
	internal bool UsesVNextProtocol => IxtadorCcProtocolMode == IxtadorCcProtocolMode.VNext;

	public WheelType WheelType
	{
		get
		{
			return _wheelType;
		}
		set
		{
			SetProperty(ref _wheelType, value, "WheelType");
		}
	}

	public bool SupportsBodySerial
	{
		get
		{
			if (Version.TryParse(FirmwareVersion, out var firmware))
			{
				return firmware >= BodySerialMinimumFirmware;
			}
			return false;
		}
	}

	public string? BodySerial
	{
		get
		{
			return _bodySerial;
		}
		private set
		{
			SetProperty(ref _bodySerial, value, "BodySerial");
		}
	}

	public double? PulseWidth
	{
		get
		{
			return _pulseWidth;
		}
		set
		{
			SetProperty(ref _pulseWidth, value, "PulseWidth");
			OnPropertyChanged("PulseWidth");
		}
	}

	public double Clutch1DzMin
	{
		get
		{
			return _clutch1DzMin;
		}
		set
		{
			SetProperty(ref _clutch1DzMin, value, "Clutch1DzMin");
		}
	}

	public double Clutch1DzMax
	{
		get
		{
			return _clutch1DzMax;
		}
		set
		{
			SetProperty(ref _clutch1DzMax, value, "Clutch1DzMax");
		}
	}

	public double Clutch2DzMin
	{
		get
		{
			return _clutch2DzMin;
		}
		set
		{
			SetProperty(ref _clutch2DzMin, value, "Clutch2DzMin");
		}
	}

	public double Clutch2DzMax
	{
		get
		{
			return _clutch2DzMax;
		}
		set
		{
			SetProperty(ref _clutch2DzMax, value, "Clutch2DzMax");
		}
	}

	public byte EncoderPushButtonActivationMode
	{
		get
		{
			return _encoderPushButtonActivationMode;
		}
		set
		{
			SetProperty(ref _encoderPushButtonActivationMode, value, "EncoderPushButtonActivationMode");
		}
	}

	public byte EncoderCount
	{
		get
		{
			return _encoderCount;
		}
		set
		{
			SetProperty(ref _encoderCount, value, "EncoderCount");
		}
	}

	public LedBrightness CurrentLedBrightness
	{
		get
		{
			return _currentLedBrightness;
		}
		set
		{
			SetProperty(ref _currentLedBrightness, value, "CurrentLedBrightness");
			// IsHighPowerDraw is notified as well, so bindings on it re-read whenever the
			// brightness is set.
			OnPropertyChanged("IsHighPowerDraw");
		}
	}

	public bool SettingsSupported
	{
		get
		{
			return _settingsSupported;
		}
		private set
		{
			SetProperty(ref _settingsSupported, value, "SettingsSupported");
		}
	}

	/// <summary>
	/// Support can only be set inside the adapter. LedAnimationEnabled and the animation color
	/// components have public setters.
	/// </summary>
	public bool LedAnimationSupported
	{
		get
		{
			return _ledAnimationSupported;
		}
		private set
		{
			SetProperty(ref _ledAnimationSupported, value, "LedAnimationSupported");
		}
	}

	public bool LedAnimationEnabled
	{
		get
		{
			return _ledAnimationEnabled;
		}
		set
		{
			SetProperty(ref _ledAnimationEnabled, value, "LedAnimationEnabled");
		}
	}

	/// <summary>
	/// Each animation color component is a full byte from 0 to 255. Red, green and blue are stored
	/// in separate fields.
	/// </summary>
	public byte LedAnimationRed
	{
		get
		{
			return _ledAnimationRed;
		}
		set
		{
			SetProperty(ref _ledAnimationRed, value, "LedAnimationRed");
		}
	}
}
