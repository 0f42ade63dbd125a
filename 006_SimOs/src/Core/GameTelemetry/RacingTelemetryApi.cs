using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Core.GameTelemetry.Fuel.Knowledge;
using SimOs.Core.GameTelemetry.IRacing;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Ffb;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.GameTelemetry
{
    /// <summary>
    /// Handles iRacing telemetry processing.
    /// </summary>
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryApi), Key = "IRacing")]
    public class RacingTelemetryApi : TelemetryApiBase
    {
        public RacingTelemetryApi(
            ILoggerAdapter<RacingTelemetryApi> logger,
            IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
            IFfbFrameQueue? ffbQueue = null)
            : this(logger, telemetryQueue, ffbQueue, () => new IRacingConnection())
        {
        }

        internal RacingTelemetryApi(
            ILoggerAdapter<RacingTelemetryApi> logger,
            IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
            IFfbFrameQueue? ffbQueue,
            Func<IRacingConnection> connectionFactory)
            : this(logger, telemetryQueue, ffbQueue, connectionFactory, null)
        {
        }

        // Seeds fuel strategy knowledge from a pre-populated store.
        internal RacingTelemetryApi(
            ILoggerAdapter<RacingTelemetryApi> logger,
            IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
            FuelKnowledgeStore? knowledgeStore)
            : this(logger, telemetryQueue, null, () => new IRacingConnection(), knowledgeStore)
        {
        }

        private RacingTelemetryApi(
            ILoggerAdapter<RacingTelemetryApi> logger,
            IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
            IFfbFrameQueue? ffbQueue,
            Func<IRacingConnection> connectionFactory,
            FuelKnowledgeStore? knowledgeStore)
            : base(telemetryQueue)
        {
            this.logger = logger;
            _ffbQueue = ffbQueue;
            _connectionFactory = connectionFactory;
            // Each instance owns its own processor and fuel calculator, seeded from the optional
            // store.
            _processor = new TelemetryProcessor(new FuelStrategyCalculator(knowledgeStore));
            Id = "IRacing";
        }

        // Smooths the reported time gaps ahead/behind: the EMA (time constant = 5 frames)
        // damps the jitter of the per-frame CarIdxF2Time snapshot while holding the trend.
        private const double GapSmoothingAlpha = 0.2;

        private const int NotInWorldTrackSurface = -1;
        private const int OffTrackSurface = 0;

        private const float RadiansToDegrees = (float)(180 / Math.PI);

        // Unit conversions; tyre pressures arrive in kPa and are reported in PSI.
        private const float KilopascalsPerBar = 100f;
        private const float PsiPerKilopascal = 0.1450377f;

        // Bitmask tokens from the iRacing EngineWarnings telemetry channel.
        private const int WaterTempWarning = 0x01;
        private const int FuelPressureWarning = 0x02;
        private const int OilPressureWarning = 0x04;
        private const int EngineStalledWarning = 0x08;

        // iRacing reports an unlimited-time stint as 604800 s and an unlimited-lap stint as 32767.
        private const float UnlimitedSessionTimeRemainSeconds = 604800f;
        private const int UnlimitedSessionLapsRemain = 32767;

        // irsdk_Skies values run 0-3; the normalised TelemetryData.CloudCover uses 0.0-1.0.
        private const float SkiesEnumMaximum = 3f;

        // Last-resort engine speed scale if iRacing reports no redline.
        private const float FallbackMaxRpm = 8000f;

        // Assumed fuel density if a car does not report one.
        private const double DefaultFuelKgPerLiter = 0.75;

        // Time constant (seconds) for smoothing the fuel-use-rate estimate; FuelUsePerHour is
        // sampled once per frame and jitters enough to make the lap estimate visibly wandery.
        private const double FuelRateSmoothingSeconds = 5d;

        // Pedal position above which the brake-line calibration and the derived brake bias are learned.
        private const float FullPedalLearningPedal = 0.2f;

        // Time constant (seconds) for smoothing the full-pedal line pressure estimate.
        private const double FullPedalSmoothingSeconds = 5d;

        // Minimum summed left-side line pressure for a brake-bias sample to count.
        private const float MinBiasLinePressureBar = 1f;

        private readonly Func<IRacingConnection> _connectionFactory;
        private readonly IFfbFrameQueue? _ffbQueue;
        private readonly ILoggerAdapter<RacingTelemetryApi> logger;
        private readonly TelemetryProcessor _processor;
        private uint _ffbSequenceNumber;
        private IRacingConnection? _iRacingConnection;
        private volatile bool _isRunning;
        private DateTime _lastElapsedTimeClock;
        // Seeded from the first sample so its SessionTimeDelta is zero; cleared on disconnect.
        private TimeSpan? _lastSessionTime;
        private readonly IRacingSectorTimer _sectorTimer = new IRacingSectorTimer();
        private TimeSpan _elapsedTimeTotal = TimeSpan.Zero;
        // EMA state for the gaps ahead/behind; zero means not yet seeded.
        private TimeSpan _smoothedGapAhead;
        private TimeSpan _smoothedGapBehind;
        // Last SplitTimeInfo the sector timer and competitor tracker were bound to; reference-compared.
        private IRacingSplitTimeInfo? _appliedSplitTimeInfo;
        // Smoothed fuel rate (liters/hour). Persists across BuildTelemetryData calls within a session;
        // reset at session boundaries (SessionNum change) and on disconnect.
        private double _smoothedFuelLitersPerHour;
        // False until the first usable fuel-rate sample; seeds the EMA from the raw reading then.
        private bool _fuelRateSeeded;
        // Last applied per-sector fraction starts; the sector timer is only re-initialised when the
        // layout actually changes or a new session starts.
        private float[] _appliedSectorStarts = Array.Empty<float>();
        // SessionNum value at the last sample; used to detect session boundaries.
        // -1 means no sample has been received yet.
        private int _lastSessionNum = -1;
        // Driver list the lookup below was built from; rebuilt only when the reference changes.
        private IRacingDriver[]? _indexedDrivers;
        // CarIdx -> driver for _indexedDrivers; an unknown CarIdx reads as null.
        private Dictionary<int, IRacingDriver> _driversByCarIdx = new();
        // Entrant count for _indexedDrivers — every driver minus pace car and spectators.
        private int _entrantCount;
        // Local clean-lap attribution: the incident count at the current lap's start, and the lap
        // that baseline was snapshotted for.
        private int _cleanLapStartIncidents;
        private int _cleanLapNumber = -1;
        // Set once an incident lands mid-lap, or the frame the car was off track (it may return
        // on-track, so the mark holds); cleared when the lap count changes.
        private bool _lapDirty;

        // Derived pit-stop counting state — see CountPitStops.
        private bool _wasInPitStall;
        private bool _stallServiced;
        private int _derivedPitStopCount;

        // Full-pedal calibration state: smoothed line/pedal ratio observed while braking, used to scale
        // brake-line pressures to percent. See FillBrakePressure / LinePressurePercent.
        private double _fullPedalLinePressure;

        // Brake bias fraction (0-1, front share): dcBrakeBias when that channel is published, else a value
        // held over from the last braking frame — see ReadBrakeBias.
        private float _derivedBrakeBias;

        /// <summary>
        /// Initializes the iRacing API by creating an instance of the iRacing class.
        /// </summary>
        public override async Task InitializeAsync()
        {
            // The wall-clock reference and running total restart here, so the first frame's
            // elapsed delta is measured from initialisation.
            _lastElapsedTimeClock = DateTime.UtcNow;
            _elapsedTimeTotal = TimeSpan.Zero;

            await Task.Run(() =>
            {
                // Repeated initialisation reuses the existing connection, so the handlers are
                // never subscribed twice.
                if (_iRacingConnection == null)
                {
                    logger.LogInformation("Initializing iRacing Connection");
                    _iRacingConnection = _connectionFactory();
                    _iRacingConnection.Connected += OnConnected;
                    _iRacingConnection.Disconnected += OnDisconnected;
                }
            });
        }

        /// <summary>
        /// Starts listening to the iRacing telemetry feed on a dedicated background thread.
        /// </summary>
        public override Task StartListing()
        {
            // Set before the thread starts, so the first frame is not dropped by the stop check.
            _isRunning = true;

            // The data feed blocks waiting for new iRacing frames, so it runs on its own thread
            // rather than on the ThreadPool.
            var feedThread = new Thread(ReadFromDataFeed)
            {
                IsBackground = true,
                Name = "iRacing telemetry feed"
            };
            feedThread.Start();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads iRacing telemetry frames until <see cref="_isRunning"/> is cleared. A fault in
        /// the feed must not escape the thread unobserved and tear down the process, so it is
        /// logged here.
        /// </summary>
        private void ReadFromDataFeed()
        {
            try
            {
                if (_iRacingConnection != null)
                {
                    // The feed blocks between frames; enumeration ends when the connection stops
                    // yielding or the flag is cleared.
                    foreach (var dataSample in _iRacingConnection.GetDataFeed())
                    {
                        // The stop flag is checked only when the next frame arrives, so the loop
                        // ends one frame after the flag is cleared.
                        if (!_isRunning)
                        {
                            break;
                        }

                        // Each frame is handled synchronously on the feed thread, so all
                        // per-session state below is touched from this thread alone.
                        OnTelemetryUpdated(dataSample);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"iRacing telemetry feed stopped: {ex.Message}");
            }
        }

        /// <summary>
        /// Base API implementation of ReadTelemetryDataAsync:
        /// Reads the latest telemetry data packet for iRacing.
        /// </summary>
        /// <returns>A TelemetryData with full iRacing model data.</returns>
        public override async Task<TelemetryData> ReadTelemetryDataAsync()
        {
            // GetDataFeed frames are pushed to TelemetryQueue by OnTelemetryUpdated, so the
            // base poll loop's queue should stay empty and this path should never be treated
            // as the live data source.
            return await Task.FromResult(TelemetryData.NullData());
        }

        private void OnTelemetryUpdated(IRacingDataSample dataSample)
        {
            // Fire-and-forget: the handler completes synchronously, so a fault is visible immediately.
#pragma warning disable S6966
            var task = HandleTelemetryUpdateAsync(dataSample);
#pragma warning restore S6966
            // HandleTelemetryUpdateAsync contains no await, so any exception is already stored on
            // the returned task and can be read here without waiting.
            if (task.IsFaulted)
            {
                logger.LogError($"Error in telemetry update: {task.Exception?.Flatten().Message}");
            }
        }

        /// <summary>
        /// Builds a fresh telemetry snapshot from a sample and the elapsed-time figures, and replays the
        /// per-frame state update. Distinct from <see cref="HandleTelemetryUpdateAsync"/> so it can
        /// be replayed offline.
        /// </summary>
        public TelemetryData BuildTelemetryData(IRacingDataSample dataSample, TimeSpan elapsedTime, TimeSpan elapsedTimeDelta)
        {
            // Rented from the processor's pool.
            var telemetry = _processor.Rent();
            telemetry.SimId = Id;

            try
            {
                var cameraCarIdx = dataSample.SessionData.DriverInfo.DriverCarIdx.GetValueOrDefault();
                telemetry.DrivingState = ResolveDrivingState(dataSample.Telemetry, cameraCarIdx);

                // Seed lastSessionTime on the first sample so the first frame produces a zero delta.
                _lastSessionTime ??= dataSample.Telemetry.SessionTimeSpan;

                // A backward jump in session time restarts the reference from zero.
                if (_lastSessionTime.HasValue &&
                    dataSample.Telemetry.SessionTimeSpan < _lastSessionTime.Value)
                {
                    _lastSessionTime = TimeSpan.Zero;
                }

                var (carName, carNameShort, carPath) = GetMyCarName(dataSample);
                telemetry.CarName = carName;
                telemetry.CarNameShort = carNameShort;
                telemetry.CarPath = carPath;

                (telemetry.Speed, telemetry.SpeedUnitOfMeasurement) =
                    CanonicalizeSpeed(dataSample.Telemetry.Speed);
                telemetry.Rpm = dataSample.Telemetry.Rpm;
                telemetry.Gear = dataSample.Telemetry.Gear;
                telemetry.ThrottlePercentage = dataSample.Telemetry.Throttle;
                telemetry.BrakePercentage = dataSample.Telemetry.Brake;
                // iRacing reports Clutch 1.0 == disengaged; invert to SimOs ClutchPercentage where 1.0 == pedal
                // fully pressed, matching the published Brake/Throttle semantics. Unwatched Clutch resolves to 1.0 -> 0 pedal.
                telemetry.ClutchPercentage = Math.Clamp(
                    1f - TryGetValue(dataSample.Telemetry, "Clutch", 1f), 0f, 1f);
                // Radians to degrees, the same conversion the FFB path applies.
                telemetry.SteeringAngle = dataSample.Telemetry.SteeringWheelAngle * RadiansToDegrees;
                telemetry.SessionTime = dataSample.Telemetry.SessionTimeSpan;
                telemetry.SessionTimeDelta = _lastSessionTime.HasValue
                    ? dataSample.Telemetry.SessionTimeSpan - _lastSessionTime.Value
                    : TimeSpan.Zero;
                _lastSessionTime = dataSample.Telemetry.SessionTimeSpan;
                telemetry.ElapsedTimeDelta = elapsedTimeDelta;
                telemetry.ElapsedTime = elapsedTime;

                FillExtendedTelemetry(telemetry, dataSample);

                telemetry.IsNull = false;

                // DeltaToBest is computed from the session's own fastest lap; the processor
                // must not replace it with its own value.
                var iRacingDeltaToBest = telemetry.DeltaToBest;
                _processor.Process(telemetry);
                telemetry.DeltaToBest = iRacingDeltaToBest;

                // FFB runs after Process so it uses the driving state resolved at the top of this
                // frame.
                ProcessFfbUpdate(dataSample, telemetry.DrivingState);
            }
            catch (Exception ex)
            {
                logger.LogError($"Failed to read telemetry data: {ex.Message}");
            }

            return telemetry;
        }

        private async Task HandleTelemetryUpdateAsync(IRacingDataSample dataSample)
        {
            TelemetryData telemetry;
            if (dataSample.IsConnected)
            {
                var now = DateTime.UtcNow;
                var elapsedTimeDelta = now - _lastElapsedTimeClock;
                _elapsedTimeTotal += elapsedTimeDelta;
                _lastElapsedTimeClock = now;
                telemetry = BuildTelemetryData(dataSample, _elapsedTimeTotal, elapsedTimeDelta);
            }
            else
            {
                // Disconnected: post a fresh frame so downstream sees the transition.
                telemetry = _processor.Rent();
                telemetry.SimId = Id;
            }

            // Both paths end in exactly one queue post per incoming sample.
            TelemetryQueue.AddOrUpdate(telemetry);
        }

        private void ProcessFfbUpdate(IRacingDataSample dataSample, TelemetryDrivingState drivingState)
        {
            // FFB frames are only produced for a connected sim with an FFB queue.
            if (_ffbQueue == null || !dataSample.IsConnected)
            {
                return;
            }

            try
            {
                var telemetry = dataSample.Telemetry;
                var steeringTorque = TryGetValue(telemetry, "SteeringWheelTorque", 0f);
                var steeringTorquePercent = TryGetValue(telemetry, "SteeringWheelPctTorque", 0f);
                var steeringAngle = TryGetValue(telemetry, "SteeringWheelAngle", 0f);
                var latAccel = TryGetValue(telemetry, "LatAccel", 0f);
                var longAccel = TryGetValue(telemetry, "LongAccel", 0f);
                var vertAccel = TryGetValue(telemetry, "VertAccel", 0f);
                var yawRate = TryGetValue(telemetry, "YawRate", 0f);
                var pitchRate = TryGetValue(telemetry, "PitchRate", 0f);
                var rollRate = TryGetValue(telemetry, "RollRate", 0f);
                var speed = TryGetValue(telemetry, "Speed", 0f);
                var sessionTime = telemetry.SessionTimeSpan.TotalSeconds;

                var isAbsActive = TryGetValue(telemetry, "BrakeABSactive", false);

                var lfShockDefl = TryGetValue(telemetry, "LFshockDefl", 0f);
                var rfShockDefl = TryGetValue(telemetry, "RFshockDefl", 0f);
                var lrShockDefl = TryGetValue(telemetry, "LRshockDefl", 0f);
                var rrShockDefl = TryGetValue(telemetry, "RRshockDefl", 0f);
                var lfShockVel = TryGetValue(telemetry, "LFshockVel", 0f);
                var rfShockVel = TryGetValue(telemetry, "RFshockVel", 0f);
                var lrShockVel = TryGetValue(telemetry, "LRshockVel", 0f);
                var rrShockVel = TryGetValue(telemetry, "RRshockVel", 0f);
                var brakeFraction = TryGetValue(telemetry, "Brake", 0f);

                // All four corners carry the same pedal fraction, not a per-wheel line pressure.
                var wheelFl = new WheelData { SuspensionTravel = lfShockDefl, SuspensionVelocity = lfShockVel, BrakePressure = brakeFraction };
                var wheelFr = new WheelData { SuspensionTravel = rfShockDefl, SuspensionVelocity = rfShockVel, BrakePressure = brakeFraction };
                var wheelRl = new WheelData { SuspensionTravel = lrShockDefl, SuspensionVelocity = lrShockVel, BrakePressure = brakeFraction };
                var wheelRr = new WheelData { SuspensionTravel = rrShockDefl, SuspensionVelocity = rrShockVel, BrakePressure = brakeFraction };

                var gameData = new GameFfbData
                {
                    SteeringTorque = steeringTorque,
                    SteeringTorquePercent = steeringTorquePercent,
                    // iRacing steering-wheel telemetry is in radians; FFB consumers expect degrees.
                    SteeringAngle = steeringAngle * RadiansToDegrees,
                    LateralAccel = -latAccel,
                    LongitudinalAccel = longAccel,
                    VerticalAccel = vertAccel,
                    // Yaw and pitch are negated to match the SimOS FFB sign convention.
                    YawRate = -yawRate * RadiansToDegrees,
                    PitchRate = -pitchRate * RadiansToDegrees,
                    RollRate = rollRate * RadiansToDegrees,
                    Speed = speed,
                    SessionTime = sessionTime,
                    TimestampTicks = Stopwatch.GetTimestamp(),
                    IsAbsActive = isAbsActive,
                    FrontLeft = wheelFl,
                    FrontRight = wheelFr,
                    RearLeft = wheelRl,
                    RearRight = wheelRr
                };

                // The sequence number is post-incremented per enqueued frame. It is uint
                // arithmetic in the default unchecked context, so it wraps to 0 after the maximum.
                var ffb = FfbFrame.FromGame(gameData, _ffbSequenceNumber++);

                _ffbQueue.EnqueueForDrivingState(ffb, drivingState);
            }
            catch (Exception ex)
            {
                logger.LogError($"Error reading iRacing FFB: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills the extended telemetry fields (positions, laps, sectors, fuel, tyres, flags, pit state,
        /// weather, chassis and competitors) from the iRacing sample.
        /// </summary>
        /// <param name="data">The telemetry packet to enrich.</param>
        /// <param name="dataSample">The iRacing sample the fields are read from.</param>
        private void FillExtendedTelemetry(TelemetryData data, IRacingDataSample dataSample)
        {
            var sd = dataSample.Telemetry;
            var session = dataSample.SessionData;
            var playerCarIdx = session.DriverInfo.DriverCarIdx.GetValueOrDefault();
            var driverInfo = session.DriverInfo;

            // Rev scale preference: shift-light blink RPM, then redline, then 8000.
            data.MaxRpm = driverInfo.DriverCarSLBlinkRpm > 0 ? (float)driverInfo.DriverCarSLBlinkRpm :
                          driverInfo.DriverCarRedLine > 0 ? (float)driverInfo.DriverCarRedLine :
                          FallbackMaxRpm;

            var carIdxPositions = TryGetValue(sd, "CarIdxPosition", Array.Empty<int>());
            var carIdxClassPositions = TryGetValue(sd, "CarIdxClassPosition", Array.Empty<int>());
            // If the per-car array is too short for the player index, the player-only channel is
            // used instead.
            data.Position = carIdxPositions.Length > playerCarIdx ? carIdxPositions[playerCarIdx] : TryGetValue(sd, "PlayerCarPosition", 0);
            data.ClassPosition = carIdxClassPositions.Length > playerCarIdx ? carIdxClassPositions[playerCarIdx] : TryGetValue(sd, "PlayerCarClassPosition", 0);
            data.CurrentLap = TryGetValue(sd, "Lap", 0);
            // Total laps = session laps of the current session entry; "unlimited" reads as 0.
            var totalLapsStr = session.SessionInfo.Sessions.FirstOrDefault(s => s.SessionNum == sd.SessionNum)?.SessionLaps;
            // A non-numeric value such as "unlimited", or no matching session entry, yields 0
            // total laps.
            data.TotalLaps = int.TryParse(totalLapsStr, out var lapsValue) ? lapsValue : 0;
            data.LapDistancePercent = TryGetValue(sd, "LapDistPct", 0f);

            // Session boundary: reset the per-session estimators and counters.
            var sessionNum = TryGetValue(sd, "SessionNum", -1);
            // SessionNum starts at −1, so the first real sample always counts as a new session. A
            // sample without the channel also reads −1 and therefore never triggers a reset.
            var sessionChanged = sessionNum != _lastSessionNum;
            if (sessionChanged)
            {
                // Every per-session estimator is cleared together, so fuel rate, brake
                // calibration, bias, clean-lap baseline and derived pit count all restart on the
                // same frame.
                _lastSessionNum = sessionNum;
                _fuelRateSeeded = false;
                _cleanLapNumber = -1;
                _fullPedalLinePressure = 0;
                _derivedBrakeBias = 0f;
                ResetPitStopCount();
                _smoothedFuelLitersPerHour = 0;
            }

            // Split info is compared by reference. A new session forces the sector timer to
            // restart even when the layout is unchanged.
            if (sessionChanged || !ReferenceEquals(session.SplitTimeInfo, _appliedSplitTimeInfo))
            {
                ApplySplitTimeInfo(session.SplitTimeInfo, sessionChanged);
            }

            // Sector times — iRacing publishes the sector boundaries as 0-1 lap fractions.
            _sectorTimer.Update(data.LapDistancePercent, sd.SessionTimeSpan.TotalSeconds);
            data.SectorCount = _sectorTimer.SectorCount;
            data.CurrentSector = _sectorTimer.CurrentSector;
            var currentSectorTimes = _sectorTimer.CurrentSectorTimes;
            var bestSectorTimes = _sectorTimer.BestSectorTimes;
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

            // The timer arrays are copied, so the snapshot does not alias the timer's live
            // buffers.
            data.SectorTimes = currentSectorTimes.ToArray();
            data.BestSectorTimes = bestSectorTimes.ToArray();

            // Total cars = all drivers in the entry list minus the pace car and spectators.
            IndexDrivers(driverInfo.Drivers);
            data.TotalCars = _entrantCount;

            // Per-lap times — iRacing publishes -1 when a value is unavailable.
            var currentLapTimeSec = TryGetValue(sd, "LapCurrentLapTime", -1f);
            var lastLapTimeSec = TryGetValue(sd, "LapLastLapTime", -1f);
            var bestLapTimeSec = TryGetValue(sd, "LapBestLapTime", -1f);
            var deltaValid = TryGetValue(sd, "LapDeltaToBestLap_OK", false);
            // The delta is zero whenever the sim flags it invalid, not only when the channel is
            // missing.
            var deltaToBestSec = deltaValid ? TryGetValue(sd, "LapDeltaToBestLap", 0f) : 0f;
            // Zero or the −1 "unavailable" value both map to TimeSpan.Zero.
            data.CurrentLapTime = currentLapTimeSec > 0 ? TimeSpan.FromSeconds(currentLapTimeSec) : TimeSpan.Zero;
            data.LastLapTime = lastLapTimeSec > 0 ? TimeSpan.FromSeconds(lastLapTimeSec) : TimeSpan.Zero;
            data.BestLapTime = bestLapTimeSec > 0 ? TimeSpan.FromSeconds(bestLapTimeSec) : TimeSpan.Zero;
            data.DeltaToBest = TimeSpan.FromSeconds(deltaToBestSec);

            // Fuel — FuelPerLap falls back to the estimated lap time when no lap has been timed yet.
            data.FuelLevel = TryGetValue(sd, "FuelLevel", 0f);
            // Capacity is the tank size scaled by the allowed fill fraction, or 1 when none is
            // reported. For example, 120 l at 0.9 gives 108 l.
            data.FuelCapacity = (float)(driverInfo.DriverCarFuelMaxLtr *
                                        (driverInfo.DriverCarMaxFuelPct > 0 ? driverInfo.DriverCarMaxFuelPct : 1d));
            // The capacity is rounded to whole litres, so 108.4 l reads "f108".
            data.BopSpec = $"f{data.FuelCapacity:0}";
            // Reference lap preference: best lap, then last lap, then the car's estimated lap
            // time. This lets the fuel estimate work before any lap is timed.
            var fuelRefLapTime = bestLapTimeSec > 0 ? bestLapTimeSec : lastLapTimeSec > 0 ? lastLapTimeSec : (float)driverInfo.DriverCarEstLapTime;
            data.FuelPerLap = EstimateFuelPerLap(sd, driverInfo, data.SessionTimeDelta, fuelRefLapTime);
            if (data.FuelPerLap > 0)
            {
                // Laps remaining is left untouched when no per-lap figure exists. For example, 50
                // l at 2.5 l per lap gives 20 laps.
                data.FuelLapsRemaining = data.FuelLevel / data.FuelPerLap;
            }

            data.WaterTemp = TryGetValue(sd, "WaterTemp", 0f);
            data.OilTemp = TryGetValue(sd, "OilTemp", 0f);
            data.OilPressure = TryGetValue(sd, "OilPress", 0f);
            // Crew track temperature is preferred; the surface reading is the fallback, then 0.
            data.TrackTemp = TryGetValue(sd, "TrackTempCrew", TryGetValue(sd, "TrackTemp", 0f));
            data.AirTemp = TryGetValue(sd, "AirTemp", 0f);

            data.TireTempFrontLeft = ReadTireTemperature(sd, "LF");
            data.TireTempFrontRight = ReadTireTemperature(sd, "RF");
            data.TireTempRearLeft = ReadTireTemperature(sd, "LR");
            data.TireTempRearRight = ReadTireTemperature(sd, "RR");

            // iRacing reports kPa; TelemetryData uses PSI.
            data.TirePressureFrontLeft = TryGetValue(sd, "LFpressure", 0f) * PsiPerKilopascal;
            data.TirePressureFrontRight = TryGetValue(sd, "RFpressure", 0f) * PsiPerKilopascal;
            data.TirePressureRearLeft = TryGetValue(sd, "LRpressure", 0f) * PsiPerKilopascal;
            data.TirePressureRearRight = TryGetValue(sd, "RRpressure", 0f) * PsiPerKilopascal;

            var compoundIndex = TryGetValue(sd, "PlayerTireCompound", -1);
            data.TireCompound = driverInfo.DriverTires.FirstOrDefault(t => t.TireIndex == compoundIndex)?.TireCompoundType;

            data.TireWearFrontLeft = TryGetValue(sd, "LFwearM", 1f);
            data.TireWearFrontRight = TryGetValue(sd, "RFwearM", 1f);
            data.TireWearRearLeft = TryGetValue(sd, "LRwearM", 1f);
            data.TireWearRearRight = TryGetValue(sd, "RRwearM", 1f);

            // The flags are read as int and reinterpreted as unsigned, so high bits survive for
            // the mask tests.
            var sessionFlags = (uint)TryGetValue(sd, "SessionFlags", 0);
            ApplySessionFlags(data, sessionFlags);

            data.InPitLane = TryGetValue(sd, "OnPitRoad", false);
            // The limiter reads as active from the limiter toggle, or from the EngineWarnings
            // pit-speed-limiter bit while on pit road.
            data.PitLimiterActive = TryGetValue(sd, "dcPitSpeedLimiterToggle", false) ||
                                    ((TryGetValue(sd, "EngineWarnings", 0) & 0x10) != 0 && data.InPitLane);
            // The pit speed limit comes from the weekend info, not the telemetry stream.
            data.PitSpeedLimit = (float)session.WeekendInfo.TrackPitSpeedLimitKph;
            data.InPitBox = TryGetValue(sd, "PlayerCarInPitStall", false);
            // Use the sim's own stop counter when it is published; otherwise derive it locally.
            data.PitStopCount = sd.ContainsKey("PlayerCarPitstopCount")
                ? TryGetValue(sd, "PlayerCarPitstopCount", 0)
                : CountPitStops(sd, data.InPitBox);
            data.RequiredRepairTimeRemaining = TryGetValue(sd, "PitRepairLeft", 0f);
            data.OptionalRepairTimeRemaining = TryGetValue(sd, "PitOptRepairLeft", 0f);
            // iRacing does not surface total repair times; keep totals = remaining.
            data.RequiredRepairTimeTotal = data.RequiredRepairTimeRemaining;
            data.OptionalRepairTimeTotal = data.OptionalRepairTimeRemaining;
            // Repairs count as in progress only while the car sits in the stall.
            data.IsRepairing = data.InPitBox &&
                              (data.RequiredRepairTimeRemaining > 0 || data.OptionalRepairTimeRemaining > 0);
            data.IsBeingTowed = TryGetValue(sd, "PlayerCarTowTime", 0f) > 0f;
            data.AbsActive = TryGetValue(sd, "BrakeABSactive", false);
            data.BrakeBias = ReadBrakeBias(sd);
            // Float channels are truncated to whole levels, so 2.9 reads as 2.
            data.TractionControlLevel = (int)TryGetValue(sd, "dcTractionControl", 0f);
            data.TractionControlLevel2 = (int)TryGetValue(sd, "dcTractionControl2", 0f);
            data.TractionControlLevel3 = TryGetValue(sd, "dcTractionControlToggle", 0);
            data.AbsLevel = (int)TryGetValue(sd, "dcABS", 0f);

            // DRS: below 1 = not available, 1 and 2 = available but not active, 3 = active.
            var drsStatus = TryGetValue(sd, "DRS_Status", 0);
            // Values 1 and above count as available; −1 and 0 do not.
            data.DrsAvailable = drsStatus >= 1;
            data.DrsActive = drsStatus == 3;
            data.IncidentCount = TryGetValue(sd, "PlayerCarMyIncidentCount", 0);
            var engineWarnings = TryGetValue(sd, "EngineWarnings", 0);
            // A stalled engine suppresses the warning, so the pressure and temperature bits that
            // appear with it are ignored.
            data.EngineWarning = (engineWarnings & EngineStalledWarning) == 0 && (engineWarnings & (WaterTempWarning | OilPressureWarning | FuelPressureWarning)) != 0;
            data.LowFuelWarning = false;
            // Any RPM above 100 counts as running; the starter alone also makes the ignition read
            // as on.
            data.EngineRunning = TryGetValue(sd, "RPM", 0f) > 100f;
            data.StarterEngaged = TryGetValue(sd, "dcStarter", false);
            data.IgnitionOn = data.StarterEngaged || data.EngineRunning;

            // Powertrain. EnergyERSBatteryPct is the irsdk 0-1 fraction; the deploy mode and fuel mixture
            // are passed through as the raw option values.
            data.ErsBatteryPercent = TryGetValue(sd, "EnergyERSBatteryPct", 0f);
            data.ErsDeployMode = TryGetValue(sd, "dcMGUKDeployMode", 0);
            data.EngineMap = (int)TryGetValue(sd, "dcFuelMixture", 0f);

            data.Humidity = TryGetValue(sd, "RelativeHumidity", 0f);
            data.WindSpeed = TryGetValue(sd, "WindVel", 0f);
            // Radians to degrees, so π/2 reads 90.
            data.WindDirection = TryGetValue(sd, "WindDir", 0f) * RadiansToDegrees;
            data.RainIntensity = TryGetValue(sd, "Precipitation", 0f);
            data.TrackState = TryGetValue(sd, "TrackWetness", 0);

            // SessionTimeOfDay is seconds since midnight; night heuristic is 18:00-06:00.
            var timeOfDaySec = TryGetValue(sd, "SessionTimeOfDay", 0f);
            data.TimeOfDay = timeOfDaySec;
            data.IsNightSession = timeOfDaySec > 0 && (timeOfDaySec < 21600 || timeOfDaySec > 72000);

            data.TrackLengthKm = (float)session.WeekendInfo.TrackLengthKm;
            data.IncidentLimit = session.WeekendInfo.IncidentLimit.GetValueOrDefault();
            data.SimBuild = session.WeekendInfo.BuildVersion;
            // Skies 0–3 scaled to 0–1, so 3 gives 1.0 and 1 gives about 0.33.
            data.CloudCover = Math.Clamp(TryGetValue(sd, "Skies", 0) / SkiesEnumMaximum, 0f, 1f);
            data.TrackId = session.WeekendInfo.TrackDisplayName ?? session.WeekendInfo.TrackName;

            data.HeadlightsOn = TryGetValue(sd, "dcHeadlightFlash", false);

            // Spotter — CarLeftRight: 1=clear, 2=car left, 3=car right, 4=cars left and right,
            // 5=two cars left, 6=two cars right.
            var carLeftRight = TryGetValue(sd, "CarLeftRight", 0);
            data.CarLeftRight = carLeftRight;
            // Cars on the left are codes 2, 4 and 5; cars on the right are codes 3, 4 and 6. Code
            // 4 sets both flags.
            data.SpotterCarLeft = carLeftRight == 2 || carLeftRight is >= 4 and <= 5;
            data.SpotterCarRight = carLeftRight is 3 or 4 or 6;

            data.SessionState = TryGetValue(sd, "SessionState", 0);
            var lapsRemain = TryGetValue(sd, "SessionLapsRemainEx", -1);
            // The 32767 sentinel becomes −1. A missing channel also reads −1.
            data.SessionLapsRemaining = lapsRemain >= UnlimitedSessionLapsRemain ? -1 : lapsRemain;
            data.IsOnTrack = TryGetValue(sd, "IsOnTrack", false);
            data.IsInGarage = TryGetValue(sd, "IsInGarage", false);

            // Chassis channels for the dashboard consumers, converted to SimOS sign conventions.
            data.ManifoldPressure = TryGetValue(sd, "ManifoldPress", 0f) * KilopascalsPerBar;
            data.Voltage = TryGetValue(sd, "Voltage", 0f);
            // m/s² to g, negated to the SimOS lateral sign. For example, 19.62 m/s² gives −2 g.
            data.LateralAccel = -TryGetValue(sd, "LatAccel", 0f) / 9.81f;
            data.LongitudinalAccel = TryGetValue(sd, "LongAccel", 0f) / 9.81f;
            data.VerticalAccel = TryGetValue(sd, "VertAccel", 0f) / 9.81f;
            data.YawRate = -TryGetValue(sd, "YawRate", 0f) * RadiansToDegrees;
            data.RollRate = TryGetValue(sd, "RollRate", 0f) * RadiansToDegrees;
            data.PitchRate = -TryGetValue(sd, "PitchRate", 0f) * RadiansToDegrees;
            data.RollAngle = TryGetValue(sd, "Roll", 0f) * RadiansToDegrees;
            data.PitchAngle = -TryGetValue(sd, "Pitch", 0f) * RadiansToDegrees;
            // Metres to millimetres, so 0.012 m reads 12 mm.
            data.SuspensionTravelFrontLeft = TryGetValue(sd, "LFshockDefl", 0f) * 1000f;
            data.SuspensionTravelFrontRight = TryGetValue(sd, "RFshockDefl", 0f) * 1000f;
            data.SuspensionTravelRearLeft = TryGetValue(sd, "LRshockDefl", 0f) * 1000f;
            data.SuspensionTravelRearRight = TryGetValue(sd, "RRshockDefl", 0f) * 1000f;

            FillBrakePressure(data, sd);
            FillWheelSlip(data, sd);
            FillSessionTiming(data, dataSample);
            FillCompetitorTracking(data, dataSample, playerCarIdx);
        }

        /// <summary>
        /// Per-corner brake-line pressure as 0-100 percent of the learned full-pedal line pressure.
        /// The calibration is the smoothed front-left line/pedal ratio observed while braking; until it
        /// has been learned, the pedal position stands in for every corner.
        /// </summary>
        private void FillBrakePressure(TelemetryData data, IRacingTelemetrySample sd)
        {
            var pedal = sd.Brake;
            var frontLeftLine = TryGetValue(sd, "LFbrakeLinePress", 0f);
            if (pedal > FullPedalLearningPedal && frontLeftLine > 0f)
            {
                // Extrapolates the front-left line pressure to a full pedal. For example, 40 bar
                // at pedal 0.5 gives a full-pedal sample of 80 bar. The pedal gate above keeps the
                // division away from zero and from light-pedal noise.
                double fullPedalSample = frontLeftLine / pedal;
                // Time-based EMA weight, alpha = 1 − e^(−dt/5 s), so the smoothing does not depend
                // on the frame rate. At 60 Hz (dt ≈ 0.0167 s) alpha is about 0.0033. A negative
                // delta is clamped to zero, which leaves the estimate unchanged.
                var alpha = 1 - Math.Exp(-Math.Max(data.SessionTimeDelta.TotalSeconds, 0) / FullPedalSmoothingSeconds);
                // The first braking sample seeds the calibration directly; later samples move it
                // by alpha.
                _fullPedalLinePressure = _fullPedalLinePressure > 0
                    ? _fullPedalLinePressure + alpha * (fullPedalSample - _fullPedalLinePressure)
                    : fullPedalSample;
            }

            var pedalPercent = pedal * 100f;
            data.BrakePressureFrontLeft = LinePressurePercent(sd, "LFbrakeLinePress", pedalPercent);
            data.BrakePressureFrontRight = LinePressurePercent(sd, "RFbrakeLinePress", pedalPercent);
            data.BrakePressureRearLeft = LinePressurePercent(sd, "LRbrakeLinePress", pedalPercent);
            data.BrakePressureRearRight = LinePressurePercent(sd, "RRbrakeLinePress", pedalPercent);
        }

        /// <summary>
        /// A corner's line pressure as a percentage of the calibrated full-pedal pressure, clamped to 0-100;
        /// the pedal percentage when no calibration exists yet or the channel is not published.
        /// </summary>
        private float LinePressurePercent(IRacingTelemetrySample sd, string channel, float pedalPercent)
        {
            // A zero calibration means nothing has been learned this session. Until then every
            // corner echoes the pedal position.
            if (!(_fullPedalLinePressure > 0) || !sd.ContainsKey(channel))
            {
                return pedalPercent;
            }

            // Each corner is scaled against the front-left full-pedal figure. With 80 bar
            // calibrated, 30 bar on a corner reads 37.5 %; anything above 80 bar is clamped to
            // 100.
            return Math.Clamp((float)(TryGetValue(sd, channel, 0f) / _fullPedalLinePressure * 100.0), 0f, 100f);
        }

        private float ReadBrakeBias(IRacingTelemetrySample sd)
        {
            // Prefer the brake-bias channel; otherwise derive the front share from the left-side line
            // pressures on braking frames and hold the last value in between.
            if (sd.ContainsKey("dcBrakeBias"))
            {
                return TryGetValue(sd, "dcBrakeBias", 0f);
            }

            var frontLeft = TryGetValue(sd, "LFbrakeLinePress", 0f);
            var rearLeft = TryGetValue(sd, "LRbrakeLinePress", 0f);
            if (sd.Brake > FullPedalLearningPedal && frontLeft + rearLeft > MinBiasLinePressureBar)
            {
                // Front share of the left-side pressures. For example, 30 bar front and 10 bar
                // rear give 30 / 40 = 0.75. The 1 bar minimum keeps a near-zero denominator out.
                _derivedBrakeBias = frontLeft / (frontLeft + rearLeft);
            }

            // Between braking frames the last derived bias is held. It reads 0 until the first
            // qualifying frame after a session change or disconnect.
            return _derivedBrakeBias;
        }

        private const float WheelSlipMinSpeedMetersPerSecond = 5f; // ~18 kph — below this everything is noise
        private const float WheelSlipRatioThreshold = 0.5f; // wheel < 50% of reference = lockup
        private static readonly string[] WheelSpeedChannels = { "LFspeed", "RFspeed", "LRspeed", "RRspeed" };
        private const float WheelLockBrakeInput = 0.05f; // light telemetry noise must not read as a lockup
        private const float WheelSpinThrottleInput = 0.3f; // only drive torque can spin a wheel up

        private static void FillWheelSlip(TelemetryData data, IRacingTelemetrySample sd)
        {
            var speed = sd.Speed;
            // Below 5 m/s both flags are forced off, since a small reference speed makes the
            // ratios meaningless.
            if (speed <= WheelSlipMinSpeedMetersPerSecond)
            {
                data.IsWheelLocked = false;
                data.IsWheelSpinning = false;
                return;
            }

            // A wheel much slower than the car under braking is locked; a wheel much faster under
            // throttle is spinning. Missing wheel channels read as the car speed.
            var minWheel = speed;
            var maxWheel = speed;
            foreach (var channel in WheelSpeedChannels)
            {
                // Seeding min and max with the car speed means a missing channel can never trigger
                // either flag.
                var wheelSpeed = TryGetValue(sd, channel, speed);
                minWheel = Math.Min(minWheel, wheelSpeed);
                maxWheel = Math.Max(maxWheel, wheelSpeed);
            }

            // Lock and spin are judged against the car speed. At 20 m/s a wheel under 10 m/s with
            // brake reads locked, and a wheel over 30 m/s with throttle reads spinning.
            data.IsWheelLocked = sd.Brake > WheelLockBrakeInput && minWheel < speed * WheelSlipRatioThreshold;
            data.IsWheelSpinning = sd.Throttle > WheelSpinThrottleInput && maxWheel > speed * 1.5f;
        }

        private float EstimateFuelPerLap(IRacingTelemetrySample telemetry, IRacingDriverInfo driverInfo, TimeSpan frameInterval, float referenceLapTime)
        {
            var kgPerLiter = driverInfo.DriverCarFuelKgPerLtr > 0 ? driverInfo.DriverCarFuelKgPerLtr.GetValueOrDefault() : DefaultFuelKgPerLiter;
            // FuelUsePerHour is a mass rate, so dividing by the density gives litres per hour. For
            // example, 60 kg/h at 0.75 kg/l gives 80 l/h.
            var liveLitersPerHour = TryGetValue(telemetry, "FuelUsePerHour", 0f) / kgPerLiter;

            // Pit-road and standing samples report a zero or residue burn rate that would drag the average toward zero.
            // Hold the last trustworthy rate across both instead.
            var isPitBehaviour = TryGetValue(telemetry, "OnPitRoad", false);
            // A frame counts as standing only when it shows no burn and also stays below 1 m/s, so
            // a coasting car with zero burn still feeds the average.
            var isStationary = liveLitersPerHour <= 0 && TryGetValue(telemetry, "Speed", 0f) < MovingSpeedMetersPerSecond;
            if (!isPitBehaviour && !isStationary)
            {
                if (_fuelRateSeeded)
                {
                    // Same time-based EMA as the brake calibration, with a 5 s time constant.
                    // Pit-road and standing frames skip the update entirely, so the held rate is
                    // not decayed by them.
                    var alpha = 1 - Math.Exp(-Math.Max(frameInterval.TotalSeconds, 0) / FuelRateSmoothingSeconds);
                    _smoothedFuelLitersPerHour += alpha * (liveLitersPerHour - _smoothedFuelLitersPerHour);
                }
                else
                {
                    _smoothedFuelLitersPerHour = liveLitersPerHour;
                    _fuelRateSeeded = true;
                }
            }

            return _smoothedFuelLitersPerHour > 0 && referenceLapTime > 0
                ? (float)(_smoothedFuelLitersPerHour / SecondsPerHour * referenceLapTime)
                : 0f;
        }

        private const double SecondsPerHour = 3600;
        private const float MovingSpeedMetersPerSecond = 1f;

        private static TelemetryDrivingState ResolveDrivingState(IRacingTelemetrySample telemetry, long driverCarIndex)
        {
            return ResolveDrivingState(
                telemetry.ContainsKey("IsReplayPlaying") &&
                telemetry.ContainsKey("IsOnTrack") &&
                telemetry.ContainsKey("CamCarIdx"),
                TryGetValue(telemetry, "IsReplayPlaying", false),
                TryGetValue(telemetry, "IsOnTrack", false),
                TryGetValue(telemetry, "CamCarIdx", -1),
                driverCarIndex);
        }

        internal static TelemetryDrivingState ResolveDrivingState(bool hasRequiredSignals, bool isReplayPlaying, bool isOnTrack, int cameraCarIndex, long driverCarIndex)
        {
            // If any of the three channels is absent the state is Unknown, whatever the other
            // values are.
            if (!hasRequiredSignals)
            {
                return TelemetryDrivingState.Unknown;
            }

            // Driving is reported only when live, on track, and the camera is on the player's own
            // car. Any negative index makes the frame spectating.
            return !isReplayPlaying && isOnTrack &&
                   cameraCarIndex >= 0 && driverCarIndex >= 0 && cameraCarIndex == driverCarIndex
                ? TelemetryDrivingState.Driving
                : TelemetryDrivingState.NotDriving;
        }

        /// <summary>
        /// Session type and limits, remaining time, player car id and the clean-lap flag.
        /// </summary>
        private void FillSessionTiming(TelemetryData data, IRacingDataSample dataSample)
        {
            var sd = dataSample.Telemetry;
            var session = dataSample.SessionData;
            var sessionNum = sd.SessionNum;
            var currentSessionEntry = session.SessionInfo.Sessions.FirstOrDefault(s => s.SessionNum == sessionNum);
            if (currentSessionEntry != null)
            {
                // SessionLaps is an integer or "unlimited"; SessionTime is "unlimited" or a duration.
                data.SessionType = currentSessionEntry.SessionType;
                var sessionLaps = currentSessionEntry.SessionLaps;
                var sessionTimeStr = currentSessionEntry.SessionTime;
                var isLapLimited = sessionLaps == "unlimited" || string.IsNullOrEmpty(sessionLaps);
                var isTimeLimited = !string.IsNullOrEmpty(sessionTimeStr) && sessionTimeStr != "unlimited";
                // A session is a timed race only when it has no lap count but does have a finite
                // duration.
                data.IsTimedRace = isLapLimited && isTimeLimited;
                if (isTimeLimited)
                {
                    data.SessionDuration = (float)currentSessionEntry.SessionTimeSeconds;
                }
            }

            // SessionTimeRemain: negative or the one-week sentinel means unlimited; both read as 0.
            var sessionTimeRemainSec = TryGetValue(sd, "SessionTimeRemain", -1f);
            // Zero, negative, missing and the one-week sentinel all read as 0 s remaining.
            data.SessionTimeRemaining = sessionTimeRemainSec > 0 && sessionTimeRemainSec < UnlimitedSessionTimeRemainSeconds
                ? sessionTimeRemainSec
                : 0f;

            data.PlayerCarId = (int)session.DriverInfo.DriverCarIdx;

            // Clean-lap flag: not on pit road, and no incident or off-track during the current lap.
            data.IsCleanLap = !data.InPitLane &&
                             !TrackLapDirtiness(sd, data.IncidentCount);
        }

        /// <summary>
        /// Derives the pit-stop count locally when the sim does not publish one: a stop counts when the
        /// car leaves a stall in which a pit stop was active.
        /// </summary>
        private int CountPitStops(IRacingTelemetrySample telemetry, bool inStall)
        {
            if (inStall && TryGetValue(telemetry, "PitstopActive", false))
            {
                _stallServiced = true;
            }

            // A stop is counted on the frame the car leaves the stall, and only if PitstopActive
            // was seen while inside. Rolling through the stall without service is not counted.
            if (_wasInPitStall && !inStall)
            {
                if (_stallServiced)
                {
                    _derivedPitStopCount++;
                }

                // The service mark clears on every exit, so one service never counts twice.
                _stallServiced = false;
            }

            _wasInPitStall = inStall;
            return _derivedPitStopCount;
        }

        private void ResetPitStopCount()
        {
            _wasInPitStall = false;
            _stallServiced = false;
            _derivedPitStopCount = 0;
        }

        /// <summary>
        /// Clean-lap attribution: an incident landing mid-lap or the player off track dirties the
        /// current lap; the mark clears when the lap count changes.
        /// </summary>
        private bool TrackLapDirtiness(IRacingTelemetrySample telemetry, int incidentCount)
        {
            var lap = TryGetValue(telemetry, "Lap", 0);
            // The first call after a reset (−1) or any lap change snapshots the current incident
            // total as the new baseline and clears the mark.
            if (lap != _cleanLapNumber)
            {
                _cleanLapNumber = lap;
                _cleanLapStartIncidents = incidentCount;
                _lapDirty = false;
            }

            if (incidentCount > _cleanLapStartIncidents ||
                TryGetValue(telemetry, "PlayerTrackSurface", NotInWorldTrackSurface) == OffTrackSurface)
            {
                _lapDirty = true;
            }

            return _lapDirty;
        }

        private void ApplySplitTimeInfo(IRacingSplitTimeInfo splitTimeInfo, bool restartTiming)
        {
            var starts = IRacingSectorTimer.StartFractions(splitTimeInfo.Sectors);
            // Recorded before the timer update, so this split info is not re-applied next frame.
            _appliedSplitTimeInfo = splitTimeInfo;
            // The competitor tracker receives the boundaries on every call, even when the sector
            // timer keeps its state.
            _processor.FuelStrategy.CompetitorTracker.SetSectorBoundaries(starts);
            // The sector timer is re-initialised only for a new session or a different boundary
            // sequence. A fresh object with the same fractions keeps in-progress sector times.
            if (restartTiming || !starts.AsSpan().SequenceEqual(_appliedSectorStarts))
            {
                _appliedSectorStarts = starts;
                _sectorTimer.Initialize(starts);
            }
        }

        /// <summary>
        /// Feeds every other car's per-frame data to the fuel strategy's competitor tracker, fills the
        /// leader fields, the player's gap to the leader, and the gaps to the cars directly ahead and behind.
        /// </summary>
        private void FillCompetitorTracking(TelemetryData data, IRacingDataSample dataSample, long myCarIdx)
        {
            var telemetry = dataSample.Telemetry;
            var drivers = dataSample.SessionData.DriverInfo.Drivers;
            _processor.FuelStrategy.SetPlayerCarId((int)myCarIdx);

            var carIdxPositions = TryGetValue(telemetry, "CarIdxPosition", Array.Empty<int>());
            var carIdxClassPositions = TryGetValue(telemetry, "CarIdxClassPosition", Array.Empty<int>());
            var carIdxLaps = TryGetValue(telemetry, "CarIdxLap", Array.Empty<int>());
            var carIdxLapsCompleted = TryGetValue(telemetry, "CarIdxLapCompleted", Array.Empty<int>());
            var carIdxLapDistPct = TryGetValue(telemetry, "CarIdxLapDistPct", Array.Empty<float>());
            var carIdxLastLapTimes = TryGetValue(telemetry, "CarIdxLastLapTime", Array.Empty<float>());
            var carIdxBestLapTimes = TryGetValue(telemetry, "CarIdxBestLapTime", Array.Empty<float>());
            var carIdxF2Times = TryGetValue(telemetry, "CarIdxF2Time", Array.Empty<float>());
            var carIdxOnPitRoad = TryGetValue(telemetry, "CarIdxOnPitRoad", Array.Empty<bool>());
            var carIdxTrackSurface = TryGetValue(telemetry, "CarIdxTrackSurface", Array.Empty<int>());
            var carIdxSessionFlags = TryGetValue(telemetry, "CarIdxSessionFlags", Array.Empty<int>());

            var sessionTimeSeconds = (float)telemetry.SessionTimeSpan.TotalSeconds;
            var leaderCarId = -1;

            // The loop runs over the position array; other per-car arrays shorter than it fall
            // back to neutral values per field.
            for (var i = 0; i < carIdxPositions.Length; i++)
            {
                if (i == myCarIdx)
                {
                    continue;
                }

                var position = carIdxPositions[i];
                // Position 0 or below marks an unused or unclassified slot, which is skipped
                // entirely.
                if (position <= 0)
                {
                    continue;
                }

                var currentLap = i < carIdxLaps.Length ? carIdxLaps[i] : 0;
                var lapDistancePercent = i < carIdxLapDistPct.Length ? carIdxLapDistPct[i] : 0f;
                var lastLapTime = i < carIdxLastLapTimes.Length ? carIdxLastLapTimes[i] : 0f;
                var bestLapTime = i < carIdxBestLapTimes.Length ? carIdxBestLapTimes[i] : 0f;

                var driver = FindDriver(drivers, i);

                var sample = new CompetitorSample
                {
                    CarId = i,
                    Position = position,
                    CurrentLap = currentLap,
                    LapsCompleted = i < carIdxLapsCompleted.Length ? carIdxLapsCompleted[i] : 0,
                    LapDistancePercent = lapDistancePercent,
                    LastLapTime = lastLapTime,
                    BestLapTime = bestLapTime,
                    SessionTime = sessionTimeSeconds,
                    GapToLeader = i < carIdxF2Times.Length ? carIdxF2Times[i] : null,
                    ClassPosition = i < carIdxClassPositions.Length && carIdxClassPositions[i] > 0 ? carIdxClassPositions[i] : null,
                    PitState = ResolveCompetitorPitState(i < carIdxTrackSurface.Length ? carIdxTrackSurface[i] : NotInWorldTrackSurface,
                        i < carIdxOnPitRoad.Length && carIdxOnPitRoad[i]),
                    FlagState = ResolveCompetitorFlagState(i < carIdxSessionFlags.Length ? carIdxSessionFlags[i] : 0),
                    DriverName = driver?.UserName,
                    TeamName = driver?.TeamName,
                    CarNumber = driver?.CarNumber,
                    CarModel = driver?.CarScreenName,
                    ClassName = driver?.CarClassShortName,
                    ClassColor = FormatClassColor(driver?.CarClassColor),
                    IRating = driver?.IRating ?? 0,
                    LicenseString = driver?.LicString
                };

                _processor.FuelStrategy.UpdateCompetitor(in sample);

                // Only other cars can fill the leader fields. When the player leads they keep
                // their previous values.
                if (position == 1)
                {
                    leaderCarId = i;
                    data.LeaderCarId = i;
                    data.LeaderCurrentLap = currentLap;
                    data.LeaderLapDistancePercent = lapDistancePercent;
                    data.LeaderBestLapTime = bestLapTime > 0 ? TimeSpan.FromSeconds(bestLapTime) : TimeSpan.Zero;
                    data.LeaderLastLapTime = lastLapTime > 0 ? TimeSpan.FromSeconds(lastLapTime) : TimeSpan.Zero;
                }
            }

            // Player's gap to leader as CarIdxF2Time; only set when another car leads.
            if (leaderCarId >= 0 && carIdxF2Times.Length > myCarIdx)
            {
                data.GapToLeader = carIdxF2Times[myCarIdx];
            }

            // Gaps to the cars directly ahead and behind, keyed off CarIdxPosition.
            var driverPosition = carIdxPositions.Length > myCarIdx ? carIdxPositions[(int)myCarIdx] : 0;
            if (driverPosition > 0)
            {
                var driverF2Time = carIdxF2Times.Length > myCarIdx ? carIdxF2Times[myCarIdx] : 0f;

                var aheadIdx = -1;
                var behindIdx = -1;
                for (var i = 0; i < carIdxPositions.Length; i++)
                {
                    if (i == myCarIdx)
                        continue;
                    var p = carIdxPositions[i];
                    if (p <= 0)
                        continue;
                    // If two cars share a position, the later car index wins.
                    if (p == driverPosition - 1)
                        aheadIdx = i;
                    else if (p == driverPosition + 1)
                        behindIdx = i;
                }

                if (aheadIdx >= 0 && carIdxF2Times.Length > aheadIdx)
                {
                    data.AheadDriverName = FindDriver(drivers, aheadIdx)?.UserName;
                    var aheadF2Time = carIdxF2Times[aheadIdx];
                    var rawGapAhead = driverF2Time - aheadF2Time;
                    // A non-positive raw gap leaves both the field and the EMA state as they were.
                    if (rawGapAhead > 0)
                    {
                        data.GapAhead = SmoothGap(_smoothedGapAhead, rawGapAhead);
                        _smoothedGapAhead = data.GapAhead;
                    }
                }

                if (behindIdx >= 0 && carIdxF2Times.Length > behindIdx)
                {
                    data.BehindDriverName = FindDriver(drivers, behindIdx)?.UserName;
                    // Behind gap = the other car's F2 time minus the player's; positive means the
                    // other car trails.
                    var rawGapBehind = carIdxF2Times[behindIdx] - driverF2Time;
                    if (rawGapBehind > 0)
                    {
                        data.GapBehind = SmoothGap(_smoothedGapBehind, rawGapBehind);
                        _smoothedGapBehind = data.GapBehind;
                    }
                }
            }
        }

        // EMA low-pass on the gap avoids snapshot jitter without masking real position swaps.
        // The first sample (previous zero) seeds it directly.
        private static TimeSpan SmoothGap(TimeSpan previous, float rawSeconds)
        {
            var raw = TimeSpan.FromSeconds(rawSeconds);
            // A previous value of zero means the EMA is unseeded, so the first positive gap is
            // taken as it stands. Callers only pass gaps above zero, so a seeded state never
            // returns to zero until disconnect.
            if (previous == TimeSpan.Zero)
                return raw;
            // Blends one fifth of the new gap into the old one. For example, a previous gap of 2.0
            // s and a raw gap of 3.0 s give 0.2 × 3.0 + 0.8 × 2.0 = 2.2 s.
            return TimeSpan.FromSeconds(
                GapSmoothingAlpha * raw.TotalSeconds + (1 - GapSmoothingAlpha) * previous.TotalSeconds);
        }

        /// <summary>
        /// iRacing reports speed in metres per second; the 3.6 factor yields the displayed kph.
        /// </summary>
        internal static (float Speed, string Unit) CanonicalizeSpeed(float rawSpeedMetersPerSecond)
            => (rawSpeedMetersPerSecond * 3.6f, "kph");

        /// <summary>
        /// Decodes the irsdk SessionFlags bitmask into the individual flag fields. Yellow also covers
        /// the waving-yellow and caution bits.
        /// </summary>
        internal static void ApplySessionFlags(TelemetryData data, uint sessionFlags)
        {
            data.FlagCheckered = (sessionFlags & 0x0001) != 0;
            data.FlagWhite = (sessionFlags & 0x0002) != 0;
            data.FlagGreen = (sessionFlags & 0x0004) != 0;
            data.FlagYellow = (sessionFlags & 0x0008) != 0;
            data.FlagRed = (sessionFlags & 0x0010) != 0;
            // Blue is suppressed while green is shown.
            data.FlagBlue = (sessionFlags & 0x0020) != 0 && !data.FlagGreen;
            data.FlagDebris = (sessionFlags & 0x0040) != 0;
            data.FlagBlack = (sessionFlags & 0x10000) != 0;
            data.FlagDisqualification = (sessionFlags & 0x20000) != 0;
            data.FlagFurled = (sessionFlags & 0x80000) != 0;
            data.FlagOrange = (sessionFlags & 0x100000) != 0;
            // These bits fold into the yellow flag after the plain yellow bit.
            data.FlagYellow = data.FlagYellow || (sessionFlags & 0x0100) != 0;
            data.FlagYellow = data.FlagYellow || (sessionFlags & 0x4000) != 0;
            data.FlagYellow = data.FlagYellow || (sessionFlags & 0x8000) != 0;
            data.YellowFlagSector = 0;
        }

        private static CompetitorPitState ResolveCompetitorPitState(int trackSurface, bool onPitRoad)
        {
            // Known surface codes decide the state directly. For any other code, including 0, the
            // pit-road flag chooses between pit lane and track.
            return trackSurface switch
            {
                1 => CompetitorPitState.InPitBox,
                2 => CompetitorPitState.InPitLane,
                3 => CompetitorPitState.OnTrack,
                -1 => CompetitorPitState.InGarage,
                _ => onPitRoad ? CompetitorPitState.InPitLane : CompetitorPitState.OnTrack
            };
        }

        private static CompetitorFlagState ResolveCompetitorFlagState(int sessionFlags)
        {
            // CarIdxSessionFlags uses the same masks as SessionFlags.
            if ((sessionFlags & 0x0001) != 0)
            {
                return CompetitorFlagState.Checkered;
            }

            if ((sessionFlags & 0x10000) != 0)
            {
                return CompetitorFlagState.Black;
            }

            // 0xC108 is the mask of the four bits ApplySessionFlags treats as yellow.
            if ((sessionFlags & 0xC108) != 0)
            {
                return CompetitorFlagState.Yellow;
            }

            if ((sessionFlags & 0x0002) != 0)
            {
                return CompetitorFlagState.White;
            }

            if ((sessionFlags & 0x0020) != 0)
            {
                return CompetitorFlagState.Blue;
            }

            if ((sessionFlags & 0x0004) != 0)
            {
                return CompetitorFlagState.Green;
            }

            return CompetitorFlagState.None;
        }

        // Class colour arrives as a hex string such as "0xFF3366CC" (or a decimal number) and is
        // returned as "#RRGGBB"; null or unparseable means no class colour.
        private static string? FormatClassColor(string? rawClassColor)
        {
            var trimmed = rawClassColor?.Trim() ?? string.Empty;
            int argb;
            var parsed = trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.TryParse(trimmed.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out argb)
                : int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out argb);
            if (!parsed)
            {
                return null;
            }

            // Masking drops the alpha byte, so "0xFF3366CC" gives "#3366CC". An empty or null
            // input fails to parse and returns null.
            return $"#{argb & 0xFFFFFF:X6}";
        }

        private static float ReadTireTemperature(IRacingTelemetrySample telemetry, string corner)
        {
            // Uses the tempL/M/R channels when published, else tempCL/CM/CR; averages the three zones.
            var zonePrefix = telemetry.ContainsKey(corner + "tempM") ? "temp" : "tempC";
            var left = TryGetValue(telemetry, corner + zonePrefix + "L", 0f);
            var middle = TryGetValue(telemetry, corner + zonePrefix + "M", 0f);
            var right = TryGetValue(telemetry, corner + zonePrefix + "R", 0f);
            return (left + middle + right) / 3f;
        }

        // Reads a channel, converting between the numeric and bool types iRacing uses; a missing or
        // unreadable channel yields the default.
        private static T TryGetValue<T>(IRacingTelemetrySample telemetry, string key, T defaultValue)
        {
            try
            {
                if (telemetry.ContainsKey(key))
                {
                    var value = telemetry[key];

                    // An exact type match returns first. The casts below cover only the listed
                    // numeric and bool pairs; any other pair returns the default.
                    if (value is T compatible)
                    {
                        return compatible;
                    }

                    if (typeof(T) == typeof(float) && value is double numericDouble)
                    {
                        return (T)(object)(float)numericDouble;
                    }

                    if (typeof(T) == typeof(float) && value is int numericInt)
                    {
                        return (T)(object)(float)numericInt;
                    }

                    if (typeof(T) == typeof(int) && value is float numericFloat)
                    {
                        // Float to int truncates toward zero, so 2.7 gives 2.
                        return (T)(object)(int)numericFloat;
                    }

                    if (typeof(T) == typeof(bool) && value is int intValue)
                    {
                        // Any non-zero int reads as true.
                        return (T)(object)(intValue != 0);
                    }

                    if (typeof(T) == typeof(int) && value is bool boolValue)
                    {
                        return (T)(object)(boolValue ? 1 : 0);
                    }

                    if (typeof(T) == typeof(float) && value is bool floatBool)
                    {
                        return (T)(object)(floatBool ? 1f : 0f);
                    }
                }
            }
            catch
            {
                // Ignore and return default
            }

            return defaultValue;
        }

        private (string? Name, string? NameShort, string? Path) GetMyCarName(IRacingDataSample data)
        {
            var driverInfo = data.SessionData.DriverInfo;
            var driver = FindDriver(driverInfo.Drivers, driverInfo.DriverCarIdx.GetValueOrDefault());
            return (driver?.CarScreenName, driver?.CarScreenNameShort, driver?.CarPath);
        }

        // iRacing adds and removes entrants while a session runs, so the lookup re-checks the
        // driver list reference each call rather than trusting the per-session cache.
        private IRacingDriver? FindDriver(IRacingDriver[] drivers, long carIdx)
        {
            IndexDrivers(drivers);
            // An unknown index returns null, so callers get null names and the default rating.
            return _driversByCarIdx.GetValueOrDefault((int)carIdx);
        }

        // Walks a freshly loaded driver list once: builds the carIdx->driver lookup and the entrant count.
        private void IndexDrivers(IRacingDriver[] drivers)
        {
            // The index is rebuilt only for a new array reference. Changes made inside the same
            // array are not seen.
            if (ReferenceEquals(drivers, _indexedDrivers))
            {
                return;
            }

            _driversByCarIdx = new Dictionary<int, IRacingDriver>(drivers.Length);
            _entrantCount = 0;
            foreach (var driver in drivers)
            {
                // If two entries share a CarIdx, the later one wins.
                _driversByCarIdx[driver.CarIdx.GetValueOrDefault()] = driver;
                // Pace car and spectators stay in the lookup but are not counted as entrants.
                if (driver.CarIsPaceCar != true && driver.IsSpectator != true)
                {
                    _entrantCount++;
                }
            }

            _indexedDrivers = drivers;
        }

        private void OnConnected()
        {
            logger.LogInformation("Connected to iRacing telemetry.");
        }

        internal void OnDisconnected()
        {
            logger.LogInformation("Disconnected from iRacing telemetry.");
            // Every per-session state is cleared before the sentinel is posted, so the next
            // connection starts like a first frame.
            _processor.Reset();
            _lastSessionTime = null;
            _sectorTimer.Reset();
            _appliedSplitTimeInfo = null;
            _lastSessionNum = -1;
            _cleanLapNumber = -1;
            _fullPedalLinePressure = 0;
            _derivedBrakeBias = 0f;
            ResetPitStopCount();
            _smoothedGapAhead = TimeSpan.Zero;
            _smoothedGapBehind = TimeSpan.Zero;
            _fuelRateSeeded = false;
            _smoothedFuelLitersPerHour = 0;
            // Post a single null sentinel so downstream consumers see an explicit "no iRacing session" rather than
            // stale frames from the last real tick lingering in TelemetryQueue.
            var nullTelemetry = new TelemetryData { IsNull = true, SimId = Id };
            TelemetryQueue.AddOrUpdate(nullTelemetry);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cleared first so the feed loop stops at its next frame.
                _isRunning = false;

                if (_iRacingConnection != null)
                {
                    // Handlers are detached before disposal, so a late disconnect event cannot
                    // post a sentinel afterwards.
                    _iRacingConnection.Connected -= OnConnected;
                    _iRacingConnection.Disconnected -= OnDisconnected;
                    _iRacingConnection.Dispose();
                    _iRacingConnection = null;
                }

                logger.LogInformation("RacingTelemetryApi disposed.");
            }

            base.Dispose(disposing);
        }
    }
}
