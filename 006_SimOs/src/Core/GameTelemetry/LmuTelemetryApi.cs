/*
 * Runs a background loop that connects to the LMU shared-memory reader, waits for each frame, and
 * reads telemetry, vehicle scoring, session scoring, the competitor list and FFB torque in one
 * call. Each successful read goes first to TrackLapEdge, which detects lap roll-overs and feeds
 * the fuel and tyre availability resolvers. BuildFrame then fills a rented TelemetryData that is
 * queued, and ProcessFfb turns the same telemetry into an FFB frame when an FFB queue was
 * supplied. Lap, fuel, smoothed-gap and processor state carry across frames and are cleared by
 * ResetReader after a read error, so a reconnect starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Core.GameTelemetry.Lmu;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Ffb;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Le Mans Ultimate telemetry API. Reads the LMU shared memory (<see cref="LmuSharedMemoryReader"/>) and maps it to the
/// canonical <see cref="TelemetryData"/> the rest of the dashboard consumes. While listening it retries the connection
/// until the game's shared memory is available.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IGameTelemetryApi), Key = "lmu")]
public class LmuTelemetryApi : TelemetryApiBase
{
    /// <summary>
    /// Constructor arguments for the two availability resolvers below: litres for fuel, a fraction
    /// for tyres.
    /// </summary>
    private const float FuelNoiseLitres = 0.1f;
    private const float TireNoiseFraction = 0.005f;

    private readonly ILoggerAdapter<LmuTelemetryApi> _logger;
    private readonly SimOs.Core.IFfbFrameQueue? _ffbQueue;
    private readonly RaceFlagChangeLog _flagLog = new();
    private readonly TelemetryProcessor _processor = new();

    /// <summary>
    /// Each resolver gets one sample per completed lap through FeedLap, and BuildFrame reads its
    /// result every frame for FuelMult and TireMult.
    /// </summary>
    private readonly ConsumableAvailabilityResolver _fuelAvailability = new(FuelNoiseLitres);
    private readonly ConsumableAvailabilityResolver _tireAvailability = new(TireNoiseFraction);

    /// <summary>
    /// Volatile because Dispose clears it on another thread while the listen task reads it.
    /// </summary>
    private volatile bool _isRunning;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;
    private LmuSharedMemoryReader? _reader;

    /// <summary>
    /// Zero means no lap has been seen yet, so TrackLapEdge skips the first observed lap rather
    /// than treating a mid-session connect as a roll-over.
    /// </summary>
    private int _prevLap;
    private float _lastFuel;

    public LmuTelemetryApi(
        ILoggerAdapter<LmuTelemetryApi> logger,
        IAsyncFrameAwareQueue<TelemetryData> telemetryQueue,
        SimOs.Core.IFfbFrameQueue? ffbQueue = null)
        : base(telemetryQueue)
    {
        _logger = logger;
        _ffbQueue = ffbQueue;
        Id = "lmu";
    }

    internal bool IsListening => _isRunning;

    public override string GetDisplayName() => "Le Mans Ultimate";

    public override Task InitializeAsync()
    {
        // The mapping is created lazily once the game's shared memory appears.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once; the loop runs on the thread pool until Dispose clears _isRunning or cancels
    /// the token.
    /// </summary>
    public override Task StartListing()
    {
        _isRunning = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        _listenTask = Task.Run(async () =>
        {
            while (_isRunning)
            {
                try
                {
                    // The reader is created lazily. A failed connect is disposed and retried every
                    // 500 ms, so the service can start before the game does.
                    if (_reader == null)
                    {
                        _reader = new LmuSharedMemoryReader();
                        if (!_reader.TryConnect())
                        {
                            _reader.Dispose();
                            _reader = null;
                            await Task.Delay(500, token);
                            continue;
                        }

                        _logger.LogInformation("Connected to Le Mans Ultimate telemetry.");
                    }

                    // The 250 ms timeout sends the loop back to check _isRunning, so shutdown is
                    // noticed even when no frames arrive.
                    if (!_reader.WaitFrame(250, token))
                        continue;

                    if (_reader.TryReadFull(out var t, out var v, out var s, out var competitors, out var ffbTorque))
                    {
                        // Must run before BuildFrame. It compares fuel with the previous frame's
                        // _lastFuel before overwriting it, and a lap close updates the resolvers
                        // before this frame's multipliers are read.
                        TrackLapEdge(t, v);

                        var data = BuildFrame(t, v, s, competitors);
                        TelemetryQueue.AddOrUpdate(data);
                        // Uses the DrivingState just resolved on the frame, so the FFB queue and
                        // the dashboard agree on the state.
                        ProcessFfb(t, ffbTorque, data.DrivingState);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from WaitFrame or Task.Delay during Dispose ends the loop
                    // instead of being logged as an error.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error reading Le Mans Ultimate telemetry: " + ex.Message);
                    // Any other failure drops the reader and all lap history, then backs off 500
                    // ms before reconnecting.
                    ResetReader();
                    try { await Task.Delay(500, token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        });

        return Task.CompletedTask;
    }

    public override Task<TelemetryData> ReadTelemetryDataAsync()
    {
        // Push-based: the agent drives frames off the mapped file, not this poll.
        return Task.FromResult(TelemetryData.NullData());
    }

    /// <summary>Maps the already-read LMU structures into the dashboard telemetry frame.</summary>
    internal TelemetryData BuildFrame(
        LmuTelemInfoV01 t,
        LmuVehicleScoringInfoV01 v,
        LmuScoringInfoV01 s,
        IReadOnlyList<LmuCompetitor> competitors)
    {
        // The frame comes from the processor's Rent and is passed through Process before being
        // returned.
        var data = _processor.Rent();
        data.SimId = Id;
        data.IsNull = false;
        data.DrivingState = RFactor2TelemetryApiBase.ResolveDrivingState(v.mControl);

        LmuTelemetryMapper.Map(t, v, s, data);

        // Race flags are decoded onto the frame by the mapper; surface the changes in the log.
        _flagLog.Observe(_logger, Id, data, s.mGamePhase, s.mYellowFlagState);

        // A zero or negative gap leaves both the frame's GapAhead as already set and the smoothed
        // value unchanged.
        if (v.mTimeBehindNext > 0)
        {
            data.GapAhead = RacingTelemetryMath.SmoothGap(_smoothedGapAhead, v.mTimeBehindNext);
            _smoothedGapAhead = data.GapAhead;
        }

        // Cleared first so a frame with no car at the adjacent place carries null. For example, a
        // player in 3rd takes the names of the cars in 2nd and 4th; a leader gets no ahead name.
        data.AheadDriverName = null;
        data.BehindDriverName = null;
        foreach (var veh in competitors)
        {
            if (veh.Place == v.mPlace - 1) data.AheadDriverName = veh.DriverName;
            else if (veh.Place == v.mPlace + 1) data.BehindDriverName = veh.DriverName;
        }

        FillSessionTiming(in s, in v, data);
        FillCompetitorTracking(competitors, in s, data);

        // 1 unless the resolver reports the consumable as Unlimited, in which case it is 0.
        data.FuelMult = _fuelAvailability.Resolve().Constraint != ConsumableConstraint.Unlimited ? 1 : 0;
        data.TireMult = _tireAvailability.Resolve().Constraint != ConsumableConstraint.Unlimited ? 1 : 0;

        // Runs last so the processor sees every field filled above.
        _processor.Process(data);
        return data;
    }

    /// <summary>
    /// Does nothing without an FFB queue. Steering fraction times 540 gives degrees (0.5 → 270).
    /// Accelerations are divided by 9.81 into g, with lateral and longitudinal sign-flipped.
    /// Rotations go from rad/s to deg/s, and speed is the magnitude of local velocity ((3,0,4) →
    /// 5).
    /// </summary>
    internal void ProcessFfb(in LmuTelemInfoV01 t, float ffbTorque, SimOs.Models.TelemetryDrivingState drivingState = SimOs.Models.TelemetryDrivingState.Unknown)
    {
        if (_ffbQueue == null) return;

        var gameData = new GameFfbData
        {
            SteeringTorquePercent = ffbTorque,
            SteeringTorque = ffbTorque * 10.0f,
            TimestampTicks = System.Diagnostics.Stopwatch.GetTimestamp(),
            SteeringShaftTorque = (float)t.mSteeringShaftTorque,
            SteeringAngle = (float)(t.mFilteredSteering * 540.0),
            LateralAccel = (float)(-t.mLocalAccel.x / 9.81),
            LongitudinalAccel = (float)(-t.mLocalAccel.z / 9.81),
            VerticalAccel = (float)(t.mLocalAccel.y / 9.81),
            YawRate = (float)(t.mLocalRot.y * 180.0 / Math.PI),
            RollRate = (float)(t.mLocalRot.z * 180.0 / Math.PI),
            PitchRate = (float)(t.mLocalRot.x * 180.0 / Math.PI),
            Speed = (float)Math.Sqrt(t.mLocalVel.x * t.mLocalVel.x + t.mLocalVel.y * t.mLocalVel.y + t.mLocalVel.z * t.mLocalVel.z),
            VelocityX = (float)t.mLocalVel.x,
            VelocityY = (float)t.mLocalVel.y,
            VelocityZ = (float)t.mLocalVel.z,
            SessionTime = t.mElapsedTime,
            FrontLeft = ExtractWheelData(t.mWheel, 0),
            FrontRight = ExtractWheelData(t.mWheel, 1),
            RearLeft = ExtractWheelData(t.mWheel, 2),
            RearRight = ExtractWheelData(t.mWheel, 3),
            CollisionForce = (float)t.mLastImpactMagnitude,
        };

        // Grip is stored as one minus the axle's average grip fraction. Front wheels at 0.9 and
        // 0.7 average 0.8, giving FrontGrip 0.2. With fewer than four wheels both stay at their
        // defaults.
        if (t.mWheel != null && t.mWheel.Length >= 4)
        {
            float frontGrip = (float)((t.mWheel[0].mGripFract + t.mWheel[1].mGripFract) / 2.0);
            float rearGrip = (float)((t.mWheel[2].mGripFract + t.mWheel[3].mGripFract) / 2.0);
            gameData = gameData with { FrontGrip = 1.0f - frontGrip, RearGrip = 1.0f - rearGrip };
        }

        // Post-increment gives each frame the next number; as a uint it wraps to 0 after its
        // maximum.
        var frame = FfbFrame.FromGame(gameData, _ffbSequenceNumber++);
        _ffbQueue.EnqueueForDrivingState(frame, drivingState);
    }

    private static WheelData ExtractWheelData(LmuTelemWheelV01[]? wheels, int index)
    {
        // A null array or out-of-range index yields WheelData.Empty. Tyre temperature uses element
        // 1 of mTemperature converted from Kelvin, or 0 if there are fewer than two elements.
        if (wheels == null || index >= wheels.Length) return WheelData.Empty;
        var w = wheels[index];
        return new WheelData
        {
            LateralForce = (float)w.mLateralForce,
            LongitudinalForce = (float)w.mLongitudinalForce,
            TireLoad = (float)w.mTireLoad,
            SlipAngle = RacingTelemetryMath.CalculateSlipAngle(w.mLateralPatchVel, w.mLateralGroundVel, w.mLongitudinalGroundVel),
            SlipRatio = RacingTelemetryMath.CalculateSlipRatio(w.mLongitudinalPatchVel, w.mLongitudinalGroundVel),
            SuspensionTravel = (float)w.mSuspensionDeflection,
            SuspensionVelocity = 0f,
            TireTemp = w.mTemperature != null && w.mTemperature.Length > 1 ? RacingTelemetryMath.KelvinToCelsius(w.mTemperature[1]) : 0f,
            BrakeTemp = (float)w.mBrakeTemp,
            BrakePressure = (float)w.mBrakePressure,
        };
    }

    private void FillSessionTiming(in LmuScoringInfoV01 info, in LmuVehicleScoringInfoV01 player, TelemetryData data)
    {
        var sessionType = info.mSession;
        // Session codes 1–4, 5–8 and 10–13 each collapse to one label; anything outside 0–13
        // becomes "Unknown".
        data.SessionType = sessionType switch
        {
            0 => "Test Day",
            1 or 2 or 3 or 4 => "Practice",
            5 or 6 or 7 or 8 => "Qualifying",
            9 => "Warmup",
            10 or 11 or 12 or 13 => "Race",
            _ => "Unknown",
        };

        float endET = (float)info.mEndET;
        float curET = (float)info.mCurrentET;
        // Only set when the end lies ahead and below 999999. End 3600 and current 1200 give 2400
        // remaining and a duration of 3600; otherwise both fields keep their prior values.
        if (endET > curET && endET < 999999.0f)
        {
            data.SessionTimeRemaining = endET - curET;
            data.SessionDuration = endET;
        }

        bool isRaceSession = sessionType >= 10 && sessionType <= 13;
        // A timed race needs a race code (10–13), a lap limit of 0 or at least 999, and an end
        // time between 0 and 999999.
        bool noLapLimit = info.mMaxLaps == 0 || info.mMaxLaps >= 999;
        bool hasTimeRemaining = endET > 0 && endET < 999999.0f;

        data.IsTimedRace = isRaceSession && noLapLimit && hasTimeRemaining;

        data.PlayerCarId = player.mID;
        _processor.FuelStrategy.SetPlayerCarId(player.mID);
        // Reads InPitLane as set by LmuTelemetryMapper.Map, so this must run after the mapping.
        data.IsCleanLap = !data.InPitLane && player.mCountLapFlag == 2;
    }

    private void FillCompetitorTracking(IReadOnlyList<LmuCompetitor> competitors, in LmuScoringInfoV01 info, TelemetryData data)
    {
        foreach (var veh in competitors)
        {
            // Lap distance is divided by the track length from session info: 2500 of 5000 gives
            // 0.5, and a zero length gives 0.
            int currentLap = veh.TotalLaps + 1;
            float lapDistPct = info.mLapDist > 0 ? (float)(veh.LapDist / info.mLapDist) : 0f;
            float lastLapTimeFloat = (float)veh.LastLapTime;
            float bestLapTimeFloat = (float)veh.BestLapTime;

            var sample = BuildCompetitorSample(veh, info, currentLap, lapDistPct);
            _processor.FuelStrategy.UpdateCompetitor(in sample);

            // Leader fields are written only by the competitor in place 1; with no such entry they
            // keep their prior values.
            if (veh.Place == 1)
            {
                data.LeaderCarId = veh.Id;
                data.LeaderCurrentLap = currentLap;
                data.LeaderLapDistancePercent = lapDistPct;
                data.LeaderBestLapTime = bestLapTimeFloat > 0
                    ? TimeSpan.FromSeconds(bestLapTimeFloat) : TimeSpan.Zero;
                data.LeaderLastLapTime = lastLapTimeFloat > 0
                    ? TimeSpan.FromSeconds(lastLapTimeFloat) : TimeSpan.Zero;
            }
        }
    }

    /// <summary>
    /// Builds the per-competitor <see cref="CompetitorSample"/> from an <see cref="LmuCompetitor"/>.
    /// Sector boundaries arrive as cumulative seconds since lap start; we derive per-lap split times by subtracting the
    /// preceding boundary. A value that is not positive means "unknown" and yields <c>null</c>.
    /// </summary>
    internal static CompetitorSample BuildCompetitorSample(in LmuCompetitor veh, in LmuScoringInfoV01 info, int currentLap, float lapDistPct)
    {
        // Current sector boundaries at 30 and 65 give splits of 30 and 35. Sector 3 comes from the
        // last completed lap: a lap time of 100 and a sector-2 boundary of 68 give 32.
        var sample = new CompetitorSample
        {
            CarId = veh.Id,
            Position = veh.Place,
            CurrentLap = currentLap,
            LapsCompleted = veh.TotalLaps,
            LapDistancePercent = lapDistPct,
            LastLapTime = (float)veh.LastLapTime,
            BestLapTime = (float)veh.BestLapTime,
            SessionTime = (float)info.mCurrentET,
            GapToLeader = (float)veh.TimeBehindLeader,
            PitStopCount = veh.PitStopCount,
            DriverName = veh.DriverName,
            CarModel = veh.VehicleName,
            ClassName = veh.VehicleClass,
            WorldPositionX = (float)veh.PositionX,
            WorldPositionY = (float)veh.PositionY,
            WorldPositionZ = (float)veh.PositionZ,
            PitState = ResolveCompetitorPitState(veh.InPits, veh.PitState, veh.InGarageStall),
            FlagState = ResolveCompetitorFlagState(veh.Flag),
            CurrentSector = veh.Sector switch
            {
                1 => 1,
                2 => 2,
                0 => 3, // LMU numbers the last sector 0
                _ => 0,
            },
            SectorTime1 = veh.CurSector1 > 0 ? (float)veh.CurSector1 : null,
            SectorTime2 = veh.CurSector2 > veh.CurSector1 ? (float)(veh.CurSector2 - veh.CurSector1) : null,
            SectorTime3 = veh.LastLapTime > 0 && veh.LastSector2 > 0 ? (float)(veh.LastLapTime - veh.LastSector2) : null,
            BestSectorTime1 = veh.BestSector1 > 0 ? (float)veh.BestSector1 : null,
            BestSectorTime2 = veh.BestSector2 > veh.BestSector1 ? (float)(veh.BestSector2 - veh.BestSector1) : null,
            BestSectorTime3 = veh.BestLapTime > 0 && veh.BestSector2 > 0 ? (float)(veh.BestLapTime - veh.BestSector2) : null,
        };

        return sample;
    }

    private static CompetitorPitState ResolveCompetitorPitState(bool inPits, byte pitState, bool inGarageStall)
    {
        // The garage stall takes precedence over the pit flag. Inside the pits, an unlisted
        // pitState counts as being in the pit lane.
        if (inGarageStall)
            return CompetitorPitState.InGarage;
        if (!inPits)
            return CompetitorPitState.OnTrack;

        return pitState switch
        {
            1 or 2 => CompetitorPitState.EnteringPits,
            3 => CompetitorPitState.InPitBox,
            4 => CompetitorPitState.ExitingPits,
            _ => CompetitorPitState.InPitLane,
        };
    }

    private static CompetitorFlagState ResolveCompetitorFlagState(byte flag)
    {
        // Only 6 maps to Blue; 0 and every other value report Green.
        return flag switch
        {
            0 => CompetitorFlagState.Green,
            6 => CompetitorFlagState.Blue,
            _ => CompetitorFlagState.Green,
        };
    }

    internal void FeedLap(float fuel, float tire, bool confounded)
    {
        // Both resolvers get the same confounded flag, so a pit lap, an invalid lap or a refuel is
        // marked for fuel and tyres alike.
        _fuelAvailability.OnLap(fuel, confounded);
        _tireAvailability.OnLap(tire, confounded);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _isRunning = false;
            _cts?.Cancel();

            bool stopped;
            // Waits up to two seconds for the loop. A faulted or cancelled task surfaces as
            // AggregateException and counts as stopped. If the loop is still running, the reader
            // and token source are left alone so they are not disposed while in use.
            try { stopped = _listenTask == null || _listenTask.Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException) { stopped = true; }

            if (stopped)
            {
                _reader?.Dispose();
                _reader = null;
                _cts?.Dispose();
                _cts = null;
            }

            // A null frame is published whether or not the loop stopped, so consumers see the sim
            // go away.
            var nullData = new TelemetryData { IsNull = true, SimId = Id };
            TelemetryQueue.AddOrUpdate(nullData);
            _logger.LogInformation($"{GetType().Name} disposed.");
        }
        base.Dispose(disposing);
    }

    /// <summary>Detects a lap roll-over to close laps and feed fuel and tyre availability.</summary>
    internal void TrackLapEdge(LmuTelemInfoV01 t, LmuVehicleScoringInfoV01 v)
    {
        int lap = v.mTotalLaps + 1;
        // A roll-over is lap rising above a non-zero previous lap; going from 5 to 6 closes lap 5.
        // Tyre life uses the worst of the four wheels' wear.
        if (lap > _prevLap && _prevLap > 0)
        {
            if (t.mWheel is { Length: >= 4 })
            {
                float worstWear = Math.Max(
                    Math.Max((float)t.mWheel[0].mWear, (float)t.mWheel[1].mWear),
                    Math.Max((float)t.mWheel[2].mWear, (float)t.mWheel[3].mWear));

                float tire = RacingTelemetryMath.TireLifeFromWear(worstWear);
                // A fuel level above the previous frame's means fuel was added, so the lap's
                // consumption is confounded and marked as such.
                bool newFuel = (float)t.mFuel > _lastFuel;
                bool confounded = v.mInPits || t.mLapInvalidated || newFuel;

                FeedLap((float)t.mFuel, tire, confounded);
            }
        }
        // Updated every frame, including when the lap count falls, so the next rise is measured
        // from the new value.
        _prevLap = lap;
        _lastFuel = (float)t.mFuel;
    }

    private void ResetReader()
    {
        _reader?.Dispose();
        _reader = null;

        // Zeroing returns TrackLapEdge to its first-frame state after a reconnect.
        _prevLap = 0;
        _lastFuel = 0f;
        _smoothedGapAhead = TimeSpan.Zero;
        _processor.Reset();

        _fuelAvailability.Reset();
        _tireAvailability.Reset();
    }

    private uint _ffbSequenceNumber;
    /// <summary>
    /// Shared between BuildFrame's gap smoothing and ResetReader.
    /// </summary>
    private TimeSpan _smoothedGapAhead;
}
