using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AssettoCorsaSharedMemory;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Ffb;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Shared base class for ACC-derived games that expose telemetry through Assetto Corsa Plus
/// Memory shared-memory pages (e.g. Assetto Corsa Competizione, Rennsport).
/// Encapsulates the shared-memory polling feed, sector tracking, session processing,
/// FFB production, and ACC-style field semantics that are common between titles built
/// on the Kunos shared-memory layout.
/// </summary>
public abstract class AccTelemetryApiBase : TelemetryApiBase
{
  // ── Fields ──────────────────────────────────────────────────────────────

  // ReSharper disable once InconsistentNaming
  private readonly IFfbFrameQueue? _ffbQueue;
  private readonly TelemetryProcessor _processor = new();
  private readonly ILoggerAdapter _logger;

  // ReSharper disable once InconsistentNaming
  private readonly SectorTimeCalculator _accSectorTracker = new();

  private AccSharedMemoryFeed? _feed;
  private uint _ffbSequenceNumber;
  private TimeSpan _elapsedTimeTotal = TimeSpan.Zero;
  private DateTime _lastElapsedTimeClock;
  private bool _wasAccActive;
  private TelemetryData? _lastLiveData;
  private TelemetryDrivingState _lastLiveDrivingState;
  private AC_STATUS _prevStatus;
  private static readonly TimeSpan SharedMemoryWaitLogInterval = TimeSpan.FromSeconds(10);
  private System.Threading.Timer? _sharedMemoryWaitTimer;
  private bool _hasLoggedSharedMemoryConnected;

  public abstract override string GetDisplayName();

  /// <summary>
  /// The mapping name prefix used to open the Assetto Corsa Plus Memory shared-memory pages.
  /// Each title that ships the Plus Memory SDK opens <c>&lt;SharedMemoryNamePrefix&gt;Local\acpmf_static</c>,
  /// <c>...\acpmf_physics</c>, and <c>...\acpmf_graphics</c>. The default value handles Assetto
  /// Corsa Competizione and is overridden by derived classes for other titles.
  /// </summary>
  internal string SharedMemoryNamePrefix { get; set; } = "Local\\acpmf_";

  // ── Constructor ─────────────────────────────────────────────────────────

  protected AccTelemetryApiBase(
    ILoggerAdapter logger,
    IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
    string gameKey,
    IFfbFrameQueue? ffbQueue = null)
    : base(telemetryQueue)
  {
    _logger = logger;
    _ffbQueue = ffbQueue;
    Id = gameKey;
  }

  // ── Virtual hooks for per-game customization ─────────────────────────────

  /// <summary>
  /// Indicates whether this game produces a populated extended graphics page
  /// (session time, lights, rain, fuel estimation, flags, etc.).
  /// ACC populates it; Rennsport currently leaves it zeroed.
  /// </summary>
  protected virtual bool HasExtendedGraphicsPage => false;

  /// <summary>
  /// True when <c>Physics.Abs</c> / <c>Physics.TC</c> are real "is the assist
  /// intervening" flags. This is the AC/ACC shared-memory semantic: those bytes are
  /// written by the game only when ABS / TC is actually engaging. Titles that only report
  /// the assist *level* in those fields (e.g. Rennsport, as of v0.86) must override this
  /// to <c>false</c> so the dashboard shows the configured level instead of false.
  /// </summary>
  protected virtual bool PhysicsAidsReportIntervention => false;

  // ── Initialization ───────────────────────────────────────────────────────

