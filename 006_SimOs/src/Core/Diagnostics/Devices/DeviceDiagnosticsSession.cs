/*
 * Runs a reference-counted diagnostics session for one wheel adapter. The first Open resets all
 * per-session trackers and baselines, subscribes to adapter and joystick events and starts two
 * timers; disposing the last lease undoes this. Adapter property changes and Windows button events
 * feed the trackers under _gate. A 250 ms timer calls Evaluate, which snapshots everything into
 * check results under the lock and then applies them to Model outside it. A 2 s timer polls device
 * counters, and baselines taken at open let checks compare current counters with their values when
 * the view opened.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Display;
using SimOs.Core.Logging;
using SimOs.Models.Data;
using SimOs.Shared.Devices;
using Vortice.DirectInput;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// Collects diagnostics while a diagnostics view is open.
/// </summary>
internal sealed class DeviceDiagnosticsSession
{
    /// <summary>
    /// Serves as both the first due time and the period of the evaluation timer created in Start.
    /// </summary>
    internal static readonly TimeSpan EvaluationInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Serves as both the first due time and the period of the counter timer that calls
    /// PollCountersAsync.
    /// </summary>
    internal static readonly TimeSpan CounterPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Passed to StartHealthReportStreamAsync as the requested health report period.
    /// </summary>
    internal const ushort HealthReportIntervalMilliseconds = 250;
    /// <summary>
    /// Caps every rolling queue kept through Append and sizes each tracker's series.
    /// </summary>
    internal const int SeriesLength = 40;
    /// <summary>
    /// The failure list keeps FailureSeriesMinutes + 1 cumulative readings, which yields 30
    /// per-minute differences.
    /// </summary>
    private const int FailureSeriesMinutes = 30;
    /// <summary>
    /// Keys into _clutch, a tracker of its own, so they cannot collide with paddle button numbers.
    /// </summary>
    private const int ClutchLeftKey = 1;
    private const int ClutchRightKey = 2;
    /// <summary>
    /// 0x80 serves three purposes here: the pressed bit in a joystick button value, the highest
    /// accepted button number, and the limit of the self-test index loop.
    /// </summary>
    private const int PressedBit = 0x80;
    private readonly SimOsUsbDeviceAdapter _adapter;
    private readonly ISharedIoHealthPollers _ioHealthPollers;
    private readonly ILoggerAdapter _logger;
    private readonly TimeProvider _timeProvider;
    private readonly Func<SimOsUsbDeviceAdapter, DisplayUnavailableReason> _displayUnavailableReason;
    /// <summary>
    /// Guards all mutable session state, because event handlers, timer callbacks and Evaluate can
    /// run on different threads.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Counts the open leases. At 0 the session is closed and the event handlers return early.
    /// </summary>
    private int _viewCount;
    /// <summary>
    /// Now is measured from this timestamp, and Start resets it so sample times restart near zero
    /// for each session.
    /// </summary>
    private long _origin;
    private IIoHealthPoller? _ioHealthPoller;
    private ITimer? _evaluationTimer;
    private ITimer? _counterTimer;
    private IJoystickDevice? _joystick;
    /// <summary>
    /// A 0/1 flag set with Interlocked so two counter polls never overlap.
    /// </summary>
    private int _counterPollRunning;

    private WheelControlLayout? _layout;
    private StillnessTracker _paddles = new(SeriesLength);
    private bool _hasHallData;
    private StillnessTracker _clutch = new(SeriesLength);
    /// <summary>
    /// Starts with no encoders. ResolveLayout replaces it once the wheel layout is known.
    /// </summary>
    private EncoderBounceTracker _encoders = new([], DiagnosticThresholds.EncoderReversalWindow, SeriesLength);
    private ButtonAgreementTracker _agreement = new();
    /// <summary>
    /// Values captured when the session opens. When one is null at open, the first later report
    /// fills it through ??=.
    /// </summary>
    private ushort? _recoveriesAtOpen;
    private UsbDiagnostics? _usbAtOpen;
    private I2cDiagnostics? _i2cAtOpen;
    private LedDiagnostics? _ledPrevious;
    private HealthSnapshot? _healthAtOpen;
    private readonly Queue<DiagnosticSample> _usbLatency = new();
    private readonly Queue<DiagnosticSample> _ledFrameRate = new();
    private readonly Queue<DiagnosticSample> _screenWriteTimes = new();
    private readonly FrameLossHistory _ledLossPolls = new();
    private readonly FrameLossHistory _screenLossPolls = new();
    private LedDiagnostics? _ledAtLossPoll;
    private HealthSnapshot? _healthAtLossPoll;
    private long? _screenDroppedPrevious;
    /// <summary>
    /// Holds cumulative failed-write counts, one reading per elapsed minute of the session.
    /// </summary>
    private readonly List<long> _failedWritesAtMinute = [];
    /// <summary>
    /// Starts at -1 so the first SampleFailedWrites call always records a reading.
    /// </summary>
    private int _lastFailureMinute = -1;
    /// <summary>
    /// Stays null until the UltraLink status changes during the session.
    /// </summary>
    private DateTimeOffset? _ultraLinkChangedAt;
    private bool _selfTestRunning;
    private IReadOnlyList<ButtonDebugRecord>? _selfTestRecords;

    public DeviceDiagnosticsModel Model { get; } = new();

    public DeviceDiagnosticsSession(
        SimOsUsbDeviceAdapter adapter,
        ISharedIoHealthPollers ioHealthPollers,
        ILoggerAdapter logger,
        TimeProvider timeProvider,
        Func<SimOsUsbDeviceAdapter, DisplayUnavailableReason> displayUnavailableReason)
    {
        _adapter = adapter;
        _ioHealthPollers = ioHealthPollers;
        _logger = logger;
        _timeProvider = timeProvider;
        _displayUnavailableReason = displayUnavailableReason;
        // Set here so Now is valid before the first Open. Start sets it again.
        _origin = timeProvider.GetTimestamp();
    }

    private TimeSpan Now => _timeProvider.GetElapsedTime(_origin);

    public IDisposable Open()
    {
        bool firstView;
        lock (_gate)
        {
            // Only the transition from 0 to 1 views starts the session. Later concurrent opens
            // just receive a lease.
            firstView = ++_viewCount == 1;
            if (firstView)
            {
                Start();
            }
        }

        if (firstView)
        {
            Model.IsLive = true;
            // Device commands are sent after the lock is released and are not awaited. Failures
            // are reported through the logger.
            _adapter.ArmRawInputCaptureAsync().FireAndForget(_logger, nameof(SimOsUsbDeviceAdapter.ArmRawInputCaptureAsync));
            _adapter.StartHealthReportStreamAsync(HealthReportIntervalMilliseconds).FireAndForget(_logger, nameof(SimOsUsbDeviceAdapter.StartHealthReportStreamAsync));
            PollCountersAsync().FireAndForget(_logger, nameof(PollCountersAsync));
            RequestClutchModeIfUnreported();
            // Evaluates at once so the model is filled before the first timer tick at 250 ms.
            Evaluate();
        }
        // Each lease calls Close at most once, so every Open must be matched by disposing its
        // lease.
        return new Lease(this);
    }

    /// <summary>
    /// Reads debug records by index from 0 and stops at the first null or buttonless record, at the
    /// device's ScanButtonCount, or after 128 indices. For example, with ScanButtonCount 12 the
    /// loop stores indices 0 to 11 and then breaks. A call made while a run is already in progress
    /// returns at once.
    /// </summary>
    public async Task RunButtonPinsSelfTestAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_selfTestRunning)
            {
                return;
            }
            _selfTestRunning = true;
        }
        Model.IsSelfTestRunning = true;
        Evaluate();

        var records = new List<ButtonDebugRecord>();
        try
        {
            for (var index = 0; index < PressedBit; index++)
            {
                // A cancellation throws out of the loop, and the finally block still stores the
                // records read so far.
                cancellationToken.ThrowIfCancellationRequested();
                var record = await _adapter.GetButtonDebugAsync((byte)index).ConfigureAwait(false);
                if (record is null || !record.HasButton)
                {
                    break;
                }
                records.Add(record);
                // index + 1 is the number of records read so far, so the loop ends once that
                // reaches the device's reported count.
                if (index + 1 >= record.ScanButtonCount)
                {
                    break;
                }
            }
        }
        finally
        {
            {
                // Clears the running flag and publishes the records, which may be partial, so a
                // new run can start and Evaluate can report the result.
                lock (_gate)
                {
                    _selfTestRunning = false;
                    _selfTestRecords = records;
                }
            }

            Model.IsSelfTestRunning = false;
            Evaluate();
        }
    }

    internal void Evaluate()
    {
        var pressedButtonCount = 0;
        string analogSource, paddlesSource, stopsSource, firmwareSource;
        Dictionary<DiagnosticCheckId, DiagnosticCheckResult> results;

        lock (_gate)
        {
            // A single timestamp is used for every tracker read, so all checks in one evaluation
            // agree on the time.
            var now = Now;
            // The wheel may not have been known at Start, so each evaluation retries the layout
            // lookup.
            ResolveLayout();
            // Clutch positions are sampled on every evaluation tick, about every 250 ms, rather
            // than from events.
            SampleClutch(now);
            SampleFailedWrites(now);
            var vnext = _adapter.UsesVNextProtocol;
            var ioHealth = _adapter.IoHealth;
            var health = _adapter.LastHealthSnapshot;
            var paddleLayout = _layout?.AnalogButtons ?? [];
            var paddles = paddleLayout
                .Select((paddle, index) => new AnalogPaddleReading(
                    paddle.Role, paddle.Button, paddle.AdcChannel,
                    _paddles.Read(paddle.Button, now),
                    ioHealth?.AnalogButton(index)))
                .ToList();
            // Caps the Windows button count at 128 and falls back to 128 without a joystick or
            // buttons. A 32-button joystick gives 32, and a 200-button one gives 128.
            pressedButtonCount = _joystick is { ButtonCount: > 0 }
                ? Math.Min(_joystick.ButtonCount, PressedBit)
                : PressedBit;
            var lastSeen = _adapter.DeviceViewModel?.LastSeen;
            // LastSeen is relabelled as UTC without conversion. The result is null when the device
            // has never been seen.
            var silence = lastSeen is { } seen
                ? _timeProvider.GetUtcNow() - new DateTimeOffset(DateTime.SpecifyKind(seen, DateTimeKind.Utc))
                : (TimeSpan?)null;

            results = new Dictionary<DiagnosticCheckId, DiagnosticCheckResult>
            {
                [DiagnosticCheckId.AnalogPaddles] =
                    DiagnosticCheckEvaluator.AnalogPaddles(paddles, _hasHallData),
                [DiagnosticCheckId.Encoders] = DiagnosticCheckEvaluator.Encoders(_encoders.Read()),
                [DiagnosticCheckId.WheelWindowsAgreement] = DiagnosticCheckEvaluator.WheelWindowsAgreement(
                    _agreement.HasWheelFrame, pressedButtonCount,
                    _agreement.Read(pressedButtonCount, DiagnosticThresholds.ButtonDisagreementMinimumDuration, now)),
                [DiagnosticCheckId.ExpandersAndAcquisition] = DiagnosticCheckEvaluator.ExpandersAndAcquisition(
                    vnext, _adapter.LastRawInputFrame, health, _healthAtOpen),
                [DiagnosticCheckId.IoHealth] = DiagnosticCheckEvaluator.IoHealth(vnext, ioHealth, _recoveriesAtOpen),
                [DiagnosticCheckId.I2cBus] = DiagnosticCheckEvaluator.I2cBus(vnext, _adapter.LastI2cDiagnostics, _i2cAtOpen),
                [DiagnosticCheckId.ButtonPinsSelfTest] = DiagnosticCheckEvaluator.ButtonPinsSelfTest(_selfTestRunning, _selfTestRecords),
                [DiagnosticCheckId.PaddleNeutralAndTravel] = DiagnosticCheckEvaluator.PaddleNeutralAndTravel(paddles),
                [DiagnosticCheckId.UsbConnection] = DiagnosticCheckEvaluator.UsbConnection(
                    _adapter.IsConnected, silence, _adapter.DeviceViewModel?.UnplannedReconnectCount ?? 0,
                    _adapter.FailedWriteCount, FailuresPerMinute()),
                [DiagnosticCheckId.WheelUsbTransport] = DiagnosticCheckEvaluator.WheelUsbTransport(
                    vnext, _adapter.LastUsbDiagnostics, _usbAtOpen, _usbLatency.ToArray()),
                [DiagnosticCheckId.Firmware] = DiagnosticCheckEvaluator.Firmware(
                    _adapter.FirmwareVersion, FirmwareGate.MinimumFirmware),
                [DiagnosticCheckId.WheelRuntime] = DiagnosticCheckEvaluator.WheelRuntime(
                    vnext, _adapter.LastWatchdogDiagnostics, _adapter.LastCrashDiagnostics, health),
                [DiagnosticCheckId.ClutchPaddles] = DiagnosticCheckEvaluator.ClutchPaddles(
                    _adapter.CurrentClutchMode, _adapter.BitePoint,
                    _clutch.Read(ClutchLeftKey, now), _clutch.Read(ClutchRightKey, now),
                    ioHealth, _layout?.ClutchAdc),
                [DiagnosticCheckId.LearnedEndStops] = DiagnosticCheckEvaluator.LearnedEndStops(
                    _adapter.CurrentClutchMode, ioHealth),
                [DiagnosticCheckId.LedFrames] = DiagnosticCheckEvaluator.LedFrames(
                    vnext, _adapter.LastLedDiagnostics, health, _healthAtOpen,
                    _ledFrameRate.ToArray(), _ledLossPolls.Polls),
                [DiagnosticCheckId.Screen] = DiagnosticCheckEvaluator.Screen(ReadScreen()),
                [DiagnosticCheckId.UltraLink] = DiagnosticCheckEvaluator.UltraLink(_adapter.UltralinkStatus, _ultraLinkChangedAt),
            };
            // Lists the ADC channels of the layout's analog paddles, joined with the localized
            // separator.
            analogSource = paddleLayout.Count > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_AnalogPaddlesFormat,
                    string.Join(SimOs.Resources.Strings.DeviceDiagnosticsStrings.ListSeparator,
                        paddleLayout.Select(paddle => paddle.AdcChannel)))
                : SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_AnalogPaddlesNone;
            // Names the neutral-position source only when at least one paddle has a wheel-side IO
            // health reading.
            paddlesSource = paddles.Any(paddle => paddle.Wheel is not null)
                ? SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_PaddleNeutral
                : SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_NotReported;
            stopsSource = ioHealth?.ClutchStop(0) is not null
                ? SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_EndStops
                : SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_NotReported;
            firmwareSource = string.IsNullOrEmpty(_adapter.FirmwareVersion)
                ? SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_FirmwareUnknown
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    SimOs.Resources.Strings.DeviceDiagnosticsStrings.Source_FirmwareFormat,
                    _adapter.FirmwareVersion);
        }

        // The source strings and results were built under the lock, and the Model is updated after
        // it is released.
        Model[DiagnosticCheckId.AnalogPaddles].Source = analogSource;
        Model[DiagnosticCheckId.PaddleNeutralAndTravel].Source = paddlesSource;
        Model[DiagnosticCheckId.LearnedEndStops].Source = stopsSource;
        Model[DiagnosticCheckId.Firmware].Source = firmwareSource;
        Model.Apply(results, _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Called under _gate on the first Open. It discards every sample from an earlier session so a
    /// reopened view starts fresh. The USB, I2C and LED baselines are captured now, while the
    /// health baseline waits for the first snapshot that arrives through a property change.
    /// </summary>
    private void Start()
    {
        _origin = _timeProvider.GetTimestamp();
        _layout = null;
        _paddles = new StillnessTracker(SeriesLength);
        _clutch = new StillnessTracker(SeriesLength);
        _encoders = new EncoderBounceTracker([], DiagnosticThresholds.EncoderReversalWindow, SeriesLength);
        // Runs after the encoder tracker is reset so a known layout replaces the empty tracker at
        // once.
        ResolveLayout();
        _agreement = new ButtonAgreementTracker();
        _hasHallData = false;
        // Without input diagnostics the recovery baseline stays null until OnIoHealth sets it.
        _recoveriesAtOpen = _adapter.IoHealth is { HasInputDiagnostics: true } report
            ? report.RecoveryCount
            : null;
        _usbAtOpen = _adapter.LastUsbDiagnostics;
        _i2cAtOpen = _adapter.LastI2cDiagnostics;
        _ledPrevious = _adapter.LastLedDiagnostics;
        _healthAtOpen = null;
        _ledAtLossPoll = null;
        _healthAtLossPoll = null;
        _screenDroppedPrevious = null;
        _ledLossPolls.Clear();
        _screenLossPolls.Clear();
        _usbLatency.Clear();
        _ledFrameRate.Clear();
        _screenWriteTimes.Clear();
        _failedWritesAtMinute.Clear();
        _lastFailureMinute = -1;

        // Subscriptions are made last, after all state has been reset, and Close removes them.
        _adapter.PropertyChanged += OnAdapterPropertyChanged;
        _joystick = _adapter.Joystick;
        if (_joystick is not null)
        {
            _joystick.ButtonStateChanged += OnJoystickButtonStateChanged;
        }
        // Takes a poller from the shared pollers and starts it. Close disposes it.
        _ioHealthPoller = _ioHealthPollers.GetPoller(_adapter);
        _ioHealthPoller.Start();

        // The timers receive the session as state through static lambdas, so no closure is
        // captured.
        _evaluationTimer = _timeProvider.CreateTimer(
            static state => ((DeviceDiagnosticsSession)state!).Evaluate(),
            this, EvaluationInterval, EvaluationInterval);
        _counterTimer = _timeProvider.CreateTimer(
            static state => ((DeviceDiagnosticsSession)state!).OnCounterTimer(),
            this, CounterPollInterval, CounterPollInterval);
    }

    /// <summary>
    /// Resolves the control layout of the connected wheel once the wheel is known.
    /// </summary>
    private void ResolveLayout()
    {
        // Once a layout is set it is kept until Start clears it. An unknown wheel or wheel id
        // leaves it null, so the next call tries again.
        if (_layout is not null || _adapter.Wheel is not { } wheel)
        {
            return;
        }
        if (WheelControlLayout.ForWheel(wheel.Id) is not { } layout)
        {
            return;
        }
        _layout = layout;
        // Replacing the tracker discards any encoder presses recorded before the layout was known.
        _encoders = new EncoderBounceTracker(EncodersOf(layout), DiagnosticThresholds.EncoderReversalWindow, SeriesLength);
    }

    private void Close()
    {
        lock (_gate)
        {
            // Only the last lease's Close tears the session down. Earlier closes only decrement
            // the count.
            if (--_viewCount != 0)
            {
                return;
            }
            _adapter.PropertyChanged -= OnAdapterPropertyChanged;
            if (_joystick is not null)
            {
                _joystick.ButtonStateChanged -= OnJoystickButtonStateChanged;
                _joystick = null;
            }
            _evaluationTimer?.Dispose();
            _evaluationTimer = null;
            _counterTimer?.Dispose();
            _counterTimer = null;
            _ioHealthPoller?.Dispose();
            _ioHealthPoller = null;
        }

        // Runs outside the lock, matching Open, and sends the disarm and stop commands without
        // awaiting them.
        Model.IsLive = false;
        _adapter.DisarmRawInputCaptureAsync().FireAndForget(_logger, nameof(SimOsUsbDeviceAdapter.DisarmRawInputCaptureAsync));
        _adapter.StopHealthReportStreamAsync().FireAndForget(_logger, nameof(SimOsUsbDeviceAdapter.StopHealthReportStreamAsync));
    }

    /// <summary>
    /// Asks the wheel for its clutch mode when none has been reported.
    /// </summary>
    private void RequestClutchModeIfUnreported()
    {
        // A reported mode skips the device request. Otherwise a refresh is started and not
        // awaited.
        if (_adapter.CurrentClutchMode is not null)
        {
            return;
        }
        _adapter.RefreshEffectiveClutchStateAsync().FireAndForget(_logger, nameof(SimOsUsbDeviceAdapter.RefreshEffectiveClutchStateAsync));
    }

    private void OnCounterTimer()
    {
        PollCountersAsync().FireAndForget(_logger, nameof(PollCountersAsync));
    }

    private async Task PollCountersAsync()
    {
        // When a round is still running, for example a slow device reply that outlasts the 2 s
        // interval, this call does nothing.
        if (Interlocked.Exchange(ref _counterPollRunning, 1) == 1)
        {
            return; // The previous round has not finished yet.
        }
        try
        {
            // Only the VNext protocol is queried for the five diagnostics, one after another. LED
            // loss and screen stats are sampled for every protocol.
            if (_adapter.UsesVNextProtocol)
            {
                await _adapter.GetDiagnosticUsbAsync().ConfigureAwait(false);
                await _adapter.GetDiagnosticLedAsync().ConfigureAwait(false);
                await _adapter.GetDiagnosticI2cAsync().ConfigureAwait(false);
                await _adapter.GetDiagnosticWatchdogAsync().ConfigureAwait(false);
                await _adapter.GetDiagnosticCrashAsync().ConfigureAwait(false);
            }
            SampleLedLoss();
            SampleScreen();
        }
        finally
        {
            // The flag is cleared in finally, so a failed round does not block later polls.
            Volatile.Write(ref _counterPollRunning, 0);
        }
    }

    private void OnAdapterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        lock (_gate)
        {
            // Events that arrive after the last lease closed are ignored.
            if (_viewCount == 0)
            {
                return;
            }
            var now = Now;
            switch (e.PropertyName)
            {
                case nameof(SimOsUsbDeviceAdapter.IoHealth):
                    OnIoHealth(_adapter.IoHealth);
                    break;
                case nameof(SimOsUsbDeviceAdapter.LastRawInputFrame):
                    OnRawInputFrame(_adapter.LastRawInputFrame, now);
                    break;
                case nameof(SimOsUsbDeviceAdapter.LastHealthSnapshot):
                    // The first health snapshot of the session becomes the baseline for later
                    // comparisons.
                    _healthAtOpen ??= _adapter.LastHealthSnapshot;
                    break;
                case nameof(SimOsUsbDeviceAdapter.LastUsbDiagnostics)
                    when _adapter.LastUsbDiagnostics is { } usb:
                    _usbAtOpen ??= usb;
                    // Records the maximum latency as a sample that is never flagged here.
                    Append(_usbLatency, new DiagnosticSample(usb.MaxLatencyMicroseconds, false));
                    break;
                case nameof(SimOsUsbDeviceAdapter.LastLedDiagnostics)
                    when _adapter.LastLedDiagnostics is { } led:
                    {
                        if (_ledPrevious is { } previous)
                        {
                            // Records the frame delta since the previous report. For example,
                            // previous 1000 and current 1250 give 250. If the counter went
                            // backwards, for example to 50, the sample is 0.
                            Append(_ledFrameRate, new DiagnosticSample(
                                led.Frames >= previous.Frames ? (uint)(led.Frames - previous.Frames) : 0, false));
                        }
                        _ledPrevious = led;
                        break;
                    }
                case nameof(SimOsUsbDeviceAdapter.LastI2cDiagnostics):
                    // The first I2C report becomes the baseline when none existed at open.
                    _i2cAtOpen ??= _adapter.LastI2cDiagnostics;
                    break;
                case nameof(SimOsUsbDeviceAdapter.UltralinkStatus):
                    _ultraLinkChangedAt = _timeProvider.GetUtcNow();
                    break;
            }
        }
    }

    private void OnIoHealth(IoHealthReport? report)
    {
        // Reports without input diagnostics are ignored entirely, including for the hall data
        // flag.
        if (report is null || !report.HasInputDiagnostics)
        {
            return;
        }
        _hasHallData = true;
        _recoveriesAtOpen ??= report.RecoveryCount;
        foreach (var paddle in _layout?.AnalogButtons ?? [])
        {
            // A paddle whose channel is missing from the report is skipped.
            if (paddle.AdcChannel >= report.AdcChannels.Count)
            {
                continue;
            }
            // Scales the raw ADC value down by the report's shift. For example, 4095 with a shift
            // of 4 gives 255.
            _paddles.ObserveValue(paddle.Button, report.AdcChannels[paddle.AdcChannel] >> report.AdcScaleShift);
        }
    }

    private void OnRawInputFrame(RawInputFrame? frame, TimeSpan now)
    {
        if (frame is null)
        {
            return;
        }
        _agreement.OnWheelFrame(frame.LogicalButtons, now);
        foreach (var paddle in _layout?.AnalogButtons ?? [])
        {
            // Button numbers are 1-based and packed eight per byte. Button 10 maps to byte 1, bit
            // 1.
            var index = (paddle.Button - 1) / 8;
            // A frame too short to contain the paddle's byte counts the paddle as released.
            var pressed = index < frame.LogicalButtons.Count
                && (frame.LogicalButtons[index] & (1 << ((paddle.Button - 1) % 8))) != 0;
            _paddles.ObserveActive(paddle.Button, pressed, now);
        }
    }

    private Task OnJoystickButtonStateChanged(JoystickOffset offset, int value)
    {
        // Converts the offset into a 1-based button number, so Buttons0 becomes button 1. Numbers
        // outside 1 to 128 are ignored.
        var button = (int)offset - (int)JoystickOffset.Buttons0 + 1;
        if (button is < 1 or > PressedBit)
        {
            return Task.CompletedTask;
        }
        var pressed = (value & PressedBit) != 0;
        lock (_gate)
        {
            if (_viewCount == 0)
            {
                return Task.CompletedTask;
            }
            var now = Now;
            _agreement.OnWindowsButton(button, pressed, now);
            if (pressed)
            {
                // Only presses reach the encoder bounce tracker. Releases are not counted.
                _encoders.OnPressed(button, now);
            }
            // Windows events drive paddle activity only until wheel frames arrive. After that
            // OnRawInputFrame feeds the paddles, so they are not observed twice.
            if (!_agreement.HasWheelFrame && _layout?.AnalogButtons.Any(paddle => paddle.Button == button) == true)
            {
                _paddles.ObserveActive(button, pressed, now);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Counts a clutch paddle as active above 5 % and records its position.
    /// </summary>
    private void SampleClutch(TimeSpan now)
    {
        // Does nothing once the session is closed or when there is no joystick.
        if (_viewCount == 0 || _joystick is not { } joystick)
        {
            return;
        }
        void Observe(int key, int percent)
        {
            // 5 percent counts as inactive and 6 percent counts as active.
            _clutch.ObserveActive(key, percent > 5, now);
            _clutch.ObserveValue(key, percent);
        }
        Observe(ClutchLeftKey, joystick.Clutch1Percent);
        Observe(ClutchRightKey, joystick.Clutch2Percent);
    }

    private void SampleFailedWrites(TimeSpan now)
    {
        // Records at most one reading per whole minute since the session origin. Because Evaluate
        // runs every 250 ms, a reading lands soon after each minute boundary.
        var minute = (int)now.TotalMinutes;
        if (minute == _lastFailureMinute)
        {
            return;
        }
        _lastFailureMinute = minute;
        _failedWritesAtMinute.Add(_adapter.FailedWriteCount);
        // Trims the oldest readings so at most 31 remain.
        while (_failedWritesAtMinute.Count > FailureSeriesMinutes + 1)
        {
            _failedWritesAtMinute.RemoveAt(0);
        }
    }

    /// <summary>
    /// Builds differences of consecutive readings, flagged when positive, then adds the current
    /// partial minute. Readings [3, 3, 7] with a current count of 8 give samples 0, 4 and 1, with
    /// the last two flagged.
    /// </summary>
    private List<DiagnosticSample> FailuresPerMinute()
    {
        var samples = new List<DiagnosticSample>();
        for (var index = 1; index < _failedWritesAtMinute.Count; index++)
        {
            var lost = _failedWritesAtMinute[index] - _failedWritesAtMinute[index - 1];
            samples.Add(new DiagnosticSample(lost, lost > 0));
        }
        if (_failedWritesAtMinute.Count > 0)
        {
            var latest = _adapter.FailedWriteCount - _failedWritesAtMinute[^1];
            samples.Add(new DiagnosticSample(latest, latest > 0));
        }
        return samples;
    }

    private void SampleScreen()
    {
        // Reads the stats outside the lock. Without a display bundle nothing is recorded and the
        // previous count is kept.
        var stats = _adapter.DisplayBundle?.FrameProducer.Stats;
        if (stats is null)
        {
            return;
        }
        lock (_gate)
        {
            // The first poll only sets the baseline. Later polls record whether the dropped-frame
            // total grew since the previous poll.
            if (_screenDroppedPrevious is { } previous)
            {
                _screenLossPolls.Record(stats.FramesDropped > previous);
            }
            _screenDroppedPrevious = stats.FramesDropped;
            // An average write time above 16 ms is flagged.
            Append(_screenWriteTimes, new DiagnosticSample(stats.AverageWriteTimeMs, stats.AverageWriteTimeMs > 16.0));
        }
    }

    private ScreenState ReadScreen()
    {
        // Called from Evaluate while _gate is held, so the queues are read consistently.
        var bundle = _adapter.DisplayBundle;
        var stats = bundle?.FrameProducer.Stats;
        return new ScreenState(
            SimOs.Core.Devices.Core.DashboardDisplaySupport.HasDashboardDisplay(_adapter),
            _adapter.IsDisplayEnabled,
            bundle is not null,
            bundle?.DisplayProcess.IsParked == true,
            _displayUnavailableReason(_adapter),
            stats?.FramesDropped,
            stats?.AverageWriteTimeMs,
            _screenWriteTimes.ToArray(),
            _screenLossPolls.Polls);
    }

    /// <summary>
    /// Lists the buttons a wheel's encoders and funky switches report as.
    /// </summary>
    private static IEnumerable<EncoderButtons> EncodersOf(WheelControlLayout layout)
    {
        if (layout is null)
        {
            yield break;
        }
        foreach (var push in layout.PushEncoders)
        {
            yield return new EncoderButtons(push + 1, push + 2, push + 3, push + 4);
        }
        foreach (var thumb in layout.ThumbEncoders)
        {
            yield return new EncoderButtons(thumb, thumb + 1, 0, 0);
        }
        foreach (var funky in layout.FunkySwitches)
        {
            yield return new EncoderButtons(funky.RotateButton, funky.RotateButton + 1, 0, 0);
        }
    }

    /// <summary>
    /// Records whether LED frames were lost since the previous poll. The counters are
    /// totals since boot, so each poll is compared with the last one.
    /// </summary>
    private void SampleLedLoss()
    {
        lock (_gate)
        {
            var led = _adapter.LastLedDiagnostics;
            var health = _adapter.LastHealthSnapshot;
            // The first poll only stores the baseline. Each later poll records whether any LED
            // frames were lost since the previous one.
            if (_ledAtLossPoll is not null || _healthAtLossPoll is not null)
            {
                _ledLossPolls.Record(FrameLossHistory.LedLossBetween(led, _ledAtLossPoll, health, _healthAtLossPoll) > 0);
            }
            _ledAtLossPoll = led;
            _healthAtLossPoll = health;
        }
    }

    /// <summary>
    /// Keeps the newest samples only. Adding the 41st sample drops the oldest.
    /// </summary>
    private static void Append(Queue<DiagnosticSample> series, DiagnosticSample sample)
    {
        series.Enqueue(sample);
        while (series.Count > SeriesLength)
        {
            series.Dequeue();
        }
    }

    private sealed class Lease(DeviceDiagnosticsSession owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The Interlocked exchange makes repeated or concurrent Dispose calls close the
            // session only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Close();
            }
        }
    }
}
