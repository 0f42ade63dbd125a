/*
 * Polls the rFactor 2 shared-memory maps on a background loop and turns each readable frame into a
 * TelemetryData pushed onto the telemetry queue, plus an optional force-feedback frame. Each tick
 * it connects if needed, then copies the telemetry and scoring buffers using their version
 * counters, so a half-written copy is dropped. It then finds the player's car and fills the frame
 * from both buffers and from a cached extended snapshot. Subclasses adjust the result through
 * virtual hooks. Any exception during a read disconnects: views are released, per-session state is
 * reset and a null frame is published. InitializeAsync should run before StartListing so the first
 * elapsed-time delta starts from a real clock reading.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using SimOs.Core.GameTelemetry.Fuel;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Ffb;
using rF2SMMonitor.rFactor2Data;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Shared telemetry provider for rFactor2 and rFactor2-based games (LMU).
/// Reads rF2 shared memory maps and maps data to SimOS TelemetryData.
/// </summary>
public abstract class RFactor2TelemetryApiBase : TelemetryApiBase
{
    /// <summary>
    /// Pooled frame source: Rent supplies the instance filled each tick, Process runs before it is
    /// queued, and Reset is called on disconnect.
    /// </summary>
    private readonly TelemetryProcessor _processor = new TelemetryProcessor();
    /// <summary>
    /// Named shared-memory objects opened by name with MemoryMappedFile.OpenExisting; telemetry and
    /// scoring are required, while extended and force feedback are optional.
    /// </summary>
    private const string TelemetryMapFileName = @"$rFactor2SMMP_Telemetry$";
    private const string ScoringMapFileName = @"$rFactor2SMMP_Scoring$";
    private const string ExtendedMapFileName = @"$rFactor2SMMP_Extended$";
    private const string ForceFeedbackMapFileName = @"$rFactor2SMMP_ForceFeedback$";

    private readonly ILoggerAdapter _logger;
    private readonly IFfbFrameQueue? _ffbQueue;
    /// <summary>
    /// Passed the game phase, yellow state and finished frame on every tick, after the flag fields
    /// are set.
    /// </summary>
    private readonly RaceFlagChangeLog _flagLog = new RaceFlagChangeLog();

    protected RFactor2TelemetryApiBase(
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

    public abstract override string GetDisplayName();

    /// <summary>
    /// Reports whether the poll loop is meant to run, not whether the maps are open.
    /// </summary>
    internal bool IsListening => _isRunning;

    /// <summary>
    /// Process name handed to SimProcessVersion on connect to fill SimBuild; subclasses for other
    /// rF2-based titles can override it.
    /// </summary>
    protected virtual string ProcessName => "rFactor2";

    /// <summary>
    /// Incremented for every FFB frame sent; as an unchecked uint it wraps to zero after its
    /// maximum.
    /// </summary>
    private uint _ffbSequenceNumber = 0;
    /// <summary>
    /// Last extended and FFB copies that passed the version check. They are reused when a later
    /// read is torn, and cleared on disconnect.
    /// </summary>
    private rF2Extended? _lastExtended;
    private rF2ForceFeedback? _lastFfb;
    /// <summary>
    /// Wall-clock reading from the previous tick; the gap between two readings becomes
    /// ElapsedTimeDelta.
    /// </summary>
    private DateTime _lastElapsedTimeClock;
    /// <summary>
    /// Smoothing state for the gaps. Each published gap feeds back in as the previous value, and
    /// both reset to zero on disconnect.
    /// </summary>
    private TimeSpan _smoothedGapAhead;
    private TimeSpan _smoothedGapBehind;
    private string? _simBuild;
    /// <summary>SimOS-owned monotonic session clock.</summary>
    private TimeSpan _elapsedTimeTotal = TimeSpan.Zero;

    /// <summary>
    /// Copies tried per buffer per tick before the frame is skipped.
    /// </summary>
    private const int MaxConsistentReadAttempts = 4;

    private MemoryMappedViewAccessor? _telemetryAccessor;
    private MemoryMappedFile? _telemetryMapFile;
    private MemoryMappedViewAccessor? _scoringAccessor;
    private MemoryMappedFile? _scoringMapFile;
    private MemoryMappedViewAccessor? _extendedAccessor;
    private MemoryMappedFile? _extendedMapFile;
    private MemoryMappedViewAccessor? _ffbAccessor;
    private MemoryMappedFile? _ffbMapFile;
    private Task? _listenTask;
    /// <summary>
    /// Volatile because the background loop reads these flags while Dispose and Disconnect may set
    /// them from another thread.
    /// </summary>
    private volatile bool _isConnected;
    private volatile bool _isRunning;

    /// <summary>
    /// Only InitializeAsync resets the session clock; Disconnect does not. After a reconnect, the
    /// first delta therefore includes the time spent disconnected.
    /// </summary>
    public override Task InitializeAsync()
    {
        _lastElapsedTimeClock = DateTime.UtcNow;
        _elapsedTimeTotal = TimeSpan.Zero;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts a fire-and-forget loop and returns at once. While disconnected it retries TryConnect
    /// on every tick. A read exception calls Disconnect, so the next tick reconnects.
    /// </summary>
    public override Task StartListing()
    {
        _isRunning = true;
        _listenTask = Task.Run(async () =>
        {
            while (_isRunning)
            {
                if (!_isConnected)
                    TryConnect();

                if (_isConnected)
                {
                    try
                    {
                        ProcessTelemetryUpdate();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Error reading rF2 telemetry: {ex.Message}");
                        Disconnect();
                    }
                }

                // ~60 Hz poll.
                await Task.Delay(16);
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a null frame; live frames reach consumers only through TelemetryQueue.
    /// </summary>
    public override Task<TelemetryData> ReadTelemetryDataAsync()
    {
        return Task.FromResult(TelemetryData.NullData());
    }

    /// <summary>
    /// Wheel indices 0 to 3 are front-left, front-right, rear-left and rear-right. The caller
    /// checks that at least four wheels exist before calling. Tire temperature uses element 1 of
    /// mTemperature.
    /// </summary>
    protected virtual void ProcessTireData(rF2Wheel[] wheels, TelemetryData data)
    {
        data.TireTempFrontLeft = RacingTelemetryMath.KelvinToCelsius(wheels[0].mTemperature[1]);
        data.TireTempFrontRight = RacingTelemetryMath.KelvinToCelsius(wheels[1].mTemperature[1]);
        data.TireTempRearLeft = RacingTelemetryMath.KelvinToCelsius(wheels[2].mTemperature[1]);
        data.TireTempRearRight = RacingTelemetryMath.KelvinToCelsius(wheels[3].mTemperature[1]);

        data.TireWearFrontLeft = RacingTelemetryMath.TireLifeFromWear(wheels[0].mWear);
        data.TireWearFrontRight = RacingTelemetryMath.TireLifeFromWear(wheels[1].mWear);
        data.TireWearRearLeft = RacingTelemetryMath.TireLifeFromWear(wheels[2].mWear);
        data.TireWearRearRight = RacingTelemetryMath.TireLifeFromWear(wheels[3].mWear);

        data.BrakeTempFrontLeft = (float)wheels[0].mBrakeTemp;
        data.BrakeTempFrontRight = (float)wheels[1].mBrakeTemp;
        data.BrakeTempRearLeft = (float)wheels[2].mBrakeTemp;
        data.BrakeTempRearRight = (float)wheels[3].mBrakeTemp;
    }

    /// <summary>
    /// Pit limit is converted from m/s to km/h only when positive; for example, 16.67 m/s becomes
    /// about 60 km/h. Otherwise PitSpeedLimit is not assigned.
    /// </summary>
    protected virtual void ProcessExtendedData(rF2Extended extended, TelemetryData data)
    {
        if (extended.mCurrentPitSpeedLimit > 0)
            data.PitSpeedLimit = extended.mCurrentPitSpeedLimit * 3.6f;

        // TC/ABS from physics options
        data.TractionControlLevel = (int)extended.mPhysics.mTractionControl;
        data.AbsLevel = (int)extended.mPhysics.mAntiLockBrakes;
    }

    /// <summary>
    /// The base fills session timing through the private FillSessionTiming, so an override that
    /// skips the base call leaves those fields unset.
    /// </summary>
    protected virtual void ProcessSessionInfo(rF2Scoring scoring, rF2VehicleScoring playerScoring, TelemetryData data)
    {
        FillSessionTiming(data, scoring, playerScoring);
    }

    /// <summary>
    /// The base returns the raw value unchanged.
    /// </summary>
    protected virtual double? ValidateField(string fieldName, double rawValue)
    {
        return rawValue;
    }

    /// <summary>
    /// Runs after all rF2 mapping and before the processor, so an override can overwrite any field.
    /// </summary>
    protected virtual void ApplyVendorTelemetry(TelemetryData data)
    {
    }

    /// <summary>
    /// Called inside Disconnect after the views are released and the processor is reset, and before
    /// the null frame is queued.
    /// </summary>
    protected virtual void OnDisconnected()
    {
    }

    /// <summary>
    /// If opening the telemetry or scoring map throws, the outer catch leaves the provider
    /// disconnected and the loop tries again next tick. The extended and FFB maps are opened in
    /// their own try blocks, so their absence never blocks a connection and leaves their accessors
    /// null.
    /// </summary>
    private void TryConnect()
    {
        try
        {
            _telemetryMapFile = MemoryMappedFile.OpenExisting(TelemetryMapFileName);
            _telemetryAccessor = _telemetryMapFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _scoringMapFile = MemoryMappedFile.OpenExisting(ScoringMapFileName);
            _scoringAccessor = _scoringMapFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            try
            {
                _extendedMapFile = MemoryMappedFile.OpenExisting(ExtendedMapFileName);
                _extendedAccessor = _extendedMapFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            }
            catch { /* Optional */ }

            try
            {
                _ffbMapFile = MemoryMappedFile.OpenExisting(ForceFeedbackMapFileName);
                _ffbAccessor = _ffbMapFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            }
            catch { /* LMU may not expose FFB map */ }

            _isConnected = true;
            _simBuild = SimProcessVersion.ForProcess(ProcessName);
            _logger.LogInformation("Connected to rFactor 2 telemetry.");
        }
        catch
        {
            _isConnected = false;
        }
    }

    /// <summary>
    /// Disposes every view and map, clears cached snapshots and smoothing state, and queues a frame
    /// with IsNull set. Consumers therefore see that data stopped, instead of keeping the last live
    /// frame.
    /// </summary>
    private void Disconnect()
    {
        _telemetryAccessor?.Dispose();
        _telemetryMapFile?.Dispose();
        _scoringAccessor?.Dispose();
        _scoringMapFile?.Dispose();
        _extendedAccessor?.Dispose();
        _extendedMapFile?.Dispose();
        _ffbAccessor?.Dispose();
        _ffbMapFile?.Dispose();

        _telemetryAccessor = null;
        _telemetryMapFile = null;
        _scoringAccessor = null;
        _scoringMapFile = null;
        _extendedAccessor = null;
        _lastExtended = null;
        _lastFfb = null;
        _extendedMapFile = null;
        _ffbAccessor = null;
        _ffbMapFile = null;
        _isConnected = false;
        _simBuild = null;
        _processor.Reset();
        OnDisconnected();
        _smoothedGapAhead = TimeSpan.Zero;
        _smoothedGapBehind = TimeSpan.Zero;

        TelemetryData nullData = new TelemetryData()
        {
            IsNull = true,
            SimId = Id
        };

        TelemetryQueue.AddOrUpdate(nullData);
        _logger.LogInformation("Disconnected from rFactor 2 telemetry.");
    }

    /// <summary>
    /// Pins the view's raw pointer and adds PointerOffset, because the view can start partway into
    /// its mapping. Marshal.PtrToStructure copies the bytes into a managed struct, and the pointer
    /// is released in finally even if the copy throws.
    /// </summary>
    internal static unsafe T ReadStruct<T>(MemoryMappedViewAccessor accessor) where T : struct
    {
        byte* ptr = null;
        accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
        try
        {
            return Marshal.PtrToStructure<T>((IntPtr)ptr + (int)accessor.PointerOffset);
        }
        finally
        {
            accessor.SafeMemoryMappedViewHandle.ReleasePointer();
        }
    }

    /// <summary>
    /// Each mapped buffer starts with the version counters mVersionUpdateBegin and
    /// mVersionUpdateEnd; a copy is consistent when both are equal before and after it.
    /// </summary>
    internal static bool TryReadStructConsistent<T>(MemoryMappedViewAccessor accessor, int attempts, out T value) where T : struct
    {
        // Each attempt reads both counters at offsets 0 and 4. If they differ, the writer is
        // mid-update and the loop retries immediately with no delay. After the copy, both counters
        // are read again. For example, if both were 10 before and begin is 11 afterwards, the copy
        // may mix two updates and is discarded.
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            uint begin = accessor.ReadUInt32(0);
            uint end = accessor.ReadUInt32(4);
            if (begin != end)
                continue;

            value = ReadStruct<T>(accessor);
            if (accessor.ReadUInt32(0) == begin && accessor.ReadUInt32(4) == end)
                return true;
        }

        // After every attempt fails, value is default and false tells the caller to skip this
        // buffer.
        value = default;
        return false;
    }

    /// <summary>
    /// On a consistent read the cache is updated; otherwise the previous snapshot is returned,
    /// which is null if no read has ever succeeded.
    /// </summary>
    internal static T? ReadConsistentOrLast<T>(MemoryMappedViewAccessor accessor, ref T? last) where T : struct
    {
        if (TryReadStructConsistent<T>(accessor, MaxConsistentReadAttempts, out var value))
            last = value;
        return last;
    }

    private void ProcessTelemetryUpdate()
    {
        if (_telemetryAccessor == null || _scoringAccessor == null)
            return;

        // A torn telemetry or scoring read skips the whole tick, so no frame is published rather
        // than a mixed one.
        if (!TryReadStructConsistent<rF2Telemetry>(_telemetryAccessor, MaxConsistentReadAttempts, out var telemetry) ||
            !TryReadStructConsistent<rF2Scoring>(_scoringAccessor, MaxConsistentReadAttempts, out var scoring))
            return;

        // Starts from the cached extended snapshot, so the fuel and tire multipliers and the
        // extended fields keep their last values when the extended map is missing or torn.
        rF2Extended? extended = _lastExtended;
        if (_extendedAccessor != null)
            extended = ReadConsistentOrLast(_extendedAccessor, ref _lastExtended);

        if (telemetry.mNumVehicles == 0)
            return;

        // The returned index points into the telemetry vehicle array. The scoring entry is
        // matched separately by vehicle id.
        int playerIdx = FindPlayerIndex(telemetry, scoring);
        if (playerIdx < 0)
            return;

        var vehTelem = telemetry.mVehicles[playerIdx];
        // The scoring entry is looked up by the telemetry vehicle's id. If no id matches, the
        // telemetry index is used as the scoring index.
        var playerScoring = scoring.mVehicles[FindScoringIndex(scoring, vehTelem.mID, playerIdx)];

        var data = _processor.Rent();
        data.SimId = Id;
        data.SimBuild = _simBuild;
        data.IsNull = false;
        data.DrivingState = ResolveDrivingState(playerScoring.mControl);
        // Speed
        double speedMs = Math.Sqrt(
            vehTelem.mLocalVel.x * vehTelem.mLocalVel.x +
            vehTelem.mLocalVel.y * vehTelem.mLocalVel.y +
            vehTelem.mLocalVel.z * vehTelem.mLocalVel.z);
        // Magnitude of the local velocity vector converted from m/s to km/h; for example, 50 m/s
        // gives 180 km/h.
        data.Speed = (float)(speedMs * 3.6);
        data.SpeedUnitOfMeasurement = "kph";

        // Engine
        data.Rpm = (float)vehTelem.mEngineRPM;
        data.MaxRpm = (float)vehTelem.mEngineMaxRPM;
        data.Gear = vehTelem.mGear;

        // Controls
        data.ThrottlePercentage = (float)vehTelem.mFilteredThrottle;
        data.BrakePercentage = (float)vehTelem.mFilteredBrake;
        data.ClutchPercentage = (float)vehTelem.mFilteredClutch;
        data.SteeringAngle = (float)vehTelem.mFilteredSteering; // normalized -1..1

        // Session
        var nowClock = DateTime.UtcNow;
        // The session clock runs on wall time, not game time, so it keeps advancing while the sim
        // is paused. SessionTime carries the game's own value.
        var deltaClock = nowClock - _lastElapsedTimeClock;
        data.ElapsedTimeDelta = deltaClock;
        _elapsedTimeTotal += deltaClock;
        data.ElapsedTime = _elapsedTimeTotal;
        _lastElapsedTimeClock = nowClock;
        data.SessionTime = TimeSpan.FromSeconds(vehTelem.mElapsedTime);

        // Position
        data.Position = (int)playerScoring.mPlace;
        data.TotalCars = scoring.mScoringInfo.mNumVehicles;
        // mTotalLaps counts completed laps, so a car that has finished 3 laps is on lap 4.
        data.CurrentLap = playerScoring.mTotalLaps + 1;
        data.TotalLaps = scoring.mScoringInfo.mMaxLaps;

        // The zero guard prevents division by zero. The value is a fraction, so 2500 m into a 5000
        // m lap gives 0.5.
        if (scoring.mScoringInfo.mLapDist > 0)
            data.LapDistancePercent = (float)(playerScoring.mLapDist / scoring.mScoringInfo.mLapDist);

        if (playerScoring.mLastLapTime > 0)
            data.LastLapTime = TimeSpan.FromSeconds(playerScoring.mLastLapTime);
        if (playerScoring.mBestLapTime > 0)
            data.BestLapTime = TimeSpan.FromSeconds(playerScoring.mBestLapTime);

        // Current lap time from sector times
        if (playerScoring.mCurSector1 > 0 && playerScoring.mCurSector2 > 0)
            data.CurrentLapTime = TimeSpan.FromSeconds(playerScoring.mCurSector2);
        else if (playerScoring.mCurSector1 > 0)
            data.CurrentLapTime = TimeSpan.FromSeconds(playerScoring.mCurSector1);

        if (playerScoring.mEstimatedLapTime > 0)
            data.EstimatedLapTime = TimeSpan.FromSeconds(playerScoring.mEstimatedLapTime);

        // A non-positive gap leaves GapAhead unassigned here and keeps the previous smoothing
        // state.
        if (playerScoring.mTimeBehindNext > 0)
        {
            data.GapAhead = RacingTelemetryMath.SmoothGap(_smoothedGapAhead, playerScoring.mTimeBehindNext);
            _smoothedGapAhead = data.GapAhead;
        }

        // mPlace comparison — raw indices are not grid positions.
        int playerPlace = playerScoring.mPlace;
        int numV = scoring.mScoringInfo.mNumVehicles;
        // The loop is bounded by both the reported count and the array length. For the car one
        // place behind, its own mTimeBehindNext is its gap to the player.
        for (int i = 0; i < numV && i < scoring.mVehicles.Length; i++)
        {
            if (scoring.mVehicles[i].mPlace == playerPlace + 1)
            {
                data.BehindDriverName = RacingTelemetryMath.GetString(scoring.mVehicles[i].mDriverName);
                double gapBehind = scoring.mVehicles[i].mTimeBehindNext;
                if (gapBehind > 0)
                {
                    data.GapBehind = RacingTelemetryMath.SmoothGap(_smoothedGapBehind, gapBehind);
                    _smoothedGapBehind = data.GapBehind;
                }
            }
            if (scoring.mVehicles[i].mPlace == playerPlace - 1)
                data.AheadDriverName = RacingTelemetryMath.GetString(scoring.mVehicles[i].mDriverName);
        }

        // Fuel
        data.FuelLevel = (float)vehTelem.mFuel;
        data.FuelCapacity = (float)vehTelem.mFuelCapacity;
        // The capacity is formatted with no decimals, so 90.4 becomes "f90".
        data.BopSpec = $"f{vehTelem.mFuelCapacity:0}";
        // When no extended snapshot exists, both multipliers default to 1.
        data.FuelMult = ReadFuelMult(extended?.mPhysics.mFuelMult ?? 1);
        data.TireMult = extended?.mPhysics.mTireMult ?? 1;

        // Temps
        data.WaterTemp = (float)vehTelem.mEngineWaterTemp;
        data.OilTemp = (float)vehTelem.mEngineOilTemp;
        data.AirTemp = (float)scoring.mScoringInfo.mAmbientTemp;
        data.TrackTemp = (float)scoring.mScoringInfo.mTrackTemp;

        // Weather
        data.RainIntensity = (float)scoring.mScoringInfo.mRaining;
        data.CloudCover = (float)scoring.mScoringInfo.mDarkCloud;
        float pathWetMin = (float)scoring.mScoringInfo.mMinPathWetness;
        float pathWetMax = (float)scoring.mScoringInfo.mMaxPathWetness;
        // Grip is 1 minus the mean of the minimum and maximum path wetness; for example, 0.2 and
        // 0.4 give 0.7.
        data.TrackGripLevel = 1.0f - ((pathWetMin + pathWetMax) / 2f);

        // Track length
        if (scoring.mScoringInfo.mLapDist > 0)
            data.TrackLengthKm = (float)(scoring.mScoringInfo.mLapDist / 1000.0);

        // Tire data
        if (vehTelem.mWheels is { Length: >= 4 })
            ProcessTireData(vehTelem.mWheels, data);

        if (vehTelem.mFrontTireCompoundName is { Length: > 0 })
            data.TireCompound = RacingTelemetryMath.GetString(vehTelem.mFrontTireCompoundName);

        // Brakes
        data.BrakeBias = 1.0f - (float)vehTelem.mRearBrakeBias;

        // Flags — yellow via mGamePhase + mYellowFlagState.
        byte gamePhase = scoring.mScoringInfo.mGamePhase;
        sbyte yFlagState = scoring.mScoringInfo.mYellowFlagState;
        data.FlagGreen = gamePhase == 5; // rF2 GAMEPHASE_GREEN_FLAG
        data.FlagYellow = gamePhase == 6 || yFlagState > 0; // GAMEPHASE_FULL_COURSE_YELLOW
        data.FlagBlue = playerScoring.mFlag == 6; // blue flag
        data.FlagRed = gamePhase == 7; // GAMEPHASE_RED_FLAG
        data.FlagCheckered = gamePhase == 8; // GAMEPHASE_SESSION_OVER
        _flagLog.Observe(_logger, Id, data, gamePhase, yFlagState);

        if (scoring.mScoringInfo.mSectorFlag is { Length: >= 3 })
        {
            // Only the first sector with a positive flag is recorded, numbered from 1; later
            // flagged sectors are ignored.
            for (int si = 0; si < 3; si++)
            {
                if (scoring.mScoringInfo.mSectorFlag[si] > 0)
                {
                    data.YellowFlagSector = si + 1;
                    break;
                }
            }
        }

        // Pit
        data.InPitLane = playerScoring.mInPits != 0;
        data.InPitBox = playerScoring.mPitState == 3; // stopped in box
        data.PitLimiterActive = vehTelem.mSpeedLimiter != 0;
        data.PitStopCount = (int)playerScoring.mNumPitstops;

        // Extended data
        if (extended.HasValue)
            ProcessExtendedData(extended.Value, data);

        // ERS/Battery
        if (vehTelem.mBatteryChargeFraction > 0)
            data.ErsBatteryPercent = (float)vehTelem.mBatteryChargeFraction;

        data.EnergyDeployState = (int)vehTelem.mElectricBoostMotorState;

        byte ignition = vehTelem.mIgnitionStarter;
        // From the comparisons: 0 means ignition off, 1 or more means ignition on, and 2 means the
        // starter is engaged. Running also needs more than 100 RPM.
        data.IgnitionOn = ignition >= 1;
        data.EngineRunning = data.IgnitionOn && vehTelem.mEngineRPM > 100;
        data.StarterEngaged = ignition == 2;
        data.EngineWarning = vehTelem.mOverheating != 0;
        // Headlights count as on if either the telemetry or the scoring buffer reports them.
        data.HeadlightsOn = vehTelem.mHeadlights != 0 || playerScoring.mHeadlights != 0;

        // Car info
        if (vehTelem.mVehicleName is { Length: > 0 })
        {
            var carName = RacingTelemetryMath.GetString(vehTelem.mVehicleName);
            var vehicleClass = RacingTelemetryMath.GetString(playerScoring.mVehicleClass);
            data.CarName = carName;
            data.CarNameShort = carName;
            data.CarPath = RacingTelemetryMath.ComposeCarId(carName, vehicleClass);
        }

        data.TrackId = RacingTelemetryMath.GetString(vehTelem.mTrackName);
        data.Penalties = (int)playerScoring.mNumPenalties;

        // Physics / motion
        MapMotion(in vehTelem, data);
        data.CollisionForce = (float)vehTelem.mLastImpactMagnitude;

        // Wheel / suspension / brakes
        if (vehTelem.mWheels is { Length: >= 4 })
        {
            // Deflection is scaled by 1000, which turns metres into millimetres.
            data.SuspensionTravelFrontLeft = (float)(vehTelem.mWheels[0].mSuspensionDeflection * 1000.0);
            data.SuspensionTravelFrontRight = (float)(vehTelem.mWheels[1].mSuspensionDeflection * 1000.0);
            data.SuspensionTravelRearLeft = (float)(vehTelem.mWheels[2].mSuspensionDeflection * 1000.0);
            data.SuspensionTravelRearRight = (float)(vehTelem.mWheels[3].mSuspensionDeflection * 1000.0);

            data.BrakePressureFrontLeft = (float)(vehTelem.mWheels[0].mBrakePressure * 100.0);
            data.BrakePressureFrontRight = (float)(vehTelem.mWheels[1].mBrakePressure * 100.0);
            data.BrakePressureRearLeft = (float)(vehTelem.mWheels[2].mBrakePressure * 100.0);
            data.BrakePressureRearRight = (float)(vehTelem.mWheels[3].mBrakePressure * 100.0);

            // Multiplying by 0.14504 converts kPa to psi; 200 kPa gives about 29 psi.
            data.TirePressureFrontLeft = (float)(vehTelem.mWheels[0].mPressure * 0.14504);
            data.TirePressureFrontRight = (float)(vehTelem.mWheels[1].mPressure * 0.14504);
            data.TirePressureRearLeft = (float)(vehTelem.mWheels[2].mPressure * 0.14504);
            data.TirePressureRearRight = (float)(vehTelem.mWheels[3].mPressure * 0.14504);

            // Grip is 1 minus the axle's mean grip fraction, times 100. Fractions of 0.8 and 0.9
            // give 15.
            data.FrontGrip = (float)((1.0 - (vehTelem.mWheels[0].mGripFract + vehTelem.mWheels[1].mGripFract) / 2.0) * 100.0);
            data.RearGrip = (float)((1.0 - (vehTelem.mWheels[2].mGripFract + vehTelem.mWheels[3].mGripFract) / 2.0) * 100.0);

            float slipRatioFL = RacingTelemetryMath.CalculateSlipRatio(vehTelem.mWheels[0].mLongitudinalPatchVel, vehTelem.mWheels[0].mLongitudinalGroundVel);
            float slipRatioFR = RacingTelemetryMath.CalculateSlipRatio(vehTelem.mWheels[1].mLongitudinalPatchVel, vehTelem.mWheels[1].mLongitudinalGroundVel);
            float slipRatioRL = RacingTelemetryMath.CalculateSlipRatio(vehTelem.mWheels[2].mLongitudinalPatchVel, vehTelem.mWheels[2].mLongitudinalGroundVel);
            float slipRatioRR = RacingTelemetryMath.CalculateSlipRatio(vehTelem.mWheels[3].mLongitudinalPatchVel, vehTelem.mWheels[3].mLongitudinalGroundVel);

            // A slip ratio below -0.9 on any wheel counts as a lock, and above 0.9 counts as
            // wheelspin.
            data.IsWheelLocked = slipRatioFL < -0.9f || slipRatioFR < -0.9f || slipRatioRL < -0.9f || slipRatioRR < -0.9f;
            data.IsWheelSpinning = slipRatioFL > 0.9f || slipRatioFR > 0.9f || slipRatioRL > 0.9f || slipRatioRR > 0.9f;
        }

        // Current sector individual times (deltas from cumulative boundaries).
        if (playerScoring.mCurSector1 > 0)
        {
            data.SectorTime1 = TimeSpan.FromSeconds(playerScoring.mCurSector1);
            // SectorCount only grows through Math.Max within a frame, so it never drops below the
            // value already on the rented frame.
            data.SectorCount = Math.Max(data.SectorCount, 1);
        }
        if (playerScoring.mCurSector2 > 0)
        {
            // Sector 2 is the cumulative boundary minus sector 1; for example, 65 s minus 30 s
            // gives 35 s.
            data.SectorTime2 = TimeSpan.FromSeconds(playerScoring.mCurSector2 - playerScoring.mCurSector1);
            data.SectorCount = Math.Max(data.SectorCount, 2);
        }
        // The third sector is the last lap time minus that lap's cumulative sector 2 time. For
        // example, 100 s minus 65 s gives 35 s.
        if (data.LastLapTime > TimeSpan.Zero && playerScoring.mLastSector2 > 0)
        {
            data.SectorTime3 = data.LastLapTime - TimeSpan.FromSeconds(playerScoring.mLastSector2);
            data.SectorCount = Math.Max(data.SectorCount, 3);
        }

        // Best sector times (session bests).
        if (playerScoring.mBestSector1 > 0)
            data.BestSectorTime1 = TimeSpan.FromSeconds(playerScoring.mBestSector1);
        if (playerScoring.mBestSector2 > 0)
            data.BestSectorTime2 = TimeSpan.FromSeconds(playerScoring.mBestSector2 - playerScoring.mBestSector1);
        if (data.BestLapTime > TimeSpan.Zero && playerScoring.mBestSector2 > 0)
            data.BestSectorTime3 = data.BestLapTime - TimeSpan.FromSeconds(playerScoring.mBestSector2);

        // Current sector indicator
        data.CurrentSector = playerScoring.mSector switch
        {
            1 => 1,
            2 => 2,
            0 => 3,
            _ => 0
        };

        // New arrays are built every frame in sector order 1 to 3, and unset entries stay at
        // TimeSpan.Zero.
        TimeSpan[] orderedSectorTimes = { data.SectorTime1, data.SectorTime2, data.SectorTime3 };
        TimeSpan[] orderedBestSectorTimes = { data.BestSectorTime1, data.BestSectorTime2, data.BestSectorTime3 };
        data.SectorTimes = orderedSectorTimes;
        data.BestSectorTimes = orderedBestSectorTimes;

        // This must run after the pit fields are set, because FillSessionTiming reads InPitLane to
        // decide IsCleanLap.
        ProcessSessionInfo(scoring, playerScoring, data);
        FillCompetitorTracking(data, scoring, playerScoring.mID);

        // Vendor telemetry hook.
        ApplyVendorTelemetry(data);

        // The processor runs after the vendor hook and before the frame is queued, so consumers
        // receive the processed values.
        _processor.Process(data);
        TelemetryQueue.AddOrUpdate(data);

        // Process FFB data
        ProcessFfbUpdate(telemetry.mVehicles[playerIdx], data.DrivingState);
    }

    /// <summary>
    /// Sends a frame with no vehicle enrichment and an Unknown driving state.
    /// </summary>
    private void ProcessFfbUpdate()
    {
        ProcessFfbUpdate(null, TelemetryDrivingState.Unknown);
    }

    private void ProcessFfbUpdate(rF2VehicleTelemetry? vehTelem, TelemetryDrivingState drivingState)
    {
        // Does nothing when the FFB map did not open on connect or no FFB queue was supplied.
        if (_ffbAccessor == null || _ffbQueue == null)
            return;

        try
        {
            // A torn read falls back to the last good FFB snapshot, and returns with no frame only
            // if there has never been one.
            if (ReadConsistentOrLast(_ffbAccessor, ref _lastFfb) is not { } ffb)
                return;

            // Convert rF2 FFB to normalized value
            var gameData = new GameFfbData
            {
                SteeringTorquePercent = (float)ffb.mForceValue, // Already normalized -1..1
                SteeringTorque = (float)(ffb.mForceValue * 10), // Scale to Nm estimate
                TimestampTicks = Stopwatch.GetTimestamp()
            };

            // Enhance with vehicle telemetry data
            if (vehTelem != null)
            {
                var vt = vehTelem.Value;
                // Unlike TelemetryData, speed stays in m/s here. Surface type comes only from
                // wheel 0, and ExtractWheelData returns WheelData.Empty when wheels are missing.
                gameData = WithMotion(gameData, in vt) with
                {
                    SteeringShaftTorque = (float)vt.mSteeringShaftTorque,
                    SteeringAngle = (float)(vt.mFilteredSteering * 540.0), // deg-ish for FFB
                    Speed = (float)Math.Sqrt(vt.mLocalVel.x*vt.mLocalVel.x + vt.mLocalVel.y*vt.mLocalVel.y + vt.mLocalVel.z*vt.mLocalVel.z),
                    VelocityX = (float)vt.mLocalVel.x, VelocityY = (float)vt.mLocalVel.y, VelocityZ = (float)vt.mLocalVel.z,
                    SessionTime = vt.mElapsedTime,
                    FrontLeft = ExtractWheelData(vt.mWheels, 0),
                    FrontRight = ExtractWheelData(vt.mWheels, 1),
                    RearLeft = ExtractWheelData(vt.mWheels, 2),
                    RearRight = ExtractWheelData(vt.mWheels, 3),
                    SurfaceType = MapSurfaceType(vt.mWheels?[0].mSurfaceType ?? 0),
                    CollisionForce = (float)vt.mLastImpactMagnitude
                };

                // Grip from wheel grip fractions
                if (vt.mWheels is { Length: >= 4 })
                {
                    // Grip is stored as 1 minus the mean fraction, on a 0 to 1 scale, not the 0 to
                    // 100 scale used for TelemetryData.
                    float frontGrip = (float)((vt.mWheels[0].mGripFract + vt.mWheels[1].mGripFract) / 2.0);
                    float rearGrip = (float)((vt.mWheels[2].mGripFract + vt.mWheels[3].mGripFract) / 2.0);
                    gameData = gameData with { FrontGrip = 1.0f - frontGrip, RearGrip = 1.0f - rearGrip };
                }
            }

            var frame = FfbFrame.FromGame(gameData, _ffbSequenceNumber++);
            _ffbQueue.EnqueueForDrivingState(frame, drivingState);
        }
        catch (Exception ex)
        {
            // FFB errors are logged only and do not disconnect, unlike telemetry read errors.
            _logger.LogError($"Error reading rF2 FFB: {ex.Message}");
        }
    }

    internal static void MapMotion(in rF2VehicleTelemetry vehTelem, TelemetryData data)
    {
        // Acceleration is divided by 9.81 to give g, so 9.81 m/s² reads as 1 g. The x and z axes
        // are negated while y is not. Rates convert from rad/s to deg/s, so 1 rad/s gives about
        // 57.3.
        data.LateralAccel = (float)(-vehTelem.mLocalAccel.x / 9.81);
        data.LongitudinalAccel = (float)(-vehTelem.mLocalAccel.z / 9.81);
        data.VerticalAccel = (float)(vehTelem.mLocalAccel.y / 9.81);
        data.YawRate = (float)(vehTelem.mLocalRot.y * (180.0 / Math.PI));
        data.RollRate = (float)(vehTelem.mLocalRot.z * (180.0 / Math.PI));
        data.PitchRate = (float)(vehTelem.mLocalRot.x * (180.0 / Math.PI));
    }

    internal static GameFfbData WithMotion(GameFfbData gameData, in rF2VehicleTelemetry vt)
    {
        // Uses the same axis signs and unit conversions as MapMotion, applied to the FFB record.
        return gameData with
        {
            LateralAccel = (float)(-vt.mLocalAccel.x / 9.81),
            LongitudinalAccel = (float)(-vt.mLocalAccel.z / 9.81),
            VerticalAccel = (float)(vt.mLocalAccel.y / 9.81),
            YawRate = (float)(vt.mLocalRot.y * 180.0 / Math.PI),
            RollRate = (float)(vt.mLocalRot.z * 180.0 / Math.PI),
            PitchRate = (float)(vt.mLocalRot.x * 180.0 / Math.PI)
        };
    }

    internal static WheelData ExtractWheelData(rF2Wheel[]? wheels, int index)
    {
        // A null array or an index past the end gives WheelData.Empty.
        if (wheels == null || index >= wheels.Length)
            return WheelData.Empty;

        var w = wheels[index];
        return new WheelData
        {
            LateralForce = (float)w.mLateralForce,
            LongitudinalForce = (float)w.mLongitudinalForce,
            TireLoad = (float)w.mTireLoad,
            SlipAngle = RacingTelemetryMath.CalculateSlipAngle(w.mLateralPatchVel, w.mLateralGroundVel, w.mLongitudinalGroundVel),
            SlipRatio = RacingTelemetryMath.CalculateSlipRatio(w.mLongitudinalPatchVel, w.mLongitudinalGroundVel),
            SuspensionTravel = (float)w.mSuspensionDeflection,
            SuspensionVelocity = 0f, // not in base struct
            TireTemp = w.mTemperature != null && w.mTemperature.Length > 1 ? RacingTelemetryMath.KelvinToCelsius(w.mTemperature[1]) : 0f,
            BrakeTemp = (float)w.mBrakeTemp,
            BrakePressure = (float)w.mBrakePressure
        };
    }

    /// <summary>rF2 fuel multiplier is a byte (0–255).</summary>
    internal static int ReadFuelMult(byte physicsFuelMult) => physicsFuelMult;

    private static SurfaceType MapSurfaceType(byte rF2Surface)
    {
        // Codes 3 and 4 both map to Gravel, and unlisted codes map to Unknown.
        return rF2Surface switch
        {
            0 => SurfaceType.Tarmac,
            1 => SurfaceType.WetTarmac,
            2 => SurfaceType.Grass,
            3 => SurfaceType.Gravel,
            4 => SurfaceType.Gravel,
            5 => SurfaceType.RumbleStrip,
            6 => SurfaceType.Curb,
            _ => SurfaceType.Unknown
        };
    }

    private void FillSessionTiming(TelemetryData data, rF2Scoring scoring, rF2VehicleScoring playerScoring)
    {
        var info = scoring.mScoringInfo;
        // Session codes fall into fixed ranges; for example, 10 to 13 are all reported as "Race".
        int session = info.mSession;

        data.SessionType = session switch
        {
            0 => "Test Day",
            >= 1 and <= 4 => "Practice",
            >= 5 and <= 8 => "Qualifying",
            9 => "Warmup",
            >= 10 and <= 13 => "Race",
            _ => "Unknown"
        };

        float endET = (float)info.mEndET;
        float currentET = (float)info.mCurrentET;

        // An end time of 999999 or more is treated as no time limit. With end 3600 and current
        // 1200, the remaining time is 2400 s.
        if (endET > currentET && endET < 999999f)
        {
            data.SessionTimeRemaining = endET - currentET;
            data.SessionDuration = endET;
        }

        bool isRaceSession = session >= 10 && session <= 13;
        // Zero or 999 and above count as no lap cap, so a timed race is a race session with no
        // real lap cap but a real end time.
        bool isLapUncapped = info.mMaxLaps == 0 || info.mMaxLaps >= 999;
        bool isTimeCapped = endET > 0f && endET < 999999f;

        data.IsTimedRace = isRaceSession && isLapUncapped && isTimeCapped;
        data.PlayerCarId = playerScoring.mID;
        // The player id is passed to the fuel strategy so it can be told apart from the
        // competitors sent later in FillCompetitorTracking.
        _processor.FuelStrategy.SetPlayerCarId(playerScoring.mID);
        // A lap counts as clean only outside the pit lane and when mCountLapFlag is 2.
        data.IsCleanLap = !data.InPitLane && playerScoring.mCountLapFlag == 2;
        data.GapToLeader = (float)playerScoring.mTimeBehindLeader;
    }

    private void FillCompetitorTracking(TelemetryData data, rF2Scoring scoring, int playerId)
    {
        var info = scoring.mScoringInfo;
        int count = info.mNumVehicles;

        // Every car except the player is sent to the fuel strategy. The leader fields are filled
        // only when the place-1 car is not the player, so a leading player leaves them unassigned
        // here.
        for (int i = 0; i < count && i < scoring.mVehicles.Length; i++)
        {
            var veh = scoring.mVehicles[i];
            if (veh.mID == playerId)
                continue;

            var compSample = BuildCompetitorSample(veh, info);
            _processor.FuelStrategy.UpdateCompetitor(compSample);

            if (veh.mPlace == 1)
            {
                int compLaps = veh.mTotalLaps + 1;
                // The leader's lap fraction falls back to 0 when the track length is unknown.
                float compDist = info.mLapDist > 0 ? (float)(veh.mLapDist / info.mLapDist) : 0f;
                float compLastLap = (float)veh.mLastLapTime;
                float compBestLap = (float)veh.mBestLapTime;

                data.LeaderCarId = veh.mID;
                data.LeaderCurrentLap = compLaps;
                data.LeaderLapDistancePercent = compDist;
                data.LeaderBestLapTime = compBestLap > 0 ? TimeSpan.FromSeconds(compBestLap) : TimeSpan.Zero;
                data.LeaderLastLapTime = compLastLap > 0 ? TimeSpan.FromSeconds(compLastLap) : TimeSpan.Zero;
            }
        }
    }

    /// <summary>
    /// Builds one competitor's snapshot with the same lap-fraction and sector mapping as the
    /// player's. Sector 2 is set only when the cumulative sector 2 exceeds sector 1, and sector 3
    /// only when both the last lap and the last sector 2 are positive; otherwise the value is null.
    /// </summary>
    internal static CompetitorSample BuildCompetitorSample(in rF2VehicleScoring veh, in rF2ScoringInfo info)
    {
        float compDist = info.mLapDist > 0 ? (float)(veh.mLapDist / info.mLapDist) : 0f;

        byte compSector = veh.mSector switch { 1 => (byte)1, 2 => (byte)2, 0 => (byte)3, _ => (byte)0 };

        return new CompetitorSample
        {
            CarId = veh.mID,
            Position = veh.mPlace,
            CurrentLap = veh.mTotalLaps + 1,
            LapsCompleted = veh.mTotalLaps,
            LapDistancePercent = compDist,
            LastLapTime = (float)veh.mLastLapTime,
            BestLapTime = (float)veh.mBestLapTime,
            SessionTime = (float)info.mCurrentET,
            GapToLeader = (float)veh.mTimeBehindLeader,
            PitStopCount = (int)veh.mNumPitstops,
            DriverName = RacingTelemetryMath.GetString(veh.mDriverName),
            CarModel = RacingTelemetryMath.GetString(veh.mVehicleName),
            ClassName = RacingTelemetryMath.GetString(veh.mVehicleClass),
            WorldPositionX = (float)veh.mPos.x,
            WorldPositionY = (float)veh.mPos.y,
            WorldPositionZ = (float)veh.mPos.z,
            PitState = ResolveCompetitorPitState(veh.mInPits, veh.mPitState, veh.mInGarageStall),
            FlagState = ResolveCompetitorFlagState(veh.mFlag),
            CurrentSector = compSector,
            SectorTime1 = veh.mCurSector1 > 0 ? (float?)veh.mCurSector1 : null,
            SectorTime2 = veh.mCurSector2 > veh.mCurSector1 ? (float?)(veh.mCurSector2 - veh.mCurSector1) : null,
            SectorTime3 = veh.mLastLapTime > 0 && veh.mLastSector2 > 0 ? (float?)(veh.mLastLapTime - veh.mLastSector2) : null,
            BestSectorTime1 = veh.mBestSector1 > 0 ? (float?)veh.mBestSector1 : null,
            BestSectorTime2 = veh.mBestSector2 > veh.mBestSector1 ? (float?)(veh.mBestSector2 - veh.mBestSector1) : null,
            BestSectorTime3 = veh.mBestLapTime > 0 && veh.mBestSector2 > 0 ? (float?)(veh.mBestLapTime - veh.mBestSector2) : null
        };
    }

    /// <summary>
    /// Being in the garage stall takes priority over the pit flags. Outside the pits the car is on
    /// track, and any pit state other than 3 or 4 counts as entering.
    /// </summary>
    private static CompetitorPitState ResolveCompetitorPitState(byte inPits, byte pitState, byte inGarageStall)
    {
        if (inGarageStall != 0)
            return CompetitorPitState.InGarage;
        if (inPits == 0)
            return CompetitorPitState.OnTrack;
        return pitState switch
        {
            1 or 2 => CompetitorPitState.EnteringPits,
            3 => CompetitorPitState.InPitBox,
            4 => CompetitorPitState.ExitingPits,
            _ => CompetitorPitState.EnteringPits
        };
    }

    /// <summary>
    /// Only flag code 6 maps to Blue; every other code maps to None.
    /// </summary>
    private static CompetitorFlagState ResolveCompetitorFlagState(byte flag)
    {
        return flag switch
        {
            0 => CompetitorFlagState.None,
            6 => CompetitorFlagState.Blue,
            _ => CompetitorFlagState.None
        };
    }

    /// <summary>
    /// Takes the first scoring entry marked as the player and searches the telemetry array for its
    /// id, returning a telemetry index. If no entry is marked, or the id is missing from telemetry,
    /// it falls back to index 0. It returns -1 only when telemetry has no vehicles.
    /// </summary>
    private static int FindPlayerIndex(rF2Telemetry telemetry, rF2Scoring scoring)
    {
        for (int i = 0; i < scoring.mScoringInfo.mNumVehicles; i++)
        {
            if (scoring.mVehicles[i].mIsPlayer != 0)
            {
                int playerId = scoring.mVehicles[i].mID;
                for (int j = 0; j < telemetry.mNumVehicles; j++)
                {
                    if (telemetry.mVehicles[j].mID == playerId)
                        return j;
                }
                break;
            }
        }
        return telemetry.mNumVehicles > 0 ? 0 : -1;
    }

    /// <summary>
    /// Returns the first scoring slot whose id matches; otherwise it returns the caller's fallback
    /// unchecked.
    /// </summary>
    private static int FindScoringIndex(rF2Scoring scoring, int id, int fallback)
    {
        for (int i = 0; i < scoring.mScoringInfo.mNumVehicles && i < scoring.mVehicles.Length; i++)
        {
            if (scoring.mVehicles[i].mID == id)
                return i;
        }
        return fallback;
    }

    internal static TelemetryDrivingState ResolveDrivingState(sbyte control)
    {
        // Only a control value of 0 counts as Driving; any other value is NotDriving.
        return control == 0 ? TelemetryDrivingState.Driving : TelemetryDrivingState.NotDriving;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Clearing the flag ends the loop after its current tick. The wait is capped at 2
            // seconds, and Disconnect still runs afterwards, which publishes a final null frame.
            _isRunning = false;
            try
            {
                _listenTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Listen task was cancelled or faulted; safe to proceed with disposal.
            }
            Disconnect();
            _logger.LogInformation($"{GetType().Name} disposed.");
        }
        base.Dispose(disposing);
    }
}