  public override Task InitializeAsync()
  {
    // Re-initialising drops the old feed and resets all per-session state, so a second
    // InitializeAsync starts as if the game had never been seen.
    _feed?.Dispose();
    _feed = null;

    _lastElapsedTimeClock = DateTime.UtcNow;
    _elapsedTimeTotal = TimeSpan.Zero;
    _processor.Reset();
    _wasAccActive = false;
    _lastLiveData = null;
    _lastLiveDrivingState = TelemetryDrivingState.Driving;
    _prevStatus = AC_STATUS.AC_OFF;
    _hasLoggedSharedMemoryConnected = false;

    // 3 sectors: 0–0.33, 0.33–0.66, 0.66–1.0 (normalised track position)
    _accSectorTracker.Initialize([0.33f, 0.66f, 1f]);

    _feed = new AccSharedMemoryFeed(
      SharedMemoryNamePrefix,
      GetDisplayName(),
      ProcessFrame,
      _logger);

    // The timer's first tick is 10 s after initialisation, so a game that connects quickly never
    // logs the waiting message.
    _sharedMemoryWaitTimer?.Dispose();
    _sharedMemoryWaitTimer = new System.Threading.Timer(
      LogIfStillWaitingForSharedMemory, null, SharedMemoryWaitLogInterval, SharedMemoryWaitLogInterval);

    return Task.CompletedTask;
  }

  public override Task StartListing()
  {
    _feed?.Start();
    return Task.CompletedTask;
  }

  public override Task<TelemetryData> ReadTelemetryDataAsync()
    => Task.FromResult(TelemetryData.NullData());

  // ── Core processing ──────────────────────────────────────────────────────

