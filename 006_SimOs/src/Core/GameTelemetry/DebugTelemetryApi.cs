/*
 * A debug telemetry source whose values are all settable observable properties, so a debug window
 * or a test can drive them by hand. BuildTelemetryData copies the current values into a new
 * TelemetryData on each call. InitializeAsync shows the debug window on the UI thread.
 * StartListing starts a background loop that pushes such a snapshot into the shared telemetry
 * queue about every 16 ms, until StopListing or Dispose cancels it. The preset methods overwrite
 * the driving inputs in one go, and Dispose stops the loop, emits one final IsNull frame and
 * closes the window if InitializeAsync opened it.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.ViewModels;
using SimOs.Views.Windows;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Debug telemetry API that allows manual setting of all telemetry values for testing purposes.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryApi), Key = "Debug")]
public sealed partial class DebugTelemetryApi : TelemetryApiBase
{
    /// <summary>
    /// Assigned once in the constructor, which rejects null, so later methods use it without
    /// checks.
    /// </summary>
    private readonly ILoggerAdapter<DebugTelemetryApi> _logger;
    /// <summary>
    /// Created together with _emitTask in StartListing and cleared together with it in
    /// StopEmitTask; a non-null value means an emit loop was started and not yet stopped.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The running emit loop; StopEmitTask waits on it briefly before disposing the token source.
    /// </summary>
    private Task? _emitTask;
    /// <summary>
    /// Set only after InitializeAsync has shown the window, so Dispose closes the window only when
    /// this instance opened it; Dispose clears it first, so a second Dispose does not try to close
    /// it again.
    /// </summary>
    private bool _ownsDebugWindow = false;
    /// <summary>
    /// Base for ElapsedTime in every snapshot; starts at construction and moves only through
    /// ResetElapsedTime.
    /// </summary>
    private DateTime _startTime = DateTime.UtcNow;

    // Settable telemetry properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _speed = 0f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _rpm = 0f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private int _gear = 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _throttlePercentage = 0f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _brakePercentage = 0f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _clutchPercentage = 0f;

    /// <summary>
    /// Fields without NotifyPropertyChangedFor, like this one, still raise their own change
    /// notification but not one for CurrentTelemetryData, so a binding on CurrentTelemetryData does
    /// not refresh when only such fields change. The emitted frames still carry the new value.
    /// </summary>
    [ObservableProperty]
    private float _maxRpm = 8000f;

    [ObservableProperty]
    private string _speedUnit = "km/h";

    /// <summary>
    /// Starts true, so frames emitted before a preset runs or IsNull is cleared are marked as null
    /// data.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _isNull = true;

    // Car and session data
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private string _simId = "Debug";

    [ObservableProperty]
    private string _carPath = string.Empty;

    [ObservableProperty]
    private string _carName = "Debug Car";

    [ObservableProperty]
    private int _position = 1;

    [ObservableProperty]
    private int _totalCars = 20;

    [ObservableProperty]
    private int _currentLap = 1;

    [ObservableProperty]
    private int _totalLaps = 10;

    [ObservableProperty]
    private float _sessionTimeRemaining = 3600f;

    [ObservableProperty]
    private float _deltaToBest = 0f;

    // Fuel and setup data
    [ObservableProperty]
    private float _fuelLevel = 50f;

    [ObservableProperty]
    private float _fuelPerLap = 2.5f;

    [ObservableProperty]
    private float _fuelLapsRemaining = 20f;

    [ObservableProperty]
    private float _brakeBias = 0.55f;

    [ObservableProperty]
    private int _tractionControlLevel = 3;

    [ObservableProperty]
    private int _tractionControlLevel2 = 0;

    [ObservableProperty]
    private int _tractionControlLevel3 = 0;

    [ObservableProperty]
    private int _absLevel = 2;

    [ObservableProperty]
    private int _engineMap = 1;

    // Environmental
    [ObservableProperty]
    private float _trackTemp = 28f;

    [ObservableProperty]
    private float _airTemp = 22f;

    [ObservableProperty]
    private float _waterTemp = 85f;

    [ObservableProperty]
    private float _oilTemp = 95f;

    [ObservableProperty]
    private float _humidity = 0.5f;

    [ObservableProperty]
    private float _windSpeed = 3f;

    [ObservableProperty]
    private float _windDirection = 180f;

    [ObservableProperty]
    private float _rainIntensity = 0f;

    [ObservableProperty]
    private float _trackGripLevel = 0.95f;

    [ObservableProperty]
    private float _timeOfDay = 50400f;

    // Timing
    [ObservableProperty]
    private float _bestLapTimeSeconds = 92.5f;

    [ObservableProperty]
    private float _lastLapTimeSeconds = 93.2f;

    // Race control flags
    [ObservableProperty]
    private bool _flagYellow = false;

    [ObservableProperty]
    private bool _flagBlue = false;

    [ObservableProperty]
    private bool _flagWhite = false;

    [ObservableProperty]
    private bool _flagBlack = false;

    [ObservableProperty]
    private bool _flagDebris = false;

    [ObservableProperty]
    private bool _flagRed = false;

    [ObservableProperty]
    private bool _flagOrange = false;

    [ObservableProperty]
    private bool _flagCheckered = false;

    // Pit and repair
    [ObservableProperty]
    private bool _pitLimiterActive = false;

    [ObservableProperty]
    private bool _inPitLane = false;

    [ObservableProperty]
    private bool _inPitBox = false;

    [ObservableProperty]
    private bool _isRepairing = false;

    [ObservableProperty]
    private float _requiredRepairTimeRemaining = 0f;

    [ObservableProperty]
    private float _optionalRepairTimeRemaining = 0f;

    [ObservableProperty]
    private bool _isBeingTowed = false;

    [ObservableProperty]
    private bool _lowFuelWarning = false;

    // Gap and position
    [ObservableProperty]
    private float _gapAhead = 0f;

    [ObservableProperty]
    private float _gapBehind = 0f;

    [ObservableProperty]
    private int _incidentCount = 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private int _carLeftRight = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _spotterCarLeft = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _spotterCarRight = false;

    // Session info
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private int _sessionState = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private int _sessionLapsRemaining = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _isOnTrack = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _isInGarage = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _ignitionOn = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _manifoldPressure = 101.3f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _voltage = 14.2f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private float _fuelToAdd = 0f;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private bool _inPitWindow = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTelemetryData))]
    private int _pitStopsNeeded = 0;

    [ObservableProperty]
    private float _lateralAccel = 0f;

    [ObservableProperty]
    private float _longitudinalAccel = 0f;

    [ObservableProperty]
    private float _verticalAccel = 1f;

    [ObservableProperty]
    private float _yawRate = 0f;

    [ObservableProperty]
    private float _rollRate = 0f;

    [ObservableProperty]
    private float _pitchRate = 0f;

    [ObservableProperty]
    private float _rollAngle = 0f;

    [ObservableProperty]
    private float _pitchAngle = 0f;

    [ObservableProperty]
    private float _collisionForce = 0f;

    [ObservableProperty]
    private bool _isWheelLocked = false;

    [ObservableProperty]
    private bool _isWheelSpinning = false;

    [ObservableProperty]
    private float _suspensionTravelFrontLeft = 50f;

    [ObservableProperty]
    private float _suspensionTravelFrontRight = 50f;

    [ObservableProperty]
    private float _suspensionTravelRearLeft = 55f;

    [ObservableProperty]
    private float _suspensionTravelRearRight = 55f;

    [ObservableProperty]
    private float _brakePressureFrontLeft = 0f;

    [ObservableProperty]
    private float _brakePressureFrontRight = 0f;

    [ObservableProperty]
    private float _brakePressureRearLeft = 0f;

    [ObservableProperty]
    private float _brakePressureRearRight = 0f;

    [ObservableProperty]
    private float _tireSlipAngleFrontLeft = 0f;

    [ObservableProperty]
    private float _tireSlipAngleFrontRight = 0f;

    [ObservableProperty]
    private float _tireSlipAngleRearLeft = 0f;

    [ObservableProperty]
    private float _tireSlipAngleRearRight = 0f;

    [ObservableProperty]
    private float _tirePressureFrontLeft = 26f;

    [ObservableProperty]
    private float _tirePressureFrontRight = 26f;

    [ObservableProperty]
    private float _tirePressureRearLeft = 24f;

    [ObservableProperty]
    private float _tirePressureRearRight = 24f;

    [ObservableProperty]
    private float _frontGrip = 95f;

    [ObservableProperty]
    private float _rearGrip = 92f;

    [ObservableProperty]
    private int _sectorCount = 3;

    [ObservableProperty]
    private int _currentSector = 1;

    [ObservableProperty]
    private int _stintLapCount = 0;

    /// <summary>
    /// Current telemetry data based on the settable properties.
    /// </summary>
    public TelemetryData? CurrentTelemetryData
    {
        // Builds a new object on every read rather than caching one, so each change notification
        // yields a fresh snapshot with the current elapsed time.
        get => BuildTelemetryData();
    }

    /// <summary>
    /// Copies fields one to one, except for a few derived values. The lap times, DeltaToBest and
    /// the two gaps are stored as float seconds and turned into TimeSpan; for example, the default
    /// 92.5 becomes 1 min 32.5 s. ElapsedTime is measured from _startTime. ElapsedTimeDelta is a
    /// fixed 16 ms that matches the loop delay rather than being measured. IsCleanLap is true only
    /// when the car is neither in the pit lane nor in the pit box. The return type is nullable, but
    /// this method always returns a new object.
    /// </summary>
    public TelemetryData? BuildTelemetryData()
    {
        // Read once so the snapshot uses a single clock reading.
        var elapsedTime = DateTime.UtcNow - _startTime;
        return new TelemetryData
        {
            SimId = this.SimId,
            IsNull = this.IsNull,
            Speed = this.Speed,
            Rpm = this.Rpm,
            MaxRpm = this.MaxRpm,
            Gear = this.Gear,
            ThrottlePercentage = this.ThrottlePercentage,
            BrakePercentage = this.BrakePercentage,
            ClutchPercentage = this.ClutchPercentage,
            SpeedUnitOfMeasurement = this.SpeedUnit,
            ElapsedTime = elapsedTime,
            ElapsedTimeDelta = TimeSpan.FromMilliseconds(16),
            CarPath = this.CarPath,
            CarName = this.CarName,
            Position = this.Position,
            TotalCars = this.TotalCars,
            CurrentLap = this.CurrentLap,
            TotalLaps = this.TotalLaps,
            SessionTimeRemaining = this.SessionTimeRemaining,
            DeltaToBest = TimeSpan.FromSeconds(this.DeltaToBest),
            BestLapTime = TimeSpan.FromSeconds(this.BestLapTimeSeconds),
            LastLapTime = TimeSpan.FromSeconds(this.LastLapTimeSeconds),
            FuelLevel = this.FuelLevel,
            FuelPerLap = this.FuelPerLap,
            FuelLapsRemaining = this.FuelLapsRemaining,
            BrakeBias = this.BrakeBias,
            TractionControlLevel = this.TractionControlLevel,
            TractionControlLevel2 = this.TractionControlLevel2,
            TractionControlLevel3 = this.TractionControlLevel3,
            AbsLevel = this.AbsLevel,
            EngineMap = this.EngineMap,
            TrackTemp = this.TrackTemp,
            AirTemp = this.AirTemp,
            WaterTemp = this.WaterTemp,
            OilTemp = this.OilTemp,
            Humidity = this.Humidity,
            WindSpeed = this.WindSpeed,
            WindDirection = this.WindDirection,
            RainIntensity = this.RainIntensity,
            TrackGripLevel = this.TrackGripLevel,
            TimeOfDay = this.TimeOfDay,
            FlagYellow = this.FlagYellow,
            FlagBlue = this.FlagBlue,
            FlagWhite = this.FlagWhite,
            FlagBlack = this.FlagBlack,
            FlagDebris = this.FlagDebris,
            FlagRed = this.FlagRed,
            FlagOrange = this.FlagOrange,
            FlagCheckered = this.FlagCheckered,
            IsCleanLap = !this.InPitLane && !this.InPitBox,
            PitLimiterActive = this.PitLimiterActive,
            InPitLane = this.InPitLane,
            InPitBox = this.InPitBox,
            IsRepairing = this.IsRepairing,
            RequiredRepairTimeRemaining = this.RequiredRepairTimeRemaining,
            OptionalRepairTimeRemaining = this.OptionalRepairTimeRemaining,
            IsBeingTowed = this.IsBeingTowed,
            LowFuelWarning = this.LowFuelWarning,
            GapAhead = TimeSpan.FromSeconds(this.GapAhead),
            GapBehind = TimeSpan.FromSeconds(this.GapBehind),
            IncidentCount = this.IncidentCount,
            CarLeftRight = this.CarLeftRight,
            SpotterCarLeft = this.SpotterCarLeft,
            SpotterCarRight = this.SpotterCarRight,
            SessionState = this.SessionState,
            SessionLapsRemaining = this.SessionLapsRemaining,
            IsOnTrack = this.IsOnTrack,
            IsInGarage = this.IsInGarage,
            IgnitionOn = this.IgnitionOn,
            ManifoldPressure = this.ManifoldPressure,
            Voltage = this.Voltage,
            FuelToAdd = this.FuelToAdd,
            InPitWindow = this.InPitWindow,
            PitStopsNeeded = this.PitStopsNeeded,
            LateralAccel = this.LateralAccel,
            LongitudinalAccel = this.LongitudinalAccel,
            VerticalAccel = this.VerticalAccel,
            YawRate = this.YawRate,
            RollRate = this.RollRate,
            PitchRate = this.PitchRate,
            RollAngle = this.RollAngle,
            PitchAngle = this.PitchAngle,
            CollisionForce = this.CollisionForce,
            IsWheelLocked = this.IsWheelLocked,
            IsWheelSpinning = this.IsWheelSpinning,
            SuspensionTravelFrontLeft = this.SuspensionTravelFrontLeft,
            SuspensionTravelFrontRight = this.SuspensionTravelFrontRight,
            SuspensionTravelRearLeft = this.SuspensionTravelRearLeft,
            SuspensionTravelRearRight = this.SuspensionTravelRearRight,
            BrakePressureFrontLeft = this.BrakePressureFrontLeft,
            BrakePressureFrontRight = this.BrakePressureFrontRight,
            BrakePressureRearLeft = this.BrakePressureRearLeft,
            BrakePressureRearRight = this.BrakePressureRearRight,
            TireSlipAngleFrontLeft = this.TireSlipAngleFrontLeft,
            TireSlipAngleFrontRight = this.TireSlipAngleFrontRight,
            TireSlipAngleRearLeft = this.TireSlipAngleRearLeft,
            TireSlipAngleRearRight = this.TireSlipAngleRearRight,
            TirePressureFrontLeft = this.TirePressureFrontLeft,
            TirePressureFrontRight = this.TirePressureFrontRight,
            TirePressureRearLeft = this.TirePressureRearLeft,
            TirePressureRearRight = this.TirePressureRearRight,
            FrontGrip = this.FrontGrip,
            RearGrip = this.RearGrip,
            SectorCount = this.SectorCount,
            CurrentSector = this.CurrentSector,
            StintLapCount = this.StintLapCount
        };
    }

    /// <summary>
    /// Shared by the emit loop and Dispose. The null-forgiving operator only satisfies the nullable
    /// return type of BuildTelemetryData, which never returns null here.
    /// </summary>
    public void EmitCurrentFrame()
    {
        var data = BuildTelemetryData();
        TelemetryQueue.AddOrUpdate(data!);
    }

    /// <summary>
    /// Hands the queue to the base class, which exposes it as TelemetryQueue for EmitCurrentFrame.
    /// Id is set to the same text as the registration key.
    /// </summary>
    public DebugTelemetryApi(
        ILoggerAdapter<DebugTelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue)
        : base(telemetryQueue)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Id = "Debug";
    }

    public override Task InitializeAsync()
    {
        _logger.LogInformation("Debug Telemetry API initialized.");

        // WPF windows must be created on the UI thread, so the call is marshalled there. Invoke
        // blocks the calling thread until the window is shown. The factory resolves the window's
        // view model from the application's service provider.
        Application.Current.Dispatcher.Invoke(() =>
        {
            DebugTelemetryWindow.ShowInstance(() => App.GetService<DebugTelemetryViewModel>());
        });
        _ownsDebugWindow = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stopping any earlier loop first keeps repeated calls from leaving two loops writing to the
    /// queue. The method returns a completed task straight away while the loop keeps running on the
    /// thread pool.
    /// </summary>
    public override Task StartListing()
    {
        StopEmitTask();
        _logger.LogInformation("Debug Telemetry API started listening.");

        // Emit telemetry on a periodic basis (every 16ms for 60fps)
        _cts = new CancellationTokenSource();
        // Passing the token to Task.Run means the delegate never starts if cancellation comes
        // before the task is scheduled.
        _emitTask = Task.Run(async () =>
        {
            try
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    // Emits before waiting, so the first frame reaches the queue at once. The real
                    // interval is 16 ms plus emit time and timer granularity, so it is at best
                    // close to 60 frames per second.
                    EmitCurrentFrame();
                    // A cancelled Delay throws OperationCanceledException, which the catch below
                    // absorbs, so the task usually ends as completed rather than faulted.
                    await Task.Delay(16, _cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested - no action needed
            }
        }, _cts.Token);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Public counterpart of StartListing; has the same effect as the stop step that StartListing
    /// and Dispose perform.
    /// </summary>
    public void StopListing()
    {
        StopEmitTask();
    }

    /// <summary>
    /// Does nothing when no loop was started. Otherwise it cancels, waits at most one second, then
    /// disposes and clears both fields, so a later StartListing begins from a clean state.
    /// </summary>
    private void StopEmitTask()
    {
        if (_cts != null)
        {
            _cts.Cancel();
            if (_emitTask != null)
            {
                try
                {
                    // Wait with a timeout returns false if the loop has not finished within one
                    // second. The result is ignored and disposal goes ahead anyway. Wait throws
                    // AggregateException if the task ended cancelled or faulted, which is why that
                    // exception is caught.
                    _emitTask.Wait(TimeSpan.FromSeconds(1));
                }
                catch (AggregateException)
                {
                    // Task has already been disposed or task was canceled - safe to ignore
                }
            }
            _cts.Dispose();
            _cts = null;
            _emitTask = null;
        }
    }

    /// <summary>
    /// Returns a snapshot directly, wrapped in a completed task, without going through the queue.
    /// </summary>
    public override Task<TelemetryData?> ReadTelemetryDataAsync()
    {
        return Task.FromResult(BuildTelemetryData());
    }

    /// <summary>
    /// Manually set a complete telemetry state for testing different scenarios.
    /// </summary>
    public void SetHighSpeedPreset()
    {
        // Clearing IsNull first makes the next emitted frame carry the preset values instead of
        // being flagged as null.
        IsNull = false;
        Speed = 220f;
        Rpm = 6500f;
        Gear = 5;
        ThrottlePercentage = 0.95f;
        BrakePercentage = 0f;
        ClutchPercentage = 0f;
    }

    public void SetHeavyBrakingPreset()
    {
        IsNull = false;
        Speed = 180f;
        Rpm = 4500f;
        Gear = 4;
        ThrottlePercentage = 0f;
        BrakePercentage = 0.9f;
        ClutchPercentage = 0f;
    }

    public void SetRedlinePreset()
    {
        IsNull = false;
        Speed = 150f;
        // Follows the current MaxRpm rather than a fixed number, so with the default of 8000 it
        // sets Rpm to 8000.
        Rpm = MaxRpm;
        Gear = 3;
        ThrottlePercentage = 1.0f;
        BrakePercentage = 0f;
        ClutchPercentage = 0f;
    }

    public void SetIdlePreset()
    {
        IsNull = false;
        Speed = 0f;
        Rpm = 900f;
        Gear = 0;
        ThrottlePercentage = 0f;
        BrakePercentage = 0f;
        ClutchPercentage = 0f;
    }

    /// <summary>
    /// Clear telemetry and emit null data.
    /// </summary>
    public void ClearTelemetry()
    {
        // Only flips the flag and keeps every other value, so setting IsNull back to false
        // restores the earlier state. Consumers see the change on the next loop tick, or not at
        // all if no loop is running.
        IsNull = true;
    }

    /// <summary>
    /// Reset elapsed time counter.
    /// </summary>
    public void ResetElapsedTime()
    {
        // The next snapshot's ElapsedTime restarts near zero; ElapsedTimeDelta is unaffected.
        _startTime = DateTime.UtcNow;
    }

    /// <summary>
    /// The order matters. The loop is stopped first so that none of its frames can overwrite the
    /// final null frame, then the null frame is pushed so consumers see the source go empty. The
    /// window is closed last, through a blocking dispatcher call. The base Dispose runs whether or
    /// not disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopEmitTask();
            IsNull = true;
            EmitCurrentFrame();

            if (_ownsDebugWindow)
            {
                // Cleared before the dispatcher call, so the close is attempted only once per
                // instance.
                _ownsDebugWindow = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DebugTelemetryWindow.CloseInstance();
                });
            }

            _logger.LogInformation("Debug Telemetry API disposed.");
        }
        base.Dispose(disposing);
    }
}