  /// <summary>
  /// Populates data from the Assetto Corsa Plus Memory Physics page.
  /// ACC-style fields are used throughout; override to adapt for other games.
  /// </summary>
  protected virtual void ProcessPhysicsData(Physics physics, TelemetryData data)
  {
    // ── Driving dynamics ──────────────────────────────────────────────────
    data.Speed = physics.SpeedKmh;
    // ACC's physics.SpeedKmh is always KM/H.
    data.SpeedUnitOfMeasurement = "kph";
    data.Rpm = physics.Rpms;
    // Example: an ACC gear of 0 becomes -1 for reverse, and 3 becomes 2 for second gear.
    data.Gear = physics.Gear - 1; // ACC uses 0=R,1=N,2=1st; wire uses -1=R,0=N,1=1st
    data.ThrottlePercentage = physics.Gas;
    data.BrakePercentage = physics.Brake;
    data.ClutchPercentage = physics.Clutch;
    data.SteeringAngle = physics.SteerAngle;
    data.FuelLevel = physics.Fuel;
    data.WaterTemp = physics.WaterTemp;
    data.AirTemp = physics.AirTemp;
    data.TrackTemp = physics.RoadTemp;

    // ── Temperatures ──────────────────────────────────────────────────────
    var tyreCoreTemp = physics.TyreCoreTemp;
    // The per-wheel arrays are read only when long enough; otherwise the record keeps the values
    // it already had.
    if (tyreCoreTemp is { Length: >= 4 })
    {
      data.TireTempFrontLeft = physics.TyreCoreTemp[0];
      data.TireTempFrontRight = physics.TyreCoreTemp[1];
      data.TireTempRearLeft = physics.TyreCoreTemp[2];
      data.TireTempRearRight = physics.TyreCoreTemp[3];
    }

    var brakeTemp = physics.BrakeTemp;
    if (brakeTemp is { Length: >= 4 })
    {
      data.BrakeTempFrontLeft = physics.BrakeTemp[0];
      data.BrakeTempFrontRight = physics.BrakeTemp[1];
      data.BrakeTempRearLeft = physics.BrakeTemp[2];
      data.BrakeTempRearRight = physics.BrakeTemp[3];
    }

    data.BrakeBias = physics.BrakeBias;

    // ── Accelerations ─────────────────────────────────────────────────────
    var accG = physics.AccG;
    if (accG is { Length: >= 3 })
    {
      data.LateralAccel = physics.AccG[0];
      data.VerticalAccel = physics.AccG[1];
      data.LongitudinalAccel = physics.AccG[2];
    }

    // Angular velocities: ACC gives radians/s; converted to degrees/s
    var localAngularVel = physics.LocalAngularVelocity;
    if (localAngularVel is { Length: >= 3 })
    {
      // Yaw is index 1, pitch index 0 and roll index 2 of the angular velocity array. Example: 1
      // rad/s gives about 57.3 deg/s.
      data.YawRate = physics.LocalAngularVelocity[1] * (180f / MathF.PI);
      data.PitchRate = physics.LocalAngularVelocity[0] * (180f / MathF.PI);
      data.RollRate = physics.LocalAngularVelocity[2] * (180f / MathF.PI);
    }

    data.RollAngle = physics.Roll * (180f / MathF.PI);
    data.PitchAngle = physics.Pitch * (180f / MathF.PI);

    // ── Suspension ────────────────────────────────────────────────────────
    var suspensionTravel = physics.SuspensionTravel;
    if (suspensionTravel is { Length: >= 4 })
    {
      // Convert metres → millimetres
      data.SuspensionTravelFrontLeft = physics.SuspensionTravel[0] * 1000f;
      data.SuspensionTravelFrontRight = physics.SuspensionTravel[1] * 1000f;
      data.SuspensionTravelRearLeft = physics.SuspensionTravel[2] * 1000f;
      data.SuspensionTravelRearRight = physics.SuspensionTravel[3] * 1000f;
    }

    // ── Brake pressure approximation ──────────────────────────────────────
    // ACC doesn't expose per-wheel brake pressure directly; approximate
    // using overall brake percent scaled to max brake pressure (100 bar).
    var scaledBrake = physics.Brake * 100f;
    data.BrakePressureFrontLeft = scaledBrake;
    data.BrakePressureFrontRight = scaledBrake;
    data.BrakePressureRearLeft = scaledBrake;
    data.BrakePressureRearRight = scaledBrake;

    // ── Tyre slip ─────────────────────────────────────────────────────────
    // WheelSlip (0–4 array): negative = locked, positive = spinning.
    // Use WheelSlip as a raw proxy for slip-angle-equivalent value.
    var wheelSlip = physics.WheelSlip;
    if (wheelSlip is { Length: >= 4 })
    {
      data.TireSlipAngleFrontLeft = physics.WheelSlip[0];
      data.TireSlipAngleFrontRight = physics.WheelSlip[1];
      data.TireSlipAngleRearLeft = physics.WheelSlip[2];
      data.TireSlipAngleRearRight = physics.WheelSlip[3];

      // A wheel counts as locked below -0.9 and spinning above 0.9; any one of the four wheels is
      // enough to set the flag.
      data.IsWheelLocked = physics.WheelSlip[0] < -0.9f || physics.WheelSlip[1] < -0.9f ||
                           physics.WheelSlip[2] < -0.9f || physics.WheelSlip[3] < -0.9f;
      data.IsWheelSpinning = physics.WheelSlip[0] > 0.9f || physics.WheelSlip[1] > 0.9f ||
                             physics.WheelSlip[2] > 0.9f || physics.WheelSlip[3] > 0.9f;
    }

    var wheelPressure = physics.WheelPressure;
    if (wheelPressure is { Length: >= 4 })
    {
      data.TirePressureFrontLeft = physics.WheelPressure[0];
      data.TirePressureFrontRight = physics.WheelPressure[1];
      data.TirePressureRearLeft = physics.WheelPressure[2];
      data.TirePressureRearRight = physics.WheelPressure[3];
    }

    // ── Engine / drivetrain ───────────────────────────────────────────────
    // Games that only report ABS / TC *levels* (rather than intervention state) shouldn't
    // hijack the "active" semantic. PhysicsAidsReportIntervention gates the routing.
    if (PhysicsAidsReportIntervention)
    {
      data.AbsActive = physics.Abs > 0f;
      data.TractionControlActive = physics.TC > 0f;
    }
    else
    {
      data.AbsEnabled = physics.Abs > 0f;
      data.TractionControlEnabled = physics.TC > 0f;
    }

    // Ignition is reported as on whenever the engine runs, even if the ignition byte is zero.
    data.IgnitionOn = physics.IgnitionOn != 0 || physics.IsEngineRunning != 0;
    data.EngineRunning = physics.IsEngineRunning != 0;
    data.StarterEngaged = physics.StarterEngineOn != 0;
    data.PitLimiterActive = physics.PitLimiterOn != 0;
  }

  /// <summary>
  /// Populates data from the Assetto Corsa Plus Memory Graphics page.
  /// </summary>
  protected virtual void ProcessGraphicsData(Graphics graphics, TelemetryData data)
  {
    // ── Lap / position ────────────────────────────────────────────────────
    // ACC Position is 1-based.
    data.Position = graphics.Position;
    // CompletedLaps=0 means the player is on lap 1; +1 to match the 1-based wire convention.
    data.CurrentLap = graphics.CompletedLaps + 1;
    // 0 for endurance; dashboard reads 0 = endurance (no target lap count).
    data.TotalLaps = graphics.NumberOfLaps;
    data.LapDistancePercent = graphics.NormalizedCarPosition;
    // Lap times: >0 means we have a valid ms value.
    if (graphics.ICurrentTime > 0)
    {
      data.CurrentLapTime = TimeSpan.FromMilliseconds(graphics.ICurrentTime);
    }
    if (graphics.ILastTime > 0)
    {
      data.LastLapTime = TimeSpan.FromMilliseconds(graphics.ILastTime);
    }
    if (graphics.IBestTime > 0)
    {
      data.BestLapTime = TimeSpan.FromMilliseconds(graphics.IBestTime);
    }

    // ── Tire compound ─────────────────────────────────────────────────────
    data.TireCompound = graphics.TyreCompound;

    // ── Sector: ACC 0-based → 1-based ─────────────────────────────────────
    data.CurrentSector = graphics.CurrentSectorIndex + 1;
    // The sector count is fixed at three, matching the three boundaries set in InitializeAsync.
    data.SectorCount = 3;

    // ── Pit state ─────────────────────────────────────────────────────────
    // IsInPit is in the core page — already on nearly all titles.
    data.InPitBox = graphics.IsInPit != 0;

    // ── Extended graphics page — populated only on games that fill it ─────
    if (HasExtendedGraphicsPage)
    {
      ProcessExtendedGraphicsData(graphics, data);

      // Graphics ABS/TC byte is the assist *level* (1 – N). When Physics reports
      // intervention state, the levels here drive the "enabled" booleans; otherwise
      // the booleans are routed by ProcessPhysicsData.
      if (PhysicsAidsReportIntervention)
      {
        data.AbsEnabled = graphics.ABS > 0;
        data.TractionControlEnabled = graphics.TC > 0;
      }
    }
  }

  /// <summary>ACC-style extended page: flags, session time, fuel estimation, lights, rain.</summary>
  private static void ProcessExtendedGraphicsData(Graphics graphics, TelemetryData data)
  {
    data.TotalCars = graphics.ActiveCars;
    if (graphics.IEstimatedLapTime > 0)
    {
      data.EstimatedLapTime = TimeSpan.FromMilliseconds(graphics.IEstimatedLapTime);
    }

    // A delta of exactly zero is skipped, so the record keeps its previous delta rather than
    // showing zero.
    if (graphics.IDeltaLapTime != 0)
    {
      data.DeltaToBest = TimeSpan.FromMilliseconds(graphics.IDeltaLapTime);
    }
    // Fuel estimation: ACC stores these as floats directly.
    data.FuelPerLap = graphics.FuelXLap;
    data.FuelLapsRemaining = graphics.FuelEstimatedLaps;

    // Track flags
    data.FlagGreen = graphics.Flag is AC_FLAG_TYPE.AC_GREEN_FLAG
                     || graphics.GlobalGreen != 0;
    data.FlagYellow = graphics.Flag is AC_FLAG_TYPE.AC_YELLOW_FLAG
                      || graphics.GlobalYellow != 0;
    data.FlagBlue = graphics.Flag is AC_FLAG_TYPE.AC_BLUE_FLAG;
    data.FlagWhite = graphics.Flag is AC_FLAG_TYPE.AC_WHITE_FLAG;
    data.FlagCheckered = graphics.Flag is AC_FLAG_TYPE.AC_CHEQUERED_FLAG
                         || graphics.GlobalChequered != 0;
    data.FlagBlack = graphics.Flag is AC_FLAG_TYPE.AC_BLACK_FLAG;
    data.FlagRed = graphics.GlobalRed != 0;
    data.FlagOrange = graphics.Flag is AC_FLAG_TYPE.AC_ORANGE_FLAG;

    // Global yellow sector bitmask → integer sector number
    if (graphics.GlobalYellow1 != 0)
    {
      data.YellowFlagSector = 1;
    }
    else if (graphics.GlobalYellow2 != 0)
    {
      data.YellowFlagSector = 2;
    }
    else if (graphics.GlobalYellow3 != 0)
    {
      data.YellowFlagSector = 3;
    }

    data.InPitLane = graphics.IsInPitLane != 0;
    data.PitStopRequired = graphics.MissingMandatoryPits > 0;

    // Driver assists (ACC encodes as float/level int)
    data.AbsLevel = graphics.ABS;
    data.TractionControlLevel = graphics.TC;
    data.EngineMap = graphics.EngineMap;

    // Environment
    data.RainIntensity = (int)graphics.RainIntensity;
    // Track grip status scaled by 5
    data.TrackGripLevel = (int)graphics.TrackGripStatus / 5f;
    data.TimeOfDay = graphics.Clock;
    data.WindSpeed = graphics.WindSpeed;
    data.WindDirection = graphics.WindDirection;
    data.HeadlightsOn = graphics.LightsStage > 0
                        || graphics.RainLights != 0;
  }

  /// <summary>
  /// Populates data from the Assetto Corsa Plus Memory StaticInfo page.
  /// </summary>
  protected virtual void ProcessStaticInfo(StaticInfo staticInfo, TelemetryData data)
  {
    data.FuelCapacity = staticInfo.MaxFuel;
    data.SimBuild = staticInfo.ACVersion;
    // Example: a max fuel of 120.4 and max power of 550.6 give "f120-p551".
    data.BopSpec = $"f{staticInfo.MaxFuel:0}-p{staticInfo.MaxPower:0}";

    // Max RPM is only written when the game reports a positive value.
    if (staticInfo.MaxRpm > 0)
    {
      data.MaxRpm = staticInfo.MaxRpm;
    }

    // CarModel is NOT safe to write unconditionally: a sim reinitialise can leave
    // CarModel empty, which would blank the car name. Only write on a non-empty value.
    if (!string.IsNullOrEmpty(staticInfo.CarModel))
    {
      data.CarName = staticInfo.CarModel;
      data.CarNameShort = staticInfo.CarModel;
      data.CarPath = staticInfo.CarModel;
    }
    // The track id is written unconditionally, even when empty.
    data.TrackId = staticInfo.Track;
  }

  /// <summary>
  /// Resolves the current Assetto Corsa / ACC status from a graphics frame.
  /// Subclasses may combine other signals from the physics page.
  /// </summary>
  protected virtual AC_STATUS ResolveStatus(Graphics graphics, Physics physics)
    => graphics.Status;

  /// <summary>
  /// VehicleIndex of the player's car in the competitor table. ACC's players are
  /// always at index 0, so the default returns 0. Titles whose vehicle table
  /// places the player's row elsewhere override this to return the title-specific
  /// index. Consumed by
  /// <see cref="SimOs.Core.GameTelemetry.Fuel.FuelStrategyCalculator"/> to tag
  /// the player's own fuel-per-lap snapshot.
  /// </summary>
  protected virtual int ResolvePlayerCarId(Graphics graphics) => 0;

  /// <summary>
  /// Hook for subclasses to populate competitor data from a game-specific shared-memory region.
  /// Called each tick after the core driver/session state is filled in. No-op by default.
  /// </summary>
  protected virtual void FillCompetitors(TelemetryData data, FuelStrategyCalculator fuelStrategy)
  {
    // Default: no competitor enrichment — subclasses opt in.
  }

  /// <summary>
  /// Hook called once when the game transitions from inactive to active.
  /// Subclasses snapshot per-session state here. No-op by default.
  /// </summary>
  protected virtual void OnGameActive()
  {
    // Default: no per-session state — subclasses opt in.
  }

  /// <summary>
  /// Hook called once when ACC transitions from active back to Off. Subclasses
  /// null out per-session caches so a fresh session re-reads from shared memory.
  /// </summary>
  protected virtual void OnGameClosed()
  {
    // Default: no per-session state — subclasses opt in.
  }

  /// <summary>
  /// Bounds check for targeted IEEE fields. Default accepts everything.
  /// Subclasses extend.
  /// </summary>
  protected virtual double? ValidateField(string fieldName, double rawValue)
  {
    return rawValue;
  }

  // ── Frame processing (called from the background memory-read task) ───────

  internal void ProcessFrame(Graphics graphics, Physics physics, StaticInfo staticInfo)
  {
    try
    {
      // The first frame proves the mapping exists, so the waiting timer is stopped here and the
      // connection is logged exactly once per initialisation.
      if (!_hasLoggedSharedMemoryConnected)
      {
        _hasLoggedSharedMemoryConnected = true;
        _sharedMemoryWaitTimer?.Dispose();
        _sharedMemoryWaitTimer = null;
        _logger.LogInformation($"{GetDisplayName()} shared memory connected.");
      }

      var status = ResolveStatus(graphics, physics);

      // _prevStatus starts as AC_OFF, so an AC_OFF first frame logs nothing, while any other first
      // status is logged once here.
      if (status != _prevStatus)
      {
        _prevStatus = status;
        _logger.LogInformation($"ACC status changed to {status}.");
      }

      switch (status)
      {
        case AC_STATUS.AC_OFF:
          HandleGameClosed();
          return;

        case AC_STATUS.AC_LIVE:
          EmitLiveFrame(graphics, physics, staticInfo);
          return;
      }

      // Statuses other than AC_OFF and AC_LIVE, such as replay or pause, fall through to a paused
      // frame.
      EmitPausedFrame(status);
    }
    catch (Exception ex)
    {
      // Any exception in a frame is logged and swallowed so one bad frame does not end the
      // shared-memory polling that calls this method.
      _logger.LogError($"Failed to process ACC telemetry: {ex.Message}");
    }
  }

  private void LogIfStillWaitingForSharedMemory(object? state)
  {
    // The timer keeps firing every 10 s until the first frame or the feed reports a connection;
    // after that each tick returns without logging.
    if (_hasLoggedSharedMemoryConnected || (_feed?.IsConnected ?? false))
    {
      return;
    }

    _logger.LogDebug($"{GetDisplayName()} shared memory not yet available; still waiting.");
  }

  // ── Live vs paused frame emit helpers ───────────────────────────────────

  private void MarkActive()
  {
    // Track whether the game was active so HandleGameClosed can decide whether to push a null payload.
    if (_wasAccActive)
    {
      return;
    }

    _wasAccActive = true;
    OnGameActive();
  }

  private void EmitLiveFrame(Graphics graphics, Physics physics, StaticInfo staticInfo)
  {
    MarkActive();

    var data = _processor.Rent();
    data.SimId = Id;
    data.IsNull = false;
    data.DrivingState = ResolveLiveDrivingState(physics);
    _lastLiveDrivingState = data.DrivingState;

    // Elapsed time is wall-clock time between live frames, so time spent paused or off is added to
    // the delta of the next live frame.
    var now = DateTime.UtcNow;
    var delta = now - _lastElapsedTimeClock;
    data.ElapsedTimeDelta = delta;
    // Example: live frames at 0 ms, 16 ms and, after a 5 s pause, 5016 ms give deltas of 16 ms and
    // 5000 ms and a total of 5016 ms.
    _elapsedTimeTotal += delta;
    data.ElapsedTime = _elapsedTimeTotal;
    _lastElapsedTimeClock = now;

    // ── Data population ───────────────────────────────────────────────────
    ProcessPhysicsData(physics, data);
    ProcessGraphicsData(graphics, data);
    ProcessStaticInfo(staticInfo, data);

    // The tracker is fed the game's sector index and last sector time; its arrays are then copied
    // into the record so the record never shares the tracker's buffers.
    _accSectorTracker.UpdateFromSectorIndex(graphics.CurrentSectorIndex, graphics.LastSectorTime);
    var currentSectorTimes = _accSectorTracker.CurrentSectorTimes;
    var bestSectorTimes = _accSectorTracker.BestSectorTimes;

    if (currentSectorTimes.Length > 0)
    {
      data.SectorTime1 = currentSectorTimes[0];
    }

    if (currentSectorTimes.Length > 1)
    {
      data.SectorTime2 = currentSectorTimes[1];
    }

    if (currentSectorTimes.Length > 2)
    {
      data.SectorTime3 = currentSectorTimes[2];
    }

    if (bestSectorTimes.Length > 0)
    {
      data.BestSectorTime1 = bestSectorTimes[0];
    }

    if (bestSectorTimes.Length > 1)
    {
      data.BestSectorTime2 = bestSectorTimes[1];
    }

    if (bestSectorTimes.Length > 2)
    {
      data.BestSectorTime3 = bestSectorTimes[2];
    }

    // The copies also stay valid after the tracker updates its arrays on later frames.
    data.SectorTimes = currentSectorTimes.ToArray();
    data.BestSectorTimes = bestSectorTimes.ToArray();

    // Session timing must run before Process below, because it gives the fuel calculator the
    // player's car id for the current lap's snapshot.
    FillSessionTiming(data, graphics);

    // Competitors are filled after the driver and session fields and before enrichment, so
    // subclass data goes through the same Process pass.
    FillCompetitors(data, _processor.FuelStrategy);

    // ── Enrichment ──────────────────────────────────────────────────
    _processor.Process(data);
    // Kept as the anchor that paused frames mutate; it is the same object just queued, so a later
    // pause changes that record in place.
    _lastLiveData = data;
    TelemetryQueue.AddOrUpdate(data);

    // FFB runs once per live frame, after the record is queued, and is skipped entirely for paused
    // and off frames.
    ProcessFfbUpdate(physics, data.DrivingState);
  }

  private void HandleGameClosed()
  {
    // A null payload is queued only on an active-to-off transition; repeated AC_OFF frames, or
    // AC_OFF before any activity, push nothing.
    if (!_wasAccActive)
    {
      return;
    }

    _wasAccActive = false;
    _lastLiveData = null;
    _lastLiveDrivingState = TelemetryDrivingState.Driving;
    OnGameClosed();

    // The null record is built directly rather than rented from the processor pool.
    var nullData = new TelemetryData { IsNull = true, SimId = Id };
    TelemetryQueue.AddOrUpdate(nullData);
  }

  private void EmitPausedFrame(AC_STATUS status)
  {
    MarkActive();

    // Mutate the last live frame instead of renting from the pool. Pool rentals would
    // reset every other field to zero, so anchoring on _lastLiveData keeps the last
    // populated values on the dashboard while the game is not live.
    TelemetryData data;
    if (_lastLiveData is not null)
    {
      data = _lastLiveData;
    }
    else
    {
      data = _processor.Rent();
      data.SimId = Id;
      data.IsNull = false;
    }
    data.IsPaused = true;
    // A replay is always shown as observing; any other non-live, non-off status keeps the driving
    // state of the last live frame, which is Driving after a reset or close.
    data.DrivingState = status == AC_STATUS.AC_REPLAY
      ? TelemetryDrivingState.NotDriving
      : _lastLiveDrivingState;

    TelemetryQueue.AddOrUpdate(data);
  }

  private static TelemetryDrivingState ResolveLiveDrivingState(Physics physics)
  {
    if (physics.IsAIControlled == 0)
    {
      return TelemetryDrivingState.Driving;
    }

    return TelemetryDrivingState.NotDriving;
  }

  // ── FFB processing (called at physics rate from background task) ─────────

  private void ProcessFfbUpdate(Physics physics, TelemetryDrivingState drivingState)
  {
    // ReSharper disable once InconsistentNaming
    if (_ffbQueue is null) return;

    try
    {
      var finalFf = physics.FinalFF;        // Normalised steering torque, ±1.0
      // A short or missing acceleration array gives zero for all three axes rather than skipping
      // the frame.
      var latGForce = physics.AccG is { Length: >= 3 } ? physics.AccG[0] : 0f;
      var vertGForce = physics.AccG is { Length: >= 3 } ? physics.AccG[1] : 0f;
      var lonGForce = physics.AccG is { Length: >= 3 } ? physics.AccG[2] : 0f;
      var steering = physics.SteerAngle;     // Radians, ±(lock range)
      var yawRate = physics.LocalAngularVelocity is { Length: >= 3 } ? physics.LocalAngularVelocity[1] * (180f / MathF.PI) : 0f;
      var rollAngle = physics.Roll * (180f / MathF.PI);
      var pitchAngle = physics.Pitch * (180f / MathF.PI);

      var gameData = new GameFfbData
      {
        SteeringTorquePercent = finalFf,
        SteeringTorque = finalFf * 10f,   // Convert ±1.0 → ±10 Nm
        SteeringAngle = steering * (180f / MathF.PI),
        LateralAccel = latGForce,
        LongitudinalAccel = lonGForce,
        VerticalAccel = vertGForce,
        YawRate = yawRate,
        Roll = rollAngle,
        Pitch = pitchAngle,
        RoadBumpAmplitude = physics.KerbVibration,
        TimestampTicks = Stopwatch.GetTimestamp()
      };

      var frame = new FfbFrame
      {
        OutputTorque = gameData.SteeringTorque,
        OutputTorquePercent = gameData.SteeringTorquePercent,
        PrimarySource = FfbSource.Game,
        Confidence = 1.0f,
        GameData = gameData,
        TimestampTicks = Stopwatch.GetTimestamp(),
        SequenceNumber = _ffbSequenceNumber++,
        PeriodicAmplitude = physics.SlipVibrations + physics.ABSVibrations,
        PeriodicFrequency = physics.GBibrations > 0 ? 50f : 0f
      };

      _ffbQueue.EnqueueForDrivingState(frame, drivingState);
    }
    catch (Exception ex)
    {
      _logger.LogError($"Error reading ACC FFB: {ex.Message}");
    }
  }

  // ── Session timing ───────────────────────────────────────────────────────

  /// <summary>
  /// Enriches <paramref name="data"/> with session-type and boolean timing-state flags
  /// derived from the ACC graphics page.
  /// </summary>
  private void FillSessionTiming(TelemetryData data, Graphics graphics)
  {
    data.SessionType = graphics.Session switch
    {
      AC_SESSION_TYPE.AC_UNKNOWN => "Unknown",
      AC_SESSION_TYPE.AC_PRACTICE => "Practice",
      AC_SESSION_TYPE.AC_QUALIFY => "Qualifying",
      AC_SESSION_TYPE.AC_RACE => "Race",
      AC_SESSION_TYPE.AC_HOTLAP => "Hotlap",
      AC_SESSION_TYPE.AC_TIME_ATTACK => "Time Attack",
      AC_SESSION_TYPE.AC_DRIFT => "Drift",
      AC_SESSION_TYPE.AC_DRAG => "Drag",
      _ => "Unknown"
    };

    // ── Only shipped on titles that populate the extended graphics page ──
    if (HasExtendedGraphicsPage)
    {
      data.SessionTime = TimeSpan.FromMilliseconds(graphics.Clock);
    }

    var isRace = graphics.Session == AC_SESSION_TYPE.AC_RACE;
    var hasNoLapCount = graphics.NumberOfLaps == 0;
    // A race with no lap count is treated as timed; practice and qualifying are never marked
    // timed.
    data.IsTimedRace = isRace && hasNoLapCount;

    // Plumb the player's vehicle-table index into the fuel calculator BEFORE
    // Process() runs so the current lap's snapshot is tagged correctly.
    var playerCarId = ResolvePlayerCarId(graphics);
    data.PlayerCarId = playerCarId;
    _processor.FuelStrategy.SetPlayerCarId(playerCarId);

    // Clean depends on pit fields already written; InPitLane is set only when the extended
    // graphics page is processed.
    data.IsCleanLap = !data.InPitLane && !data.InPitBox;

    // Milliseconds become seconds, clamped at zero. Example: 90500 ms gives 90.5, and -200 gives
    // 0.
    data.SessionTimeRemaining = Math.Max(0f, graphics.SessionTimeLeft / 1000f);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      // The timer is disposed first so its callback stops before the feed it reads is released.
      _sharedMemoryWaitTimer?.Dispose();
      _sharedMemoryWaitTimer = null;

      _feed?.Dispose();
      _feed = null;
      _processor.Reset();

      _logger.LogInformation("AccTelemetryApiBase disposed.");
    }
    base.Dispose(disposing);
  }
}
